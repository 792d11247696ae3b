/*
 * Answers tax questions from a local rule base and holds the numeric tax parameters that drive
 * them. Load is meant to run before any use: it overwrites eight of the static rates from tax.json
 * in Rules.Dir, or writes a default file on first run. Lookup matches a question against the Topic
 * keyword patterns and prints each matching heading, its rows from Basis and, when a computed
 * TaxResult is supplied, lines built from that company's figures. HtRdLine, HtRdLineText and
 * EntertainLine provide the threshold and entertainment calculations that Lookup prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace GqDesk {
    /// <summary>「财务与汇算」口径真源 + 文案与依据库
    /// 数值口径改附件的 json；文案与依据在程序里。
    /// 依据皆为公开可查的现行文件，本表为汇算辅助，不构成正式汇算结论。</summary>
    public static class TaxRules {

        // ============ 财务参数：口径变了才改这一段 ============
        public const string Version = "2026.12.1";

        /// <summary>
        /// These are mutable statics, not constants: Load replaces LegalRate, HighTechRate,
        /// AddRate, OutsourceRate, OtherCapAdd, OtherCapHighTech, LossYears and LossYearsHt from
        /// tax.json, while every other value here stays as initialised.
        /// </summary>
        public static double LegalRate      = 0.25;   // 法定企业所得税率
        public static double HighTechRate   = 0.15;   // 高企优惠税率
        public static double SmallRate      = 0.05;   // 小微实际税负
        public static double SmallCap       = 3000000;// 小微应纳所得额上限
        public static double AddRate        = 1.00;   // 一般行业加计扣除比例(2023.1.1起 100%)
        public static double AddRateChip    = 1.20;   // 集成电路/工业母机 120%(2023.1.1—2027.12.31 财〔2023〕44 号)
        public static double OutsourceRate  = 0.80;   // 委托外部研发按 80% 计入
        public static double OtherCapAdd    = 0.10;   // 其他相关费用限额占(五项之和÷(1-10%))(公告 2021年第28号)
        public static double OtherCapHighTech = 0.20;  // 高企：研发总费用 20% 口径(195号指引)
        public static double HtRdLow        = 0.05;   // 高企研发费占比门槛：最近一年销售<5000万
        public static double HtRdMid        = 0.04;   //  5000万—2亿
        public static double HtRdHigh       = 0.03;   //  >2亿
        /// <summary>
        /// These are the revenue boundaries for the three R&amp;D-ratio bands; HtRdLine and
        /// HtRdLineText both test them with &lt;=, so revenue exactly at a boundary falls into the
        /// lower band.
        /// </summary>
        public static double HtRdMidLine    = 50000000;
        public static double HtRdHighLine   = 200000000;
        public static double HtTechStaff    = 0.10;   // 科技人员占比门槛
        public static double HtPsIncome     = 0.60;   // 高企高新收入占比门槛
        public static double WelfareCap     = 0.14;   // 职工福利费
        public static double UnionCap       = 0.02;   // 工会经费
        public static double EduCap         = 0.08;   // 职工教育经费
        public static double EntertainCap   = 0.60;   // 业务招待费 发生额×60%后再与收入5‰孰低
        public static double EntertainRevCap= 0.005;  // 业务招待费 收入5‰
        public static double AdCap          = 0.15;   // 广告费/业务宣传费限额
        public static double AdCapSpecial   = 0.30;   // 化妆品/医药/饮料(不含酒)制造业(执行至2025年底)
        public static double DonateCap      = 0.12;   // 公益捐赠扣除比例
        /// <summary>
        /// Lookup picks between LossYears and LossYearsHt according to r.TY.HighTech.
        /// </summary>
        public static int    LossYears      = 5;      // 亏损结转一般
        public static int    LossYearsHt    = 10;     // 亏损结转 高企 科技型中小 集成电路/工业母机
        // 负面清单六行业不适用加计(按主营业务收入占比50%以上判定；口径行业名)
        public static string[] NegativeList = new string[]{"烟草制造业","住宿和餐饮业","批发和零售业",
          "房地产业","租赁和商务服务业","娱乐业"};

        // 研发口径对比表(会计 vs 税务 — 信息填报表)
        public static readonly string[,] Compare = new string[,]{
          {"人员人工","研发人员工资薪金、五险一金、外聘劳务费","同会计，含在职/兼职/临时聘用","直接从事研发人员工资薪金、五险一金、外聘研发人员劳务费"},
          {"直接投入","材料、燃料动力、试制费、检验费","含模具与工艺装备开发制造费、样品样机购置费、试制产品检验费","含模具工艺装备开发制造费、样品样机及一般测试手段购置费、试制产品检验费"},
          {"折旧","仪器设备折旧","含仪器、设备（不含房屋建筑物）","含仪器、设备（不含房屋建筑物）"},
          {"无形资产摊销","软件、专利权、非专利技术摊销","同上","同上"},
          {"设计/调试费","新产品设计费","单列「设计费用」「装备调试与试验费」两科目","并入「新产品设计费等」，不单列装备调试"},
          {"委托外部","按合同额计入","按实际发生额 80% 计入，委托境外不计入","按实际发生额 80% 计入，委托境外且不超过境内符合条件研发费 2/3 的部分可加计（财税〔2018〕64号）"},
          {"其他费用","据实列支","不超过研发总费用 20%（195号指引）","其他相关费用不超过 10%，全部项目统一计算（2021年第28号）：限额＝前五项之和÷(1-10%)×10%"},
          {"资本化","按准则资本化","资本化的按摊销额计入","形成无形资产的按成本 200% 摊销（2023年第7号）"}};
        // 依据(topic|书|条款)
        public static readonly string[,] Basis = new string[,]{
          {"加计扣除 100%","财政部 税务总局公告2023年第7号","自2023年1月1日起，未形成无形资产的按实际发生额100%加计扣除；形成无形资产的按成本200%摊销"},
          {"集成电路/工业母机 120%","财政部 税务总局等公告2023年第44号","2023.1.1—2027.12.31，未形成无形资产按120%加计，形成无形资产按220%摊销"},
          {"委托研发 80%","财税〔2015〕119号","委托外部机构或个人研发，按实际发生额80%计入委托方研发费用并计算加计扣除"},
          {"委托境外 2/3","财税〔2018〕64号","委托境外研发费用不超过境内符合条件研发费用三分之二的部分可加计扣除"},
          {"其他相关费用 10%","国家税务总局公告2021年第28号","全部研发项目统一计算限额，超过部分不得加计"},
          {"负面清单六行业","财税〔2015〕119号","烟草制造、住宿餐饮、批发零售、房地产、租赁商务服务、娱乐业不适用加计，按主营业务收入占比50%以上判定"},
          {"高企 15%","企业所得税法第二十八条","国家需要重点扶持的高新技术企业减按15%征收，资格有效期三年"},
          {"高企研发费占比","国科发火〔2016〕195号","最近一年销售收入<5000万不低于5%；5000万—2亿不低于4%；>2亿不低于3%"},
          {"亏损结转","企业所得税法第十八条；财税〔2018〕76号","一般5年；高企与科技型中小企业10年"},
          {"小微","财政部 税务总局公告2023年第12号","年应纳税所得额≤300万，减按25%计入应纳税所得额、按20%税率，实际税负5%，执行至2027年底"},
          {"三项经费","企业所得税法实施条例第四十至四十二条","福利费14%、工会经费2%、职工教育经费8%，超支部分福利费与教育经费可结转"},
          {"业务招待费","实施条例第四十三条","按发生额60%扣除，且最高不超过当年销售（营业）收入5‰"},
          {"广告费","实施条例第四十四条；2020年第43号","一般15%；化妆品制造与销售、医药制造、饮料制造（不含酒类）30%，该政策执行至2025年底"},
          {"公益性捐赠","企业所得税法第九条","不超过年度利润总额12%的部分扣除，超过部分准予结转三年"}};

        /// <summary>
        /// Each row holds a regex of question keywords, a heading and a comma-separated list of
        /// Basis topic keys. Lookup also compares the heading text literally to decide which
        /// company-specific line to add, so renaming a heading silently drops that line.
        /// </summary>
        static readonly string[][] Topic = {
          new[]{"加计|研发费用|加计扣除|能不能扣","研发费用加计扣除","加计扣除 100%"},
          new[]{"委外|委托|外部机构|境外","委托研发 80%","委托研发 80%,委托境外 2/3"},
          new[]{"其他|限额|10%|20%","其他相关费用 10%","其他相关费用 10%"},
          new[]{"负面|烟草|餐饮|零售|房地产|娱乐|租赁","负面清单六行业","负面清单六行业"},
          new[]{"高企|15%|优惠税率|所得税率","高企 15%","高企 15%"},
          new[]{"占比|5%|4%|3%|销售收入","高企研发费占比","高企研发费占比"},
          new[]{"亏损|弥补|结转","亏损结转","亏损结转"},
          new[]{"小微|300万|小型微利","小微","小微"},
          new[]{"招待","业务招待费","业务招待费"},
          new[]{"广告|宣传","广告费","广告费"},
          new[]{"捐赠|公益","公益性捐赠","公益性捐赠"},
          new[]{"福利|工会|教育经费|三项","三项经费","三项经费"},
          new[]{"芯片|集成电路|工业母机","集成电路 120%","集成电路/工业母机 120%"}
        };

        /// <summary>
        /// Uses the same boundaries as HtRdLine, but the band text is fixed wording, so it must be
        /// edited by hand if the line or rate fields change.
        /// </summary>
        public static string HtRdLineText(double revenue){
          // 返回当前收入适用的门槛文案
          if(revenue<=HtRdMidLine) return "最近一年销售收入 ≤5000万，门槛 5%";
          if(revenue<=HtRdHighLine) return "5000万—2亿，门槛 4%";
          return ">2亿，门槛 3%";
        }
        /// <summary>
        /// Example: revenue 120,000,000 is above 50,000,000 and at most 200,000,000, so the result
        /// is HtRdMid, 0.04.
        /// </summary>
        public static double HtRdLine(double revenue){
          // 返回当前收入适用的高企研发费占比门槛(比例)
          if(revenue<=HtRdMidLine) return HtRdLow;
          if(revenue<=HtRdHighLine) return HtRdMid;
          return HtRdHigh;
        }

        /// <summary>不超过研发总费用10%的项目统一限额：第1-5项之和÷(1-10%)×10%(2021年第28号)</summary>
        public static double OtherCapAddAmount(double firstFive){
          // A zero or negative sum of the first five items gives a cap of 0.
          if(firstFive<=0) return 0;
          // Example: first five items total 900,000 gives 900,000 ÷ 0.9 × 0.1 = 100,000 as the cap
          // for the other costs.
          return firstFive/(1-OtherCapAdd)*OtherCapAdd;
        }

        // ============ 读口径 tax.json（无则生成）============
        public static void Load(){
          // Any exception while reading or parsing is swallowed, and the fields keep whatever
          // values they already hold.
          try{
            string f=Path.Combine(Rules.Dir,"tax.json");
            // On first run the default file is written and the method returns without reading it,
            // so the built-in values stay in effect.
            if(!File.Exists(f)){ WriteDefault(f); return; }
            var ser=new JavaScriptSerializer();
            var d=ser.Deserialize<Dictionary<string,object>>(File.ReadAllText(f));
            if(d==null) return;
            // The "note" and "version" keys in the file are never read; only these eight keys are
            // applied.
            AddRate=Num(d,"addRate",AddRate);
            OutsourceRate=Num(d,"outsourceRate",OutsourceRate);
            OtherCapAdd=Num(d,"otherCapAdd",OtherCapAdd);
            OtherCapHighTech=Num(d,"otherCapHighTech",OtherCapHighTech);
            HighTechRate=Num(d,"highTechRate",HighTechRate);
            LegalRate=Num(d,"legalRate",LegalRate);
            // The cast truncates, so a value such as 5.9 becomes 5.
            LossYears=(int)Num(d,"lossYears",LossYears);
            LossYearsHt=(int)Num(d,"lossYearsHt",LossYearsHt);
          }catch{ /* 口径读不到就用内嵌默认 */ }
        }
        static double Num(Dictionary<string,object> d,string k,double def){
          object v;
          // A missing key or a null value keeps the current value.
          if(!d.TryGetValue(k,out v)||v==null) return def;
          // The serializer can return numbers as int or decimal, so the value goes through a
          // string. A non-numeric value falls back to the default.
          double x; return double.TryParse(Convert.ToString(v),out x)?x:def;
        }
        static void WriteDefault(string f){
          try{
            // Creates the folder first so that writing the file does not fail on a fresh install;
            // errors here are ignored as well.
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // The values written here match the field initialisers, so a freshly generated file
            // changes nothing.
            string js="{\n  \"note\": \"财务与汇算口径，改这里不用重装程序；数值口径变了才改，文案与依据在程序里\",\n  \"addRate\": 1.0,\n  \"outsourceRate\": 0.8,\n  \"otherCapAdd\": 0.10,\n  \"otherCapHighTech\": 0.20,\n  \"highTechRate\": 0.15,\n  \"legalRate\": 0.25,\n  \"lossYears\": 5,\n  \"lossYearsHt\": 10,\n  \"version\": \"2026.12.1\"\n}\n";
            File.WriteAllText(f,js);
          }catch{}
        }

        static string EntertainLine(TaxResult r){
          // 按当年台账计算的业务招待费超标提示
          double book=0;
          // Sums the book amount of every adjustment item whose name contains the entertainment
          // keyword, so several entertainment lines add together.
          if(r.TY!=null&&r.TY.Adjs!=null){ foreach(var a in r.TY.Adjs) if(a.Item!=null&&a.Item.Contains("招待")) book+=a.Book; }
          if(book<=0) return "本企业：台账里没登业务招待费，要算就把账载额填进「纳税调整与亏损」页。";
          // Example: book 100,000 and revenue 10,000,000 give 60,000 by the 60% rule and 50,000 by
          // the 5‰ rule. The smaller, 50,000, is allowed, and 50,000 must be added back.
          double six=book*EntertainCap, rev=r.Rev*EntertainRevCap, allow=Math.Min(six,rev), over=Math.Max(0,book-allow);
          return "本企业：账载 "+Tax.M(book)+" 元；按发生额 60% 得 "+Tax.M(six)+" 元，按收入 5‰ 得 "+Tax.M(rev)+" 元，孰低可扣 "+Tax.M(allow)+" 元，"+(over>0?"超限额 "+Tax.M(over)+" 元需调增。":"没超额，不用调。");
        }

        /// <summary>用户提问 → 规则文案 + 当次企业数字。
        /// 当前规则按公开可查的公告与规则形成本地辅助口径。</summary>
        public static string Lookup(string q,TaxResult r){
          var sb=new System.Text.StringBuilder();
          // A null question is treated as empty, which matches no pattern and leads to the help
          // text.
          if(q==null) q="";
          int hit=0;
          for(int i=0;i<Topic.Length;i++){
            // The patterns are unanchored, so any keyword appearing anywhere in the question
            // counts, and one question can hit several topics.
            if(!System.Text.RegularExpressions.Regex.IsMatch(q,Topic[i][0])) continue;
            hit++;
            sb.AppendLine("■ "+Topic[i][1]);
            // Every shown row has a third element; the fallback uses the heading itself as the
            // single key.
            string[] keys=Topic[i].Length>2?Topic[i][2].Split(','):new[]{Topic[i][1]};
            // The outer loop runs over Basis rows, so citations come out in Basis order rather
            // than key order.
            for(int n=0;n<Basis.GetLength(0);n++){
              foreach(string k in keys){
                if(Basis[n,0]==k) sb.AppendLine("　依据："+Basis[n,1]+"——"+Basis[n,2]);
              }
            }
            // Company figures are added only when a result exists and is marked Ok.
            if(Topic[i][1]=="研发费用加计扣除"&&r!=null&&r.Ok)
              sb.AppendLine("　本企业："+r.Year+" 年加计口径研发费 "+Tax.M(r.RdBase)+" 元，加计可扣 "+Tax.M(r.RdAdd)+" 元；其他相关费用已按限额 "+Tax.M(r.RdOtherCap)+" 元计。");
            if(Topic[i][1]=="高企 15%"&&r!=null&&r.Ok)
              sb.AppendLine("　本企业：应纳税所得额 "+Tax.M(r.Taxable)+" 元，按 "+((LegalRate*100).ToString("0"))+"% 算应纳 "+Tax.M(r.TaxDue)+" 元，减免 "+Tax.M(r.Relief)+" 元。");
            // The Revenue > 0 check prevents division by zero in the ratio.
            if(Topic[i][1]=="高企研发费占比"&&r!=null&&r.Ok&&r.Fin!=null&&r.Fin.Revenue>0)
              sb.AppendLine("　本企业：研发费占比 "+(r.Fin.RdCounted/r.Fin.Revenue*100).ToString("0.00")+"%，门槛 "+(HtRdLine(r.Fin.Revenue)*100).ToString("0")+"%（"+HtRdLineText(r.Fin.Revenue)+"）。");
            if(Topic[i][1]=="亏损结转"&&r!=null&&r.Ok)
              sb.AppendLine("　本企业：本年弥补 "+Tax.M(r.LossUsed)+" 元，可用结转年限 "+(r.TY.HighTech?LossYearsHt:LossYears)+" 年。");
            if(Topic[i][1]=="业务招待费"&&r!=null&&r.Ok)
              sb.AppendLine("　"+EntertainLine(r));
            sb.AppendLine();
            // Stops after three matched topics to keep the answer short.
            if(hit>=3) break;
          }
          // With no match, lists the topics the rule base can answer, plus a summary of the
          // current calculation when one is available.
          if(hit==0){
            sb.AppendLine("规则库里没有直接对上这条问题。能直接答的方向有：");
            sb.AppendLine("· 研发费用能不能加计、加计多少（100%／120%／委外 80%／其他费用 10% 限额）");
            sb.AppendLine("· 高企 15% 与研发加计怎么叠、资格年度怎么算");
            sb.AppendLine("· 亏损结转几年、本年能补多少");
            sb.AppendLine("· 招待费、广告费、三项经费、捐赠的超限额调整");
            sb.AppendLine("· 小微与高企哪个更省（只能择优，不能叠加）");
            if(r!=null&&r.Ok){
              sb.AppendLine();
              sb.AppendLine("本次测算："+r.Year+" 年利润总额 "+Tax.M(r.ProfitTotal)+" 元，加计 "+Tax.M(r.RdAdd)+" 元，应纳税所得额 "+Tax.M(r.Taxable)+" 元，应补（退）"+Tax.M(r.Settle)+" 元。");
            }
          }
          // Removes the blank line appended after the last topic.
          return sb.ToString().TrimEnd();
        }
    }
}
