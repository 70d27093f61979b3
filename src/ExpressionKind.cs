namespace Zalnovel.Tools.Hnc.Generator {
    /// <summary>
    /// The form of an expression; Function.AddInstruction and StaticLink switch on it.
    /// </summary>
    enum ExpressionKind {
        New,
        Operator,
        Assigment,
        Value,
        ConstantString,
        Return,
        Call,
        InitializerList,
        MessageInitializer,
        CodeBlock,
        VariableDefinition,
        If,
        While,
        Do,
        Switch,
        Case
    }
}
