/*
 * A tree of named namespaces in which each node indexes its children by name and links to its
 * Parent. BuildIndex walks Content recursively, setting Parent on functions and child namespaces
 * and adding every function to the index; QualifiedName walks the Parent links upward to form a
 * dotted path.
 */
using System.Collections.Generic;
using Zalnovel.Model;

namespace Zalnovel.Tools.Hnc.Generator
{
    internal class Namespace : Entity, IConstruction
    {
        public List<IConstruction> Content { get; set; }
        public Namespace Parent { get; set; }
        public Dictionary<string, Namespace> Namespaces { get; set; }

        public Namespace()
        {
            Namespaces = new Dictionary<string, Namespace>();
        }

        /// <summary>
        /// Get-or-create: a missing child is made with this node as Parent.
        /// </summary>
        public Namespace Query(string name)
        {
            if (!Namespaces.TryGetValue(name, out var f))
            {
                f = new Namespace {Name = name, Parent = this};
                Namespaces[name] = f;
            }

            return f;
        }

        /// <summary>
        /// Content must be set beforehand; constructions other than functions and namespaces are
        /// ignored.
        /// </summary>
        internal void BuildIndex(FunctionsIndex functions)
        {
            foreach (var c in Content)
                switch (c)
                {
                    case Function f:
                        f.Parent = this;
                        functions.Add(f);
                        break;
                    case Namespace ns:
                        ns.Parent = this;
                        ns.BuildIndex(functions);
                        break;
                }
        }

        /// <summary>
        /// An empty ancestor name adds no dot: root "" → a → b gives "a" for a and "a.b" for b.
        /// </summary>
        internal string QualifiedName()
        {
            if (Parent != null)
            {
                var pn = Parent.QualifiedName();
                if (!string.IsNullOrEmpty(pn)) return pn + "." + Name;
            }

            return Name;
        }
    }
}
