/*
 * Builds .xlsx packages by hand from Sheet and Row objects. SaveSheets cleans the sheet names and
 * writes the content types, relationships, workbook, one style sheet and one worksheet part per
 * sheet; Ws renders a sheet with column widths, inline-string cells, merges and A4 page setup, and
 * calls Fit for any row without a set height. Save wraps a single sheet with at most one merge,
 * and Col, Esc and Put are shared with Docx.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace GqDesk
{
    /// <summary>
    /// 手写 Office Open XML 出 .xlsx：单元格一律 inlineStr 文本（金额已格式化好），不写共享字符串。
    /// SheetRead 只认 xl/worksheets/sheetN.xml 里 &lt;row r=..&gt;…&lt;/row&gt; 与带闭合的 &lt;c r=..&gt;…&lt;/c&gt;，
    /// 所以行、格都不写自闭合形式。
    /// 样式：0 空行　1 表头（粗体、底纹、边框、居中）　2 正文（边框、换行）　3 说明（无框、换行）　4 强调（粗体、边框）
    /// </summary>
    public static class Xlsx
    {
        /// <summary>
        /// Style is an index into cellXfs, 0 to 4; a Height of 0 or less means Fit estimates the
        /// height.
        /// </summary>
        public class Row { public int Style; public string[] Cells; public double Height; public Row(int style, params string[] cells) { Style = style; Cells = cells; } }
        /// <summary>
        /// Widths are column widths in characters, one per column from A; Merges hold range strings
        /// such as "A2:C2".
        /// </summary>
        public class Sheet { public string Name; public int[] Widths; public List<string> Merges = new List<string>(); public List<Row> Rows = new List<Row>(); public Sheet(string name) { Name = name; } }

        const string Xml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";
        const string NsM = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        const string NsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string Ct = "application/vnd.openxmlformats-officedocument.spreadsheetml.";

        /// <summary>
        /// The order of the xf entries is the contract with Row.Style. Fills 0 and 1 are the two
        /// entries the format reserves, so the solid head colour is fill 2; font 1 is the bold one
        /// and border 1 is the thin one.
        /// </summary>
        static readonly string Styles = Xml + "<styleSheet xmlns=\"" + NsM + "\">"
            + "<fonts count=\"2\"><font><sz val=\"11\"/><name val=\"宋体\"/><charset val=\"134\"/></font><font><b/><sz val=\"11\"/><name val=\"宋体\"/><charset val=\"134\"/></font></fonts>"
            + "<fills count=\"3\"><fill><patternFill patternType=\"none\"/></fill><fill><patternFill patternType=\"gray125\"/></fill>"
            + "<fill><patternFill patternType=\"solid\"><fgColor rgb=\"FFD9E5F2\"/><bgColor indexed=\"64\"/></patternFill></fill></fills>"
            + "<borders count=\"2\"><border><left/><right/><top/><bottom/><diagonal/></border><border>"
            + "<left style=\"thin\"><color rgb=\"FF8497B0\"/></left><right style=\"thin\"><color rgb=\"FF8497B0\"/></right>"
            + "<top style=\"thin\"><color rgb=\"FF8497B0\"/></top><bottom style=\"thin\"><color rgb=\"FF8497B0\"/></bottom><diagonal/></border></borders>"
            + "<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs><cellXfs count=\"5\">"
            + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\"/>"
            + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"2\" borderId=\"1\" xfId=\"0\" applyFont=\"1\" applyFill=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment horizontal=\"center\" vertical=\"center\" wrapText=\"1\"/></xf>"
            + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"1\" xfId=\"0\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\" wrapText=\"1\"/></xf>"
            + "<xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\" xfId=\"0\" applyAlignment=\"1\"><alignment vertical=\"center\" wrapText=\"1\"/></xf>"
            + "<xf numFmtId=\"0\" fontId=\"1\" fillId=\"0\" borderId=\"1\" xfId=\"0\" applyFont=\"1\" applyBorder=\"1\" applyAlignment=\"1\"><alignment vertical=\"center\" wrapText=\"1\"/></xf>"
            + "</cellXfs><cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles></styleSheet>";

        public static void SaveSheets(string path, List<Sheet> sheets)
        {
            // 表名：去掉 Excel 禁用的 : \ / ? * [ ]，限 31 字，重名补 (2)(3)…
            var names = new List<string>();
            foreach (var s in sheets)
            {
                // Characters Excel forbids in sheet names are removed, then surrounding spaces and
                // apostrophes are trimmed.
                var n = Regex.Replace(s.Name ?? "", @"[:\\/?*\[\]]", "").Trim().Trim('\'');
                // A name left empty becomes "Sheet" plus its position, so the third sheet becomes
                // Sheet3.
                if (n.Length == 0) n = "Sheet" + (names.Count + 1);
                if (n.Length > 31) n = n.Substring(0, 31);
                var n0 = n;
                // The comparison ignores case, and the base is shortened so the suffix fits in 31;
                // a second and third "概况" become "概况(2)" and "概况(3)".
                for (int k = 2; names.Exists(x => string.Equals(x, n, StringComparison.OrdinalIgnoreCase)); k++)
                { var t = "(" + k + ")"; n = n0.Substring(0, Math.Min(n0.Length, 31 - t.Length)) + t; }
                names.Add(n);
            }
            var wb = new StringBuilder(); var rel = new StringBuilder(); var ct = new StringBuilder();
            // i serves as both the sheetId and the relationship id, and worksheet i is written as
            // sheet i.xml, so the three lists line up.
            for (int i = 1; i <= sheets.Count; i++)
            {
                wb.Append("<sheet name=\"" + Esc(names[i - 1]) + "\" sheetId=\"" + i + "\" r:id=\"rId" + i + "\"/>");
                rel.Append("<Relationship Id=\"rId" + i + "\" Type=\"" + NsR + "/worksheet\" Target=\"worksheets/sheet" + i + ".xml\"/>");
                ct.Append("<Override PartName=\"/xl/worksheets/sheet" + i + ".xml\" ContentType=\"" + Ct + "worksheet+xml\"/>");
            }
            using (var z = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                Put(z, "[Content_Types].xml", Xml + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/xl/workbook.xml\" ContentType=\"" + Ct + "sheet.main+xml\"/>"
                    + "<Override PartName=\"/xl/styles.xml\" ContentType=\"" + Ct + "styles+xml\"/>" + ct + "</Types>");
                Put(z, "_rels/.rels", Xml + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + NsR + "/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
                Put(z, "xl/workbook.xml", Xml + "<workbook xmlns=\"" + NsM + "\" xmlns:r=\"" + NsR + "\"><sheets>" + wb + "</sheets></workbook>");
                // The styles relationship takes the id after the last sheet so it cannot clash
                // with rId1 to rIdN.
                Put(z, "xl/_rels/workbook.xml.rels", Xml + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + rel
                    + "<Relationship Id=\"rId" + (sheets.Count + 1) + "\" Type=\"" + NsR + "/styles\" Target=\"styles.xml\"/></Relationships>");
                Put(z, "xl/styles.xml", Styles);
                for (int i = 0; i < sheets.Count; i++) Put(z, "xl/worksheets/sheet" + (i + 1) + ".xml", Ws(sheets[i]));
            }
        }

        public static void Save(string path, string sheetName, int[] widths, List<Row> rows, string range)
        {
            var s = new Sheet(sheetName) { Widths = widths, Rows = rows };
            if (!string.IsNullOrEmpty(range)) s.Merges.Add(range);   // RD 备注列：只首行有字，整列合并
            SaveSheets(path, new List<Sheet> { s });
        }

        static string Ws(Sheet s)
        {
            // fitToPage turns on the fit settings that pageSetup gives below.
            var sb = new StringBuilder(Xml + "<worksheet xmlns=\"" + NsM + "\" xmlns:r=\"" + NsR + "\"><sheetPr><pageSetUpPr fitToPage=\"1\"/></sheetPr>");
            if (s.Widths != null && s.Widths.Length > 0)
            {
                sb.Append("<cols>");
                for (int i = 0; i < s.Widths.Length; i++) sb.Append("<col min=\"" + (i + 1) + "\" max=\"" + (i + 1) + "\" width=\"" + s.Widths[i] + "\" customWidth=\"1\"/>");
                sb.Append("</cols>");
            }
            sb.Append("<sheetData>");
            for (int r = 0; r < s.Rows.Count; r++)
            {
                var row = s.Rows[r];
                // Heights are always written as custom heights, using the invariant culture so the
                // decimal mark is a dot.
                sb.Append("<row r=\"" + (r + 1) + "\" ht=\"" + (row.Height > 0 ? row.Height : Fit(s, r)).ToString(CultureInfo.InvariantCulture) + "\" customHeight=\"1\">");
                for (int c = 0; row.Cells != null && c < row.Cells.Length; c++)
                {
                    var v = row.Cells[c] ?? "";
                    // An empty cell is still written with its style so borders show on blank
                    // cells, but it gets no t or value.
                    sb.Append("<c r=\"" + Col(c) + (r + 1) + "\" s=\"" + row.Style + "\"" + (v.Length > 0
                        ? " t=\"inlineStr\"><is><t xml:space=\"preserve\">" + Esc(v) + "</t></is></c>" : "></c>"));
                }
                sb.Append("</row>");
            }
            sb.Append("</sheetData>");
            if (s.Merges.Count > 0)
            {
                sb.Append("<mergeCells count=\"" + s.Merges.Count + "\">");
                foreach (var m in s.Merges) sb.Append("<mergeCell ref=\"" + m + "\"/>");
                sb.Append("</mergeCells>");
            }
            // A4，按页宽缩放；列宽合计超过约 100 字符改横向
            int tot = 0; if (s.Widths != null) foreach (var w in s.Widths) tot += w;
            // paperSize 9 is A4; fitToWidth 1 with fitToHeight 0 fits one page across and lets the
            // sheet run onto as many pages as needed.
            return sb + "<pageMargins left=\"0.5\" right=\"0.5\" top=\"0.6\" bottom=\"0.6\" header=\"0.3\" footer=\"0.3\"/>"
                + "<pageSetup paperSize=\"9\" orientation=\"" + (tot > 100 ? "landscape" : "portrait") + "\" fitToWidth=\"1\" fitToHeight=\"0\"/></worksheet>";
        }

        // 行高按字数估（LibreOffice 打开时不会按换行自动撑高）：汉字算 2 个字符宽，每行 14 磅、上下共留 5 磅；横向合并的格按合并后的总宽算
        static double Fit(Sheet s, int r)
        {
            // n is the greatest line count of any cell in the row, at least 1.
            int n = 1; var cells = s.Rows[r].Cells ?? new string[0];
            for (int c = 0; c < cells.Length; c++)
            {
                int c1 = c, k = 0; double w = 0;
                // When a merge starts at this cell, c1 becomes the last column of the merge, read
                // from the letters of its end reference; "A2:C2" gives 2.
                foreach (var m in s.Merges) { var p = m.Split(':'); if (p.Length == 2 && p[0] == Col(c) + (r + 1)) { c1 = -1; foreach (var ch in p[1]) if (ch >= 'A' && ch <= 'Z') c1 = (c1 + 1) * 26 + ch - 'A'; } }
                // A column without a width counts as 9 characters.
                for (int i = c; i <= c1; i++) w += s.Widths != null && i < s.Widths.Length ? s.Widths[i] : 9;
                foreach (var seg in (cells[c] ?? "").Split('\n'))
                { double u = 0; foreach (var ch in seg) u += ch >= 0x2E80 ? 2 : 1.1; k += Math.Max(1, (int)Math.Ceiling(u / Math.Max(1, w - 1))); }
                n = Math.Max(n, k);
            }
            return 5 + 14 * n;
        }

        // 列号：0→A，26→AA
        internal static string Col(int i) { return (i >= 26 ? Col(i / 26 - 1) : "") + (char)('A' + i % 26); }

        // XML 转义，顺带去掉 XML 不许出现的控制字符（Word 粘贴来的 \v 之类）
        internal static string Esc(string s)
        {
            // & is replaced first so the entities added after it are not escaped twice; tab and
            // newline are kept, and a lone \r is left as it is.
            return Regex.Replace((s ?? "").Replace("\r\n", "\n").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"),
                @"[\x00-\x08\x0B\x0C\x0E-\x1F]", "");
        }

        internal static void Put(ZipArchive z, string name, string xml)
        {
            // Writes UTF-8 with no byte-order mark; disposing the writer closes the entry stream.
            using (var w = new StreamWriter(z.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
        }
    }
}
