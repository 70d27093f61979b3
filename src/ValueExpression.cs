namespace Zalnovel.Tools.Hnc.Generator
{
    /// <summary>
    /// A read of a name or a literal; the code generator pushes its register, or the value itself
    /// when the name has no register.
    /// </summary>
    internal class ValueExpression : IExpression
    {
        public ValueExpression(string value, ITypeNode type)
        {
            Value = value;
            ResultType = type;
        }

        public string Value { get; set; }
        public ExpressionKind Kind => ExpressionKind.Value;
        public ITypeNode ResultType { get; set; }

        public override string ToString()
        {
            return Value;
        }
    }
}
