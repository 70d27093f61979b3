/*
 * Conditional expression with a condition, a then branch and an optional else branch that the
 * two-argument constructor leaves null.
 */
namespace Zalnovel.Tools.Hnc.Generator
{
    internal class IfExpression : IExpression
    {
        public IExpression Condition { get; set; }
        public IExpression Then { get; set; }
        public IExpression Else { get; set; }

        public IfExpression(IExpression c, IExpression th, IExpression el)
        {
            Condition = c;
            Then = th;
            Else = el;
        }

        public IfExpression(IExpression c, IExpression th)
        {
            Condition = c;
            Then = th;
            Else = null;
        }

        public ExpressionKind Kind => ExpressionKind.If;

        /// <summary>
        /// Then's type wins when Then exists; Else's type is used only without Then, and with
        /// neither branch the result is null.
        /// </summary>
        public ITypeNode ResultType
        {
            get
            {
                if (Then != null) return Then.ResultType;
                if (Else != null) return Else.ResultType;
                return null;
            }
        }
    }
}
