/*
 * Splits a multi-line field into rows of trimmed, pipe-separated cells for the Docs class.
 */
using System;
using System.Collections.Generic;

namespace GqDesk
{
    public static partial class Docs
    {
        /// <summary>“一行一项，列用 | 隔开”的字段拆成行；空行跳过，每格去空白，不足 cols 列补空。</summary>
        private static List<string[]> Rows(string text, int cols)
        {
            var list = new List<string[]>();
            if (string.IsNullOrWhiteSpace(text)) return list;
            foreach (var line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                if (line.Trim().Length == 0) continue;
                var cells = new List<string>();
                foreach (var c in line.Split('|')) cells.Add(c.Trim());
                while (cells.Count < cols) cells.Add("");
                list.Add(cells.ToArray());
            }
            return list;
        }
    }
}
