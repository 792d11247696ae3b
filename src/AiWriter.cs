/*
 * Turns enterprise, project and product records into prompts that ask the model for
 * application-document prose, and returns the parsed fields. Each public method builds a labelled
 * prompt, names the JSON keys it expects, and passes both to Ask. Ask sends the prompt through
 * Ai.Chat with the shared Sys rules, cuts the JSON object out of the reply, and checks that every
 * expected key is present with at least 20 characters. If any check fails it returns null with err
 * set, so callers get either every field or none.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace GqDesk
{
    /// <summary>
    /// Holds the six sections returned by Rd, one per JSON key.
    /// </summary>
    public class AiRdText
    {
        public string Purpose;
        public string Content;
        public string Route;
        public string Result;
        public string KeyTech;
        public string Innovation;
    }

    public static class AiWriter
    {
        /// <summary>
        /// System prompt shared by every call. Its last rule asks for a bare JSON object, though
        /// Ask still tolerates the object being wrapped in other text.
        /// </summary>
        const string Sys =
            "你是高新技术企业认定申报材料的资深编写人，熟悉《高新技术企业认定管理办法》（国科发火〔2016〕32号）与《高新技术企业认定管理工作指引》。"
            + "写作规则：1）公文语体，第三人称，不出现“我司”“我们”“本公司认为”这类主观表达；"
            + "2）只写给定字段能支撑的内容，不得编造具体检测数值、客户名称、专利号、金额、人名、日期；"
            + "3）确有缺失的信息写（待补），不要用套话填空；"
            + "4）不使用 Markdown、不加标题编号、不用列表符号；技术内容一律成段叙述，禁止“名词短语＋句号”的罗列，禁止“一是……二是……三是……”式机械排比；"
            + "5）不要重复罗列给定数字，重点写做法、机制、判断依据；"
            + "6）禁用“填补空白、国内领先、行业领先、显著提升、全面提升”这类不可验证的表述，先进性只能用对比数据说明；"
            + "7）严格只输出一个 JSON 对象，不要解释、不要代码块围栏。";

        /// <summary>
        /// Blank inputs become a visible not-provided marker, so the model sees a gap rather than
        /// an empty label.
        /// </summary>
        private static string S(string s) { return string.IsNullOrWhiteSpace(s) ? "（未提供）" : s.Trim(); }
        /// <summary>
        /// Null-tolerant trim applied to returned values.
        /// </summary>
        private static string F(string s) { return s == null ? "" : s.Trim(); }

        /// <summary>研发项目“立项书第四部分”四段正文。失败返回 null。</summary>
        public static AiRdText Rd(Enterprise e, RdItem r, out string err)
        {
            err = "";
            // Amounts are sent in units of ten thousand with two decimals, so a budget of 125000
            // is written as 12.50. Zero or negative amounts, and a member count of zero, become
            // the not-provided marker.
            var prompt = "【企业】" + S(e.Name)
                + "\n【主营产品／服务】" + S(e.MainBiz)
                + "\n【技术领域】" + S(Fields.FullPath(e)) + "（" + S(Fields.Code(e)) + "）"
                + "\n【项目编号】" + S(r.Code) + "\n【项目名称】" + S(r.Name)
                + "\n【起止】" + S(r.StartDate) + " 至 " + S(r.EndDate) + "　状态：" + S(r.Status)
                + "\n【负责人】" + S(r.Leader) + "　参与人数：" + (r.Members > 0 ? r.Members + " 人" : "（未提供）")
                + "\n【预算】" + (r.Budget > 0 ? (r.Budget / 10000d).ToString("0.00") + " 万元" : "（未提供）")
                + "　【实际】" + (r.Cost > 0 ? (r.Cost / 10000d).ToString("0.00") + " 万元" : "（未提供）")
                + "\n【已有要点，可扩写但不得改变事实】"
                + "\n目的：" + S(r.Purpose) + "\n内容：" + S(r.Content) + "\n路线：" + S(r.Route)
                + "\n成果：" + S(r.Result) + "\n关键技术：" + S(r.KeyTech) + "\n创新点：" + S(r.Innovation)
                + "\n\n请按《研发项目立项书》九章骨架写正文，只返回 JSON："
                + "{\"purpose\":\"第二章 立项背景与目的\",\"content\":\"第三章 研究内容\",\"route\":\"第三章 技术路线\",\"result\":\"第五章 预期成果\",\"keytech\":\"第四章 关键技术\",\"innovation\":\"第四章 创新点\"}。"
                + "purpose 写 420—560 字，分三段、段间空一行：第一段行业现状与技术缺口，第二段企业现存的具体问题（带可核查的事实），第三段本项目要解决什么、达到什么程度（不写全面提升这类不可验收的话）；"
                + "content 300—450 字，按技术逻辑排序，写清每项做什么、怎么做、达到什么，可用空行分 3—4 段；"
                + "route 240—320 字，一段话总括从方案设计到中试验证的路径，不重复前文细节；"
                + "result 180—260 字，写清形成什么、以什么形式交付、以什么为完成标志，不编指标数值；"
                + "keytech 写 2—4 条，每条单独一行、行首不加序号，每条 60—110 字，写清与现有技术的差异及差异带来的效果；"
                + "innovation 写 2—4 条，每条单独一行、行首不加序号，每条 60—110 字。";
            // All six keys must come back. A missing or too-short value fails the whole call.
            var m = Ask(prompt, new[] { "purpose", "content", "route", "result", "keytech", "innovation" }, out err);
            if (m == null) return null;
            return new AiRdText
            {
                Purpose = m["purpose"], Content = m["content"], Route = m["route"],
                Result = m["result"], KeyTech = m["keytech"], Innovation = m["innovation"]
            };
        }

        /// <summary>产品说明书“产品简介与优势”一段。</summary>
        public static string Ps(Enterprise e, PsItem p, out string err)
        {
            err = "";
            // Income uses the same ten-thousand conversion.
            var prompt = "【企业】" + S(e.Name) + "\n【主营产品／服务】" + S(e.MainBiz)
                + "\n【技术领域】" + S(Fields.FullPath(e)) + "（" + S(Fields.Code(e)) + "）"
                + "\n【产品名称】" + S(p.Name) + "　【编号】" + S(p.Code)
                + "\n【对应研发项目】" + S(p.RdCodes)
                + "\n【上年度收入】" + (p.Income > 0 ? (p.Income / 10000d).ToString("0.00") + " 万元" : "（未提供）")
                + "\n【主要技术指标（原文）】" + S(p.Tech)
                + "\n【支撑知识产权】" + S(p.IpNames)
                + "\n【应用场景与客户】" + S(p.Customer)
                + "\n【已有简介】" + S(p.Intro)
                + "\n\n请写“产品简介与竞争优势”，只返回 JSON：{\"intro\":\"正文\"}。260—400 字："
                + "先说产品是什么、用在什么工况，再说与同类产品比在哪些指标上有优势（只能引用上面给出的指标，不得新增数值），最后说与研发项目、知识产权的对应关系。";
            var m = Ask(prompt, new[] { "intro" }, out err);
            if (m == null) return null;
            return m["intro"];
        }

        /// <summary>《研究开发活动说明》四节正文。</summary>
        public static string[] Org(Enterprise e, out string err)
        {
            err = "";
            // Totals research spend and revenue over the years Calc.Last3 returns, and product
            // income over every product.
            var last3 = Calc.Last3(e);
            double rdCount = 0, rev = 0;
            foreach (var f in last3) { rdCount += f.RdCounted; rev += f.Revenue; }
            double psSum = 0; foreach (var p in e.Pss) psSum += p.Income;
            // N2 rounds to two decimals with group separators for the current culture, so 12345678
            // becomes 1,234.57 under comma grouping.
            var prompt = "【企业】" + S(e.Name) + "　【成立】" + S(e.RegDate)
                + "\n【主营】" + S(e.MainBiz) + "　【领域】" + S(Fields.FullPath(e))
                + "\n【职工】" + e.StaffTotal + " 人　【科技人员】" + e.StaffTech + " 人"
                + "\n【近三年研发费用】" + (rdCount / 10000d).ToString("N2") + " 万元　【同期销售收入】" + (rev / 10000d).ToString("N2") + " 万元"
                + "\n【研发项目】" + e.Rds.Count + " 项　【知识产权】" + e.Ips.Count + " 项　【成果转化】" + Calc.DistinctTrans(e) + " 项"
                + "\n【高新技术产品收入】" + (psSum / 10000d).ToString("N2") + " 万元"
                + "\n\n请写研发组织管理水平的四项说明，只返回 JSON："
                + "{\"a\":\"研发组织管理制度\",\"b\":\"研发机构与研发条件\",\"c\":\"成果转化组织实施与激励\",\"d\":\"科技人员培养与激励\"}。"
                + "每项 260—380 字，各成一段（段内不要换行）。必须写出可核查的具体动作："
                + "谁审批、多久开一次会、辅助账怎么设科目、档案存几年、奖励按什么基数提取、培训经费怎么列支。"
                + "结合本企业主营产品与技术方向写，不要写通用模板话；企业规模小就写小规模下怎么落地，不要虚构部门和人数。";
            // The result order a, b, c, d matches the four sections named in the prompt.
            var m = Ask(prompt, new[] { "a", "b", "c", "d" }, out err);
            if (m == null) return null;
            return new[] { m["a"], m["b"], m["c"], m["d"] };
        }

        /// <summary>近三年研发活动开展情况说明（3段）。</summary>
        public static string[] Activity(Enterprise e, out string err)
        {
            err = "";
            var last3 = Calc.Last3(e);
            var sb = new StringBuilder();
            double rdAll = 0, revAll = 0;
            // Writes one line per year, pairing the yearly figures with the count and summed cost
            // of projects whose Year matches. Projects from other years add nothing to these
            // lines.
            foreach (var f in last3)
            {
                int cnt = 0; double cost = 0;
                foreach (var r in e.Rds) if (r.Year == f.Year) { cnt++; cost += r.Cost; }
                sb.AppendLine(f.Year + " 年：项目 " + cnt + " 个，研发费用计入额 " + (f.RdCounted / 10000d).ToString("N2")
                    + " 万元，销售收入 " + (f.Revenue / 10000d).ToString("N2") + " 万元，项目台账合计 " + (cost / 10000d).ToString("N2") + " 万元");
                rdAll += f.RdCounted; revAll += f.Revenue;
            }
            var rds = new StringBuilder();
            // Every project is listed, not only those within the three years.
            foreach (var r in e.Rds)
                rds.AppendLine("· " + S(r.Code) + " " + S(r.Name) + "（" + r.Year + "，" + S(r.Status) + "）");
            var prompt = "【企业】" + S(e.Name) + "　【主营】" + S(e.MainBiz) + "　【领域】" + S(Fields.FullPath(e))
                + "\n【分年度情况】\n" + sb.ToString() + "【项目清单】\n" + rds.ToString()
                + "【知识产权】" + e.Ips.Count + " 项　【成果转化】" + Calc.DistinctTrans(e) + " 项　【高新产品收入】" + (SumPs(e) / 10000d).ToString("N2") + " 万元"
                + "\n\n请写“近三年研发活动开展情况说明”的三段，只返回 JSON：{\"a\":\"总体情况\",\"b\":\"组织实施\",\"c\":\"成效与转化\"}。"
                + "a 220—320 字：说明研发方向如何由主营产品的技术问题决定，不要只罗列数字；"
                + "b 240—340 字：写立项、过程跟踪、结题验收、辅助账归集的实际做法；"
                + "c 200—300 字：写成果如何变成产品与收入，指出研发费用年度波动的原因（只能依据给定数据推断趋势，不得编造原因细节，缺依据写待补）。";
            var m = Ask(prompt, new[] { "a", "b", "c" }, out err);
            if (m == null) return null;
            return new[] { m["a"], m["b"], m["c"] };
        }

        /// <summary>
        /// Gives the same total as the product-income loop in Org.
        /// </summary>
        private static double SumPs(Enterprise e)
        {
            double t = 0; foreach (var p in e.Pss) t += p.Income; return t;
        }

        // ---------- 调用与解析 ----------

        private static Dictionary<string, string> Ask(string user, string[] keys, out string err)
        {
            err = "";
            // When the call itself fails, Chat's error passes through unchanged.
            var txt = Ai.Chat(Sys, user, out err);
            if (txt == null) return null;
            // 容错：去掉可能的围栏与前后废话
            int i = txt.IndexOf('{'), j = txt.LastIndexOf('}');
            // Takes the span from the first '{' to the last '}', so a reply wrapped in a code
            // fence or preceded by extra text still parses. A reply without a brace pair in that
            // order fails here.
            if (i < 0 || j <= i) { err = "模型返回的不是 JSON 对象"; return null; }
            var body = txt.Substring(i, j - i + 1);
            try
            {
                var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
                var obj = js.Deserialize<Dictionary<string, object>>(body);
                if (obj == null) { err = "JSON 解析为空"; return null; }
                var o = new Dictionary<string, string>();
                // Keys are checked in the given order, and the first missing, null or short one is
                // reported. Text shorter than 20 characters after trimming is rejected.
                foreach (var k in keys)
                {
                    object v;
                    if (!obj.TryGetValue(k, out v) || v == null) { err = "缺少字段 " + k; return null; }
                    var s = F(v.ToString());
                    if (s.Length < 20) { err = "字段 " + k + " 内容过短"; return null; }
                    o[k] = s;
                }
                return o;
            }
            catch (Exception ex) { err = "JSON 解析失败：" + ex.Message; return null; }
        }
    }
}
