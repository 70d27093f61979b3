namespace Zalnovel.Tools.Hnc.Generator {
    /// <summary>
    /// An item of a namespace's Content: a Function, a Namespace or a Typedef.
    /// </summary>
    interface IConstruction {
    }
}
