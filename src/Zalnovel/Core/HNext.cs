namespace Zalnovel.Core
{
    public static class HNext
    {
        /// <summary>
        /// The operand of "lds" for a message parameter: its name as a quoted string.
        /// </summary>
        public static string MessageParamToAsm(string name)
        {
            return "\"" + name + "\"";
        }
    }
}
