/*
 * Defines two panels: account management and a static about page. UsersPanel shows accounts in a
 * grid, with an add bar and an operation-log box below it. Reload fills the grid from
 * Store.Accounts and the box with the last 300 log lines. Each account action first passes Guard.
 * AddUser and Toggle load the whole account list, change it, save it back with SaveAccounts, log
 * the change and call Reload. ResetPw passes the selected name to PasswordDialog. AboutPanel
 * builds one read-only text box whose content embeds Store's data paths.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GqDesk
{
    public class UsersPanel : Panel
    {
        private DataGridView grid;
        private TextBox tbName, tbPw;
        private ComboBox cbRole;
        private TextBox log;

        public UsersPanel()
        {
            Dock = DockStyle.Fill; BackColor = Ui.Bg; Padding = new Padding(18, 14, 18, 14);

            var hint = Ui.Hint("管理员：建企业、分企业、建账号、改口令、看日志。经办人：只能进分给自己的企业，能录数、传材料、出表，改不了规则，也改不了数据文件。");
            hint.Dock = DockStyle.Top; hint.AutoSize = false; hint.Height = 44;

            var addBar = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            tbName = Ui.Txt("", 150); tbName.Location = new Point(0, 6);
            tbPw = Ui.Txt("", 190); tbPw.Location = new Point(160, 6);
            cbRole = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Font = Ui.F(9.5f), Width = 110, Location = new Point(360, 6) };
            // Index 0 selects the non-administrator role by default. AddUser stores the combo box
            // text as the account's role.
            cbRole.Items.Add("经办人"); cbRole.Items.Add("管理员"); cbRole.SelectedIndex = 0;
            var add = Ui.Btn("建账号", false); add.Location = new Point(482, 4); add.Click += (s, e) => AddUser();
            var reset = Ui.Btn("重置口令", true); reset.Location = new Point(586, 4); reset.Click += (s, e) => ResetPw();
            var tog = Ui.Btn("停用／启用", true); tog.Location = new Point(690, 4); tog.Click += (s, e) => Toggle();
            addBar.Controls.Add(tbName); addBar.Controls.Add(tbPw); addBar.Controls.Add(cbRole); addBar.Controls.Add(add); addBar.Controls.Add(reset); addBar.Controls.Add(tog);

            // 操作日志在下半区（管理员可见）
            log = new TextBox
            {
                Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, Dock = DockStyle.Bottom,
                Height = 150, Font = new Font("Consolas", 8.5f), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle
            };
            var logh = Ui.Hint("操作日志（管理员可见，最近 300 条）"); logh.Dock = DockStyle.Bottom; logh.AutoSize = false; logh.Height = 24;

            grid = Ui.Grid(new[] { "账号", "角色", "建立时间", "状态", "待改口令" }, new[] { 180, 110, 180, 100, 100 }, true);
            Controls.Add(grid); Controls.Add(addBar); Controls.Add(logh); Controls.Add(log); Controls.Add(hint);
            grid.Dock = DockStyle.Fill;
            // Docked controls are laid out from the back of the z-order forward. Bringing the Fill
            // grid to the front makes it lay out last, so it takes only the space left by the top
            // hint and the bottom add bar, log header and log box.
            grid.BringToFront();
        }

        public void Reload()
        {
            var rows = new List<string[]>();
            foreach (var a in Store.Accounts())
                rows.Add(new[] { a.Name, a.Role, a.Created, a.Active ? "在用" : "停用", a.MustChange ? "是" : "" });
            Ui.SetRows(grid, rows);
            log.Text = Store.TailLog(300);
        }

        /// <summary>
        /// Shared gate for all three account actions: non-administrators see a message and get
        /// false, so the caller returns before any change.
        /// </summary>
        private bool Guard()
        {
            if (Store.CurrentRole != "管理员") { MessageBox.Show(this, "只有管理员能管理账号。", "权限"); return false; }
            return true;
        }

        private void AddUser()
        {
            if (!Guard()) return;
            // The name is trimmed before the length check, so "  a  " becomes "a" and is rejected
            // as shorter than 2. The password is checked untrimmed, at 8 characters or more.
            var name = tbName.Text.Trim();
            if (name.Length < 2) { MessageBox.Show(this, "账号至少 2 个字"); return; }
            if (Store.AccountExists(name)) { MessageBox.Show(this, "账号已存在"); return; }
            if (tbPw.Text.Length < 8) { MessageBox.Show(this, "初始口令至少 8 位"); return; }
            var list = Store.Accounts();
            // New accounts start active and with MustChange set, so the first login requires a
            // password change, as the closing message says.
            var a = new Account { Name = name, Role = cbRole.Text, Created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Active = true, MustChange = true };
            // Each account gets its own salt from NewSalt, and the password is stored only as
            // HashPw of the text and that salt.
            a.Salt = Store.NewSalt(); a.Hash = Store.HashPw(tbPw.Text, a.Salt);
            // The account is appended to the list just loaded from Store.Accounts, and the whole
            // list is written back.
            list.Add(a); Store.SaveAccounts(list);
            Store.Log(Store.CurrentUser, "建账号", name + "／" + a.Role);
            tbName.Clear(); tbPw.Clear(); Reload();
            MessageBox.Show(this, "账号 " + name + " 已建，首次登录要改口令。\n别忘了在“企业档案”里把企业负责人改成他，否则他看不到任何项目。");
        }

        private string Selected()
        {
            // With no current row, the index is -1, the user is prompted, and "" is returned.
            // Callers treat "" as cancel. Otherwise the account name is read from column 0.
            var r = grid.CurrentRow == null ? -1 : grid.CurrentRow.Index;
            if (r < 0) { MessageBox.Show(this, "先在上表选一个账号"); return ""; }
            return grid.Rows[r].Cells[0].Value.ToString();
        }

        private void ResetPw()
        {
            if (!Guard()) return;
            var name = Selected(); if (name.Length == 0) return;
            // The using body is only the ShowDialog call. Reload runs after the dialog is
            // disposed, however it was closed.
            using (var dlg = new PasswordDialog(name, false))
            dlg.ShowDialog(this); Reload();
        }

        private void Toggle()
        {
            if (!Guard()) return;
            var name = Selected(); if (name.Length == 0) return;
            // The signed-in account cannot be toggled, so an administrator cannot disable their
            // own account from here.
            if (name == Store.CurrentUser) { MessageBox.Show(this, "不能停用自己，换一个管理员账号再操作"); return; }
            var list = Store.Accounts();
            // Active is flipped on every account with that name. AddUser rejects duplicate names,
            // so accounts created through this panel match once.
            foreach (var a in list) if (a.Name == name) a.Active = !a.Active;
            Store.SaveAccounts(list);
            Store.Log(Store.CurrentUser, "停用／启用账号", name);
            Reload();
        }
    }

    /// <summary>
    /// Static about page: a title, a subtitle, and one read-only text block with the eligibility
    /// thresholds, data paths, feature list and data-boundary notes.
    /// </summary>
    public class AboutPanel : Panel
    {
        public AboutPanel()
        {
            Dock = DockStyle.Fill; BackColor = Ui.Bg; Padding = new Padding(24, 18, 24, 18);
            var t = Ui.Lbl("高企工作台 v0.1.0", 16, true); t.Location = new Point(0, 0);
            var sub = Ui.Hint("高新技术企业认定 · 建档、录数、算占比、出表、体检"); sub.Location = new Point(2, 34);
            var txt = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White, Font = Ui.F(9.5f), Location = new Point(0, 64),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Size = new Size(ClientSize.Width - 48, ClientSize.Height - 80),
                Text =
"现行口径\r\n" +
"\u3000依据：国科发火〔2016〕32号《高新技术企业认定管理办法》、\r\n" +
"\u3000\u3000\u3000\u3000国科发火〔2016〕195号《高新技术企业认定管理工作指引》，\r\n" +
"\u3000\u3000\u3000\u3000配套《国家重点支持的高新技术领域》。\r\n" +
"\u3000八条门槛：成立满一年（365 天）／有知识产权／属支持领域／科技人员≥10%／\r\n" +
"\u3000\u3000\u3000\u3000\u3000\u3000\u3000研发费占比 5%·4%·3% 分档且境内≥60%／高新收入≥60%／\r\n" +
"\u3000\u3000\u3000\u3000\u3000\u3000\u3000创新能力≥71 分／前一年内无重大安全、质量、环境事故。\r\n" +
"\u3000研发费：委托外部按 80% 计入；其他费用一般不超过总额 20%。\r\n" +
"\u3000材料：按河北省 16 项列清单，顺序即装订顺序，齐套率实时显示。\r\n\r\n" +
"数据与权限\r\n" +
"\u3000数据根：" + Store.Root + "\r\n" +
"\u3000企业数据：" + Store.EntDir + "\r\n" +
"\u3000账号文件：" + Store.AccountFile + "\r\n" +
"\u3000出稿目录：" + Store.OutDir + "\r\n" +
"\u3000普通用户界面里没有改规则、改库、导库的入口；要连文件一起锁住，\r\n" +
"\u3000给数据根做一次 NTFS 权限，把写权限只留给管理员 Windows 账号。\r\n" +
"\u3000换盘或换机器：设环境变量 GQ_DATA_ROOT 指到新位置，再把数据根整个拷过去。\r\n\r\n" +
"这一版做了什么\r\n" +
"\u30001. 企业建档与档案维护（成立年限、人员结构随录随判）。\r\n" +
"\u30002. 三年财务与研发费八科目归集，委托外部自动按 80% 折算。\r\n" +
"\u30003. 研发项目 RD、高新收入 PS 逐项登记。\r\n" +
"\u30004. 知识产权（Ⅰ/Ⅱ类、权属人、Ⅱ类仅用一次）与成果转化登记。\r\n" +
"\u30005. 组织管理四项自评。\r\n" +
"\u30006. 材料清单 16 项（河北组卷顺序）+ 文件登记（原件拷进企业卷宗）。\r\n" +
"\u30007. 体检：八条门槛红绿灯、创新能力四项得分、数据核对清单。\r\n" +
"\u30008. 一键出体检报告（HTML，可打印或用 Word 打开另存 docx）与核对表（CSV，Excel 直接开）。\r\n" +
"\r\n\u30009. 口径规则独立成包（数据\\规则\\rule.json），可从云端整包更新，改口径不用重装。\r\n" +
"\u300010. 安装包（向导安装、桌面与开始菜单入口、可卸载、数据不动）。\r\n\r\n" +
"数据边界\r\n" +
"\u3000企业档案、材料原件、账号、出稿：只在本机，程序里没有任何上传代码。\r\n" +
"\u3000云端只有两项：口径规则包、程序本体（新版本装安装包覆盖）。\r\n\r\n" +
"还没做（下一版）\r\n" +
"\u3000· 组卷目录与附件编号顺序；· 申报书正文起草；· 跨机器多人协作的服务端；\r\n" +
"\u3000· 材料 OCR 取数与原件页码定位；· 程序本体的自动增量更新（现在是提示后手动装包）。\r\n"
            };
            Controls.Add(t); Controls.Add(sub); Controls.Add(txt);
        }
    }
}
