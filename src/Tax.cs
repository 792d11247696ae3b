/*
 * Estimates one year's enterprise income tax for an Enterprise from its yearly financial and R&D
 * records, and can write the result out as a multi-sheet workbook. Calc picks which financial year
 * to use and derives profit. It then applies the year's adjustment ledger, the R&D super
 * deduction, loss carry-forward and relief, and fills a TaxResult. BuildRows turns that result
 * into display rows, and CheckAll appends risk notes. Get creates a missing TaxYear inside the
 * enterprise, so calculating also changes the enterprise's Tax list. Draft runs Calc and saves
 * each part of the result as a sheet, plus a PDF copy when conversion succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GqDesk {
    // ---------- 税额计算 ----------
    public static class Tax {
        /// <summary>
        /// Uses thousand separators and two decimals in the current culture, so 1234567.891 becomes
        /// "1,234,567.89" where the culture uses commas and points; separators change with the
        /// machine's culture.
        /// </summary>
        public static string M(double v) {
            return v.ToString("#,##0.00", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Each invalid file-name character becomes an underscore and spaces are removed; a null or
        /// empty name falls back to the fixed "企业".
        /// </summary>
        static string SafeName(string s) {
            if (string.IsNullOrEmpty(s)) return "企业";
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Replace(" ", "");
        }
        /// <summary>
        /// Returns the stored TaxYear for the year, creating it on first use with HighTech on and
        /// Prepaid 0. After an insert the list is re-sorted by year. If a year appears twice, Find
        /// returns the first match. Null Adjs and Losses are replaced with empty lists so Calc can
        /// loop over them without null checks.
        /// </summary>
        public static TaxYear Get(Enterprise e, int year) {
            if (e.Tax == null) e.Tax = new List<TaxYear>();
            var ty = e.Tax.Find(x => x.Year == year);
            if (ty == null) {
                ty = new TaxYear(); ty.Year = year; ty.HighTech = true; ty.Prepaid = 0;
                e.Tax.Add(ty);
                e.Tax.Sort((a, b) => a.Year.CompareTo(b.Year));
            }
            if (ty.Adjs == null) ty.Adjs = new List<TaxAdj>();
            if (ty.Losses == null) ty.Losses = new List<LossRow>();
            return ty;
        }
        /// <summary>
        /// Returns the latest FinYear not after the requested year; with records for 2021 and 2023,
        /// asking for 2022 gives 2021. It returns null when Fin is null or every record is later.
        /// </summary>
        public static FinYear FinOf(Enterprise e, int year) {
            if (e.Fin == null) return null;
            FinYear best = null;
            foreach (var f in e.Fin) if (f.Year <= year && (best == null || f.Year > best.Year)) best = f;
            return best;
        }
        /// <summary>
        /// Only cost and expense fields count as detail; revenue alone does not, and zero or
        /// negative values read as "no detail".
        /// </summary>
        public static bool HasDetail(FinYear f) {
            return f != null && (f.Cost > 0 || f.SellExp > 0 || f.AdminExp > 0 || f.FinExp > 0 || f.TaxSur > 0);
        }
        /// <summary>
        /// Results are written into a new TaxResult each call, but Get may add a TaxYear to e.Tax
        /// as a side effect.
        /// </summary>
        public static TaxResult Calc(Enterprise e, int year) {
            var r = new TaxResult { Ent = e, Year = year };
            r.TY = Get(e, year);
            r.Fin = FinOf(e, year);
            r.FinYearUsed = r.Fin == null ? 0 : r.Fin.Year;
            // 优先用与测算年完全一致的明细数据，没有再回退到最近有明细的一年
            if (r.Fin != null && !HasDetail(r.Fin) && e.Fin != null) {
                // The matched year has only totals, so this looks again for the latest year not
                // after the target that does have detail. If none exists, the detail-less record
                // stays and the estimate branch below is used.
                FinYear detail = null;
                foreach (var f in e.Fin)
                    if (f.Year <= year && HasDetail(f) && (detail == null || f.Year > detail.Year)) detail = f;
                if (detail != null) { r.Fin = detail; r.FinYearUsed = detail.Year; }
            }
            r.Risks.Clear(); r.Rows.Clear(); r.RdRows.Clear(); r.LossRows.Clear();

            // Without any financial year, the result carries a single level-0 risk, and no rows,
            // deduction or tax figures are filled in.
            if (r.Fin == null) {
                r.Risks.Add(new TaxRisk(0, "没有财务数据", "这家企业还没有录「财务与研发」年度数据，先录或导入报表再算。"));
                return r;
            }
            FinYear f1 = r.Fin;
            r.Rev = f1.Revenue; r.Cost = f1.Cost; r.TaxSur = f1.TaxSur;
            r.Sell = f1.SellExp; r.Admin = f1.AdminExp; r.FinExp = f1.FinExp;
            r.AssetImp = f1.AssetImp; r.InvInc = f1.InvInc; r.NonOpInc = f1.NonOpInc; r.NonOpExp = f1.NonOpExp;

            if (!HasDetail(f1)) {
                r.OpProfit = 0;
                r.ProfitTotal = f1.ProfitTotal;
                // 兼容旧档案：没有明细时营业利润记 0，利润总额为 0 的按营业收入的 5% 估算
                if (Math.Abs(r.ProfitTotal) < 0.005) r.ProfitTotal = f1.Revenue * 0.05;
            } else {
                // Mirrors row 10's formula "1-2-3-4-5-6-7+9". For example, 1,000,000 revenue −
                // 600,000 cost − 10,000 surcharges − 50,000 selling − 200,000 admin − 5,000
                // finance + 15,000 investment income = 150,000. Adding 2,000 non-operating income
                // and subtracting 1,000 non-operating expense gives a profit total of 151,000.
                r.OpProfit = r.Rev - r.Cost - r.TaxSur - r.Sell - r.Admin - r.FinExp - r.AssetImp + r.InvInc;
                r.ProfitTotal = r.OpProfit + r.NonOpInc - r.NonOpExp;
            }

            // 纳税调整
            double up = 0, down = 0;
            // Up and Down are summed separately across all ledger rows and are never netted within
            // a row.
            foreach (var a in r.TY.Adjs) { up += a.Up; down += a.Down; }
            r.AdjUp = up; r.AdjDown = down;

            // 研发费用归集（按第7号公告）
            double rdBook = f1.RdPerson + f1.RdDirect + f1.RdDebug + f1.RdDepr + f1.RdIntang + f1.RdDesign;
            // Other R&D expenses count only up to a cap that TaxRules derives from the six booked
            // categories; the excess is dropped here and reported by CheckAll.
            r.RdOtherCap = TaxRules.OtherCapAddAmount(rdBook);
            r.RdOtherAllow = Math.Min(f1.RdOther, r.RdOtherCap);
            // Outsourced R&D enters the base only at TaxRules.OutsourceRate of the amount spent.
            double outsrc = f1.RdOutsource * TaxRules.OutsourceRate;
            r.RdBase = rdBook + r.RdOtherAllow + outsrc;
            double rate = r.TY.Chip ? TaxRules.AddRateChip : TaxRules.AddRate;
            // A negative-list year zeroes the deduction regardless of the chip flag, which only
            // switches which rate is applied.
            r.RdAdd = r.TY.NegativeList ? 0 : r.RdBase * rate;

            // This can go negative. For example, 151,000 profit + 20,000 increases − 300,000
            // deduction = −129,000.
            r.TaxedIncome = r.ProfitTotal + r.AdjUp - r.AdjDown - r.RdAdd;

            // The carry-forward limit depends on the high-tech flag.
            int yrs = r.TY.HighTech ? TaxRules.LossYearsHt : TaxRules.LossYears;
            // 亏损弥补：按亏损年度先后排序，超过结转年限的不得再结转
            double allow = Math.Max(0, r.TaxedIncome);
            double used = 0;
            // Sorting a copy keeps the stored Losses order untouched while losses are consumed
            // oldest first.
            var lossList = new List<LossRow>(r.TY.Losses);
            lossList.Sort((a, b) => a.Year.CompareTo(b.Year));
            foreach (var l in lossList) {
                // A loss expires only when gap exceeds yrs, so a loss exactly yrs years old can
                // still be used.
                int gap = year - l.Year;
                // Clamping stops over-recorded Used values from producing a negative remainder.
                double remain = Math.Max(0, l.Amount - l.Used);
                if (gap > yrs) {
                    if (remain > 0) r.Risks.Add(new TaxRisk(0, "亏损已过结转期",
                        l.Year + " 年度还有 " + M(remain) + " 元亏损没补完，到 " + year + " 年已满 " + gap + " 年，超过 " + yrs + " 年结转期，不能再用。"));
                    r.LossRows.Add(new[]{ l.Year.ToString(), M(l.Amount), M(l.Used), "0.00", "0.00", "超期不可弥补" });
                } else {
                    // Losses are consumed oldest first until the room runs out. With room 100,000
                    // and remainders of 60,000 and 70,000, the first loss takes 60,000 and the
                    // second takes 40,000, leaving 30,000 to carry forward. The stored
                    // LossRow.Used is not updated; the take appears only in the report row and
                    // LossUsed.
                    double take = Math.Min(remain, allow - used);
                    if (take < 0) take = 0;
                    used += take;
                    r.LossRows.Add(new[]{ l.Year.ToString(), M(l.Amount), M(l.Used), M(take), M(remain - take), gap + "/" + yrs + " 年" });
                }
            }
            r.LossUsed = used;

            // Taxable income is floored at zero.
            r.Taxable = Math.Max(0, r.TaxedIncome - used);
            // Rate records the applicable rate, but TaxDue always uses the legal rate; the
            // high-tech difference is carried as relief instead.
            r.Rate = r.TY.HighTech ? TaxRules.HighTechRate : TaxRules.LegalRate;
            r.TaxDue = r.Taxable * TaxRules.LegalRate;
            // 减免：高企按15%相当于再减免10个百分点；小微与高企不能同时享受
            double relief = 0; string reliefKind = "无";
            // High-tech relief is taxable income times the gap between the legal and high-tech
            // rates.
            if (r.TY.HighTech) {
                relief = r.Taxable * (TaxRules.LegalRate - TaxRules.HighTechRate);
                reliefKind = "高新技术企业减按15%（企业所得税法第二十八条）";
            }
            // Small-business relief applies only to non-high-tech years whose taxable income lies
            // in (0, SmallCap]. Because relief is still 0 here, any positive saving is taken.
            if (!r.TY.HighTech && r.TY.SmallBiz && r.Taxable > 0 && r.Taxable <= TaxRules.SmallCap) {
                double sm = r.Taxable * TaxRules.SmallRate;
                if (r.Taxable * TaxRules.LegalRate - sm > relief) { relief = r.Taxable * TaxRules.LegalRate - sm; reliefKind = "小型微利企业（2023年第12号，实际税负5%）"; }
            }
            // When both flags are on, relief stays high-tech; a warning is added only if the
            // small-business saving would be larger.
            if (r.TY.HighTech && r.TY.SmallBiz && r.Taxable > 0 && r.Taxable <= TaxRules.SmallCap) {
                double sm = r.Taxable * TaxRules.SmallRate;
                double smOnly = r.Taxable * TaxRules.LegalRate - sm;
                if (smOnly > relief) r.Risks.Add(new TaxRisk(1, "高企与小微只能择优",
                    "按小微算减免 " + M(smOnly) + " 元，比高企 15% 的 " + M(relief) + " 元更省，但两项不能叠加，只能选一个。程序这次按高企算，你要换就把「小微比较」关掉再核一遍税负。"));
            }
            r.Relief = relief;
            r.ReliefKind = reliefKind;
            r.TaxPayable = r.TaxDue - relief;
            // A positive prepaid figure on the TaxYear wins; otherwise the paid tax comes from the
            // financial record in use, which may be a fallback year.
            r.Prepaid = r.TY.Prepaid > 0 ? r.TY.Prepaid : f1.IncomeTaxPaid;
            // A negative Settle means a refund; row 33 labels it that way.
            r.Settle = r.TaxPayable - r.Prepaid;
            // BuildRows needs every figure above to be set. CheckAll runs last because its closing
            // "no problems" note looks at all risks, including the expired-loss ones added above.
            BuildRows(r);
            CheckAll(r);
            return r;
        }

        static string N(double v) { return M(v); }

        /// <summary>
        /// Each main row is [line number, label, amount, note], and Draft finds the taxable-income
        /// row by its label at index 1. Line numbers follow the form's numbering and skip lines not
        /// computed here.
        /// </summary>
        static void BuildRows(TaxResult r) {
            r.Rows.Add(new[]{ "1", "营业收入", N(r.Rev), "主营＋其他业务收入" });
            r.Rows.Add(new[]{ "2", "营业成本", N(r.Cost), "" });
            r.Rows.Add(new[]{ "3", "税金及附加", N(r.TaxSur), "" });
            r.Rows.Add(new[]{ "4", "销售费用", N(r.Sell), "" });
            r.Rows.Add(new[]{ "5", "管理费用", N(r.Admin), "通常已含费用化研发支出" });
            r.Rows.Add(new[]{ "6", "财务费用", N(r.FinExp), "" });
            r.Rows.Add(new[]{ "7", "资产减值损失", N(r.AssetImp), "" });
            r.Rows.Add(new[]{ "9", "投资收益", N(r.InvInc), "" });
            r.Rows.Add(new[]{ "10", "营业利润", N(r.OpProfit), "1-2-3-4-5-6-7+9" });
            r.Rows.Add(new[]{ "11", "营业外收入", N(r.NonOpInc), "" });
            r.Rows.Add(new[]{ "12", "营业外支出", N(r.NonOpExp), "" });
            r.Rows.Add(new[]{ "13", "利润总额", N(r.ProfitTotal), "10+11-12" });
            r.Rows.Add(new[]{ "15", "纳税调整增加额", N(r.AdjUp), "台账合计" });
            r.Rows.Add(new[]{ "16", "纳税调整减少额", N(r.AdjDown), "台账合计" });
            r.Rows.Add(new[]{ "17", "免税、减计收入及加计扣除", N(r.RdAdd), "其中研发费用加计扣除" });
            r.Rows.Add(new[]{ "19", "纳税调整后所得", N(r.TaxedIncome), "13+15-16-17" });
            r.Rows.Add(new[]{ "21", "弥补以前年度亏损", N(r.LossUsed), "" });
            r.Rows.Add(new[]{ "23", "应纳税所得额", N(r.Taxable), "19-21" });
            // Always shows the legal rate, matching how TaxDue is computed; any high-tech
            // reduction appears on row 26.
            r.Rows.Add(new[]{ "24", "税率", (TaxRules.LegalRate * 100).ToString("0") + "%", "" });
            r.Rows.Add(new[]{ "25", "应纳所得税额", N(r.TaxDue), "23×25%" });
            r.Rows.Add(new[]{ "26", "减免所得税额", N(r.Relief), r.ReliefKind });
            r.Rows.Add(new[]{ "31", "实际应纳所得税额", N(r.TaxPayable), "25-26" });
            r.Rows.Add(new[]{ "32", "本年已预缴所得税额", N(r.Prepaid), "" });
            r.Rows.Add(new[]{ "33", "本年应补（退）所得税额", N(r.Settle), r.Settle >= 0 ? "应补" : "应退" });

            // R&D rows have three cells [label, amount, note]; direct input and commissioning
            // costs are merged into one row.
            r.RdRows.Add(new[]{ "人员人工费用", N(r.Fin.RdPerson), "工资薪金、五险一金、外聘劳务费" });
            r.RdRows.Add(new[]{ "直接投入费用", N(r.Fin.RdDirect + r.Fin.RdDebug), "材料、燃料动力、模具工艺装备、检验费" });
            r.RdRows.Add(new[]{ "折旧费用", N(r.Fin.RdDepr), "仪器设备（不含房屋）" });
            r.RdRows.Add(new[]{ "无形资产摊销", N(r.Fin.RdIntang), "" });
            r.RdRows.Add(new[]{ "新产品设计费等", N(r.Fin.RdDesign), "" });
            r.RdRows.Add(new[]{ "其他相关费用（限额内）", N(r.RdOtherAllow), "限额 " + N(r.RdOtherCap) + "（前五项÷(1-10%)×10%）" });
            r.RdRows.Add(new[]{ "委托研发（按80%）", N(r.Fin.RdOutsource * TaxRules.OutsourceRate), "实际发生 " + N(r.Fin.RdOutsource) });
            r.RdRows.Add(new[]{ "加计扣除研发费用合计", N(r.RdBase), "" });
            // The rate shown is fixed text chosen by the chip flag, not read from TaxRules.
            r.RdRows.Add(new[]{ "加计扣除比例", r.TY.Chip ? "120%" : "100%", r.TY.NegativeList ? "负面清单行业，不得加计" : "2023年第7号" });
            r.RdRows.Add(new[]{ "加计扣除额", N(r.RdAdd), "" });
        }

        /// <summary>
        /// Levels 0 and 1 count as findings for the final summary; level 2 is used for pass notes.
        /// </summary>
        static void CheckAll(TaxResult r) {
            var e = r.Ent; var f = r.Fin;
            // Total income stands in for sales when revenue is zero or negative; if both are
            // non-positive, the ratio checks are skipped.
            double sale = f.Revenue > 0 ? f.Revenue : f.TotalIncome;
            // 研发费用占比
            if (sale > 0) {
                double ratio = f.RdCounted / sale;
                double line = TaxRules.HtRdLine(sale);
                // The 1e-9 tolerance keeps a ratio that equals the threshold, apart from
                // floating-point error, from being flagged.
                if (ratio + 1e-9 < line)
                    r.Risks.Add(new TaxRisk(0, "研发费用占比不达高企门槛",
                        "研发费用 " + N(f.RdCounted) + " ÷ 销售收入 " + N(sale) + " = " + (ratio * 100).ToString("0.00") + "%，低于 " + (line * 100).ToString("0") + "% 的门槛（" + TaxRules.HtRdLineText(sale) + "）。"));
                else r.Risks.Add(new TaxRisk(2, "研发费用占比达标", (ratio * 100).ToString("0.00") + "%，门槛 " + (line * 100).ToString("0") + "%。"));
            }
            // 高新技术产品（服务）收入
            double pssInc = 0;
            // Only positive product or service incomes are summed, and the check is skipped when
            // none exist.
            if (e.Pss != null) foreach (var p in e.Pss) if (p.Income > 0) pssInc += p.Income;
            if (pssInc > 0 && sale > 0) {
                double r2 = pssInc / sale;
                if (r2 + 1e-9 < TaxRules.HtPsIncome)
                    r.Risks.Add(new TaxRisk(0, "高新收入占比不足", "高新技术产品（服务）收入 " + N(pssInc) + " 占 " + (r2 * 100).ToString("0.00") + "%，低于 60%，认定时会被卡。"));
            }
            // 科技人员占比
            if (e.StaffTotal > 0) {
                // The cast keeps the division fractional, so 3 of 40 staff gives 7.50% rather than
                // 0.
                double ratio = (double)e.StaffTech / e.StaffTotal;
                if (ratio + 1e-9 < TaxRules.HtTechStaff)
                    r.Risks.Add(new TaxRisk(0, "科技人员占比不足", e.StaffTech + "/" + e.StaffTotal + " = " + (ratio * 100).ToString("0.00") + "%，低于 10%。"));
            }
            // 其他相关费用限额
            if (f.RdOther > r.RdOtherCap + 0.005)
                r.Risks.Add(new TaxRisk(1, "其他相关费用超加计限额",
                    "账上其他费用 " + N(f.RdOther) + " 元，加计口径限额只有 " + N(r.RdOtherCap) + " 元，超出的 " + N(f.RdOther - r.RdOtherCap) + " 元不能加计，本次已按限额计算。"));
            // This reference cap is RdCounted × c / (1 + c) for the high-tech share c; the 1.05
            // factor allows 5% over it before warning.
            double htCap = f.RdCounted * TaxRules.OtherCapHighTech / (1 + TaxRules.OtherCapHighTech);
            if (f.RdOther > 0 && f.RdOther > htCap * 1.05)
                r.Risks.Add(new TaxRisk(1, "其他费用接近高企20%上限",
                    "高企认定口径其他费用一般不超过研发总费用 20%，本次 " + N(f.RdOther) + " 元，参考上限约 " + N(htCap) + " 元。"));
            // 负面清单
            if (r.TY.NegativeList) r.Risks.Add(new TaxRisk(0, "属加计扣除负面清单行业", "烟草制造、住宿餐饮、批发零售、房地产、租赁商务服务、娱乐业不适用加计扣除（财税〔2015〕119号），本次加计额按 0 计。"));
            // 委外研发
            if (f.RdActual > 0) {
                // The warning fires when outsourced R&D exceeds half of actual R&D.
                double outShare = f.RdOutsource / f.RdActual;
                if (outShare > 0.5) r.Risks.Add(new TaxRisk(1, "委外研发占比偏高", "委托外部 " + (outShare * 100).ToString("0.00") + "%，超过一半，容易被要求提供受托方资质、合同与费用明细。"));
                // Fires when domestic R&D falls more than 0.005 below in-house R&D (actual minus
                // outsourced); a zero domestic figure skips the check.
                if (f.RdDomestic > 0 && f.RdDomestic + 0.005 < f.RdActual - f.RdOutsource)
                    r.Risks.Add(new TaxRisk(1, "存在境外研发费用", "境内研发费 " + N(f.RdDomestic) + " 低于研发费合计 " + N(f.RdActual) + "。高企认定口径委托境外研发费不计入；加计口径委托境外部分不得超过境内符合条件研发费的三分之二（财税〔2018〕64号）。"));
            }
            // 财务明细
            if (!HasDetail(r.Fin)) r.Risks.Add(new TaxRisk(1, "财务明细未录入", "这年的成本、税金及附加、三项费用还是 0，利润总额是按老档案推的。先补录或导入利润表，税额才准。"));
            else if (r.FinYearUsed != r.Year) r.Risks.Add(new TaxRisk(1, "用的是 " + r.FinYearUsed + " 年财务数据", r.Year + " 年度还没有成本费用明细，本次按 " + r.FinYearUsed + " 年度数据测算。要把 " + r.Year + " 年算准，先在「财务与研发」页补一行 " + r.Year + " 年数据，或导入它的利润表。"));
            // 研发费用大于管理费用：通常意味着管理费用或研发填得不对
            if (HasDetail(r.Fin) && f.AdminExp > 0 && f.RdCounted > f.AdminExp * 1.01)
                r.Risks.Add(new TaxRisk(1, "研发费用大于管理费用", "研发费用 " + N(f.RdCounted) + " 元，大于管理费用 " + N(f.AdminExp) + " 元。除非研发支出全部资本化，否则管理费用里应含费用化研发支出，两处对不上要先核账。"));
            // Any profit total within ±1 counts as zero here when there is revenue, including the
            // estimate-free detail path.
            if (Math.Abs(r.ProfitTotal) < 1 && r.Rev > 0) r.Risks.Add(new TaxRisk(1, "利润总额为 0", "营业收入 " + N(r.Rev) + " 元却算出利润总额 0，要么明细没录全，要么确实盈亏平衡，报送前核一下利润表。"));
            // 税额偏离度
            if (r.RdAdd > Math.Abs(r.ProfitTotal) * 2 && r.RdAdd > 0) r.Risks.Add(new TaxRisk(1, "加计扣除额偏大", "加计扣除 " + N(r.RdAdd) + " 元，是利润总额的两倍以上，会把应纳税所得额压到 0。属正常的亏损企业也可能出现，准备好研发项目资料备查。"));
            // Shortfall is measured against the payable amount. For example, 100,000 payable with
            // 60,000 prepaid gives 0.40, which exceeds 0.30 and is flagged.
            if (r.TaxPayable > 0 && r.Prepaid >= 0) {
                double gap = (r.TaxPayable - r.Prepaid) / r.TaxPayable;
                if (gap > 0.30) r.Risks.Add(new TaxRisk(1, "预缴不足", "实际应纳 " + N(r.TaxPayable) + " 元，已预缴 " + N(r.Prepaid) + " 元，汇算要补 " + N(r.TaxPayable - r.Prepaid) + " 元（占 " + (gap * 100).ToString("0") + "%）。"));
            }
            // 高企资格年度
            if (r.TY.HighTech && e.Year > 0 && r.Year > e.Year) r.Risks.Add(new TaxRisk(1, "高企资格年度要核", "企业档案写的申报年度是 " + e.Year + "，本次算的是 " + r.Year + " 年度。高企资格有效期三年，跨出有效期的那一年不能按 15%，先核证书起止日期。"));
            // The pass note is added only when no level-0 or level-1 risk exists, whether it came
            // from Calc or from the checks above.
            bool has0 = false, has1 = false;
            foreach (var it in r.Risks) { if (it.Level == 0) has0 = true; else if (it.Level == 1) has1 = true; }
            if (!has0 && !has1) r.Risks.Add(new TaxRisk(2, "本轮核对没发现问题", "关键勾稽都过了，报送前再对一遍利润表原件。"));
        }

        // 写出底稿
        public static string Draft(Enterprise e, int year, out List<string> files) {
            // On a result that is not Ok, files stays empty and null is returned before any folder
            // is created.
            files = new List<string>();
            var r = Calc(e, year);
            if (!r.Ok) return null;
            Directory.CreateDirectory(Store.OutDir);
            // The second-resolution timestamp gives each run its own folder.
            string folder = Path.Combine(Store.OutDir, "汇算_" + SafeName(e.Name) + "_" + year + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "企业所得税汇算底稿_" + year + ".xlsx");
            var sheets = new List<Xlsx.Sheet>();

            var sum = new Xlsx.Sheet("结论");
            sum.Widths = new[] { 26, 22, 26, 22 };
            // The merges A12:D12 and A13:D13 match the note and version rows added below: title,
            // blank, header, seven figure rows, blank, note, version. Adding or removing a row
            // above them shifts that alignment.
            sum.Merges.Add("A1:D1");
            sum.Merges.Add("A12:D12");
            sum.Merges.Add("A13:D13");
            sum.Rows.Add(new Xlsx.Row(1, e.Name + "\u3000" + year + " 年度企业所得税汇算测算", "", "", ""));
            sum.Rows.Add(new Xlsx.Row(0, ""));
            sum.Rows.Add(new Xlsx.Row(4, "项目", "金额（元）", "项目", "金额（元）"));
            sum.Rows.Add(new Xlsx.Row(2, "营业收入", N(r.Rev), "利润总额", N(r.ProfitTotal)));
            sum.Rows.Add(new Xlsx.Row(2, "纳税调整增加", N(r.AdjUp), "纳税调整减少", N(r.AdjDown)));
            sum.Rows.Add(new Xlsx.Row(2, "研发费用加计扣除", N(r.RdAdd), "纳税调整后所得", N(r.TaxedIncome)));
            sum.Rows.Add(new Xlsx.Row(2, "弥补以前年度亏损", N(r.LossUsed), "应纳税所得额", N(r.Taxable)));
            sum.Rows.Add(new Xlsx.Row(2, "应纳所得税额", N(r.TaxDue), "减免所得税额", N(r.Relief)));
            sum.Rows.Add(new Xlsx.Row(2, "实际应纳所得税额", N(r.TaxPayable), "已预缴", N(r.Prepaid)));
            sum.Rows.Add(new Xlsx.Row(2, "本年应补（退）", N(r.Settle), "适用优惠", r.ReliefKind));
            sum.Rows.Add(new Xlsx.Row(0, ""));
            var rowNote = new Xlsx.Row(3, "说明：行次按 A100000（33 行版）编排，仅供内部测算与底稿留档；各地电子税务局的填报口径如有微调，以系统提示为准。", "", "", "");
            rowNote.Height = 34;
            sum.Rows.Add(rowNote);
            sum.Rows.Add(new Xlsx.Row(3, "口径版本 " + TaxRules.Version + "；生成时间 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"), "", "", ""));
            sheets.Add(sum);

            var main = new Xlsx.Sheet("A100000主表");
            main.Widths = new[] { 8, 34, 20, 40 };
            main.Rows.Add(new Xlsx.Row(1, "行次", "项目", "金额（元）", "说明"));
            foreach (var cells in r.Rows) {
                // Emphasis is chosen by comparing label text, so renaming the taxable-income label
                // in BuildRows removes the highlight.
                main.Rows.Add(new Xlsx.Row(cells[1] == "应纳税所得额" ? 4 : 2, cells[0], cells[1], cells[2], cells[3]));
            }
            sheets.Add(main);

            var fei = new Xlsx.Sheet("A104000期间费用");
            fei.Widths = new[] { 30, 22, 44 };
            fei.Rows.Add(new Xlsx.Row(1, "项目", "金额（元）", "备注"));
            fei.Rows.Add(new Xlsx.Row(2, "销售费用", N(r.Sell), ""));
            // The expensed R&D note is capped at the admin expense, so it never shows more than
            // the admin total.
            fei.Rows.Add(new Xlsx.Row(2, "管理费用", N(r.Admin), "含费用化研发支出 " + N(Math.Min(r.Fin.RdCounted, r.Admin))));
            fei.Rows.Add(new Xlsx.Row(2, "财务费用", N(r.FinExp), ""));
            fei.Rows.Add(new Xlsx.Row(4, "合计", N(r.Sell + r.Admin + r.FinExp), ""));
            sheets.Add(fei);

            var adj = new Xlsx.Sheet("A105000纳税调整");
            adj.Widths = new[] { 4, 32, 16, 16, 16, 16, 34 };
            adj.Rows.Add(new Xlsx.Row(1, "序号", "项目", "账载金额", "税收金额", "调增", "调减", "依据"));
            int idx = 1;
            foreach (var a in r.TY.Adjs) adj.Rows.Add(new Xlsx.Row(2, (idx++).ToString(), a.Item, N(a.Book), N(a.Tax), N(a.Up), N(a.Down), a.Basis));
            adj.Rows.Add(new Xlsx.Row(4, "", "合计", "", "", N(r.AdjUp), N(r.AdjDown), ""));
            // The placeholder sits below the zero-valued total row when the ledger is empty.
            if (r.TY.Adjs.Count == 0) adj.Rows.Add(new Xlsx.Row(3, "", "暂无调整项。业务招待费、广告费、三项经费、公益性捐赠超限额的，要在「纳税调整」页登记。", "", "", "", "", ""));
            sheets.Add(adj);

            var los = new Xlsx.Sheet("A106000弥补亏损");
            los.Widths = new[] { 12, 20, 20, 20, 20, 22 };
            los.Rows.Add(new Xlsx.Row(1, "亏损年度", "可结转亏损额", "已弥补", "本年弥补", "结转以后年度", "结转期"));
            // Each loss row already has six cells, matching the six headers above.
            foreach (var c in r.LossRows) los.Rows.Add(new Xlsx.Row(2, c));
            if (r.LossRows.Count == 0) los.Rows.Add(new Xlsx.Row(3, "无以前年度亏损记录。", "", "", "", "", ""));
            sheets.Add(los);

            var rd = new Xlsx.Sheet("A107012研发加计");
            rd.Widths = new[] { 30, 22, 46 };
            rd.Rows.Add(new Xlsx.Row(1, "项目", "金额（元）", "说明"));
            // Only the final deduction row contains "加计扣除额", so it alone is emphasised.
            foreach (var c in r.RdRows) rd.Rows.Add(new Xlsx.Row(c[0].Contains("加计扣除额") ? 4 : 2, c[0], c[1], c[2]));
            sheets.Add(rd);

            var ht = new Xlsx.Sheet("A107041高企优惠");
            ht.Widths = new[] { 34, 24, 40 };
            ht.Rows.Add(new Xlsx.Row(1, "项目", "数值", "备注"));
            ht.Rows.Add(new Xlsx.Row(2, "本年是否适用高企15%", r.TY.HighTech ? "是" : "否", "资格有效期三年，跨年度要核证书"));
            ht.Rows.Add(new Xlsx.Row(2, "应纳税所得额", N(r.Taxable), ""));
            ht.Rows.Add(new Xlsx.Row(2, "按25%计算应纳", N(r.TaxDue), ""));
            ht.Rows.Add(new Xlsx.Row(2, "减免所得税额", N(r.Relief), r.ReliefKind));
            ht.Rows.Add(new Xlsx.Row(4, "实际应纳", N(r.TaxPayable), ""));
            sheets.Add(ht);

            var warn = new Xlsx.Sheet("风险扫描");
            warn.Widths = new[] { 8, 30, 74 };
            warn.Rows.Add(new Xlsx.Row(1, "级别", "问题", "说明"));
            foreach (var ar in r.Risks) warn.Rows.Add(new Xlsx.Row(2, ar.Mark, ar.Title, ar.Detail));
            sheets.Add(warn);

            var cmp = new Xlsx.Sheet("研发费三口径对照");
            cmp.Widths = new[] { 16, 34, 40, 44 };
            cmp.Rows.Add(new Xlsx.Row(1, "科目", "会计口径", "高企认定口径", "加计扣除口径"));
            // Compare is read as a two-dimensional table with four columns per row, one for each
            // header.
            for (int i = 0; i < TaxRules.Compare.GetLength(0); i++)
                cmp.Rows.Add(new Xlsx.Row(2, TaxRules.Compare[i, 0], TaxRules.Compare[i, 1], TaxRules.Compare[i, 2], TaxRules.Compare[i, 3]));
            sheets.Add(cmp);

            Xlsx.SaveSheets(path, sheets);
            files.Add(path);
            string pdf = Path.ChangeExtension(path, ".pdf");
            // PDF conversion errors are ignored. The PDF is listed only when conversion reports
            // success and the file exists, and the workbook is kept either way.
            try { if (Pdf.FromXlsx(path, pdf) && File.Exists(pdf)) files.Add(pdf); } catch { }
            return folder;
        }
    }
}
