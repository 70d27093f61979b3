/*
 * A node holding child nodes, and a list type node reporting the List kind.
 */
using System.Collections.Generic;

namespace Zalnovel.Tools.Hnc.Generator
{
    internal class ListNode : INode
    {
        public NodeKind Kind;
        public List<INode> Value { get; set; }
    }

    internal class ListTypeNode : ITypeNode
    {
        private string ItemType { get; set; }
        public TypeKind Kind => TypeKind.List;

    }
}
