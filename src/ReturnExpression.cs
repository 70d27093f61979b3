namespace Zalnovel.Tools.Hnc.Generator
{
    /// <summary>
    /// Return from a function; Expression is null for a bare return.
    /// </summary>
    internal class ReturnExpression : IExpression
    {
        public ReturnExpression(IExpression expression)
        {
            Expression = expression;
        }

        public IExpression Expression { get; set; }
        public ExpressionKind Kind => ExpressionKind.Return;
        public ITypeNode ResultType => Expression?.ResultType;
    }
}
