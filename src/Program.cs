/*
 * Starts the desktop app and carries two helpers: a JSON package of threshold numbers and a
 * spreadsheet importer for yearly financial figures. Main widens TLS, makes missing assemblies
 * load from an ocr folder beside the exe, and sends unhandled exceptions to a log-and-message
 * handler. It then prepares the data folders, accounts, Rules, TaxRules and Sync before the login
 * dialog and main window appear. Rules.Load reads rule.json, writing defaults first if it is
 * absent. SheetRead turns an xlsx or csv file into rows of strings, Match maps row labels to
 * FinYear fields by keyword, and Apply writes the checked hits into one year of an enterprise and
 * saves it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace GqDesk
{
    static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        static void Main()
        {
            try
            {
                // The flags are OR-ed in, so protocols that are already enabled stay on. Any
                // exception here is swallowed so that startup continues.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11;
            }
            catch { }
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object s, ResolveEventArgs e)
            {
                try
                {
                    string n = new AssemblyName(e.Name).Name;
                    string p = Path.Combine(OcrDir(), n + ".dll");
                    if (File.Exists(p)) return Assembly.LoadFrom(p);
                }
                catch { }
                return null;
            };
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // UI-thread exceptions and all other unhandled exceptions go to the same Crash path.
            // ExceptionObject may not be an Exception, in which case the cast yields null and
            // Crash logs it as unknown.
            Application.ThreadException += delegate(object s, System.Threading.ThreadExceptionEventArgs e)
            {
                Crash(e.Exception);
            };
            AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
            {
                Crash(e.ExceptionObject as Exception);
            };

            // Order matters: the folders must exist before Accounts and the rule loaders write
            // into the data directory.
            Store.EnsureDirs();
            // 首次启动把默认账号落盘
            Store.Accounts();
            Rules.Load();
            TaxRules.Load();
            Sync.Init();

            // Only the exact value "1" enables diagnostic mode. If the variable is absent or has
            // any other value, the normal login runs.
            bool dump = Environment.GetEnvironmentVariable("GQ_DUMP") == "1";

            if (dump)
            {
                // 排查渲染用：跳过登录框，默认进超级管理员以看全所有入口
                var accs = Store.Accounts();
                // The login dialog is skipped, so the session identity is set directly from the
                // first stored account.
                Store.CurrentUser = accs[0].Name;
                Store.CurrentRole = accs[0].Role;
            }
            else
            {
                var login = new LoginForm();
                // Any result other than OK, such as cancel or closing the dialog, returns from
                // Main before a main window exists, which ends the process.
                if (login.ShowDialog() != DialogResult.OK) return;
            }

            var mf = new MainForm();
            if (dump)
            {
                // GQ_PAGE is optional. When it is set, its text is passed to Go before the window
                // is shown, so the dump captures that page.
                string page = Environment.GetEnvironmentVariable("GQ_PAGE");
                if (!string.IsNullOrEmpty(page)) mf.Go(page);

                // Shown fires after the form first appears with its layout done, so the bounds are
                // real. The handler dumps the tree, takes a screenshot and then closes the form,
                // which ends Application.Run, so dump mode runs once and exits.
                mf.Shown += delegate
                {
                    Dump(mf, "");
                    // 排查渲染：把主窗口画成位图，直接看它在屏幕上挤成什么样
                    try
                    {
                        // The bitmap matches the window's outer size, so borders and caption are
                        // included. If anything fails, only a one-line note goes to bounds.txt,
                        // next to the dump.
                        var bmp = new System.Drawing.Bitmap(mf.Width, mf.Height);
                        mf.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, mf.Width, mf.Height));
                        string shot = Path.Combine(Store.DataDir, "form.png");
                        bmp.Save(shot, System.Drawing.Imaging.ImageFormat.Png);
                        bmp.Dispose();
                    }
                    catch (Exception ex)
                    {
                        File.AppendAllText(Path.Combine(Store.DataDir, "bounds.txt"),
                            "shot fail: " + ex.Message + "\r\n", System.Text.Encoding.UTF8);
                    }
                    mf.Close();
                };
            }
            Application.Run(mf);
        }

        // OCR 组件放在 exe 旁边的 ocr 文件夹里，依赖的程序集从这里解析
        static string OcrDir()
        {
            // Resolved from the application base directory, not the current directory, so it does
            // not depend on where the exe was started from.
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ocr");
        }

        /// <summary>
        /// Walks the control tree depth first, appending one line per control to bounds.txt, with
        /// two more spaces of indent per level. Grids get an extra line with the scroll offset,
        /// displayed/total columns and "index:header:width:Y/N" per column; for example, visible
        /// column 2 titled 金额 at width 80 gives " |2:金额:80:Y". The file is appended, never
        /// truncated, so repeated runs accumulate.
        /// </summary>
        static void Dump(Control c, string indent)
        {
            string line = indent + c.GetType().Name + " [" + c.Name + "] bounds=" + c.Bounds + " client=" + c.ClientSize + " dock=" + c.Dock + " vis=" + c.Visible + "\r\n";
            var g = c as DataGridView;
            if (g != null)
            {
                line += indent + "  scrollOffset=" + g.HorizontalScrollingOffset + " cols=" + g.DisplayedColumnCount(true) + "/" + g.Columns.Count;
                for (int i = 0; i < g.Columns.Count; i++) line += " |" + i + ":" + g.Columns[i].HeaderText + ":" + g.Columns[i].Width + ":" + (g.Columns[i].Visible ? "Y" : "N");
                line += "\r\n";
            }
            // A failed write drops only this line; the walk still visits the children.
            try { File.AppendAllText(Path.Combine(Store.DataDir, "bounds.txt"), line, System.Text.Encoding.UTF8); } catch { }
            foreach (Control ch in c.Controls) Dump(ch, indent + "  ");
        }

        /// <summary>
        /// The log path is computed before the try, so the message box can name it even if writing
        /// failed.
        /// </summary>
        static void Crash(Exception ex)
        {
            string f = Path.Combine(Store.DataDir, "错误.log");
            try
            {
                // EnsureDirs is called again here because a crash can happen before the startup
                // call runs or after the folder was removed.
                Store.EnsureDirs();
                // Each entry is the local timestamp plus ex.ToString(), which includes the stack
                // trace, or 未知错误 when no Exception object was given. The box shows only the short
                // Message.
                File.AppendAllText(f, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + (ex == null ? "未知错误" : ex.ToString()) + Environment.NewLine);
            }
            catch { }
            MessageBox.Show("程序出错：" + (ex == null ? "" : ex.Message) + "\n\n详细记录已写入：\n" + f, "出错", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // ========== 口径规则包 ==========
    // 把认定标准里最容易变的数字收成一份 JSON（数据目录下 规则/rule.json），
    // 文件不存在时写入内置默认值。
    //
    // 外包比例必须落在 (0, 1] 之间，否则整份规则包不取用；读取失败时恢复内置默认。
    public static class Rules
    {
        /// <summary>
        /// These four values describe where the current numbers came from. Reset restores them, and
        /// Apply sets Source to 规则包 only on success.
        /// </summary>
        public static string Version = "内置 2026.12.1";
        public static string PublishedAt = "";
        public static string Note = "内置默认口径";
        public static string Source = "内置";
        public static string FilePath = "";

        /// <summary>
        /// These defaults must stay equal to those in Reset and DefaultJson, because all three
        /// places carry the same numbers.
        /// </summary>
        public static double OutsourceRate = 0.8;
        public static double OtherCap = 0.2;
        public static double DomesticMin = 0.6;
        public static int ScoreLine = 71;

        public static double StaffMin = 0.10;
        public static double HighTechMin = 0.60;
        public static int MinDays = 365;
        /// <summary>
        /// Apply replaces the whole dictionary when the package has a non-empty orgCaps object;
        /// entries are never merged key by key.
        /// </summary>
        public static Dictionary<string, double> OrgCaps = new Dictionary<string, double>
        {
            {"制度与核算", 6}, {"机构与条件", 6}, {"成果转化激励", 4}, {"人才培养", 4}
        };

        /// <summary>
        /// Both paths hang off Store.DataDir, so they move with the data directory.
        /// </summary>
        public static string Dir { get { return Path.Combine(Store.DataDir, "规则"); } }
        public static string CurFile { get { return Path.Combine(Dir, "rule.json"); } }

        /// <summary>
        /// A missing file is first written as UTF-8 without BOM and then read back through the same
        /// Apply path. A package that Apply rejects throws nothing, so the current values stay and
        /// FilePath is still set. Only an exception, such as an IO error, triggers Reset.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (!Directory.Exists(Dir)) Directory.CreateDirectory(Dir);
                if (!File.Exists(CurFile)) File.WriteAllText(CurFile, DefaultJson(), new System.Text.UTF8Encoding(false));
                Apply(File.ReadAllText(CurFile, System.Text.Encoding.UTF8));
                FilePath = CurFile;
            }
            catch { Reset(); }
        }

        /// <summary>
        /// FilePath is left as it was.
        /// </summary>
        public static void Reset()
        {
            OutsourceRate = 0.8; OtherCap = 0.2; DomesticMin = 0.6; ScoreLine = 71;
            StaffMin = 0.10; HighTechMin = 0.60; MinDays = 365;
            OrgCaps = new Dictionary<string, double> { { "制度与核算", 6 }, { "机构与条件", 6 }, { "成果转化激励", 4 }, { "人才培养", 4 } };
            Version = "内置 2026.12.1"; Source = "内置"; PublishedAt = ""; Note = "内置默认口径";
        }

        // 返回 true 表示取用了规则包里的值
        public static bool Apply(string json)
        {
            try
            {
                // The limit is raised to 4 MB. Objects arrive as Dictionary<string, object> and
                // numbers as boxed int, long, decimal or double, which Num converts.
                var ser = new JavaScriptSerializer();
                ser.MaxJsonLength = 4 * 1024 * 1024;
                var dic = ser.Deserialize<Dictionary<string, object>>(json);
                if (dic == null) return false;

                // Caps are collected before validation but assigned only after it; a cap value
                // that cannot be read as a number becomes 0.
                var caps = new Dictionary<string, double>();
                object oc;
                if (dic.TryGetValue("orgCaps", out oc) && oc is Dictionary<string, object>)
                {
                    foreach (var kv in (Dictionary<string, object>)oc) caps[kv.Key] = Num(kv.Value, 0);
                }

                // 校验：外包比例必须在 (0, 1] 之间
                if (Num(dic, "outsourceRate", 0.8) > 1 || Num(dic, "outsourceRate", 0.8) <= 0) return false;

                // Assignment starts only after the range check above, so a package with
                // outsourceRate 1.2 or 0 changes nothing. A missing outsourceRate is checked as
                // 0.8 and passes. Any key absent from the file keeps its current value.
                OutsourceRate = Num(dic, "outsourceRate", OutsourceRate);
                OtherCap = Num(dic, "otherCap", OtherCap);
                DomesticMin = Num(dic, "domesticMin", DomesticMin);
                StaffMin = Num(dic, "staffMin", StaffMin);
                HighTechMin = Num(dic, "highTechMin", HighTechMin);
                // The cast truncates, so 70.9 becomes 70; MinDays is cut the same way.
                ScoreLine = (int)Num(dic, "scoreLine", ScoreLine);
                MinDays = (int)Num(dic, "minDays", MinDays);
                // An empty or missing orgCaps keeps the existing caps.
                if (caps.Count > 0) OrgCaps = caps;

                Version = Str(dic, "version", Version);
                PublishedAt = Str(dic, "publishedAt", PublishedAt);
                Note = Str(dic, "note", Note);
                // Set on every accepted package, even one that carried none of the keys.
                Source = "规则包";
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Any non-null value is turned into text, so a number such as 3 yields "3".
        /// </summary>
        static string Str(Dictionary<string, object> m, string k, string def)
        {
            object v; return m.TryGetValue(k, out v) && v != null ? v.ToString() : def;
        }
        static double Num(Dictionary<string, object> m, string k, double def)
        {
            object v; return m.TryGetValue(k, out v) ? Num(v, def) : def;
        }
        /// <summary>
        /// Numeric boxes convert directly. Anything else goes through its text using
        /// NumberStyles.Any with the invariant culture, so "0.75" gives 0.75, while true ("True")
        /// or "abc" falls back to def.
        /// </summary>
        static double Num(object v, double def)
        {
            if (v == null) return def;
            if (v is double || v is int || v is long || v is decimal) return Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture);
            double d; return double.TryParse(v.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out d) ? d : def;
        }

        /// <summary>
        /// Written to disk on the first Load. The numbers mirror the built-in fields, so a fresh
        /// install behaves the same whether or not the file is read.
        /// </summary>
        public static string DefaultJson()
        {
            return "{\r\n"
                + "  \"version\": \"2026.12.1\",\r\n"
                + "  \"publishedAt\": \"2026-12-01\",\r\n"
                + "  \"note\": \"现行口径：国科发火〔2016〕32号、195号\",\r\n"
                + "  \"outsourceRate\": 0.8,\r\n"
                + "  \"otherCap\": 0.2,\r\n"
                + "  \"domesticMin\": 0.6,\r\n"
                + "  \"staffMin\": 0.1,\r\n"
                + "  \"highTechMin\": 0.6,\r\n"
                + "  \"scoreLine\": 71,\r\n"
                + "  \"minDays\": 365,\r\n"
                + "  \"orgCaps\": { \"制度与核算\": 6, \"机构与条件\": 6, \"成果转化激励\": 4, \"人才培养\": 4 }\r\n"
                + "}\r\n";
        }
    }

    // ========== 申报表 ==========
    public class ImportHit
    {
        public string Field;     // FinYear 字段名
        public string Label;     // 页面显示的口径名
        public double Value;     // 元
        public string Src;       // 取自哪一列哪一行
        public bool Use;         // 是否导入
    }

    // 申报表自动核对：读 xlsx / csv，按关键词落到 FinYear 的 15 个科目。
    // 只往"已勾选且解析到数值"的科目写数，缺的科目不碰，宁缺毋滥。
    public static class SheetRead
    {
        /// <summary>
        /// The workbook XML is scanned with regexes rather than an XML parser. ReSi finds
        /// shared-string items and ReT the text runs inside them. ReRow takes a row's r number, and
        /// ReCell captures the attributes on both sides of r, the column letters, the row digits
        /// and optional inner content, so self-closing cells also match. ReV takes the stored
        /// value.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex ReSi = new System.Text.RegularExpressions.Regex(@"<si>(.*?)</si>", System.Text.RegularExpressions.RegexOptions.Singleline);
        static readonly System.Text.RegularExpressions.Regex ReT = new System.Text.RegularExpressions.Regex(@"<t[^>]*>(.*?)</t>", System.Text.RegularExpressions.RegexOptions.Singleline);
        static readonly System.Text.RegularExpressions.Regex ReRow = new System.Text.RegularExpressions.Regex(@"<row[^>]*?r=""(\d+)""[^>]*>(.*?)</row>", System.Text.RegularExpressions.RegexOptions.Singleline);
        static readonly System.Text.RegularExpressions.Regex ReCell = new System.Text.RegularExpressions.Regex(@"<c([^>]*?)r=""([A-Z]+)(\d+)""([^>]*?)(?:/>|>(.*?)</c>)", System.Text.RegularExpressions.RegexOptions.Singleline);
        static readonly System.Text.RegularExpressions.Regex ReV = new System.Text.RegularExpressions.Regex(@"<v>(.*?)</v>", System.Text.RegularExpressions.RegexOptions.Singleline);

        // 关键词 -> 字段 + 口径名。利润表左侧一列带项目名、右侧一列带金额是通行格式。
        static readonly string[][] Map = new string[][]
        {
            // 关键词, 字段, 口径名
            new[]{"营业总收入", "MainRev", "营业收入"},
            new[]{"营业收入", "MainRev", "营业收入"},
            new[]{"营业成本", "Cost", "营业成本"},
            new[]{"税金及附加", "TaxSur", "税金及附加"},
            new[]{"营业税金及附加", "TaxSur", "税金及附加"},
            new[]{"销售费用", "SellExp", "销售费用"},
            new[]{"营业费用", "SellExp", "销售费用"},
            new[]{"管理费用", "AdminExp", "管理费用"},
            new[]{"研发费用", "RdTip", "研发费用（利润表单列）"},
            new[]{"财务费用", "FinExp", "财务费用"},
            new[]{"投资收益", "InvInc", "投资收益"},
            new[]{"营业外收入", "NonOpInc", "营业外收入"},
            new[]{"营业外支出", "NonOpExp", "营业外支出"},
            new[]{"信用减值损失", "AssetImp", "信用减值损失"},
            new[]{"资产减值损失", "AssetImp", "资产减值损失"},
            new[]{"利润总额", "Check", "利润总额（用于对账）"},
            new[]{"净利润", "Check", "净利润（用于对账）"},
            new[]{"所得税费用", "IncomeTaxPaid", "所得税费用"},
            new[]{"所有者权益合计", "NetAssets", "所有者权益（净资产）"},
            new[]{"股东权益合计", "NetAssets", "所有者权益（净资产）"},
            new[]{"净资产", "NetAssets", "净资产"},
            new[]{"资产总计", "TotalAssets", "资产总计"},
            new[]{"资产合计", "TotalAssets", "资产总计"},
            new[]{"其他业务收入", "OtherRev", "其他业务收入"},
            new[]{"不征税收入", "Taxfree", "不征税收入"}
        };

        // ---------- 读入 ----------
        public static List<string[]> Read(string path)
        {
            // Chosen only by file extension. It returns null for a null path, for any other
            // extension, or for any xlsx failure. Exceptions from ReadCsv are not caught here and
            // reach the caller.
            if (path == null) return null;
            if (path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)) return ReadCsv(path);
            if (!path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)) return null;
            try { return ReadXlsx(path); } catch { return null; }
        }

        static List<string[]> ReadXlsx(string path)
        {
            var shared = new List<string>();
            var sheets = new List<string>();
            using (var z = System.IO.Compression.ZipFile.OpenRead(path))
            {
                // sharedStrings is optional. List positions follow the order of the <si> items,
                // which is what t="s" cells index into, and rich text with several <t> runs is
                // joined into one string.
                var ssEntry = z.GetEntry("xl/sharedStrings.xml");
                if (ssEntry != null)
                {
                    using (var r = new StreamReader(ssEntry.Open(), System.Text.Encoding.UTF8))
                    {
                        string xml = r.ReadToEnd();
                        foreach (System.Text.RegularExpressions.Match m in ReSi.Matches(xml))
                        {
                            var sb = new System.Text.StringBuilder();
                            foreach (System.Text.RegularExpressions.Match t in ReT.Matches(m.Groups[1].Value)) sb.Append(Unesc(t.Groups[1].Value));
                            shared.Add(sb.ToString());
                        }
                    }
                }
                // 只读 worksheets/sheetN.xml，绘图、样式、表间链接都不是
                var entries = new List<System.IO.Compression.ZipArchiveEntry>();
                // Sheets are probed by file name, sheet1 to sheet29, not by workbook order;
                // missing numbers are skipped.
                for (int i = 1; i < 30; i++)
                {
                    var e = z.GetEntry("xl/worksheets/sheet" + i + ".xml");
                    if (e != null) entries.Add(e);
                }
                foreach (var entry in entries)
                {
                    using (var r = new StreamReader(entry.Open(), System.Text.Encoding.UTF8))
                    {
                        sheets.Add(r.ReadToEnd());
                    }
                }
            }
            if (sheets.Count == 0) return null;

            // 很多工作簿连目录带汇总一起排在前面，按"关键词命中数"挑出真正的利润表/资产负债表
            List<string[]> best = null; int bestScore = -1;
            // Each cell containing any of the six keywords adds one point. The strict > keeps the
            // earlier sheet on a tie, and the start at -1 means a lone sheet with no hits is still
            // returned.
            foreach (var sh in sheets)
            {
                var rows = Parse(sh, shared);
                int score = 0;
                foreach (var row in rows)
                    foreach (var cell in row)
                        if (cell != null && (cell.Contains("营业收入") || cell.Contains("营业成本") || cell.Contains("利润总额") || cell.Contains("管理费用") || cell.Contains("资产总计") || cell.Contains("所有者权益"))) score++;
                if (score > bestScore) { bestScore = score; best = rows; }
            }
            return best;
        }

        static List<string[]> Parse(string sheet, List<string> shared)
        {
            // 先把每一格取出来，再按行列号排好，行可能跳号、读到多列稀疏格
            var cells = new SortedDictionary<int, Dictionary<int, string>>();
            foreach (System.Text.RegularExpressions.Match rm in ReRow.Matches(sheet))
            {
                // The row number comes from the r attribute. A later row with the same r replaces
                // an earlier one, and rows or cells without r do not match at all.
                int r = int.Parse(rm.Groups[1].Value);
                var rowd = new Dictionary<int, string>();
                foreach (System.Text.RegularExpressions.Match cm in ReCell.Matches(rm.Groups[2].Value))
                {
                    // The attributes before and after r are joined so that t="s" is found wherever
                    // it sits in the tag.
                    string attrs = cm.Groups[1].Value + cm.Groups[4].Value;
                    int col = ColIndex(cm.Groups[2].Value);
                    string inner = cm.Groups[5].Value;
                    string val = "";
                    var mv = ReV.Match(inner);
                    // For t="s" the value is an index into shared, and a bad or out-of-range index
                    // leaves "". Inline and formula strings prefer <t> and fall back to <v>. Any
                    // other cell keeps the raw <v> text, for example "12345.6", without
                    // unescaping.
                    if (attrs.Contains("t=\"s\""))
                    {
                        if (mv.Success) { int si; if (int.TryParse(mv.Groups[1].Value, out si) && si >= 0 && si < shared.Count) val = shared[si]; }
                    }
                    else if (attrs.Contains("t=\"inlineStr\"") || attrs.Contains("t=\"str\""))
                    {
                        var ms = ReT.Match(inner);
                        val = ms.Success ? Unesc(ms.Groups[1].Value) : (mv.Success ? Unesc(mv.Groups[1].Value) : "");
                    }
                    else val = mv.Success ? mv.Groups[1].Value : "";
                    rowd[col] = val;
                }
                cells[r] = rowd;
            }
            var rows = new List<string[]>();
            int maxc = 0;
            // maxc is the widest column across all rows, so every array has the same length and
            // missing cells become "". Gaps in row numbers are not filled: cells B2 and D5 give
            // two consecutive arrays of length 4.
            foreach (var kv in cells) foreach (var k in kv.Value.Keys) if (k > maxc) maxc = k;
            foreach (var kv in cells)
            {
                var arr = new string[maxc + 1];
                for (int i = 0; i <= maxc; i++) arr[i] = "";
                foreach (var kv2 in kv.Value) arr[kv2.Key] = kv2.Value;
                rows.Add(arr);
            }
            return rows;
        }

        static List<string[]> ReadCsv(string path)
        {
            var rows = new List<string[]>();
            byte[] bytes = File.ReadAllBytes(path);
            string text;
            // The strict UTF-8 decoder throws on invalid bytes, which switches decoding to
            // GB18030. GetString keeps a leading BOM as U+FEFF, so the next step strips it.
            try { text = new System.Text.UTF8Encoding(false, true).GetString(bytes); }
            catch { text = System.Text.Encoding.GetEncoding("GB18030").GetString(bytes); }
            if (text.Length > 0 && text[0] == '\ufeff') text = text.Substring(1);
            string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            foreach (string line in lines)
            {
                if (line.Trim().Length == 0) continue;
                // 导出的表格常用制表符分隔，顺手也认
                char d = line.Contains("\t") ? '\t' : ',';
                var cells = new List<string>();
                var cur = new System.Text.StringBuilder();
                bool q = false;
                foreach (char c in line)
                {
                    // Quote characters are removed and only switch whether the delimiter counts,
                    // so "1,234",5 gives the cells 1,234 and 5.
                    if (c == '"') { q = !q; continue; }
                    if (c == d && !q) { cells.Add(cur.ToString().Trim()); cur.Length = 0; continue; }
                    cur.Append(c);
                }
                cells.Add(cur.ToString().Trim());
                rows.Add(cells.ToArray());
            }
            return rows;
        }

        static int ColIndex(string letters)
        {
            int n = 0;
            // Letters are read as bijective base 26 and shifted to zero-based: A→0, Z→25, AA→26,
            // AB→27.
            foreach (char c in letters) n = n * 26 + (c - 'A' + 1);
            return n - 1;
        }
        static string Unesc(string s)
        {
            // &amp; is replaced last, so "&amp;lt;" becomes "&lt;" rather than "<". Encoded line
            // breaks become spaces and the result is trimmed.
            return (s ?? "").Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&#10;", " ").Replace("&#13;", " ").Replace("&amp;", "&").Trim();
        }

        // ---------- 匹配 ----------
        public static List<ImportHit> Match(List<string[]> rows)
        {
            var hits = new List<ImportHit>();
            if (rows == null) return hits;
            var done = new HashSet<string>();   // "字段|口径名" 已取到，只取第一次，避免合计行覆盖明细
            foreach (var row in rows)
            {
                if (row == null) continue;
                // 科目名一般在靠左的格子里
                int nameIdx = -1; string name = null;
                // The name is the first non-empty cell among the first four that does not parse as
                // a number once commas are removed; this parse uses the current culture.
                for (int i = 0; i < row.Length && i < 4; i++)
                {
                    string c = (row[i] ?? "").Trim();
                    if (c.Length == 0) continue;
                    double dummy;
                    if (double.TryParse(c.Replace(",", ""), out dummy)) continue;
                    nameIdx = i; name = c; break;
                }
                if (nameIdx < 0 || name == null) continue;
                // Leading numbering is stripped, so "一、营业收入" and "（1）管理费用" become 营业收入 and 管理费用.
                // Colons and spaces are then removed.
                string key = System.Text.RegularExpressions.Regex.Replace(name, @"^[\s\d一二三四五六七八九十\.、（）\(\)]+", "");
                key = key.Replace("：", "").Replace(":", "").Replace(" ", "");
                string fld = null, lab = null;
                // The first entry in Map whose keyword is contained in the key wins, so order
                // matters. For example, 营业税金及附加 already contains 税金及附加 and matches that earlier
                // entry, and 归属于母公司所有者的净利润 lands on Check.
                foreach (var m in Map)
                {
                    if (key.Contains(m[0])) { fld = m[1]; lab = m[2]; break; }
                }
                if (fld == null || lab == null) continue;
                // Check rows are exempt, so every 利润总额 or 净利润 row is kept. Other field|label pairs
                // keep only their first row that yields a number, because done is filled only
                // after a value is found.
                if (done.Contains(fld + "|" + lab) && fld != "Check") continue;
                // 数值取科目名右边第一个能解析成数的格子
                double val = 0; bool got = false;
                for (int i = nameIdx + 1; i < row.Length; i++)
                {
                    string c = (row[i] ?? "").Trim().Replace(",", "").Replace("，", "");
                    if (c.Length == 0) continue;
                    // Commas are removed first, so "(1,200.50)" becomes "(1200.50)" and then
                    // -1200.5.
                    if (c.StartsWith("(") && c.EndsWith(")")) c = "-" + c.Substring(1, c.Length - 2);
                    double v;
                    if (double.TryParse(c, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v))
                    {
                        val = v; got = true; break;
                    }
                }
                if (!got) continue;
                done.Add(fld + "|" + lab);
                var h = new ImportHit(); h.Field = fld; h.Label = lab; h.Value = val; h.Use = true;
                h.Src = key + " → " + name;
                hits.Add(h);
            }
            // 对账科目只用来核对，不进 FinYear
            var res = new List<ImportHit>();
            // A second pass keeps one hit per field. Labels sharing a field, such as 信用减值损失 and
            // 资产减值损失 for AssetImp, keep only the first in row order. Check hits all pass through.
            var seenFld = new HashSet<string>();
            foreach (var h in hits)
            {
                if (h.Field != "Check")
                {
                    if (seenFld.Contains(h.Field)) continue;
                    seenFld.Add(h.Field);
                }
                res.Add(h);
            }
            return res;
        }

        // ---------- 落盘 ----------
        // 只覆盖"已勾选且解析成功"的科目，没导入的年份原样保留，eg 去年的数不会被清掉
        public static FinYear Apply(Enterprise e, int year, List<ImportHit> hits, out string err)
        {
            err = "";
            if (e.Fin == null) e.Fin = new List<FinYear>();
            // Only the FinYear for this year is touched; other years in e.Fin stay as they were.
            var f = e.Fin.Find(delegate(FinYear x) { return x.Year == year; });
            if (f == null) { f = new FinYear(); f.Year = year; e.Fin.Add(f); }
            int n = 0;
            foreach (var h in hits)
            {
                // Unchecked hits are skipped, and Check and RdTip are never written. An unknown
                // field reaches default: continue and is not counted.
                if (!h.Use || h.Field == "Check" || h.Field == "RdTip") continue;
                switch (h.Field)
                {
                    case "MainRev": f.MainRev = h.Value; break;
                    case "OtherRev": f.OtherRev = h.Value; break;
                    case "Cost": f.Cost = h.Value; break;
                    case "TaxSur": f.TaxSur = h.Value; break;
                    case "SellExp": f.SellExp = h.Value; break;
                    case "AdminExp": f.AdminExp = h.Value; break;
                    case "FinExp": f.FinExp = h.Value; break;
                    case "InvInc": f.InvInc = h.Value; break;
                    case "NonOpInc": f.NonOpInc = h.Value; break;
                    case "NonOpExp": f.NonOpExp = h.Value; break;
                    case "AssetImp": f.AssetImp = h.Value; break;
                    case "IncomeTaxPaid": f.IncomeTaxPaid = h.Value; break;
                    case "NetAssets": f.NetAssets = h.Value; break;
                    case "TotalAssets": f.TotalAssets = h.Value; break;
                    case "Taxfree": f.Taxfree = h.Value; break;
                    default: continue;
                }
                n++;
            }
            // When nothing was written, err is set and the year is returned without sorting or
            // saving. Otherwise the list is ordered by ascending Year and the whole enterprise is
            // saved.
            if (n == 0) { err = "没有任何一项被勾选导入。"; return f; }
            e.Fin.Sort(delegate(FinYear a, FinYear b) { return a.Year.CompareTo(b.Year); });
            Store.Save(e);
            return f;
        }
    }
}
