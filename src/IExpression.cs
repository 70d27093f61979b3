/*
 * Exposes an expression's kind and the type node of its result.
 */
namespace Zalnovel.Tools.Hnc.Generator {
    interface IExpression {
        ExpressionKind Kind { get; }
        ITypeNode ResultType { get; }
    }
}
