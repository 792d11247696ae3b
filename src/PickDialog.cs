/*
 * Provides two modal dialogs. PickDialog lists ranked technical-field picks and hands back the
 * chosen one in Selected. RecDialog lays out labelled text boxes in two columns and, on confirm,
 * copies their texts into Values by key. Both report the outcome through DialogResult, so callers
 * read Selected or Values only after OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GqDesk
{
    // 技术领域选单
    public class PickDialog : Form
    {
        private ListBox list;
        public Fields.Pick Selected;
        public PickDialog(List<Fields.Pick> picks, string current)
        {
            Text = "推荐技术领域"; ClientSize = new Size(660, 420);
            StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; BackColor = Color.FromArgb(248, 250, 252);
            var tip = Ui.Hint("按企业名称、主营产品、知识产权与项目名称命中词排序。领域要你自己点头——选错整套材料都白写。");
            tip.Location = new Point(16, 12); tip.AutoSize = false; tip.Size = new Size(620, 34);
            var cur = Ui.Hint("当前：" + (string.IsNullOrEmpty(current) ? "（未选定）" : current)); cur.Location = new Point(16, 44);
            list = new ListBox(); list.Font = Ui.F(9.5f);
            list.Location = new Point(16, 68); list.Size = new Size(628, 280); list.IntegralHeight = false;
            // One list item is added per pick, in the same order, so a list index is also an index
            // into picks. Accept depends on this. When L3 is empty, the level-two name is shown
            // instead.
            foreach (var p in picks)
                list.Items.Add(p.Code + "　" + (p.L3.Length > 0 ? p.L3 : p.L2) + "　· " + p.Top + "／" + p.L2 + "　（" + p.Score + "）");
            // Preselecting the first, highest-ranked entry lets the user accept it without
            // clicking the list.
            if (list.Items.Count > 0) list.SelectedIndex = 0;
            // Double-click and the OK button share Accept, so both paths apply the same selection
            // check.
            list.DoubleClick += (s, e) => Accept(picks);
            var ok = Ui.Btn("采纳这条", false); ok.Location = new Point(16, 362); ok.Width = 130;
            ok.Click += (s, e) => Accept(picks);
            var cancel = Ui.Btn("取消", true); cancel.Location = new Point(156, 362);
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(tip); Controls.Add(cur); Controls.Add(list); Controls.Add(ok); Controls.Add(cancel);
            Ui.FitDialog(this);
        }
        private void Accept(List<Fields.Pick> picks)
        {
            // With nothing selected the dialog stays open and Selected keeps its previous value.
            if (list.SelectedIndex < 0) return;
            Selected = picks[list.SelectedIndex];
            DialogResult = DialogResult.OK; Close();
        }
    }

    // 多字段推荐对话框（知识产权等一次采集）
    public class RecDialog : Form
    {
        /// <summary>
        /// Filled only by Collect, so it stays empty after Cancel.
        /// </summary>
        public Dictionary<string, string> Values = new Dictionary<string, string>();
        private Dictionary<string, TextBox> boxes = new Dictionary<string, TextBox>();
        private string[] keys;
        // multi：以下标区分的"多行文本框"集合 = 这些项放多行框。
        public RecDialog(string title, string[] labels, string[] k, string[] vals, bool[] multi)
        {
            // Parallel arrays: labels and k must be at least as long as each other's loop range.
            // vals may be shorter, and missing entries become empty boxes.
            keys = k;
            Text = title; StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            BackColor = Color.FromArgb(248, 250, 252);
            Font = Ui.F(9.5f); ClientSize = new Size(720, 200);
            var body = new Panel();
            body.AutoScroll = true;
            body.BackColor = Color.FromArgb(248, 250, 252);

            // y is the top of the current row. col is 0 when the next narrow field starts a row
            // and 1 when it fills the right half.
            int y = 14, col = 0; // 双列排布
            for (int i = 0; i < k.Length; i++)
            {
                // A null or shorter multi array makes the remaining fields narrow.
                bool wide = multi != null && i < multi.Length && multi[i];
                // 宽文本框之前若有悬空单列，先换行
                if (wide && col == 1) { y += 50; col = 0; }
                // Narrow fields are 330 wide at x 16 or 366; wide fields span 668 from x 16.
                int cx = wide ? 16 : (col == 0 ? 16 : 366);
                int w = wide ? 668 : 330;
                var l = Ui.Hint(labels[i]); l.Location = new Point(cx, y);
                var t = new TextBox();
                t.Font = Ui.F(9.5f);
                t.Text = i < vals.Length ? (vals[i] ?? "") : "";
                t.BorderStyle = BorderStyle.FixedSingle; t.Location = new Point(cx, y + 18);
                t.Width = w;
                if (wide) { t.Multiline = true; t.Height = 62; t.ScrollBars = ScrollBars.Vertical; }
                body.Controls.Add(l); body.Controls.Add(t);
                // If a key repeats, the later text box replaces the earlier one here, and only its
                // text reaches Values.
                boxes[k[i]] = t;
                // A wide field takes an 84-pixel row. A narrow pair advances 50 pixels after its
                // right-hand member. For example, narrow A, wide B, narrow C: A at 14, B moves to
                // 64, C at 148, and the final open column makes y 198.
                if (wide) { y += 84; col = 0; }
                else { if (col == 0) col = 1; else { y += 50; col = 0; } }
            }
            // Closes a row left with only its left-hand field, so the height below counts it.
            if (col == 1) y += 50;
            var foot = new Panel(); foot.Height = 52; foot.Dock = DockStyle.Bottom;
            var ok = Ui.Btn("确定", false); ok.Location = new Point(16, 10); ok.Width = 120;
            ok.Click += (s, e) => Collect();
            var cancel = Ui.Btn("取消", true); cancel.Location = new Point(146, 10); cancel.Width = 100;
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            foot.Controls.Add(ok); foot.Controls.Add(cancel);
            body.Dock = DockStyle.Fill;
            Controls.Add(body); Controls.Add(foot);
            // Adds room for the footer panel plus a margin. The 198 from the example gives 302.
            int ideal = y + 52 + 52;
            // The height is capped below the screen's work area. Fields beyond it are reached
            // through the body panel's scrolling.
            ClientSize = new Size(720, Math.Min(ideal, Ui.WorkArea(null).Height - 60));
            Ui.FitDialog(this);
        }
        private void Collect()
        {
            Values.Clear();
            // Values is rebuilt from keys in order. A key without a box gets "".
            foreach (var k in keys) Values[k] = boxes.ContainsKey(k) ? boxes[k].Text : "";
            DialogResult = DialogResult.OK; Close();
        }
    }
}
