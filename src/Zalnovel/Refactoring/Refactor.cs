namespace Zalnovel.Refactoring
{
    public static class Refactor
    {
        /// <summary>
        /// "int32" gives "Int32"; an empty string stays as it is.
        /// </summary>
        public static string CapitalizeFirstLetter(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }
    }
}
