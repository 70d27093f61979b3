/*
 * Defines the syntax-tree node classes that the generator walks. Each expression reports a fixed
 * ExpressionKind, which Function.AddInstruction and StaticLink switch on, and a ResultType that
 * CanBeEvaluatedWith compares against parameter types. Several types take ResultType from a child:
 * a block from its last item, loops and cases from their body. Constructors that take elements
 * copy them into new lists, so later changes to the source sequence do not reach the node.
 */
using Zalnovel.Core;
using System.Collections.Generic;

namespace Zalnovel.Tools.Hnc.Generator
{
    class ArgumentNode
    {
        public ITypeNode ArgType { get; set; }
        public string Name { get; set; }

        public ArgumentNode() { }
        /// <summary>
        /// The generated name joins "?v" and the position: index 2 gives "?v2".
        /// </summary>
        public ArgumentNode(ITypeNode type, int index)
        {
            ArgType = type;
            Name = "?v" + index;
        }
    }

    /// <summary>
    /// Lhs is read only by name through GetVariableName, while Rhs is the expression that gets
    /// evaluated.
    /// </summary>
    internal class AssigmentExpression : IExpression
    {
        public IExpression Lhs { get; set; }
        public IExpression Rhs { get; set; }

        public AssigmentExpression(IExpression e1, IExpression e2)
        {
            Lhs = e1;
            Rhs = e2;
        }

        public ExpressionKind Kind => ExpressionKind.Assigment;

        public ITypeNode ResultType { get; set; }
    }

    internal class AtomNode : INode
    {
        public NodeKind Kind;
        public string Value { get; set; }
    }

    internal class CallExpression : IExpression
    {
        public CallExpression(IExpression f)
        {
            Function = f;
        }
        public CallExpression(IExpression f, IExpression argument)
        {
            Function = f;
            Arguments = new List<IExpression>();
            Arguments.Add(argument);
        }

        public CallExpression(IExpression f, IEnumerable<IExpression> arguments)
        {
            Function = f;
            Arguments = new List<IExpression>();
            Arguments.AddRange(arguments);
        }

        /// <summary>
        /// The single argument is placed first, followed by the sequence in its order.
        /// </summary>
        public CallExpression(IExpression f, IExpression argument, IEnumerable<IExpression> arguments)
        {
            Function = f;
            Arguments = new List<IExpression>();
            Arguments.Add(argument);
            Arguments.AddRange(arguments);
        }


        public IExpression Function { get; set; }
        public List<IExpression> Arguments { get; set; }

        public override string ToString()
        {
            var argsString = "";
            // The constructor taking only a function leaves Arguments null.
            if (Arguments != null)
                foreach (var a in Arguments)
                    argsString += "," + a.ToString();

            if (argsString.Length > 0)
                argsString = argsString.Substring(1);

            return Function.ToString() + "(" + argsString + ")";
        }
        /// <summary>
        /// The cache is filled from Function only when Function is a ValueExpression. Otherwise the
        /// name stays null until it is set, as StaticLink does.
        /// </summary>
        string FFunctionName;
        public string FunctionName
        {
            get {
                if (FFunctionName == null)
                {
                    if (Function is ValueExpression ve)
                    {
                        FFunctionName = ve.Value;
                    }
                }
                return FFunctionName; }
            set { FFunctionName = value; }
        }

        public ExpressionKind Kind
        {
            get
            {
                return ExpressionKind.Call;
            }
        }

        public ITypeNode ResultType { get; set; }
    }

    internal class ConstructArrayExpression : IExpression
    {
        public ConstructArrayExpression(IEnumerable<IExpression> arguments)
        {
            Arguments = new List<IExpression>();
            Arguments.AddRange(arguments);
        }
        public List<IExpression> Arguments { get; set; }
        public ExpressionKind Kind => ExpressionKind.InitializerList;

        /// <summary>
        /// A new node is built on every read, and it names "vector" as an integral type.
        /// </summary>
        public ITypeNode ResultType => new IntegralTypeNode("vector");
    }

    internal class CallParamList
    {
        public List<IExpression> Parameters { get; set; }

        public CallParamList(IExpression expr)
        {
            Parameters = new List<IExpression>();

            Parameters.Add(expr);
        }
    }

    class MessageParam
    {
        public string Name { get; set; }
        public IExpression Value { get; set; }
        
        public MessageParam(string n, IExpression v)
        {
            Name = n;
            Value = v;
        }
    }
    internal class CaseExpression : IExpression
    {
        public List<IExpression> Values { get; set; }
        public IExpression Body { get; set; }

        /// <summary>
        /// A null value leaves Values empty, which the Switch lowering treats as a default case.
        /// </summary>
        public CaseExpression(IExpression value, IExpression  codeblock)
        {
            Values = new List<IExpression>();
            if (value != null)
                Values.Add(value);
            Body = codeblock;
        }

        public ExpressionKind Kind => ExpressionKind.Case;

        public ITypeNode ResultType => Body.ResultType;
    }

    internal class CodeBlock : IExpression
    {
        public CodeBlock(IExpression element) { Items = new List<IExpression>(); Items.Add(element); }
        public CodeBlock(IExpression e1, IExpression e2)
        {
            Items = new List<IExpression>();

            Items.Add(e1);
            Items.Add(e2);
        }

        public List<IExpression> Items { get; set; }
        public ExpressionKind Kind => ExpressionKind.CodeBlock;

        /// <summary>
        /// Needs at least one item, since an empty block would index position -1.
        /// </summary>
        public ITypeNode ResultType => Items[Items.Count-1].ResultType;

        CodeBlock() { Items = new List<IExpression>(); }


        /// <summary>
        /// Each read returns a new block, so adding items to one never affects another.
        /// </summary>
        static public CodeBlock Empty
        {
            get
            {
                return new CodeBlock();
            }
        }
    }

    internal class ConstantStringExpression : IExpression
    {
        public ConstantStringExpression(string x) { Value = x; }

        public string Value { get; set; }
        public ExpressionKind Kind { get => ExpressionKind.ConstantString; }
        /// <summary>
        /// A new string type node is created on each read.
        /// </summary>
        public ITypeNode ResultType { get => new IntegralTypeNode("string"); }
    }

    internal class WhileExpression : IExpression
    {
        public WhileExpression(IExpression cond, IExpression body)
        {
            Condition = cond;
            Body = body;
        }

        public IExpression Body { get; set; }
        public IExpression Condition { get; set; }

        public ExpressionKind Kind => ExpressionKind.While;

        public ITypeNode ResultType => Body.ResultType;
    }

    internal class DoExpression : IExpression
    {
        /// <summary>
        /// The condition is passed before the body, as in WhileExpression, even though the body is
        /// emitted first.
        /// </summary>
        public DoExpression(IExpression cond, IExpression body)
        {
            Condition = cond;
            Body = body;
        }

        public IExpression Body { get; set; }
        public IExpression Condition { get; set; }

        public ExpressionKind Kind => ExpressionKind.Do;

        public ITypeNode ResultType => Body.ResultType;
    }

}
