/*
 * A type node exposes a single member, its TypeKind classification.
 */
namespace Zalnovel.Tools.Hnc.Generator {
    interface ITypeNode {
        TypeKind Kind { get; }
    }
}
