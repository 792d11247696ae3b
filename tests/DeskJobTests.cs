/*
 * Drives the desktop forms end to end by invoking their handlers by name. The flows covered are
 * document generation with and without AI, rule and genre updates with rollback, the AI settings
 * form, the tax page, OCR install and recognition, and a render dump in a child process. Dialog
 * handling is set per test with Modal.Reset, and Modal.Said is checked for the messages users
 * would see. Network endpoints point at Loop's base URL, with responses registered per path by
 * Loop.Set. The constructor runs SignedIn before each test, and Dispose runs after it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using GqDesk;
using Xunit;

namespace GqDesk.Tests
{
    /// 出卷、汇算、识图、更新与 AI、渲染转储：要用到 stubs/ 里替身或回环服务（Loop）的作业。
    public class DeskJobTests : IDisposable
    {
        public DeskJobTests() { T.Init(SignedIn); }

        /// <summary>
        /// Signs in as an administrator, resets dialog handling and turns AI off. The AI tests
        /// switch AI on and turn it back off in finally.
        /// </summary>
        static void SignedIn()
        {
            Store.CurrentUser = "admin"; Store.CurrentRole = "管理员";
            Modal.Reset();
            Ai.Cfg.Enabled = false;
        }

        public void Dispose()
        {
            // xUnit calls this after each test, so CloseAll runs even when the test failed.
            Modal.CloseAll();
        }

        static Button Btn(Control c, string text)
        {
            // Depth-first search through nested controls for a button whose text matches exactly;
            // returns the first one found, or null.
            foreach (Control x in c.Controls)
            {
                if (x is Button && x.Text == text) return (Button)x;
                var b = Btn(x, text); if (b != null) return b;
            }
            return null;
        }

        [Fact]
        public void Documents_BuildAllWritesEveryFormat()
        {
            // The ampersand in the name checks that the company name is escaped in HTML yet kept
            // in the folder name.
            var e = T.Sample("出卷页"); e.Rds[1].Status = "已结题"; e.Name += "&甲";
            var f = T.Open(e);
            Modal.Answer = DialogResult.OK;                 // “现在打开文件夹？” → explorer.exe 替身
            T.Call(f, "BuildAll");
            // Fourteen documents are expected in exactly one new folder named after the
            // enterprise.
            Assert.Contains(Modal.Said, s => s.StartsWith("已生成 14 份材料到"));
            string dir = Directory.GetDirectories(Store.OutDir, "卷_出卷页&甲_*").Single();
            var files = Directory.GetFiles(dir).Select(Path.GetFileName).ToList();
            Assert.Contains("06_RD与PS关联表.xlsx", files);
            Assert.Contains(files, x => x.StartsWith("00_组卷目录") && x.EndsWith(".html"));
            // Every HTML document except the 00_ index must also exist as a .docx and as a PDF
            // larger than 1000 bytes.
            foreach (var h in files.Where(x => x.EndsWith(".html") && !x.StartsWith("00_")))
            {
                string stem = h.Substring(0, h.Length - 5);
                Assert.Contains(stem + ".docx", files);
                Assert.True(new FileInfo(Path.Combine(dir, stem + ".pdf")).Length > 1000, stem + ".pdf");
            }
            Assert.Contains(files, x => x.StartsWith("01_") && x.EndsWith(".xlsx"));
            // Only the Excel-to-PDF conversion of the workbook is expected to fail. AI is off, so
            // no AI log file may appear.
            Assert.Equal(new[] { "06_RD与PS关联表.pdf：本机未装 Excel" }, Docs.Fail);   // Excel 不替身
            Assert.DoesNotContain("AI_写作记录.txt", files);
            Func<string, string> html = k => File.ReadAllText(Path.Combine(dir, files.First(x => x.Contains(k) && x.EndsWith(".html"))));
            Assert.Contains("数据平台研发", html("01_")); Assert.Contains("工程师8", html("名册")); Assert.Contains("PS01", html("02_"));
            Assert.Contains("70.59%", html("02_"));                    // 2025 年 PS 收入 ÷ 2025 年主营收入
            Assert.Contains("<div class='sign'>出卷页&amp;甲<br>", html("04_"));   // 企业名转义后落款
            Assert.Contains("RD03 采集网关研发：项目负责人未填", html("00_"));   // 组卷目录附体式自查
            // Closing reports are expected for three projects, and RD02's HTML must contain the
            // acceptance wording.
            Assert.Equal(3, Directory.GetFiles(Path.Combine(dir, "结题报告"), "RD0*.docx").Length);
            Assert.Contains("同意通过验收", File.ReadAllText(Directory.GetFiles(Path.Combine(dir, "结题报告"), "RD02*.html").Single()));

            // 忙碌窗里点“取消”：出到一半停下并告知
            var cancel = new Timer { Interval = 50 };
            // Every 50 ms the timer clicks Cancel on any open busy form during the second run. It
            // is disposed in finally so it cannot fire into later tests.
            cancel.Tick += delegate { foreach (var b in Application.OpenForms.OfType<BusyForm>().ToList()) Btn(b, "取消").PerformClick(); };
            cancel.Start();
            try { T.Call(f, "BuildAll"); } finally { cancel.Dispose(); }
            Assert.StartsWith("已取消。", Modal.Said.Last());

            T.Get<NumericUpDown>(f, "numTech").Value = 3;   // 名册回填科技人员数
            T.Call(f, "BackfillTech");
            // The stored count comes from the roster (10), not from the 3 typed into the control.
            Assert.Equal(10, Store.Get(e.Id).StaffTech);
        }

        [Fact]
        public void Documents_WithAiWritesTextsAndLog()
        {
            string b = Loop.Start();
            // Each listed key maps to 24 characters, so every AI text request gets a non-empty
            // answer.
            Loop.Set("/v1/chat/completions", 200, Loop.Chat(Loop.Json("purpose content route result keytech innovation intro a b c d".Split(' ').SelectMany(k => new[] { k, new string('字', 24) }).ToArray())));
            // Preview is left on, so the send-preview dialog appears and must be confirmed.
            Ai.Cfg.Enabled = true; Ai.Cfg.BaseUrl = b + "/v1"; Ai.Cfg.Model = "stub"; Ai.Cfg.SkipPreview = false; Ai.SetKey("sk-test"); Ai.Save();
            // One project remains. Its code contains a slash, which the expected file name shows
            // as an underscore.
            var e = T.Sample("AI出卷"); e.Rds.RemoveRange(1, 2); e.Rds[0].Code = "RD/01";
            var f = T.Open(e);
            // PDF output is turned off here; finally restores it and turns AI off even if
            // generation throws.
            Docs.OutPdf = false;
            try
            {
                // The callback clicks the generate button on the send-preview dialog and returns
                // false for any other dialog. Other prompts are answered with Cancel.
                Modal.Reset(d => { if (!(d is SendPreviewForm)) return false; Btn(d, "用 AI 生成").PerformClick(); return true; });
                Modal.Answer = DialogResult.Cancel;
                T.Call(f, "BuildAll");
            }
            finally { Docs.OutPdf = true; Ai.Cfg.Enabled = false; Ai.Save(); }
            string dir = Directory.GetDirectories(Store.OutDir, "卷_AI出卷_*").Single();
            string log = File.ReadAllText(Path.Combine(dir, "AI_写作记录.txt"));
            // The log must record four calls, all successful, with no fallbacks.
            Assert.Contains("调用 4 次，成功 4 次，降级 0 次", log);
            string rd = File.ReadAllText(Path.Combine(dir, "立项书", "RD_01_数据平台研发_立项书.html"));
            Assert.Contains("数据平台研发", rd);
        }

        [Fact]
        public void Updates_CheckVerifiesAppliesRollsBackAndSetsAi()
        {
            string b = Loop.Start();
            // The served rule differs from the default only in its version string.
            string rule = Rules.DefaultJson().Replace("2026.12.1", "2026.12.2"), genre = "# 体式 2026.12.2";
            Loop.Set("/rule", 200, rule); Loop.Set("/genre", 200, genre); Loop.Set("/v1/chat/completions", 200, Loop.Chat("可用"));
            // This manifest carries the genre text's hash instead of the rule's, so verification
            // must reject the download.
            Loop.Set("/bad", 200, Loop.Json("ruleVersion", "2026.12.3", "ruleUrl", b + "/rule", "sha256", Loop.Sha(genre)));
            Loop.Set("/manifest", 200, Loop.Json("ruleVersion", "2026.12.2", "ruleUrl", b + "/rule", "sha256", Loop.Sha(rule),
                "genreVersion", "2026.12.2", "genreUrl", b + "/genre", "genreSha256", Loop.Sha(genre), "appVersion", "0.6.1"));
            var up = new UpdatePanel(); var host = new Form(); host.Controls.Add(up); host.Show();
            // Starts from the default rules with no current rule file on disk.
            Rules.Reset(); File.Delete(Rules.CurFile); Rules.Load();
            string url = b + "/bad";
            // The source dialog gets the bad manifest URL and is saved; the AI form is left to
            // other handling.
            Modal.Reset(d =>
            {
                if (d is AiForm) return false;
                d.Controls.OfType<TextBox>().First().Text = url;
                d.Controls.OfType<Button>().First(x => x.Text == "保存").PerformClick();
                return true;
            });
            T.Call(up, "SetSource");
            Assert.Equal(url, Sync.ManifestUrl);
            T.Call(up, "DoCheck");
            Assert.Contains("SHA256 不符", T.Get<TextBox>(up, "log").Text);
            // The failed check must leave the rules unchanged.
            Assert.Equal("2026.12.1", Rules.Version);

            // With matching hashes both rule and genre update, the old rule is kept as
            // rule.prev.json, and the newer program version is only reported.
            Sync.SaveManifest(b + "/manifest");
            T.Call(up, "DoCheck");
            Assert.Equal("2026.12.2", Rules.Version);
            Assert.Equal("2026.12.2", Genre.Version);
            Assert.True(File.Exists(Path.Combine(Sync.RuleDir, "rule.prev.json")));
            Assert.Contains("程序本体有新版本 0.6.1", T.Get<TextBox>(up, "log").Text);
            // Rollback restores the previous rule version.
            T.Call(up, "DoRollback");
            Assert.Equal("2026.12.1", Rules.Version);
            // The genre URL now uses a different host name for the same server, so the genre is
            // refused while the rule update still goes through, and both results are reported.
            Loop.Set("/manifest", 200, Loop.Json("ruleVersion", "2026.12.2", "ruleUrl", b + "/rule", "sha256", Loop.Sha(rule),
                "genreVersion", "2026.12.3", "genreUrl", b.Replace("127.0.0.1", "localhost") + "/genre"));
            T.Call(up, "DoCheck");                                  // 规则已换、体裁地址外域：两句都报，检查记录照记
            Assert.Equal("2026.12.2", Rules.Version);
            Assert.StartsWith("规则已更新到 2026.12.2", Sync.LastResult);
            Assert.EndsWith("体裁包地址不在白名单内，已拒绝。", Sync.LastResult);
            T.Call(up, "OpenDir", Sync.RuleDir);
            // No dialog message may appear other than the source-set and rollback confirmations.
            Assert.DoesNotContain(Modal.Said, s => !s.StartsWith("已设置") && !s.StartsWith("把口径回滚"));

            var ai = new AiForm(); ai.Show();
            T.Get<TextBox>(ai, "url").Text = b + "/v1"; T.Get<TextBox>(ai, "model").Text = "stub";
            T.Get<TextBox>(ai, "key").Text = "sk-test"; T.Get<CheckBox>(ai, "on").Checked = true;
            // With URL, model and key filled, the connection test reports success; with the key
            // emptied, it must not.
            T.Call(ai, "TestConn");
            Assert.Contains(Modal.Said, s => s.StartsWith("连接正常"));
            T.Get<TextBox>(ai, "key").Text = "";
            T.Call(ai, "TestConn");
            Assert.DoesNotContain("连接正常", Modal.Said.Last());
            // Clearing the key must empty the stored key.
            Btn(ai, "清除密钥").PerformClick();
            Assert.Equal("", Ai.Key);
        }

        [Fact]
        public void Tax_ComputeImportSaveDraftAndAsk()
        {
            var e = T.Sample("汇算页");
            var f = T.Open(e);
            // Filling the years is expected to select the latest one.
            T.Call(f, "FillTaxYears"); T.Call(f, "RefreshTax");
            Assert.Equal("2025", T.Get<ComboBox>(f, "cbTaxYear").SelectedItem);
            T.Get<CheckBox>(f, "ckHt").Checked = true;
            T.Get<NumericUpDown>(f, "numPrepaid").Value = 10000;
            // Saving the flags marks that year as high-tech in the stored tax records.
            T.Call(f, "SaveTaxFlags"); T.Call(f, "RefreshTax");
            Assert.True(Store.Get(e.Id).Tax.Single(t => t.Year == 2025).HighTech);
            Assert.NotEmpty(T.Get<DataGridView>(f, "gTaxRd").Rows);

            string csv = Path.Combine(T.Root, "利润表.csv");
            // A two-column income statement of item name and current-year amount. The import
            // should map operating cost and administrative expense into that year's finance
            // record.
            File.WriteAllText(csv, "项目,本年金额\n营业收入,18000000\n营业成本,9000000\n管理费用,2500000\n销售费用,800000\n利润总额,4700000\n");
            // Dialogs other than the import form are file pickers, answered with the CSV; the
            // import form is confirmed.
            Modal.Reset(d => { if (!(d is ImportForm)) return Modal.PickFile(d, csv); Btn(d, "确认导入").PerformClick(); return true; });
            T.Call(f, "ImportTax");
            Assert.Contains(Modal.Said, s => s.StartsWith("已导入 2025 年度"));
            var y = Store.Get(e.Id).Fin.Single(x => x.Year == 2025);
            Assert.Equal(9000000, y.Cost); Assert.Equal(2500000, y.AdminExp);
            T.Call(f, "SaveFinance");                                   // 财务与研发页已按导入重载，保存不会写回旧数
            Assert.Equal(18000000, Store.Get(e.Id).Fin.Single(x => x.Year == 2025).MainRev);
            Assert.NotEmpty(T.Get<DataGridView>(f, "gTaxMain").Rows);

            var adj = T.Get<DataGridView>(f, "gAdj");
            // The fourth value is expected to be stored as the increase (Up) of the single
            // adjustment.
            adj.Rows.Add(new object[] { "业务招待费超限额", "50000.00", "30000.00", "20000.00", "0.00", "条例四十三条" });
            // One loss row: year, amount, and a zero third value.
            T.Get<DataGridView>(f, "gLoss").Rows.Add(new object[] { "2022", "100000.00", "0.00" });
            T.Call(f, "SaveTaxSheet");
            var ty = Store.Get(e.Id).Tax.Single(t => t.Year == 2025);
            Assert.Equal(20000, ty.Adjs.Single().Up); Assert.Equal(100000, ty.Losses.Single().Amount);

            T.Call(f, "ExportDraft");
            string draft = Directory.GetFiles(Store.OutDir, "企业所得税汇算底稿_2025.xlsx", SearchOption.AllDirectories).Single();
            // The workbook must have nine worksheet parts, counted from the zip entries.
            using (var z = ZipFile.OpenRead(draft)) Assert.Equal(9, z.Entries.Count(en => en.FullName.StartsWith("xl/worksheets/sheet")));
            Assert.Contains(SheetRead.Read(draft), r => r.Contains("应纳税所得额"));

            T.Get<TextBox>(f, "tbAsk").Text = "委外研发费用怎么加计？";
            T.Call(f, "AskTax");
            // The answer must open with the situation heading and mention the 80% figure for
            // outsourced R&D.
            Assert.StartsWith("【情况说明】", T.Get<TextBox>(f, "tbAns").Text);
            Assert.Contains("80%", T.Get<TextBox>(f, "tbAns").Text);
        }

        [Fact]
        public void Ocr_InstallPackRecogniseAndSaveText()
        {
            // The engine is stopped and its folder deleted so that the install-from-pack path
            // runs.
            Ocr.Shutdown();
            if (Directory.Exists(Ocr.Dir)) Directory.Delete(Ocr.Dir, true);
            var e = T.Sample("识图页");
            string img = Path.Combine(Store.EntFolder(e), "扫描件.png");
            using (var bmp = new Bitmap(900, 160))
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                // Draws the text with a named font so the image has something to recognise.
                g.DrawString("高新技术企业认定", new Font("WenQuanYi Zen Hei", 40), Brushes.Black, 20, 40);
                bmp.Save(img);
            }
            // The path is stored relative to Store.Root; the + 1 drops the separator.
            e.Mats[3].Path = img.Substring(Store.Root.Length + 1); e.Mats[3].Status = "有";
            var f = T.Open(e);
            string pack = Path.Combine(T.Repo, "bin", "Release", "ocr-pack.zip"), txt = Path.Combine(T.Root, "识别.txt"), got = null, bad = Path.Combine(T.Root, "坏图.png");
            bool stale = true;
            Modal.Reset(d =>
            {
                var o = d as OcrForm;
                // Dialogs other than the OCR form are file pickers: the engine pack when the title
                // mentions OCR, the output text file otherwise.
                if (o == null) return Modal.PickFile(d, d.Text.Contains("OCR") ? pack : txt);
                File.WriteAllText(bad, "不是图片"); o.LoadImage(bad);   // 好图之后选了张打不开的：不能拿它去识别
                // Records whether Run is enabled after an unreadable image replaced a good one;
                // the test expects false.
                stale = T.Get<Button>(o, "run").Enabled; o.LoadImage(img);
                T.Call(o, "Run");
                // Polls every 200 ms until text appears or the state label reports failure, then
                // saves and closes on the UI thread.
                var poll = new Timer { Interval = 200 };
                poll.Tick += delegate
                {
                    got = T.Get<TextBox>(o, "txt").Text;
                    if (got.Length == 0 && T.Get<Label>(o, "state").Text.IndexOf("失败") < 0) return;
                    poll.Stop();
                    o.BeginInvoke((MethodInvoker)delegate { T.Call(o, "SaveTxt"); o.Close(); });
                };
                poll.Start();
                return true;
            });
            T.Call(Btn(f, "扫描件识别…"), "OnClick", EventArgs.Empty);   // 按钮在没选中的页签上，PerformClick 不动
            Assert.Contains(Modal.Said, s => s.Contains("识别引擎已装到"));
            Assert.True(Ocr.Ready);
            Assert.False(stale); Assert.Contains(Modal.Said, s => s.StartsWith("这张图打不开"));
            // Spaces are removed because recognised text may contain them between characters.
            Assert.Contains("高新技术", got.Replace(" ", ""));
            Assert.Contains("高新技术", File.ReadAllText(txt));
        }

        [Fact]
        public void RenderDump_WritesPictureAndBoundsThenExits()
        {
            string root = Path.Combine(T.Root, "dump");
            // Starts the built program under mono with a separate data root, dump mode on, and the
            // users page selected.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(T.Repo, "bin", "Release", "GqDesk.exe") + "\"") { UseShellExecute = false };
            psi.EnvironmentVariables["GQ_DATA_ROOT"] = root;
            psi.EnvironmentVariables["GQ_DUMP"] = "1";
            psi.EnvironmentVariables["GQ_PAGE"] = "users";
            // The process must exit within 60 seconds.
            using (var p = Process.Start(psi)) Assert.True(p.WaitForExit(60000));
            Assert.True(File.Exists(Path.Combine(root, "数据", "form.png")));
            // bounds.txt must list UsersPanel as visible.
            Assert.Contains(File.ReadAllLines(Path.Combine(root, "数据", "bounds.txt")), l => l.Trim().StartsWith("UsersPanel") && l.Contains("vis=True"));
        }
    }
}
