using System.Collections.Generic;

namespace Zalnovel.Tools.Hnc.Generator
{
    /// <summary>
    /// Switch over the value of Condition; a case with no values is the default.
    /// </summary>
    internal class SwitchExpression : IExpression
    {
        public SwitchExpression(IExpression condition, List<CaseExpression> cases)
        {
            Condition = condition;
            Cases = cases;
        }

        public IExpression Condition { get; set; }
        public List<CaseExpression> Cases { get; set; }
        public ExpressionKind Kind => ExpressionKind.Switch;
        public ITypeNode ResultType { get; set; }
    }
}
