using System.Collections.Generic;
using System.Text;

namespace Zalnovel.Core
{
    /// <summary>
    /// One line of the indented meta text format, "name value", with its child lines one level
    /// (two spaces) deeper.
    /// </summary>
    public class MetaTextLine
    {
        public MetaTextLine(int level, string name, string value)
        {
            Level = level;
            Name = name;
            Value = value;
        }

        public int Level { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public List<MetaTextLine> Children { get; } = new List<MetaTextLine>();

        public MetaTextLine AddChildren(string name, string value)
        {
            var child = new MetaTextLine(Level + 1, name, value);
            Children.Add(child);
            return child;
        }

        /// <summary>
        /// The line and its children as text, one line each.
        /// </summary>
        public override string ToString()
        {
            var text = new StringBuilder();
            text.Append(new string(' ', Level * 2)).Append(Name).Append(' ').Append(Value).Append('\n');
            foreach (var child in Children)
                text.Append(child);
            return text.ToString();
        }
    }
}
