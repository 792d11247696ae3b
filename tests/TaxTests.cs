/*
 * TaxTests build an enterprise with one finance year and tweak its 2025 TaxYear through a
 * callback. They check Tax.Calc's rate, relief, R&D addition, loss carry-forward and finance-year
 * fallback. SheetReadTests write a GB18030 CSV and a hand-built xlsx zip into the temp root and
 * check what SheetRead.Read and Match return.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using GqDesk;
using Xunit;

namespace GqDesk.Tests
{
    /// 汇算测算：税率与减免、加计、亏损弥补、取哪年财务数据。
    public class TaxTests
    {
        public TaxTests() { T.Init(); }

        // 收入 100 万、成本 60 万、管理费 10 万、研发人工 10 万：利润 30 万
        static FinYear Fin(int year) { return new FinYear { Year = year, MainRev = 100e4, Cost = 60e4, AdminExp = 10e4, RdPerson = 10e4 }; }

        /// <summary>
        /// set edits the TaxYear that Tax.Get returns for 2025, and Calc then runs on the same
        /// enterprise and year.
        /// </summary>
        static TaxResult Run(Action<TaxYear> set, Action<FinYear> fin = null)
        {
            var e = Enterprise.New("admin");
            var f = Fin(2025); if (fin != null) fin(f); e.Fin.Add(f);
            set(Tax.Get(e, 2025));                 // 新建年度默认按高企
            return Tax.Calc(e, 2025);
        }

        static bool Has(TaxResult r, string title) { return r.Risks.Exists(x => x.Title == title); }

        [Fact]
        public void ReliefIsHighTechOrSmallProfitNeverBoth()
        {
            // Profit is 100e4 − 60e4 − 10e4 − 10e4 = 30e4, and the addition equals the 10e4 R&D
            // labour. Tax is 20e4 × 25% = 5e4, less 2e4 relief, giving 3e4, an effective 15%.
            var r = Run(y => { });
            Assert.Equal(10e4, r.RdAdd, 2);
            Assert.Equal(20e4, r.Taxable, 2);      // 30 万 − 加计 10 万
            Assert.Equal(0.15, r.Rate, 6);
            Assert.Equal("25%", r.Rows.Single(x => x[0] == "24")[2]);   // 第 25 行按 25% 算应纳，15% 体现在第 26 行减免
            Assert.Equal(2e4, r.Relief, 2);        // 减 10 个百分点
            Assert.Equal(3e4, r.TaxPayable, 2);
            Assert.False(Has(r, "高企与小微只能择优"));

            // Small-profit case: 20e4 × 25% = 5e4, relief 4e4, payable 1e4.
            r = Run(y => { y.HighTech = false; y.SmallBiz = true; });
            Assert.Equal(0.25, r.Rate, 6);
            Assert.Equal(4e4, r.Relief, 2);        // 实际税负 5%
            Assert.Equal(1e4, r.TaxPayable, 2);
            Assert.StartsWith("小型微利", r.ReliefKind);

            // Revenue of 400e4 gives taxable income of 320e4, over the 300e4 limit. So there is no
            // relief and 320e4 × 25% = 80e4 is payable.
            r = Run(y => { y.HighTech = false; y.SmallBiz = true; }, f => f.MainRev += 300e4);   // 所得 320 万，超 300 万
            Assert.Equal(0, r.Relief, 2);
            Assert.Equal(80e4, r.TaxPayable, 2);

            r = Run(y => y.SmallBiz = true);       // 两项都开：按高企算，提示小微更省
            Assert.Equal(2e4, r.Relief, 2);
            Assert.Equal(3e4, r.TaxPayable, 2);
            Assert.True(Has(r, "高企与小微只能择优"));
            // With income over the small-profit limit, the choose-one hint is not raised.
            Assert.False(Has(Run(y => y.SmallBiz = true, f => f.MainRev += 300e4), "高企与小微只能择优"));
        }

        [Fact]
        public void RdAddIsZeroOnNegativeListAnd120PercentForChips()
        {
            // On the negative list there is no addition, so the full 30e4 is taxable. For chips
            // the addition is 120% of 10e4 = 12e4, leaving 18e4 taxable.
            var r = Run(y => y.NegativeList = true);
            Assert.Equal(0, r.RdAdd, 2);
            Assert.Equal(30e4, r.Taxable, 2);
            Assert.True(Has(r, "属加计扣除负面清单行业"));
            r = Run(y => y.Chip = true);
            Assert.Equal(12e4, r.RdAdd, 2);
            Assert.Equal(18e4, r.Taxable, 2);
            Assert.False(Has(r, "属加计扣除负面清单行业"));
        }

        [Fact]
        public void LossPastCarryPeriodIsDroppedOthersFillTaxedIncome()
        {
            // 一般企业 5 年：2019 年满 6 年作废，2020 年还剩 5 万全补
            var r = Run(y => { y.HighTech = false; y.Losses.Add(new LossRow(2019, 5e4)); y.Losses.Add(new LossRow(2020, 8e4) { Used = 3e4 }); });
            Assert.Equal(5e4, r.LossUsed, 2);
            Assert.Equal(15e4, r.Taxable, 2);
            Assert.Contains(r.Risks, x => x.Title == "亏损已过结转期" && x.Detail.StartsWith("2019"));

            // 高企 10 年：2014 年超期；按年度先后补，2016 年补满所得 20 万，2020 年轮不到
            r = Run(y => { y.Losses.Add(new LossRow(2020, 10e4)); y.Losses.Add(new LossRow(2016, 50e4)); y.Losses.Add(new LossRow(2014, 5e4)); });
            Assert.Equal(20e4, r.LossUsed, 2);
            Assert.Equal(0, r.Taxable, 2);
            Assert.Equal(0, r.TaxPayable, 2);
            Assert.Contains(r.Risks, x => x.Title == "亏损已过结转期" && x.Detail.StartsWith("2014"));
            Assert.Equal(new[] { "2014:0.00", "2016:" + Tax.M(20e4), "2020:" + Tax.M(0) }, r.LossRows.Select(x => x[0] + ":" + x[3]));
        }

        [Fact]
        public void FinanceFallsBackToLatestYearWithDetailOrStops()
        {
            var e = Enterprise.New("admin");
            var r = Tax.Calc(e, 2025);
            // With no finance years Calc stops: Ok is false, there is one risk and no form rows.
            Assert.False(r.Ok);
            Assert.Equal("没有财务数据", Assert.Single(r.Risks).Title);
            Assert.Empty(r.Rows);

            e.Fin.Add(new FinYear { Year = 2023, MainRev = 50e4, Cost = 10e4 });
            e.Fin.Add(Fin(2024));
            // The 2025 entry has revenue only, so Calc falls back to 2024, whose full detail gives
            // taxable income of 20e4.
            e.Fin.Add(new FinYear { Year = 2025, MainRev = 900e4 });   // 只有收入，没明细
            r = Tax.Calc(e, 2025);
            Assert.Equal(2024, r.FinYearUsed);
            Assert.Equal(20e4, r.Taxable, 2);
            Assert.True(Has(r, "用的是 2024 年财务数据"));

            e.Fin.RemoveRange(0, 2);                                   // 无可回退：利润按收入 5% 估
            r = Tax.Calc(e, 2025);
            Assert.Equal(2025, r.FinYearUsed);
            // Only 2025 is left, so profit is estimated as 900e4 × 5% = 45e4.
            Assert.Equal(45e4, r.ProfitTotal, 2);
            Assert.True(Has(r, "财务明细未录入"));
        }
    }

    /// 申报表 csv 读入与科目匹配。
    public class SheetReadTests
    {
        public SheetReadTests() { T.Init(); }

        [Fact]
        public void Gb18030CsvWithTabLineMatchesFields()
        {
            Directory.CreateDirectory(T.Root);
            string p = Path.Combine(T.Root, "利润表.csv");
            // Covers a quoted thousands separator, a tab-separated line, a parenthesised negative
            // and a blank line.
            File.WriteAllBytes(p, Encoding.GetEncoding("GB18030").GetBytes(
                "项目,本期金额\r\n一、营业收入,\"1,500,000.00\"\r\n减：营业成本\t(1,234)\r\n\r\n其他业务收入,2000\r\n利润总额,300\r\n"));
            var rows = SheetRead.Read(p);
            Assert.Equal(5, rows.Count);                                        // 空行跳过
            Assert.Equal(new[] { "一、营业收入", "1,500,000.00" }, rows[1]);    // 非 UTF-8 按 GB18030 解；引号里的逗号不拆
            Assert.Equal(new[] { "减：营业成本", "(1,234)" }, rows[2]);         // 有制表符按制表符拆
            // The header row yields no hit, '(1,234)' becomes −1234, and the profit total is
            // matched as a Check value.
            Assert.Equal(new[] { "MainRev:1500000", "Cost:-1234", "OtherRev:2000", "Check:300" },
                SheetRead.Match(rows).Select(h => h.Field + ":" + h.Value));
        }

        [Fact]
        public void XlsxEmptyStyledCellKeepsTheNextCell()
        {
            Directory.CreateDirectory(T.Root);
            string p = Path.Combine(T.Root, "利润表.xlsx");
            if (File.Exists(p)) File.Delete(p);
            using (var z = ZipFile.Open(p, ZipArchiveMode.Create))
            {
                // Writes a minimal xlsx with only the shared-strings part and one sheet. A1 is a
                // styled self-closing cell, B1 points at shared string 0, and C1 is a plain
                // number.
                Action<string, string> put = (n, x) => { using (var w = new StreamWriter(z.CreateEntry(n).Open())) w.Write(x); };
                put("xl/sharedStrings.xml", "<sst><si><t>营业收入</t></si></sst>");
                put("xl/worksheets/sheet1.xml", "<worksheet><sheetData><row r=\"1\"><c r=\"A1\" s=\"1\"/><c r=\"B1\" t=\"s\"><v>0</v></c><c r=\"C1\"><v>1500000</v></c></row></sheetData></worksheet>");
            }
            Assert.Equal(new[] { "", "营业收入", "1500000" }, SheetRead.Read(p)[0]);   // Excel 把空的带格式单元格写成 <c .../>
        }
    }
}
