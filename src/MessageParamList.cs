using System.Collections.Generic;

namespace Zalnovel.Tools.Hnc.Generator
{
    /// <summary>
    /// Ordered message parameters; both constructors leave Parameters non-null.
    /// </summary>
    class MessageParamList
    {
        public List<MessageParam> Parameters { get; set; }
        /// <summary>
        /// Starts with exactly one entry: parameter, stored as given.
        /// </summary>
        public MessageParamList(MessageParam parameter)
        {
            Parameters = new List<MessageParam>();
            Parameters.Add(parameter);
        }
        public MessageParamList()
        {
            Parameters = new List<MessageParam>();
        }
    }
}
