using System.Collections.Generic;

namespace Zalnovel.Tools.Hnc.Generator
{
    /// <summary>
    /// Records the declared type of each name (arguments, declared and loop variables).
    /// </summary>
    internal class TypeManager
    {
        private readonly Dictionary<string, ITypeNode> Types = new Dictionary<string, ITypeNode>();

        public void Add(string name, ITypeNode type)
        {
            Types[name] = type;
        }

        /// <summary>
        /// A read of the name with its recorded type. A name never added (a literal, null, a
        /// function's name, "@incdec") is typed "any", which matches any integral type.
        /// </summary>
        public ValueExpression Query(string name)
        {
            if (!Types.TryGetValue(name, out var type))
                type = new IntegralTypeNode("any");
            return new ValueExpression(name, type);
        }
    }
}
