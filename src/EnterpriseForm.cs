/*
 * Shows one enterprise record for editing in a window of nine tabs, all working on the single
 * `ent` object loaded in the constructor. The tab builders create the controls, then LoadAll
 * copies `ent` into each tab. Each save handler reads its grid or fields back into `ent`, persists
 * it with Store.Save and usually calls RunCheck, which rebuilds the header chips, gate and score
 * tables and audit list from Calc.Check. The documents tab edits the same RD, PS and staff lists
 * through record dialogs. The tax tab keeps per-year flags, adjustments and losses in TaxYear
 * objects from Tax.Get.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GqDesk
{
    // 单个企业的工作窗口：档案、财务研发、出卷、知识产权、成果转化、组织管理、材料、体检、汇算
    public class EnterpriseForm : Form
    {
        private MainForm main;
        /// <summary>
        /// Identifier passed by the caller; the record itself is fetched once into `ent` from it.
        /// </summary>
        private string eid;
        /// <summary>
        /// The one enterprise record every tab reads and writes; Store.Get may return null, in
        /// which case LoadAll leaves the tabs empty.
        /// </summary>
        private Enterprise ent;
        /// <summary>
        /// Header labels: the title plus three status chips recoloured by SetChip on every
        /// RunCheck, and the verdict line on the check tab.
        /// </summary>
        private Label title, chipGate, chipScore, chipMat, verdict;
        private TextBox tbName, tbCredit, tbReg, tbAddr, tbContact, tbPhone, tbMemo, tbBiz;
        private ComboBox cbField, cbSub, cbSub3, cbStage, cbOwner;
        private NumericUpDown numTotal, numTech, numYear;
        private CheckBox ckOk;
        private Label lbStaff;
        private DataGridView gFin, gRd, gProj, gPs;
        private Label lbFin;
        private DataGridView gIp, gTr, gMat;
        private Label lbOrg;
        private DataGridView gGate, gScore;
        private ListBox lstAudit;
        private DataGridView gDocRd, gDocPs, gDocStaff;
        private Label lbDocs;
        private ComboBox cbTaxYear;
        private CheckBox ckHt, ckSmall, ckChip, ckNeg;
        private NumericUpDown numPrepaid;
        private DataGridView gTaxMain, gTaxRd, gRisk, gAdj, gLoss;
        private TextBox tbAsk, tbAns;
        private Label lbTaxHead, lbTaxNote;
        /// <summary>
        /// Last result of Tax.Calc, kept so AskTax can send the current figures without
        /// recalculating when one already exists.
        /// </summary>
        private TaxResult taxResult;
        /// <summary>
        /// Set while RefreshTax pushes stored values into the tax checkboxes and prepaid box, so
        /// their change events do not call SaveTaxFlags and write half-loaded values back.
        /// </summary>
        private bool taxLoading;
        /// <summary>
        /// Four score spinners in the order of the names array shared by TabOrg, LoadOrg and
        /// SaveOrg; slot i always pairs with names[i].
        /// </summary>
        private NumericUpDown[] orgNums = new NumericUpDown[4];

        public EnterpriseForm(MainForm m, string id)
        {
            main = m;
            eid = id;
            // Looked up once; every later save writes back to this same object rather than
            // fetching it again.
            ent = Store.Get(id);
            // A missing record gives an empty suffix instead of a null dereference in the caption.
            Text = "高企工作台 · " + (ent == null ? "" : ent.Name);
            BackColor = Ui.Bg; Font = Ui.F(9.5f);
            Ui.FitScreen(this, 1180, 780, new Size(960, 620));

            var head = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Ui.Bg };
            title = Ui.Lbl("", 13f, true);
            title.Location = new Point(18, 16);
            title.ForeColor = Color.FromArgb(18, 48, 76);
            // All three chips start neutral and empty; RunCheck fills their text, colour and
            // horizontal position.
            chipGate = Chip("", 0);
            chipScore = Chip("", 0);
            chipMat = Chip("", 0);
            var back = Ui.Btn("← 回项目坞", true);
            back.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // Initial position from the client width; the head.Resize handler below keeps the
            // button 130 pixels from the right edge afterwards.
            back.Location = new Point(ClientSize.Width - 130, 14);
            back.Click += delegate { Close(); };
            head.Controls.Add(title);
            head.Controls.Add(chipGate);
            head.Controls.Add(chipScore);
            head.Controls.Add(chipMat);
            head.Controls.Add(back);
            head.Resize += delegate { back.Left = head.Width - 130; };

            // Tab order matters: the SelectedIndexChanged handler refers to the check tab as index
            // 7 and the tax tab as index 8, so inserting a tab earlier would shift both.
            var tabs = new TabControl { Dock = DockStyle.Fill, Font = Ui.F(9.5f), Padding = new Point(14, 6) };
            tabs.TabPages.Add(TabProfile());
            tabs.TabPages.Add(TabFinance());
            tabs.TabPages.Add(TabDocs());
            tabs.TabPages.Add(TabIp());
            tabs.TabPages.Add(TabTrans());
            tabs.TabPages.Add(TabOrg());
            tabs.TabPages.Add(TabMat());
            tabs.TabPages.Add(TabCheck());
            tabs.TabPages.Add(TabTax());
            tabs.SelectedIndexChanged += delegate
            {
                // Entering the check tab reruns the check so results reflect edits made on other
                // tabs.
                if (tabs.SelectedIndex == 7) RunCheck();
                // The tax year list is rebuilt on every visit because finance years may have been
                // added or imported elsewhere since the last visit.
                if (tabs.SelectedIndex == 8) { FillTaxYears(); RefreshTax(); }
            };
            // The Fill tabs are added before the Top header; WinForms docks the last-added control
            // first, so the header claims its strip and the tabs fill what remains.
            Controls.Add(tabs);
            Controls.Add(head);
            // Returns the main window to its project view when this window closes, unless the main
            // window is already disposed.
            FormClosed += delegate { if (!main.IsDisposed) main.Go("projects"); };
            // Must run after all Tab builders, because every Load method writes into controls
            // those builders created.
            LoadAll();
        }

        /// <summary>
        /// Builds a fixed-size 96×26 centred label in the neutral blue style; the colour that
        /// matches a state is applied later by SetChip.
        /// </summary>
        private Label Chip(string text, int kind)
        {
            return new Label
            {
                Text = text, Font = Ui.F(8.5f), AutoSize = false, Size = new Size(96, 26),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.FromArgb(231, 240, 249), ForeColor = Color.FromArgb(27, 94, 150)
            };
        }

        /// <summary>
        /// kind 2 gives the failure colours (Ui.Bad on light red), kind 1 the warning colours
        /// (Ui.Warn on light orange), and any other value the neutral blue used by Chip.
        /// </summary>
        private void SetChip(Label l, string text, int kind)
        {
            l.Text = text;
            l.BackColor = kind == 2 ? Color.FromArgb(251, 233, 231) : (kind == 1 ? Color.FromArgb(251, 239, 227) : Color.FromArgb(231, 240, 249));
            l.ForeColor = kind == 2 ? Ui.Bad : (kind == 1 ? Ui.Warn : Color.FromArgb(27, 94, 150));
        }

        /// <summary>
        /// Fills every tab from `ent` in turn and finishes with RunCheck so the chips and check
        /// tables match the loaded data; with no record it does nothing.
        /// </summary>
        private void LoadAll()
        {
            if (ent == null) return;
            title.Text = ent.Name;
            LoadProfile();
            LoadFinance();
            LoadDocs();
            LoadIp();
            LoadTrans();
            LoadOrg();
            LoadMat();
            RunCheck();
        }

        // ───── 档案 ─────
        private TabPage TabProfile()
        {
            // Builds the profile tab; the three field combos are chained so a top-level change
            // refills level two, which in turn refills level three.
            var p = new TabPage("档案") { BackColor = Color.White, Padding = new Padding(12), AutoScroll = true };
            tbName = Ui.Txt("", 260);
            tbCredit = Ui.Txt("", 260);
            tbReg = Ui.Txt("", 260);
            tbAddr = Ui.Txt("", 260);
            tbContact = Ui.Txt("", 260);
            tbPhone = Ui.Txt("", 260);
            tbMemo = Ui.Txt("", 260);
            tbBiz = Ui.Txt("", 640);

            cbField = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = Ui.F(9.5f) };
            // Index 0 is a placeholder; NotChosen treats it as no choice, and LoadProfile selects
            // it when the stored field is blank or not in the list.
            cbField.Items.Add("（未选定）");
            foreach (var s in Fields.Top) cbField.Items.Add(s);
            cbField.SelectedIndexChanged += delegate { FillSub(); };
            cbSub = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = Ui.F(9.5f) };
            cbSub.SelectedIndexChanged += delegate { FillSub3(); };
            cbSub3 = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = Ui.F(9.5f) };
            cbStage = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = Ui.F(9.5f) };
            foreach (var s in new[] { "建档", "核算", "撰写", "对账", "组卷", "已报送" }) cbStage.Items.Add(s);
            // Only the administrator role may reassign the owner; SaveProfile writes Owner only
            // while this box is enabled.
            cbOwner = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Font = Ui.F(9.5f), Enabled = Store.CurrentRole == "管理员" };
            foreach (var a in Store.Accounts()) cbOwner.Items.Add(a.Name);

            // Upper limit 999999 people; values loaded into these spinners must stay within it, as
            // LoadStaffTech does with Math.Min.
            numTotal = new NumericUpDown { Maximum = 999999, Width = 260, Font = Ui.F(9.5f) };
            numTech = new NumericUpDown { Maximum = 999999, Width = 260, Font = Ui.F(9.5f) };
            // Declaration year is limited to 2020–2040; LoadProfile substitutes the current year
            // for any stored year below 2020.
            numYear = new NumericUpDown { Minimum = 2020, Maximum = 2040, Width = 260, Font = Ui.F(9.5f) };
            // The ratio hint updates live as the counts change, before anything is saved.
            numTotal.ValueChanged += delegate { StaffHint(); };
            numTech.ValueChanged += delegate { StaffHint(); };
            ckOk = new CheckBox { Text = "申请前一年内无重大安全、质量事故或严重环境违法行为", Font = Ui.F(9f), AutoSize = true };

            // Rows are 44 pixels apart; each Row call places a label with its control 18 pixels
            // below it, in two columns 300 pixels apart.
            int y = 6, step = 44;
            Row(p, 8, y, "企业名称", tbName, "统一社会信用代码", tbCredit); y += step;
            Row(p, 8, y, "成立日期（2018-06-15）", tbReg, "注册地址", tbAddr); y += step;
            Row(p, 8, y, "联系人", tbContact, "联系电话", tbPhone); y += step;
            Row(p, 8, y, "技术领域（一级，可后定）", cbField, "领域（二级）", cbSub); y += step;
            Row(p, 8, y, "细分领域（三级）", cbSub3, "阶段", cbStage); y += step;
            Row(p, 8, y, "职工总数", numTotal, "科技人员数", numTech); y += step;
            Row(p, 8, y, "申报年度", numYear, "负责人（管理员分企业）", cbOwner); y += step;
            Row(p, 8, y, "备注", tbMemo, "", null); y += step;
            Row(p, 8, y, "主营产品／服务（写清楚做什么，推荐领域要用）", tbBiz, "", null); y += step;

            // The checkbox, ratio hint and buttons sit under the last row at fixed offsets (y,
            // y+30, y+54), so adding a row moves them automatically.
            ckOk.Location = new Point(10, y);
            lbStaff = Ui.Hint("");
            lbStaff.Location = new Point(10, y + 30);
            lbStaff.AutoSize = false;
            lbStaff.Size = new Size(700, 22);
            var save = Ui.Btn("保存档案", false);
            save.Location = new Point(10, y + 54);
            save.Click += delegate { SaveProfile(); };
            var rec = Ui.Btn("推荐领域…", true);
            rec.Location = new Point(130, y + 54);
            rec.Click += delegate { RecommendField(); };
            var close = Ui.Btn("关闭", true);
            close.Location = new Point(240, y + 54);
            close.Click += delegate { Close(); };
            p.Controls.Add(ckOk);
            p.Controls.Add(lbStaff);
            p.Controls.Add(save);
            p.Controls.Add(rec);
            p.Controls.Add(close);
            return p;
        }

        /// <summary>
        /// Places a caption and its control, and optionally a second pair 300 pixels to the right;
        /// passing null for c2 leaves the right column empty, as the memo and business rows do.
        /// </summary>
        private void Row(Control parent, int x, int y, string l1, Control c1, string l2, Control c2)
        {
            var a = Ui.Hint(l1);
            a.Location = new Point(x + 2, y);
            c1.Location = new Point(x, y + 18);
            parent.Controls.Add(a);
            parent.Controls.Add(c1);
            if (c2 != null)
            {
                var b = Ui.Hint(l2);
                b.Location = new Point(x + 300, y);
                c2.Location = new Point(x + 300, y + 18);
                parent.Controls.Add(b);
                parent.Controls.Add(c2);
            }
        }

        /// <summary>
        /// Rebuilds the level-two list for the chosen top-level field, keeping the previous
        /// level-two text when the new list still has it and otherwise selecting the first item;
        /// with no top-level choice it disables level two and still cascades so level three is
        /// cleared too.
        /// </summary>
        private void FillSub()
        {
            // Captured before Items.Clear, since clearing the list would lose the current text.
            string prev = cbSub.Text;
            cbSub.Items.Clear();
            if (NotChosen(cbField))
            {
                cbSub.Text = "";
                cbSub.Enabled = false;
                FillSub3();
                return;
            }
            cbSub.Enabled = true;
            foreach (var s in Fields.Level2(cbField.Text)) cbSub.Items.Add(s);
            // Setting the selection here already fires cbSub.SelectedIndexChanged, which calls
            // FillSub3, so level three can be rebuilt twice; each rebuild starts from scratch, so
            // the result is the same.
            if (prev.Length > 0 && cbSub.Items.Contains(prev)) cbSub.SelectedItem = prev;
            else if (cbSub.Items.Count > 0) cbSub.SelectedIndex = 0;
            FillSub3();
        }

        /// <summary>
        /// True when the box is null, has no selection, has blank text, or shows the placeholder.
        /// Example: the top box at index 0 showing "（未选定）" passes the first test but matches the
        /// placeholder, so it counts as not chosen. A null box returns true before cb.Text is read.
        /// </summary>
        private static bool NotChosen(ComboBox cb)
        {
            return !(cb != null && cb.SelectedIndex >= 0 && !string.IsNullOrWhiteSpace(cb.Text)) || cb.Text == "（未选定）";
        }

        /// <summary>
        /// Rebuilds level three from Fields.Level3 for the current level-one and level-two text; an
        /// empty list leaves the box disabled and empty, otherwise Ui.NoThird comes first, followed
        /// by the options, and the earlier choice is kept when still present.
        /// </summary>
        private void FillSub3()
        {
            string prev = cbSub3.Text;
            cbSub3.Items.Clear();
            if (NotChosen(cbSub))
            {
                cbSub3.Text = "";
                cbSub3.Enabled = false;
                return;
            }
            string[] list = Fields.Level3(cbField.Text, cbSub.Text);
            // Disabled whenever the chosen level two has no third level; SaveProfile then stores
            // Field3 as empty.
            cbSub3.Enabled = list.Length > 0;
            if (list.Length > 0)
            {
                cbSub3.Items.Add(Ui.NoThird);
                foreach (var s in list) cbSub3.Items.Add(s);
                if (prev.Length > 0 && cbSub3.Items.Contains(prev)) cbSub3.SelectedItem = prev;
                else cbSub3.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Copies the record into the profile controls. The field levels must be applied top-down:
        /// each FillSub/FillSub3 call creates the child items that the stored Field2 or Field3 is
        /// then selected from.
        /// </summary>
        private void LoadProfile()
        {
            tbName.Text = ent.Name;
            tbCredit.Text = ent.Credit;
            tbReg.Text = ent.RegDate;
            tbAddr.Text = ent.Addr;
            tbContact.Text = ent.Contact;
            tbPhone.Text = ent.Phone;
            tbMemo.Text = ent.Memo;
            tbBiz.Text = ent.MainBiz;
            if (!string.IsNullOrWhiteSpace(ent.Field1) && cbField.Items.Contains(ent.Field1)) cbField.SelectedItem = ent.Field1;
            else cbField.SelectedIndex = 0;
            FillSub();
            if (!string.IsNullOrEmpty(ent.Field2)) cbSub.SelectedItem = ent.Field2;
            FillSub3();
            if (!string.IsNullOrEmpty(ent.Field3)) cbSub3.SelectedItem = ent.Field3;
            // Setting Text on a drop-down list selects the matching stage; an empty stage shows
            // the first stage, "建档".
            cbStage.Text = string.IsNullOrEmpty(ent.Stage) ? "建档" : ent.Stage;
            numTotal.Value = ent.StaffTotal;
            numTech.Value = ent.StaffTech;
            // Keeps the spinner within its 2020 minimum by falling back to the current year for
            // unset or older values.
            numYear.Value = ent.Year < 2020 ? DateTime.Now.Year : ent.Year;
            ckOk.Checked = ent.ComplianceOk;
            // Owner is selected by name from the account list filled in TabProfile.
            cbOwner.SelectedItem = ent.Owner;
            StaffHint();
        }

        /// <summary>
        /// Shows the technical staff share: tech ÷ total × 100 against a 10% line. Example: 8 of 60
        /// gives 13.33% and passes; 5 of 60 gives 8.33% and fails. A zero total shows a muted
        /// message instead of dividing by zero.
        /// </summary>
        private void StaffHint()
        {
            int total = (int)numTotal.Value;
            int tech = (int)numTech.Value;
            if (total <= 0)
            {
                lbStaff.Text = "职工总数没填，判不了科技人员占比";
                lbStaff.ForeColor = Ui.Muted;
                return;
            }
            double pct = (double)tech / total * 100d;
            lbStaff.Text = string.Format("科技人员占比 {0:0.00}%（门槛 10%，{1}）", pct, pct >= 10d ? "达标" : "不达标");
            lbStaff.ForeColor = pct >= 10d ? Ui.Ok : Ui.Bad;
        }

        /// <summary>
        /// Writes every profile control back into `ent`, trimming text fields, then saves, updates
        /// both captions and reruns the check so the staff ratio gate reflects the new counts.
        /// </summary>
        private void SaveProfile()
        {
            ent.Name = tbName.Text.Trim();
            ent.Credit = tbCredit.Text.Trim();
            ent.RegDate = tbReg.Text.Trim();
            ent.Addr = tbAddr.Text.Trim();
            ent.Contact = tbContact.Text.Trim();
            ent.Phone = tbPhone.Text.Trim();
            ent.Memo = tbMemo.Text.Trim();
            ent.MainBiz = tbBiz.Text.Trim();
            // Placeholder or missing choices are stored as empty strings, never as the placeholder
            // text.
            ent.Field1 = NotChosen(cbField) ? "" : cbField.Text;
            ent.Field2 = NotChosen(cbSub) ? "" : cbSub.Text;
            // Level three is empty when the box is disabled or when the user left the "no third
            // level" entry selected.
            ent.Field3 = (cbSub3.Enabled && cbSub3.Text != Ui.NoThird) ? cbSub3.Text : "";
            ent.Stage = cbStage.Text;
            ent.StaffTotal = (int)numTotal.Value;
            ent.StaffTech = (int)numTech.Value;
            ent.Year = (int)numYear.Value;
            ent.ComplianceOk = ckOk.Checked;
            // Non-administrators cannot change Owner here, because their combo stays disabled.
            if (cbOwner.Enabled && cbOwner.SelectedItem != null) ent.Owner = cbOwner.Text;
            Store.Save(ent);
            title.Text = ent.Name;
            Text = "高企工作台 · " + ent.Name;
            RunCheck();
            MessageBox.Show(this, "档案已保存，门槛与占比已重算。", "已保存");
        }

        // ───── 财务与研发 ─────
        private TabPage TabFinance()
        {
            // Four stacked grids at fixed vertical positions inside a scrolling page; the Resize
            // handler only stretches their widths.
            var p = new TabPage("财务与研发") { BackColor = Color.White, AutoScroll = true, Padding = new Padding(14, 10, 14, 10) };
            var h1 = Ui.Hint("① 财务（金额单位：元；销售收入＝主营＋其他，收入总额含营业外）");
            h1.Location = new Point(6, 4);
            gFin = Ui.Grid(new[] { "年度", "主营业务收入", "其他业务收入", "收入总额", "不征税收入", "净资产", "总资产" },
                new[] { 80, 150, 140, 140, 130, 140, 140 }, false);
            gFin.Location = new Point(6, 26);
            gFin.Size = new Size(1100, 132);
            gFin.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            var h2 = Ui.Hint("② 研发费用归集（按科目填实际发生额；委托外部保存时自动按 80% 计入）");
            h2.Location = new Point(6, 168);
            gRd = Ui.Grid(new[] { "年度", "人员人工", "直接投入", "折旧与长期待摊", "无形资产摊销", "设计费用", "装备调试与试验", "委托外部", "其他费用", "境内研发费" },
                new[] { 74, 120, 120, 130, 120, 110, 130, 120, 110, 120 }, false);
            gRd.Location = new Point(6, 190);
            gRd.Size = new Size(1100, 132);
            gRd.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            lbFin = Ui.Hint("");
            lbFin.Location = new Point(6, 330);
            lbFin.AutoSize = false;
            lbFin.Size = new Size(1100, 40);
            var addYear = Ui.Btn("加一年", true);
            addYear.Location = new Point(6, 374);
            addYear.Click += delegate { AddYearRow(); };
            var saveFin = Ui.Btn("保存并重算", false);
            saveFin.Location = new Point(108, 374);
            saveFin.Click += delegate { SaveFinance(); };

            var h3 = Ui.Hint("③ 研发项目（RD，一个项目一行；合计要与归集表对得上）");
            h3.Location = new Point(6, 418);
            gProj = Ui.Grid(new[] { "年度", "项目编号", "项目名称", "费用", "备注" }, new[] { 80, 130, 400, 140, 340 }, false);
            gProj.Location = new Point(6, 440);
            gProj.Size = new Size(1100, 118);
            gProj.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            var addProj = Ui.Btn("加项目", true);
            addProj.Location = new Point(6, 564);
            // New projects default to the year before the declaration year and code RD01; codes
            // are not checked for duplicates here.
            addProj.Click += delegate { gProj.Rows.Add(new object[] { LastYear().ToString(), "RD01", "", "0.00", "" }); };
            var delProj = Ui.Btn("删选中", true);
            delProj.Location = new Point(104, 564);
            delProj.Click += delegate { DelRow(gProj); };
            var saveProj = Ui.Btn("保存项目", false);
            saveProj.Location = new Point(202, 564);
            saveProj.Click += delegate { SaveProjects(); };

            var h4 = Ui.Hint("④ 高新技术产品（服务）收入（近一年逐项登记，合计÷总收入≥60%）");
            h4.Location = new Point(6, 606);
            gPs = Ui.Grid(new[] { "年度", "编号", "产品（服务）名称", "收入", "备注" }, new[] { 80, 130, 400, 150, 340 }, false);
            gPs.Location = new Point(6, 628);
            gPs.Size = new Size(1100, 118);
            gPs.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            var addPs = Ui.Btn("加收入", true);
            addPs.Location = new Point(6, 752);
            addPs.Click += delegate { gPs.Rows.Add(new object[] { LastYear().ToString(), "PS01", "", "0.00", "" }); };
            var delPs = Ui.Btn("删选中", true);
            delPs.Location = new Point(104, 752);
            delPs.Click += delegate { DelRow(gPs); };
            var savePs = Ui.Btn("保存收入", false);
            savePs.Location = new Point(202, 752);
            savePs.Click += delegate { SavePs(); };

            p.Controls.Add(h1);
            p.Controls.Add(gFin);
            p.Controls.Add(h2);
            p.Controls.Add(gRd);
            p.Controls.Add(lbFin);
            p.Controls.Add(addYear);
            p.Controls.Add(saveFin);
            p.Controls.Add(h3);
            p.Controls.Add(gProj);
            p.Controls.Add(addProj);
            p.Controls.Add(delProj);
            p.Controls.Add(saveProj);
            p.Controls.Add(h4);
            p.Controls.Add(gPs);
            p.Controls.Add(addPs);
            p.Controls.Add(delPs);
            p.Controls.Add(savePs);
            p.Resize += delegate
            {
                // Widths track the page but never drop below 400 pixels; heights stay fixed, and
                // the page scrolls instead.
                int w = Math.Max(400, p.ClientSize.Width - 16);
                gFin.Width = w;
                gRd.Width = w;
                gProj.Width = w;
                gPs.Width = w;
                lbFin.Width = w;
            };
            return p;
        }

        /// <summary>
        /// The year before the declaration year, using the current year when none is set. Example:
        /// declaration year 2025 gives 2024.
        /// </summary>
        private int LastYear()
        {
            int y = ent.Year <= 0 ? DateTime.Now.Year : ent.Year;
            return y - 1;
        }

        /// <summary>
        /// Makes a grid fill its tab and keeps the buttons under it on resize. Anchors are reset to
        /// Top|Left so this handler alone positions the controls instead of the Bottom/Right
        /// anchors set by the tab builders. Example: a 900×700 page with the grid at top 44 gives a
        /// 876×602 grid and buttons at top 660.
        /// </summary>
        private void FillGridPage(TabPage p, DataGridView g, params Control[] bottom)
        {
            g.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            foreach (var c in bottom) c.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            p.Resize += delegate
            {
                int w = Math.Max(400, p.ClientSize.Width - 24);
                // Leaves 54 pixels under the grid for the button row, with a 160-pixel minimum
                // height.
                int h = Math.Max(160, p.ClientSize.Height - g.Top - 54);
                g.Size = new Size(w, h);
                // Buttons sit 40 pixels above the page bottom but never overlap the grid.
                int top = Math.Max(g.Bottom + 8, p.ClientSize.Height - 40);
                foreach (var c in bottom) c.Top = top;
            };
        }

        /// <summary>
        /// Removes the selected row from the grid only; nothing is persisted until that tab's save
        /// button runs.
        /// </summary>
        private void DelRow(DataGridView g)
        {
            if (g.CurrentRow == null) { MessageBox.Show(this, "先选一行"); return; }
            // The uncommitted new-row placeholder cannot be removed from a DataGridView, so it is
            // skipped.
            if (g.CurrentRow.IsNewRow) return;
            g.Rows.Remove(g.CurrentRow);
        }

        /// <summary>
        /// Adds the next year to both the finance and R&amp;D grids together, so row r in each grid
        /// describes the same year, which SaveFinance relies on. The new year is the last finance
        /// row's year plus one, or last calendar year when the grid is empty.
        /// </summary>
        private void AddYearRow()
        {
            int y = DateTime.Now.Year - 1;
            if (gFin.Rows.Count > 0) y = Ui.I(gFin.Rows[gFin.Rows.Count - 1].Cells[0].Value.ToString()) + 1;
            gFin.Rows.Add(new object[] { y.ToString(), "0.00", "0.00", "0.00", "0.00", "0.00", "0.00" });
            gRd.Rows.Add(new object[] { y.ToString(), "0.00", "0.00", "0.00", "0.00", "0.00", "0.00", "0.00", "0.00", "0.00" });
        }

        /// <summary>
        /// Fills the four finance-tab grids from `ent`. Years are shown in ascending order from a
        /// sorted copy, so ent.Fin itself is not reordered.
        /// </summary>
        private void LoadFinance()
        {
            gFin.Rows.Clear();
            gRd.Rows.Clear();
            var list = new List<FinYear>(ent.Fin);
            list.Sort((a, b) => a.Year.CompareTo(b.Year));
            // With no saved years, three placeholder years are shown, ending the year before the
            // declaration year: declaration year 2025 gives 2022, 2023 and 2024. They exist only
            // in the grids until saved.
            if (list.Count == 0)
            {
                int start = (ent.Year <= 0 ? DateTime.Now.Year : ent.Year) - 3;
                for (int i = 0; i < 3; i++)
                {
                    gFin.Rows.Add(new object[] { (start + i).ToString(), "0.00", "0.00", "0.00", "0.00", "0.00", "0.00" });
                    gRd.Rows.Add(new object[] { (start + i).ToString(), "0.00", "0.00", "0.00", "0.00", "0.00", "0.00", "0.00", "0.00", "0.00" });
                }
            }
            foreach (var f in list)
            {
                gFin.Rows.Add(new object[] { f.Year.ToString(), Ui.M(f.MainRev), Ui.M(f.OtherRev), Ui.M(f.TotalIncome), Ui.M(f.Taxfree), Ui.M(f.NetAssets), Ui.M(f.TotalAssets) });
                gRd.Rows.Add(new object[] { f.Year.ToString(), Ui.M(f.RdPerson), Ui.M(f.RdDirect), Ui.M(f.RdDepr), Ui.M(f.RdIntang), Ui.M(f.RdDesign), Ui.M(f.RdDebug), Ui.M(f.RdOutsource), Ui.M(f.RdOther), Ui.M(f.RdDomestic) });
            }
            gProj.Rows.Clear();
            foreach (var r in ent.Rds)
                gProj.Rows.Add(new object[] { r.Year.ToString(), r.Code, r.Name, Ui.M(r.Cost), r.Note });
            gPs.Rows.Clear();
            foreach (var s in ent.Pss)
                gPs.Rows.Add(new object[] { s.Year.ToString(), s.Code, s.Name, Ui.M(s.Income), s.Note });
            Ui.SetRows(gFin, Ui.GetRows(gFin, false));
            // The hint is built from `ent`, not from the grids, so it only changes after a save.
            FinHint();
        }

        /// <summary>
        /// Summarises at most the three latest saved years as revenue, counted R&amp;D spending and
        /// their ratio. The ratio is RdCounted ÷ Revenue × 100, or 0 when revenue is not positive.
        /// Example: revenue 20,000,000 with 1,200,000 counted gives 6.00%.
        /// </summary>
        private void FinHint()
        {
            if (ent.Fin.Count == 0)
            {
                lbFin.Text = "还没有财务数据。近三个会计年度（不含申报年）都要录，材料齐了才有得算。";
                return;
            }
            var list = new List<FinYear>(ent.Fin);
            list.Sort((a, b) => a.Year.CompareTo(b.Year));
            var parts = new List<string>();
            for (int i = Math.Max(0, list.Count - 3); i < list.Count; i++)
            {
                var f = list[i];
                parts.Add(string.Format("{0}：收入 {1} 万，研发费 {2} 万，占比 {3:0.00}%",
                    f.Year, Calc.W(f.Revenue), Calc.W(f.RdCounted), f.Revenue > 0d ? f.RdCounted / f.Revenue * 100d : 0d));
            }
            // Parts are joined with ideographic spaces around a full-width bar.
            lbFin.Text = string.Join("\u3000｜\u3000", parts.ToArray());
        }

        /// <summary>
        /// Rebuilds ent.Fin from the finance and R&amp;D grids, pairing rows by index up to the
        /// shorter grid. Years missing from the grids are dropped from the record. The reload
        /// afterwards re-sorts the grids and refreshes the ratio hint.
        /// </summary>
        private void SaveFinance()
        {
            int n = Math.Min(gFin.Rows.Count, gRd.Rows.Count);
            var list = new List<FinYear>();
            for (int r = 0; r < n; r++)
            {
                int y = Ui.I(gFin.Rows[r].Cells[0].Value.ToString());
                // Rows whose year does not parse to a positive number are skipped.
                if (y <= 0) continue;
                var f = new FinYear { Year = y };
                var old = ent.Fin == null ? null : ent.Fin.Find(x => x.Year == y);
                // Income-statement fields such as cost, expenses and tax paid are not shown on
                // this tab; they are copied from the previous record of the same year so saving
                // here does not wipe values filled on the tax side.
                if (old != null)
                {
                    f.Cost = old.Cost;
                    f.TaxSur = old.TaxSur;
                    f.SellExp = old.SellExp;
                    f.AdminExp = old.AdminExp;
                    f.FinExp = old.FinExp;
                    f.AssetImp = old.AssetImp;
                    f.InvInc = old.InvInc;
                    f.NonOpInc = old.NonOpInc;
                    f.NonOpExp = old.NonOpExp;
                    f.IncomeTaxPaid = old.IncomeTaxPaid;
                }
                f.MainRev = Ui.D(Val(gFin, r, 1));
                f.OtherRev = Ui.D(Val(gFin, r, 2));
                f.TotalIncome = Ui.D(Val(gFin, r, 3));
                f.Taxfree = Ui.D(Val(gFin, r, 4));
                f.NetAssets = Ui.D(Val(gFin, r, 5));
                f.TotalAssets = Ui.D(Val(gFin, r, 6));
                f.RdPerson = Ui.D(Val(gRd, r, 1));
                f.RdDirect = Ui.D(Val(gRd, r, 2));
                f.RdDepr = Ui.D(Val(gRd, r, 3));
                f.RdIntang = Ui.D(Val(gRd, r, 4));
                f.RdDesign = Ui.D(Val(gRd, r, 5));
                f.RdDebug = Ui.D(Val(gRd, r, 6));
                f.RdOutsource = Ui.D(Val(gRd, r, 7));
                f.RdOther = Ui.D(Val(gRd, r, 8));
                f.RdDomestic = Ui.D(Val(gRd, r, 9));
                list.Add(f);
            }
            // The whole list is replaced, not merged, so deleting a grid row deletes that year.
            ent.Fin = list;
            Store.Save(ent);
            LoadFinance();
            RunCheck();
            MessageBox.Show(this, "财务与研发费已保存，八条门槛已重算。", "已保存");
        }

        /// <summary>
        /// Reads a cell as text, turning a null value into an empty string before parsing.
        /// </summary>
        private string Val(DataGridView g, int row, int col)
        {
            object v = g.Rows[row].Cells[col].Value;
            return v == null ? "" : v.ToString();
        }

        /// <summary>
        /// Builds new RdItem objects from the five grid columns (year, code, name, cost, note) and
        /// replaces ent.Rds with them.
        /// </summary>
        private void SaveProjects()
        {
            var list = new List<RdItem>();
            foreach (string[] r in Ui.GetRows(gProj, true))
                list.Add(new RdItem { Year = Ui.I(r[0]), Code = r[1], Name = r[2], Cost = Ui.D(r[3]), Note = r[4] });
            ent.Rds = list;
            Store.Save(ent);
            RunCheck();
            MessageBox.Show(this, "研发项目已保存（" + list.Count + " 项）。", "已保存");
        }

        /// <summary>
        /// Same pattern as SaveProjects for the product income list: new PsItem objects from the
        /// five columns replace ent.Pss.
        /// </summary>
        private void SavePs()
        {
            var list = new List<PsItem>();
            foreach (string[] r in Ui.GetRows(gPs, true))
                list.Add(new PsItem { Year = Ui.I(r[0]), Code = r[1], Name = r[2], Income = Ui.D(r[3]), Note = r[4] });
            ent.Pss = list;
            Store.Save(ent);
            RunCheck();
            MessageBox.Show(this, "高新收入已保存（" + list.Count + " 项）。", "已保存");
        }

        // ───── 知识产权 ─────
        private TabPage TabIp()
        {
            var p = new TabPage("知识产权") { BackColor = Color.White, Padding = new Padding(14, 10, 14, 10) };
            var hint = Ui.Hint("类别填 I 或 II。Ⅰ类：发明专利、植物新品种、国家级农作物品种、国家新药、国家一级中药保护品种、集成电路布图设计专有权；Ⅱ类：实用新型、外观设计、软件著作权（不含商标），仅限使用一次。");
            hint.Location = new Point(4, 4);
            hint.AutoSize = false;
            hint.Size = new Size(1100, 36);
            gIp = Ui.Grid(new[] { "类别", "名称", "专利号／登记号", "授权日", "权属人", "已在别处用过(是/否)", "参与标准(是/否)", "备注" },
                new[] { 70, 320, 180, 110, 280, 150, 130, 220 }, false);
            gIp.Location = new Point(4, 44);
            gIp.Size = new Size(1100, 520);
            gIp.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            var add = Ui.Btn("加一行", true);
            add.Location = new Point(4, 576);
            add.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // New rows default to class II, owned by the enterprise, not used elsewhere and not in
            // any standard.
            add.Click += delegate { gIp.Rows.Add(new object[] { "II", "", "", "", ent.Name, "否", "否", "" }); };
            var del = Ui.Btn("删选中", true);
            del.Location = new Point(102, 576);
            del.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            del.Click += delegate { DelRow(gIp); };
            var save = Ui.Btn("保存知识产权", false);
            save.Location = new Point(200, 576);
            save.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            save.Click += delegate { SaveIp(); };
            p.Controls.Add(hint);
            p.Controls.Add(gIp);
            p.Controls.Add(add);
            p.Controls.Add(del);
            p.Controls.Add(save);
            // Called after the controls are added so its Resize handler governs the grid and the
            // three buttons.
            FillGridPage(p, gIp, add, del, save);
            return p;
        }

        private void LoadIp()
        {
            gIp.Rows.Clear();
            foreach (var ip in ent.Ips)
                gIp.Rows.Add(new object[] { ip.Kind, ip.Name, ip.Number, ip.GrantDate, ip.OwnerName, ip.UsedBefore ? "是" : "否", ip.IsStd ? "是" : "否", ip.Note });
        }

        private void SaveIp()
        {
            var list = new List<IpItem>();
            foreach (string[] r in Ui.GetRows(gIp, true))
            {
                if (r[1].Trim().Length == 0) continue;
                string k = r[0].Trim().ToUpper();
                list.Add(new IpItem
                {
                    Kind = (k == "I" || k == "Ⅰ" || k == "Ⅰ类" || k == "1") ? "I" : "II",
                    Name = r[1],
                    Number = r[2],
                    GrantDate = r[3],
                    OwnerName = r[4],
                    UsedBefore = r[5].StartsWith("是"),
                    IsStd = r[6].StartsWith("是"),
                    Note = r[7]
                });
            }
            ent.Ips = list;
            Store.Save(ent);
            RunCheck();
            MessageBox.Show(this, "知识产权已保存（" + list.Count + " 项），知识产权得分已重算。", "已保存");
        }

        // ───── 成果转化 ─────
        private TabPage TabTrans()
        {
            var p = new TabPage("成果转化") { BackColor = Color.White, Padding = new Padding(14, 10, 14, 10) };
            // Grid page for technology transfers; the hint gives the scoring bands by yearly
            // average count.
            var hint = Ui.Hint("同一科技成果分别在国内外转化、或转化为多个产品，只计一项。按近三年年平均数打分：≥5 项 25—30、≥4 项 19—24、≥3 项 13—18、≥2 项 7—12、≥1 项 1—6。");
            hint.Location = new Point(4, 4);
            hint.AutoSize = false;
            hint.Size = new Size(1100, 36);
            gTr = Ui.Grid(new[] { "年度", "成果名称", "转化方式", "对应产品（服务）", "备注" }, new[] { 80, 340, 180, 320, 240 }, false);
            gTr.Location = new Point(4, 44);
            gTr.Size = new Size(1100, 520);
            gTr.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            var add = Ui.Btn("加一行", true);
            add.Location = new Point(4, 576);
            add.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // New rows default to last year and the self-investment transfer method.
            add.Click += delegate { gTr.Rows.Add(new object[] { LastYear().ToString(), "", "自行投资转化", "", "" }); };
            var del = Ui.Btn("删选中", true);
            del.Location = new Point(102, 576);
            del.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            del.Click += delegate { DelRow(gTr); };
            var save = Ui.Btn("保存并重算", false);
            save.Location = new Point(200, 576);
            save.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            save.Click += delegate { SaveTrans(); };
            p.Controls.Add(hint);
            p.Controls.Add(gTr);
            p.Controls.Add(add);
            p.Controls.Add(del);
            p.Controls.Add(save);
            FillGridPage(p, gTr, add, del, save);
            return p;
        }

        private void LoadTrans()
        {
            gTr.Rows.Clear();
            foreach (var t in ent.Trans)
                gTr.Rows.Add(new object[] { t.Year.ToString(), t.Name, t.Way, t.Product, t.Note });
        }

        /// <summary>
        /// Rebuilds ent.Trans from the grid, dropping rows whose name is blank.
        /// </summary>
        private void SaveTrans()
        {
            var list = new List<TransItem>();
            foreach (string[] r in Ui.GetRows(gTr, true))
            {
                if (r[1].Trim().Length == 0) continue;
                list.Add(new TransItem { Year = Ui.I(r[0]), Name = r[1], Way = r[2], Product = r[3], Note = r[4] });
            }
            ent.Trans = list;
            Store.Save(ent);
            RunCheck();
            MessageBox.Show(this, "成果转化已保存（" + list.Count + " 项），转化得分已重算。", "已保存");
        }

        // ───── 组织管理 ─────
        private TabPage TabOrg()
        {
            // Four self-assessed scores with caps 6, 6, 4 and 4, which add up to the 20-point
            // maximum in the hint; spinners step by 0.5 with one decimal place.
            var p = new TabPage("组织管理") { BackColor = Color.White, Padding = new Padding(18, 16, 18, 16) };
            var hint = Ui.Hint("研究开发组织管理水平满分 20 分，四项上限 6／6／4／4；按企业现有制度和佐证能支撑的分数打，不按想要的分打。");
            hint.Location = new Point(4, 2);
            hint.AutoSize = false;
            hint.Size = new Size(1050, 34);
            string[] names = { "制度与核算", "机构与条件", "成果转化激励", "人才培养" };
            string[] notes =
            {
                "研发组织管理制度、研发投入核算体系、研发费用辅助账",
                "内部研发机构、科研条件、产学研合作",
                "科技成果转化组织实施与激励奖励制度、创新创业平台",
                "科技人员培养进修、职工技能培训、优秀人才引进、人才绩效评价奖励"
            };
            double[] caps = { 6d, 6d, 4d, 4d };
            int y = 46;
            for (int i = 0; i < names.Length; i++)
            {
                // The cap is written into the caption, such as "（≤6）".
                var lbl = Ui.Lbl(names[i] + string.Format("（≤{0}）", caps[i]), 9.5f, false);
                lbl.Location = new Point(8, y + 4);
                var num = new NumericUpDown
                {
                    Minimum = 0, Maximum = (decimal)caps[i], DecimalPlaces = 1, Increment = 0.5m,
                    Width = 90, Font = Ui.F(9.5f), Location = new Point(210, y)
                };
                num.ValueChanged += delegate { OrgHint(); };
                var note = Ui.Hint(notes[i]);
                note.Location = new Point(320, y + 4);
                p.Controls.Add(lbl);
                p.Controls.Add(num);
                p.Controls.Add(note);
                orgNums[i] = num;
                y += 44;
            }
            lbOrg = Ui.Lbl("", 10f, true);
            lbOrg.Location = new Point(8, y + 8);
            p.Controls.Add(lbOrg);
            var save = Ui.Btn("保存自评", false);
            save.Location = new Point(8, y + 40);
            save.Click += delegate { SaveOrg(); };
            p.Controls.Add(save);
            p.Controls.Add(hint);
            return p;
        }

        /// <summary>
        /// Loads the four saved scores by name. TryGetValue leaves v at 0 for a missing key, and
        /// values are clamped into the spinner range because an out-of-range Value assignment
        /// throws. Example: a stored 7 for the first item loads as 6.
        /// </summary>
        private void LoadOrg()
        {
            // These strings are the dictionary keys in ent.Org and must match SaveOrg exactly.
            string[] names = { "制度与核算", "机构与条件", "成果转化激励", "人才培养" };
            for (int i = 0; i < names.Length; i++)
            {
                double v;
                ent.Org.TryGetValue(names[i], out v);
                if (v < 0d) v = 0d;
                if (v > (double)orgNums[i].Maximum) v = (double)orgNums[i].Maximum;
                orgNums[i].Value = (decimal)v;
            }
            OrgHint();
        }

        /// <summary>
        /// Adds up the four spinners for the total label; empty array slots are skipped.
        /// </summary>
        private void OrgHint()
        {
            double sum = 0d;
            foreach (var n in orgNums) if (n != null) sum += (double)n.Value;
            lbOrg.Text = string.Format("自评合计 {0:0.0} 分（上限 20）", sum);
            lbOrg.ForeColor = Color.FromArgb(18, 48, 76);
        }

        private void SaveOrg()
        {
            string[] names = { "制度与核算", "机构与条件", "成果转化激励", "人才培养" };
            // Overwrites or adds each of the four keys, leaving any other keys in ent.Org
            // untouched.
            for (int i = 0; i < names.Length; i++) ent.Org[names[i]] = (double)orgNums[i].Value;
            Store.Save(ent);
            RunCheck();
            MessageBox.Show(this, "组织管理自评分已保存。", "已保存");
        }

        // ───── 材料清单 ─────
        private TabPage TabMat()
        {
            // Materials checklist: one row per template entry, with buttons to copy files in, open
            // them, set status and run scan recognition.
            var p = new TabPage("材料清单") { BackColor = Color.White, Padding = new Padding(14, 10, 14, 10) };
            var hint = Ui.Hint("按河北省《申报材料内容要求》的 16 项列，顺序即装订顺序。登记文件后原件拷进企业卷宗，换电脑、发同事都不会丢；状态改成“有”才算齐套。");
            hint.Location = new Point(4, 4);
            hint.AutoSize = false;
            hint.Size = new Size(1100, 34);
            gMat = Ui.Grid(new[] { "类别", "材料名称", "状态", "文件", "备注" }, new[] { 150, 480, 70, 300, 200 }, true);
            gMat.Location = new Point(4, 42);
            gMat.Size = new Size(1100, 520);
            gMat.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            var attach = Ui.Btn("登记文件…", true);
            attach.Location = new Point(4, 574);
            attach.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            attach.Click += delegate { Attach(); };
            var open = Ui.Btn("打开文件", true);
            open.Location = new Point(120, 574);
            open.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            open.Click += delegate { OpenAtt(); };
            var have = Ui.Btn("标记为“有”", false);
            have.Location = new Point(218, 574);
            have.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            have.Click += delegate { SetMat("有"); };
            var miss = Ui.Btn("标记为“缺”", true);
            miss.Location = new Point(336, 574);
            miss.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            miss.Click += delegate { SetMat("缺"); };
            var ocr = Ui.Btn("扫描件识别…", true);
            ocr.Location = new Point(470, 574);
            ocr.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // Scan recognition: when the extension is missing, offers to install it from a chosen
            // package and continues only after a successful install. It then picks a material
            // whose registered file exists and opens the recognition window on it, or opens the
            // window empty.
            ocr.Click += delegate
            {
                if (!Ocr.Ready)
                {
                    if (MessageBox.Show(this, "还没装「扫描件识别扩展包」（约 342MB，离线识别图片与扫描件，本机数据不出门）。\n\n现在选安装包装上？选「高企工作台_OCR扩展包_v*.exe」或 ocr-pack.zip 都行。",
                        "缺识别扩展包", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
                    using (var dlg = new OpenFileDialog())
                    {
                        dlg.Title = "选 OCR 扩展包";
                        dlg.Filter = "扩展包 (*.exe;*.zip)|*.exe;*.zip|所有文件 (*.*)|*.*";
                        if (dlg.ShowDialog(this) != DialogResult.OK) return;
                        string err = "";
                        // The install runs on the UI thread, so only the wait cursor shows
                        // progress.
                        Cursor = Cursors.WaitCursor;
                        bool ok = Ocr.InstallPack(dlg.FileName, out err);
                        Cursor = Cursors.Default;
                        if (!ok)
                        {
                            MessageBox.Show(this, "没装成：" + err + "\n\n装完再点一次「扫描件识别…」即可。", "安装失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                        MessageBox.Show(this, "识别引擎已装到程序目录下的 ocr\\，现在就能用。", "装好了", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                MatItem pick = null;
                if (gMat.CurrentRow != null)
                {
                    // The grid row index maps straight into ent.Mats because LoadMat fills rows in
                    // list order.
                    int idx = gMat.CurrentRow.Index;
                    if (idx >= 0 && idx < ent.Mats.Count) pick = ent.Mats[idx];
                }
                // Resolves the first registered file of a material to an absolute path; a null
                // material gives "", which File.Exists rejects.
                Func<MatItem, string> full = m => m == null ? "" : Abs(m.Path);
                // Falls back to the first material in the list whose file exists when the selected
                // row has none.
                if (pick == null || !File.Exists(full(pick)))
                {
                    foreach (var m in ent.Mats)
                        if (File.Exists(full(m))) { pick = m; break; }
                }
                using (var f = new OcrForm())
                {
                    if (File.Exists(full(pick))) f.LoadImage(full(pick));
                    f.ShowDialog(this);
                }
            };
            p.Controls.Add(hint);
            p.Controls.Add(gMat);
            p.Controls.Add(attach);
            p.Controls.Add(open);
            p.Controls.Add(have);
            p.Controls.Add(miss);
            p.Controls.Add(ocr);
            FillGridPage(p, gMat, attach, open, have, miss, ocr);
            return p;
        }

        /// <summary>
        /// Brings ent.Mats into template order. For each template entry (category, name) the first
        /// existing item with that category is reused, so status, path and note survive, and it
        /// takes the template's name. Missing entries are created, and items whose category is not
        /// in the template are dropped.
        /// </summary>
        private void LoadMat()
        {
            var old = ent.Mats;
            var list = new List<MatItem>();
            foreach (string[] t in Store.MatTemplate)
            {
                MatItem hit = null;
                foreach (var m in old) if (m.Cat == t[0]) { hit = m; break; }
                if (hit == null) list.Add(new MatItem { Cat = t[0], Name = t[1] });
                else { hit.Name = t[1]; list.Add(hit); }
            }
            // Saves only when the list actually changed, either by count or by object identity at
            // any position, so opening the tab normally writes nothing.
            bool same = old.Count == list.Count;
            if (same)
                for (int i = 0; i < list.Count; i++)
                    if (!ReferenceEquals(list[i], old[i])) { same = false; break; }
            if (!same)
            {
                ent.Mats = list;
                Store.Save(ent);
            }
            gMat.Rows.Clear();
            foreach (var m in ent.Mats) gMat.Rows.Add(new object[] { m.Cat, m.Name, m.Status, m.Path, m.Note });
            for (int i = 0; i < gMat.Rows.Count; i++)
                gMat.Rows[i].Cells[2].Style.ForeColor = gMat.Rows[i].Cells[2].Value.ToString() == "有" ? Ui.Ok : Ui.Bad;
        }

        /// <summary>
        /// Returns the material behind the current grid row, relying on the grid rows being in
        /// ent.Mats order; null when nothing is selected or the index is out of range.
        /// </summary>
        private MatItem SelectedMat()
        {
            if (gMat.CurrentRow == null) { MessageBox.Show(this, "先选一行材料"); return null; }
            int idx = gMat.CurrentRow.Index;
            if (idx < 0 || idx >= ent.Mats.Count) return null;
            return ent.Mats[idx];
        }

        /// <summary>
        /// Copies the chosen files into the enterprise folder's 材料 subfolder, records their
        /// root-relative paths on the selected material, marks it 有, logs the action and reloads.
        /// Cancelling the dialog changes nothing.
        /// </summary>
        private void Attach()
        {
            var mat = SelectedMat();
            if (mat == null) return;
            var dlg = new OpenFileDialog { Title = "选择材料原件（可多选）", Multiselect = true, Filter = "全部文件 (*.*)|*.*" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            string dir = Path.Combine(Store.EntFolder(ent), "材料");
            Directory.CreateDirectory(dir);
            var copied = new List<string>();
            foreach (var src in dlg.FileNames)
            {
                string dst = Path.Combine(dir, Path.GetFileName(src));
                int n = 1;
                // Avoids overwriting: if report.pdf exists the copy becomes report(1).pdf, then
                // report(2).pdf and so on.
                while (File.Exists(dst))
                {
                    dst = Path.Combine(dir, Path.GetFileNameWithoutExtension(src) + "(" + n + ")" + Path.GetExtension(src));
                    n++;
                }
                File.Copy(src, dst);
                copied.Add(dst);
            }
            var rel = new List<string>();
            foreach (var f in copied) rel.Add(Rel(f));
            // Several files are joined with a full-width semicolon; this replaces the material's
            // previous paths, while the older copies stay on disk.
            mat.Path = string.Join("；", rel.ToArray());
            mat.Status = "有";
            Store.Save(ent);
            Store.Log(Store.CurrentUser, "登记材料", mat.Name);
            LoadMat();
            RunCheck();
        }

        /// <summary>
        /// Strips Store.Root, compared case-insensitively, plus any leading slashes, so records
        /// survive moving the data root. A path outside the root is returned unchanged. Example:
        /// root C:\data and file C:\data\a\材料\x.pdf give a\材料\x.pdf.
        /// </summary>
        private static string Rel(string abs)
        {
            if (abs.StartsWith(Store.Root, StringComparison.OrdinalIgnoreCase)) return abs.Substring(Store.Root.Length).TrimStart('\\', '/');
            return abs;
        }

        // 登记的相对路径（多个取第一个）→ 绝对路径
        private static string Abs(string path)
        {
            // Only the first of several registered files is used; Path.Combine returns the second
            // argument unchanged when it is already rooted, so absolute paths pass through.
            return string.IsNullOrEmpty(path) ? "" : Path.Combine(Store.Root, path.Split('；')[0]);
        }

        /// <summary>
        /// Opens the selected material's first file with its associated program, reporting a
        /// missing registration, a missing file, or a start failure.
        /// </summary>
        private void OpenAtt()
        {
            var mat = SelectedMat();
            if (mat == null) return;
            if (string.IsNullOrWhiteSpace(mat.Path)) { MessageBox.Show(this, "这份材料还没登记文件"); return; }
            string full = Abs(mat.Path);
            if (!File.Exists(full)) { MessageBox.Show(this, "文件不在：" + full); return; }
            try { Process.Start(full); }
            catch (Exception ex) { MessageBox.Show(this, "打不开：" + ex.Message); }
        }

        /// <summary>
        /// Sets the selected material's status, saves, then reloads the grid colours and the
        /// material chip through LoadMat and RunCheck.
        /// </summary>
        private void SetMat(string status)
        {
            var mat = SelectedMat();
            if (mat == null) return;
            mat.Status = status;
            Store.Save(ent);
            LoadMat();
            RunCheck();
        }

        // ───── 体检与出表 ─────
        private TabPage TabCheck()
        {
            // Check tab layout: verdict line, gate table, score table, audit list and export
            // buttons, sized proportionally in the Resize handler.
            var p = new TabPage("体检与出表") { BackColor = Color.White, Padding = new Padding(14, 8, 14, 8) };
            verdict = Ui.Lbl("", 11f, true);
            verdict.Location = new Point(6, 6);
            verdict.AutoSize = false;
            verdict.Size = new Size(1100, 26);
            gGate = Ui.Grid(new[] { "序号", "核查指标", "现行门槛", "企业实际", "结论", "说明" }, new[] { 56, 120, 300, 290, 66, 300 }, true);
            gGate.Location = new Point(6, 38);
            gGate.Size = new Size(1100, 250);
            gGate.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            gScore = Ui.Grid(new[] { "评分项", "满分", "自评", "说明" }, new[] { 190, 60, 70, 760 }, true);
            gScore.Location = new Point(6, 296);
            gScore.Size = new Size(1100, 172);
            gScore.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            var auditHint = Ui.Hint("数据核对（每次改完自动重跑）");
            auditHint.Location = new Point(6, 476);
            lstAudit = new ListBox
            {
                Font = Ui.F(9f), BorderStyle = BorderStyle.FixedSingle, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 22,
                Location = new Point(6, 496), Size = new Size(1100, 120),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            // Owner drawing is used because a plain ListBox cannot colour single items; the colour
            // comes from the [红], [黄] or [绿] prefix, with grey otherwise, and long lines end in an
            // ellipsis.
            lstAudit.DrawItem += (s, ev) =>
            {
                // Drawing can be requested with index -1 when the list is empty, and reading the
                // item would then fail.
                if (ev.Index < 0) return;
                string text = lstAudit.Items[ev.Index].ToString();
                ev.DrawBackground();
                Color c = Color.FromArgb(107, 123, 138);
                if (text.StartsWith("[红]")) c = Ui.Bad;
                else if (text.StartsWith("[黄]")) c = Ui.Warn;
                else if (text.StartsWith("[绿]")) c = Ui.Ok;
                TextRenderer.DrawText(ev.Graphics, text, lstAudit.Font,
                    new Rectangle(ev.Bounds.Left + 8, ev.Bounds.Top, ev.Bounds.Width - 8, ev.Bounds.Height), c,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                ev.DrawFocusRectangle();
            };
            var re = Ui.Btn("重新体检", true);
            re.Location = new Point(6, 626);
            re.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            re.Click += delegate { RunCheck(); };
            var doc = Ui.Btn("导出体检报告（Word 可开）", false);
            doc.Location = new Point(140, 626);
            doc.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            doc.Click += delegate { ExportReport(); };
            var xls = Ui.Btn("导出核对表（Excel 可开）", false);
            xls.Location = new Point(320, 626);
            xls.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            xls.Click += delegate { ExportCsv(); };
            var folder = Ui.Btn("打开出稿文件夹", true);
            folder.Location = new Point(500, 626);
            folder.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            folder.Click += delegate { OpenFolder(); };
            p.Controls.Add(verdict);
            p.Controls.Add(gGate);
            p.Controls.Add(gScore);
            p.Controls.Add(auditHint);
            p.Controls.Add(lstAudit);
            p.Controls.Add(re);
            p.Controls.Add(doc);
            p.Controls.Add(xls);
            p.Controls.Add(folder);
            // The space above the buttons (height − 36 − 84, at least 260) is split 44% to the
            // gate table and 30% to the score table, and the audit list takes the rest, at least
            // 48. Example: page height 700 gives buttons at 664, an available height of 580, a
            // gate table of 255 and a score table of 174.
            p.Resize += delegate
            {
                int w = Math.Max(320, p.ClientSize.Width - 16);
                int btnTop = p.ClientSize.Height - 36;
                int avail = Math.Max(260, btnTop - 84);
                verdict.Width = w;
                gGate.Width = w;
                gGate.Height = (int)(avail * 0.44);
                gScore.Width = w;
                gScore.Top = gGate.Bottom + 8;
                gScore.Height = (int)(avail * 0.3);
                auditHint.Top = gScore.Bottom + 10;
                lstAudit.Width = w;
                lstAudit.Top = auditHint.Top + 20;
                lstAudit.Height = Math.Max(48, btnTop - 6 - lstAudit.Top);
                re.Top = btnTop;
                doc.Top = btnTop;
                xls.Top = btnTop;
                folder.Top = btnTop;
                // Buttons are chained left to right from their current widths, each 8 pixels after
                // the previous one.
                doc.Left = re.Right + 8;
                xls.Left = doc.Right + 8;
                folder.Left = xls.Right + 8;
            };
            return p;
        }

        /// <summary>
        /// Recomputes all checks for `ent` and redraws every place that shows them: the header
        /// chips, verdict line, gate table, score table and audit list. Every save handler calls
        /// it, so these views follow saved data.
        /// </summary>
        private void RunCheck()
        {
            CheckResult r = Calc.Check(ent);
            int have, need;
            Calc.MatReady(ent, out have, out need);
            // Eight gates in total; passed = 8 − failures, red when any gate fails.
            SetChip(chipGate, "门槛 " + (8 - r.Fails.Count) + "/8", r.Fails.Count == 0 ? 0 : 2);
            // The score chip turns to the warning colour below Calc.ScoreLine; the material chip
            // does so while fewer files are ready than needed.
            SetChip(chipScore, "创新 " + r.Total.ToString("0.0") + " 分", r.Total >= Calc.ScoreLine ? 0 : 1);
            SetChip(chipMat, "材料 " + have + "/" + need, have >= need ? 0 : 1);
            // Chips are re-placed after the title's current width, since the title changes with
            // the enterprise name.
            chipGate.Left = title.Left + title.Width + 18;
            chipScore.Left = chipGate.Left + chipGate.Width + 8;
            chipMat.Left = chipScore.Left + chipScore.Width + 8;

            if (r.Ok)
            {
                verdict.Text = "✔ 八条门槛全部达标，创新得分 " + r.Total.ToString("0.0") + " 分，可以往下做出稿。";
                verdict.ForeColor = Ui.Ok;
            }
            else
            {
                var names = new List<string>();
                foreach (Gate g in r.Fails) names.Add(g.Name);
                verdict.Text = "✘ 还有 " + r.Fails.Count + " 条不达标：" + string.Join("、", names.ToArray()) + "。先补这几项，别急着写材料。";
                verdict.ForeColor = Ui.Bad;
            }

            var gateRows = new List<string[]>();
            foreach (Gate g in r.Gates)
                gateRows.Add(new[] { g.No.ToString(), g.Name, g.Need, g.Actual, g.Ok ? "达标" : "不达标", g.Note });
            Ui.SetRows(gGate, gateRows);
            for (int i = 0; i < gGate.Rows.Count; i++)
                gGate.Rows[i].Cells[4].Style.ForeColor = r.Gates[i].Ok ? Ui.Ok : Ui.Bad;

            // Fixed maxima 30 + 30 + 20 + 20 = 100. When below the line, the gap is shown against
            // 71: a total of 65.5 reads "差 5.5 分".
            var scoreRows = new List<string[]>
            {
                new[] { "知识产权", "30", r.IpScore.ToString("0.0"), r.IpLabel },
                new[] { "科技成果转化能力", "30", r.TransScore.ToString("0.0"), r.TransLabel },
                new[] { "研究开发组织管理水平", "20", r.OrgScore.ToString("0.0"), "四项自评合计" },
                new[] { "企业成长性", "20", r.GrowthScore.ToString("0.0"), r.GrowthLabel },
                new[] { "合计", "100", r.Total.ToString("0.0"), r.Total >= Calc.ScoreLine ? "达标" : "距 71 分差 " + (71d - r.Total).ToString("0.0") + " 分" }
            };
            Ui.SetRows(gScore, scoreRows);

            lstAudit.Items.Clear();
            foreach (string s in r.Audit) lstAudit.Items.Add(s);
        }

        /// <summary>
        /// Writes the report through Export.ReportHtml and offers to open it; a failure to open is
        /// ignored, while a failure to generate is shown to the user.
        /// </summary>
        private void ExportReport()
        {
            try
            {
                string path = Export.ReportHtml(ent);
                if (MessageBox.Show(this, "已生成：\n" + path + "\n\n现在打开吗？", "导出完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    try { Process.Start(path); } catch { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "导出失败：" + ex.Message, "出错", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Same flow as ExportReport for the check table written by Export.CheckCsv.
        /// </summary>
        private void ExportCsv()
        {
            try
            {
                string path = Export.CheckCsv(ent);
                if (MessageBox.Show(this, "已生成：\n" + path + "\n\n现在打开吗？", "导出完成", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    try { Process.Start(path); } catch { }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "导出失败：" + ex.Message, "出错", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenFolder()
        {
            // Creates the data folders first so the output folder exists before it is opened.
            Store.EnsureDirs();
            try { Process.Start(Store.OutDir); } catch { }
        }

        // ───── 出卷 ─────
        private TabPage TabDocs()
        {
            // Documents tab: a 46-pixel bar with the build button and status text over three
            // sub-tabs for RD projects, PS products and the staff roster, each a section built by
            // Sec.
            var p = new TabPage("出卷") { BackColor = Ui.Bg, Padding = new Padding(10, 8, 10, 8) };
            var bar = new Panel { Dock = DockStyle.Top, Height = 46 };
            var build = Ui.Btn("一键出卷", false);
            build.Location = new Point(2, 4);
            build.Click += delegate { BuildAll(); };
            var openOut = Ui.Btn("打开出稿目录", true);
            openOut.Location = new Point(112, 4);
            openOut.Click += delegate { OpenOut(); };
            // The AI status is read when the tab is built; after a build the text is replaced by
            // the build summary.
            lbDocs = Ui.Hint("RD 表、PS 表、研发人员名册录完后点“一键出卷”，生成立项书、结题报告、产品说明、组织管理水平、近三年研发活动说明与组卷目录——每份同时出 Word（.docx）与 PDF，有表格的另出一份 Excel（.xlsx）。\n"
                + Ai.StatusLine + "\u3000—— " + (Ai.Ready ? "正文由模型撰写，数字全部按档案与口径计算。" : "在“更新与规则 → AI 写作设置”里填密钥后启用。"));
            lbDocs.Location = new Point(250, 3);
            lbDocs.AutoSize = false;
            lbDocs.Size = new Size(880, 42);
            bar.Controls.Add(build);
            bar.Controls.Add(openOut);
            bar.Controls.Add(lbDocs);

            gDocRd = Ui.Grid(new[] { "编号", "项目名称", "年度", "负责人", "起止时间", "人数", "预算(万元)", "实际(万元)", "状态" },
                new[] { 70, 330, 56, 80, 150, 50, 88, 88, 60 }, true);
            // Double-clicking a row edits it; header clicks arrive with row index -1 and are
            // ignored.
            gDocRd.CellDoubleClick += (s, ev) => { if (ev.RowIndex >= 0) EditRd(false); };
            var addRd = Ui.Btn("新增项目", true);
            addRd.Click += delegate { EditRd(true); };
            var editRd = Ui.Btn("编辑明细", true);
            editRd.Click += delegate { EditRd(false); };
            var delRd = Ui.Btn("删除", true);
            delRd.Click += delegate { DelRd(); };
            var secRd = Sec("双击一行改明细；预算与实际都按万元填", gDocRd, addRd, editRd, delRd);

            gDocPs = Ui.Grid(new[] { "编号", "产品（服务）名称", "年度", "对应 RD", "收入(万元)", "支撑知识产权" },
                new[] { 70, 360, 56, 110, 96, 260 }, true);
            gDocPs.CellDoubleClick += (s, ev) => { if (ev.RowIndex >= 0) EditPs(false); };
            var addPs = Ui.Btn("新增产品", true);
            addPs.Click += delegate { EditPs(true); };
            var editPs = Ui.Btn("编辑明细", true);
            editPs.Click += delegate { EditPs(false); };
            var delPs = Ui.Btn("删除", true);
            delPs.Click += delegate { DelPs(); };
            var secPs = Sec("一个产品一行，对应 RD 编号要与项目表对得上", gDocPs, addPs, editPs, delPs);

            gDocStaff = Ui.Grid(new[] { "姓名", "岗位／职务", "学历", "职称", "入职时间", "在岗月数", "参与项目" },
                new[] { 90, 160, 70, 90, 100, 80, 200 }, true);
            gDocStaff.CellDoubleClick += (s, ev) => { if (ev.RowIndex >= 0) EditStaff(false); };
            var addSt = Ui.Btn("新增人员", true);
            addSt.Click += delegate { EditStaff(true); };
            var editSt = Ui.Btn("编辑明细", true);
            editSt.Click += delegate { EditStaff(false); };
            var delSt = Ui.Btn("删除", true);
            delSt.Click += delegate { DelStaff(); };
            var backfill = Ui.Btn("按名册回填科技人员数", true);
            backfill.Click += delegate { BackfillTech(); };
            var secSt = Sec("兼职、临时人员当年累计工作须满 183 天；在岗月数按实际折算", gDocStaff, addSt, editSt, delSt, backfill);

            var sub = new TabControl { Dock = DockStyle.Fill, Font = Ui.F(9.5f), Padding = new Point(12, 5) };
            var pRd = new TabPage("研发项目（RD）") { BackColor = Ui.Bg };
            var pPs = new TabPage("高新技术产品（PS）") { BackColor = Ui.Bg };
            var pSt = new TabPage("研发人员名册") { BackColor = Ui.Bg };
            secRd.Dock = DockStyle.Fill;
            pRd.Controls.Add(secRd);
            secPs.Dock = DockStyle.Fill;
            pPs.Controls.Add(secPs);
            secSt.Dock = DockStyle.Fill;
            pSt.Controls.Add(secSt);
            sub.TabPages.Add(pRd);
            sub.TabPages.Add(pPs);
            sub.TabPages.Add(pSt);

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            bar.Dock = DockStyle.Fill;
            sub.Dock = DockStyle.Fill;
            layout.Controls.Add(bar, 0, 0);
            layout.Controls.Add(sub, 0, 1);
            p.Controls.Add(layout);
            return p;
        }

        /// <summary>
        /// Wraps a grid and its buttons in a section box. Buttons line up at y 26 with a width from
        /// their text length: 15 pixels per character + 22, at least 76, so the ten-character
        /// backfill button gets 172. The grid fills from y 62 with minimums of 160×48. Positions
        /// are set only on Resize, so the layout appears once the box is docked.
        /// </summary>
        private static GroupBox Sec(string title, DataGridView g, params Control[] btns)
        {
            var box = Ui.Section(title);
            box.Dock = DockStyle.None;
            box.Padding = new Padding(12, 6, 12, 10);
            foreach (var c in btns)
            {
                var b = c as Button;
                if (b != null)
                {
                    b.Height = 28;
                    b.Width = Math.Max(76, b.Text.Length * 15 + 22);
                }
                box.Controls.Add(c);
            }
            g.RowTemplate.Height = 26;
            box.Controls.Add(g);
            box.Resize += delegate
            {
                int x = 12;
                foreach (var c in btns)
                {
                    c.SetBounds(x, 26, c.Width, 28);
                    x += c.Width + 6;
                }
                g.SetBounds(12, 62, Math.Max(160, box.ClientSize.Width - 26), Math.Max(48, box.ClientSize.Height - 76));
            };
            return box;
        }

        /// <summary>
        /// Fills the three document grids from ent.Rds, ent.Pss and ent.Staff. Amounts stored in
        /// yuan are shown in 万元 (÷10000), for example a budget of 350000 shows as 35, and zero
        /// values show blank. The grids are in list order, which the edit and delete handlers rely
        /// on.
        /// </summary>
        private void LoadDocs()
        {
            // Returns when the documents tab controls have not been created.
            if (gDocRd == null) return;
            var rd = new List<string[]>();
            foreach (var r in ent.Rds)
                rd.Add(new[]
                {
                    r.Code, r.Name, r.Year > 0 ? r.Year.ToString() : "", r.Leader, When(r),
                    r.Members > 0 ? r.Members.ToString() : "",
                    r.Budget > 0d ? Ui.M(r.Budget / 10000d) : "",
                    r.Cost > 0d ? Ui.M(r.Cost / 10000d) : "",
                    r.Status
                });
            Ui.SetRows(gDocRd, rd);
            var ps = new List<string[]>();
            foreach (var s in ent.Pss)
                ps.Add(new[] { s.Code, s.Name, s.Year > 0 ? s.Year.ToString() : "", s.RdCodes, s.Income > 0d ? Ui.M(s.Income / 10000d) : "", s.IpNames });
            Ui.SetRows(gDocPs, ps);
            var staff = new List<string[]>();
            foreach (var f in ent.Staff)
                staff.Add(new[] { f.Name, f.Post, f.Edu, f.Title, f.JoinDate, f.Months.ToString("0.#"), f.Projects });
            Ui.SetRows(gDocStaff, staff);
        }

        /// <summary>
        /// Formats the project period from year-month parts: both dates give "2023.03—2023.12",
        /// only a start gives "2023.03—", only an end gives "—2023.12", and neither gives an empty
        /// string.
        /// </summary>
        private static string When(RdItem r)
        {
            if (string.IsNullOrEmpty(r.StartDate) && string.IsNullOrEmpty(r.EndDate)) return "";
            return Ym(r.StartDate) + (string.IsNullOrEmpty(r.EndDate) ? "—" : "—" + Ym(r.EndDate));
        }

        /// <summary>
        /// Keeps the first seven characters with dashes turned into dots, so "2023-03-15" becomes
        /// "2023.03"; shorter text is returned trimmed and unchanged.
        /// </summary>
        private static string Ym(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.Trim();
            return s.Length >= 7 ? s.Substring(0, 7).Replace("-", ".") : s;
        }

        /// <summary>
        /// Prefix + last two digits of the declaration year + (n + 1) as two digits. Example: "RD",
        /// year 2025 and three existing projects give "RD2504". Existing codes are not consulted.
        /// </summary>
        private string NextCode(string prefix, int n)
        {
            int y = ent.Year <= 0 ? DateTime.Now.Year : ent.Year;
            return prefix + y.ToString().Substring(2) + (n + 1).ToString("00");
        }

        /// <summary>
        /// Opens the record dialog for a new or selected project. keys, labels, values and multi
        /// are parallel arrays of 26 entries, so a new field must be added at the same position in
        /// all four and read back below. A new project is added to ent.Rds only after the dialog
        /// returns OK.
        /// </summary>
        private void EditRd(bool isNew)
        {
            RdItem r;
            if (isNew)
            {
                // New projects default to last year, the next code and status 结题.
                r = new RdItem { Year = ent.Year - 1, Code = NextCode("RD", ent.Rds.Count), Status = "结题" };
            }
            else
            {
                if (gDocRd.CurrentRow == null) { MessageBox.Show(this, "先选一行"); return; }
                int idx = gDocRd.CurrentRow.Index;
                if (idx < 0 || idx >= ent.Rds.Count) return;
                r = ent.Rds[idx];
            }
            string[] keys =
            {
                "year", "code", "name", "dept", "start", "end", "leader", "members", "budget", "cost", "status", "deliver", "donemark",
                "patent", "patentinv", "purpose", "content", "route", "keytech", "innovation", "indicators", "stages", "form", "annex", "result", "note"
            };
            string[] labels =
            {
                "年度", "项目编号", "项目名称", "申报部门", "立项日期（开始时间）", "结束时间", "项目负责人", "参与人数", "预算（万元）", "实际发生（万元）",
                "状态（在研／结题）", "交付形式（图纸／规程／报告／样机／软件）", "完成标志", "拟申请专利（件）", "其中发明专利（件）",
                "立项背景与目的（分三段、段间空行：行业—企业问题—本项目目标）",
                "研究内容（可分段，一段一项）",
                "技术路线（一段话）",
                "关键技术（一行一条，2—4 条）",
                "创新点（一行一条，2—4 条）",
                "技术指标（一行一条：指标名称|现有水平|目标值|验证方式）",
                "进度计划（一行一条：阶段|时间|主要工作内容|阶段成果，末行写验收）",
                "项目形态（甲 配方／乙 工艺／丙 装备／丁 软件；只留对应的一张专用附表）",
                "专用附表（一行一条：列1|列2|列3|列4；表头按形态自动定）",
                "预期／实际成果（成段写形成什么、以什么交付、以什么为完成标志）",
                "备注"
            };
            // Money is shown in 万元 with two decimals; zero or unset values show blank.
            string[] values =
            {
                r.Year.ToString(), r.Code, r.Name, r.Dept, r.StartDate, r.EndDate, r.Leader,
                r.Members > 0 ? r.Members.ToString() : "",
                r.Budget > 0d ? (r.Budget / 10000d).ToString("0.00") : "",
                r.Cost > 0d ? (r.Cost / 10000d).ToString("0.00") : "",
                r.Status, r.Deliver, r.DoneMark,
                r.PatentPlan > 0 ? r.PatentPlan.ToString() : "",
                r.PatentInv > 0 ? r.PatentInv.ToString() : "",
                r.Purpose, r.Content, r.Route, r.KeyTech, r.Innovation, r.Indicators, r.Stages, r.Form, r.Annex, r.Result, r.Note
            };
            // True marks the long free-text fields that get a multi-line editor.
            bool[] multi = { false, false, false, false, false, false, false, false, false, false, false, false, false, false, false, true, true, true, true, true, true, true, false, true, true, false };
            using (var dlg = new RecDialog("研发项目明细（立项书与结题报告都取这里的字）", labels, keys, values, multi))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var v = dlg.Values;
                r.Year = Ui.I(G(v, "year"));
                r.Code = G(v, "code");
                r.Name = G(v, "name");
                r.Dept = G(v, "dept");
                r.StartDate = G(v, "start");
                r.EndDate = G(v, "end");
                r.Leader = G(v, "leader");
                r.Members = Ui.I(G(v, "members"));
                double budget = Ui.D(G(v, "budget"));
                double cost = Ui.D(G(v, "cost"));
                // Dialog amounts are in 万元 and stored in yuan: 35.5 becomes 355000.
                r.Budget = budget * 10000d;
                // A blank or zero cost keeps an existing non-zero cost; it is overwritten only by
                // a positive entry or when the stored cost is already zero.
                if (cost > 0d || r.Cost == 0d) r.Cost = cost * 10000d;
                // A blank status falls back to 结题.
                r.Status = string.IsNullOrWhiteSpace(G(v, "status")) ? "结题" : G(v, "status");
                r.Purpose = G(v, "purpose");
                r.Content = G(v, "content");
                r.Route = G(v, "route");
                r.Result = G(v, "result");
                r.KeyTech = G(v, "keytech");
                r.Innovation = G(v, "innovation");
                r.Indicators = G(v, "indicators");
                r.Stages = G(v, "stages");
                r.Form = G(v, "form");
                r.Annex = G(v, "annex");
                r.Deliver = G(v, "deliver");
                r.DoneMark = G(v, "donemark");
                r.PatentPlan = Ui.I(G(v, "patent"));
                r.PatentInv = Ui.I(G(v, "patentinv"));
                r.Note = G(v, "note");
                if (isNew) ent.Rds.Add(r);
            }
            Store.Save(ent);
            LoadDocs();
            RunCheck();
        }

        /// <summary>
        /// Deletes the selected project after confirmation; the grid index maps to ent.Rds because
        /// LoadDocs fills rows in list order.
        /// </summary>
        private void DelRd()
        {
            if (gDocRd.CurrentRow == null) { MessageBox.Show(this, "先选一行"); return; }
            int idx = gDocRd.CurrentRow.Index;
            if (idx < 0 || idx >= ent.Rds.Count) return;
            if (MessageBox.Show(this, "删除研发项目「" + ent.Rds[idx].Name + "」？\n（已生成的立项书不会跟着删）", "确认删除",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            ent.Rds.RemoveAt(idx);
            Store.Save(ent);
            LoadDocs();
            RunCheck();
        }

        /// <summary>
        /// Same flow as EditRd for products: a new product gets last year and the next PS code and
        /// is added only on OK; income is entered in 万元 and stored in yuan.
        /// </summary>
        private void EditPs(bool isNew)
        {
            PsItem s;
            if (isNew)
            {
                s = new PsItem { Year = ent.Year - 1, Code = NextCode("PS", ent.Pss.Count) };
            }
            else
            {
                if (gDocPs.CurrentRow == null) { MessageBox.Show(this, "先选一行"); return; }
                int idx = gDocPs.CurrentRow.Index;
                if (idx < 0 || idx >= ent.Pss.Count) return;
                s = ent.Pss[idx];
            }
            string[] keys = { "year", "code", "name", "income", "rd", "tech", "ips", "customer", "intro", "note" };
            string[] labels =
            {
                "年度", "产品编号", "产品（服务）名称", "上年度收入（万元）", "对应 RD 编号（多个用逗号隔开）",
                "主要技术指标", "支撑的知识产权", "应用场景与主要客户", "产品简介与竞争优势", "备注"
            };
            string[] values =
            {
                s.Year.ToString(), s.Code, s.Name, s.Income > 0d ? (s.Income / 10000d).ToString("0.00") : "",
                s.RdCodes, s.Tech, s.IpNames, s.Customer, s.Intro, s.Note
            };
            bool[] multi = { false, false, false, false, false, true, true, true, true, false };
            using (var dlg = new RecDialog("高新技术产品（服务）明细（产品说明取这里的字）", labels, keys, values, multi))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var v = dlg.Values;
                s.Year = Ui.I(G(v, "year"));
                s.Code = G(v, "code");
                s.Name = G(v, "name");
                double income = Ui.D(G(v, "income"));
                // A blank or zero income keeps an existing non-zero income, as with project cost.
                if (income > 0d || s.Income == 0d) s.Income = income * 10000d;
                s.RdCodes = G(v, "rd");
                s.Tech = G(v, "tech");
                s.IpNames = G(v, "ips");
                s.Customer = G(v, "customer");
                s.Intro = G(v, "intro");
                s.Note = G(v, "note");
                if (isNew) ent.Pss.Add(s);
            }
            Store.Save(ent);
            LoadDocs();
            RunCheck();
        }

        /// <summary>
        /// Deletes the selected product after confirmation, using the same grid-to-list index
        /// mapping as DelRd.
        /// </summary>
        private void DelPs()
        {
            if (gDocPs.CurrentRow == null) { MessageBox.Show(this, "先选一行"); return; }
            int idx = gDocPs.CurrentRow.Index;
            if (idx < 0 || idx >= ent.Pss.Count) return;
            if (MessageBox.Show(this, "删除产品「" + ent.Pss[idx].Name + "」？", "确认删除",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            ent.Pss.RemoveAt(idx);
            Store.Save(ent);
            LoadDocs();
            RunCheck();
        }

        /// <summary>
        /// Edits one roster entry; a new entry starts with 12 months and is added only when the
        /// dialog returns OK with a non-blank name.
        /// </summary>
        private void EditStaff(bool isNew)
        {
            StaffItem st;
            if (isNew)
            {
                st = new StaffItem { Months = 12d };
            }
            else
            {
                if (gDocStaff.CurrentRow == null) { MessageBox.Show(this, "先选一行"); return; }
                int idx = gDocStaff.CurrentRow.Index;
                if (idx < 0 || idx >= ent.Staff.Count) return;
                st = ent.Staff[idx];
            }
            string[] keys = { "name", "post", "edu", "title", "join", "months", "projects", "share", "note" };
            string[] labels =
            {
                "姓名", "岗位／职务", "学历", "职称", "入职时间（2019-03-01）", "当年在岗月数（0—12，兼职按实际折算）",
                "参与的研发项目编号（逗号隔开）", "各项目投入工时比例（如 RD01:80,RD05:20）", "备注"
            };
            string[] values = { st.Name, st.Post, st.Edu, st.Title, st.JoinDate, st.Months.ToString("0.#"), st.Projects, st.ShareMap, st.Note };
            // Nine single-line fields, so every multi-line flag is false.
            bool[] multi = new bool[9];
            using (var dlg = new RecDialog("研发人员", labels, keys, values, multi))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                var v = dlg.Values;
                st.Name = G(v, "name");
                st.Post = G(v, "post");
                st.Edu = G(v, "edu");
                st.Title = G(v, "title");
                st.JoinDate = G(v, "join");
                double months = Ui.D(G(v, "months"));
                // Months are limited to 12, and zero or blank means a full year: 18 becomes 12,
                // and 0 becomes 12.
                st.Months = months <= 0d ? 12d : Math.Min(12d, months);
                st.Projects = G(v, "projects");
                // Full-width commas and semicolons become "," and spaces are removed: "RD01:80，
                // RD05:20" becomes "RD01:80,RD05:20".
                st.ShareMap = G(v, "share").Replace("，", ",").Replace("；", ",").Replace(" ", "");
                st.Share = 0;
                st.Note = G(v, "note");
                if (isNew)
                {
                    // A new entry with no name is dropped by returning before the save; edits to
                    // existing entries are always saved.
                    if (string.IsNullOrWhiteSpace(st.Name)) return;
                    ent.Staff.Add(st);
                }
            }
            Store.Save(ent);
            LoadDocs();
            RunCheck();
        }

        /// <summary>
        /// Deletes the selected person after confirmation, using the grid index as the index into
        /// ent.Staff.
        /// </summary>
        private void DelStaff()
        {
            if (gDocStaff.CurrentRow == null) { MessageBox.Show(this, "先选一行"); return; }
            int idx = gDocStaff.CurrentRow.Index;
            if (idx < 0 || idx >= ent.Staff.Count) return;
            if (MessageBox.Show(this, "删除人员「" + ent.Staff[idx].Name + "」？", "确认删除",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            ent.Staff.RemoveAt(idx);
            Store.Save(ent);
            LoadDocs();
            RunCheck();
        }

        /// <summary>
        /// Sets the technical staff count to the roster's monthly average: total months ÷ 12,
        /// rounded half away from zero. Example: 12 + 6 + 8 = 26 months gives 2.17, so 2; 30 months
        /// gives 2.5, so 3. The old count is overwritten and saved at once.
        /// </summary>
        private void BackfillTech()
        {
            if (ent.Staff.Count == 0) { MessageBox.Show(this, "名册是空的，先录人"); return; }
            double months = 0d;
            foreach (var s in ent.Staff) months += s.Months;
            int avg = (int)Math.Round(months / 12d, MidpointRounding.AwayFromZero);
            int before = ent.StaffTech;
            ent.StaffTech = avg;
            Store.Save(ent);
            LoadStaffTech();
            RunCheck();
            MessageBox.Show(this, "名册 " + ent.Staff.Count + " 人，在岗月数合计 " + months.ToString("0.#") + "，折算月平均数 " + avg
                + " 人。\n科技人员数已由 " + before + " 改为 " + avg + "，职工总数仍需在档案页核对。", "已回填");
        }

        /// <summary>
        /// Clamps to the spinner maximum because an out-of-range Value assignment throws; then
        /// refreshes the ratio hint.
        /// </summary>
        private void LoadStaffTech()
        {
            numTech.Value = Math.Min(numTech.Maximum, ent.StaffTech);
            StaffHint();
        }

        /// <summary>
        /// Generates all documents. Docs.All runs on the UI thread with a busy window shown and
        /// this form disabled. When AI is ready, a preview dialog appears first: Cancel aborts, OK
        /// uses AI, and any other result falls back to templates. Errors and cancellation are
        /// handled separately from success, which reports counts and up to three failures.
        /// </summary>
        private void BuildAll()
        {
            // At least one project or product is required before anything is generated.
            if (ent.Rds.Count == 0 && ent.Pss.Count == 0)
            {
                MessageBox.Show(this, "RD 表和 PS 表都是空的，出不了卷。先在下面新增项目和产品。", "先录表");
                return;
            }
            bool useAi = Ai.Ready;
            if (useAi && !Ai.Cfg.SkipPreview)
            {
                using (var preview = new SendPreviewForm(ent))
                {
                    var res = preview.ShowDialog(this);
                    if (res == DialogResult.Cancel) return;
                    // The "skip next time" choice is saved only once, when the setting is still
                    // off.
                    if (preview.SkipNext && !Ai.Cfg.SkipPreview)
                    {
                        Ai.Cfg.SkipPreview = true;
                        Ai.Save();
                    }
                    if (res != DialogResult.OK) useAi = false;
                }
            }
            var opt = new DocOpt { UseAi = useAi };
            string outDir = "";
            int count = 0;
            bool cancelled = false;
            Exception error = null;
            var busy = new BusyForm(useAi ? "正在撰写并出卷…" : "正在出卷…");
            // Docs.All reports progress through Step and polls Cancelled; cancellation arrives as
            // OperationCanceledException and is caught below.
            opt.Step = s => busy.SetText(s);
            opt.Cancelled = () => busy.Cancelled;
            busy.Show(this);
            Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                outDir = Docs.All(ent, opt, out count);
            }
            catch (OperationCanceledException) { cancelled = true; }
            catch (Exception ex) { error = ex; }
            finally
            {
                Cursor = Cursors.Default;
                Enabled = true;
                try { busy.Close(); busy.Dispose(); } catch { }
            }

            if (error != null)
            {
                Store.Log(Store.CurrentUser, "出卷失败", ent.Name + " · " + error.Message);
                MessageBox.Show(this, "出卷失败：" + error.Message, "出错", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            if (cancelled)
            {
                MessageBox.Show(this, "已取消。\n已经生成的几份留在出稿目录里，可以删掉重出。", "已取消");
                return;
            }
            Cursor = Cursors.Default;
            string aiLine = !useAi
                ? "本次全部用模板（AI 未启用或你选了只用模板）。"
                : "AI 撰写 " + opt.Calls + " 次，成功 " + opt.Ok + " 次"
                  + (opt.Fail > 0 ? "，" + opt.Fail + " 处降级为模板（见 AI_写作记录.txt）" : "") + "。";
            Store.Log(Store.CurrentUser, "出卷", ent.Name + " · " + count + " 份 · AI " + (useAi ? opt.Ok + "/" + opt.Calls : "关"));
            string fmt = "格式：每份都出 .docx（交件用）与 .pdf（送审用），有表格的另出一份 .xlsx，.html 留底。";
            string fails = "";
            if (Docs.Fail.Count > 0)
            {
                fails = "\n\n有 " + Docs.Fail.Count + " 项没出成：";
                // Shows at most the first three failures; more are referred to the log.
                for (int i = 0; i < Docs.Fail.Count && i < 3; i++) fails = fails + "\n· " + Docs.Fail[i];
                if (Docs.Fail.Count > 3) fails += "\n· 其余见 logs.txt";
            }
            lbDocs.Text = "已生成 " + count + " 份（docx／pdf／xlsx）。" + aiLine + fails;
            if (MessageBox.Show(this, "已生成 " + count + " 份材料到：\n" + outDir + "\n\n" + aiLine + "\n" + fmt + fails + "\n\n现在打开文件夹？",
                "出卷完成", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                Process.Start("explorer.exe", "\"" + outDir + "\"");
        }

        /// <summary>
        /// Opens the output folder in the file browser after making sure it exists; the path is
        /// quoted so spaces survive.
        /// </summary>
        private void OpenOut()
        {
            Store.EnsureDirs();
            Process.Start("explorer.exe", "\"" + Store.OutDir + "\"");
        }

        /// <summary>
        /// Returns the trimmed dialog value for a key, or an empty string when the key is absent.
        /// </summary>
        private static string G(Dictionary<string, string> d, string k)
        {
            string v;
            return d.TryGetValue(k, out v) ? v.Trim() : "";
        }

        /// <summary>
        /// Suggests technical fields from the name, the current business and memo text (including
        /// unsaved edits), and the names and notes of IP, products and projects, asking
        /// Fields.Recommend for 15 candidates. The chosen field is applied to `ent` and saved
        /// immediately, but only the three field combos are refreshed.
        /// </summary>
        private void RecommendField()
        {
            string text = (ent.Name ?? "") + " " + (tbBiz.Text ?? "") + " " + (tbMemo.Text ?? "");
            foreach (var ip in ent.Ips) text = text + " " + ip.Name + " " + ip.Note;
            foreach (var ps in ent.Pss) text = text + " " + ps.Name + " " + ps.Intro;
            foreach (var rd in ent.Rds) text = text + " " + rd.Name + " " + rd.Content;
            List<Fields.Pick> picks = Fields.Recommend(text, 15);
            // With no match, the user is told to describe the main business more concretely and
            // nothing changes.
            if (picks.Count == 0)
            {
                MessageBox.Show(this, "资料里没有能识别行业方向的信息。把“主营产品／服务”写具体些（例如“35kV 及以下电力电缆、架空绝缘导线”），或者在知识产权、产品表里补上名称。", "没识别出来");
                return;
            }
            using (var dlg = new PickDialog(picks, Fields.FullPath(ent)))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Selected == null) return;
                Fields.Apply(ent, dlg.Selected);
                Store.Save(ent);
                if (cbField.Items.Contains(ent.Field1)) cbField.SelectedItem = ent.Field1;   // 只刷新领域三级，档案页没保存的字留着
                // Same top-down cascade as LoadProfile: each level's items must exist before the
                // stored child value is selected.
                FillSub();
                if (!string.IsNullOrEmpty(ent.Field2)) cbSub.SelectedItem = ent.Field2;
                FillSub3();
                if (!string.IsNullOrEmpty(ent.Field3)) cbSub3.SelectedItem = ent.Field3;
                RunCheck();
                MessageBox.Show(this, "领域已改为：" + Fields.FullPath(ent) + "（" + Fields.Code(ent) + "）\n记得回档案页点“保存档案”，并确认三级条目与主营产品对得上。", "已采纳");
            }
        }

        // ───── 汇算与底稿 ─────
        private TabPage TabTax()
        {
            // Tax tab with three sub-tabs: calculation, adjustments and losses, risks and
            // questions.
            var p = new TabPage("汇算与底稿") { BackColor = Color.White, Padding = new Padding(10, 8, 10, 8) };
            var sub = new TabControl { Dock = DockStyle.Fill, Font = Ui.F(9.5f) };
            sub.TabPages.Add(TaxCalcPage());
            sub.TabPages.Add(TaxSheetPage());
            sub.TabPages.Add(TaxRiskPage());
            p.Controls.Add(sub);
            return p;
        }

        /// <summary>
        /// Calculation sub-tab. Every flag or prepaid change first saves the flags to the selected
        /// year's TaxYear and then recalculates; changing the year just recalculates.
        /// </summary>
        private TabPage TaxCalcPage()
        {
            var p = new TabPage("测算") { BackColor = Color.White, AutoScroll = true, Padding = new Padding(12, 8, 12, 8) };
            var lblYear = Ui.Hint("年度");
            lblYear.Location = new Point(6, 10);
            // Selecting a year recalculates for it; FillTaxYears selecting a default therefore
            // triggers RefreshTax as well.
            cbTaxYear = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(9.5f), Location = new Point(46, 6), Size = new Size(92, 26) };
            cbTaxYear.SelectedIndexChanged += delegate { RefreshTax(); };
            ckHt = new CheckBox { Text = "高企资格期内（15%）", AutoSize = true, Font = Ui.F(9.5f), Location = new Point(150, 9) };
            ckHt.CheckedChanged += delegate { SaveTaxFlags(); RefreshTax(); };
            ckSmall = new CheckBox { Text = "小微比较", AutoSize = true, Font = Ui.F(9.5f), Location = new Point(320, 9) };
            ckSmall.CheckedChanged += delegate { SaveTaxFlags(); RefreshTax(); };
            ckChip = new CheckBox { Text = "集成电路／工业母机（120%）", AutoSize = true, Font = Ui.F(9.5f), Location = new Point(420, 9) };
            ckChip.CheckedChanged += delegate { SaveTaxFlags(); RefreshTax(); };
            ckNeg = new CheckBox { Text = "属负面清单行业", AutoSize = true, Font = Ui.F(9.5f), Location = new Point(640, 9) };
            ckNeg.CheckedChanged += delegate { SaveTaxFlags(); RefreshTax(); };
            var lblPre = Ui.Hint("已预缴（元）");
            lblPre.Location = new Point(770, 12);
            lblPre.AutoSize = true;
            numPrepaid = new NumericUpDown
            {
                Maximum = 999999999, DecimalPlaces = 2, ThousandsSeparator = true, Font = Ui.F(9.5f),
                Location = new Point(862, 8), Size = new Size(130, 26)
            };
            numPrepaid.ValueChanged += delegate { SaveTaxFlags(); RefreshTax(); };
            var import = Ui.Btn("导入报表…", true);
            import.Location = new Point(6, 44);
            import.Size = new Size(100, 30);
            import.Click += delegate { ImportTax(); };
            var calc = Ui.Btn("按规则测算", false);
            calc.Location = new Point(114, 44);
            calc.Size = new Size(100, 30);
            calc.Click += delegate { RefreshTax(); };
            var draft = Ui.Btn("出底稿（xlsx＋PDF）", true);
            draft.Location = new Point(222, 44);
            draft.Size = new Size(158, 30);
            draft.Click += delegate { ExportDraft(); };
            lbTaxHead = Ui.Hint("");
            lbTaxHead.Location = new Point(392, 50);
            lbTaxHead.AutoSize = true;
            gTaxMain = Ui.Grid(new[] { "行次", "项目", "金额（元）", "说明" }, new[] { 52, 200, 148, 300 }, true);
            gTaxMain.Location = new Point(6, 82);
            gTaxMain.Size = new Size(700, 420);
            gTaxRd = Ui.Grid(new[] { "研发费用（加计口径）", "金额（元）", "说明" }, new[] { 186, 108, 226 }, true);
            gTaxRd.Location = new Point(716, 82);
            gTaxRd.Size = new Size(488, 420);
            lbTaxNote = Ui.Hint("");
            lbTaxNote.Location = new Point(6, 510);
            lbTaxNote.AutoSize = false;
            lbTaxNote.Size = new Size(1198, 60);
            p.Controls.Add(lblYear);
            p.Controls.Add(cbTaxYear);
            p.Controls.Add(ckHt);
            p.Controls.Add(ckSmall);
            p.Controls.Add(ckChip);
            p.Controls.Add(ckNeg);
            p.Controls.Add(lblPre);
            p.Controls.Add(numPrepaid);
            p.Controls.Add(import);
            p.Controls.Add(calc);
            p.Controls.Add(draft);
            p.Controls.Add(lbTaxHead);
            p.Controls.Add(gTaxMain);
            p.Controls.Add(gTaxRd);
            p.Controls.Add(lbTaxNote);
            // The main grid takes 56% of the width (at least 560) and the R&D grid the rest (at
            // least 360); both keep 176 pixels of height for the header and note.
            p.Resize += delegate
            {
                int w = Math.Max(720, p.Width - 48);
                int h = Math.Max(260, p.ClientSize.Height - 176);
                gTaxMain.Width = Math.Max(560, (int)((w - 10) * 0.56));
                gTaxMain.Height = h;
                gTaxRd.Left = gTaxMain.Right + 10;
                gTaxRd.Width = Math.Max(360, w - gTaxMain.Width - 10);
                gTaxRd.Height = h;
                Ui.FitGridColumns(gTaxMain, gTaxMain.Width);
                Ui.FitGridColumns(gTaxRd, gTaxRd.Width);
                lbTaxNote.Top = gTaxMain.Top + h + 8;
                lbTaxNote.Width = w;
            };
            return p;
        }

        /// <summary>
        /// Adjustment ledger and loss carry-forward grids; both are written to the selected year
        /// only by SaveTaxSheet.
        /// </summary>
        private TabPage TaxSheetPage()
        {
            var p = new TabPage("纳税调整与亏损") { BackColor = Color.White, AutoScroll = true, Padding = new Padding(12, 8, 12, 8) };
            var h1 = Ui.Hint("① 纳税调整台账（账载－税收＝调增；税收－账载＝调减。超限额的招待费、广告费、三项经费、捐赠都登在这）");
            h1.Location = new Point(6, 6);
            gAdj = Ui.Grid(new[] { "项目", "账载金额", "税收金额", "调增", "调减", "依据" }, new[] { 190, 110, 110, 110, 110, 320 }, false);
            gAdj.Location = new Point(6, 30);
            gAdj.Size = new Size(1160, 240);
            gAdj.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            var add = Ui.Btn("加一行", true);
            add.Location = new Point(6, 278);
            add.Size = new Size(86, 30);
            add.Click += delegate { gAdj.Rows.Add(new object[] { "", "0.00", "0.00", "0.00", "0.00", "" }); };
            var del = Ui.Btn("删选中", true);
            del.Location = new Point(100, 278);
            del.Size = new Size(86, 30);
            del.Click += delegate { DelRow(gAdj); };
            var common = Ui.Btn("按限额提示铺开常见调整项", false);
            common.Location = new Point(194, 278);
            common.Size = new Size(210, 30);
            common.Click += delegate { FillCommonAdj(); };
            var save = Ui.Btn("保存台账并重算", false);
            save.Location = new Point(412, 278);
            save.Size = new Size(140, 30);
            // Saves before recalculating because RefreshTax reloads both grids from the stored
            // TaxYear, which would discard unsaved edits.
            save.Click += delegate { SaveTaxSheet(); RefreshTax(); };
            var h2 = Ui.Hint("② 以前年度亏损（结转期：一般 5 年，高企与科技型中小企业 10 年）");
            h2.Location = new Point(6, 318);
            gLoss = Ui.Grid(new[] { "亏损年度", "可结转亏损额", "已弥补" }, new[] { 100, 160, 160 }, false);
            gLoss.Location = new Point(6, 342);
            gLoss.Size = new Size(560, 150);
            var addLoss = Ui.Btn("加一年", true);
            addLoss.Location = new Point(6, 500);
            addLoss.Size = new Size(86, 30);
            // New loss rows default to six years before the current year.
            addLoss.Click += delegate { gLoss.Rows.Add(new object[] { (DateTime.Now.Year - 6).ToString(), "0.00", "0.00" }); };
            var delLoss = Ui.Btn("删选中", true);
            delLoss.Location = new Point(100, 500);
            delLoss.Size = new Size(86, 30);
            delLoss.Click += delegate { DelRow(gLoss); };
            var h3 = Ui.Hint("台账只存本机的企业 JSON；出底稿时按 A105000／A106000 的样式排出来。");
            h3.Location = new Point(590, 348);
            h3.AutoSize = false;
            h3.Size = new Size(570, 60);
            p.Controls.Add(h1);
            p.Controls.Add(gAdj);
            p.Controls.Add(add);
            p.Controls.Add(del);
            p.Controls.Add(common);
            p.Controls.Add(save);
            p.Controls.Add(h2);
            p.Controls.Add(gLoss);
            p.Controls.Add(addLoss);
            p.Controls.Add(delLoss);
            p.Controls.Add(h3);
            p.Resize += delegate
            {
                int w = Math.Max(600, p.ClientSize.Width - 24);
                gAdj.Width = w;
                h3.Width = w - 590;
            };
            return p;
        }

        /// <summary>
        /// Risk list and tax question box. The risk grid docked to the top is added after the Fill
        /// panel so it is docked first, and the panel fills the space below it.
        /// </summary>
        private TabPage TaxRiskPage()
        {
            var p = new TabPage("风险与答疑") { BackColor = Color.White, Padding = new Padding(12, 8, 12, 8) };
            gRisk = Ui.Grid(new[] { "级别", "问题", "说明" }, new[] { 56, 220, 900 }, true);
            gRisk.Dock = DockStyle.Top;
            gRisk.Height = 300;
            var bottom = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            var hint = Ui.Hint("问财务顾问（先给结论，再给依据文号；密钥没配时只答规则库里有的）");
            hint.Location = new Point(0, 8);
            tbAsk = new TextBox
            {
                Font = Ui.F(10f), Location = new Point(0, 32), Size = new Size(820, 28),
                Text = "我们这年的研发费用，除了委外是 80%，还有哪些不能全额加计？"
            };
            var ask = Ui.Btn("问", false);
            ask.Location = new Point(828, 30);
            ask.Size = new Size(74, 30);
            ask.Click += delegate { AskTax(); };
            var clr = Ui.Btn("清空", true);
            clr.Location = new Point(910, 30);
            clr.Size = new Size(74, 30);
            clr.Click += delegate { tbAns.Text = ""; };
            tbAns = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = Ui.F(9.5f),
                BackColor = Color.FromArgb(250, 251, 252), Location = new Point(0, 70), Size = new Size(1150, 240),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            bottom.Controls.Add(hint);
            bottom.Controls.Add(tbAsk);
            bottom.Controls.Add(ask);
            bottom.Controls.Add(clr);
            bottom.Controls.Add(tbAns);
            // The question box, buttons and answer box are laid out on Resize; the answer box
            // keeps an 80-pixel minimum height.
            bottom.Resize += delegate
            {
                tbAns.Width = Math.Max(400, bottom.Width - 12);
                tbAns.Height = Math.Max(80, bottom.Height - 80);
                tbAsk.Width = Math.Max(300, tbAns.Width - 230);
                ask.Left = tbAsk.Right + 8;
                clr.Left = ask.Right + 8;
            };
            p.Controls.Add(bottom);
            p.Controls.Add(gRisk);
            return p;
        }

        /// <summary>
        /// Selected tax year; with nothing selected it uses the year before the declaration year,
        /// or last calendar year when none is set, and unparsable text also falls back to last
        /// calendar year.
        /// </summary>
        private int TaxYearSel()
        {
            if (cbTaxYear.SelectedItem == null) return ent.Year > 0 ? ent.Year - 1 : DateTime.Now.Year - 1;
            int y;
            return int.TryParse(cbTaxYear.SelectedItem.ToString(), out y) ? y : DateTime.Now.Year - 1;
        }

        /// <summary>
        /// Lists every year found in finance and tax data and selects a default. The default is the
        /// year before the declaration year, but if that year has no detailed figures
        /// (Tax.HasDetail), the latest detailed year not after it is used instead. Example: year
        /// 2025 with detail only for 2022 and 2023 selects 2023. With no years at all, the list
        /// holds only the default.
        /// </summary>
        private void FillTaxYears()
        {
            cbTaxYear.Items.Clear();
            var years = new List<int>();
            if (ent.Fin != null)
                foreach (var f in ent.Fin) if (!years.Contains(f.Year)) years.Add(f.Year);
            if (ent.Tax != null)
                foreach (var t in ent.Tax) if (!years.Contains(t.Year)) years.Add(t.Year);
            int def = ent.Year > 0 ? ent.Year - 1 : DateTime.Now.Year - 1;
            bool defHasDetail = false;
            int latest = 0;
            if (ent.Fin != null)
            {
                foreach (var f in ent.Fin)
                {
                    if (f.Year == def && Tax.HasDetail(f)) defHasDetail = true;
                    if (Tax.HasDetail(f) && f.Year > latest && f.Year <= def) latest = f.Year;
                }
            }
            if (!defHasDetail && latest > 0) def = latest;
            if (years.Count == 0) years.Add(def);
            years.Sort();
            foreach (int y in years) cbTaxYear.Items.Add(y.ToString());
            // Falls back to the last, newest listed year when the default is not in the list.
            if (cbTaxYear.Items.Contains(def.ToString())) cbTaxYear.SelectedItem = def.ToString();
            else if (cbTaxYear.Items.Count > 0) cbTaxYear.SelectedIndex = cbTaxYear.Items.Count - 1;
        }

        /// <summary>
        /// Writes the four flags and the prepaid amount into the selected year's TaxYear and saves,
        /// except while RefreshTax is loading those controls.
        /// </summary>
        private void SaveTaxFlags()
        {
            if (taxLoading) return;
            int year = TaxYearSel();
            TaxYear t = Tax.Get(ent, year);
            t.HighTech = ckHt.Checked;
            t.SmallBiz = ckSmall.Checked;
            t.Chip = ckChip.Checked;
            t.NegativeList = ckNeg.Checked;
            t.Prepaid = (double)numPrepaid.Value;
            Store.Save(ent);
        }

        /// <summary>
        /// Loads the selected year's flags into the controls, runs Tax.Calc and fills every tax
        /// grid and label from the result. The year list is filled on first use, because the year
        /// combo can be empty on the first refresh.
        /// </summary>
        private void RefreshTax()
        {
            if (cbTaxYear == null) return;
            if (cbTaxYear.Items.Count == 0) FillTaxYears();
            int year = TaxYearSel();
            TaxYear t = Tax.Get(ent, year);
            taxLoading = true;
            ckHt.Checked = t.HighTech;
            ckSmall.Checked = t.SmallBiz;
            ckChip.Checked = t.Chip;
            ckNeg.Checked = t.NegativeList;
            // Clamped to 0–Maximum because assigning a value outside the range throws.
            numPrepaid.Value = (decimal)Math.Min((double)numPrepaid.Maximum, Math.Max(0d, t.Prepaid));
            taxLoading = false;

            taxResult = Tax.Calc(ent, year);
            Ui.SetRows(gTaxMain, taxResult.Rows);
            Ui.SetRows(gTaxRd, taxResult.RdRows);
            var risks = new List<string[]>();
            foreach (TaxRisk r in taxResult.Risks) risks.Add(new[] { r.Mark, r.Title, r.Detail });
            Ui.SetRows(gRisk, risks);
            // The adjustment and loss grids are reloaded from stored data here, so unsaved edits
            // in them are replaced.
            Ui.SetRows(gAdj, AdjRows(t));
            var losses = new List<string[]>();
            foreach (LossRow l in t.Losses) losses.Add(new[] { l.Year.ToString(), Ui.M(l.Amount), Ui.M(l.Used) });
            Ui.SetRows(gLoss, losses);

            if (taxResult.Ok)
                lbTaxHead.Text = "利润总额 " + Tax.M(taxResult.ProfitTotal) + "\u3000应纳税所得额 " + Tax.M(taxResult.Taxable) + "\u3000应补（退）" + Tax.M(taxResult.Settle) + " 元";
            else
                lbTaxHead.Text = "还没有可用的财务数据";
            lbTaxNote.Text = "口径版本 " + TaxRules.Version + "。行次按 A100000（33 行版）编排，仅供内部测算；各地电子税务局当年版本的填报口径如有微调，以系统提示为准。加计比例 "
                + (TaxRules.AddRate * 100d).ToString("0") + "%，委托研发按 " + (TaxRules.OutsourceRate * 100d).ToString("0")
                + "% 计入，其他相关费用限额 10%，高企其他费用限额 20%。";
        }

        /// <summary>
        /// Converts stored adjustments into grid rows, with amounts formatted by Ui.M.
        /// </summary>
        private static List<string[]> AdjRows(TaxYear t)
        {
            var rows = new List<string[]>();
            foreach (TaxAdj a in t.Adjs) rows.Add(new[] { a.Item, Ui.M(a.Book), Ui.M(a.Tax), Ui.M(a.Up), Ui.M(a.Down), a.Basis });
            return rows;
        }

        /// <summary>
        /// Replaces the selected year's adjustments and losses with the grid contents. Adjustment
        /// rows with a blank item and zero increase and decrease are dropped, and loss rows without
        /// a positive year are skipped. Increase and decrease are stored as typed, not derived from
        /// the book and tax amounts.
        /// </summary>
        private void SaveTaxSheet()
        {
            int year = TaxYearSel();
            TaxYear t = Tax.Get(ent, year);
            t.Adjs.Clear();
            foreach (string[] r in Ui.GetRows(gAdj, true))
            {
                var a = new TaxAdj
                {
                    Item = r[0],
                    Book = Ui.D(r[1]),
                    Tax = Ui.D(r[2]),
                    Up = Ui.D(r[3]),
                    Down = Ui.D(r[4]),
                    Basis = r.Length > 5 ? r[5] : ""
                };
                if (a.Item.Trim().Length == 0 && a.Up == 0d && a.Down == 0d) continue;
                t.Adjs.Add(a);
            }
            t.Losses.Clear();
            foreach (string[] r in Ui.GetRows(gLoss, true))
            {
                int y = Ui.I(r[0]);
                if (y <= 0) continue;
                t.Losses.Add(new LossRow { Year = y, Amount = Ui.D(r[1]), Used = Ui.D(r[2]) });
            }
            Store.Save(ent);
        }

        /// <summary>
        /// Appends eight common adjustment items with blank amounts and their legal basis; clicking
        /// twice adds them twice, and nothing is stored until the ledger is saved.
        /// </summary>
        private void FillCommonAdj()
        {
            var rows = new List<string[]>
            {
                new[] { "业务招待费超限额（发生额60%与收入5‰孰低）", "", "", "", "", "实施条例第四十三条" },
                new[] { "广告费和业务宣传费超限额（15%/30%）", "", "", "", "", "实施条例第四十四条；2020年第43号" },
                new[] { "职工福利费超限额（工资薪金14%）", "", "", "", "", "实施条例第四十条" },
                new[] { "职工教育经费超限额（8%，可结转）", "", "", "", "", "实施条例第四十二条" },
                new[] { "工会经费超限额（2%）", "", "", "", "", "实施条例第四十一条" },
                new[] { "公益性捐赠超限额（利润总额12%，三年结转）", "", "", "", "", "企业所得税法第九条" },
                new[] { "税收滞纳金、罚金、罚款（不得扣除）", "", "", "", "", "企业所得税法第十条" },
                new[] { "不征税收入形成的费用（不得扣除）", "", "", "", "", "实施条例第二十八条" }
            };
            foreach (var r in rows) gAdj.Rows.Add((object[])r);
        }

        /// <summary>
        /// Imports a statement file into the year currently selected on the tax tab: reads it with
        /// SheetRead.Read, matches account names, lets the user confirm in ImportForm, applies the
        /// figures to `ent`, then reloads the finance grids and recalculates.
        /// </summary>
        private void ImportTax()
        {
            var dlg = new OpenFileDialog { Title = "选企业的利润表／资产负债表／年度申报表", Filter = "表格文件|*.xlsx;*.csv|所有文件|*.*" };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            List<string[]> sheet = SheetRead.Read(dlg.FileName);
            // A null or empty result means the file could not be read; only .xlsx and .csv are
            // supported.
            if (sheet == null || sheet.Count == 0)
            {
                MessageBox.Show(this, "这个文件读不出来。只支持 .xlsx 和 .csv；老 .xls 请用 Excel 另存成 xlsx 再导。", "读不了");
                return;
            }
            List<ImportHit> hits = SheetRead.Match(sheet);
            if (hits.Count == 0)
            {
                MessageBox.Show(this, "表里没认出任何一个财务科目。\n程序按「营业收入、营业成本、管理费用、利润总额」这类科目名找，格式差太多就对不上，可以先把表整理成「科目名 + 金额」两列再导。", "没认出科目");
                return;
            }
            using (var form = new ImportForm(hits, Path.GetFileName(dlg.FileName)))
            {
                if (form.ShowDialog(this) != DialogResult.OK) return;
                string err;
                int year = TaxYearSel();
                SheetRead.Apply(ent, year, hits, out err);
                // Any error text from Apply stops the reload and is shown as is.
                if (err.Length > 0)
                {
                    MessageBox.Show(this, err, "导入");
                    return;
                }
                LoadFinance();
                RefreshTax();
                MessageBox.Show(this, "已导入 " + year + " 年度：" + form.Count + " 项。核对一下利润总额，再点「按规则测算」。", "导入完成");
            }
        }

        /// <summary>
        /// Saves the ledger grids first so the draft includes unsaved edits, then writes draft
        /// files for the selected year. A null folder means the year has no financial data; fewer
        /// than two files means the PDF conversion was not available.
        /// </summary>
        private void ExportDraft()
        {
            int year = TaxYearSel();
            SaveTaxSheet();
            List<string> files;
            string dir = Tax.Draft(ent, year, out files);
            if (dir == null)
            {
                MessageBox.Show(this, "这年还没有财务数据，出不了底稿。先录数或导报表。", "出底稿");
                return;
            }
            string msg = "底稿已生成：\n" + dir + "\n\n文件：\n";
            foreach (var f in files) msg = msg + "· " + Path.GetFileName(f) + "\n";
            if (files.Count < 2) msg += "\n（本机没装 Excel，只出了 xlsx；装 Excel 后能一并转 PDF）\n";
            MessageBox.Show(this, msg, "底稿完成");
            try { Process.Start("explorer.exe", "\"" + dir + "\""); } catch { }
        }

        /// <summary>
        /// Sends the question with the current tax result to Ai.AskTax, computing the result first
        /// if none exists. An empty answer falls back to the rule library's answer from
        /// TaxRules.Lookup, with the error text or "未配置密钥" in front.
        /// </summary>
        private void AskTax()
        {
            string q = (tbAsk.Text ?? "").Trim();
            if (q.Length == 0) return;
            int year = TaxYearSel();
            if (taxResult == null) taxResult = Tax.Calc(ent, year);
            tbAns.Text = "（正在问…）";
            // Lets the placeholder text paint before the call, which blocks the UI thread.
            Application.DoEvents();
            string err;
            string ans = Ai.AskTax(ent, taxResult, q, out err);
            if (ans != null && ans.Trim().Length > 0)
            {
                tbAns.Text = ans.Trim();
                Store.Log(Store.CurrentUser, "财务答疑", ent.Name + " / " + q);
            }
            else
            {
                string rule = TaxRules.Lookup(q, taxResult);
                tbAns.Text = "【情况说明】AI 接口这次没通：" + (err ?? "未配置密钥")
                    + "\r\n下面是规则库里能直接给的口径，够用的部分先用；要连贯的分析，在「AI 设置」里配上密钥再问一次。\r\n\r\n" + rule;
            }
        }
    }
}
