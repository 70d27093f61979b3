/*
 * Expression nodes for operators and object creation. Each operator constructor stores the kind
 * and operands in order and fixes the result type at construction: one-operand forms take the
 * operand's type or an explicit one, two-operand forms give bool for Not and comparisons, uint32
 * for Length and otherwise the second operand's type, and three-operand forms take the second
 * operand's type. Assign throws unless its second operand is a variable or value expression.
 */
using System;
using System.Collections.Generic;
using Zalnovel.Core;
using Zalnovel.Model;

namespace Zalnovel.Tools.Hnc.Generator
{
    internal class OperatorExpression : IExpression
    {

        public FunctionKind Operator { get; set; }
        public List<IExpression> Arguments { get; set; }

        /// <summary>
        /// Leaves Arguments and ResultType null.
        /// </summary>
        public OperatorExpression(FunctionKind f)
        {
            Operator = f;
        }

        public OperatorExpression(FunctionKind f, IExpression e)
        {
            Operator = f;
            Arguments = new List<IExpression> {e};
            ResultType = e.ResultType;
        }

        public OperatorExpression(FunctionKind f, IExpression e, ITypeNode resultType)
        {
            Operator = f;
            Arguments = new List<IExpression> { e };
            ResultType = resultType;
        }

        public OperatorExpression(FunctionKind f, IExpression e1, IExpression e2)
        {
            Operator = f;
            Arguments = new List<IExpression> {e1, e2};
            // Checked before any result type is chosen, so an invalid Assign throws and no
            // expression is built.
            if (f == FunctionKind.Assign)
            {
                if (!(e2 is VariableExpression || e2 is ValueExpression))
                    throw new Exception($@"Fuck expression {e2.Kind:G}");
            }

            // Less(x, y) yields bool whatever the operand types; Assign(x, 5) falls to the default
            // and takes the type of 5.
            switch (f)
            {
                case FunctionKind.Not:
                case FunctionKind.Equals:
                case FunctionKind.Less:
                case FunctionKind.LessOrEqual:
                case FunctionKind.Greater:
                case FunctionKind.GreaterOrEqual:
                    ResultType = new IntegralTypeNode("bool");
                    break;
                case FunctionKind.Length:
                    ResultType = new IntegralTypeNode("uint32");
                    break;
                default:
                    ResultType = e2.ResultType;
                    break;
            }
        }

        public OperatorExpression(FunctionKind f, IExpression e1, IExpression e2, IExpression e3)
        {
            Operator = f;
            Arguments = new List<IExpression> {e1, e2, e3};
            if (f == FunctionKind.Assign)
            {
                if (!(e2 is VariableExpression || e2 is ValueExpression))
                    throw new Exception($@"Fuck expression {e2.Kind:G}");
            }

            // No bool or uint32 cases here: every three-operand operator takes the second
            // operand's type.
            ResultType = e2.ResultType;
        }

        public ExpressionKind Kind => ExpressionKind.Operator;
        public ITypeNode ResultType { get; set; }
    }

    /// <summary>
    /// Its result type is the type being created.
    /// </summary>
    internal class NewExpression : IExpression
    {
        public NewExpression(ITypeNode t)
        {
            ResultType = t;
        }

        public ExpressionKind Kind => ExpressionKind.New;
        public ITypeNode ResultType { get; set; }
    }
}
