using System.Text.RegularExpressions;

namespace Zalnovel.Core
{
    public static class StringExtensions
    {
        /// <summary>
        /// True for a number literal and for true, false and null.
        /// </summary>
        public static bool IsConstant(this string s)
        {
            return s == "true" || s == "false" || s == "null" ||
                   Regex.IsMatch(s, @"^-?[0-9]+(\.[0-9]+)?$");
        }
    }
}
