using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PaddleOCRSharp;

namespace GqDesk {
  /// 统一填报底座：企业基本信息、各类台账以及评分项的实值。
  public class Enterprise {
    // ---- 基本信息 ----
    public string Id { get; set; }
    public string Name { get; set; }
    public string Credit { get; set; }
    public string RegDate { get; set; }
    public string Addr { get; set; }
    public string Contact { get; set; }
    public string Phone { get; set; }
    public string Field1 { get; set; }
    public string Field2 { get; set; }
    public string Field3 { get; set; }
    public int StaffTotal { get; set; }
    public int StaffTech { get; set; }
    public string Owner { get; set; }
    public string Stage { get; set; }       // 新建时为"建档"
    public int Year { get; set; }           // 基准年度
    public bool ComplianceOk { get; set; }  // 符合性条件是否通过
    public string Memo { get; set; }
    public string Created { get; set; }

    public List<FinYear> Fin { get; set; }
    public List<IpItem> Ips { get; set; }
    public List<TransItem> Trans { get; set; }
    public List<RdItem> Rds { get; set; }
    public List<PsItem> Pss { get; set; }
    public List<MatItem> Mats { get; set; }       // 附件材料台账
    public List<StaffItem> Staff { get; set; }
    public List<TaxYear> Tax { get; set; }

    // 评分项的实值，键与 Calc.OrgCaps 对齐
    public Dictionary<string, double> Org { get; set; }
    public string MainBiz { get; set; }

    /// <summary>
    /// Every list starts empty rather than null and Org starts with no keys. ComplianceOk starts
    /// true. MainBiz and the three Field values start as empty strings.
    /// </summary>
    public Enterprise() {
      Fin = new List<FinYear>(); Ips = new List<IpItem>(); Trans = new List<TransItem>();
      Rds = new List<RdItem>(); Pss = new List<PsItem>(); Mats = new List<MatItem>();
      Staff = new List<StaffItem>(); Tax = new List<TaxYear>();
      Org = new Dictionary<string, double>();
      MainBiz = "";
      ComplianceOk = true;
      Stage = "建档"; Field1 = ""; Field2 = ""; Field3 = "";
    }
    public static Enterprise New(string owner) {
      Enterprise e = new Enterprise();
      // The Id is a 14-digit local timestamp to the second, followed by the first 4 hex characters
      // of a new GUID. Two records created in the same second differ only in those 4 characters.
      e.Id = DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N").Substring(0, 4);
      e.Owner = owner;
      e.Year = DateTime.Now.Year;
      e.Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
      // Each key of Calc.OrgCaps gets a 0 entry, so a record made through New already holds every
      // score key before anything is filled in.
      foreach (string k in Calc.OrgCaps.Keys) e.Org[k] = 0;
      // Each template row adds one material item, taking its first element as Cat and its second
      // as Name.
      foreach (string[] m in Store.MatTemplate) e.Mats.Add(new MatItem { Cat = m[0], Name = m[1] });
      return e;
    }
  }
  /// <summary>账号。</summary>
  public class Account {
    public string Name { get; set; }
    public string Salt { get; set; }
    public string Hash { get; set; }
    public string Role { get; set; }
    public string Created { get; set; }
    public bool Active { get; set; }
    public bool MustChange { get; set; }      // 下次登录必须改密
  }
  public class Gate {
    public int No; public string Name;
    public string Need, Actual;
    public bool Ok; public string Note;
  }
  public class CheckResult {
    public Enterprise Ent;
    public double IpScore, TransScore, OrgScore, GrowthScore, Total;
    public string IpLabel, TransLabel, GrowthLabel;
    public List<Gate> Gates = new List<Gate>();
    public List<Gate> Fails = new List<Gate>();
    public List<string> Audit = new List<string>();
    /// <summary>
    /// Ok depends only on Fails being empty. Gates is a separate list and has no effect on it.
    /// </summary>
    public bool Ok { get { return Fails.Count == 0; } }
  }
  /// 一行识别结果：文字 + 识别置信度 + 行在整图里的包围盒。
  /// 包围盒用来按 Y 分行、按 X 分列。
  public class OcrLine {
    public string Text = "";
    public float Score;           // 识别置信度
    public float X, Y, W, H;      // 行框在整图里的包围盒（像素）
    /// <summary>
    /// Cx and Cy are the box centre; for example, X=10 and W=40 give Cx=30. Rows groups lines by
    /// Cy.
    /// </summary>
    public float Cx { get { return X + W / 2f; } }
    public float Cy { get { return Y + H / 2f; } }
  }
  /// 本地识图（PP-OCRv5 mobile，经 PaddleOCRSharp）。
  /// 没装扩展包时 Ready=false。
  public static class Ocr {
    /// 扩展包装到这个子目录。
    public static string Dir { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ocr"); } }
    /// <summary>
    /// The single engine is shared by all callers and built lazily by Ensure under the gate lock.
    /// Shutdown disposes it and clears it.
    /// </summary>
    static PaddleOCREngine engine;
    static readonly object gate = new object();
    static string lastError = "";
    public static string LastError { get { return lastError; } }
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool SetDllDirectory(string lpPathName);

    /// 扩展包齐全了没（不看模型文件全不全 —— 那是引擎报的事）
    public static bool Ready {
      get {
        // Only the DLL and the inference folder are checked. Any exception while checking counts
        // as not ready.
        try { return File.Exists(Path.Combine(Dir, "PaddleOCRSharp.dll")) && Directory.Exists(Path.Combine(Dir, "inference")); }
        catch { return false; }
      }
    }
    public static bool Loaded { get { return engine != null; } }

    /// 把扩展包目录设为 DLL 搜索目录，并加到 PATH 前面。
    static void PreparePath() {
      string dir = Dir;
      SetDllDirectory(dir);
      string p = Environment.GetEnvironmentVariable("PATH");
      if (p == null) p = "";
      // Dir is prepended only when PATH does not already contain it (case-insensitive substring
      // match), so repeated calls do not keep growing PATH.
      if (p.IndexOf(dir, StringComparison.OrdinalIgnoreCase) < 0)
        Environment.SetEnvironmentVariable("PATH", dir + ";" + p);
    }

    /// <summary>
    /// Ensure is idempotent. The lock stops concurrent first calls from each building an engine,
    /// and both Read overloads call it before using the engine. It throws when Ready is false.
    /// </summary>
    public static void Ensure() {
      lock (gate) {
        if (engine != null) return;
        if (!Ready) throw new Exception("没装 OCR 扩展包，找不到 " + Dir);
        PreparePath();
        string root = Path.Combine(Dir, "inference");
        OCRModelConfig cfg = new OCRModelConfig();
        cfg.det_infer = Path.Combine(root, "PP-OCRv5_mobile_det_infer");
        cfg.cls_infer = Path.Combine(root, "PP-OCRv5_mobile_cls_infer");
        cfg.rec_infer = Path.Combine(root, "PP-OCRv5_mobile_rec_infer");
        cfg.keys = Path.Combine(root, "ppocr_keys.txt");
        OCRParameter p = new OCRParameter();
        int cpu = Environment.ProcessorCount;
        // The thread count is clamped to the range 2..4: 1 core gives 2, 3 cores give 3, 16 cores
        // give 4.
        p.cpu_math_library_num_threads = cpu > 4 ? 4 : cpu < 2 ? 2 : cpu;
        p.enable_mkldnn = false;
        p.use_angle_cls = true;
        p.cls = true;
        p.max_side_len = 1600;
        p.det_db_box_thresh = 0.4f;
        p.rec_batch_num = 6;
        engine = new PaddleOCREngine(cfg, p);
      }
    }

    /// 把引擎的结果转成 OcrLine，框点取外接矩形。
    static List<OcrLine> ToLines(OCRResult r) {
      List<OcrLine> o = new List<OcrLine>();
      if (r == null || r.TextBlocks == null) return o;
      foreach (TextBlock tb in r.TextBlocks) {
        if (tb == null || string.IsNullOrEmpty(tb.Text)) continue;
        OcrLine l = new OcrLine();
        l.Text = tb.Text.Trim();
        l.Score = tb.Score;
        // The min/max sentinels build the bounding rectangle of the box points. If there are no
        // points, the sentinels are still in place and the box collapses to 0,0 with zero size.
        float mx = float.MaxValue, my = float.MaxValue, Mx = float.MinValue, My = float.MinValue;
        if (tb.BoxPoints != null) {
          foreach (OCRPoint pt in tb.BoxPoints) {
            if (pt.X < mx) mx = pt.X; if (pt.Y < my) my = pt.Y;
            if (pt.X > Mx) Mx = pt.X; if (pt.Y > My) My = pt.Y;
          }
        }
        if (mx == float.MaxValue) { mx = 0; my = 0; Mx = 0; My = 0; }
        l.X = mx; l.Y = my; l.W = Mx - mx; l.H = My - my;
        o.Add(l);
      }
      return o;
    }

    /// 读一个图片文件。
    public static List<OcrLine> Read(string imageFile) {
      if (!File.Exists(imageFile)) throw new Exception("找不到图片：" + imageFile);
      // On failure, the message plus any inner exception message is stored in LastError for later
      // display, then the exception is rethrown unchanged.
      try { Ensure(); return ToLines(engine.DetectText(imageFile)); }
      catch (Exception ex) { lastError = ex.Message + (ex.InnerException == null ? "" : " / " + ex.InnerException.Message); throw; }
    }

    /// 直接读一张位图，不经过磁盘。
    public static List<OcrLine> Read(Bitmap bmp) {
      try { Ensure(); return ToLines(engine.DetectText(bmp)); }
      catch (Exception ex) { lastError = ex.Message + (ex.InnerException == null ? "" : " / " + ex.InnerException.Message); throw; }
    }

    /// 按 Y 分行、行内按 X 排序，自己按框排一遍行。
    public static List<List<OcrLine>> Rows(List<OcrLine> lines) {
      List<List<OcrLine>> rows = new List<List<OcrLine>>();
      List<OcrLine> sorted = new List<OcrLine>();
      // Lines with empty text are dropped before grouping.
      foreach (OcrLine l in lines) if (l.Text.Length > 0) sorted.Add(l);
      // Sorting by centre Y builds rows top to bottom, so a new line only needs to be compared
      // with the last few rows.
      sorted.Sort(delegate(OcrLine a, OcrLine b) { return a.Cy.CompareTo(b.Cy); });
      foreach (OcrLine l in sorted) {
        List<OcrLine> hit = null;
        // 只在最近几行里找 Y 接近的那一行，阈值取行高的 0.6 倍（至少 6 像素）。
        for (int i = rows.Count - 1; i >= 0 && i >= rows.Count - 4; i--) {
          float ay = 0, ah = 0;
          foreach (OcrLine o in rows[i]) { ay += o.Cy; ah += o.H; }
          ay /= rows[i].Count; ah /= rows[i].Count;
          float tol = Math.Max(6f, Math.Max(ah, l.H) * 0.6f);
          if (Math.Abs(l.Cy - ay) <= tol) { hit = rows[i]; break; }
        }
        // A line that matches none of the checked rows starts a new row.
        if (hit == null) { hit = new List<OcrLine>(); rows.Add(hit); }
        hit.Add(l);
      }
      // Each row is reordered left to right by X after grouping, because grouping order follows Y
      // only.
      foreach (List<OcrLine> r in rows) r.Sort(delegate(OcrLine a, OcrLine b) { return a.X.CompareTo(b.X); });
      return rows;
    }

    /// 按 OCR 框把一图按"行 + 单元格"展开成可读的文本：一行一行，
    /// 行内相邻框离得远 → 用制表符隔开，稍有间距用单空格，贴着的直接拼上。
    public static string ToText(List<OcrLine> lines) {
      StringBuilder sb = new StringBuilder();
      foreach (List<OcrLine> row in Rows(lines)) {
        StringBuilder one = new StringBuilder();
        OcrLine prev = null;
        foreach (OcrLine l in row) {
          if (prev != null) {
            // The gap runs from the previous box's right edge to this box's left edge. It can be
            // negative when boxes overlap, in which case nothing is inserted. With H=20, avg is
            // 11, so a gap above 24.2 gives a tab and a gap above 3.85 gives a space.
            float gap = l.X - (prev.X + prev.W);
            float avg = Math.Max(6f, l.H * 0.55f);
            if (gap > avg * 2.2f) one.Append('\t');
            else if (gap > avg * 0.35f) one.Append(' ');
          }
          one.Append(l.Text);
          prev = l;
        }
        sb.AppendLine(one.ToString());
      }
      return sb.ToString();
    }

    /// 把一行的若干行框按"列"切开，断列规则与 ToText 里的制表符一样。
    public static List<string> Cells(List<OcrLine> row) {
      List<string> o = new List<string>();
      if (row == null || row.Count == 0) return o;
      StringBuilder cur = new StringBuilder();
      OcrLine prev = null;
      foreach (OcrLine l in row) {
        if (prev != null) {
          float gap = l.X - (prev.X + prev.W);
          float avg = Math.Max(6f, l.H * 0.55f);
          if (gap > avg * 2.2f) { o.Add(cur.ToString().Trim()); cur.Length = 0; }
        }
        // Pieces inside one cell are always joined by a single space, unlike ToText, which glues
        // close pieces together.
        if (cur.Length > 0) cur.Append(' ');
        cur.Append(l.Text);
        prev = l;
      }
      // The last cell is always added, so a non-empty row yields at least one cell, possibly an
      // empty string.
      o.Add(cur.ToString().Trim());
      return o;
    }

    public static void Shutdown() {
      lock (gate) {
        // Dispose errors are ignored and the engine is cleared regardless, so the next Ensure
        // builds a fresh one.
        try { if (engine != null) engine.Dispose(); } catch { }
        engine = null;
      }
    }

    /// 装扩展包：.exe 静默安装；.zip 就地解压。
    public static bool InstallPack(string file, out string err) {
      // err is reset up front, so a false return with an empty err means the install ran but Ready
      // still failed.
      err = "";
      try {
        if (!File.Exists(file)) { err = "文件不存在"; return false; }
        string ext = Path.GetExtension(file).ToLowerInvariant();
        if (ext == ".zip") {
          Directory.CreateDirectory(Dir);
          // The trailing separator makes the prefix test match only paths inside Dir, not a
          // sibling folder whose name starts the same way.
          string baseDir = Path.GetFullPath(Dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
          using (ZipArchive z = ZipFile.OpenRead(file)) {
            foreach (ZipArchiveEntry e in z.Entries) {
              string p = Path.GetFullPath(Path.Combine(Dir, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
              // Each entry's resolved full path must lie under Dir or be Dir itself, otherwise the
              // whole install stops. Files already extracted before that point stay on disk.
              if (!p.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) &&
                  !string.Equals(p.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, baseDir, StringComparison.OrdinalIgnoreCase)) {
                err = "压缩包内路径超出扩展包目录：" + e.FullName; return false;
              }
              // Entry names ending in "/" are directory entries and only create folders.
              if (e.FullName.EndsWith("/")) Directory.CreateDirectory(p);
              else {
                string d = Path.GetDirectoryName(p);
                if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
                // Existing files are overwritten, so reinstalling a pack replaces older files in
                // place.
                e.ExtractToFile(p, true);
              }
            }
          }
        } else if (ext == ".exe") {
          // 静默安装到本目录
          string target = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
          using (Process pr = Process.Start(new ProcessStartInfo(file, "/S /dir=\"" + target + "\"") { UseShellExecute = false })) {
            // The wait is 300000 ms, which is 5 minutes. On timeout the method returns false
            // without stopping the installer process.
            if (!pr.WaitForExit(300000)) { err = "扩展包安装器 5 分钟未装完，看 %TEMP%\\gq-ocrpack.log"; return false; }
            if (pr.ExitCode != 0) { err = "扩展包安装器返回 " + pr.ExitCode + "，看 %TEMP%\\gq-ocrpack.log"; return false; }
          }
        } else { err = "只认 .exe 或 .zip"; return false; }
        // The result is re-read from Ready, so an install that finished without leaving the DLL
        // and inference folder in Dir reports failure.
        return Ready;
      } catch (Exception e) { err = e.Message; return false; }
    }
  }
}
