/*
 * Named type nodes: an integral type is identified solely by its name, void is the integral type
 * named "void", and a container type adds an element type while still reporting the integral kind.
 */
using Zalnovel.Model;

namespace Zalnovel.Tools.Hnc.Generator
{
    internal class IntegralTypeNode : Entity, ITypeNode
    {
        public IntegralTypeNode(string v)
        {
            Name = v;
        }

        public TypeKind Kind => TypeKind.Integral;
    }

    internal class VoidTypeNode : IntegralTypeNode
    {
        public VoidTypeNode() : base("void")
        {
        }
    }

    /// <summary>
    /// Reports TypeKind.Integral, so EncodeArgType writes it as 1, followed by its name.
    /// </summary>
    internal class ContainerTypeNode : Entity, ITypeNode
    {
        /// <summary>
        /// GenerateLib writes only the container's name, so this element type is not stored in
        /// library files.
        /// </summary>
        public ITypeNode TypeParam { get; set; }

        public ContainerTypeNode(string v, ITypeNode typeParam)
        {
            Name = v;
            TypeParam = typeParam;
        }

        public TypeKind Kind => TypeKind.Integral;
    }
}
