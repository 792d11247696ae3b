/*
 * Checks Calc's gates, scores and audit lines by changing one input at a time and re-running
 * Calc.Check, so each assertion isolates one rule. Gates are addressed by their 1-based number,
 * which depends on the order in which Check adds them.
 */
using System.Linq;
using GqDesk;
using Xunit;

namespace GqDesk.Tests
{
    /// 认定规则：门槛、得分、核对。
    public class CalcTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every test.
        /// </summary>
        public CalcTests() { T.Init(); }

        /// <summary>
        /// Runs the full check again on every call, so each assertion sees the current state of e.
        /// </summary>
        static Gate Gate(Enterprise e, int no) { return Calc.Check(e).Gates[no - 1]; }

        [Fact]
        public void EachGateFailsOnItsOwnRuleWithANote()
        {
            // An empty date fails to parse, so gate 1 fails with a note pointing to the
            // registration date.
            var e = T.Sample("门槛"); e.RegDate = ""; Assert.False(Gate(e, 1).Ok); Assert.Contains("成立日期", Gate(e, 1).Note);
            e = T.Sample("门槛"); e.RegDate = System.DateTime.Today.AddDays(-364).ToString("yyyy-MM-dd"); Assert.False(Gate(e, 1).Ok);   // 差一天满一年
            e.RegDate = System.DateTime.Today.AddDays(-365).ToString("yyyy-MM-dd"); Assert.True(Gate(e, 1).Ok);
            // A class II item already used elsewhere leaves zero usable items; adding one unused
            // item makes the gate pass.
            e = T.Sample("门槛"); e.Ips.Clear(); e.Ips.Add(new IpItem { Kind = "II", Name = "软著", UsedBefore = true }); Assert.False(Gate(e, 2).Ok);
            e.Ips.Add(new IpItem { Kind = "II", Name = "实用新型" }); Assert.True(Gate(e, 2).Ok);
            e = T.Sample("门槛"); e.Field2 = ""; Assert.False(Gate(e, 3).Ok);
            // 99 of 1000 is just under the line, and 100 reaches it.
            e = T.Sample("门槛"); e.StaffTotal = 1000; e.StaffTech = 99; Assert.False(Gate(e, 4).Ok); Assert.Equal("9.90%（99/1000）", Gate(e, 4).Actual);
            e.StaffTech = 100; Assert.True(Gate(e, 4).Ok);
            // Domestic R&D at 59% of actual fails the domestic share even where the overall share
            // would pass.
            e = T.Sample("门槛"); foreach (var f in e.Fin) f.RdDomestic = f.RdActual * 0.59; Assert.False(Gate(e, 5).Ok);
            Assert.Contains("境内研发费不足", Gate(e, 5).Note);
            e = T.Sample("门槛"); e.Pss[0].Income = 800e4; Assert.False(Gate(e, 6).Ok);
            e.Fin[2].TotalIncome = 0; e.Fin[2].MainRev = 1300e4; Assert.True(Gate(e, 6).Ok);   // 收入总额为 0 时按销售收入
            e = T.Sample("门槛"); e.Pss[0].Income = 1000e4; Assert.False(Gate(e, 6).Ok);
            e.Fin[2].Taxfree = 50e4; Assert.True(Gate(e, 6).Ok);   // 总收入＝收入总额－不征税收入
            // Zeroing every organisation score lowers the total below the score line, so gate 7
            // fails.
            e = T.Sample("门槛"); e.Org.Keys.ToList().ForEach(k => e.Org[k] = 0); Assert.False(Gate(e, 7).Ok);
            e = T.Sample("门槛"); e.ComplianceOk = false; Assert.False(Gate(e, 8).Ok);
        }

        [Fact]
        public void RdShareLineFollowsLatestRevenueBand()
        {
            // 最近一年销售收入 ≤5000万 5%，5000万—2亿 4%，>2亿 3%；分界值归低档（门槛高的一档）
            var e = T.Sample("档位");
            System.Func<double, double, bool> ok = (rev, share) =>
            {
                // Every year gets the same revenue and a single R&D item equal to revenue × share,
                // with domestic equal to it, so only the overall share decides the gate.
                foreach (var f in e.Fin) { f.MainRev = f.TotalIncome = rev; f.RdPerson = f.RdDomestic = rev * share; f.RdDirect = 0; }
                return Gate(e, 5).Ok;
            };
            // At exactly 50,000,000 the 5% line applies, so 4.5% fails. At 50,010,000 the 4% line
            // lets 4.5% pass but not 3.5%.
            Assert.False(ok(5000e4, 0.045)); Assert.Equal("≥ 5%，境内 ≥ 60%", Gate(e, 5).Need);
            Assert.True(ok(5001e4, 0.045)); Assert.False(ok(5001e4, 0.035));
            // Same pattern at 200,000,000: 3.5% fails on the edge and passes just above it, where
            // 2.5% falls under 3%.
            Assert.False(ok(2e8, 0.035)); Assert.True(ok(2.01e8, 0.035)); Assert.False(ok(2.01e8, 0.025));
            Assert.Equal("≥ 3%，境内 ≥ 60%", Gate(e, 5).Need);
        }

        [Fact]
        public void GatesWithoutDataFailWithWhatToEnter()
        {
            // With no finance years last3 is empty, so gates 5 and 6 take their no-data branches.
            // StaffTotal 0 sends gate 4 to its not-filled branch.
            var e = T.Sample("门槛"); e.Fin.Clear(); e.StaffTotal = 0;
            var r = Calc.Check(e);
            // Gates is 0-based here: index 4 is gate 5.
            Assert.False(r.Gates[4].Ok); Assert.Contains("录入", r.Gates[4].Note);
            Assert.False(r.Gates[5].Ok); Assert.Contains("录入", r.Gates[5].Note);
            Assert.Equal("未填", r.Gates[3].Actual); Assert.False(r.Gates[3].Ok);
            // Fails must list exactly the failing gates.
            Assert.Equal(r.Gates.Count(g => !g.Ok), r.Fails.Count);
        }

        [Fact]
        public void RdCountedTakesOutsourceAt80AndCapsOther()
        {
            // Outsourcing 100 counts as 80, so the counted total is 150 while actual is 170.
            var f = new FinYear { RdPerson = 70, RdOutsource = 100 };
            Assert.Equal(150, f.RdCounted, 6);
            Assert.Equal(170, f.RdActual, 6);
            f.RdOther = 100;                       // 其他费用不超过研发总额 20%：150÷0.8×0.2＝37.5
            Assert.Equal(187.5, f.RdCounted, 6);
            // Setting other costs equal to the whole actual total pushes them far over the cap, so
            // that year's audit gets the yellow other-cost line.
            var e = T.Sample("其他"); e.Fin[0].RdOther = e.Fin[0].RdActual;
            Assert.Contains(Calc.Check(e).Audit, a => a.StartsWith("[黄] 2023 年其他费用"));
        }

        [Fact]
        public void IpScoreFollowsQuantityBandsUsableItemsAndStandards()
        {
            var e = T.Sample("知产"); e.Ips.Clear();
            Assert.Equal(0, Calc.Check(e).IpScore);
            for (int i = 0; i < 2; i++) e.Ips.Add(new IpItem { Kind = "II", Name = "软著" + i });
            Assert.Equal(19, Calc.Check(e).IpScore);
            e.Ips.Add(new IpItem { Kind = "II", Name = "软著x" });
            Assert.Equal(21, Calc.Check(e).IpScore);
            for (int i = 0; i < 2; i++) e.Ips.Add(new IpItem { Kind = "II", Name = "新型" + i });
            Assert.Equal(23, Calc.Check(e).IpScore);
            e.Ips.Add(new IpItem { Kind = "II", Name = "用过", UsedBefore = true });
            Assert.Equal(23, Calc.Check(e).IpScore);
            Assert.Contains(Calc.Check(e).Audit, a => a.Contains("用过"));
            e.Ips.Add(new IpItem { Kind = "I", Name = "发明", IsStd = true });
            Assert.Equal(27, Calc.Check(e).IpScore);
        }

        [Fact]
        public void TransScoreCountsSameAchievementOnceWithinThreeYears()
        {
            var e = T.Sample("转化"); e.Trans.Clear();
            e.Trans.Add(new TransItem { Year = 2024, Name = "成果A" });
            e.Trans.Add(new TransItem { Year = 2025, Name = "成果A" });
            e.Trans.Add(new TransItem { Year = 2022, Name = "成果B" });
            e.Trans.Add(new TransItem { Year = 2026, Name = "成果C" });
            // Only one name falls inside the three-year window, and the repeated name counts once,
            // so the average of 0.33 scores 0.
            Assert.Equal(1, Calc.DistinctTrans(e));
            Assert.Equal(0, Calc.Check(e).TransScore);
            for (int i = 0; i < 5; i++) e.Trans.Add(new TransItem { Year = 2023, Name = "成果" + i });
            Assert.Equal(7, Calc.Check(e).TransScore);   // 6 项，年均 2
            for (int i = 5; i < 12; i++) e.Trans.Add(new TransItem { Year = 2024, Name = "成果" + i });
            Assert.Equal(19, Calc.Check(e).TransScore);  // 13 项，年均 4.3
        }

        [Fact]
        public void GrowthScoreBandsBothRatesAndNeedsThreeYears()
        {
            var e = T.Sample("成长");
            // The starting data scores 7 on each rate. Flat net assets make that rate 0, which
            // Band scores 0, leaving 7.
            Assert.Equal(14, Calc.Check(e).GrowthScore);
            foreach (var f in e.Fin) f.NetAssets = 500e4;                  // 不增长
            Assert.Equal(7, Calc.Check(e).GrowthScore);
            e.Fin[2].MainRev = e.Fin[2].TotalIncome = 1400e4;             // ½(1.3＋1.077)－1 ≈ 18.8%
            Assert.Equal(5, Calc.Check(e).GrowthScore);
            // With two years left, growth is not scored and the missing-year line comes first in
            // Audit.
            e.Fin.RemoveAt(0);
            var r = Calc.Check(e);
            Assert.Equal(0, r.GrowthScore);
            Assert.StartsWith("[红]", r.Audit[0]);
        }

        [Fact]
        public void OrgScoreCapsEachItemAndFollowsTheRulePack()
        {
            var e = T.Sample("组织");
            foreach (var k in e.Org.Keys.ToList()) e.Org[k] = 10;
            // Every item is clamped to its cap, so setting all of them to 10 gives the sum of the
            // caps.
            Assert.Equal(20, Calc.OrgTotal(e));
            try
            {
                // The pack raises the score line and leaves one capped item. The finally block
                // resets the rules so later tests see the defaults.
                Assert.True(Rules.Apply("{\"version\":\"t\",\"scoreLine\":90,\"orgCaps\":{\"制度与核算\":3}}"));
                Assert.Equal(90, Calc.ScoreLine);
                Assert.Equal(3, Calc.OrgTotal(e));
                Assert.False(Calc.Check(e).Gates[6].Ok);
            }
            finally { Rules.Reset(); }
        }

        [Fact]
        public void AuditFlagsMismatchesAndIsGreenOtherwise()
        {
            var e = T.Sample("核对");
            // Consistent data yields only the green line.
            Assert.Equal(new[] { "[绿] 数据核对未发现问题" }, Calc.Check(e).Audit);
            // Three separate breaks follow: project cost no longer matches the R&D total, the
            // stated tech staff differs from the roster's 10, and PS income exceeds revenue.
            e.Rds[0].Cost = 1;
            e.StaffTech = 12;
            e.Pss[0].Income = 2000e4;
            var a = Calc.Check(e).Audit;
            Assert.Contains(a, x => x.StartsWith("[黄] 2025 年研发项目费用"));
            Assert.Contains(a, x => x.StartsWith("[黄] 名册折算科技人员 10 人"));
            Assert.Contains(a, x => x.StartsWith("[红] 2025 年高新收入"));
        }
    }
}
