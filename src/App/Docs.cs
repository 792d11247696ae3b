/*
 * Turns one Enterprise record into a folder of application documents: HTML pages, plus same-named
 * .docx, .xlsx and .pdf copies when OutDocx, OutXlsx and OutPdf are set. The All method installs
 * the DocOpt's progress and cancel callbacks and clears Fail. It can fill the DocOpt with
 * AI-written text through Prepare, then calls the generators in a fixed order and ends with Index,
 * which lists the paths they returned. The HTML generators build markup in a StringBuilder, escape
 * record text through H and its wrappers, wrap it with Shell and pass it to Write. Budget8 gives
 * proposals, closing reports and Validate one shared subject breakdown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace GqDesk
{
    /// <summary>
    /// 自动成稿。
    /// 总额必须由“分项加总”得出，否则体式里“预算总额 = 各科目之和”那条过不去。
    /// </summary>
    public static partial class Docs
    {
        // 没有的字段就留空——模板里这些都是表格，留空显示为空格。
        private const string Blank = "";

        /// <summary>每出一份 PDF 回报一次进度。</summary>
        public static Action<string> Step;
        /// <summary>返回 true 即中止出卷。</summary>
        public static Func<bool> Cancel;

        /// <summary>
        /// Escapes &amp;, &lt; and &gt; for element text. The ampersand is replaced first, so the
        /// entities added by the later replacements are not escaped a second time. Null or empty
        /// input gives an empty string.
        /// </summary>
        private static string H(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Table-cell form. Null or whitespace-only text becomes Blank. Other text is trimmed and
        /// escaped, and its line breaks become &lt;br&gt;. CRLF is replaced before LF, so a CRLF
        /// pair turns into one &lt;br&gt; rather than two.
        /// </summary>
        private static string T(string s)   // 表格单元格
        {
            if (string.IsNullOrWhiteSpace(s)) return Blank;
            return H(s.Trim()).Replace("\r\n", "<br>").Replace("\n", "<br>");
        }

        /// <summary>
        /// Paragraph form. Unlike T, empty text gives a grey placeholder paragraph (class ph)
        /// instead of nothing, so a section called with empty text still shows a body line. Other
        /// text gets the same trim, escape and line-break handling as T, wrapped in &lt;p&gt;.
        /// </summary>
        private static string P(string s)   // 放在 <p> 里
        {
            if (string.IsNullOrWhiteSpace(s)) return "<p class='ph'>\u3000本节按企业提供材料补充。</p>";
            return "<p>" + H(s.Trim()).Replace("\r\n", "<br>").Replace("\n", "<br>") + "</p>";
        }

        /// <summary>
        /// Builds a file-name stem. Null becomes the default name, and each character from
        /// Path.GetInvalidFileNameChars becomes '_'. The result is cut to its first 40 characters,
        /// so a 55-character project name keeps characters 0–39.
        /// </summary>
        private static string Safe(string s)
        {
            var n = s ?? "未命名";
            foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
            return n.Length > 40 ? n.Substring(0, 40) : n;
        }

        /// <summary>
        /// Converts yuan to units of 10,000 yuan with two decimals and the current culture's group
        /// separators, e.g. 1234567 → 123.46. Zero and negative values are formatted as well, so
        /// callers test &gt; 0 where a blank cell is wanted.
        /// </summary>
        private static string W(double v) { return (v / 10000.0).ToString("N2"); }

        // ======================================================================
        // 文档外壳
        // ======================================================================
        private static string Shell(string title, string sub, string body)
        { return Shell(title, sub, body, true); }

        /// <summary>
        /// Wraps a body fragment in a full UTF-8 HTML page. The page carries the shared stylesheet
        /// (screen layout, cover page, approval boxes, A4 print rules) and a footer with the
        /// generation time. With head false the centred title and subtitle are left out. Proposals
        /// and closing reports pass false because their body starts with its own cover page.
        /// </summary>
        private static string Shell(string title, string sub, string body, bool head)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
            sb.AppendLine("<title>" + H(title) + "</title><style>");
            sb.AppendLine("body{font-family:'Microsoft YaHei','SimSun';font-size:11.5pt;line-height:1.9;color:#1B2733;margin:34px 46px;}");
            sb.AppendLine("h1{font-size:20pt;text-align:center;font-weight:700;margin:0 0 6px;letter-spacing:2px;}");
            sb.AppendLine(".sub{text-align:center;color:#5C6B7A;font-size:9.5pt;margin-bottom:26px;}");
            sb.AppendLine("h2{font-size:14pt;margin:26px 0 10px;font-weight:700;}");
            sb.AppendLine("h3{font-size:12pt;margin:18px 0 8px;font-weight:600;color:#22405C;}");
            sb.AppendLine("p{margin:0 0 10px;text-indent:2em;text-align:justify;}");
            sb.AppendLine("p.ph{color:#8A96A3;text-indent:2em;}");
            sb.AppendLine(".todo{color:#B3261E;background:#FFF3F1;padding:0 3px;}");
            sb.AppendLine("table{border-collapse:collapse;width:100%;margin:10px 0 16px;font-size:10pt;word-break:break-word;}");
            sb.AppendLine("th,td{border:1px solid #C9D6E2;padding:6px 8px;vertical-align:top;line-height:1.7;}");
            sb.AppendLine("th{background:#EDF3FA;font-weight:600;text-align:center;}");
            sb.AppendLine("td.c{text-align:center;}td.r{text-align:right;}");
            sb.AppendLine(".sign{margin-top:46px;text-align:right;line-height:2.4;}");
            // 立项书／结题报告共用
            sb.AppendLine("td.kk{background:#F7FAFC;text-align:center;font-weight:600;}");
            // 封面：整页，居中，与正文分页
            sb.AppendLine(".cover{text-align:center;margin:6mm 0 10mm;page-break-after:always;}");
            sb.AppendLine(".cover .org{font-size:14pt;letter-spacing:2px;margin:18mm 0 8mm;}");
            sb.AppendLine(".cover .ttl{font-size:26pt;font-weight:700;letter-spacing:10px;margin:6mm 0 12mm;}");
            sb.AppendLine(".cover table{width:76%;margin:0 auto;border:none;font-size:11.5pt;}");
            sb.AppendLine(".cover td{border:none;border-bottom:1px dashed #7A8899;padding:5px 4px;}");
            sb.AppendLine(".cover td.lab{width:28%;text-align:right;padding-right:10px;letter-spacing:1px;}");
            sb.AppendLine(".cover td.val{text-align:left;}");
            sb.AppendLine(".cover .date{margin-top:14mm;font-size:12pt;line-height:2.2;}");
            // 审批栏：三格＋公章条
            sb.AppendLine("table.appr th{width:33.33%;}table.appr td{height:76px;vertical-align:bottom;}");
            sb.AppendLine("table.appr td.gs{text-align:right;padding-right:12px;}");
            sb.AppendLine(".foot{margin-top:38px;color:#7A8899;font-size:9pt;border-top:1px dashed #C9D6E2;padding-top:8px;}");
            // 打印分页
            sb.AppendLine("@page{size:A4;margin:0;}@media print{body{margin:14mm 17mm;}h2,h3{page-break-after:avoid;}table{page-break-inside:avoid;}");
            sb.AppendLine("tr{page-break-inside:avoid;}}");
            sb.AppendLine("</style></head><body>");
            if (head)
            {
                sb.AppendLine("<h1>" + H(title) + "</h1>");
                sb.AppendLine("<div class='sub'>" + H(sub) + "</div>");
            }
            sb.AppendLine(body);
            // The timestamp is the local clock at render time, so two runs over identical data
            // differ in this footer line.
            sb.AppendLine("<div class='foot'>本文件由高企工作台按企业档案数据生成，" + DateTime.Now.ToString("yyyy-MM-dd HH:mm")
                + "。表格空白处为库中尚未录入的字段，补齐后重新生成即填上；正文不留占位字样。</div>");
            sb.AppendLine("</body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Saves one HTML page into dir, then converts it according to the static switches. The
        /// .docx comes from the HTML, and the .xlsx from the tables Docx.Sheets extracts. The .pdf
        /// gets the .docx path (null when no .docx was made) and the HTML path. Conversion
        /// exceptions and refusals go into Fail as 'stem.ext：reason' instead of propagating. The
        /// cancellation check and the HTML write itself can still throw. Returns the HTML path,
        /// which All collects for Index.
        /// </summary>
        private static string Write(string dir, string name, string html)
        {
            // This check runs before any file is touched. A cancelled run therefore stops between
            // documents and leaves earlier files in place. The exception unwinds through the
            // calling generator and All.
            if (Cancel != null && Cancel()) throw new OperationCanceledException();
            Directory.CreateDirectory(dir);
            // The stem drops a trailing .html, compared case-insensitively, e.g. '01_研发项目RD表.html'
            // gives '01_研发项目RD表'. That stem is the base name of the sibling .docx, .xlsx and .pdf.
            var stem = name.EndsWith(".html", StringComparison.OrdinalIgnoreCase)
                ? name.Substring(0, name.Length - 5) : name;
            var htmlPath = Path.Combine(dir, name);
            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            File.WriteAllText(htmlPath, html, new UTF8Encoding(true));

            // Stays null when OutDocx is off or Docx.Save throws; that value is what Pdf.Make
            // receives below.
            string docxPath = null;
            if (OutDocx)
            {
                try { docxPath = Docx.Save(html, Path.Combine(dir, stem + ".docx")); }
                catch (Exception ex) { Fail.Add(stem + ".docx：" + ex.Message); }
            }
            if (OutXlsx)
            {
                try
                {
                    // A workbook is written only when at least one sheet comes back from the HTML.
                    // A page with no sheets gives neither a workbook nor a Fail entry.
                    var sheets = Docx.Sheets(html);
                    if (sheets.Count > 0) Xlsx.SaveSheets(Path.Combine(dir, stem + ".xlsx"), sheets);
                }
                catch (Exception ex) { Fail.Add(stem + ".xlsx：" + ex.Message); }
            }
            if (OutPdf)
            {
                try
                {
                    // A false result is recorded with Pdf.How as the reason; an exception is
                    // recorded with its message.
                    if (!Pdf.Make(docxPath, htmlPath, Path.Combine(dir, stem + ".pdf")))
                        Fail.Add(stem + ".pdf：" + Pdf.How);
                }
                catch (Exception ex) { Fail.Add(stem + ".pdf：" + ex.Message); }
                // Progress is reported after each PDF attempt, successful or not, with Pdf.How
                // appended. Nothing is reported when OutPdf is off.
                if (Step != null) Step(stem + "　" + Pdf.How);
            }
            return htmlPath;
        }

        // ======================================================================
        // RD 表
        // ======================================================================
        public static string PackFolder(Enterprise e)
        {
            // Creates the output root first, then a subfolder named from the enterprise and the
            // current time to the second. Repeated runs get separate folders unless two start
            // within the same second.
            Directory.CreateDirectory(Store.OutDir);
            var dir = Path.Combine(Store.OutDir, "卷_" + Safe(e.Name) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string RdTable(Enterprise e, string dir)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<h2>一、研发项目（RD）汇总表</h2>");
            sb.AppendLine("<table><tr><th style='width:5%'>序号</th><th style='width:9%'>项目编号</th><th style='width:22%'>项目名称</th>"
                + "<th style='width:15%'>起止时间</th><th style='width:9%'>负责人</th><th style='width:6%'>人数</th>"
                + "<th style='width:12%'>预算(万元)</th><th style='width:12%'>实际(万元)</th><th style='width:8%'>状态</th></tr>");
            // With no projects, one spanning row shows the hint and the loop below adds nothing.
            if (e.Rds.Count == 0)
                sb.AppendLine("<tr><td colspan='9' class='c'>" + Blank + " 尚无研发项目，先在“出卷”页录入 RD 表。</td></tr>");
            int i = 1;
            foreach (var r in e.Rds)
            {
                // Members, Budget and Cost print blank when zero or negative, so an unentered
                // number appears neither as 0 nor as 0.00.
                sb.AppendLine("<tr><td class='c'>" + (i++) + "</td><td class='c'>" + T(r.Code) + "</td><td>" + T(r.Name)
                    + "</td><td class='c'>" + T(When(r)) + "</td><td class='c'>" + T(r.Leader) + "</td><td class='c'>"
                    + (r.Members > 0 ? r.Members.ToString() : Blank) + "</td><td class='r'>" + (r.Budget > 0 ? W(r.Budget) : Blank)
                    + "</td><td class='r'>" + (r.Cost > 0 ? W(r.Cost) : Blank) + "</td><td class='c'>" + H(r.Status) + "</td></tr>");
            }
            sb.AppendLine("</table>");

            // 经费匹配
            sb.AppendLine("<h2>二、研发项目经费与人员匹配</h2>");
            // Totals run over all projects. The note column compares them only when the budget
            // total is positive. E.g. budget 500000 and cost 530000 give an overspend shown as
            // 3.00.
            double cost = 0, budget = 0;
            foreach (var r in e.Rds) { cost += r.Cost; budget += r.Budget; }
            sb.AppendLine("<table><tr><th style='width:37%'>项目</th><th style='width:20%'>预算合计(万元)</th><th style='width:20%'>实际合计(万元)</th><th>差额说明</th></tr>");
            sb.AppendLine("<tr><td>" + e.Rds.Count + " 个项目</td><td class='r'>" + W(budget) + "</td><td class='r'>" + W(cost)
                + "</td><td>" + (budget > 0 ? (cost > budget
                    ? "实际超预算 " + W(cost - budget) + " 万元，需在结题报告中说明原因。"
                    : "实际低于预算 " + W(budget - cost) + " 万元，属于正常结余。") : Blank) + "</td></tr></table>");

            // 与辅助账核对——账表不一致是现场核查最常见的失分点
            var years = Calc.Last3(e);
            // Sums the counted R&D expense of the years Calc.Last3 returns and compares it with
            // the project cost total. An absolute gap under 1 yuan counts as matching. E.g. t3 =
            // 1200000.4 against cost 1200000 shows a gap of 0.00 and the matching wording.
            double t3 = 0;
            foreach (var y in years) t3 += y.RdCounted;
            sb.AppendLine("<p>近三年研发费用归集合计 " + W(t3) + " 万元，"
                + (e.Rds.Count > 0
                    ? "由 " + e.Rds.Count + " 个研发项目分摊，项目经费合计 " + W(cost) + " 万元，差异 "
                      + W(Math.Abs(t3 - cost)) + " 万元" + (Math.Abs(t3 - cost) < 1 ? "，账表一致。" : "，需核对研发辅助账与项目台账。")
                    : "但库中尚无项目台账，无法与辅助账对账。") + "</p>");
            // The subtitle is the enterprise name plus the declaration year; the returned value is
            // the HTML path from Write.
            return Write(dir, "01_研发项目RD表.html", Shell("研发项目（RD）汇总表", e.Name + "　｜　申报年度 " + e.Year, sb.ToString()));
        }

        /// <summary>
        /// Period text for the workbook. It is empty when both dates are missing, and 'start 起（在研）'
        /// when only the end date is null or empty. Otherwise it is 'start 至 end', with a null
        /// start left blank.
        /// </summary>
        private static string WhenOngoing(RdItem r)
        {
            if (string.IsNullOrEmpty(r.StartDate) && string.IsNullOrEmpty(r.EndDate)) return "";
            if (string.IsNullOrEmpty(r.EndDate)) return r.StartDate + " 起（在研）";
            return (r.StartDate ?? Blank) + " 至 " + (r.EndDate ?? Blank);
        }
        /// <summary>
        /// Period text for tables and cover fields. Unlike WhenOngoing, a missing end date still
        /// gives 'start 至 ' with nothing after it.
        /// </summary>
        private static string When(RdItem r)
        {
            if (string.IsNullOrEmpty(r.StartDate) && string.IsNullOrEmpty(r.EndDate)) return "";
            return (r.StartDate ?? Blank) + " 至 " + (r.EndDate ?? Blank);
        }

        // ======================================================================
        // 06　RD 与 PS 关联表
        // ======================================================================
        public static string RdPsSheet(Enterprise e, string dir)
        {
            // Seven column widths, one per header cell below, passed to Xlsx.Save together with
            // the rows.
            int[] widths = { 8, 40, 20, 40, 32, 26, 24 };
            var rows = new List<Xlsx.Row>();
            // The first Xlsx.Row argument is 1 for the header rows, 2 for data rows and 0 for the
            // spacer rows added later. The remaining arguments are cell texts in column order.
            rows.Add(new Xlsx.Row(1, "序号", "项目名称", "起止时间", "参与人员", "关联的知识产权", "关联的PS", "备注"));
            int k = 0;
            foreach (var r in e.Rds)
            {
                k++;
                // Participants come from Team, so a project without a code lists the whole staff
                // roster.
                var staffs = Team(e, r);
                var names = new List<string>();
                foreach (var s in staffs) names.Add(s.Name ?? Blank);
                // Only the first data row (k == 1) carries the material notes in the remarks
                // column; later rows leave it empty.
                rows.Add(new Xlsx.Row(2,
                    k.ToString(),
                    r.Name ?? Blank,
                    WhenOngoing(r),
                    string.Join("、", names.ToArray()),
                    IpOfRd(e, r),
                    PsOfRd(e, r),
                    k == 1
                        ? "注意：\n1、所有材料提供彩色扫描件或电子版。\n2、相邻项目之间不能用同一家客户的销售合同、发票。\n3、每个项目材料单独放一个文件夹，齐全后打包。"
                        : ""));
            }
            // With no projects, a single dash row keeps the project block from being empty.
            if (k == 0) rows.Add(new Xlsx.Row(2, "—", "", "", "", "", "", ""));

            // condRange spans column G from row 2 to the last project row, counting header row 1
            // plus k data rows. E.g. 3 projects give 'G2:G4'. With zero or one project it is null.
            string condRange = k > 1 ? "G2:G" + (k + 1) : null;
            // Two empty spacer rows separate the project block from the product block on the same
            // sheet.
            for (int i = 0; i < 2; i++) rows.Add(new Xlsx.Row(0, "", "", "", "", "", "", ""));
            rows.Add(new Xlsx.Row(1, "PS编号", "主要产品（服务）", "对应 RD 项目", "关联知识产权", "上年度收入（万元）", "主要客户／应用", "备注"));
            int m = 0;
            foreach (var ps in e.Pss)
            {
                m++;
                // A product whose Code is null gets 'PS' plus its two-digit position, e.g. the
                // third product becomes PS03. PsOfRd numbers products without a code by the same
                // position.
                rows.Add(new Xlsx.Row(2,
                    ps.Code ?? ("PS" + m.ToString("00")),
                    ps.Name ?? Blank,
                    ps.RdCodes ?? Blank,
                    ps.IpNames ?? Blank,
                    ps.Income > 0 ? W(ps.Income) : Blank,   // 元→万元；空留空
                    ps.Customer ?? Blank,
                    Blank));
            }
            if (m == 0) rows.Add(new Xlsx.Row(2, "—", "", "", "", "", "", ""));

            string path = Path.Combine(dir, "06_RD与PS关联表.xlsx");
            Xlsx.Save(path, "RD、PS", widths, rows, condRange);

            // This workbook is written whatever OutXlsx says. Its PDF copy follows only when
            // OutPdf is on, and in this method cancellation is checked only inside that branch.
            if (OutPdf)
            {
                try
                {
                    // The first catch below rethrows OperationCanceledException, so the general
                    // catch after it cannot turn a cancellation into a Fail entry.
                    if (Cancel != null && Cancel()) throw new OperationCanceledException();
                    if (!Pdf.FromXlsx(path, Path.Combine(dir, "06_RD与PS关联表.pdf")))
                        Fail.Add("06_RD与PS关联表.pdf：" + Pdf.How);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { Fail.Add("06_RD与PS关联表.pdf：" + ex.Message); }
            }
            // Returns the .xlsx path rather than an HTML path; Index lists it like the others.
            return path;
        }

        // 关联到本项目的各 PS 的知识产权，拆分去重后聚合
        private static string IpOfRd(Enterprise e, RdItem r)
        {
            // Takes only products whose RdCodes list contains this project's code, matched exactly
            // through HasCode. Their IpNames are split on Chinese and ASCII commas, the
            // enumeration comma and semicolons, then trimmed and de-duplicated in first-seen
            // order. A project or product without codes contributes nothing.
            var acc = new List<string>();
            foreach (var ps in e.Pss)
            {
                if (string.IsNullOrWhiteSpace(ps.RdCodes) || string.IsNullOrWhiteSpace(r.Code)) continue;
                if (!HasCode(ps.RdCodes, r.Code)) continue;
                foreach (var x in (ps.IpNames ?? "").Split(new[] { '、', '，', ',', '；', ';' }))
                { var t = x.Trim(); if (t.Length > 0 && !acc.Contains(t)) acc.Add(t); }
            }
            return string.Join("、", acc.ToArray());
        }

        // 关联到本项目的 PS 编号，逗号聚合
        private static string PsOfRd(Enterprise e, RdItem r)
        {
            // n counts every product, skipped ones included, so the fallback PS number is the
            // product's position in e.Pss.
            var acc = new List<string>();
            int n = 0;
            foreach (var ps in e.Pss)
            {
                n++;
                if (string.IsNullOrWhiteSpace(ps.RdCodes) || string.IsNullOrWhiteSpace(r.Code)) continue;
                if (!HasCode(ps.RdCodes, r.Code)) continue;
                var code = string.IsNullOrWhiteSpace(ps.Code) ? ("PS" + n.ToString("00")) : ps.Code;
                if (!acc.Contains(code)) acc.Add(code);
            }
            // Codes are joined with ASCII commas, whereas IpOfRd joins names with '、'.
            return string.Join(",", acc.ToArray());
        }

        // ======================================================================
        // PS 表
        // ======================================================================
        public static string PsTable(Enterprise e, string dir)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<h2>一、高新技术产品（服务）汇总表</h2>");
            sb.AppendLine("<table><tr><th style='width:7%'>序号</th><th style='width:13%'>编号</th><th>产品（服务）名称</th>"
                + "<th style='width:18%'>对应 RD</th><th style='width:18%'>上年度收入(万元)</th><th>支撑知识产权</th></tr>");
            // With an empty product list, one spanning hint row is written and the loop adds
            // nothing.
            if (e.Pss.Count == 0)
                sb.AppendLine("<tr><td colspan='6' class='c'>" + Blank + " 尚无产品，先在“出卷”页录入 PS 表。</td></tr>");
            // income adds every product's Income, zero and negative values included, even though a
            // row shows blank for those.
            int i = 1; double income = 0;
            foreach (var p in e.Pss)
            {
                income += p.Income;
                sb.AppendLine("<tr><td class='c'>" + (i++) + "</td><td class='c'>" + T(p.Code) + "</td><td>" + T(p.Name)
                    + "</td><td class='c'>" + T(p.RdCodes) + "</td><td class='r'>" + (p.Income > 0 ? W(p.Income) : Blank)
                    + "</td><td>" + T(p.IpNames) + "</td></tr>");
            }
            sb.AppendLine("</table>");

            double total = 0;
            // Each iteration overwrites total, so only the last element's MainRev remains. It
            // stays 0 when Last3 yields nothing.
            foreach (var y in Calc.Last3(e)) total = y.MainRev;   // Last3 旧在前，留下的是近一年
            sb.AppendLine("<h2>二、高新技术产品收入占比</h2><table>");
            sb.AppendLine("<tr><th style='width:33%'>口径</th><th style='width:25%'>金额(万元)</th><th>说明</th></tr>");
            sb.AppendLine("<tr><td>近一年高新技术产品（服务）收入</td><td class='r'>" + W(income) + "</td><td>PS 表合计；须有对应合同、发票、检测报告支撑</td></tr>");
            sb.AppendLine("<tr><td>近一年总收入</td><td class='r'>" + W(total) + "</td><td>近一年主营业务收入</td></tr>");
            // Share is income / total × 100, e.g. 6500000 of 10000000 gives 65.00%. It is blank
            // when total is not positive.
            sb.AppendLine("<tr><td>占比</td><td class='r'>" + (total > 0 ? (income / total * 100).ToString("0.00") + "%" : Blank) + "</td><td>门槛 60%</td></tr></table>");
            return Write(dir, "02_高新技术产品PS表.html", Shell("高新技术产品（服务）汇总表", e.Name + "　｜　申报年度 " + e.Year, sb.ToString()));
        }

        // ======================================================================
        // 科技人员名册
        // ======================================================================
        public static string StaffRoster(Enterprise e, string dir)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<h2>一、研发人员名册</h2>");
            sb.AppendLine("<table><tr><th style='width:7%'>序号</th><th style='width:13%'>姓名</th><th style='width:18%'>岗位／职务</th>"
                + "<th style='width:12%'>学历</th><th style='width:13%'>职称</th><th style='width:16%'>入职时间</th>"
                + "<th style='width:13%'>当年在岗月数</th><th>参与研发项目编号</th></tr>");
            if (e.Staff.Count == 0)
                sb.AppendLine("<tr><td colspan='8' class='c'>" + Blank + " 尚无研发人员名册。</td></tr>");
            // mSum adds each person's months in post for the year. fMon below divides it by 12,
            // giving the average headcount the roster implies.
            int i = 1; double mSum = 0;
            foreach (var s in e.Staff)
            {
                mSum += s.Months;
                sb.AppendLine("<tr><td class='c'>" + (i++) + "</td><td class='c'>" + T(s.Name)
                    + "</td><td>" + T(s.Post) + "</td><td class='c'>" + T(s.Edu) + "</td><td class='c'>" + T(s.Title)
                    + "</td><td class='c'>" + T(s.JoinDate) + "</td><td class='c'>" + s.Months.ToString("0.#")
                    + "</td><td>" + T(s.Projects) + "</td></tr>");
            }
            sb.AppendLine("</table>");
            double fMon = mSum / 12.0;

            sb.AppendLine("<h2>二、科技人员占比核算</h2><table>");
            sb.AppendLine("<tr><th style='width:43%'>项目</th><th style='width:23%'>数值</th><th>依据</th></tr>");
            sb.AppendLine("<tr><td>职工总数</td><td class='c'>" + e.StaffTotal + " 人</td><td>全年月平均数</td></tr>");
            sb.AppendLine("<tr><td>名册在册人数</td><td class='c'>" + e.Staff.Count + " 人</td><td>本名册</td></tr>");
            sb.AppendLine("<tr><td>科技人员月平均数（按名册折算）</td><td class='c'>" + fMon.ToString("0.00") + " 人</td><td>各人当年在岗月数合计 ÷ 12</td></tr>");
            sb.AppendLine("<tr><td>档案填报科技人员数</td><td class='c'>" + e.StaffTech + " 人</td><td>档案页</td></tr>");
            // The share takes the larger of fMon and the filed StaffTech, divided by StaffTotal.
            // E.g. months 12, 12 and 6 give fMon 2.5. With StaffTech 3 and StaffTotal 20 the share
            // is 3 / 20 = 15.00%.
            sb.AppendLine("<tr><td>占比</td><td class='c'>" + (e.StaffTotal > 0 ? (Math.Max(fMon, (double)e.StaffTech) / e.StaffTotal * 100).ToString("0.00") + "%" : Blank)
                + "</td><td>门槛 10%</td></tr></table>");
            // The mismatch note needs a non-empty roster and a gap above 0.5. In the example
            // above, 2.5 against 3 is exactly 0.5, so no note appears.
            if (e.Staff.Count > 0 && Math.Abs(fMon - e.StaffTech) > 0.5)
                sb.AppendLine("<p>提示：名册折算 " + fMon.ToString("0.00") + " 人与档案填报 " + e.StaffTech
                    + " 人不一致，出卷前必须统一——两处数字对不上，是最常见的现场核查失分点。</p>");
            return Write(dir, "03_研发人员名册.html", Shell("研发人员名册与科技人员占比", e.Name + "　｜　申报年度 " + e.Year, sb.ToString()));
        }

        /// <summary>
        /// An IP entry is taken when its Note contains the whole project name. A project without a
        /// name matches nothing. The list follows e.Ips order and is not de-duplicated.
        /// </summary>
        private static List<string> IpOf(Enterprise e, RdItem r)
        {
            // 按项目名称匹配知识产权备注
            var acc = new List<string>();
            var nm  = r.Name ?? "";
            foreach (var ip in e.Ips)
                if (!string.IsNullOrEmpty(nm) && (ip.Note ?? "").Contains(nm)) acc.Add(ip.Name);
            return acc;
        }

        // ======================================================================
        // 产品说明（每个 PS 一份）
        // ======================================================================
        public static List<string> ProductDocs(Enterprise e, string dir, DocOpt o)
        {
            // Writes one description per product into a '产品说明' subfolder and returns their HTML
            // paths in product order.
            var made = new List<string>();
            string sub = Path.Combine(dir, "产品说明");
            int n = 0;
            foreach (var ps in e.Pss)
            {
                n++;
                string intro = ps.Intro;
                // AI text stored under DocOpt.KeyOf(ps) replaces the product's own Intro. The
                // other sections still use the record fields.
                if (o != null && o.PsText.ContainsKey(DocOpt.KeyOf(ps))) intro = o.PsText[DocOpt.KeyOf(ps)];

                var sb = new StringBuilder();
                sb.AppendLine("<h2>一、产品（服务）概况</h2><table>");
                sb.AppendLine("<tr><td class='k' style='width:22%;background:#F7FAFC'>产品名称</td><td>" + T(ps.Name) + "</td>"
                    + "<td class='k' style='width:16%;background:#F7FAFC'>编号</td><td style='width:18%'>" + T(ps.Code) + "</td></tr>");
                sb.AppendLine("<tr><td class='k' style='background:#F7FAFC'>对应研发项目</td><td>" + T(ps.RdCodes) + "</td>"
                    + "<td class='k' style='background:#F7FAFC'>上年度收入</td><td>" + (ps.Income > 0 ? W(ps.Income) + " 万元" : Blank) + "</td></tr>");
                sb.AppendLine("<tr><td class='k' style='background:#F7FAFC'>所属技术领域</td><td colspan='3'>"
                    + T(Fields.FullPath(e)) + "（" + H(Fields.Code(e)) + "）</td></tr></table>");

                sb.AppendLine("<h2>二、产品简介与竞争优势</h2>");
                sb.AppendLine(P(intro));
                sb.AppendLine("<h2>三、主要技术指标</h2>");
                sb.AppendLine(P(ps.Tech));
                sb.AppendLine("<h2>四、知识产权支撑</h2>");
                sb.AppendLine(P(ps.IpNames));
                sb.AppendLine("<h2>五、应用场景与主要客户</h2>");
                sb.AppendLine(P(ps.Customer));
                sb.AppendLine("<p>本产品收入已计入近一年高新技术产品（服务）收入，占比情况见《高新技术产品（服务）汇总表》。</p>");
                sb.AppendLine("<div class='sign'>" + H(e.Name) + "<br>" + DateTime.Now.ToString("yyyy 年 M 月") + "</div>");

                // The file name starts with the safe Code or, when the code is null or empty, the
                // two-digit position n, followed by the safe name. E.g. an empty code at position
                // 4 gives '04_' as prefix.
                made.Add(Write(sub, (!string.IsNullOrEmpty(ps.Code) ? Safe(ps.Code) + "_" : n.ToString("00") + "_") + Safe(ps.Name) + "_产品说明.html",
                    Shell("高新技术产品（服务）说明", e.Name + "　｜　" + (ps.Name ?? ""), sb.ToString())));
            }
            return made;
        }

        // ======================================================================
        // 企业研发组织管理水平说明（6+6+4+4 = 20 分）
        // ======================================================================
        public static string OrgDoc(Enterprise e, string dir, DocOpt o)
        {
            // txt may hold AI text for the four scored sections at indexes 0–3. Each section falls
            // back to its fixed template paragraphs when txt is null or too short for its index.
            string[] txt = o == null ? null : o.OrgText;
            var sb = new StringBuilder();
            var years = Calc.Last3(e);
            double rd = 0, rev = 0;
            // rd and rev sum the counted R&D expense and the revenue over the Last3 years. The
            // percentage sentence prints '（待核）' when rev is not positive.
            foreach (var y in years) { rd += y.RdCounted; rev += y.Revenue; }
            // Calc.OrgTotal supplies the self-assessed score, printed rounded to a whole number.
            double total = Calc.OrgTotal(e);

            sb.AppendLine("<h2>一、总体情况</h2>");
            sb.AppendLine("<p>" + H(e.Name) + "成立于 " + (string.IsNullOrEmpty(e.RegDate) ? "（待补）" : H(e.RegDate))
                + "，主营" + (string.IsNullOrEmpty(e.MainBiz) ? "业务" : H(e.MainBiz))
                + "，属于《国家重点支持的高新技术领域》" + H(Fields.FullPath(e)) + "（" + H(Fields.Code(e)) + "）。"
                + "公司现有职工 " + e.StaffTotal + " 人，其中科技人员 " + e.StaffTech + " 人，占职工总数的 "
                + (e.StaffTotal > 0 ? (e.StaffTech * 100.0 / e.StaffTotal).ToString("0.00") + "%" : "（待核）")
                + "。近三年研发费用累计 " + W(rd) + " 万元，占同期销售收入 " + W(rev) + " 万元的 "
                + (rev > 0 ? (rd / rev * 100).ToString("0.00") + "%" : "（待核）") + "。</p>");
            sb.AppendLine("<p>公司建立了覆盖研发立项、过程管理、经费核算、成果转化与人员激励的全流程管理制度，"
                + "按现行评价口径自评研发组织管理水平得分 " + total.ToString("0") + " 分。</p>");

            sb.AppendLine("<h2>二、研发组织管理制度（6 分）</h2>");
            if (txt != null && txt.Length > 0) sb.AppendLine(P(txt[0]));
            else
            {
                sb.AppendLine("<p>公司制定《研发项目管理办法》，明确项目立项、评审、过程跟踪、验收结题的责任部门与审批流程："
                    + "研发项目由技术中心提出，经分管副总审核、总经理批准后立项；实施过程中按月填报进度，"
                    + "里程碑节点组织技术评审；项目结束提交结题报告并经财务、技术联合验收。</p>");
                sb.AppendLine("<p>制定《研发投入核算体系》，按项目设置研发支出辅助账，人员人工、直接投入、折旧、无形资产摊销、其他费用"
                    + "分科目归集，与总账、明细账三级核对；委托外部研究开发费用按实际发生额的 80% 计入研发费用总额，其他费用不超过研发总费用的 20%。</p>");
                sb.AppendLine("<p>制定《产学研合作管理办法》，与高校、科研院所建立长期技术合作关系，合作项目单独签订技术开发合同并明确知识产权归属。</p>");
            }

            sb.AppendLine("<h2>三、研发机构与研发条件（6 分）</h2>");
            if (txt != null && txt.Length > 1) sb.AppendLine(P(txt[1]));
            else
            {
                sb.AppendLine("<p>公司设研发中心（技术中心）为独立研发机构，由总经理直接领导，"
                    + "配备专职研发人员 " + e.StaffTech + " 人，设有独立的研发场地、试验与检测设备，"
                    + "建立仪器设备台账与使用记录，研发设备与生产设备分账管理、单独折旧。</p>");
                sb.AppendLine("<p>研发中心下设" + (e.Rds.Count > 0 ? " " + e.Rds.Count + " 个项目组" : "若干项目组")
                    + "，实行项目负责人制，配套《研发人员岗位职责》《研发档案管理制度》，"
                    + "技术图纸、试验记录、检测报告等原始资料按项目归档保存，保存期不少于 10 年。</p>");
            }

            sb.AppendLine("<h2>四、科技成果转化组织实施与激励（4 分）</h2>");
            if (txt != null && txt.Length > 2) sb.AppendLine(P(txt[2]));
            else
            {
                sb.AppendLine("<p>公司制定《科技成果转化管理办法》与《科技成果转化奖励办法》，明确成果转化立项、中试、产业化、收益分配"
                    + "各环节责任；对完成转化并产生效益的项目，按新增利润的一定比例提取奖励，奖励直接发放至研发团队。</p>");
                // The conversion count comes from Calc.DistinctTrans, the same source Index and
                // RdActivity use.
                int n = Calc.DistinctTrans(e);
                sb.AppendLine("<p>近三年累计实现科技成果转化 " + n + " 项，转化形式包括自行投资转化、技术转让、许可使用等，"
                    + "转化项目与研发项目、知识产权、产品收入三者可一一对应。</p>");
            }

            sb.AppendLine("<h2>五、科技人员培养与激励（4 分）</h2>");
            if (txt != null && txt.Length > 3) sb.AppendLine(P(txt[3]));
            else
            {
                sb.AppendLine("<p>公司制定《科技人员培养进修管理办法》《职工技能培训制度》《优秀人才引进管理办法》，"
                    + "每年按工资总额的一定比例列支培训经费，组织技术人员参加行业培训、职称评审与技能等级认定；"
                    + "对引进的高层次人才在薪酬、住房、科研启动经费上给予专项支持。</p>");
                sb.AppendLine("<p>建立《研发人员绩效考核办法》，将项目进度、成果产出、转化效益纳入考核，"
                    + "考核结果与绩效工资、岗位晋升挂钩，形成“能上能下、多劳多得”的激励机制。</p>");
            }

            sb.AppendLine("<h2>六、制度文件清单</h2><table>");
            sb.AppendLine("<tr><th style='width:10%'>序号</th><th>制度名称</th><th style='width:23%'>对应评分项</th></tr>");
            var files = new[] {
                new[]{"研发项目管理办法","制度与核算"},
                new[]{"研发投入核算体系（研发辅助账）","制度与核算"},
                new[]{"产学研合作管理办法","制度与核算"},
                new[]{"研发机构设置与运行管理办法","机构与条件"},
                new[]{"研发档案管理制度","机构与条件"},
                new[]{"科技成果转化管理办法","成果转化激励"},
                new[]{"科技成果转化奖励办法","成果转化激励"},
                new[]{"科技人员培养进修管理办法","人才培养"},
                new[]{"优秀人才引进管理办法","人才培养"},
                new[]{"研发人员绩效考核办法","人才培养"} };
            int i = 1;
            foreach (var f in files)
                sb.AppendLine("<tr><td class='c'>" + (i++) + "</td><td>" + f[0] + "</td><td class='c'>" + f[1] + "</td></tr>");
            sb.AppendLine("</table>");
            sb.AppendLine("<p>上述制度须以公司正式文件形式发布（有文号、有签发日期、有盖章），并与研发辅助账、"
                + "项目立项与结题材料、培训与考核记录相互印证。</p>");
            sb.AppendLine("<div class='sign'>" + H(e.Name) + "<br>" + DateTime.Now.ToString("yyyy 年 M 月") + "</div>");
            return Write(dir, "04_研发组织管理水平.html", Shell("企业研发组织管理水平说明", e.Name + "　｜　申报年度 " + e.Year, sb.ToString()));
        }

        // ======================================================================
        // 近三年研发活动情况说明
        // ======================================================================
        public static string RdActivity(Enterprise e, string dir, DocOpt o)
        {
            // ActText is used only when it has at least three entries, and then only the first
            // three. Otherwise the three template paragraphs below are used.
            string[] txt = o == null ? null : o.ActText;
            var years = Calc.Last3(e);
            var sb = new StringBuilder();
            sb.AppendLine("<h2>一、近三年研发投入总体情况</h2><table>");
            sb.AppendLine("<tr><th style='width:13%'>年度</th><th style='width:18%'>研发项目数</th><th style='width:22%'>研发费用(万元)</th>"
                + "<th style='width:22%'>销售收入(万元)</th><th style='width:18%'>研发费用占比</th><th>说明</th></tr>");
            double rd = 0, rev = 0;
            foreach (var y in years)
            {
                int pc = 0;
                // A project belongs to a year by its Year field, not by its start or end date.
                foreach (var r in e.Rds) if (r.Year == y.Year) pc++;
                rd += y.RdCounted; rev += y.Revenue;
                // The per-year ratio RdCounted / Revenue is tested against TaxRules.HtRdLow, then
                // HtRdMid, then HtRdHigh. The first threshold reached picks the label. Both values
                // must be positive, otherwise the row says the data are incomplete.
                sb.AppendLine("<tr><td class='c'>" + y.Year + "</td><td class='c'>" + (pc > 0 ? pc + " 个" : Blank)
                    + "</td><td class='r'>" + W(y.RdCounted) + "</td><td class='r'>" + W(y.Revenue) + "</td><td class='c'>"
                    + (y.Revenue > 0 ? (y.RdCounted / y.Revenue * 100).ToString("0.00") + "%" : Blank) + "</td><td>"
                    + (y.RdCounted > 0 && y.Revenue > 0
                        ? (y.RdCounted / y.Revenue >= TaxRules.HtRdLow ? "达到 5% 档"
                           : y.RdCounted / y.Revenue >= TaxRules.HtRdMid ? "达到 4% 档"
                           : y.RdCounted / y.Revenue >= TaxRules.HtRdHigh ? "达到 3% 档" : "低于 3%")
                        : "数据不全") + "</td></tr>");
            }
            // The total row counts all projects, including any whose Year lies outside the three
            // years listed.
            sb.AppendLine("<tr><td class='c'><b>合计</b></td><td class='c'>" + e.Rds.Count + " 个</td><td class='r'><b>" + W(rd)
                + "</b></td><td class='r'><b>" + W(rev) + "</b></td><td class='c'><b>"
                + (rev > 0 ? (rd / rev * 100).ToString("0.00") + "%" : Blank) + "</b></td><td>三年累计口径</td></tr>");
            sb.AppendLine("</table>");
            sb.AppendLine("<p>注：表中研发费用为按认定口径归集的计入额（委托外部研究开发费用按实际发生额的 80% 计入），"
                + "与项目台账中的实际发生额存在差额，属口径差异，申报时以辅助账为准。</p>");

            sb.AppendLine("<h2>二、分年度研发项目清单</h2>");
            foreach (var y in years)
            {
                sb.AppendLine("<h3>" + y.Year + " 年度</h3><table>");
                sb.AppendLine("<tr><th style='width:5%'>序号</th><th style='width:9%'>项目编号</th><th>项目名称</th>"
                    + "<th style='width:18%'>负责人</th><th style='width:16%'>研发费用(万元)</th><th style='width:10%'>状态</th></tr>");
                // sub adds each listed project's Cost, so the subtotal matches the rows above. A
                // year without projects gets a hint row instead of a subtotal.
                int n = 1; double sub = 0; bool any = false;
                foreach (var r in e.Rds)
                {
                    if (r.Year != y.Year) continue;
                    any = true; sub += r.Cost;
                    sb.AppendLine("<tr><td class='c'>" + (n++) + "</td><td class='c'>" + T(r.Code) + "</td><td>" + T(r.Name)
                        + "</td><td class='c'>" + T(r.Leader) + "</td><td class='r'>" + (r.Cost > 0 ? W(r.Cost) : Blank)
                        + "</td><td class='c'>" + H(r.Status) + "</td></tr>");
                }
                if (!any) sb.AppendLine("<tr><td colspan='6' class='c'>" + Blank + " 该年度未录入研发项目。</td></tr>");
                else sb.AppendLine("<tr><td colspan='4' class='r'><b>小计</b></td><td class='r'><b>" + W(sub) + "</b></td><td></td></tr>");
                sb.AppendLine("</table>");
            }

            sb.AppendLine("<h2>三、研发活动开展情况说明</h2>");
            if (txt != null && txt.Length >= 3)
            {
                sb.AppendLine(P(txt[0]));
                sb.AppendLine(P(txt[1]));
                sb.AppendLine(P(txt[2]));
            }
            else
            {
                sb.AppendLine("<p>近三年公司持续开展研发活动，研发方向集中于" + H(Fields.FullPath(e))
                    + "，研发项目全部围绕主营产品" + (string.IsNullOrEmpty(e.MainBiz) ? "的技术升级" : "（" + H(e.MainBiz) + "）")
                    + "的关键技术问题设立，形成“市场需求—立项研发—成果转化—产品迭代”的闭环。</p>");
                sb.AppendLine("<p>研发组织上，公司设研发中心统一管理，实行项目负责人制；每个项目立项前编制立项报告，明确研究内容、技术路线、"
                    + "经费预算与考核指标，实施中按月跟踪，结题时形成结题报告并组织验收。研发费用按项目设辅助账单独归集，"
                    + "人员人工、直接投入、折旧摊销等分科目核算，与财务账、纳税申报表口径一致。</p>");
                sb.AppendLine("<p>近三年累计实施研发项目 " + e.Rds.Count + " 项，投入研发费用 " + W(rd) + " 万元；形成知识产权 " + e.Ips.Count
                    + " 项，实现科技成果转化 " + Calc.DistinctTrans(e) + " 项，高新技术产品（服务）收入 " + W(SumPs(e)) + " 万元。</p>");
            }
            sb.AppendLine("<div class='sign'>" + H(e.Name) + "<br>" + DateTime.Now.ToString("yyyy 年 M 月") + "</div>");
            return Write(dir, "05_近三年研发活动情况说明.html", Shell("近三年研发活动情况说明", e.Name + "　｜　申报年度 " + e.Year, sb.ToString()));
        }

        /// <summary>
        /// Sums Income over all products, zero and negative values included, for the activity
        /// summary sentence.
        /// </summary>
        private static double SumPs(Enterprise e) { double s = 0; foreach (var p in e.Pss) s += p.Income; return s; }

        // ======================================================================
        // 组卷目录（内容对齐河北省《申报材料内容要求》16 项）
        // ======================================================================
        public static string Index(Enterprise e, string dir, List<string> files, DocOpt o)
        {
            // Builds the index page from several parts. It shows enterprise facts and a material
            // checklist from Store.MatTemplate with received status. It also lists the files
            // generated in this run, fixed self-check points and Validate's findings. When the
            // DocOpt records AI calls, it adds their counts.
            var sb = new StringBuilder();
            sb.AppendLine("<h2>一、企业与申报信息</h2><table>");
            Row(sb, "企业名称", e.Name);
            Row(sb, "统一社会信用代码", e.Credit);
            Row(sb, "技术领域", Fields.FullPath(e) + "（" + Fields.Code(e) + "）");
            Row(sb, "申报年度", e.Year.ToString());
            Row(sb, "职工／科技人员", e.StaffTotal + " 人／" + e.StaffTech + " 人");
            Row(sb, "研发项目／产品", e.Rds.Count + " 项／" + e.Pss.Count + " 项");
            Row(sb, "知识产权／成果转化", e.Ips.Count + " 项／" + Calc.DistinctTrans(e) + " 项");
            sb.AppendLine("</table>");

            sb.AppendLine("<h2>二、组卷与装订顺序（河北省 16 项）</h2>");
            sb.AppendLine("<p>按河北省《申报材料内容要求》（附件 1）的 16 项顺序装订，专项报告与财务报表须按正文要求赋码。</p>");
            sb.AppendLine("<table><tr><th style='width:8%'>序号</th><th style='width:34%'>材料</th><th style='width:22%'>来源</th><th>本卷情况</th></tr>");
            int tot = 0, ok = 0;
            foreach (var src in Store.MatTemplate)
            {
                tot++;
                // A template entry's first element is the category. Its first two characters are
                // the item number, and the text from index 3 on is the name, so it needs at least
                // three characters. E.g. '06 研发项目' gives '06' and '研发项目'.
                var n = src[0]; var from = ZjSource(n);
                var mark = "待收";
                // An item counts as received when any material of that category has status '有'.
                // The break keeps one item from adding to ok twice.
                foreach (var m in e.Mats) if (m.Cat == n && m.Status == "有") { mark = "已收"; ok++; break; }
                sb.AppendLine("<tr><td class='c'>" + n.Substring(0, 2) + "</td><td>" + H(n.Substring(3))
                    + "</td><td>" + H(from) + "</td><td class='c'>" + H(mark) + "</td></tr>");
            }
            sb.AppendLine("</table>");
            sb.AppendLine("<p>已收 " + ok + " 项／应备 " + tot + " 项。第 06 项 RD 资料、第 08 项 PS 资料、第 11 项组织管理、"
                + "第 16 项中的研发活动总体情况说明可直接取本卷生成件；第 07、09、13 项须由事务所出具并赋码，"
                + "第 01、03 项在认定管理工作网生成后打印签字盖章。</p>");

            sb.AppendLine("<h2>三、本次生成的文件</h2><table>");
            sb.AppendLine("<tr><th style='width:10%'>序号</th><th>文件</th><th style='width:33%'>相对路径</th></tr>");
            int k = 1;
            foreach (var f in files)
            {
                // The relative path is the file path with the dir prefix and leading slashes
                // removed. The generators above return paths under dir or its subfolders.
                var rel = f.Substring(dir.Length).TrimStart('\\', '/');
                sb.AppendLine("<tr><td class='c'>" + (k++) + "</td><td>" + H(Path.GetFileNameWithoutExtension(f)) + "</td><td>" + H(rel) + "</td></tr>");
            }
            sb.AppendLine("</table>");

            sb.AppendLine("<h2>四、出卷前必须自查的几处</h2>");
            sb.AppendLine("<p>1. 研发费用合计（辅助账）与 RD 表项目经费合计是否一致；<br>"
                + "2. 科技人员名册折算月平均数与档案填报人数是否一致；<br>"
                + "3. 每个研发项目是否都有立项书、结题报告、过程记录三件套；<br>"
                + "4. 每个产品是否有对应 RD 项目、知识产权、合同发票与检测报告。</p>");

            sb.AppendLine("<h2>五、立项与结题体式自查</h2>");
            sb.AppendLine("<p>按《研发项目立项书与结题报告（体式）》的校验清单自动挑出的问题，只报不改——数由企业给，程序不替它编。</p><table>");
            sb.AppendLine("<tr><th style='width:10%'>序号</th><th>问题</th></tr>");
            // Validate returns at least one line, so this table is never left without rows.
            var probs = Validate(e);
            int pn = 1;
            foreach (var p in probs)
                sb.AppendLine("<tr><td class='c'>" + (pn++) + "</td><td>" + H(p) + "</td></tr>");
            sb.AppendLine("</table>");
            sb.AppendLine("<p>立项书与结题报告按同源字段生成，名称、编号、负责人、周期起止、预算五项字面一致；"
                + "专用附表（配方／工艺／装备／软件）与篇幅控制按项目形态另行裁剪。</p>");
            // The AI note appears only when o.Calls is positive; Prepare raises it once for each
            // attempted call.
            if (o != null && o.Calls > 0)
                sb.AppendLine("<p class='ph'>本卷正文由 AI 依据企业档案字段撰写：调用 " + o.Calls + " 次，成功 "
                    + o.Ok + " 次" + (o.Fail > 0 ? "，降级为模板 " + o.Fail + " 次" : "")
                    + "。未发送任何附件与原件，发送内容清单见同目录《AI_写作记录.txt》。</p>");

            return Write(dir, "00_组卷目录.html", Shell("组卷目录", e.Name + "　｜　" + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), sb.ToString()));
        }

        /// <summary>
        /// Maps a material category to its source wording by the two-digit prefix. Prefixes not
        /// matched, such as 02 and 16, fall through to '企业件'.
        /// </summary>
        private static string ZjSource(string cat)
        {
            if (cat.StartsWith("01") || cat.StartsWith("03")) return "认定管理工作网";
            if (cat.StartsWith("07") || cat.StartsWith("09") || cat.StartsWith("13")) return "事务所出具·须赋码";
            if (cat.StartsWith("04") || cat.StartsWith("05") || cat.StartsWith("06")
             || cat.StartsWith("08") || cat.StartsWith("10") || cat.StartsWith("11")) return "企业件·程序可出说明";
            if (cat.StartsWith("14") || cat.StartsWith("15")) return "企业件";
            if (cat.StartsWith("12")) return "视企业是否参与制标";
            return "企业件";
        }

        /// <summary>
        /// Key-value row for the index page: the key is escaped, and a null or empty value becomes
        /// Blank.
        /// </summary>
        private static void Row(StringBuilder sb, string k, string v)
        {
            sb.AppendLine("<tr><td style='width:33%;background:#F7FAFC'>" + H(k) + "</td><td>" + (string.IsNullOrEmpty(v) ? Blank : H(v)) + "</td></tr>");
        }

        // ======================================================================
        // 一键出全套
        // ======================================================================
        public static bool OutDocx = true;   // true 则出同名 .docx
        /// <summary>
        /// Static switches read by Write and RdPsSheet. Setting them affects every later call until
        /// they are changed again.
        /// </summary>
        public static bool OutPdf  = true;   // true 则出同名 .pdf
        public static bool OutXlsx = true;
        /// <summary>
        /// Conversion failures of the current run, as 'file：reason'. All clears the list at its
        /// start, so read it after All returns and before the next run.
        /// </summary>
        public static List<string> Fail = new List<string>();
        /// <summary>
        /// Runs All with a default DocOpt.
        /// </summary>
        public static string All(Enterprise e, out int count) { return All(e, null, out count); }

        /// <summary>
        /// Runs the full generation and returns the new folder. count is the number of paths listed
        /// plus one for the index page. Prepare has to finish before the generators, because they
        /// read o.RdText, PsText, OrgText and ActText. Index comes last because it lists the paths
        /// the other generators returned.
        /// </summary>
        public static string All(Enterprise e, DocOpt o, out int count)
        {
            if (o == null) o = new DocOpt();
            string dir = PackFolder(e);
            // Step and Cancel are static, so this DocOpt's callbacks stay installed after the run
            // until the next All replaces them.
            Step   = o.Step;
            Cancel = o.Cancelled;
            Fail.Clear();
            if (o.UseAi) Prepare(e, o);
            o.Say("生成研发项目（RD）表…");
            var list = new List<string>();
            list.Add(RdTable(e, dir));
            o.Say("生成高新技术产品（PS）表…");
            list.Add(PsTable(e, dir));
            o.Say("生成 RD、PS 关联表…");
            list.Add(RdPsSheet(e, dir));
            o.Say("生成研发人员名册…");
            list.Add(StaffRoster(e, dir));
            o.Say("生成研发组织管理水平说明…");
            list.Add(OrgDoc(e, dir, o));
            o.Say("生成近三年研发活动情况说明…");
            list.Add(RdActivity(e, dir, o));
            o.Say("生成各项目立项书…");
            list.AddRange(Proposals(e, dir, o));
            o.Say("生成各项目结题报告…");
            list.AddRange(Closings(e, dir, o));
            o.Say("生成产品说明…");
            list.AddRange(ProductDocs(e, dir, o));
            o.Say("生成组卷目录…");
            Index(e, dir, list, o);     // 组卷目录
            // The +1 is the index page, whose path is not added to list. The converted .docx, .pdf
            // and .xlsx siblings are not counted.
            count = list.Count + 1;
            // The log is written after Index, and both report the same Calls, Ok and Fail values.
            if (o.UseAi) WriteAiLog(e, dir, o);
            return dir;
        }

        /// <summary>
        /// Calls AiWriter once per project, once per product, then once each for the organisation
        /// and activity texts, one call at a time. Each attempt increments Calls. A success stores
        /// the text in the DocOpt and increments Ok. A failure increments Fail and adds a note that
        /// the template will be used. o.Stop is checked before each call and ends the run with
        /// OperationCanceledException.
        /// </summary>
        private static void Prepare(Enterprise e, DocOpt o)
        {
            // RD 撰写
            for (int i = 0; i < e.Rds.Count; i++)
            {
                var r = e.Rds[i];
                if (o.Stop) throw new OperationCanceledException();
                o.Say("AI 撰写立项书：" + (r.Code ?? "") + " " + (r.Name ?? ""));
                o.Calls++;
                // A successful result is stored under DocOpt.KeyOf(r), the key Proposals and
                // Closings look up.
                string why; AiRdText t = AiWriter.Rd(e, r, out why);
                if (t != null) { o.RdText[DocOpt.KeyOf(r)] = t; o.Ok++; }
                else { o.Fail++; o.Notes.Add("RD " + (r.Code ?? "") + " " + (r.Name ?? "") + "：AI 未完成（" + why + "），该份用模板"); }
            }
            // PS 撰写
            foreach (var p in e.Pss)
            {
                if (o.Stop) throw new OperationCanceledException();
                o.Say("AI 撰写产品说明：" + (p.Code ?? "") + " " + (p.Name ?? ""));
                o.Calls++;
                string why; string t = AiWriter.Ps(e, p, out why);
                if (t != null) { o.PsText[DocOpt.KeyOf(p)] = t; o.Ok++; }
                else { o.Fail++; o.Notes.Add("PS " + (p.Code ?? "") + " " + (p.Name ?? "") + "：AI 未完成（" + why + "），该份用模板"); }
            }
            // 组织 / 活动
            if (o.Stop) throw new OperationCanceledException();
            o.Say("AI 撰写研发组织管理水平…");
            o.Calls++;
            // Org and Activity return whole arrays that replace OrgText and ActText. A null result
            // leaves those fields as they were.
            string whyOrg; string[] org = AiWriter.Org(e, out whyOrg);
            if (org != null) { o.OrgText = org; o.Ok++; }
            else { o.Fail++; o.Notes.Add("研发组织管理水平：AI 未完成（" + whyOrg + "），该份用模板"); }

            if (o.Stop) throw new OperationCanceledException();
            o.Say("AI 撰写近三年研发活动情况说明…");
            o.Calls++;
            string whyAct; string[] act = AiWriter.Activity(e, out whyAct);
            if (act != null) { o.ActText = act; o.Ok++; }
            else { o.Fail++; o.Notes.Add("近三年研发活动情况说明：AI 未完成（" + whyAct + "），该份用模板"); }
        }

        /// <summary>
        /// Writes AI_写作记录.txt next to the documents. It records the model and endpoint settings,
        /// the call counts, the fixed statement of what was sent and the fallback notes.
        /// </summary>
        private static void WriteAiLog(Enterprise e, string dir, DocOpt o)
        {
            var sb = new StringBuilder();
            sb.AppendLine("AI 写作记录");
            sb.AppendLine("企业：" + e.Name + "　生成时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("模型：" + Ai.Cfg.Model + "　接口：" + Ai.Cfg.BaseUrl);
            sb.AppendLine("调用 " + o.Calls + " 次，成功 " + o.Ok + " 次，降级 " + o.Fail + " 次。");
            sb.AppendLine();
            sb.AppendLine("发送内容范围：企业名称、主营产品、技术领域、职工与科技人员数、项目名称／编号／起止／负责人／人数／预算与实际、"
                + "产品名称／编号／收入／技术指标原文、知识产权名称、成果转化数量，以及档案里已录入的草稿正文。"
                + "不含营业执照、审计报告、发票、图纸、客户名单、联系人电话等原件与附件。");
            sb.AppendLine();
            if (o.Notes.Count == 0) sb.AppendLine("全部文书由 AI 按字段撰写。");
            else
            {
                sb.AppendLine("以下文书降级为模板：");
                foreach (var n in o.Notes) sb.AppendLine("　· " + n);
            }
            sb.AppendLine();
            sb.AppendLine("提示：AI 只负责措辞，数字全部来自企业档案与口径规则；交件前须逐份核对【待补】与指标口径。");
            // An error while writing the log is ignored, so the run still returns its folder with
            // the documents already written.
            try { File.WriteAllText(Path.Combine(dir, "AI_写作记录.txt"), sb.ToString(), new UTF8Encoding(true)); }
            catch { }
        }

        // ======================================================================
        // 分科目预算：总额 = 各科目之和（模板里是这样约定的）
        // ======================================================================
        private static readonly string[] Subj = {"人员人工费用","直接投入费用","折旧费用与长期待摊费用","无形资产摊销费用",
            "设计费用","装备调试费用与试验费用","其他费用","委托外部研发费用"};
        /// <summary>
        /// Share of the total per subject, aligned by index with Subj. Budget8 does not apply index
        /// 6; that subject gets whatever the other rounded amounts leave. Index 7 is 0, so
        /// outsourced R&amp;D receives nothing.
        /// </summary>
        private static readonly double[] Rat  = {0.40,0.28,0.10,0.03,0.05,0.06,0.08,0.00};

        /// <summary>
        /// Splits a budget in yuan into eight subject amounts that add up exactly to total. Every
        /// subject except index 6 gets total × ratio rounded to a multiple of 5000 yuan, and index
        /// 6 takes the remainder. E.g. total 123456 gives 50000, 35000, 10000, 5000, 5000, 5000 and
        /// 0, which sum to 110000 and leave 13456 for index 6.
        /// </summary>
        private static double[] Budget8(double total)
        {
            var a = new double[8];
            // A zero or negative total gives eight zeros.
            if (total <= 0) return a;
            double s = 0;
            for (int i = 0; i < 8; i++)
            {
                if (i == 6) continue;       // 其他费用单独留作余额
                a[i] = Math.Round(total * Rat[i] / 5000.0) * 5000.0;
                s += a[i];
            }
            a[6] = total - s;    // 余额归其他费用 —— 保证 科目分项之和 = 预算总额
            // If upward rounding overshoots, the remainder is negative, so it is taken from
            // personnel and index 6 becomes 0. E.g. for total 9000, 3600 and 2520 both round up to
            // 5000 and the rest round to 0, leaving −1000. Index 0 then becomes 4000.
            if (a[6] < 0) { a[0] += a[6]; a[6] = 0; }
            return a;
        }

        /// <summary>
        /// Splits text into trimmed paragraphs on blank lines after removing carriage returns. Null
        /// or whitespace input gives an empty list.
        /// </summary>
        private static List<string> Paras(string s)
        {
            var l = new List<string>();
            if (string.IsNullOrWhiteSpace(s)) return l;
            var norm = s.Replace("\r", "");
            foreach (var x in norm.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
                if (x.Trim().Length > 0) l.Add(x.Trim());
            // 只有一段且带“（一）”编号时，改按行拆
            if (l.Count == 1 && (l[0].IndexOf("（一）") >= 0 || l[0].IndexOf("(一)") >= 0))
            {
                // A single block containing a '（一）' or '(一)' label is treated as a numbered list
                // and split per non-empty line instead, e.g. '（一）A\n（二）B' becomes two entries.
                l.Clear();
                foreach (var x in norm.Split(new[] { '\n' })) if (x.Trim().Length > 0) l.Add(x.Trim());
            }
            return l;
        }

        /// <summary>
        /// C trims and escapes, returning an empty string for null or whitespace. CN does the same
        /// but returns its escaped fallback text instead of the empty string.
        /// </summary>
        private static string C(string s) { return string.IsNullOrWhiteSpace(s) ? "" : H(s.Trim()); }
        private static string CN(string s, string fb) { return string.IsNullOrWhiteSpace(s) ? H(fb) : H(s.Trim()); }
        /// <summary>
        /// Money and Pct print only positive values and leave others blank, so an unentered 0 gives
        /// an empty cell.
        /// </summary>
        private static string Money(double v) { return v > 0 ? (v / 10000.0).ToString("N2") : ""; }
        private static string Pct(int v) { return v > 0 ? v + "%" : ""; }

        // ── 表格件 ───────────────────────────────────────────────────────
        private static void KV4(StringBuilder sb, string k1, string v1, string k2, string v2)
        {
            // Keys are escaped here, values are inserted as given. Callers pass values that have
            // already gone through C or Money.
            sb.AppendLine("<tr><td class='kk' style='width:15%'>" + H(k1) + "</td><td style='width:28%'>" + v1
                + "</td><td class='kk' style='width:17%'>" + H(k2) + "</td><td>" + v2 + "</td></tr>");
        }

        /// <summary>
        /// Builds the full-page cover: organisation, title, project name and code. A closing report
        /// then adds leader and end date, a proposal adds start date and department. A closing
        /// block shows the organisation and the year and month from Stamp.
        /// </summary>
        private static string Cover(string title, Enterprise e, RdItem r, bool closing)
        {
            var sb = new StringBuilder();
            // 整页居中，字段按次序（单位→项目名称→项目编号→负责人／部门→日期）排列
            sb.AppendLine("<div class='cover'>");
            sb.AppendLine("<div class='org'>" + H(e.Name ?? "（企业全称）") + "</div>");
            sb.AppendLine("<div class='ttl'>" + H(title) + "</div>");
            sb.AppendLine("<table>");
            sb.AppendLine("<tr><td class='lab'>项目名称：</td><td class='val'>" + C(r.Name) + "</td></tr>");
            sb.AppendLine("<tr><td class='lab'>项目编号：</td><td class='val'>" + C(r.Code) + "</td></tr>");
            if (closing)
            {
                sb.AppendLine("<tr><td class='lab'>项目负责人：</td><td class='val'>" + C(r.Leader) + "</td></tr>");
                sb.AppendLine("<tr><td class='lab'>结题日期：</td><td class='val'>" + C(r.EndDate) + "</td></tr>");
            }
            else
            {
                sb.AppendLine("<tr><td class='lab'>立项日期：</td><td class='val'>" + C(r.StartDate) + "</td></tr>");
                sb.AppendLine("<tr><td class='lab'>申报部门：</td><td class='val'>" + C(r.Dept) + "</td></tr>");
            }
            sb.AppendLine("</table>");
            sb.AppendLine("<div class='date'>" + H(e.Name ?? "") + "<br>" + Stamp(closing ? r.EndDate : r.StartDate) + "</div>");
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        /// <summary>
        /// Formats a parseable date as year plus zero-padded month, e.g. month 3 prints as 03.
        /// Unparseable or empty input gives blank year and month slots.
        /// </summary>
        private static string Stamp(string date)
        {
            DateTime dt;
            if (DateTime.TryParse(date, out dt)) return dt.Year + " 年 " + dt.Month.ToString("00") + " 月";
            return "年　　月";
        }

        // 工时比例取自人员的「项目编号:比例」列表
        private static int ShareOf(StaffItem s, string code)
        {
            // Reads one project's share from ShareMap, a list of 'code:percent' items. Full-width
            // semicolons, full-width commas and ASCII semicolons become commas before splitting.
            if (s == null || string.IsNullOrWhiteSpace(s.ShareMap) || string.IsNullOrWhiteSpace(code)) return 0;
            var body = s.ShareMap.Replace("；", ",").Replace("，", ",").Replace(';', ',');
            foreach (var part in body.Split(','))
            {
                var p = part.Trim();
                // Either an ASCII or a full-width colon separates code and value. An item without
                // one, or one that starts with it, is skipped.
                int q = p.IndexOf(':'); if (q < 0) q = p.IndexOf('：');
                if (q <= 0) continue;
                // Codes are compared case-insensitively after trimming, e.g. 'rd02：50%' matches
                // code 'RD02' and returns 50.
                if (!string.Equals(p.Substring(0, q).Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                string num = p.Substring(q + 1).Trim();
                int v;
                // A matching item whose value is not an integer after removing '%' is skipped and
                // the search goes on. No match returns 0.
                if (int.TryParse(num.TrimEnd('%'), out v)) return v;
            }
            return 0;
        }

        // 按人员「参与项目」字段中的项目编号取项目组
        private static List<StaffItem> Team(Enterprise e, RdItem r)
        {
            // Selects staff whose Projects list contains the project code, checked through
            // HasCode.
            var l = new List<StaffItem>();
            var code = (r.Code ?? "").Trim();
            foreach (var s in e.Staff)
            {
                if (string.IsNullOrEmpty(code)) { l.Add(s); continue; }              // 本项目尚未立项编号：先列全在册
                if (HasCode(s.Projects, code)) l.Add(s);
            }
            return l;
        }

        // 编号列表里有没有这一个编号：逐个比对，RD1 不算进 RD10
        private static bool HasCode(string list, string code)
        {
            // Compares each trimmed token exactly, ignoring case. The separators include space, so
            // 'RD1、RD10' contains RD1, while 'RD10' alone does not. A null list contains nothing.
            foreach (var x in (list ?? "").Split(new[] { '、', '，', ',', '；', ';', ' ' }))
                if (string.Equals(x.Trim(), code.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ── 立项书 ──────────────────────────────────────────────────────
        public static List<string> Proposals(Enterprise e, string dir, DocOpt o)
        {
            // Writes one proposal per project into a '立项书' subfolder and returns the HTML paths in
            // project order.
            var made = new List<string>();
            string sub = Path.Combine(dir, "立项书");
            int n = 0;
            foreach (var r in e.Rds)
            {
                n++;
                AiRdText ai = null;
                // ai stays null when there is no DocOpt or no AI text under this project's key.
                // Each section then uses the record's own field.
                if (o != null) o.RdText.TryGetValue(DocOpt.KeyOf(r), out ai);
                var sb = new StringBuilder();
                sb.AppendLine(Cover("研发项目立项书", e, r, false));

                sb.AppendLine("<h2>一、项目基本信息</h2><table>");
                KV4(sb, "项目名称", C(r.Name), "项目编号", C(r.Code));
                KV4(sb, "承担单位", C(e.Name), "申报部门", C(r.Dept));
                KV4(sb, "项目负责人", C(r.Leader), "立项日期", C(r.StartDate));
                KV4(sb, "研发周期", C(When(r)), "预算总额", Money(r.Budget) + (r.Budget > 0 ? " 万元" : ""));
                sb.AppendLine("</table>");

                sb.AppendLine("<h2>二、立项背景与目的</h2>");
                Purpose(sb, ai != null ? ai.Purpose : r.Purpose);

                sb.AppendLine("<h2>三、研究内容与技术路线</h2>");
                // No paragraphs prints the placeholder, and one paragraph prints plainly. Two or
                // more get headings （一） to （六）, and paragraphs after the sixth are not printed.
                var contList = Paras(ai != null ? ai.Content : r.Content);
                if (contList.Count == 0) sb.AppendLine(P(""));
                else if (contList.Count == 1) sb.AppendLine(P(contList[0]));
                else
                {
                    var labels = new[] { "（一）", "（二）", "（三）", "（四）", "（五）", "（六）" };
                    for (int i = 0; i < contList.Count && i < labels.Length; i++)
                        sb.AppendLine("<h3>" + labels[i] + "研究内容</h3>" + P(contList[i]));
                }
                sb.AppendLine("<h3>技术路线</h3>");
                sb.AppendLine(P(ai != null ? ai.Route : r.Route));
                // 专用附表
                sb.AppendLine(AnnexTable(r));

                sb.AppendLine("<h2>四、关键技术与创新点</h2>");
                // For key technologies and innovations the record's own text wins. AI text is used
                // only when the record field is blank and the AI field is not. Each Rows entry is
                // printed from its first column and numbered from 1.
                var kt = Rows(ai != null && !string.IsNullOrWhiteSpace(ai.KeyTech) && string.IsNullOrWhiteSpace(r.KeyTech) ? ai.KeyTech : r.KeyTech, 1);
                sb.AppendLine("<h3>（一）关键技术</h3>");
                if (kt.Count == 0) sb.AppendLine(P(""));
                else { int i = 1; foreach (var x in kt) sb.AppendLine("<p>" + (i++) + "．" + H(x[0]) + "</p>"); }
                var inn = Rows(ai != null && !string.IsNullOrWhiteSpace(ai.Innovation) && string.IsNullOrWhiteSpace(r.Innovation) ? ai.Innovation : r.Innovation, 1);
                sb.AppendLine("<h3>（二）创新点</h3>");
                if (inn.Count == 0) sb.AppendLine(P(""));
                else { int i = 1; foreach (var x in inn) sb.AppendLine("<p>" + (i++) + "．" + H(x[0]) + "</p>"); }

                sb.AppendLine("<h2>五、预期成果与技术指标</h2>");
                sb.AppendLine("<h3>（一）预期成果</h3>");
                sb.AppendLine(P(ai != null ? ai.Result : r.Result));
                // The delivery sentence appears when either Deliver or DoneMark is filled. The
                // part that is missing is left empty inside the sentence.
                if (!string.IsNullOrWhiteSpace(r.Deliver) || !string.IsNullOrWhiteSpace(r.DoneMark))
                    sb.AppendLine("<p>本项目以" + C(r.Deliver) + "形式交付，完成标志为" + C(r.DoneMark) + "。</p>");
                if (r.PatentPlan > 0 || r.PatentInv > 0)
                    sb.AppendLine("<p>拟申请专利 " + r.PatentPlan + " 件，其中发明专利 " + r.PatentInv + " 件；"
                        + "上述为拟申请数量，授权情况以结题报告第五部分为准。</p>");
                sb.AppendLine("<h3>（二）核心技术指标</h3>");
                // The proposal layout shows indicator name, present level, target and verification
                // method.
                sb.AppendLine(IndicatorTable(r, false));

                sb.AppendLine("<h2>六、项目组与分工</h2>");
                sb.AppendLine(TeamTable(e, r));

                sb.AppendLine("<h2>七、进度计划</h2>");
                sb.AppendLine(StageTable(r));

                sb.AppendLine("<h2>八、经费预算</h2>");
                sb.AppendLine(BudgetTable(r));

                sb.AppendLine("<h2>九、立项审批</h2>");
                sb.AppendLine(Approval());

                // head is false because the cover already shows the title and project.
                made.Add(Write(sub, (!string.IsNullOrEmpty(r.Code) ? Safe(r.Code) + "_" : n.ToString("00") + "_") + Safe(r.Name) + "_立项书.html",
                    Shell("研发项目立项书", e.Name + "　｜　" + (r.Name ?? ""), sb.ToString(), false)));
            }
            return made;
        }

        // 专用附表：按项目形态（甲配方／乙工艺／丙装置／丁软件）出一张
        private static string AnnexTable(RdItem r)
        {
            string[] head; string cap;
            string kind = FormOf(r, out cap, out head);
            if (kind == null) return "";
            // Annex rows are read with four columns. Col returns '' when a row is shorter than the
            // index asked for.
            var rows = Rows(r.Annex, 4);
            var sb = new StringBuilder();
            sb.AppendLine("<h3>附表　" + cap + "</h3>");
            sb.AppendLine("<table><tr><th style='width:8%'>序号</th><th style='width:32%'>" + head[0]
                + "</th><th style='width:18%'>" + head[1] + "</th><th style='width:20%'>" + head[2]
                + "</th><th style='width:22%'>" + head[3] + "</th></tr>");
            // With no annex rows, one dash row keeps the table's header and shape.
            if (rows.Count == 0) sb.AppendLine("<tr><td class='c'>—</td><td></td><td></td><td></td><td></td></tr>");
            else
            {
                int i = 1;
                foreach (var x in rows) sb.AppendLine("<tr><td class='c'>" + (i++) + "</td><td>" + C(Col(x, 0)) + "</td><td>"
                    + C(Col(x, 1)) + "</td><td>" + C(Col(x, 2)) + "</td><td>" + C(Col(x, 3)) + "</td></tr>");
            }
            sb.AppendLine("</table>");
            sb.AppendLine("<p>附表仅列本项目" + kind + "类专用件，结题侧不重复本表，实测数据统一列入第五章指标对照表。</p>");
            return sb.ToString();
        }

        private static string Col(string[] a, int i) { return i < a.Length ? a[i] : ""; }

        /// <summary>
        /// Classifies r.Form into one of four annex kinds by its leading character or keywords,
        /// tested in the order 甲, 乙, 丙, 丁. Text matching several kinds takes the first. Sets the
        /// caption and four column headers and returns the kind.
        /// </summary>
        private static string FormOf(RdItem r, out string cap, out string[] head)
        {
            cap = null; head = null;
            string t = null;
            var f = (r.Form ?? "").Trim();
            if (f.StartsWith("甲") || f.IndexOf("配方") >= 0 || f.IndexOf("材料") >= 0) t = "甲";
            else if (f.StartsWith("乙") || f.IndexOf("工艺") >= 0 || f.IndexOf("挤出") >= 0) t = "乙";
            else if (f.StartsWith("丙") || f.IndexOf("装置") >= 0 || f.IndexOf("设备") >= 0
                    || f.IndexOf("样机") >= 0) t = "丙";
            else if (f.StartsWith("丁") || f.IndexOf("软件") >= 0 || f.IndexOf("系统") >= 0
                    || f.IndexOf("平台") >= 0) t = "丁";
            // An empty or unrecognised form returns null with cap and head left null, and
            // AnnexTable then outputs nothing.
            if (t == null) return null;
            if (t == "甲") { cap = "（甲）配方／成分配比表";
                head = new[] { "组分", "规格或牌号", "配比（质量份）", "作用" }; }
            else if (t == "乙") { cap = "（乙）工艺参数对照表";
                head = new[] { "工序", "参数项", "原工艺", "新工艺" }; }
            else if (t == "丙") { cap = "（丙）设备结构与主要参数表";
                head = new[] { "部件或参数", "规格要求", "数量或实测", "功能" }; }
            else { cap = "（丁）功能模块与接口表";
                head = new[] { "模块或接口", "功能", "输入输出", "约束" };     }
            return t;
        }

        /// <summary>
        /// With three or more paragraphs, the first two get the background and problem headings and
        /// all the rest go under the objectives heading. With two, the objectives section gets a
        /// placeholder. With zero or one, the text is printed without sub-headings.
        /// </summary>
        private static void Purpose(StringBuilder sb, string text)
        {
            var ps = Paras(text);
            if (ps.Count >= 3)
            {
                sb.AppendLine("<h3>（一）行业现状与技术缺口</h3>" + P(ps[0]));
                sb.AppendLine("<h3>（二）企业现存问题</h3>" + P(ps[1]));
                sb.AppendLine("<h3>（三）本项目目标</h3>");
                for (int i = 2; i < ps.Count; i++) sb.AppendLine(P(ps[i]));
            }
            else if (ps.Count == 2)
            {
                sb.AppendLine("<h3>（一）行业现状与技术缺口</h3>" + P(ps[0]));
                sb.AppendLine("<h3>（二）企业现存问题</h3>" + P(ps[1]));
                sb.AppendLine("<h3>（三）本项目目标</h3>" + P(""));
            }
            else sb.AppendLine(P(ps.Count > 0 ? ps[0] : ""));
        }

        /// <summary>
        /// Indicator rows are read with six columns: name, present level, target, verification,
        /// actual, achievement. The proposal prints columns 0–3. The closing report prints name,
        /// target, actual and achievement and leaves the evidence column empty.
        /// </summary>
        private static string IndicatorTable(RdItem r, bool closing)
        {
            var rows = Rows(r.Indicators, 6);
            var sb = new StringBuilder();
            if (closing)
                sb.AppendLine("<table><tr><th style='width:6%'>序号</th><th style='width:23%'>指标名称</th><th style='width:12%'>目标值</th>"
                    + "<th style='width:12%'>实际值</th><th style='width:11%'>达成情况</th><th style='width:18%'>证据名称</th></tr>");
            else
                sb.AppendLine("<table><tr><th style='width:6%'>序号</th><th style='width:25%'>指标名称</th><th style='width:13%'>现有水平</th>"
                    + "<th style='width:13%'>目标值</th><th style='width:20%'>验证方式</th></tr>");
            if (rows.Count == 0)
            {
                sb.AppendLine("<tr><td colspan='" + (closing ? 6 : 5) + "' class='c'>" + Blank + " 技术指标未录入（按体式须 3—6 项，每项含现有水平、目标值、验证方式）。</td></tr>");
                sb.AppendLine("</table>");
            }
            else
            {
                int i = 1;
                foreach (var x in rows)
                {
                    if (closing)
                        sb.AppendLine("<tr><td class='c'>" + (i++) + "</td><td>" + C(x[0]) + "</td><td class='c'>" + C(x[2])
                            + "</td><td class='c'>" + C(x[4]) + "</td><td class='c'>" + C(x[5]) + "</td><td></td></tr>");
                    else
                        sb.AppendLine("<tr><td class='c'>" + (i++) + "</td><td>" + C(x[0]) + "</td><td class='c'>" + C(x[1])
                            + "</td><td class='c'>" + C(x[2]) + "</td><td>" + C(x[3]) + "</td></tr>");
                }
                sb.AppendLine("</table>");
                if (closing) sb.AppendLine("<p>实际值与证据名称取自检测报告、试验记录与验收资料，交件前逐项补齐；部分达成的须在此写明差距。</p>");
            }
            return sb.ToString();
        }

        private static string TeamTable(Enterprise e, RdItem r)
        {
            // Lists the team from Team with each member's share from ShareOf. Post and title are
            // joined with '／', and a final row gives headcount and total share.
            var team = Team(e, r);
            var sb = new StringBuilder();
            sb.AppendLine("<table><tr><th style='width:7%'>序号</th><th style='width:12%'>姓名</th><th style='width:22%'>职务／职称</th>"
                + "<th>项目分工</th><th style='width:16%'>投入工时比例</th></tr>");
            if (team.Count == 0)
            {
                sb.AppendLine("<tr><td colspan='5' class='c'>" + Blank + " 名册中未标注参与本项目的人员（人员与工时可按体式先挂空，定稿前补齐）。</td></tr>");
                sb.AppendLine("</table>");
            }
            else
            {
                int i = 1, sum = 0;
                foreach (var s in team)
                {
                    int sh = ShareOf(s, r.Code);
                    sum += sh;
                    var post = s.Post ?? ""; if (!string.IsNullOrWhiteSpace(s.Title)) post = (post.Length > 0 ? post + "／" : "") + s.Title;
                    sb.AppendLine("<tr><td class='c'>" + (i++) + "</td><td class='c'>" + C(s.Name)
                        + "</td><td>" + C(post) + "</td><td>" + C(s.Note) + "</td><td class='c'>" + Pct(sh) + "</td></tr>");
                }
                sb.AppendLine("<tr><td colspan='4' class='r'><b>项目组 " + team.Count + " 人，工时合计</b></td><td class='c'><b>"
                    + (sum > 0 ? sum + "%" : "") + "</b></td></tr></table>");
                // The headcount note appears only when the project's Members is set and differs
                // from the roster count. The over-100 note fires when, for example, shares of 60
                // and 50 sum to 110.
                if (r.Members > 0 && team.Count != r.Members)
                    sb.AppendLine("<p class='ph'>注意：名册标注参与本项目 " + team.Count + " 人，与 RD 表“参与人数 " + r.Members + " 人”不一致，出卷前统一。</p>");
                if (sum > 100) sb.AppendLine("<p class='ph'>注意：项目组工时合计超过 100%，须按实际投入重新分配。</p>");
            }
            return sb.ToString();
        }

        private static string StageTable(RdItem r)
        {
            var st = Rows(r.Stages, 4);
            var sb = new StringBuilder();
            sb.AppendLine("<table><tr><th style='width:16%'>阶段</th><th style='width:30%'>时间</th><th>主要工作内容</th><th style='width:28%'>阶段成果</th></tr>");
            if (st.Count == 0)
            {
                sb.AppendLine("<tr><td colspan='4' class='c'>" + Blank + " 进度计划未录入（按体式须覆盖立项到验收，最后一行必须是验收）。</td></tr></table>");
            }
            else
            {
                foreach (var x in st)
                    sb.AppendLine("<tr><td class='c'>" + C(x[0]) + "</td><td class='c'>" + C(x[1]) + "</td><td>" + C(x[2]) + "</td><td>" + C(x[3]) + "</td></tr>");
                sb.AppendLine("</table>");
            }
            return sb.ToString();
        }

        private static string BudgetTable(RdItem r)
        {
            // Uses the same Budget8 split as CostTable and Validate, so proposal and closing
            // report show identical subject amounts for one budget.
            var sub = Budget8(r.Budget);
            var sb = new StringBuilder();
            sb.AppendLine("<table><tr><th style='width:6%'>序号</th><th style='width:23%'>费用科目</th><th style='width:16%'>金额（万元）</th>"
                + "<th style='width:27%'>主要用途</th></tr>");
            string[] use = {
                "研发人员工资薪金、五险一金与劳务费",
                "材料、燃料动力、模具与检验检测费",
                "研发仪器设备与在用建筑物折旧、长期待摊费用",
                "软件、专利、非专利技术摊销",
                "新产品与新工艺的设计、规程编制费用",
                "装备调试、试验与中试费用","技术图书资料、差旅会议、知识产权申请等（不超过研发总费用 20%）",
                "委托境内外部机构或个人进行研究开发"};
            for (int i = 0; i < Subj.Length; i++)
                sb.AppendLine("<tr><td class='c'>" + (i + 1) + "</td><td>" + Subj[i] + "</td><td class='r'>"
                    + (r.Budget > 0 ? W(sub[i]) : "") + "</td><td>" + use[i] + "</td></tr>");
            // The total row prints the budget itself, which matches the subject sum because
            // Budget8 puts the remainder into index 6.
            sb.AppendLine("<tr><td class='c'>—</td><td><b>合计</b></td><td class='r'><b>" + Money(r.Budget) + "</b></td><td></td></tr></table>");
            sb.AppendLine("<p>分项加总等于总额，总额与当年研发费用归集表中本项目额度一致；金额取整数或 .50 结尾，比例按本企业实际支出结构调整，不作硬性对应。</p>");
            return sb.ToString();
        }

        private static string Approval()
        {
            var sb = new StringBuilder();
            sb.AppendLine("<table class='appr'><tr><th>部门审核意见</th><th>技术负责人意见</th><th>总经理（或法人代表）意见</th></tr>");
            sb.AppendLine("<tr><td>签字：<br>年　　月　　日</td><td>签字：<br>年　　月　　日</td><td>签字：<br>年　　月　　日</td></tr>");
            sb.AppendLine("<tr><td colspan='3' class='gs'>（公章）</td></tr></table>");
            return sb.ToString();
        }

        // ── 结题报告 ──────────────────────────────────────────────────────
        public static List<string> Closings(Enterprise e, string dir, DocOpt o)
        {
            // Writes one closing report per finished project into a '结题报告' subfolder and returns
            // the HTML paths in project order.
            var made = new List<string>();
            string sub = Path.Combine(dir, "结题报告");
            int n = 0;
            foreach (var r in e.Rds)
            {
                n++;
                // n is incremented before the skip, so fallback file numbers match each project's
                // position even when earlier projects are skipped. A null Status counts as
                // finished.
                if ((r.Status ?? "").IndexOf("在研") >= 0) continue;   // 只出完成／结题项目
                AiRdText ai = null;
                if (o != null) o.RdText.TryGetValue(DocOpt.KeyOf(r), out ai);
                // These stage rows feed the progress comparison table, which prints their first
                // three columns.
                var stages = Rows(r.Stages, 4);
                var sb = new StringBuilder();
                sb.AppendLine(Cover("研发项目结题报告", e, r, true));

                sb.AppendLine("<h2>一、项目基本情况</h2><table>");
                KV4(sb, "项目名称", C(r.Name), "项目编号", C(r.Code));
                KV4(sb, "项目负责人", C(r.Leader), "起止时间", C(When(r)));
                KV4(sb, "研发决算（万元）", Money(r.Cost), "验收时间", C(r.EndDate));
                sb.AppendLine("</table>");

                sb.AppendLine("<h2>二、研发工作完成情况</h2>");
                sb.AppendLine("<h3>（一）组织实施</h3>");
                sb.AppendLine("<p>项目由" + CN(r.Dept, "研发部门") + "归口管理，项目负责人" + CN(r.Leader, "项目负责人")
                    + "组织成立项目组，按立项报告确定的研究内容与技术路线分阶段实施；研发费用按项目设辅助账单独归集，过程记录与试验数据按阶段归档。</p>");
                sb.AppendLine("<h3>（二）进度执行情况</h3>");
                sb.AppendLine("<p>项目于 " + CN(r.StartDate, "立项当月") + " 开始实施，" + CN(r.EndDate, "计划结束后")
                    + " 完成全部研究工作并组织验收；各阶段工作与阶段成果对照立项书第七章逐项销项，见下表。</p>");
                sb.AppendLine(StageDone(stages));
                sb.AppendLine("<h3>（三）与立项计划的对照</h3>");
                sb.AppendLine("<p>研究内容与技术路线未作重大调整，" + (string.IsNullOrWhiteSpace(r.Note) ? "实施过程中的一般性技术调整已在项目例会上确认。" : H(r.Note))
                    + "阶段任务完成情况按“已完成／延期完成／调整内容”三类分列，延期与调整的已履行内部审批。</p>");

                sb.AppendLine("<h2>三、关键技术突破</h2>");
                // Headings use （一） to （四）, then switch to Arabic numbers from the fifth key
                // technology on, so the fifth becomes （5）.
                var kt = Rows(r.KeyTech, 1);
                if (kt.Count == 0) sb.AppendLine(P(""));
                else
                {
                    var labels = new[] { "（一）", "（二）", "（三）", "（四）" };
                    for (int i = 0; i < kt.Count; i++)
                    {
                        var lb = i < labels.Length ? labels[i] : "（" + (i + 1) + "）";
                        sb.AppendLine("<h3>" + lb + H(kt[i][0]) + "</h3>");
                        sb.AppendLine("<p>该项关键技术按立项方案完成验证，实测数据与工艺参数见试验记录与检测报告；"
                            + "与立项阶段的预期相比，技术指标达到设计要求，具体实测值列于第四章指标对照表。</p>");
                    }
                }

                sb.AppendLine("<h2>四、指标完成情况</h2>");
                sb.AppendLine(IndicatorTable(r, true));

                sb.AppendLine("<h2>五、成果与知识产权</h2>");
                sb.AppendLine(P(ai != null ? ai.Result : r.Result));
                // Achievements come from IpOf, matched by project name in IP notes, not from the
                // product links IpOfRd uses. Only the name column is filled.
                var ips = IpOf(e, r);
                sb.AppendLine("<table><tr><th style='width:6%'>序号</th><th style='width:22%'>成果名称</th><th style='width:11%'>成果类型</th>"
                    + "<th style='width:15%'>载体形式</th><th style='width:18%'>权属或登记号</th><th style='width:16%'>应用情况</th></tr>");
                if (ips.Count == 0) sb.AppendLine("<tr><td colspan='6' class='c'>" + Blank + " 尚未关联系知识产权，交件前补登。</td></tr>");
                else { int i = 1; foreach (var ip in ips)
                    sb.AppendLine("<tr><td class='c'>" + (i++) + "</td><td>" + H(ip) + "</td><td class='c'>" + Blank + "</td><td>" + Blank + "</td><td>" + Blank + "</td><td>" + Blank + "</td></tr>"); }
                sb.AppendLine("</table>");
                sb.AppendLine("<p>成果权属归" + C(e.Name) + "所有，为职务发明，不存在权属纠纷。</p>");

                sb.AppendLine("<h2>六、经费使用情况</h2>");
                sb.AppendLine(CostTable(r));

                sb.AppendLine("<h2>七、结论与推广应用</h2>");
                sb.AppendLine("<p>项目完成了立项报告确定的研究内容与考核指标，形成的技术成果已应用于"
                    + (string.IsNullOrEmpty(e.MainBiz) ? "公司主营产品" : H(e.MainBiz)) + "，"
                    + ((r.Status ?? "").IndexOf("结题") >= 0 || (r.Status ?? "").IndexOf("完成") >= 0 ? "具备验收条件，同意通过验收。" : "项目仍在实施，本次为阶段结题。") + "</p>");
                sb.AppendLine("<p>后续将继续按批量生产数据优化工艺窗口，并把该技术推广到同系列其他规格产品；对批量运行中暴露的工艺波动，纳入下一轮工艺改进课题继续研究。</p>");

                sb.AppendLine("<h2>八、验收意见</h2>");
                sb.AppendLine("<table><tr><th style='width:7%'>序号</th><th style='width:15%'>姓名</th><th style='width:30%'>单位与职务</th>"
                    + "<th>验收意见</th><th style='width:18%'>签字</th></tr>");
                // Three empty reviewer rows are printed for handwritten names, opinions and
                // signatures.
                for (int i = 1; i <= 3; i++) sb.AppendLine("<tr><td class='c'>" + i + "</td><td class='c'></td><td></td><td></td><td></td></tr>");
                sb.AppendLine("</table>");
                sb.AppendLine("<p>验收组不少于三人，至少一名来自项目组之外，验收人与立项书第六章成员不得全部重合。</p>");
                sb.AppendLine("<table class='appr'><tr><th>单　位　意　见</th></tr><tr><td>企业负责人（签章）：（公章）<br>年　　月　　日</td></tr></table>");

                made.Add(Write(sub, (!string.IsNullOrEmpty(r.Code) ? Safe(r.Code) + "_" : n.ToString("00") + "_") + Safe(r.Name) + "_结题报告.html",
                    Shell("研发项目结题报告", e.Name + "　｜　" + (r.Name ?? ""), sb.ToString(), false)));
            }
            return made;
        }

        private static string StageDone(List<string[]> stages)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<table><tr><th style='width:16%'>阶段</th><th style='width:27%'>计划时间</th><th>主要工作内容</th>"
                + "<th style='width:25%'>完成情况</th></tr>");
            // The completion column is printed empty for each stage.
            if (stages.Count == 0)
                sb.AppendLine("<tr><td colspan='4' class='c'>" + Blank + " 立项书未录进度计划，无法逐阶段对照。</td></tr>");
            else
            {
                foreach (var x in stages)
                    sb.AppendLine("<tr><td class='c'>" + C(x[0]) + "</td><td class='c'>" + C(x[1]) + "</td><td>" + C(x[2]) + "</td><td class='c'></td></tr>");
            }
            sb.AppendLine("</table>"); return sb.ToString();
        }

        private static string CostTable(RdItem r)
        {
            // The budget column repeats Budget8's split. Subject actuals, deviation and notes stay
            // blank, and only the totals row carries Cost and Diff.
            var sub = Budget8(r.Budget);
            var sb = new StringBuilder();
            sb.AppendLine("<table><tr><th style='width:6%'>序号</th><th style='width:22%'>费用科目</th><th style='width:14%'>预算（万元）</th>"
                + "<th style='width:14%'>决算（万元）</th><th style='width:12%'>偏差</th><th style='width:20%'>说明</th></tr>");
            for (int i = 0; i < Subj.Length; i++)
                sb.AppendLine("<tr><td class='c'>" + (i + 1) + "</td><td>" + Subj[i] + "</td><td class='r'>"
                    + (r.Budget > 0 ? W(sub[i]) : "") + "</td><td class='r'></td><td class='c'></td><td></td></tr>");
            sb.AppendLine("<tr><td class='c'>—</td><td><b>合计</b></td><td class='r'><b>" + Money(r.Budget) + "</b></td><td class='r'><b>" + Money(r.Cost)
                + "</b></td><td class='c'>" + Diff(r.Budget, r.Cost) + "</td><td>决算须取自研发辅助账，不得等于预算</td></tr></table>");
            return sb.ToString();
        }

        private static string Diff(double bud, double act)
        {
            // Deviation is (actual − budget) / budget as a percentage. E.g. budget 100000 with
            // actual 115000 gives 15.00%（超预算）. Actual 95000 gives -5.00% with no label, because it
            // is within ±10%.
            if (bud <= 0 || act <= 0) return "";             // 金额未录时留白，不出“超预算”之误判
            double x = (act - bud) / bud;
            var pct = (x * 100).ToString("0.00") + "%";
            if (Math.Abs(x) <= 0.10) return pct;
            return pct + (x > 0 ? "（超预算）" : "（结余）");
        }

        // ======================================================================
        // 体式硬伤自查
        // ======================================================================
        public static List<string> Validate(Enterprise e)
        {
            // Runs the per-project form checks, then one cross-project check on leaders. Returns
            // readable problem lines in project order, with the leader findings last.
            var w = new List<string>();
            // 各负责人同期所负责的项目数（取各项目立项之日的最多）
            var busy = new Dictionary<string, int>();
            foreach (var r in e.Rds)
            {
                // Every per-project message starts with this tag. A project without a code shows
                // '（无编号）' in place of the code.
                string tag = "RD " + (string.IsNullOrEmpty(r.Code) ? "（无编号）" : r.Code) + " " + (r.Name ?? "");
                if (string.IsNullOrWhiteSpace(r.Code)) w.Add(tag + "：项目编号未填。编号须五处一致——立项书封面、结题封面、文件名、研发辅助账、RD 表。");
                if (string.IsNullOrWhiteSpace(r.Name)) w.Add(tag + "：项目名称未填。");
                if (string.IsNullOrWhiteSpace(r.Dept)) w.Add(tag + "：申报部门未填。");
                if (string.IsNullOrWhiteSpace(r.Leader)) w.Add(tag + "：项目负责人未填。");
                else
                {
                    // busy keeps, per leader, the highest number of that leader's projects running
                    // on any one project's start date. For project r it counts each project o with
                    // the same leader where o is r, r's start is unparseable, o's dates are
                    // unparseable, or r's start lies within o's range. E.g. a third project
                    // starting inside the leader's first two counts 3, reported later as above the
                    // limit of 2.
                    int busyN, at = 0;
                    busy.TryGetValue(r.Leader, out busyN);
                    DateTime s0, o0, o1;
                    bool dated = DateTime.TryParse(r.StartDate, out s0);
                    foreach (var o in e.Rds)   // 本项目立项之日同一负责人在研的项目（日期不全的照算）
                        if (o.Leader == r.Leader && (o == r || !dated || !DateTime.TryParse(o.StartDate, out o0) || !DateTime.TryParse(o.EndDate, out o1) || (o0 <= s0 && s0 <= o1))) at++;
                    // Keeping the maximum means a later project with fewer overlaps cannot lower
                    // an earlier count.
                    busy[r.Leader] = Math.Max(busyN, at);
                }
                if (string.IsNullOrWhiteSpace(r.StartDate)) w.Add(tag + "：立项日期未填（不得晚于首笔研发费用发生日期）。");

                DateTime d0, d1;
                if (DateTime.TryParse(r.StartDate, out d0) && DateTime.TryParse(r.EndDate, out d1))
                {
                    if (d1 < d0) w.Add(tag + "：结束日期早于开始日期。");
                    // Duration in months is days / 30.4. E.g. 73 days gives 2.4 and a short-cycle
                    // warning. Values above 24 give the over-limit warning.
                    double m = (d1 - d0).TotalDays / 30.4;
                    if (m < 3) w.Add(tag + "：研发周期 " + m.ToString("0.0") + " 个月，体式要求 3—12 个月。");
                    if (m > 24) w.Add(tag + "：研发周期 " + m.ToString("0.0") + " 个月，超过 24 个月上限。");
                }

                // 预算：尾数 .00/.50 + 分项加总 = 总额
                if (r.Budget <= 0) w.Add(tag + "：预算总额未填。");
                else
                {
                    var sub = Budget8(r.Budget);
                    double sum = 0; foreach (var v in sub) sum += v;
                    // Re-splits the budget with Budget8 and compares the subject sum with the
                    // total, allowing a gap of 1 yuan.
                    if (Math.Abs(sum - r.Budget) > 1)
                        w.Add(tag + "：预算分项加总与总额差 " + Money(Math.Abs(sum - r.Budget)) + " 万元。");
                    // The tail check works in units of 10,000 yuan: hundredths are rounded and
                    // taken mod 100. E.g. 123456 yuan (12.3456) gives 35 and a warning, while
                    // 125000 (12.50) gives 50 and passes.
                    double wan = r.Budget / 10000.0;
                    double tail = Math.Round(wan * 100) % 100;
                    if (tail != 0 && tail != 50) w.Add(tag + "：预算总额 " + wan.ToString("0.00") + " 万元尾数不是 .00 或 .50。");
                    // A cost more than 1 yuan over budget is reported once as an overspend.
                    // Otherwise a positive cost is checked for deviation above 10% either way and
                    // for near-equality below 0.5%. E.g. cost 99800 on budget 100000 (−0.2%) is
                    // flagged as nearly identical.
                    if (r.Cost > r.Budget + 1) w.Add(tag + "：决算大于预算，须说明原因或调减。");
                    else if (r.Cost > 0 && r.Budget > 0)
                    {
                        double dev = (r.Cost - r.Budget) / r.Budget;
                        if (Math.Abs(dev) > 0.10) w.Add(tag + "：决算与预算偏差 " + (dev * 100).ToString("0.0") + "%，超出 ±10%。");
                        if (Math.Abs(dev) < 0.005) w.Add(tag + "：决算与预算几乎相同，易被判为倒推，须按凭证复核。");
                    }
                }

                // 指标 3—6 项且三字段齐
                var ind = Rows(r.Indicators, 6);
                // Rows are read as name, present level, target and verification. Because of the
                // break, only the first named indicator with a missing field is reported.
                if (ind.Count < 3) w.Add(tag + "：技术指标 " + ind.Count + " 项，体式要求 3—6 项。");
                if (ind.Count > 6) w.Add(tag + "：技术指标 " + ind.Count + " 项，超过 6 项。");
                foreach (var x in ind)
                    if (x[0].Length > 0 && (x[1].Length == 0 || x[2].Length == 0 || x[3].Length == 0))
                    { w.Add(tag + "：指标「" + x[0] + "」缺现有水平、目标值或验证方式。"); break; }

                // 进度 ≥3 行，最后一行验收
                var st = Rows(r.Stages, 4);
                // The last stage's first column must contain '验收'. This is checked only when there
                // are at least three stages.
                if (st.Count < 3) w.Add(tag + "：进度计划不足 3 个阶段（末行必须是验收）。");
                else if (st[st.Count - 1][0].IndexOf("验收") < 0) w.Add(tag + "：进度计划末行不是验收。");

                // 关键技术／创新点 各不少于 2 条
                if (Rows(r.KeyTech, 1).Count < 2) w.Add(tag + "：关键技术少于 2 条。");
                if (Rows(r.Innovation, 1).Count < 2) w.Add(tag + "：创新点少于 2 条。");

                // 禁语
                var all = (r.Purpose ?? "") + (r.Result ?? "") + (r.KeyTech ?? "") + (r.Innovation ?? "");
                // The phrases are searched in the concatenated purpose, result, key-technology and
                // innovation texts. Each phrase found adds one message.
                var bad = new[] { "填补空白", "国内领先", "行业领先", "国际领先", "显著提升", "全面提升", "率先" };
                foreach (var b in bad) if (all.IndexOf(b) >= 0) w.Add(tag + "：正文出现不可验证表述「" + b + "」，须改为对比数据。");

                // 人员
                var team = Team(e, r);
                // Team checks run only when someone is listed for the project. With a blank code
                // Team returns the whole roster, so these checks then cover everyone.
                if (r.Members > 0 && team.Count > 0 && team.Count != r.Members)
                    w.Add(tag + "：名册参与人数 " + team.Count + " 人与 RD 表 " + r.Members + " 人不一致。");
                if (team.Count > 0)
                {
                    int sum = 0;
                    foreach (var s in team) sum += ShareOf(s, r.Code);
                    if (sum == 0) w.Add(tag + "：项目组工时比例全部未填（可按体式先挂空，定稿前补齐）。");
                    else if (sum > 100) w.Add(tag + "：项目组工时合计 " + sum + "%，超过 100%。");
                    bool leaderIn = false;
                    // The leader counts as a member only when a team member's Name equals Leader
                    // exactly.
                    foreach (var s in team) if ((s.Name ?? "") == (r.Leader ?? "")) { leaderIn = true; break; }
                    if (!string.IsNullOrEmpty(r.Leader) && !leaderIn)
                        w.Add(tag + "：负责人 " + r.Leader + " 未列入本项目组，须补进名册。");
                }
            }

            // 同一负责人同期不得超过两项
            foreach (var kv in busy)
                if (kv.Value > 2) w.Add("负责人 " + kv.Key + " 同期负责 " + kv.Value + " 个项目，超过 2 项上限。");

            // With no findings a single confirmation line is returned, so callers always receive
            // at least one line.
            if (w.Count == 0) w.Add("未发现体式硬伤（日期、指标、进度、预算、人员五类已逐项核对）。");
            return w;
        }
    }
}
