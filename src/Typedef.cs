/*
 * Holds a type alias as a namespace item: the alias name and the type node it stands for.
 */
namespace Zalnovel.Tools.Hnc.Generator
{
    /// <summary>
    /// A type alias (rule 21).
    /// </summary>
    internal class Typedef : IConstruction
    {
        public Typedef(string alias, ITypeNode type)
        {
            Alias = alias;
            Type = type;
        }

        public string Alias { get; set; }
        public ITypeNode Type { get; set; }
    }
}
