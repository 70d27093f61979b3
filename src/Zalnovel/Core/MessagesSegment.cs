using System.Collections.Generic;
using System.Text;

namespace Zalnovel.Core
{
    /// <summary>
    /// The message templates of a program; a template's number is its position in the segment.
    /// </summary>
    public class MessagesSegment
    {
        private readonly List<MetaTextLine> Templates = new List<MetaTextLine>();

        /// <summary>
        /// Returns the number of the template, adding it when no equal template is there yet.
        /// </summary>
        public int RegisterMessage(MetaTextLine template)
        {
            var text = template.ToString();
            var index = Templates.FindIndex(t => t.ToString() == text);
            if (index >= 0)
                return index;
            Templates.Add(template);
            return Templates.Count - 1;
        }

        public bool IsEmpty()
        {
            return Templates.Count == 0;
        }

        public string DumpSegment()
        {
            var text = new StringBuilder();
            foreach (var template in Templates)
                text.Append(template);
            return text.ToString();
        }

        public void LoadSegment(IEnumerable<MetaTextLine> templates)
        {
            Templates.AddRange(templates);
        }
    }
}
