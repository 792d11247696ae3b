/*
 * Collects the basic data for a new enterprise in a modal form and checks that the name and
 * founding date are filled. It then saves a new record through Store, writes a log entry and puts
 * the new record's Id in NewId. The caller reads NewId when ShowDialog returns OK. The
 * technology-field values are stored empty here.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GqDesk
{
    public class NewEnterpriseDialog : Form
    {
        TextBox tbName, tbCredit, tbReg, tbAddr, tbContact, tbPhone, tbMemo;
        NumericUpDown numTotal, numTech, numYear;
        public string NewId;

        public NewEnterpriseDialog()
        {
            Text = "新建企业档案"; ClientSize = new Size(660, 412); StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; BackColor = Color.FromArgb(248, 250, 252);

            tbName = Ui.Txt("", 250); tbCredit = Ui.Txt("", 250); tbReg = Ui.Txt("", 250);
            tbAddr = Ui.Txt("", 250); tbContact = Ui.Txt("", 250); tbPhone = Ui.Txt("", 250); tbMemo = Ui.Txt("", 250);
            numTotal = new NumericUpDown { Maximum = 999999, Width = 250, Font = Ui.F(9.5f) };
            numTech = new NumericUpDown { Maximum = 999999, Width = 250, Font = Ui.F(9.5f) };
            // Minimum and Maximum are assigned before Value in the initializer, so the current
            // year is checked against the 2020–2040 range rather than the default 0–100.
            numYear = new NumericUpDown { Minimum = 2020, Maximum = 2040, Value = DateTime.Now.Year, Width = 250, Font = Ui.F(9.5f) };

            // Rows are 46 px apart starting at 20, so after six rows y is 20 + 6 × 46 = 296. The
            // hint goes there and the buttons go 52 px lower, at 348.
            int y = 20, g = 46;
            AddRow(20, y, "企业名称 *", tbName, "统一社会信用代码", tbCredit); y += g;
            AddRow(20, y, "成立日期 *（2018-06-15）", tbReg, "注册地址", tbAddr); y += g;
            AddRow(20, y, "联系人", tbContact, "联系电话", tbPhone); y += g;
            AddRow(20, y, "职工总数", numTotal, "科技人员数", numTech); y += g;
            AddRow(20, y, "申报年度", numYear, "", null); y += g;
            AddRow(20, y, "备注", tbMemo, "", null); y += g;

            var hint = Ui.Hint("成立日期必填——系统按 365 天判“成立年限”；科技人员占比、研发费占比随录随算。\n技术领域不在这儿选：等材料收齐、方向定了，到企业工作台「档案」页再填（一级→二级→三级）。");
            hint.Location = new Point(22, y); hint.AutoSize = false; hint.Size = new Size(600, 52);

            var btnOk = Ui.Btn("建 档", false); btnOk.Location = new Point(430, y + 52); btnOk.Width = 200; btnOk.Height = 36;
            btnOk.Click += (s, e) => SaveIt();
            var btnCancel = Ui.Btn("取消", true); btnCancel.Location = new Point(320, y + 52);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(hint); Controls.Add(btnOk); Controls.Add(btnCancel);
            Ui.FitDialog(this);
        }

        /// <summary>
        /// Lays out a two-column row: captions at y with their inputs 18 px below, and the second
        /// column offset 300 px. An empty second caption or a null control leaves that half blank.
        /// </summary>
        void AddRow(int x, int y, string l1, Control c1, string l2, Control c2)
        {
            var a = Ui.Hint(l1); a.Location = new Point(x, y);
            if (c1 != null) { c1.Location = new Point(x, y + 18); Controls.Add(c1); }
            Controls.Add(a);
            if (l2 != null && l2.Length > 0) { var b = Ui.Hint(l2); b.Location = new Point(x + 300, y); Controls.Add(b); }
            if (c2 != null) { c2.Location = new Point(x + 300, y + 18); Controls.Add(c2); }
        }

        void SaveIt()
        {
            if (tbName.Text.Trim().Length == 0) { MessageBox.Show(this, "企业名称必填", "缺信息", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // Only presence is checked; the date text is stored exactly as typed, trimmed but not
            // parsed.
            if (tbReg.Text.Trim().Length == 0) { MessageBox.Show(this, "成立日期必填，否则判不了成立年限", "缺信息", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            var e = Enterprise.New(Store.CurrentUser);
            e.Name = tbName.Text.Trim(); e.Credit = tbCredit.Text.Trim(); e.RegDate = tbReg.Text.Trim();
            e.Addr = tbAddr.Text.Trim(); e.Contact = tbContact.Text.Trim(); e.Phone = tbPhone.Text.Trim();
            e.Field1 = ""; e.Field2 = ""; e.Field3 = "";
            e.StaffTotal = (int)numTotal.Value; e.StaffTech = (int)numTech.Value; e.Year = (int)numYear.Value;
            e.Memo = tbMemo.Text.Trim();
            Store.Save(e); Store.Log(Store.CurrentUser, "新建企业", e.Name);
            // NewId is set before Close so the caller can read it after ShowDialog returns.
            NewId = e.Id; DialogResult = DialogResult.OK; Close();
        }
    }
}
