/*
 * Rebuilds the MetaTextLine tree from indented meta text, keeping the last open line of each depth
 * so that each new line attaches to the open line one level up.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Zalnovel.Core;
using Zalnovel.Diagnostics;

namespace Zalnovel.Parsing
{
    public static class MetaTextParser
    {
        /// <summary>
        /// Reads meta text back into its top lines with their children. A line indented more than
        /// one level below the line before it goes to the terminator.
        /// </summary>
        public static List<MetaTextLine> ParseFile(string path, Terminator terminator, Encoding encoding)
        {
            var top = new List<MetaTextLine>();
            var open = new List<MetaTextLine>();
            var number = 0;
            foreach (var line in File.ReadAllLines(path, encoding))
            {
                number++;
                var text = line.TrimStart(' ');
                if (text.Length == 0)
                    continue;
                // Two spaces make one level, and the division drops an odd space, so three leading
                // spaces read as level 1.
                var level = (line.Length - text.Length) / 2;
                if (level > open.Count)
                {
                    terminator.Error($"{path}({number}): line indented past its parent");
                    continue;
                }
                var space = text.IndexOf(' ');
                var name = space < 0 ? text : text.Substring(0, space);
                var value = space < 0 ? "" : text.Substring(space + 1);
                var item = level == 0 ? new MetaTextLine(0, name, value) : open[level - 1].AddChildren(name, value);
                if (level == 0)
                    top.Add(item);
                // Closes deeper lines so later lines cannot attach to them: with open lines at
                // levels 0, 1 and 2, a level-1 line keeps only level 0 and then adds itself.
                open.RemoveRange(level, open.Count - level);
                open.Add(item);
            }
            return top;
        }
    }
}
