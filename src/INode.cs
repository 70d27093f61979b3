/*
 * Base class for syntax nodes, holding only a private node kind.
 */
namespace Zalnovel.Tools.Hnc.Generator
{
    internal class INode
    {
        private NodeKind Kind;
    }
}
