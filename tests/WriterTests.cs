/*
 * Tests the Word and Excel writers, the row splitter and the form validator. One HTML page is
 * saved as a .docx, and the test reads the zipped XML back. The same page is also turned into
 * sheet models. An .xlsx is written and then reopened through SheetRead. Docs.Validate is run on
 * one enterprise that is edited step by step, so each edit brings in or clears particular
 * findings.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using GqDesk;
using Xunit;

namespace GqDesk.Tests
{
    /// 出卷用的 Word／Excel 写手与“一行一项”字段的拆分。
    public class WriterTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so T.Init runs before each one.
        /// </summary>
        public WriterTests() { T.Init(); }

        /// <summary>
        /// One page covers a style block, escaped entities, a br, a th header row, a colspan cell
        /// and a foot div, so escaping, line breaks, merges and style stripping are all tested
        /// together.
        /// </summary>
        const string Page = "<html><head><style>h1{}</style></head><body><h1>立项书</h1><div class='sub'>甲公司</div>"
            + "<h2>一、基本信息</h2><p>研发 &amp; 创新<br><b>重点</b></p>"
            + "<table><tr><th style='width:30%'>项目</th><th>金额</th></tr><tr><td class='k'>合计</td><td class='r'>1.00</td></tr>"
            + "<tr><td colspan='2'>说明 &lt;无&gt;</td></tr></table><div class='foot'>页脚</div></body></html>";

        [Fact]
        public void DocxCarriesHeadingsTablesAndMerges()
        {
            string path = Path.Combine(T.Root, "页.docx");
            Assert.Equal(path, Docx.Save(Page, path));
            string doc;
            using (var z = ZipFile.OpenRead(path))
            {
                Assert.NotNull(z.GetEntry("[Content_Types].xml")); Assert.NotNull(z.GetEntry("word/styles.xml"));
                doc = new StreamReader(z.GetEntry("word/document.xml").Open()).ReadToEnd();
            }
            Assert.Contains("一、基本信息", doc); Assert.Contains("研发 &amp; 创新", doc); Assert.Contains("说明 &lt;无&gt;", doc);
            Assert.Contains("<w:br/>", doc); Assert.Contains("<w:gridSpan w:val=\"2\"/>", doc); Assert.Contains("w:w=\"11906\"", doc);
            // The CSS inside the style element must not leak into the document text.
            Assert.DoesNotContain("h1{}", doc);

            var sheets = Docx.Sheets(Page);
            Assert.Equal("一、基本信息", sheets.Single().Name);
            // The th row has style 1, and both td rows, including the colspan row, have style 2.
            Assert.Equal(new[] { 1, 2, 2 }, sheets[0].Rows.Select(r => r.Style));
            // The colspan='2' cell sits in the third row, so it becomes the merge A3:B3.
            Assert.Equal("A3:B3", sheets[0].Merges.Single());
            // A page with a heading but no table gives no sheets.
            Assert.Empty(Docx.Sheets("<body><h2>无表</h2><p>正文</p></body>"));
        }

        [Fact]
        public void XlsxReadsBackThroughSheetReadAndMerges()
        {
            string path = Path.Combine(T.Root, "表.xlsx");
            var rows = new List<Xlsx.Row> { new Xlsx.Row(1, "项目", "金额"), new Xlsx.Row(2, "营业收入", "1,000.00"), new Xlsx.Row(2, "管理费用", "a<b&c\n第二行") };
            // The sheet name has a colon, a slash and brackets and is longer than 31 characters,
            // so the saved name must come out shortened and without those characters.
            Xlsx.Save(path, "利润表:2025/[草稿]很长很长很长很长很长很长很长很长很长的名字", new[] { 20, 12 }, rows, "B2:B3");
            var back = SheetRead.Read(path);
            // Index 1 is the first body row because index 0 is the header, and the comma-formatted
            // amount comes back unchanged as text.
            Assert.Equal(new[] { "营业收入", "1,000.00" }, back[1]);
            // XML-special characters and the embedded newline must survive the round trip.
            Assert.Equal("a<b&c\n第二行", back[2][1]);
            using (var z = ZipFile.OpenRead(path))
            {
                string wb = new StreamReader(z.GetEntry("xl/workbook.xml").Open()).ReadToEnd();
                string ws = new StreamReader(z.GetEntry("xl/worksheets/sheet1.xml").Open()).ReadToEnd();
                var name = System.Text.RegularExpressions.Regex.Match(wb, "name=\"([^\"]*)\"").Groups[1].Value;
                Assert.True(name.Length <= 31); Assert.DoesNotContain(":", name); Assert.DoesNotContain("[", name);
                Assert.Contains("<mergeCell ref=\"B2:B3\"/>", ws);
            }
        }

        [Fact]
        public void RowsSplitLinesAndPadColumns()
        {
            // The blank line between the rows is dropped, each cell is trimmed, and every row is
            // padded with empty strings to width 4.
            var r = (List<string[]>)T.Call(typeof(Docs), "Rows", " 吞吐 | 1万 |5万\r\n\r\n 时延|20ms \n", 4);
            Assert.Equal(2, r.Count);
            Assert.Equal(new[] { "吞吐", "1万", "5万", "" }, r[0]);
            Assert.Equal(new[] { "时延", "20ms", "", "" }, r[1]);
            // A null input gives an empty list.
            Assert.Empty((List<string[]>)T.Call(typeof(Docs), "Rows", null, 1));
        }

        [Fact]
        public void ValidateFlagsEachFormFault()
        {
            var e = Enterprise.New("admin"); e.Name = "体式";
            var r = new RdItem { Year = 2025, Code = "RD01", Name = "数据平台研发", Dept = "研发部", Leader = "张三", Members = 2,
                StartDate = "2025-01-01", EndDate = "2025-10-31", Budget = 100e4, Cost = 95e4, KeyTech = "甲\n乙", Innovation = "丙\n丁",
                Indicators = "吞吐|1万|5万|压测\n时延|50ms|20ms|压测\n可用|99%|99.9%|监控", Stages = "设计|1月|方案\n开发|6月|样机\n验收|10月|报告" };
            e.Rds.Add(r);
            e.Staff.Add(new StaffItem { Name = "张三", Projects = "RD01", ShareMap = "RD01:50" });
            e.Staff.Add(new StaffItem { Name = "李四", Projects = "RD01", ShareMap = "RD01:40" });
            // Shares are 50+40=90%, and the project group has 2 members, which matches Members =
            // 2.
            e.Staff.Add(new StaffItem { Name = "赵六", Projects = "RD010" });   // 编号以 RD01 开头的别的项目，不算本项目组
            Assert.StartsWith("未发现体式硬伤", Docs.Validate(e).Single());

            // Each edit breaks one rule: the end date falls before the start, the budget is
            // 100.3e4, an indicator is missing its target, the last stage is 试运行, there are 3
            // members against a roster of 2, shares total 50+60=110%, and the leader 王五 is not in
            // the roster.
            r.EndDate = "2024-12-01"; r.Budget = 100.3e4; r.Indicators = "吞吐|1万||压测"; r.Stages = "设计\n开发\n试运行";
            r.KeyTech = "甲"; r.Purpose = "达到国内领先"; r.Members = 3; r.Leader = "王五"; e.Staff[1].ShareMap = "RD01:60";
            var w = string.Join("\n", Docs.Validate(e));
            foreach (var x in new[] { "结束日期早于开始日期", "尾数不是 .00 或 .50", "技术指标 1 项", "缺现有水平、目标值或验证方式", "进度计划末行不是验收",
                "关键技术少于 2 条", "不可验证表述「国内领先」", "名册参与人数 2 人与 RD 表 3 人不一致", "工时合计 110%", "负责人 王五 未列入本项目组" })
                Assert.Contains(x, w);
            // Innovation still has two lines, so it is not flagged.
            Assert.DoesNotContain("创新点少于", w);

            // RD02 and RD03 have no dates, yet together with RD01 they still count as three
            // concurrent projects for 王五.
            for (int i = 2; i <= 3; i++) e.Rds.Add(new RdItem { Code = "RD0" + i, Name = "项目" + i, Leader = "王五" });
            r.Cost = r.Budget;
            w = string.Join("\n", Docs.Validate(e));
            Assert.Contains("负责人 王五 同期负责 3 个项目", w); Assert.Contains("决算与预算几乎相同", w);

            // With RD01 in 2025, RD02 in 2024 and RD03 in 2023, the periods no longer overlap and
            // the warning goes away.
            r.EndDate = "2025-10-31";                              // 三项分在三年，前后不重叠
            for (int i = 1; i <= 2; i++) { e.Rds[i].StartDate = (2025 - i) + "-01-01"; e.Rds[i].EndDate = (2025 - i) + "-12-31"; }
            Assert.DoesNotContain("同期负责", string.Join("\n", Docs.Validate(e)));
        }
    }
}
