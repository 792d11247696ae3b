/*
 * Three WinForms dialogs for the AI writing feature, all sharing the static Ai settings object.
 * AiForm fills its controls from Ai.Cfg and Ai.Key when built, and Collect copies them back before
 * both saving and testing, so a test runs with the form's current values. SendPreviewForm turns an
 * Enterprise into a read-only text summary and returns OK, Ignore or Cancel, exposing SkipNext to
 * the caller. BusyForm shows a marquee and a Cancelled flag for the caller to poll, and SetText
 * pumps messages so the label repaints and the cancel click is handled.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GqDesk
{
    /// <summary>
    /// Settings dialog whose edits reach Ai.Cfg only through Collect, which runs from the save and
    /// test buttons.
    /// </summary>
    public class AiForm : Form
    {
        /// <summary>
        /// on mirrors Ai.Cfg.Enabled, while ask is the inverse of Ai.Cfg.SkipPreview: checked means
        /// the preview is shown.
        /// </summary>
        CheckBox on, ask;
        TextBox url, model, key;
        NumericUpDown temp;
        /// <summary>
        /// Shows Ai.StatusLine and is refreshed after each save, test or key clear so it tracks the
        /// current settings.
        /// </summary>
        Label state;

        public AiForm()
        {
            Text = "AI 写作设置";
            ClientSize = new Size(680, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.FromArgb(248, 250, 252); Font = Ui.F(9.5f);

            Label t = Ui.Lbl("AI 写作", 14f, true); t.ForeColor = Color.FromArgb(18, 48, 76);
            t.Location = new Point(20, 16);
            Label tip = Ui.Hint("只用于“把字段写成正文”：立项书、结题报告、产品简介、组织管理水平、研发活动说明。");
            tip.Location = new Point(22, 48);

            on = new CheckBox();
            on.Text = "启用 AI 写作（没配好或断网时自动退回模板，出卷不会中断）";
            on.Font = Ui.F(9.5f); on.AutoSize = true; on.Checked = Ai.Cfg.Enabled;
            on.Location = new Point(22, 76);

            Label l1 = Ui.Hint("接口地址（OpenAI 兼容，填到 /api/v3 这一级）");
            l1.Location = new Point(22, 108);
            url = Ui.Txt(Ai.Cfg.BaseUrl, 620); url.Location = new Point(22, 126);

            Label l2 = Ui.Hint("模型名（火山方舟填接入点 ID 或模型名，DeepSeek／通义等填对应模型）");
            l2.Location = new Point(22, 158);
            model = Ui.Txt(Ai.Cfg.Model, 620); model.Location = new Point(22, 176);

            Label l3 = Ui.Hint("API 密钥（用 Windows 账户加密后存本机，文件里看不到明文）");
            l3.Location = new Point(22, 208);
            // The key box starts empty and takes the stored key only when Ai.Key is non-empty; the
            // system password character masks it either way.
            key = Ui.Txt("", 440); key.Location = new Point(22, 226);
            key.UseSystemPasswordChar = true;
            if (Ai.Key.Length > 0) key.Text = Ai.Key;

            Label l4 = Ui.Hint("温度（0.4—0.8 更稳）"); l4.AutoSize = false; l4.Size = new Size(180, 18);
            l4.Location = new Point(478, 208);
            temp = new NumericUpDown();
            temp.Font = Ui.F(9.5f);
            temp.DecimalPlaces = 2; temp.Increment = 0.05m;
            temp.Minimum = 0; temp.Maximum = 1.2m;
            // NumericUpDown rejects values outside Minimum..Maximum, so the stored temperature
            // must lie between 0 and 1.2 for this assignment to succeed.
            temp.Value = (decimal)Ai.Cfg.Temperature;
            temp.Location = new Point(478, 226); temp.Width = 80;

            ask = new CheckBox();
            ask.Text = "每次出卷前先给我看“这次要发哪些字段”";
            ask.Font = Ui.F(9.5f); ask.AutoSize = true; ask.Checked = !Ai.Cfg.SkipPreview;
            ask.Location = new Point(22, 266);

            state = Ui.Hint(Ai.StatusLine);
            state.BackColor = Color.FromArgb(248, 250, 252);
            state.Location = new Point(22, 294);
            state.AutoSize = false; state.Size = new Size(630, 24);

            Label pol = new Label();
            pol.Font = Ui.F(8.8f); pol.ForeColor = Ui.Muted;
            pol.BackColor = Color.FromArgb(248, 250, 252);
            pol.AutoSize = false; pol.Size = new Size(632, 132);
            pol.Location = new Point(22, 326);
            pol.Text =
                "发什么：企业名称、主营产品、技术领域、职工与科技人员数，项目名称／编号／起止／负责人／人数／预算与实际，产品名称／编号／收入／技术指标原文、知识产权名称、成果转化数量，以及档案里已经录入的草稿正文。\r\n" +
                "不发什么：营业执照、审计报告、财务报表原件、发票、图纸、检测报告扫件、客户名单、联系人电话。\r\n" +
                "每一卷的发送清单与调用结果都会写进出稿目录的《AI_写作记录.txt》，留档备查。";

            Button save = Ui.Btn("保存", false); save.Location = new Point(22, 470); save.Width = 120;
            save.Click += delegate { SaveCfg(); };
            Button tst = Ui.Btn("测试连接", true); tst.Location = new Point(152, 470); tst.Width = 120;
            tst.Click += delegate { TestConn(); };
            Button clr = Ui.Btn("清除密钥", true); clr.Location = new Point(282, 470); clr.Width = 120;
            // Clearing writes straight to Ai: it empties the stored key, disables AI and saves at
            // once without Collect, so other unsaved edits in the form are not copied into Ai.Cfg
            // here.
            clr.Click += delegate
            {
                if (MessageBox.Show(this, "清除本机保存的密钥？清除后 AI 写作自动停用，出卷仍可用模板。",
                    "确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                key.Text = ""; Ai.SetKey("");
                Ai.Cfg.Enabled = false; Ai.Save(); on.Checked = false;
                state.Text = Ai.StatusLine;
                MessageBox.Show(this, "已清除。", "完成");
            };
            Button cls = Ui.Btn("关闭", true); cls.Location = new Point(412, 470); cls.Width = 110;
            cls.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(t); Controls.Add(tip); Controls.Add(on);
            Controls.Add(l1); Controls.Add(url); Controls.Add(l2); Controls.Add(model);
            Controls.Add(l3); Controls.Add(key); Controls.Add(l4); Controls.Add(temp);
            Controls.Add(ask); Controls.Add(state); Controls.Add(pol);
            Controls.Add(save); Controls.Add(tst); Controls.Add(clr); Controls.Add(cls);
            // Called after every control is added so the fitting sees the full layout.
            Ui.FitDialog(this);
        }

        /// <summary>
        /// Copies every control into Ai.Cfg without saving, trimming the address, model and key.
        /// SetKey runs when the trimmed key is empty or differs from Ai.Key; for example, with
        /// Ai.Key "abc" and the box holding " abc ", the trimmed value matches and SetKey is
        /// skipped.
        /// </summary>
        void Collect()
        {
            Ai.Cfg.Enabled = on.Checked;
            Ai.Cfg.BaseUrl = url.Text.Trim();
            Ai.Cfg.Model = model.Text.Trim();
            Ai.Cfg.Temperature = (double)temp.Value;
            Ai.Cfg.SkipPreview = !ask.Checked;
            string k = key.Text.Trim();
            if (k.Length == 0 || k != Ai.Key) Ai.SetKey(k);
        }

        void SaveCfg()
        {
            // Collect must come before Save so the values written are the ones in the form.
            Collect(); Ai.Save();
            // The log line records only the enabled state and the model name.
            Store.Log(Store.CurrentUser, "AI 设置", (Ai.Cfg.Enabled ? "启用" : "关闭") + " · " + Ai.Cfg.Model);
            state.Text = Ai.StatusLine;
            DialogResult = DialogResult.OK; Close();
        }

        /// <summary>
        /// Collect changes Ai.Cfg in memory before testing but nothing is saved here, so those
        /// values stay in Ai.Cfg even if the dialog is then closed with 关闭.
        /// </summary>
        void TestConn()
        {
            Collect();
            Cursor = Cursors.WaitCursor;
            string msg; bool ok;
            // The finally block restores the cursor even if Ai.Test throws; in that case the
            // exception propagates and no message box is shown.
            try { ok = Ai.Test(out msg); } finally { Cursor = Cursors.Default; }
            state.Text = Ai.StatusLine;
            // The list of common causes is appended only when the test fails.
            MessageBox.Show(this, msg + (ok ? "" : "\n\n常见原因：密钥错、模型名不是接入点 ID、接口地址多了或少了一层路径、公司网络挡了外网。"),
                ok ? "连接正常" : "连接失败", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }
    }

    /// <summary>发送前预览：列出这一次将发送的字段，用户可看见且可取消。</summary>
    public class SendPreviewForm : Form
    {
        /// <summary>
        /// Set only by the AI button, from the skip checkbox; the caller reads it after an OK
        /// result.
        /// </summary>
        public bool SkipNext;
        public SendPreviewForm(Enterprise e)
        {
            Text = "出卷前：本次将发送的字段";
            ClientSize = new Size(660, 520);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.FromArgb(248, 250, 252);

            // One call per project, one per product, plus two fixed ones for organisation
            // management and the R&D activity description; 3 projects and 2 products give 7.
            int nModel = e.Rds.Count + e.Pss.Count + 2;

            Label t = Ui.Lbl("这次会把下面这些字段发给云端模型", 12.5f, true);
            t.ForeColor = Color.FromArgb(18, 48, 76);
            t.Location = new Point(20, 16);
            Label d = Ui.Hint("共 " + nModel + " 次调用（每个研发项目 1 次、每个产品 1 次、组织管理 1 次、研发活动说明 1 次）。");
            d.Location = new Point(22, 46);

            TextBox body = new TextBox();
            body.Multiline = true; body.ReadOnly = true;
            body.ScrollBars = ScrollBars.Vertical;
            body.BorderStyle = BorderStyle.FixedSingle;
            body.BackColor = Color.White; body.Font = Ui.F(9f);
            body.Location = new Point(22, 72); body.Size = new Size(616, 330);
            body.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Select(0,0) puts the caret at the start so the text is not highlighted; the Shown
            // handler repeats it once the form is on screen.
            body.Text = Build(e);
            body.TabStop = false;
            body.Select(0, 0);

            CheckBox skip = new CheckBox();
            skip.Text = "以后不再问，直接生成（在“更新与规则 → AI 写作设置”里可改回来）";
            skip.Font = Ui.F(8.8f); skip.AutoSize = true;
            skip.Location = new Point(22, 414);

            Button go = Ui.Btn("用 AI 生成", false); go.Location = new Point(22, 452); go.Width = 132;
            // OK means generate with AI, Ignore means templates only, and Cancel aborts.
            go.Click += delegate { SkipNext = skip.Checked; DialogResult = DialogResult.OK; Close(); };
            Button tpl = Ui.Btn("只用模板", true); tpl.Location = new Point(164, 452); tpl.Width = 120;
            tpl.Click += delegate { DialogResult = DialogResult.Ignore; Close(); };
            Button no = Ui.Btn("取消", true); no.Location = new Point(294, 452); no.Width = 100;
            no.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(t); Controls.Add(d); Controls.Add(body); Controls.Add(skip);
            Controls.Add(go); Controls.Add(tpl); Controls.Add(no);
            Shown += delegate { body.Select(0, 0); };
            Ui.FitDialog(this);
        }

        /// <summary>
        /// Builds the preview text from the enterprise record. The project and product sections are
        /// left out when their lists are empty. Amounts are divided by 10000 and printed with two
        /// decimals, so a budget of 1234567 shows as 123.46 万元. Draft text appears only as a
        /// character count, not as content.
        /// </summary>
        static string Build(Enterprise e)
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("【企业】" + e.Name);
            b.AppendLine("　　主营产品／服务：" + (string.IsNullOrEmpty(e.MainBiz) ? "（未填）" : e.MainBiz));
            b.AppendLine("　　技术领域：" + Fields.FullPath(e) + "（" + Fields.Code(e) + "）");
            b.AppendLine("　　职工 " + e.StaffTotal + " 人，科技人员 " + e.StaffTech + " 人");
            b.AppendLine();
            if (e.Rds.Count > 0)
            {
                b.AppendLine("【研发项目】每人次发送：" + e.Rds.Count + " 个项目");
                // The draft figure is the sum of the trimmed lengths of Purpose, Content, Route
                // and Result.
                foreach (RdItem it in e.Rds) b.AppendLine("　　" + it.Code + " " + it.Name + "｜" + it.StartDate + "—" + it.EndDate
                    + "｜负责人 " + it.Leader + "｜" + it.Members + " 人｜预算 " + (it.Budget / 10000.0).ToString("0.00")
                    + "/实际 " + (it.Cost / 10000.0).ToString("0.00") + " 万元｜已有草稿 " +
                    (Draft(it.Purpose) + Draft(it.Content) + Draft(it.Route) + Draft(it.Result)) + " 字");
                b.AppendLine();
            }
            if (e.Pss.Count > 0)
            {
                b.AppendLine("【高新技术产品】每人次发送：" + e.Pss.Count + " 个产品");
                // A null RdCodes prints as an empty string rather than failing the concatenation.
                foreach (PsItem it in e.Pss) b.AppendLine("　　" + it.Code + " " + it.Name + "｜收入 " + (it.Income / 10000.0).ToString("0.00")
                    + " 万元｜技术指标 " + Draft(it.Tech) + " 字｜对应 RD " + (it.RdCodes ?? ""));
                b.AppendLine();
            }
            b.AppendLine("【研发组织管理水平】企业基本情况 + 近三年研发费／收入 + 项目、知识产权、转化数量");
            b.AppendLine("【近三年研发活动说明】分年度项目与费用、项目清单、成果转化数量");
            b.AppendLine();
            b.AppendLine("不会发送：营业执照、审计报告与财报原件、发票、图纸、检测报告扫件、客户名单、联系人电话。");
            b.AppendLine("每个字段都能在上面找到出处——全部来自本机企业档案。");
            return b.ToString();
        }

        /// <summary>
        /// Null or empty gives 0; otherwise the length after trimming, so text that is only
        /// whitespace also counts as 0.
        /// </summary>
        static int Draft(string s) { return string.IsNullOrEmpty(s) ? 0 : s.Trim().Length; }
    }

    /// <summary>调用期间的应答窗口：跑马灯 + 可取消。单线程 WinForms 下用 DoEvents 让界面重绘。</summary>
    public class BusyForm : Form
    {
        /// <summary>
        /// Set by the cancel button and never reset here; the caller has to poll it between steps.
        /// </summary>
        public bool Cancelled;
        Label lb;
        public BusyForm(string title)
        {
            Text = title;
            ClientSize = new Size(520, 168);
            StartPosition = FormStartPosition.CenterParent;
            // With ControlBox off there is no close box, so the cancel button is the only way the
            // user can signal a stop.
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ControlBox = false;
            BackColor = Color.FromArgb(248, 250, 252);
            ShowInTaskbar = false;

            Label t = Ui.Lbl(title, 11.5f, true); t.ForeColor = Color.FromArgb(18, 48, 76);
            t.Location = new Point(20, 16);
            lb = Ui.Hint("准备…");
            lb.AutoSize = false; lb.Size = new Size(480, 40);
            lb.Location = new Point(22, 48);
            ProgressBar p = new ProgressBar(); p.Style = ProgressBarStyle.Marquee; p.MarqueeAnimationSpeed = 26;
            p.Location = new Point(22, 92); p.Size = new Size(476, 14);
            Button cancel = Ui.Btn("取消", true);
            cancel.Location = new Point(380, 118); cancel.Width = 116; cancel.Height = 28;
            cancel.Click += delegate
            {
                Cancelled = true;
                // Disabled after the first click so repeated clicks have no further effect.
                cancel.Enabled = false;
                lb.Text = "正在取消…（当前这一次模型调用结束后停下）";
            };

            Controls.Add(t); Controls.Add(lb); Controls.Add(p); Controls.Add(cancel);
            Ui.FitDialog(this);
        }

        /// <summary>
        /// Updates the status line, then DoEvents processes pending paint and click messages so the
        /// dialog stays responsive while the caller works on the UI thread. Any exception from
        /// DoEvents is swallowed.
        /// </summary>
        public void SetText(string s)
        {
            lb.Text = s;
            try { Application.DoEvents(); } catch { }
        }
    }
}
