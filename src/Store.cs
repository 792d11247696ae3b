/*
 * Keeps the tool's data as files under one root folder: one JSON file per enterprise, a JSON
 * account list with salted PBKDF2 hashes, a tab-separated audit log, and a recycle folder that
 * receives deleted records together with their material folders. Enterprise saves write a
 * temporary file that then replaces the old one, and saves and deletes append a log line under
 * CurrentUser. Sync reads a local config naming a manifest URL, fetches it, and installs changed
 * rule and genre packages only from the manifest's host, checking an optional SHA-256 first. A
 * newer application version is only reported in the result message. ManifestUrl stays empty until
 * Init or SaveManifest sets it, and CheckRules then reports that no source is configured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Runtime;
using System.Web.Script.Serialization;

namespace GqDesk
{
  // ===================== 本地存储 =====================
  public static class Store
  {
    /// <summary>
    /// Root is resolved once, when Store is first used; every path below derives from it, so
    /// changing GQ_DATA_ROOT later has no effect on the running process.
    /// </summary>
    public static readonly string Root = ResolveRoot();
    public static readonly string DataDir = Path.Combine(Root, "数据");
    public static readonly string EntDir = Path.Combine(DataDir, "enterprises");
    public static readonly string OutDir = Path.Combine(Root, "出稿");
    public static readonly string RecycleDir = Path.Combine(Root, "回收站");
    public static readonly string LogFile = Path.Combine(DataDir, "logs.txt");
    public static readonly string AccountFile = Path.Combine(DataDir, "accounts.json");

    /// <summary>
    /// Written into audit lines by Save, Delete and the rule update in Sync; stays empty until
    /// something assigns it.
    /// </summary>
    public static string CurrentUser = "";
    public static string CurrentRole = "";

    /// <summary>
    /// Each row pairs a numbered material label with a description of what belongs under it; the
    /// two-digit prefix keeps the labels in order when sorted as text.
    /// </summary>
    public static readonly string[][] MatTemplate = new string[][] {
      new string[]{"01 申请书", "高新技术企业认定申请书（认定管理工作网生成打印）"},
      new string[]{"02 营业执照", "加盖公章的营业执照"},
      new string[]{"03 申请书封皮", "工作网生成打印的申请书封皮，法定代表人签字并盖企业公章"},
      new string[]{"04 知识产权", "逐项填写：知识产权证书及最近一次缴费证明、授权通知书及缴费收据、技术水平证明、变更证明；纸件目录编号须与《知识产权汇总表》一致"},
      new string[]{"05 人员", "职工和科技人员情况说明（在职、兼职、临时聘用人数与学历结构）、人员花名册、科技人员参保证明或其他劳动关系证明"},
      new string[]{"06 研发活动RD", "近三年研发活动佐证：科技项目立项报告、结题报告或验收报告、委托或合作开发协议"},
      new string[]{"07 研发费专项报告", "近三年研发费用专项审计或鉴证报告（赋码）：研发项目情况表、支出汇总表、结构明细表及编制说明，研发经费辅助账建立与执行情况说明，中介资质，双方承诺书"},
      new string[]{"08 高新产品PS", "上年度高新产品（服务）佐证：关键技术和技术指标说明、生产批文、认证认可与资质证书、产品质量检验报告、用户使用报告、销售发票"},
      new string[]{"09 高新收入报告", "近一年高新产品（服务）收入专项审计或鉴证报告（赋码）：收入明细表及编制说明，中介资质，双方承诺书"},
      new string[]{"10 成果转化", "转化结果证明：新产品（生产许可、销售合同订单发票、检测报告、企业标准）、新服务、新设备、新技术应用、样品样机等"},
      new string[]{"11 组织管理", "四项制度文件（研发项目管理、研发费用财务管理、研发辅助账管理）；研发机构与产学研合作；成果转化激励与创新创业平台；人才培养与绩效考核"},
      new string[]{"12 标准", "参与国家标准或行业标准制定的证明（标准封面＋含企业名称页面），顺序与申请书《参与标准制定情况汇总表》一致"},
      new string[]{"13 财务审计", "近三年财务审计报表（赋码）：资产负债表、利润表、现金流量表及附注、财务情况说明书，中介资质"},
      new string[]{"14 纳税申报", "近三年企业所得税年度纳税申报表：填报表单、企业基础信息表、主表及附表"},
      new string[]{"15 承诺书", "法人签名并加盖公章的《证明事项告知承诺书》"},
      new string[]{"16 其他附件", "特殊领域行业许可文件、更名核准通知书、多权属人同意使用确认文件、近三年研发活动总体情况说明"},
    };

    static string ResolveRoot()
    {
      // The environment variable wins; otherwise the D drive is used when it exists, else the C
      // drive.
      var env = Environment.GetEnvironmentVariable("GQ_DATA_ROOT");
      if (!string.IsNullOrEmpty(env)) return env;
      return Directory.Exists("D:\\") ? "D:\\豆包\\高企工作台" : "C:\\豆包\\高企工作台";
    }

    public static void EnsureDirs()
    {
      // CreateDirectory does nothing for folders that already exist, so this is called before most
      // reads and writes; RecycleDir and the config folder are created only where they are needed.
      Directory.CreateDirectory(DataDir);
      Directory.CreateDirectory(EntDir);
      Directory.CreateDirectory(OutDir);
    }

    /// <summary>企业材料归档目录，如 D:\豆包\高企工作台\企业\甲酒店_ent_xxx，放进这家企业的材料自动落到这里</summary>
    public static string EntFolder(Enterprise e)
    {
      string n = e.Name ?? "未命名";
      // Invalid filename characters become underscores and the name is cut to 40 characters, so a
      // 50-character name keeps its first 40; the Id suffix keeps two enterprises with the same
      // name apart.
      foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
      if (n.Length > 40) n = n.Substring(0, 40);
      string dir = Path.Combine(Root, "企业", n + "_" + e.Id);
      // The folder is created on every call, so merely asking for the path creates it.
      Directory.CreateDirectory(dir);
      return dir;
    }

    static string EntFile(string id)
    {
      return Path.Combine(EntDir, id + ".json");
    }

    public static List<Enterprise> Enterprises()
    {
      EnsureDirs();
      var list = new List<Enterprise>();
      foreach (var f in Directory.GetFiles(EntDir, "*.json"))
      {
        // Files that fail to read or parse are skipped silently, so one bad record does not hide
        // the others.
        try { var e = Load(f); if (e != null) list.Add(e); }
        catch { }
      }
      // Compares b to a, so the list runs from the largest Created string to the smallest, which
      // is newest first when Created sorts as text.
      list.Sort((a, b) => string.Compare(b.Created, a.Created));
      return list;
    }

    /// <summary>按当前账号权限返回企业：管理员看全部，员工只看自己的</summary>
    public static List<Enterprise> EnterprisesFor(string user, string role)
    {
      var all = Enterprises();
      // The role is matched as an exact string; any other role, including an empty one, sees only
      // enterprises whose Owner equals the user.
      if (role == "管理员") return all;
      var mine = new List<Enterprise>();
      foreach (var e in all) if (e.Owner == user) mine.Add(e);
      return mine;
    }

    static Enterprise Load(string path)
    {
      var ser = new JavaScriptSerializer();
      // Raises the serializer's length limit to 64 MB; Save uses the same limit, so anything it
      // writes can be read back.
      ser.MaxJsonLength = 64 * 1024 * 1024;
      string txt = File.ReadAllText(path, Encoding.UTF8);
      var e = ser.Deserialize<Enterprise>(txt);
      if (e == null) return null;
      // Missing collections become empty ones so callers can iterate without null checks, and
      // records written before these fields existed still load.
      if (e.Fin == null) e.Fin = new List<FinYear>();
      if (e.Ips == null) e.Ips = new List<IpItem>();
      if (e.Trans == null) e.Trans = new List<TransItem>();
      if (e.Rds == null) e.Rds = new List<RdItem>();
      if (e.Pss == null) e.Pss = new List<PsItem>();
      if (e.Mats == null) e.Mats = new List<MatItem>();
      if (e.Staff == null) e.Staff = new List<StaffItem>();
      if (e.MainBiz == null) e.MainBiz = "";
      if (e.Org == null) e.Org = new Dictionary<string, double>();
      // Every key in Calc.OrgCaps gets an entry, defaulting to 0, before Fields.Migrate runs.
      foreach (var k in Calc.OrgCaps.Keys) if (!e.Org.ContainsKey(k)) e.Org[k] = 0;
      Fields.Migrate(e);
      return e;
    }

    public static Enterprise Get(string id)
    {
      string f = EntFile(id);
      // An unknown id returns null, but a file that exists and fails to parse still throws here,
      // unlike in Enterprises.
      return File.Exists(f) ? Load(f) : null;
    }

    public static void Save(Enterprise e)
    {
      EnsureDirs();
      var ser = new JavaScriptSerializer();
      ser.MaxJsonLength = 64 * 1024 * 1024;
      string txt = ser.Serialize(e);
      // The new text goes to a .tmp file first; if that write fails the existing record is
      // untouched, and only after it succeeds is the old file deleted and the .tmp moved into
      // place.
      string tmp = EntFile(e.Id) + ".tmp";
      // UTF8Encoding(true) writes a byte order mark, which ReadAllText with UTF-8 strips again on
      // load.
      File.WriteAllText(tmp, txt, new UTF8Encoding(true));
      if (File.Exists(EntFile(e.Id))) File.Delete(EntFile(e.Id));
      File.Move(tmp, EntFile(e.Id));
      Log(CurrentUser, "保存企业", e.Name);
    }

    public static void Delete(Enterprise e)
    {
      EnsureDirs();
      Directory.CreateDirectory(RecycleDir);
      string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
      // A timestamp to the second plus the cleaned name and the id gives each deletion its own
      // recycle subfolder, which receives the JSON record.
      string sub = Path.Combine(RecycleDir, stamp + "_" + Safe(e.Name) + "_" + e.Id);
      Directory.CreateDirectory(sub);
      if (File.Exists(EntFile(e.Id))) File.Move(EntFile(e.Id), Path.Combine(sub, e.Id + ".json"));
      // 企业材料夹一并进回收站，东西不会真丢
      string ef = EntFolder(e);
      // EntFolder creates the material folder when it is missing, so Exists is true here and even
      // an empty folder is moved; move failures such as a locked file are swallowed so the record
      // deletion still completes.
      try { if (Directory.Exists(ef)) Directory.Move(ef, Path.Combine(sub, "材料")); } catch { }
      Log(CurrentUser, "删除企业（进回收站）", e.Name);
    }

    static string Safe(string s)
    {
      // Unlike EntFolder, this keeps the full length and trims surrounding whitespace.
      if (string.IsNullOrEmpty(s)) return "未命名";
      foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
      return s.Trim();
    }

    // ---------- 账号与权限 ----------

    /// <summary>读账号库；首次使用自动建一个 admin 管理员账号（会强制改密）</summary>
    public static List<Account> Accounts()
    {
      EnsureDirs();
      var ser = new JavaScriptSerializer();
      if (!File.Exists(AccountFile))
      {
        // First run seeds a single active administrator flagged to change its password, and saves
        // it at once so later calls read the file.
        var seed = new List<Account>();
        var a = new Account();
        a.Name = "admin";
        a.Role = "管理员";
        a.Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        a.Active = true;
        a.MustChange = true;
        a.Salt = NewSalt();
        a.Hash = HashPw("Gq@2026", a.Salt);
        seed.Add(a);
        SaveAccounts(seed);
        return seed;
      }
      try
      {
        string txt = File.ReadAllText(AccountFile, Encoding.UTF8);
        // Text starting with '[' is read as a list; anything else is treated as one account
        // object. Any read or parse error yields an empty list, so Verify then rejects every login
        // and AccountExists reports false, and no new admin is seeded because the file exists.
        if (txt.TrimStart().StartsWith("[")) return ser.Deserialize<List<Account>>(txt) ?? new List<Account>();
        var one = ser.Deserialize<Account>(txt);
        var list = new List<Account>();
        if (one != null) list.Add(one);
        return list;
      }
      catch { return new List<Account>(); }
    }

    public static void SaveAccounts(List<Account> list)
    {
      EnsureDirs();
      var ser = new JavaScriptSerializer();
      // Overwrites the file directly rather than through a .tmp file as Save does.
      File.WriteAllText(AccountFile, ser.Serialize(list), new UTF8Encoding(true));
    }

    /// <summary>PBKDF2-SHA256 盐化哈希用的随机盐</summary>
    public static string NewSalt()
    {
      byte[] b = new byte[16];
      using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
      // 16 bytes from the cryptographic generator become 32 lowercase hex characters; HashPw turns
      // them back into bytes with HexToBytes.
      return BitConverter.ToString(b).Replace("-", "").ToLower();
    }

    public static string HashPw(string pw, string salt)
    {
      byte[] s = HexToBytes(salt);
      // PBKDF2 with SHA-256 and 200,000 iterations yields 32 bytes, written as 64 lowercase hex
      // characters; a null password is hashed as empty. Changing the iteration count or output
      // length would make every stored hash stop matching.
      using (var k = new Rfc2898DeriveBytes(pw ?? "", s, 200000, HashAlgorithmName.SHA256))
      {
        return BitConverter.ToString(k.GetBytes(32)).Replace("-", "").ToLower();
      }
    }

    static byte[] HexToBytes(string hex)
    {
      // Each pair of hex characters becomes one byte; an odd trailing character is dropped and
      // non-hex text throws.
      byte[] b = new byte[hex.Length / 2];
      for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
      return b;
    }

    public static Account Verify(string name, string pw)
    {
      foreach (var a in Accounts())
      {
        // Inactive accounts are skipped, and the first active account with this name decides the
        // result: a wrong password returns null without looking further.
        if (a.Name == name && a.Active)
        {
          if (a.Hash == HashPw(pw, a.Salt)) return a;
          return null;
        }
      }
      return null;
    }

    public static bool AccountExists(string name)
    {
      // Inactive accounts count too, so a disabled name is still reported as taken.
      foreach (var a in Accounts()) if (a.Name == name) return true;
      return false;
    }

    // ---------- 审计日志 ----------

    public static void Log(string user, string action, string detail)
    {
      try
      {
        EnsureDirs();
        // Each line holds the timestamp, user, action and detail separated by tabs; a null user is
        // written as "-".
        string line = string.Format("{0}\t{1}\t{2}\t{3}",
          DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), user ?? "-", action, detail ?? "");
        // Any failure is swallowed, so an unwritable log never breaks the action being logged.
        File.AppendAllText(LogFile, line + Environment.NewLine, new UTF8Encoding(true));
      }
      catch { }
    }

    public static string TailLog(int lines)
    {
      if (!File.Exists(LogFile)) return "";
      string[] all = File.ReadAllLines(LogFile, Encoding.UTF8);
      int start = Math.Max(0, all.Length - lines);
      var sb = new StringBuilder();
      for (int i = all.Length - 1; i >= start; i--) sb.AppendLine(all[i].Replace("\t", "  "));
      return sb.ToString();
    }
  }

  // ===================== 远端同步 =====================
  //   1. 只接清单所在域名下的规则包和体裁包。
  //   2. 给了 SHA256 就先算，对不上就丢掉这一版。
  //   3. 落盘走 .tmp 再替换，不会留半截文件。
  //   4. 应用本身的更新只通知，不自动下载覆盖。
  public static class Sync
  {
    /// <summary>
    /// Sent in the User-Agent header and compared segment by segment against the manifest's
    /// appVersion in AppNewer.
    /// </summary>
    public const string AppVersion = "0.6.0";

    /// <summary>清单地址；平时从 数据\配置\sync.json 读，留空就关远端</summary>
    public static string ManifestUrl = "";
    /// <summary>是否自动检查，默认开</summary>
    public static bool AutoCheck = true;
    /// <summary>
    /// Replaced by the saved timestamp in Init and by the current time after each CheckRules
    /// attempt.
    /// </summary>
    public static string LastCheck = "从未检查";
    public static string LastResult = "";

    static Sync()
    {
      try
      {
        // Adds TLS 1.2 and 1.1 to the process-wide protocol set before this class makes any
        // request; a failure here is ignored.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11;
      }
      catch { }
    }

    public static string ConfDir { get { return Path.Combine(Store.DataDir, "配置"); } }
    public static string ConfFile { get { return Path.Combine(ConfDir, "sync.json"); } }
    public static string StateFile { get { return Path.Combine(ConfDir, "sync-state.json"); } }
    public static string RuleDir { get { return Path.Combine(Store.DataDir, "规则"); } }

    public static void Init()
    {
      try
      {
        if (!Directory.Exists(ConfDir)) Directory.CreateDirectory(ConfDir);
        // A missing config is created with an empty manifest, which leaves Configured false and
        // keeps the program offline.
        if (!File.Exists(ConfFile))
        {
          // 建一份空模板，填了 manifest 才会联网
          File.WriteAllText(ConfFile,
            "{\r\n  \"manifest\": \"\",\r\n  \"autoCheck\": true,\r\n  \"note\": \"manifest 填云端清单地址；留空＝纯离线，程序照常用\"\r\n}\r\n",
            new UTF8Encoding(false));
        }
        var ser = new JavaScriptSerializer();
        var m = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(ConfFile, Encoding.UTF8));
        if (m != null)
        {
          object v;
          if (m.TryGetValue("manifest", out v) && v != null) ManifestUrl = v.ToString().Trim();
          if (m.TryGetValue("autoCheck", out v) && v != null)
            AutoCheck = !String.Equals(v.ToString(), "false", StringComparison.OrdinalIgnoreCase);
        }
        string env = Environment.GetEnvironmentVariable("GQ_SYNC_URL");
        // GQ_SYNC_URL overrides the file, including anything SaveManifest wrote.
        if (!string.IsNullOrEmpty(env)) ManifestUrl = env.Trim();

        if (File.Exists(StateFile))
        {
          var s = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(StateFile, Encoding.UTF8));
          object v;
          if (s != null && s.TryGetValue("lastCheck", out v) && v != null) LastCheck = v.ToString();
        }
      }
      catch { }
    }

    public static bool Configured { get { return ManifestUrl.Length > 8; } }

    /// <summary>设置里可以改清单地址，只给本机用</summary>
    public static bool SaveManifest(string url)
    {
      try
      {
        url = (url ?? "").Trim();
        if (url.Length > 0 && !url.StartsWith("http://") && !url.StartsWith("https://")) return false;
        if (!Directory.Exists(ConfDir)) Directory.CreateDirectory(ConfDir);
        string txt = "{\r\n  \"manifest\": \"" + url.Replace("\\", "\\\\").Replace("\"", "\\\"")
                   + "\",\r\n  \"autoCheck\": " + (AutoCheck ? "true" : "false")
                   + ",\r\n  \"note\": \"manifest 填云端清单地址；留空＝纯离线，程序照常用\"\r\n}\r\n";
        File.WriteAllText(ConfFile, txt, new UTF8Encoding(false));
        // The in-memory URL changes only after the file write succeeds.
        ManifestUrl = url;
        return true;
      }
      catch { return false; }
    }

    // ---------- 检查与拉取 ----------

    /// <summary>检查一次；有新规则就拉回来，新程序就留个提示；任何异常只写进结果，不弹窗打断</summary>
    public static bool CheckRules(out string message)
    {
      message = "";
      if (!Configured)
      {
        message = "未配置更新源（配置\\sync.json 里 manifest 留空），当前用本地规则，一切照常。";
        return false;
      }
      // The manifest's host matches itself, so this check only confirms the URL parses with an
      // http or https scheme.
      if (!Allowed(ManifestUrl)) { message = "更新源不在白名单内，已拒绝。"; return false; }
      try
      {
        // The manifest gets 8 seconds; packages below get 20.
        string txt = Get(ManifestUrl, 8000);
        var ser = new JavaScriptSerializer();
        var m = ser.Deserialize<Dictionary<string, object>>(txt);
        if (m == null) { message = "清单格式不对。"; return false; }

        string newRule = Str(m, "ruleVersion");
        string ruleUrl = Str(m, "ruleUrl");
        string ruleSha = Str(m, "sha256");
        string app = Str(m, "appVersion");
        string appUrl = Str(m, "appUrl");
        string newGenre = Str(m, "genreVersion");
        string genreUrl = Str(m, "genreUrl");
        string genreSha = Str(m, "genreSha256");

        bool changed = false;
        // The package is fetched whenever its version string differs from Rules.Version, not only
        // when it is higher.
        if (newRule.Length > 0 && ruleUrl.Length > 0 && newRule != Rules.Version)
        {
          if (!Allowed(ruleUrl)) { message = "规则包地址不在白名单内，已拒绝。"; return false; }
          byte[] blob = GetBytes(ruleUrl, 20000);
          string got = Sha256(blob);
          // The hash is compared only when the manifest supplies sha256, and it is computed over
          // the raw downloaded bytes, before decoding.
          if (ruleSha.Length > 0 && !String.Equals(got, ruleSha, StringComparison.OrdinalIgnoreCase))
          {
            message = "规则包校验不通过（SHA256 不符），已放弃这一版，继续用本地规则。";
            return false;
          }
          string json = new UTF8Encoding(false).GetString(blob);
          if (!Validate(json)) { message = "规则包内容非法，已放弃这一版。"; return false; }
          // 旧版留作 rule.prev.json，新版走 .tmp 落盘后立即重载
          if (!Directory.Exists(RuleDir)) Directory.CreateDirectory(RuleDir);
          string cur = Path.Combine(RuleDir, "rule.json");
          // Overwrites any earlier backup, so only one previous rule file is kept.
          if (File.Exists(cur)) File.Copy(cur, Path.Combine(RuleDir, "rule.prev.json"), true);
          string tmp = cur + ".tmp";
          File.WriteAllText(tmp, json, new UTF8Encoding(false));
          if (File.Exists(cur)) File.Delete(cur);
          File.Move(tmp, cur);
          // The file is replaced before Rules.Load runs, and Version and Note are read afterwards
          // for the log line and message.
          Rules.Load();
          Store.Log(Store.CurrentUser, "规则更新", Rules.Version + "：" + Rules.Note);
          changed = true;
          message = "规则已更新到 " + Rules.Version + "（" + Rules.Note + "）。";
        }
        // 体裁包同样先查地址、再对 SHA256，通过后才保存
        if (genreUrl.Length > 0 && newGenre.Length > 0 && newGenre != Genre.Version)
        {
          // GetBytes either returns data or throws, so null here means the host was not allowed.
          // Genre problems add to the message instead of returning, so an earlier rule update
          // still reports as changed.
          byte[] genreBlob = Allowed(genreUrl) ? GetBytes(genreUrl, 20000) : null;
          if (genreBlob == null) message = (message.Length > 0 ? message + "\n" : "") + "体裁包地址不在白名单内，已拒绝。";
          else if (genreSha.Length > 0 && !String.Equals(Sha256(genreBlob), genreSha, StringComparison.OrdinalIgnoreCase))
          { message = (message.Length > 0 ? message + "\n" : "") + "体裁包校验不通过，继续用本地这一版。"; }
          else
          {
            Genre.Save(new UTF8Encoding(false).GetString(genreBlob), newGenre);
            message = (message.Length > 0 ? message + "\n" : "") + "体裁已更新到 " + newGenre + "。";
            changed = true;
          }
        }
        // A newer program version is only reported; it does not set changed.
        if (app.Length > 0 && AppNewer(app))
        {
          message = (message.Length > 0 ? message + "\n" : "") + "程序本体有新版本 " + app
                  + (appUrl.Length > 0 ? "：" + appUrl : "") + "，装新安装包即可，数据不动。";
        }
        if (message.Length == 0) message = "已是最新（规则 " + Rules.Version + "，程序 " + AppVersion + "）。";
        LastCheck = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        LastResult = message;
        try
        {
          // The state JSON is built by hand: backslashes and quotes are escaped and line breaks
          // become spaces. Init reads back only lastCheck.
          File.WriteAllText(StateFile,
            "{\"lastCheck\":\"" + LastCheck + "\",\"lastResult\":\"" + message.Replace("\\","\\\\").Replace("\"","\\\"").Replace("\r"," ").Replace("\n"," ") + "\"}",
            new UTF8Encoding(false));
        }
        catch { }
        return changed;
      }
      catch (Exception e)
      {
        // Network, parse, file and size-limit errors all end here; this replaces any message built
        // so far and returns false, even if a package was already installed.
        message = "检查更新失败（" + e.Message + "），继续用本地规则，不影响干活。";
        LastCheck = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        LastResult = message;
        return false;
      }
    }

    // ---------- 白名单与校验 ----------

    /// <summary>逐段比版本号，判断云端程序版本是否比本地新</summary>
    static bool AppNewer(string v)
    {
      try
      {
        var p = v.Split('.');
        var c = AppVersion.Split('.');
        for (int i = 0; i < Math.Min(p.Length, c.Length); i++)
        {
          int a = int.Parse(p[i]), b = int.Parse(c[i]);
          if (a > b) return true;
          if (a < b) return false;
        }
        return p.Length > c.Length;
      }
      catch { return false; }
    }

    /// <summary>只认清单所在的域名，其余一律不拉</summary>
    static bool Allowed(string url)
    {
      try
      {
        var u = new Uri(url);
        if (u.Scheme != "http" && u.Scheme != "https") return false;
        if (!Configured) return false;
        var bk = new Uri(ManifestUrl);
        // Only the host is compared, ignoring case; the port and path may differ, while a
        // subdomain counts as a different host.
        return String.Equals(u.Host, bk.Host, StringComparison.OrdinalIgnoreCase);
      }
      catch { return false; }
    }

    /// <summary>规则包要么 Rules.Apply 通过，要么至少是带 version 的 JSON</summary>
    static bool Validate(string txt)
    {
      // Rules.Apply runs first; the parse-only check is reached only when it returns false.
      return Rules.Apply(txt) || TryParseOnly(txt);
    }

    static bool TryParseOnly(string txt)
    {
      try
      {
        var ser = new JavaScriptSerializer();
        var m = ser.Deserialize<Dictionary<string, object>>(txt);
        return m != null && m.ContainsKey("version");
      }
      catch { return false; }
    }

    // ---------- 网络 ----------

    static string Str(Dictionary<string, object> m, string k)
    {
      object v;
      // A missing or null key gives ""; other values go through ToString, so a numeric version 3
      // becomes "3".
      return m.TryGetValue(k, out v) && v != null ? v.ToString().Trim() : "";
    }

    static string Get(string url, int timeoutMs)
    {
      return Encoding.UTF8.GetString(GetBytes(url, timeoutMs));
    }

    /// <summary>拉字节版，算哈希靠这个，别拿字符串回转再算，那样二次编码会少字节</summary>
    static byte[] GetBytes(string url, int timeoutMs)
    {
      var req = (HttpWebRequest)WebRequest.Create(url);
      req.Method = "GET";
      req.Timeout = timeoutMs;
      req.ReadWriteTimeout = timeoutMs;
      req.UserAgent = "GaoQiDesk/" + AppVersion;
      // NoCacheNoStore bypasses local caches, so every check reaches the server.
      req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
      using (var resp = req.GetResponse())
      using (var st = resp.GetResponseStream())
      using (var ms = new MemoryStream())
      {
        byte[] buf = new byte[8192];
        int n;
        while ((n = st.Read(buf, 0, buf.Length)) > 0)
        {
          ms.Write(buf, 0, n);
          // Checked after each 8 KB read, so a download stops soon after passing 8 MB, and the
          // exception reaches CheckRules' catch.
          if (ms.Length > 8 * 1024 * 1024) throw new Exception("文件过大，已中止");
        }
        return ms.ToArray();
      }
    }

    public static string Sha256(byte[] data)
    {
      using (var h = SHA256.Create())
      {
        var bytes = h.ComputeHash(data);
        var sb = new StringBuilder();
        // Writes lowercase hex; CheckRules compares against the manifest value ignoring case.
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
      }
    }
  }
}
