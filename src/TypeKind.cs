/*
 * Classifies a type as integral or list; ITypeNode.Kind returns this.
 */
namespace Zalnovel.Tools.Hnc.Generator {
    enum TypeKind {
        Integral,
        List
    }
}
