/*
 * Builds the rules-update page: a header, six status labels, a row of buttons and a read-only text
 * box, all at fixed pixel positions. The constructor leaves the labels empty, and only Reload
 * fills them, from Rules, Sync and Ai. Reload runs again after a check, a rollback, a saved
 * source, or the AI settings dialog closing. DoCheck and DoRollback add their results to the text
 * box. Role-restricted actions compare Store.CurrentRole with the administrator role string.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GqDesk
{
    // 口径更新页：查版本、填地址、手动同步、回滚
    // 原则：没网照常用;出了岔子本地规则一定还在;企业数据不踩
    public class UpdatePanel : Panel
    {
        /// <summary>
        /// These status labels start with empty text and are written only by Reload, so they stay
        /// blank until a caller invokes it.
        /// </summary>
        private Label lVer, lSrc, lPath, lUrl, lLast, lAi;
        private TextBox log;
        private Button check, openRule, rollback, openConf;

        public UpdatePanel()
        {
            Dock = DockStyle.Fill; BackColor = Ui.Bg; Padding = new Padding(24, 18, 24, 18);
            var h1 = Ui.Lbl("更新与规则", 16, true); h1.Location = new Point(0, 0);
            var sub = Ui.Hint("企业名称、材料原件、账号、出稿全部只在本机；云端只放两样东西——口径规则包、程序本体。");
            sub.Location = new Point(2, 34);

            lVer = Ui.Lbl("", 11, true); lVer.Location = new Point(2, 70);
            lSrc = Ui.Hint(""); lSrc.Location = new Point(2, 96);
            lPath = Ui.Hint(""); lPath.Location = new Point(2, 116);
            lUrl = Ui.Hint(""); lUrl.Location = new Point(2, 136);
            lLast = Ui.Hint(""); lLast.Location = new Point(2, 156);
            lAi = Ui.Hint(""); lAi.Location = new Point(2, 176);

            check = Ui.Btn("立即检查更新", false); check.Location = new Point(2, 206); check.Width = 140;
            check.Click += (s, e) => DoCheck();
            rollback = Ui.Btn("恢复上一版规则", true); rollback.Location = new Point(154, 206); rollback.Width = 150;
            rollback.Click += (s, e) => DoRollback();
            openRule = Ui.Btn("打开规则目录", true); openRule.Location = new Point(316, 206); openRule.Width = 132;
            openRule.Click += (s, e) => OpenDir(Sync.RuleDir);
            openConf = Ui.Btn("填写更新源", true); openConf.Location = new Point(460, 206); openConf.Width = 132;
            openConf.Click += (s, e) => SetSource();
            var btnAi = Ui.Btn("AI 写作设置", false); btnAi.Location = new Point(604, 206); btnAi.Width = 148;
            // This is evaluated once, so the button shows or hides by the role in effect when the
            // panel is built.
            btnAi.Visible = Store.CurrentRole == "管理员";
            // Ai.Reload runs before this panel's Reload, so the AI status line reads the settings
            // as the dialog left them.
            btnAi.Click += (s, e) => { using (var f = new AiForm()) { f.ShowDialog(this); Ai.Reload(); Reload(); } };

            // The size is taken from the panel's client size at construction, 52 px narrower and
            // 274 px shorter. The four-side anchor then keeps those margins when the panel is
            // resized.
            log = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White, Font = Ui.F(9), Location = new Point(2, 254),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Size = new Size(ClientSize.Width - 52, ClientSize.Height - 274)
            };
            // This text is built once here, with the data directory, the manifest URL (or the
            // not-configured marker) and the AI config path. Reload does not rebuild it, so it
            // shows the values from construction time.
            log.Text =
"数据边界\r\n" +
"\u3000本机数据：" + Store.DataDir + "\r\n" +
"\u3000\u3000· 企业档案、材料原件、账号、出稿——留在本机。\r\n" +
"\u3000云端两项：\r\n" +
"\u3000\u3000· 规则包（改口径不用重装软件）：" + (Sync.Configured ? Sync.ManifestUrl : "未配置") + "\r\n" +
"\u3000\u3000· 程序本体：新版本装安装包覆盖，数据不动。\r\n\r\n" +
"AI 写作（可选，默认关闭）\r\n" +
"\u3000· 只在生成正文时调用云端模型；发送的是字段摘要（企业名称、领域、人员数、项目指标与金额、已录草稿），营业执照、审计报告、发票、图纸、客户名单、电话一律不发。\r\n" +
"\u3000· 密钥用 Windows 账户加密存 " + Path.Combine(Ai.ConfDir, "ai.json") + "，文件里没有明文。\r\n" +
"\u3000· 断网、密钥错、返回异常：自动退回模板，出卷照常完成；每卷写《AI_写作记录.txt》留档。\r\n\r\n" +
"更新策略\r\n" +
"\u3000· 只发 GET 请求，只允许配置里的同一个域名；\r\n\u3000· 规则包下载后校验 SHA256，再验一遍能不能用，才替换；坏包直接丢弃，旧规则继续用；\r\n" +
"\u3000· 替换前自动留一份 rule.prev.json，随时可回滚；\r\n\u3000· 断网、超时、清单挂了：一律静默降级，照常用本地规则开工。\r\n";

            Controls.Add(h1); Controls.Add(sub);
            Controls.Add(lVer); Controls.Add(lSrc); Controls.Add(lPath); Controls.Add(lUrl); Controls.Add(lLast); Controls.Add(lAi);
            Controls.Add(check); Controls.Add(rollback); Controls.Add(openRule); Controls.Add(openConf); Controls.Add(btnAi);
            Controls.Add(log);
        }

        public void Reload()
        {
            lVer.Text = "当前口径规则：v" + Rules.Version;
            // The publish date and the note are added only when non-empty, each after a full-width
            // space. With both empty, the line is just the prefix and Rules.Source.
            lSrc.Text = "来源：" + Rules.Source + (Rules.PublishedAt.Length > 0 ? "\u3000发布 " + Rules.PublishedAt : "") + (Rules.Note.Length > 0 ? "\u3000（" + Rules.Note + "）" : "");
            lPath.Text = "规则文件：" + Rules.CurFile;
            // When no source is configured, the line says offline use still works and points to
            // sync.json.
            lUrl.Text = "更新源：" + (Sync.Configured ? Sync.ManifestUrl : "未配置（纯离线也能用；要开更新，在 配置\\sync.json 里填 manifest）");
            lLast.Text = "上次检查：" + Sync.LastCheck + (Sync.LastResult.Length > 0 ? "\u3000" + Sync.LastResult : "");
            lAi.Text = Ai.StatusLine + (Ai.Cfg.LastTest.Length > 0 ? "\u3000上次测试 " + Ai.Cfg.LastTest : "") + "\u3000（只发字段摘要，不发原件）";
        }

        private void DoCheck()
        {
            // The check runs synchronously on the UI thread. The button is disabled and a wait
            // cursor shown, and finally restores both even if CheckRules throws.
            check.Enabled = false; Cursor = Cursors.WaitCursor;
            string msg;
            try { Sync.CheckRules(out msg); } finally { Cursor = Cursors.Default; check.Enabled = true; }
            // Reload runs before the message is added, so the labels already show the new
            // last-check time and result.
            Reload();
            // Newlines in the result are flattened to spaces, so each check makes one timestamped
            // line in the text box.
            log.AppendText("\r\n[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg.Replace("\n", " "));
            // Only checks run by the administrator role are written to the persistent operation
            // log.
            if (Store.CurrentRole == "管理员") Store.Log(Store.CurrentUser, "检查更新", msg.Replace("\n", " "));
        }

        private void SetSource()
        {
            // Non-administrators get an information box and the dialog is never built.
            if (Store.CurrentRole != "管理员")
            {
                MessageBox.Show(this, "更新源地址只有管理员能改。", "权限不足", MessageBoxButtons.OK, MessageBoxIcon.Information); return;
            }
            // The dialog is built by hand and disposed by the using block. It is pre-filled with
            // the current manifest URL.
            using (var f = new Form())
            {
                f.Text = "设置规则发布源"; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false; f.MinimizeBox = false; f.ClientSize = new Size(560, 196); f.Font = Ui.F(9);
                var l1 = new Label(); l1.Text = "规则清单地址（manifest.json 的完整 URL）：";
                l1.Location = new Point(16, 16); l1.AutoSize = true; f.Controls.Add(l1);
                var tb = new TextBox(); tb.Location = new Point(16, 42); tb.Width = 524; tb.Text = Sync.ManifestUrl; f.Controls.Add(tb);
                var hint = new Label(); hint.Location = new Point(16, 76); hint.Size = new Size(524, 62);
                hint.ForeColor = Color.FromArgb(96, 96, 96);
                hint.Text = "例：https://update.example/manifest.json\r\n留空＝纯离线，程序照常用本地规则；填了以后点“立即检查更新”才会联网比对版本。\r\n只下发口径包与体裁包，企业档案不会上传。";
                f.Controls.Add(hint);
                var ok = new Button(); ok.Text = "保存"; ok.Location = new Point(360, 148); ok.Width = 86;
                ok.Click += delegate
                {
                    // Null text becomes "" and is trimmed. Empty input is accepted and means
                    // offline mode; non-empty input must start with "http", otherwise the dialog
                    // stays open.
                    var v = (tb.Text ?? "").Trim();
                    if (v.Length > 0 && !v.StartsWith("http"))
                    { MessageBox.Show(f, "地址要以 http:// 或 https:// 开头。", "格式不对", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // If SaveManifest returns false, a warning is shown and the dialog stays open,
                    // so nothing is logged.
                    if (!Sync.SaveManifest(v)) { MessageBox.Show(f, "写入失败，检查一下数据目录是否可写。", "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    Store.Log(Store.CurrentUser, "设置更新源", v.Length > 0 ? v : "（留空，纯离线）");
                    // Setting DialogResult to OK before Close makes ShowDialog return OK. That is
                    // the only path into the refresh below; Cancel or the close box skip it.
                    f.DialogResult = DialogResult.OK; f.Close();
                };
                f.Controls.Add(ok);
                var no = new Button(); no.Text = "取消"; no.Location = new Point(454, 148); no.Width = 86; no.DialogResult = DialogResult.Cancel; f.Controls.Add(no);
                f.AcceptButton = ok; f.CancelButton = no;
                // Sync.Init runs before Reload and before Sync.Configured is read for the
                // confirmation message.
                if (f.ShowDialog(this) == DialogResult.OK)
                { Sync.Init(); Reload(); MessageBox.Show(this, Sync.Configured ? "已设置：" + Sync.ManifestUrl : "已设为纯离线模式。", "更新源", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            }
        }

        private void DoRollback()
        {
            // The rollback source is rule.prev.json in the rule directory. Without it, the user is
            // told there is nothing to roll back.
            var prev = Path.Combine(Sync.RuleDir, "rule.prev.json");
            if (!File.Exists(prev)) { MessageBox.Show(this, "没有上一版规则可回滚。", "提示"); return; }
            if (MessageBox.Show(this, "把口径回滚到上一版？\n企业数据不受影响。", "确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            // The copy overwrites the current rule file, then Rules.Load runs so Rules.Version is
            // the restored version when it is logged and shown. Any exception from these steps
            // goes to a message box, and the text-box line is added only when all steps succeed.
            try { File.Copy(prev, Rules.CurFile, true); Rules.Load(); Store.Log(Store.CurrentUser, "规则回滚", Rules.Version); Reload(); log.AppendText("\r\n已回滚到上一版规则：" + Rules.Version); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "回滚失败"); }
        }

        private void OpenDir(string dir)
        {
            // A missing directory is created first, so Explorer opens an empty folder rather than
            // failing. The path is quoted so a path with spaces reaches explorer.exe as one
            // argument.
            try { if (!Directory.Exists(dir)) Directory.CreateDirectory(dir); Process.Start("explorer.exe", "\"" + dir + "\""); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message); }
        }
    }
}
