/*
 * Classifies a node as either a list or an atom.
 */
namespace Zalnovel.Tools.Hnc.Generator {
    enum NodeKind {
        List,
        Atom
    }
}
