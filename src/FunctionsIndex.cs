/*
 * Keeps every known function in overload groups keyed by dotted qualified name, and drives the
 * passes over them: static linking, assembly text, library and debug-symbol files. Add fills
 * groups from parsed code, and QueryOverloads creates empty groups for names referenced from
 * libraries, remembering their namespace prefixes as imports. StaticLink(context, call) turns a
 * call name into the exact overload label that GenerateAsm emits. RebuildNamespaceTree derives a
 * namespace tree from the keys and reassigns each variant's Parent.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Zalnovel.Tools.Hnc.Generator
{
    internal class FunctionsIndex
    {
        /// <summary>
        /// Keyed by qualified name such as "a.b.f"; each entry holds all overloads sharing that
        /// name.
        /// </summary>
        private readonly Dictionary<string, OverloadGroup> Functions = new Dictionary<string, OverloadGroup>();
        /// <summary>
        /// Namespace prefixes recorded by QueryOverloads; StaticLink tries each as a fallback
        /// prefix for unqualified calls.
        /// </summary>
        internal readonly HashSet<string> ImportedNamespaces = new HashSet<string>();
        private readonly Namespace FRoot = new Namespace();

        internal bool Has(string p)
        {
            return Functions.ContainsKey(p);
        }

        internal void Add(Function f)
        {
            // Variants keep insertion order, and that order fixes the "@i" suffix each overload
            // gets in assembly and in SelectOverload.
            var name = f.QualifiedName();
            OverloadGroup overloads;
            if (!Functions.TryGetValue(name, out overloads))
            {
                overloads = new OverloadGroup {Name = name};
                Functions[name] = overloads;
            }

            overloads.Variants.Add(f);
        }

        internal void StaticLink()
        {
            foreach (var f in Functions.Values) f.StaticLink(this);
        }

        internal string GenerateAsm()
        {
            var s = "";
            foreach (var f in Functions.Values) s += f.GenerateAsm();
            return s;
        }

        /// <summary>
        /// Searches outward from the calling namespace: the name as written, then the
        /// context-qualified name, then each imported prefix, then recurses to the parent context.
        /// With context "a.b" and call "f", it tries "f", "a.b.f", each "import.f", then repeats
        /// from "a". A null context returns the bare name unchanged.
        /// </summary>
        internal string StaticLink(Namespace context, CallExpression call)
        {
            var name = call.FunctionName;
            if (context == null) return name;
            if (Functions.TryGetValue(name, out var list)) return list.SelectOverload(call.Arguments);

            name = context.QualifiedName() + "." + name;
            if (Functions.TryGetValue(name, out list)) return list.SelectOverload(call.Arguments);
            foreach (var ns in ImportedNamespaces)
            {
                name = ns + "." + call.FunctionName;
                if (Functions.TryGetValue(name, out list)) return list.SelectOverload(call.Arguments);
            }

            return StaticLink(context.Parent, call);
        }

        internal void GenerateLibFile(string libfile)
        {
            // File.Create replaces any existing file; the format is an Int32 group count followed
            // by each group's own record.
            using (var w = new BinaryWriter(File.Create(libfile)))
            {
                w.Write(Functions.Count);
                foreach (var f in Functions.Values)
                {
                    f.GenerateLib(w);
                }
            }
        }

        /// <summary>
        /// Get-or-create: an unknown name gets an empty, unnamed group registered under it. For
        /// "io.print" the prefix "io" becomes an imported namespace; a name with no dot, or whose
        /// only dot is at index 0, records no import.
        /// </summary>
        internal OverloadGroup QueryOverloads(string name)
        {
            if (Functions.TryGetValue(name, out var res)) return res;

            res = new OverloadGroup();
            Functions[name] = res;
            var nspos = name.LastIndexOf(".", StringComparison.InvariantCulture);
            if (nspos > 0)
            {
                var libname = name.Substring(0, nspos);
                ImportedNamespaces.Add(libname);
            }

            return res;
        }

        public Namespace SelectNamespace(string name)
        {
            var data = name.Split('.');
            return SelectNamespace(FRoot, data);
        }

        /// <summary>
        /// Query creates missing levels, so this always returns a node and may grow the tree as a
        /// side effect.
        /// </summary>
        private static Namespace SelectNamespace(Namespace root, string[] data)
        {
            for (int i = 0; i < data.Length; i++)
            {
                root = root.Query(data[i]);
            }

            return root;
        }

        /// <summary>
        /// For each key the last segment is dropped and the remaining path walked from the root, so
        /// "a.b.f" puts its variants under a→b and an undotted name puts them under the root.
        /// </summary>
        internal void RebuildNamespaceTree()
        {
            FRoot.Name = "";
            foreach (var pair in Functions)
            {
                var data = new List<string>(pair.Key.Split('.'));
                if (data.Count <= 0)
                    continue;

                data.RemoveAt(data.Count - 1);
                var ns = SelectNamespace(FRoot, data.ToArray());
                foreach (var f in pair.Value.Variants)
                    f.Parent = ns;
            }
        }

        public void GeneratePdb(string pdbfile)
        {
            Console.WriteLine("[HNC] Writing " + pdbfile);
            using (TextWriter w = new StreamWriter(File.Create(pdbfile)))
            {
                foreach (var f in Functions.Values)
                {
                    f.GeneratePdb(w);
                }
            }
        }
    }
}
