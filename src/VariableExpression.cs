namespace Zalnovel.Tools.Hnc.Generator
{
    /// <summary>
    /// A variable definition; the code generator pops the value on the stack into a new register.
    /// </summary>
    internal class VariableExpression : IExpression
    {
        public VariableExpression(string name)
        {
            Value = name;
        }

        public string Value { get; set; }
        public ExpressionKind Kind => ExpressionKind.VariableDefinition;
        public ITypeNode ResultType { get; set; }
    }
}
