/*
 * Plain records for one enterprise: finance years, IP items, achievement transfers, R&D projects,
 * PS products, the material checklist and the R&D staff roster, with amounts in yuan. FinYear also
 * derives sales revenue and the R&D totals that Calc reads. These derived properties carry
 * ScriptIgnore, so JavaScriptSerializer leaves them out and they are always recomputed from the
 * stored items.
 */
using System.Web.Script.Serialization;

namespace GqDesk {
  /// 一个会计年度的财务与研发费（元）。
  public class FinYear {
    public int Year { get; set; }
    public double MainRev { get; set; }
    public double OtherRev { get; set; }
    public double TotalIncome { get; set; }     // 收入总额（录入）
    /// <summary>
    /// Subtracted from TotalIncome to form the basis of the high-tech income gate.
    /// </summary>
    public double Taxfree { get; set; }
    /// <summary>
    /// Net assets of the three years drive one of the two growth rates.
    /// </summary>
    public double NetAssets { get; set; }
    public double TotalAssets { get; set; }
    public double Cost { get; set; }
    public double TaxSur { get; set; }
    public double SellExp { get; set; }
    public double AdminExp { get; set; }
    public double FinExp { get; set; }
    public double AssetImp { get; set; }
    public double InvInc { get; set; }
    public double NonOpInc { get; set; }
    public double NonOpExp { get; set; }
    public double IncomeTaxPaid { get; set; }
    public double ProfitTotal { get; set; }     // 旧档案带的利润总额
    // ---- 研发费八科目 + 境内 ----
    public double RdPerson { get; set; }
    public double RdDirect { get; set; }
    public double RdDepr { get; set; }
    public double RdIntang { get; set; }
    public double RdDesign { get; set; }
    public double RdDebug { get; set; }
    public double RdOutsource { get; set; }
    public double RdOther { get; set; }
    /// <summary>
    /// Compared with the counted total (RdCounted), not with RdActual.
    /// </summary>
    public double RdDomestic { get; set; }

    /// 销售收入＝主营＋其他
    [ScriptIgnore] public double Revenue { get { return MainRev + OtherRev; } }
    /// 八科目实际发生额
    [ScriptIgnore] public double RdActual { get { return RdPerson + RdDirect + RdDepr + RdIntang + RdDesign + RdDebug + RdOutsource + RdOther; } }
    /// 认定口径：委托外部按 80% 计；其他费用不超过研发总额的 20%
    [ScriptIgnore] public double RdCounted { get { return RestCounted + RdOtherCounted; } }
    /// 其他费用的计入额：限额＝其余计入额÷(1−20%)×20%
    [ScriptIgnore] public double RdOtherCounted {
      // The cap keeps other costs to at most OtherCap of the counted total. With the other items
      // counted at 400 and OtherCap 0.2, the cap is 400 × 0.2 / 0.8 = 100, which is 20% of 500. An
      // OtherCap of 1 or more means no cap, which also keeps the formula from dividing by zero or
      // a negative.
      get { return Rules.OtherCap >= 1 ? RdOther : System.Math.Min(RdOther, RestCounted * Rules.OtherCap / (1 - Rules.OtherCap)); }
    }
    /// <summary>
    /// Outsourcing is scaled by Rules.OutsourceRate. Other costs are left out so the cap above is
    /// based only on the remaining items.
    /// </summary>
    double RestCounted { get { return RdPerson + RdDirect + RdDepr + RdIntang + RdDesign + RdDebug + RdOutsource * Rules.OutsourceRate; } }
  }
  /// <summary>
  /// Calc counts any Kind other than "I" as class II.
  /// </summary>
  public class IpItem {
    public string Kind { get; set; }        // "I" / "II"
    public string Name { get; set; }
    public string Number { get; set; }
    public string GrantDate { get; set; }
    public string OwnerName { get; set; }
    public bool UsedBefore { get; set; }    // Ⅱ类已在别处用过
    public bool IsStd { get; set; }         // 参与标准制定
    public string Note { get; set; }
  }
  public class TransItem {
    public int Year { get; set; }
    /// <summary>
    /// Calc matches transfers by this name, trimmed and case-insensitive, so one achievement listed
    /// in several years counts once.
    /// </summary>
    public string Name { get; set; }
    public string Way { get; set; }
    public string Product { get; set; }
    public string Note { get; set; }
  }
  /// 研发项目（RD），金额为元。
  public class RdItem {
    public int Year { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string Dept { get; set; }
    public string StartDate { get; set; }
    public string EndDate { get; set; }
    public string Leader { get; set; }
    public int Members { get; set; }
    public double Budget { get; set; }
    /// <summary>
    /// Summed per Year by Calc's audit and compared with FinYear.RdActual.
    /// </summary>
    public double Cost { get; set; }
    public string Status { get; set; }
    public string Deliver { get; set; }
    public string DoneMark { get; set; }
    public int PatentPlan { get; set; }
    public int PatentInv { get; set; }
    public string Purpose { get; set; }
    public string Content { get; set; }
    public string Route { get; set; }
    public string KeyTech { get; set; }      // 一行一条
    public string Innovation { get; set; }   // 一行一条
    public string Indicators { get; set; }   // 一行一项，列用 | 隔开
    public string Stages { get; set; }
    public string Form { get; set; }
    public string Annex { get; set; }
    public string Result { get; set; }
    public string Note { get; set; }
  }
  /// 高新技术产品（服务）PS，收入为元。
  public class PsItem {
    public int Year { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Summed by Year and compared with that finance year's revenue and income basis.
    /// </summary>
    public double Income { get; set; }
    public string RdCodes { get; set; }
    public string Tech { get; set; }
    public string IpNames { get; set; }
    public string Customer { get; set; }
    public string Intro { get; set; }
    public string Note { get; set; }
  }
  /// 材料清单一项：有 / 缺。
  public class MatItem {
    public string Cat { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// Calc counts an item as present only when this is exactly "有".
    /// </summary>
    public string Status { get; set; }
    public string Path { get; set; }        // 相对 Store.Root，多个用“；”隔开
    public string Note { get; set; }
    /// <summary>
    /// New items start as missing, so only items explicitly marked present count as ready.
    /// </summary>
    public MatItem() { Status = "缺"; }
  }
  /// 研发人员名册一行。
  public class StaffItem {
    public string Name { get; set; }
    public string Post { get; set; }
    public string Edu { get; set; }
    public string Title { get; set; }
    public string JoinDate { get; set; }
    /// <summary>
    /// Calc sums this over the roster and divides by 12 to compare with the enterprise's tech staff
    /// count.
    /// </summary>
    public double Months { get; set; }
    public string Projects { get; set; }
    public int Share { get; set; }
    public string ShareMap { get; set; }    // RD01:60,RD02:40
    public string Note { get; set; }
  }
}
