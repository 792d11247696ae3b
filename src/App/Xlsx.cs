using System;
using System.Collections.Generic;

namespace GqDesk
{
    public static class Xlsx
    {
        public class Row { public int Style; public string[] Cells; public double Height; public Row(int style, params string[] cells) { Style = style; Cells = cells; } }
        public class Sheet { public string Name; public int[] Widths; public List<string> Merges = new List<string>(); public List<Row> Rows = new List<Row>(); public Sheet(string name) { Name = name; } }
        public static void SaveSheets(string path, List<Sheet> sheets) { throw new NotImplementedException(); }
        public static void Save(string path, string sheetName, int[] widths, List<Row> rows, string range) { throw new NotImplementedException(); }
    }
}
