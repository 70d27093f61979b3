/*
 * Lists twenty-six operation kinds; with no explicit values, members are numbered from zero in
 * declaration order, so reordering them changes their values.
 */
namespace Zalnovel.Tools.Hnc.Generator {
    enum FunctionKind {
        Add,
        Sub,
        Div,
        Mul,
        Not,
        Mod,
        Equals,
        Assign,
        Less,
        LessOrEqual,
        Greater,
        GreaterOrEqual,
        Get,
        Set,
        Length,
        IncPrefix,
        DecPrefix,
        Throw,
        BitAnd,
        BitOr,
        BitXor,
        Lhs,
        Rhs,
        Point,
        Xor,
        Deref
    }

}
