/*
 * Runs the eligibility check for one enterprise and returns everything in one CheckResult. It
 * scores four innovation items (IP, achievement transfers, organisation, growth), evaluates eight
 * gates in a fixed order, and builds a list of data-consistency messages. Check ties these
 * together. It takes the three accounting years before the application year from Last3 once and
 * reuses that list for growth, the R&D gate and the audit. Thresholds and caps are read from Rules
 * and TaxRules. The IP counts made while scoring are reused by the IP gate, so the scoring blocks
 * must run before the gates.
 */
using System;
using System.Collections.Generic;

namespace GqDesk
{
    /// <summary>认定体检：八条门槛、创新能力四项得分、数据核对。口径取自 Rules / TaxRules。</summary>
    public static class Calc
    {
        /// <summary>
        /// Read through on every access, so a rule pack applied or reset later is seen at once by
        /// OrgTotal and the score gate.
        /// </summary>
        public static Dictionary<string, double> OrgCaps { get { return Rules.OrgCaps; } }
        public static int ScoreLine { get { return Rules.ScoreLine; } }

        /// <summary>元 → 万元，两位小数</summary>
        public static string W(double v) { return (v / 10000.0).ToString("N2"); }
        /// <summary>
        /// Takes a fraction: 0.099 gives "9.90%".
        /// </summary>
        static string Pct(double v) { return (v * 100).ToString("0.00") + "%"; }

        /// <summary>申报年之前的三个会计年度（不含申报年），旧在前；有几年给几年</summary>
        public static List<FinYear> Last3(Enterprise e)
        {
            var list = new List<FinYear>();
            // For application year Y it looks up Y−3, Y−2 and Y−1. A missing year is skipped, not
            // padded, so if Y−2 is absent the list has two entries and callers must check Count.
            // Find returns the first record when a year is duplicated.
            for (int y = e.Year - 3; y < e.Year; y++)
            {
                var f = e.Fin.Find(x => x.Year == y);
                if (f != null) list.Add(f);
            }
            return list;
        }

        /// <summary>近三年成果转化项数：同一成果只计一项</summary>
        public static int DistinctTrans(Enterprise e)
        {
            // Names are trimmed and lower-cased before de-duplication, so " A" and "a" count once.
            // Blank names and years outside Year−3 to Year−1 are ignored.
            var seen = new HashSet<string>();
            foreach (var t in e.Trans)
                if (t.Year >= e.Year - 3 && t.Year < e.Year && !string.IsNullOrWhiteSpace(t.Name)) seen.Add(t.Name.Trim().ToLowerInvariant());
            return seen.Count;
        }

        /// <summary>材料齐套：need＝模板 16 项，have＝标为“有”的</summary>
        public static void MatReady(Enterprise e, out int have, out int need)
        {
            // need is the template length, not the size of e.Mats. have counts every item whose
            // Status is exactly "有", without matching items against the template.
            need = Store.MatTemplate.Length;
            have = 0;
            foreach (var m in e.Mats) if (m.Status == "有") have++;
        }

        /// <summary>组织管理四项自评合计，每项不超上限</summary>
        public static double OrgTotal(Enterprise e)
        {
            double t = 0;
            foreach (var kv in OrgCaps)
            {
                double v;
                // Each entry is clamped to the range 0 to its cap: 10 against a cap of 3 adds 3,
                // and −2 adds 0. Keys missing from OrgCaps are ignored, and a null Org gives 0.
                if (e.Org != null && e.Org.TryGetValue(kv.Key, out v)) t += Math.Max(0, Math.Min(v, kv.Value));
            }
            return t;
        }

        static double PsIncome(Enterprise e, int year)
        {
            double s = 0;
            // Sums the income of every PS item in the given year; no matching item gives 0.
            foreach (var p in e.Pss) if (p.Year == year) s += p.Income;
            return s;
        }

        static bool Usable(IpItem ip) { return !(ip.Kind == "II" && ip.UsedBefore); }

        /// <summary>成长性分档：≥35% 9，≥25% 7，≥15% 5，≥5% 3，>0 1</summary>
        static double Band(double rate)
        {
            // Bands are checked from the top down, so a value on a boundary takes the higher
            // score: exactly 0.25 gives 7. Zero or negative growth gives 0.
            if (rate >= 0.35) return 9;
            if (rate >= 0.25) return 7;
            if (rate >= 0.15) return 5;
            if (rate >= 0.05) return 3;
            return rate > 0 ? 1 : 0;
        }

        /// <summary>½(y2/y1 + y3/y2) − 1；分母不为正时算不了，返回 NaN</summary>
        static double Growth(double y1, double y2, double y3)
        {
            // Only the first two values are divisors, so a non-positive last year still yields a
            // number. Example: 100, 120, 150 gives (1.2 + 1.25) / 2 − 1 = 0.225, which Band scores
            // 5.
            if (y1 <= 0 || y2 <= 0) return double.NaN;
            return (y2 / y1 + y3 / y2) / 2 - 1;
        }

        static Gate G(List<Gate> list, string name, string need, string actual, bool ok, string note)
        {
            // No is list.Count + 1, so gate numbers follow call order. Tests address gates by this
            // number, so reordering the calls below renumbers them. A null note becomes empty.
            var g = new Gate { No = list.Count + 1, Name = name, Need = need, Actual = actual, Ok = ok, Note = note ?? "" };
            list.Add(g);
            return g;
        }

        public static CheckResult Check(Enterprise e)
        {
            var r = new CheckResult { Ent = e };
            var last3 = Last3(e);
            // Null when no year in the window exists. Later uses first check last3 or rev3 before
            // dereferencing it.
            FinYear latest = last3.Count > 0 ? last3[last3.Count - 1] : null;

            // ---- 知识产权得分 ----
            int one = 0, two = 0, std = 0;
            foreach (var ip in e.Ips)
            {
                if (!Usable(ip)) continue;
                // Any kind other than "I", including null, is counted as class II.
                if (ip.Kind == "I") one++; else two++;
                if (ip.IsStd) std++;
            }
            double qty = one > 0 ? 7 : two >= 5 ? 5 : two >= 3 ? 3 : two >= 1 ? 1 : 0;
            if (one + two > 0)
            {
                // Fixed 18 points (two neutral 6s plus 6 for own R&D), plus the quantity band,
                // plus 2 if any usable item is marked as a standard. Example: three class II items
                // and no standard give 18 + 3 = 21.
                r.IpScore = Math.Min(30, 6 + 6 + qty + 6 + (std > 0 ? 2 : 0));
                r.IpLabel = "Ⅰ类 " + one + " 项、Ⅱ类 " + two + " 项（数量 " + qty + " 分）；先进性、核心支持按中性各 6 分，自主研发 6 分"
                    + (std > 0 ? "，参与标准 2 分" : "");
            }
            else { r.IpScore = 0; r.IpLabel = "没有可用的知识产权"; }

            // ---- 成果转化得分 ----
            int tn = DistinctTrans(e);
            // Always divides by three years, however many years have transfers: 13 distinct items
            // give 4.33 and score 19.
            double avg = tn / 3.0;
            r.TransScore = avg >= 5 ? 25 : avg >= 4 ? 19 : avg >= 3 ? 13 : avg >= 2 ? 7 : avg >= 1 ? 1 : 0;
            r.TransLabel = "近三年转化 " + tn + " 项，年均 " + avg.ToString("0.0") + " 项";

            // ---- 组织管理 ----
            r.OrgScore = OrgTotal(e);

            // ---- 成长性 ----
            if (last3.Count == 3)
            {
                // Growth is scored only with a full three years. A NaN rate (non-positive divisor)
                // scores 0 for that rate, but the other rate still counts.
                double na = Growth(last3[0].NetAssets, last3[1].NetAssets, last3[2].NetAssets);
                double sa = Growth(last3[0].Revenue, last3[1].Revenue, last3[2].Revenue);
                double a = double.IsNaN(na) ? 0 : Band(na), s = double.IsNaN(sa) ? 0 : Band(sa);
                r.GrowthScore = a + s;
                r.GrowthLabel = "净资产增长率 " + (double.IsNaN(na) ? "算不了" : Pct(na)) + "（" + a + " 分），销售收入增长率 "
                    + (double.IsNaN(sa) ? "算不了" : Pct(sa)) + "（" + s + " 分）";
            }
            else { r.GrowthScore = 0; r.GrowthLabel = "近三年财务数据不足三年，按 0 分"; }
            // Computed before the gates because the score gate compares it with ScoreLine.
            r.Total = r.IpScore + r.TransScore + r.OrgScore + r.GrowthScore;

            // ---- 八条门槛 ----
            var gs = r.Gates;
            DateTime reg;
            if (DateTime.TryParse(e.RegDate, out reg))
            {
                // Whole days from the parsed date to today, truncated toward zero.
                int days = (int)(DateTime.Today - reg.Date).TotalDays;
                G(gs, "成立满一年", "≥ " + Rules.MinDays + " 天", days + " 天", days >= Rules.MinDays, "");
            }
            else G(gs, "成立满一年", "≥ " + Rules.MinDays + " 天", "未填", false, "在档案页填成立日期");

            int usable = one + two;
            G(gs, "知识产权", "≥ 1 项（Ⅱ类仅用一次）", "可用 " + usable + " 项（Ⅰ类 " + one + "，Ⅱ类 " + two + "）", usable > 0,
                usable > 0 ? "" : "在知识产权页登记至少一项未用过的知识产权");

            // Both the field and its sub-field must be set.
            bool field = !string.IsNullOrEmpty(e.Field1) && !string.IsNullOrEmpty(e.Field2);
            G(gs, "属支持领域", "选定领域及细分", field ? Fields.FullPath(e) : "未选定", field, field ? "" : "在档案页选技术领域");

            if (e.StaffTotal > 0)
            {
                // The cast avoids integer division. Example: 99 of 1000 shows as 9.90%.
                double sr = (double)e.StaffTech / e.StaffTotal;
                G(gs, "科技人员占比", "≥ " + (Rules.StaffMin * 100).ToString("0") + "%", Pct(sr) + "（" + e.StaffTech + "/" + e.StaffTotal + "）", sr >= Rules.StaffMin, "");
            }
            else G(gs, "科技人员占比", "≥ " + (Rules.StaffMin * 100).ToString("0") + "%", "未填", false, "在档案页填职工总数与科技人员数");

            double rd3 = 0, rev3 = 0, dom3 = 0;
            // Sums counted R&D (outsourcing scaled, other costs capped), revenue and domestic R&D
            // over however many years the window holds.
            foreach (var f in last3) { rd3 += f.RdCounted; rev3 += f.Revenue; dom3 += f.RdDomestic; }
            // The requirement text uses the latest year's revenue, or 0 when there is no year, so
            // it can be shown even with no data.
            string needRd = "≥ " + (TaxRules.HtRdLine(latest == null ? 0 : latest.Revenue) * 100).ToString("0") + "%，境内 ≥ " + (Rules.DomesticMin * 100).ToString("0") + "%";
            if (rev3 > 0 && rd3 > 0)
            {
                // The domestic share is measured against counted R&D, not actual spending. latest
                // is non-null here because rev3 > 0 needs at least one year.
                double rr = rd3 / rev3, dr = dom3 / rd3;
                bool ok1 = rr >= TaxRules.HtRdLine(latest.Revenue), ok2 = dr >= Rules.DomesticMin;
                G(gs, "研发费用占比", needRd, Pct(rr) + "，境内 " + Pct(dr), ok1 && ok2,
                    (ok1 ? "" : "研发费占比不足；") + (ok2 ? "" : "境内研发费不足；") + TaxRules.HtRdLineText(latest.Revenue));
            }
            else G(gs, "研发费用占比", needRd, "无数据", false, "在财务与研发页录入近三年（" + (e.Year - 3) + "—" + (e.Year - 1) + "）销售收入与研发费");

            if (latest != null && (latest.TotalIncome > 0 || latest.Revenue > 0))
            {
                double ps = PsIncome(e, latest.Year);
                // Uses total income minus non-taxable income when total income was entered,
                // otherwise sales revenue. Example: PS 10,000,000 over 20,000,000 total less
                // 500,000 non-taxable gives 51.28%.
                double basis = latest.TotalIncome > 0 ? latest.TotalIncome - latest.Taxfree : latest.Revenue;
                double hr = ps / basis;
                // The note asks for PS income only when it is zero; a low but nonzero ratio fails
                // with an empty note.
                G(gs, "高新收入占比", "≥ " + (Rules.HighTechMin * 100).ToString("0") + "%", Pct(hr) + "（" + latest.Year + " 年）", hr >= Rules.HighTechMin,
                    ps > 0 ? "" : "登记 " + latest.Year + " 年的高新技术产品（服务）收入");
            }
            else G(gs, "高新收入占比", "≥ " + (Rules.HighTechMin * 100).ToString("0") + "%", "无数据", false, "录入 " + (e.Year - 1) + " 年收入总额与 PS 收入");

            G(gs, "创新能力评价", "≥ " + ScoreLine + " 分", r.Total.ToString("0.0") + " 分", r.Total >= ScoreLine, r.Total >= ScoreLine ? "" : "知识产权、成果转化、组织管理、成长性四项合计不足");
            G(gs, "安全质量环境", "前一年内无重大事故", e.ComplianceOk ? "无" : "有", e.ComplianceOk, e.ComplianceOk ? "" : "有重大安全、质量事故或严重环境违法行为，不得申报");
            // Fails keeps gate order and holds the same Gate objects as Gates.
            foreach (var g in gs) if (!g.Ok) r.Fails.Add(g);

            // ---- 数据核对 ----
            var au = r.Audit;
            // Added first, so when years are missing this red line is Audit[0].
            if (last3.Count < 3) au.Add("[红] 近三个会计年度（" + (e.Year - 3) + "—" + (e.Year - 1) + "）财务数据只有 " + last3.Count + " 年，要录齐");
            foreach (var f in last3)
            {
                double pc = 0; bool any = false;
                foreach (var rd in e.Rds) if (rd.Year == f.Year) { pc += rd.Cost; any = true; }
                // Compares the year's project costs with the eight-item actual total and flags a
                // gap of 1 yuan or more. A year with no projects and zero actual R&D is skipped.
                if ((any || f.RdActual > 0) && Math.Abs(pc - f.RdActual) >= 1)
                    au.Add("[黄] " + f.Year + " 年研发项目费用合计 " + W(pc) + " 万元，与研发费科目合计 " + W(f.RdActual) + " 万元不一致");
                // The 0.005 tolerance ignores floating-point noise when the cap on other costs is
                // not binding.
                if (f.RdOther > f.RdOtherCounted + 0.005)
                    au.Add("[黄] " + f.Year + " 年其他费用 " + W(f.RdOther) + " 万元超过限额，只计入 " + W(f.RdOtherCounted) + " 万元");
            }
            if (e.Staff.Count > 0)
            {
                double months = 0;
                foreach (var s in e.Staff) months += s.Months;
                // Roster months are turned into full-year people and rounded half away from zero:
                // 126 months is 10.5, which becomes 11.
                int avgStaff = (int)Math.Round(months / 12d, MidpointRounding.AwayFromZero);
                if (avgStaff != e.StaffTech)
                    au.Add("[黄] 名册折算科技人员 " + avgStaff + " 人，与档案填的 " + e.StaffTech + " 人不一致");
            }
            foreach (var ip in e.Ips)
                if (!Usable(ip)) au.Add("[黄] Ⅱ类知识产权「" + ip.Name + "」已在别处用过，不再计分");
            foreach (var f in last3)
            {
                double ps = PsIncome(e, f.Year);
                if (ps > f.Revenue) au.Add("[红] " + f.Year + " 年高新收入 " + W(ps) + " 万元超过销售收入 " + W(f.Revenue) + " 万元");
            }
            // The green line appears only when no other line was added.
            if (au.Count == 0) au.Add("[绿] 数据核对未发现问题");
            return r;
        }
    }
}
