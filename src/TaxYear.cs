/*
 * Defines the data for one tax-year calculation. TaxYear carries the per-year inputs: flags,
 * prepaid amount, note, adjustment rows and loss rows. TaxResult gathers the income-statement
 * figures, adjustment totals and computed tax amounts, plus a list of TaxRisk warnings and several
 * lists of string-array rows. These types hold state only and perform no calculation themselves.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace GqDesk
{
    /// <summary>
    /// 单个纳税年度的调节填报。
    /// </summary>
    public class TaxYear
    {
        int _year;
        bool _highTech;
        bool _chip;
        bool _negativeList;
        bool _smallBiz;
        double _prepaid;
        string _note;
        List<TaxAdj> _adjs;
        List<LossRow> _losses;

        public int Year { get { return _year; } set { _year = value; } }
        public bool HighTech { get { return _highTech; } set { _highTech = value; } }
        public bool Chip { get { return _chip; } set { _chip = value; } }
        public bool NegativeList { get { return _negativeList; } set { _negativeList = value; } }
        public bool SmallBiz { get { return _smallBiz; } set { _smallBiz = value; } }
        public double Prepaid { get { return _prepaid; } set { _prepaid = value; } }
        public string Note { get { return _note; } set { _note = value; } }
        public List<TaxAdj> Adjs
        {
            get { return _adjs; }
            set { _adjs = value; }
        }
        public List<LossRow> Losses
        {
            get { return _losses; }
            set { _losses = value; }
        }

        /// <summary>
        /// Starts both lists empty and Note as an empty string, so rows can be appended to a new
        /// year and its note read without null checks. The public setters can still replace these
        /// with null later.
        /// </summary>
        public TaxYear()
        {
            Adjs = new List<TaxAdj>();
            Losses = new List<LossRow>();
            Note = "";
        }
    }

    /// <summary>单条预警：红叉 / 黄叉 / 绿勾。</summary>
    public class TaxRisk
    {
        public int Level;      // 0=fail 红叉, 1=warn 黄叉, 2=pass 绿勾
        public string Title;
        public string Detail;

        public TaxRisk(int lv, string t, string d)
        {
            Level = lv;
            Title = t;
            Detail = d;
        }

        public string Mark
        {
            // Only levels 0 and 1 get their own marks. Any other value, such as 3 or -1, falls
            // through to the green pass mark.
            get { return Level == 0 ? "[红]" : (Level == 1 ? "[黄]" : "[绿]"); }
        }
    }

    /// <summary>
    /// 一次测算的完整结果。
    /// </summary>
    public class TaxResult
    {
        public Enterprise Ent;
        public FinYear Fin;
        public int FinYearUsed;
        public TaxYear TY;
        public int Year;

        // —— 利润表 ——
        public double Rev;
        public double Cost;
        public double TaxSur;
        public double Sell;
        public double Admin;
        public double FinExp;
        public double AssetImp;
        public double InvInc;
        public double OpProfit;
        public double NonOpInc;
        public double NonOpExp;
        public double ProfitTotal;

        // —— 预汇算调节 ——
        public double AdjUp;      // 调增合计
        public double AdjDown;    // 调减合计
        public double RdBase;
        public double RdAdd;
        public double RdOtherCap;
        public double RdOtherAllow;
        public double TaxedIncome;
        public double LossUsed;
        public double Taxable;    // 应纳税所得额
        public double Rate;       // 适用税率
        public double TaxDue;     // 应纳税额
        public double Relief;     // 可享减免/抵免
        public double TaxPayable;
        public double Prepaid;    // 已预缴
        public double Settle;
        public string ReliefKind;

        /// <summary>
        /// A result counts as usable whenever a financial year is attached. TY, Ent and the numeric
        /// fields play no part in this check.
        /// </summary>
        public bool Ok { get { return Fin != null; } }
        /// <summary>
        /// Each result gets its own empty lists, so warnings and rows never leak between instances.
        /// </summary>
        public List<TaxRisk> Risks = new List<TaxRisk>();
        public List<string[]> Rows = new List<string[]>();
        public List<string[]> RdRows = new List<string[]>();
        public List<string[]> LossRows = new List<string[]>();
    }
}
