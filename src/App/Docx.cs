/*
 * Turns the HTML page that Docs.Shell produces into a Word package and into worksheet data. Parse
 * walks the tags once with the Tok regex and reduces them to a flat list of DocBlock: styled
 * paragraphs, tables with rows and cells, and a pb marker that ends the cover. Save renders those
 * blocks as WordprocessingML paragraphs and tables and zips them, with fixed styles and settings
 * parts, through Xlsx.Put. Sheets reuses the same table blocks to build Xlsx.Sheet objects. Both
 * paths share Pct for column fractions, and inline bold and line breaks stay as HTML in block text
 * until Runs or Plain turns them into runs or plain text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace GqDesk
{
    /// <summary>
    /// Docs.Shell 出的 HTML → .docx（手写 WordprocessingML）；页里的表格 → Xlsx.Sheet。
    /// HTML 由本程序生成（标签规整、属性单引号），按标签逐个走一遍，先归成 DocBlock 再输出。
    /// </summary>
    public static class Docx
    {
        const string Xml = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n";
        const string NsW = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        const string NsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const int TW = 9978;   // 版心宽：A4 11906 减左右边距 964×2（twip）
        /// <summary>
        /// Names are padded with spaces so a lookup of " " + name + " " matches whole names only;
        /// "h" or "d" never match inside "h1" or "date".
        /// </summary>
        const string Kinds = " h1 h2 h3 p ph sub org ttl date sign foot ";   // 有段落样式的块
        /// <summary>
        /// Group 1 is the closing slash, group 2 the tag name and group 3 the raw attribute text;
        /// the second alternative matches a run of text, and there group 2 fails, which is how
        /// callers tell text from tags.
        /// </summary>
        static readonly Regex Tok = new Regex(@"<(/?)(\w+)([^>]*)>|[^<]+");

        /// <summary>
        /// Writes the package to path, overwriting any file there, and returns the same path. A pb
        /// block emits nothing itself; it sets brk, which the next block uses and then clears.
        /// </summary>
        public static string Save(string html, string path)
        {
            var sb = new StringBuilder(); bool brk = false;
            foreach (var b in Parse(html))
            {
                if (b.Kind == "pb") { brk = true; continue; }   // 封面之后另起一页
                // A table takes no pageBreakBefore, since that is a paragraph property, so the
                // page break goes into an empty paragraph placed before it.
                if (b.Kind == "table") sb.Append((brk ? "<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>" : "") + Table(b));
                else
                {
                    // The ph flag overrides the tag, so a p with class ph gets the
                    // lighter-coloured ph style instead of p.
                    var k = b.Ph ? "ph" : b.Kind;
                    // A kind that is not listed in Kinds, such as a div with some other class,
                    // gets no pStyle and falls back to Normal.
                    sb.Append("<w:p><w:pPr>" + (Kinds.Contains(" " + k + " ") ? "<w:pStyle w:val=\"" + k + "\"/>" : "")
                        + (brk ? "<w:pageBreakBefore/>" : "") + "</w:pPr>" + Runs(b.Text, false) + "</w:p>");
                }
                brk = false;
            }
            // The section properties must come last in the body: an A4 page of 11906 by 16838
            // twips with 964-twip side margins, which is where TW = 11906 − 2 × 964 = 9978 comes
            // from.
            sb.Append("<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/><w:pgMar w:top=\"794\" w:right=\"964\" w:bottom=\"794\" w:left=\"964\" w:header=\"567\" w:footer=\"567\" w:gutter=\"0\"/></w:sectPr>");
            using (var z = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // The rels and xml extensions are covered by defaults; the three Override entries
                // give the main document, styles and settings parts their own content types.
                Xlsx.Put(z, "[Content_Types].xml", Xml + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                    + "<Override PartName=\"/word/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml\"/>"
                    + "<Override PartName=\"/word/settings.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.settings+xml\"/></Types>");
                Xlsx.Put(z, "_rels/.rels", Xml + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + NsR + "/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
                // Save and Table refer to styles only by id, so document.xml needs this link to
                // styles.xml to resolve them; settings.xml is linked the same way.
                Xlsx.Put(z, "word/_rels/document.xml.rels", Xml + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"" + NsR + "/styles\" Target=\"styles.xml\"/><Relationship Id=\"rId2\" Type=\"" + NsR + "/settings\" Target=\"settings.xml\"/></Relationships>");
                Xlsx.Put(z, "word/document.xml", Xml + "<w:document xmlns:w=\"" + NsW + "\"><w:body>" + sb + "</w:body></w:document>");
                Xlsx.Put(z, "word/styles.xml", Styles);
                // 两端对齐的段里 <br> 前那一行不拉开字距（同浏览器）
                Xlsx.Put(z, "word/settings.xml", Xml + "<w:settings xmlns:w=\"" + NsW + "\"><w:compat><w:doNotExpandShiftReturn/>"
                    + "<w:compatSetting w:name=\"compatibilityMode\" w:uri=\"http://schemas.microsoft.com/office/word\" w:val=\"15\"/></w:compat></w:settings>");
            }
            return path;
        }

        // 每张表一个工作表：th 行样式 1，其余 2；colspan 记合并；表名取前面最近的 h2/h3，没有就叫“表N”
        public static List<Xlsx.Sheet> Sheets(string html)
        {
            var l = new List<Xlsx.Sheet>(); string h = null; int n = 0;
            foreach (var b in Parse(html))
            {
                if (b.Kind == "h2" || b.Kind == "h3") h = Plain(b.Text);
                if (b.Kind != "table") continue;
                var s = new Xlsx.Sheet(string.IsNullOrEmpty(h) ? "表" + (n + 1) : h); n++;
                var f = Pct(b); s.Widths = new int[b.Cols];
                // Each width is the column's fraction of the table times 110 characters, at least
                // 6; for four equal columns, 0.25 × 110 = 27.5 rounds to 28.
                for (int i = 0; i < b.Cols; i++) s.Widths[i] = Math.Max(6, (int)Math.Round(f[i] * 110));
                foreach (var r in b.Rows)
                {
                    // y is the 1-based spreadsheet row of this row, since rows are appended in
                    // order.
                    var cells = new List<string>(); int y = s.Rows.Count + 1;
                    foreach (var c in r.Cells)
                    {
                        // A span becomes a merge from the current column to the last one it
                        // covers; a 3-wide cell at column 0 of row 2 gives "A2:C2".
                        if (c.Span > 1) s.Merges.Add(Xlsx.Col(cells.Count) + y + ":" + Xlsx.Col(cells.Count + c.Span - 1) + y);
                        cells.Add(Plain(c.Text));
                        // Blank cells fill out the span, so the cells that follow stay under the
                        // right column letters.
                        for (int k = 1; k < c.Span; k++) cells.Add("");
                    }
                    // Any row holding a th uses style 1, the bold shaded head; all other rows use
                    // style 2.
                    s.Rows.Add(new Xlsx.Row(r.Head ? 1 : 2, cells.ToArray()));
                }
                l.Add(s);
            }
            return l;
        }

        // ── HTML → 内容块 ─────────────────────────────────────────────
        // 段落块 Kind = h1/h2/h3/p 或 div 的 class（sub、org、ttl、date、sign、foot）；表格块 Kind = table；封面结束补一个 pb。
        // 块与单元格的 Text 保留行内 HTML（<b>、<br>），输出时再拆成 run。
        static List<DocBlock> Parse(string html)
        {
            // divs stacks the class of every open div, including empty ones, so each closing tag
            // pops its own opener; wd maps a column index to the first width percentage seen in
            // the current table.
            var l = new List<DocBlock>(); var divs = new Stack<string>(); var wd = new Dictionary<int, string>();
            // buf is one buffer shared by paragraphs and cells; col is the grid column where the
            // next cell in the current row begins.
            DocBlock p = null, tb = null; DocRow tr = null; DocCell td = null; StringBuilder buf = null; int col = 0;
            int i = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            // Everything up to and including the body start tag is cut off; without a body tag the
            // whole string is parsed.
            if (i >= 0) html = html.Substring(html.IndexOf('>', i) + 1);
            // Comments and the head, style, title and script elements are removed so their text is
            // not collected as content.
            html = Regex.Replace(html, @"<!--.*?-->|<(head|style|title|script)\b.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            // flush stores the buffered text and adds the block, then clears p and buf whether or
            // not a block was open.
            Action flush = () => { if (p != null) { p.Text = buf.ToString(); l.Add(p); } p = null; buf = null; };
            foreach (Match m in Tok.Matches(html))
            {
                // Text is kept only while a paragraph or cell buffer is open, so whitespace
                // between block tags is dropped.
                if (!m.Groups[2].Success) { if (buf != null) buf.Append(m.Value); continue; }
                // The class list is padded so that tests like Contains(" ph ") match whole class
                // names.
                string t = m.Groups[2].Value.ToLowerInvariant(), a = m.Groups[3].Value, cls = " " + Attr(a, "class") + " ";
                bool end = m.Groups[1].Value == "/";
                switch (t)
                {
                    case "h1": case "h2": case "h3": case "p":
                        if (end) flush();
                        else { p = new DocBlock { Kind = t, Ph = cls.Contains(" ph ") }; buf = new StringBuilder(); }
                        break;
                    case "div":
                        if (!end)
                        {
                            var k = Attr(a, "class"); divs.Push(k);
                            // The cover div only wraps other blocks and makes no paragraph; any
                            // other div becomes a paragraph whose Kind is its class string.
                            if (k != "cover") { p = new DocBlock { Kind = k }; buf = new StringBuilder(); }
                        }
                        else if (divs.Count > 0 && divs.Pop() == "cover") l.Add(new DocBlock { Kind = "pb" });
                        else flush();
                        break;
                    case "table":
                        // NoBorder is set when a cover div is open anywhere on the stack, not only
                        // directly around the table; wd is cleared so widths do not leak from one
                        // table into the next.
                        if (!end) { tb = new DocBlock { Kind = "table", Rows = new List<DocRow>(), NoBorder = divs.Contains("cover") }; wd.Clear(); }
                        else if (tb != null)
                        {
                            // Cols is the widest row counted in spans: a row of cells spanning 1
                            // and 2 counts 3.
                            foreach (var r in tb.Rows) { int n = 0; foreach (var c in r.Cells) n += c.Span; tb.Cols = Math.Max(tb.Cols, n); }
                            tb.Widths = new string[tb.Cols];
                            // Widths gathered for columns past Cols are dropped; columns without a
                            // width stay null for Pct to fill in.
                            foreach (var kv in wd) if (kv.Key < tb.Cols) tb.Widths[kv.Key] = kv.Value;
                            l.Add(tb); tb = null; tr = null;
                        }
                        break;
                    case "tr":
                        // A tr outside a table is ignored, and col restarts at 0 for each row.
                        if (!end && tb != null) { tr = new DocRow(); tb.Rows.Add(tr); col = 0; }
                        break;
                    case "th": case "td":
                        // Closing a cell also clears buf, so text after the cell and before the
                        // next one is not kept.
                        if (end) { if (td != null) td.Text = buf.ToString(); td = null; buf = null; }
                        else if (tr != null)
                        {
                            int sp; string st = Attr(a, "style");
                            // A colspan that is missing, not a number, or 1 or less gives a span
                            // of 1.
                            td = new DocCell { Span = int.TryParse(Attr(a, "colspan"), out sp) && sp > 1 ? sp : 1 };
                            td.Key = t == "th" || cls.Contains(" kk ");
                            td.Shade = td.Key || cls.Contains(" k ") || st.Contains("background");
                            // A key cell, meaning a th or class kk, is bold, shaded and centred;
                            // class c centres, classes r, lab and gs align right, and everything
                            // else keeps the paragraph default.
                            td.Align = td.Key || cls.Contains(" c ") ? "c" : cls.Contains(" r ") || cls.Contains(" lab ") || cls.Contains(" gs ") ? "r" : "";
                            if (t == "th") tr.Head = true;
                            // Regex.Match finds the first width, and the style text comes first,
                            // so an inline width on a lab cell wins over the appended 28%.
                            var w = Regex.Match(st + (cls.Contains(" lab ") ? ";width:28%" : ""), @"width:\s*(\d+(?:\.\d+)?)%");   // 封面标签列 CSS 给 28%
                            // Only single-column cells set a width, and the first cell to give one
                            // for a column keeps it.
                            if (w.Success && td.Span == 1 && !wd.ContainsKey(col)) wd[col] = w.Groups[1].Value;
                            col += td.Span; tr.Cells.Add(td); buf = new StringBuilder();
                        }
                        break;
                    default:   // <b> <br> 等行内标签原样留着
                        if (buf != null) buf.Append(m.Value);
                        break;
                }
            }
            return l;
        }

        static string Attr(string a, string n)
        {
            // Finds name= followed by a quote of either kind and takes the text up to the next
            // quote; an absent attribute gives "".
            var m = Regex.Match(a, @"\b" + n + @"\s*=\s*['""]([^'""]*)");
            return m.Success ? m.Groups[1].Value : "";
        }

        // 列宽占比：写了 width:N% 的照用，其余平分剩下的；归一到 1
        static double[] Pct(DocBlock b)
        {
            // Explicit percentages are summed, the columns without one share whatever is left,
            // with at least 8 each, and then every value is divided by the total. With widths 30,
            // none, none, the two free columns get max(70, 16) / 2 = 35 each, giving 0.30, 0.35,
            // 0.35; with 95 given and two free, each free column gets 8, the total is 111, and the
            // given share shrinks to 95/111.
            var w = new double[b.Cols]; double used = 0, tot = 0; int free = 0;
            for (int i = 0; i < b.Cols; i++)
                if (b.Widths[i] != null) used += w[i] = double.Parse(b.Widths[i], CultureInfo.InvariantCulture); else free++;
            for (int i = 0; i < b.Cols; i++) { if (b.Widths[i] == null) w[i] = Math.Max(100 - used, free * 8.0) / free; tot += w[i]; }
            for (int i = 0; i < b.Cols; i++) w[i] /= tot;
            return w;
        }

        // 行内 HTML → 纯文本（表格导出用）：<br> 换行，其余标签去掉，实体解码
        static string Plain(string s)
        {
            // Whitespace is collapsed first so source line breaks count as spaces; then each br,
            // together with one space on either side, becomes a real newline.
            s = Regex.Replace(Regex.Replace(s ?? "", "[ \t\r\n]+", " "), @" ?<br\s*/?> ?", "\n", RegexOptions.IgnoreCase);
            // Only spaces are trimmed, so the newlines from br survive for Xlsx.Fit and the sheet
            // cells.
            return WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", "")).Trim(' ');
        }

        // 行内 HTML → w:r：<b>/<strong> 加粗，<br> 软回车
        static string Runs(string s, bool bold)
        {
            // b counts nested bold tags, so text stays bold until every open b or strong is
            // closed; passing bold starts the count at 1, so key cells are bold throughout.
            var sb = new StringBuilder(); int b = bold ? 1 : 0;
            // Every form of br becomes plain "<br>" so Tok reads it as a tag named br.
            s = Regex.Replace(Regex.Replace(s ?? "", "[ \t\r\n]+", " "), @" ?<br\s*/?> ?", "<br>", RegexOptions.IgnoreCase).Trim(' ');
            foreach (Match m in Tok.Matches(s))
            {
                var t = m.Groups[2].Value.ToLowerInvariant();
                // Text is entity-decoded and then XML-escaped again; xml:space="preserve" keeps
                // the space at a run's edge, as in "a <b>b</b>".
                if (!m.Groups[2].Success) sb.Append("<w:r>" + (b > 0 ? "<w:rPr><w:b/></w:rPr>" : "") + "<w:t xml:space=\"preserve\">" + Xlsx.Esc(WebUtility.HtmlDecode(m.Value)) + "</w:t></w:r>");
                else if (t == "br") sb.Append("<w:r><w:br/></w:r>");
                else if (t == "b" || t == "strong") b += m.Groups[1].Value == "/" ? -1 : 1;
            }
            return sb.ToString();
        }

        static string Table(DocBlock b)
        {
            // In a pct-type width, 5000 means 100%, so the cover table is 3800 wide, that is 76%.
            var f = Pct(b); double pct = b.NoBorder ? 0.76 : 1;   // 封面表 76%、居中、只留虚线下划线
            var g = new int[b.Cols];
            var sb = new StringBuilder("<w:tbl><w:tblPr><w:tblW w:w=\"" + (int)(pct * 5000) + "\" w:type=\"pct\"/><w:jc w:val=\"center\"/><w:tblBorders>");
            string ln = "w:val=\"single\" w:sz=\"4\" w:space=\"0\" w:color=\"8497B0\"/>", ds = "w:val=\"dashed\" w:sz=\"4\" w:space=\"0\" w:color=\"7A8899\"/>", no = "w:val=\"none\" w:sz=\"0\" w:space=\"0\" w:color=\"auto\"/>";
            sb.Append(b.NoBorder
                ? "<w:top " + no + "<w:left " + no + "<w:bottom " + ds + "<w:right " + no + "<w:insideH " + ds + "<w:insideV " + no
                : "<w:top " + ln + "<w:left " + ln + "<w:bottom " + ln + "<w:right " + ln + "<w:insideH " + ln + "<w:insideV " + ln);
            sb.Append("</w:tblBorders><w:tblLayout w:type=\"fixed\"/><w:tblCellMar><w:top w:w=\"60\" w:type=\"dxa\"/><w:left w:w=\"80\" w:type=\"dxa\"/>"
                + "<w:bottom w:w=\"60\" w:type=\"dxa\"/><w:right w:w=\"80\" w:type=\"dxa\"/></w:tblCellMar></w:tblPr><w:tblGrid>");
            // Grid widths in twips are the text width times the table share times the column
            // fraction, cut to whole numbers; a quarter column of a full-width table is 9978 ×
            // 0.25 = 2494.5, which gives 2494.
            for (int i = 0; i < b.Cols; i++) { g[i] = (int)(TW * pct * f[i]); sb.Append("<w:gridCol w:w=\"" + g[i] + "\"/>"); }
            sb.Append("</w:tblGrid>");
            foreach (var r in b.Rows)
            {
                // cantSplit keeps each row on one page; rows holding a th are marked as header
                // rows, which Word repeats on each page when they lead the table.
                sb.Append("<w:tr><w:trPr><w:cantSplit/>" + (r.Head ? "<w:tblHeader/>" : "") + "</w:trPr>");
                int c0 = 0;
                foreach (var c in r.Cells)
                {
                    int w = 0;
                    // A cell's width is the sum of the grid columns it spans, clamped at Cols so
                    // an over-long span cannot index past the grid.
                    for (int k = c0; k < c0 + c.Span && k < b.Cols; k++) w += g[k];
                    c0 += c.Span;
                    // Cover tables keep the Normal paragraph style and its larger text, while
                    // other tables use the smaller td style; head rows get the darker fill and
                    // centred vertical alignment.
                    sb.Append("<w:tc><w:tcPr><w:tcW w:w=\"" + w + "\" w:type=\"dxa\"/>" + (c.Span > 1 ? "<w:gridSpan w:val=\"" + c.Span + "\"/>" : "")
                        + (c.Shade ? "<w:shd w:val=\"clear\" w:color=\"auto\" w:fill=\"" + (r.Head ? "D9E5F2" : "EEF3F8") + "\"/>" : "")
                        + "<w:vAlign w:val=\"" + (r.Head ? "center" : "top") + "\"/></w:tcPr><w:p><w:pPr>" + (b.NoBorder ? "" : "<w:pStyle w:val=\"td\"/>")
                        + (c.Align == "c" ? "<w:jc w:val=\"center\"/>" : c.Align == "r" ? "<w:jc w:val=\"right\"/>" : "") + "</w:pPr>" + Runs(c.Text, c.Key) + "</w:p></w:tc>");
                }
                sb.Append("</w:tr>");
            }
            // 表后空一小行：对应 CSS 的下边距，也免得两张表粘成一张
            return sb + "</w:tbl><w:p><w:pPr><w:pStyle w:val=\"td\"/></w:pPr></w:p>";
        }

        // ── 样式：尺寸按 Shell 的 CSS 折算（pt×2 = 半磅；px×15 = twip）─────────
        static string St(string id, string name, string ppr, string rpr)
        {
            return "<w:style w:type=\"paragraph\" w:customStyle=\"1\" w:styleId=\"" + id + "\"><w:name w:val=\"" + name + "\"/><w:basedOn w:val=\"Normal\"/>"
                + (id == "h2" || id == "h3" ? "<w:next w:val=\"p\"/>" : "") + "<w:qFormat/><w:pPr>" + ppr + "</w:pPr><w:rPr>" + rpr + "</w:rPr></w:style>";
        }
        const string Hei = "<w:rFonts w:ascii=\"Microsoft YaHei\" w:hAnsi=\"Microsoft YaHei\" w:eastAsia=\"Microsoft YaHei\"/>";
        /// <summary>
        /// Sizes are in half-points and go into both sz and szCs, so 23 gives 11.5 pt.
        /// </summary>
        static string Sz(int hp) { return "<w:sz w:val=\"" + hp + "\"/><w:szCs w:val=\"" + hp + "\"/>"; }

        /// <summary>
        /// The default line spacing of 360 in auto mode is 360/240 = 1.5 lines. The style ids must
        /// match Kinds plus td, since paragraphs refer to them only by id.
        /// </summary>
        static readonly string Styles = Xml + "<w:styles xmlns:w=\"" + NsW + "\"><w:docDefaults><w:rPrDefault><w:rPr>"
            + "<w:rFonts w:ascii=\"Times New Roman\" w:hAnsi=\"Times New Roman\" w:eastAsia=\"SimSun\" w:cs=\"Times New Roman\"/><w:color w:val=\"1B2733\"/>" + Sz(23)
            + "<w:lang w:val=\"en-US\" w:eastAsia=\"zh-CN\"/></w:rPr></w:rPrDefault><w:pPrDefault><w:pPr><w:spacing w:after=\"0\" w:line=\"360\" w:lineRule=\"auto\"/></w:pPr></w:pPrDefault></w:docDefaults>"
            + "<w:style w:type=\"paragraph\" w:default=\"1\" w:styleId=\"Normal\"><w:name w:val=\"Normal\"/><w:qFormat/></w:style>"
            + St("h1", "Title", "<w:keepNext/><w:spacing w:after=\"90\"/><w:jc w:val=\"center\"/>", Hei + "<w:b/><w:spacing w:val=\"30\"/>" + Sz(40))
            + St("sub", "副标题行", "<w:spacing w:after=\"390\"/><w:jc w:val=\"center\"/>", "<w:color w:val=\"5C6B7A\"/>" + Sz(19))
            + St("h2", "heading 1", "<w:keepNext/><w:spacing w:before=\"390\" w:after=\"150\"/><w:outlineLvl w:val=\"0\"/>", Hei + "<w:b/>" + Sz(28))
            + St("h3", "heading 2", "<w:keepNext/><w:spacing w:before=\"270\" w:after=\"120\"/><w:outlineLvl w:val=\"1\"/>", Hei + "<w:b/><w:color w:val=\"22405C\"/>" + Sz(24))
            + St("p", "正文段落", "<w:spacing w:after=\"150\"/><w:ind w:firstLineChars=\"200\" w:firstLine=\"460\"/><w:jc w:val=\"both\"/>", "")
            + St("ph", "待补段落", "<w:spacing w:after=\"150\"/><w:ind w:firstLineChars=\"200\" w:firstLine=\"460\"/><w:jc w:val=\"both\"/>", "<w:color w:val=\"8A96A3\"/>")
            + St("td", "表格文字", "<w:spacing w:line=\"288\" w:lineRule=\"auto\"/>", Sz(20))
            + St("sign", "落款", "<w:spacing w:before=\"690\" w:line=\"576\" w:lineRule=\"auto\"/><w:jc w:val=\"right\"/>", "")
            + St("foot", "页脚说明", "<w:pBdr><w:top w:val=\"dashed\" w:sz=\"4\" w:space=\"4\" w:color=\"C9D6E2\"/></w:pBdr><w:spacing w:before=\"570\"/>", "<w:color w:val=\"7A8899\"/>" + Sz(18))
            + St("org", "封面单位", "<w:spacing w:before=\"1020\" w:after=\"454\"/><w:jc w:val=\"center\"/>", "<w:spacing w:val=\"30\"/>" + Sz(28))
            + St("ttl", "封面标题", "<w:spacing w:before=\"340\" w:after=\"680\"/><w:jc w:val=\"center\"/>", Hei + "<w:b/><w:spacing w:val=\"150\"/>" + Sz(52))
            + St("date", "封面日期", "<w:spacing w:before=\"794\" w:line=\"528\" w:lineRule=\"auto\"/><w:jc w:val=\"center\"/>", Sz(24))
            + "</w:styles>";
    }
}
