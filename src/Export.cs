/*
 * Builds two export files for one enterprise from the result of Calc.Check: an HTML check report
 * and a CSV data sheet. Both public methods follow the same path. Each runs the check, makes sure
 * Store's directories exist, builds the whole text in a StringBuilder, and writes it under
 * Store.OutDir with a name made from the cleaned enterprise name and the current minute. Each then
 * logs the export for the current user and returns the full path. H escapes HTML cell text, Csv
 * quotes CSV fields, and F formats every money figure with two decimals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GqDesk
{
    // 出稿：报告存为 HTML（浏览器打开可打印/另存 PDF）、核对表存为 CSV（WPS/Excel 可开）。
    public static class Export
    {
        /// <summary>
        /// Escapes text placed between HTML tags. The ampersand is replaced first; otherwise the
        /// ampersands introduced by &amp;lt; and &amp;gt; would be escaped a second time. Null and
        /// empty both yield "".
        /// </summary>
        private static string H(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        public static string ReportHtml(Enterprise e)
        {
            // The check runs before anything is written, so every section below reads one
            // consistent result object.
            var r = Calc.Check(e);
            Store.EnsureDirs();
            // The timestamp only goes down to the minute. Two exports for the same name within one
            // minute therefore hit the same path, and WriteAllText replaces the earlier file.
            string file = Path.Combine(Store.OutDir, "体检报告_" + Safe(e.Name) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".html");
            var b = new StringBuilder();
            b.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'>");
            b.AppendLine("<title>高新技术企业认定 · 条件体检报告</title>");
            b.AppendLine("<style>");
            b.AppendLine("body{font-family:'Microsoft YaHei',SimSun;font-size:11pt;color:#1B2733;margin:28px 34px;}");
            b.AppendLine("h1{font-size:18pt;text-align:center;margin:6px 0 2px;font-family:'Microsoft YaHei';}");
            b.AppendLine(".sub{text-align:center;color:#5C6B7A;font-size:9.5pt;margin-bottom:18px;}");
            b.AppendLine("h2{font-size:12.5pt;border-left:4px solid #1E6FD9;padding-left:8px;margin:20px 0 8px;}");
            b.AppendLine("table{border-collapse:collapse;width:100%;margin:6px 0 10px;}");
            b.AppendLine("th,td{border:1px solid #C9D6E2;padding:5px 7px;font-size:9.5pt;vertical-align:top;}");
            b.AppendLine("th{background:#EDF3FA;font-weight:600;}");
            b.AppendLine(".ok{color:#1B7A4B;font-weight:600;}.no{color:#B3261E;font-weight:600;}");
            b.AppendLine(".k{width:26%;background:#F7FAFC;color:#46586B;}");
            b.AppendLine(".note{color:#6B7B8A;font-size:9pt;}");
            b.AppendLine("@media print{body{margin:12mm 14mm;}}");
            b.AppendLine("</style></head><body>");
            b.AppendLine("<h1>高新技术企业认定 · 条件体检报告</h1>");
            b.AppendLine("<div class='sub'>" + H(e.Name) + "　｜　生成时间 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "　｜　高企工作台</div>");

            b.AppendLine("<h2>一、企业与申报基本信息</h2><table>");
            Row(b, "企业名称", e.Name);
            Row(b, "统一社会信用代码", e.Credit);
            Row(b, "成立日期", e.RegDate);
            Row(b, "注册地址", e.Addr);
            Row(b, "所属技术领域", Fields.FullPath(e));
            Row(b, "领域编号", Fields.Code(e));
            Row(b, "职工总数／科技人员", e.StaffTotal + " 人／" + e.StaffTech + " 人");
            Row(b, "负责人", e.Owner);
            Row(b, "申报年度", e.Year.ToString());
            b.AppendLine("</table>");

            b.AppendLine("<h2>二、八项认定条件逐条结论</h2><table>");
            b.AppendLine("<tr><th style='width:8%'>序号</th><th style='width:18%'>核查指标</th><th>现行门槛</th><th>企业实际</th><th style='width:11%'>结论</th><th>说明</th></tr>");
            // Gates are written in the order Calc returns them. The verdict cell's class ("ok" or
            // "no") picks the green or red style defined above.
            foreach (var g in r.Gates)
            {
                b.AppendLine("<tr><td>" + g.No + "</td><td>" + H(g.Name) + "</td><td>" + H(g.Need) + "</td><td>" + H(g.Actual)
                    + "</td><td class='" + (g.Ok ? "ok" : "no") + "'>" + (g.Ok ? "达标" : "不达标") + "</td><td class='note'>" + H(g.Note) + "</td></tr>");
            }
            b.AppendLine("</table>");

            b.AppendLine("<h2>三、创新能力评价（满分 100，门槛 71 分）</h2><table>");
            b.AppendLine("<tr><th style='width:33%'>评分项</th><th style='width:12%'>满分</th><th style='width:12%'>自评</th><th>说明</th></tr>");
            ScoreRow(b, "知识产权", 30, r.IpScore, r.IpLabel);
            ScoreRow(b, "科技成果转化能力", 30, r.TransScore, r.TransLabel);
            ScoreRow(b, "研究开发组织管理水平", 20, r.OrgScore, "四项自评合计");
            ScoreRow(b, "企业成长性", 20, r.GrowthScore, r.GrowthLabel);
            // The colour follows Calc.ScoreLine, while the gap text subtracts from 71. For
            // example, a total of 65.5 prints a gap of 5.5 points.
            b.AppendLine("<tr><td><b>合计</b></td><td>100</td><td><b>" + r.Total.ToString("0.0") + "</b></td><td class='" + (r.Total >= Calc.ScoreLine ? "ok" : "no") + "'>" + (r.Total >= Calc.ScoreLine ? "达标" : "距 71 分差 " + (71 - r.Total).ToString("0.0") + " 分") + "</td></tr></table>");

            b.AppendLine("<h2>四、差距与待补清单</h2><table>");
            b.AppendLine("<tr><th style='width:22%'>不达标项</th><th>门槛</th><th>企业实际</th><th>补正动作</th></tr>");
            // When nothing failed, a single placeholder row keeps the table from rendering empty.
            // Failed gates without a note get a generic action text instead.
            if (r.Fails.Count == 0) b.AppendLine("<tr><td>—</td><td>八条门槛均达标</td><td>—</td><td>可进入出稿与组卷阶段</td></tr>");
            foreach (var g in r.Fails)
                b.AppendLine("<tr><td>" + H(g.Name) + "</td><td>" + H(g.Need) + "</td><td>" + H(g.Actual) + "</td><td>" + H(string.IsNullOrEmpty(g.Note) ? "按门槛补足" : g.Note) + "</td></tr>");
            b.AppendLine("</table>");

            b.AppendLine("<h2>五、数据核对</h2><table><tr><th style='width:10%'>级别</th><th>核对结论</th></tr>");
            foreach (var rr in r.Audit)
            {
                // Audit strings are split by position. The character at index 1 is the level and
                // the text from index 4 onward is the body. A string of length 3 or 4 gets a level
                // but keeps its whole text as body. A string of 2 characters or fewer gets an
                // empty level and the "note" style.
                string lv = rr.Length > 2 ? rr.Substring(1, 1) : "";
                string body = rr.Length > 4 ? rr.Substring(4) : rr;
                string cls = lv == "红" ? "no" : (lv == "绿" ? "ok" : "note");
                b.AppendLine("<tr><td class='" + cls + "'>" + H(lv) + "</td><td>" + H(body) + "</td></tr>");
            }
            b.AppendLine("</table>");

            // MatReady fills both counts through out parameters. The report only prints them and
            // does not judge them.
            int got, need; Calc.MatReady(e, out got, out need);
            b.AppendLine("<h2>六、材料齐套情况</h2>");
            b.AppendLine("<p>已收 " + got + " 项／应备 " + need + " 项。逐项清单见企业工作台「材料清单」页，缺失项在出稿前补不齐，组卷会被退回。</p>");
            b.AppendLine("<h2>七、口径说明</h2><ol class='note'>");
            b.AppendLine("<li>研发费用占比＝近三个会计年度（不含申报年）研发费用总额／同期销售收入总额；销售收入＝主营业务收入＋其他业务收入。</li>");
            b.AppendLine("<li>分档门槛：最近一年销售收入 ≤5000 万按 5%、5000 万—2 亿按 4%、2 亿以上按 3%。</li>");
            b.AppendLine("<li>委托外部研究开发费用按实际发生额 80% 计入；其他费用一般不超过研发总费用 20%。</li>");
            b.AppendLine("<li>境内研发费用占全部研发费用不低于 60%。</li>");
            b.AppendLine("<li>科技人员占职工总数不低于 10%，科技人员须累计实际工作 183 天以上，按全年月平均数计算。</li>");
            b.AppendLine("<li>创新能力 70 分以上（不含 70），本报告按 71 分控制线判定。</li>");
            b.AppendLine("<li>知识产权中技术先进性、核心支持作用两项属专家评分项，本报告按中性 6 分/项预留，实际以专家打分为准；获得方式按自主研发 6 分计。</li>");
            b.AppendLine("</ol></body></html>");
            // The UTF-8 encoding is created with a byte-order mark, so browsers and spreadsheet
            // programs detect the encoding without a charset guess.
            File.WriteAllText(file, b.ToString(), new UTF8Encoding(true));
            // Logging happens only after the write succeeds. If the write throws, no log entry is
            // made.
            Store.Log(Store.CurrentUser, "导出体检报告", Path.GetFileName(file));
            return file;
        }

        /// <summary>
        /// Label/value row for the basic-information table. The value spans three columns so the
        /// two-column rows line up with the wider tables' width.
        /// </summary>
        private static void Row(StringBuilder sb, string k, string v)
        { sb.AppendLine("<tr><td class='k'>" + H(k) + "</td><td colspan='3'>" + H(v) + "</td></tr>"); }
        /// <summary>
        /// The score is always shown with one decimal, for example 24 becomes "24.0".
        /// </summary>
        private static void ScoreRow(StringBuilder sb, string name, int full, double score, string label)
        { sb.AppendLine("<tr><td>" + H(name) + "</td><td>" + full + "</td><td>" + score.ToString("0.0") + "</td><td class='note'>" + H(label) + "</td></tr>"); }
        /// <summary>
        /// Turns an enterprise name into a file-name fragment. Every character the platform forbids
        /// in file names becomes '_' (for example "A/B" becomes "A_B"). The result is cut to 30
        /// characters, and a missing name gets a placeholder.
        /// </summary>
        private static string Safe(string s)
        {
            if (string.IsNullOrEmpty(s)) return "未命名";
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Length > 30 ? s.Substring(0, 30) : s;
        }

        // 核对表 CSV（Excel/WPS 打开即表格）
        public static string CheckCsv(Enterprise e)
        {
            var r = Calc.Check(e);
            Store.EnsureDirs();
            string file = Path.Combine(Store.OutDir, "核对表_" + Safe(e.Name) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv");
            var b = new StringBuilder();
            b.AppendLine("高新技术企业认定·数据核对表," + Csv(e.Name) + ",生成时间," + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            b.AppendLine();
            b.AppendLine("一、财务与研发费（元）");
            b.AppendLine("年度,主营业务收入,其他业务收入,销售收入,总收入,净资产,研发费实际,研发费计入(委托外部×80%),境内研发费,研发费占比%");
            // Sorts a copy, so the enterprise's own Fin list keeps its order. Both year-by-year
            // sections use this ascending order.
            var fy = new List<FinYear>(e.Fin);
            fy.Sort((a, bb) => a.Year.CompareTo(bb.Year));
            foreach (var f in fy)
            {
                // The per-year ratio uses the counted R&D amount (outsourced work at 80%) over
                // sales revenue. Zero or negative revenue prints 0.00 instead of dividing.
                b.AppendLine(f.Year + "," + F(f.MainRev) + "," + F(f.OtherRev) + "," + F(f.Revenue)
                    + "," + F(f.TotalIncome) + "," + F(f.NetAssets) + "," + F(f.RdActual) + "," + F(f.RdCounted) + "," + F(f.RdDomestic)
                    + "," + (f.Revenue > 0 ? (f.RdCounted / f.Revenue * 100).ToString("0.00") : "0.00"));
            }
            // The totals row covers only the years Calc.Last3 selects, not every listed year. The
            // empty cells keep each total under its matching header column. For example, rd3 =
            // 400000 and rev3 = 10000000 give 4.00.
            var last3 = Calc.Last3(e);
            double rd3 = 0, rev3 = 0, dom3 = 0;
            foreach (var f in last3) { rd3 += f.RdCounted; rev3 += f.Revenue; dom3 += f.RdDomestic; }
            b.AppendLine("三年合计,,," + F(rev3) + ",,,," + F(rd3) + "," + F(dom3) + "," + (rev3 > 0 ? (rd3 / rev3 * 100).ToString("0.00") : "0.00"));
            b.AppendLine();
            b.AppendLine("二、研发费科目明细（元）");
            b.AppendLine("年度,人员人工,直接投入,折旧与长期待摊,无形资产摊销,设计费用,装备调试与试验,委托外部,其他费用");
            foreach (var f in fy) b.AppendLine(f.Year + "," + F(f.RdPerson) + "," + F(f.RdDirect) + "," + F(f.RdDepr) + "," + F(f.RdIntang) + "," + F(f.RdDesign) + "," + F(f.RdDebug) + "," + F(f.RdOutsource) + "," + F(f.RdOther));
            b.AppendLine();
            b.AppendLine("三、知识产权");
            b.AppendLine("类别,名称,专利号/登记号,授权日,权属人,已在他处使用,参与标准,备注");
            // Any Kind other than "I" is written as class II.
            foreach (var i in e.Ips)
                b.AppendLine((i.Kind == "I" ? "Ⅰ类" : "Ⅱ类") + "," + Csv(i.Name) + "," + Csv(i.Number) + "," + Csv(i.GrantDate) + "," + Csv(i.OwnerName) + "," + (i.UsedBefore ? "是" : "否") + "," + (i.IsStd ? "是" : "否") + "," + Csv(i.Note));
            b.AppendLine();
            b.AppendLine("四、材料清单（河北省 16 项）");
            b.AppendLine("类别,材料名称,状态,文件,备注");
            foreach (var m in e.Mats)
                b.AppendLine(Csv(m.Cat) + "," + Csv(m.Name) + "," + Csv(m.Status) + "," + Csv(m.Path) + "," + Csv(m.Note));
            b.AppendLine();
            b.AppendLine("五、数据核对");
            b.AppendLine("级别,核对结论");
            foreach (var rr in r.Audit)
            {
                // Uses the same positional split of audit strings as the HTML report, without the
                // colour class.
                string lv = rr.Length > 2 ? rr.Substring(1, 1) : "";
                string body = rr.Length > 4 ? rr.Substring(4) : rr;
                b.AppendLine(Csv(lv) + "," + Csv(body));
            }
            // The byte-order mark lets Excel and WPS open the UTF-8 CSV without garbled Chinese.
            File.WriteAllText(file, b.ToString(), new UTF8Encoding(true));
            Store.Log(Store.CurrentUser, "导出核对表", Path.GetFileName(file));
            return file;
        }
        /// <summary>
        /// Uses the current culture's number format with exactly two decimals.
        /// </summary>
        private static string F(double v) { return v.ToString("0.00"); }
        private static string Csv(string s)
        {
            if (s == null) return "";
            // A field is quoted only if it contains a comma, a quote or a line break. Inner quotes
            // are doubled, so He said "hi" becomes "He said ""hi""".
            if (s.IndexOfAny(new char[] { ',', '"', '\n', '\r' }) >= 0)
                return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }
    }
}
