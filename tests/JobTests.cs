/*
 * UI tests that drive the app's own forms and handlers the way a user would: controls are set
 * through T.Get, handlers run through T.Call, and Modal answers the dialogs they raise. Each test
 * starts signed in as admin with a fresh Modal, and Dispose closes and disposes every form the
 * timer saw. All tests share one data root for the run, so each one picks its own enterprise name
 * or id and reads results back from Store and from the grids and labels the form recomputes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GqDesk;
using Xunit;

namespace GqDesk.Tests
{
    /// 每个作业一条：按用户点的路子走程序自己的窗体与处理函数。
    public class JobTests : IDisposable
    {
        public JobTests()
        {
            // SignedIn is handed over as the callback so it runs only after Prepare. Keeping it a
            // separate method keeps Store out of the constructor body.
            T.Init(SignedIn);
        }

        static void SignedIn()
        {
            Store.CurrentUser = "admin"; Store.CurrentRole = "管理员";
            Modal.Reset();
        }

        public void Dispose()
        {
            Modal.CloseAll();
        }

        static DataGridView Grid(object o, string name) { return T.Get<DataGridView>(o, name); }

        [Fact]
        public void SignIn_WrongPasswordRefused_FirstLoginForcesNewPassword()
        {
            File.Delete(Store.AccountFile);
            var f = new LoginForm();
            T.Get<TextBox>(f, "pwBox").Text = "bad";
            T.Call(f, "DoLogin");
            Assert.StartsWith("✗ 账号或口令不对", T.Get<Label>(f, "msg").Text);

            // Said[0] is this dialog's message because the failed login above reported into the
            // msg label, not through a MessageBox.
            var pd = new PasswordDialog("admin", true);
            T.Get<TextBox>(pd, "pw1").Text = T.Get<TextBox>(pd, "pw2").Text = "short";
            T.Call(pd, "Save");
            Assert.Contains("口令至少 8 位", Modal.Said[0]);

            Form shown = null;
            // Handles the forced password change that the following successful login opens.
            // Returning false leaves other forms alone.
            Modal.Reset(d =>
            {
                if (!(d is PasswordDialog)) return false;
                shown = d;
                T.Get<TextBox>(d, "pw1").Text = T.Get<TextBox>(d, "pw2").Text = "NewPass#2026";
                T.Call(d, "Save");
                return true;
            });
            // This password is accepted after the account file was deleted, but the login still
            // forces the change handled above.
            T.Get<TextBox>(f, "pwBox").Text = "Gq@2026";
            T.Call(f, "DoLogin");
            Assert.Equal(DialogResult.OK, f.DialogResult);
            Assert.True(shown.IsDisposed);   // 不释放的话，Mono 在终结时会崩
            Assert.False(Store.Verify("admin", "NewPass#2026").MustChange);
        }

        [Fact]
        public void Navigate_SidebarShowsEachPanel()
        {
            var mf = new MainForm(); mf.Show();
            foreach (var p in new[] { "users", "about", "update", "projects" })
            {
                mf.Go(p);
                Assert.True(T.Get<Control>(mf, p + "Panel").Visible, p);
                // Counting visible panels after each switch shows that Go hides the other three,
                // not just shows the target.
                Assert.Equal(1, new[] { "projects", "users", "about", "update" }.Count(k => T.Get<Control>(mf, k + "Panel").Visible));
            }
        }

        [Fact]
        public void Register_CreateListSearchAndDeleteIntoRecycleBin()
        {
            var mf = new MainForm(); mf.Show();
            var pp = T.Get<ProjectsPanel>(mf, "projectsPanel");
            // The six-character suffix keeps the name unique, so the row lookup and the
            // recycle-bin check match only this record.
            string name = "登记测试" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Form shown = null;
            Modal.Reset(d =>
            {
                if (!(d is NewEnterpriseDialog)) return false;
                shown = d;
                T.Call(d, "SaveIt");                                    // 名称空着 → 提示必填
                T.Get<TextBox>(d, "tbName").Text = name;
                T.Get<TextBox>(d, "tbCredit").Text = "91" + name;
                T.Get<TextBox>(d, "tbReg").Text = "2019-03-01";
                T.Call(d, "SaveIt");
                return true;
            });
            // NewEnt shows the dialog modally and Handle runs inside that loop. By the time NewEnt
            // returns, the dialog has been saved and disposed.
            T.Call(pp, "NewEnt");
            Assert.Contains("企业名称必填", Modal.Said);
            Assert.True(shown.IsDisposed);
            var grid = Grid(pp, "grid");
            var row = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == name);
            Assert.Equal("2/8", row.Cells[5].Value);   // 只有成立年限与无事故过了
            // A record with only a name, credit code and registration date scores 0 of 16 in
            // column 7.
            Assert.Equal("0/16", row.Cells[7].Value);

            var search = T.Get<TextBox>(pp, "search");
            // Search also matches the credit code. Filtering happens as Text changes, since
            // nothing else runs between setting Text and counting rows.
            search.Text = "91" + name; Assert.Equal(1, grid.Rows.Count);
            search.Text = "没有这家"; Assert.Equal(0, grid.Rows.Count);
            search.Text = name;
            grid.CurrentCell = grid.Rows[0].Cells[0];
            T.Call(pp, "DelSel");
            Assert.DoesNotContain(Store.Enterprises(), x => x.Name == name);
            Assert.Contains(Directory.GetDirectories(Store.RecycleDir), d => d.Contains(name));
        }

        [Fact]
        public void Accounts_AddResetDisable()
        {
            var up = new UsersPanel(); var host = new Form(); host.Controls.Add(up); host.Show();
            T.Get<TextBox>(up, "tbName").Text = "王"; T.Get<TextBox>(up, "tbPw").Text = "12345678";
            T.Call(up, "AddUser");
            Assert.Contains("账号至少 2 个字", Modal.Said);
            T.Get<TextBox>(up, "tbName").Text = "王经办"; T.Get<TextBox>(up, "tbPw").Text = "1234";
            T.Call(up, "AddUser");
            // Each rejection is a MessageBox and Said keeps all of them, hence Contains rather
            // than an index.
            Assert.Contains("初始口令至少 8 位", Modal.Said);
            T.Get<TextBox>(up, "tbPw").Text = "Init#2026";
            T.Call(up, "AddUser");
            var a = Store.Accounts().Single(x => x.Name == "王经办");
            Assert.Equal("经办人", a.Role); Assert.True(a.MustChange);

            var grid = Grid(up, "grid");
            // pick finds the row by name each time, so it still works after the grid has been
            // refilled.
            Action pick = () => grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "王经办").Cells[0];
            pick();
            Form shown = null;
            Modal.Reset(d =>
            {
                if (!(d is PasswordDialog)) return false;
                shown = d;
                T.Get<TextBox>(d, "pw1").Text = T.Get<TextBox>(d, "pw2").Text = "Reset#2026";
                T.Call(d, "Save"); return true;
            });
            T.Call(up, "ResetPw");
            Assert.True(shown.IsDisposed);
            Assert.True(Store.Verify("王经办", "Reset#2026").MustChange);   // 别人重置的，对方下次登录须自己改
            // The Handle set for ResetPw is still active, so the forced change at this login fills
            // in the same password. shown is cleared first so the type check proves a new dialog
            // opened.
            var lf = new LoginForm();
            T.Get<TextBox>(lf, "nameBox").Text = "王经办"; T.Get<TextBox>(lf, "pwBox").Text = "Reset#2026";
            shown = null;
            T.Call(lf, "DoLogin");
            Assert.IsType<PasswordDialog>(shown);
            Assert.False(Store.Verify("王经办", "Reset#2026").MustChange);
            SignedIn();
            pick();
            T.Call(up, "Toggle");
            // Toggle disables the account, after which Verify returns null even with the right
            // password.
            Assert.Null(Store.Verify("王经办", "Reset#2026"));
            Assert.Contains("建账号", T.Get<TextBox>(up, "log").Text);
        }

        [Fact]
        public void Profile_SaveFieldsAndAssignOwner()
        {
            // Created only if missing, so the test can run more than once on one root. The hash is
            // of a throwaway password because the account is needed only as an owner choice.
            if (!Store.AccountExists("李经办"))
            {
                var list = Store.Accounts(); var a = new Account { Name = "李经办", Role = "经办人", Active = true, Salt = Store.NewSalt() };
                a.Hash = Store.HashPw("x", a.Salt); list.Add(a); Store.SaveAccounts(list);
            }
            var e = Enterprise.New("admin"); e.Name = "档案测试"; e.RegDate = "2018-01-01";
            var f = T.Open(e);
            T.Get<ComboBox>(f, "cbField").SelectedItem = "电子信息";
            Assert.True(T.Get<ComboBox>(f, "cbSub").Items.Contains("软件"));
            T.Get<ComboBox>(f, "cbSub").SelectedItem = "软件";
            Assert.True(T.Get<ComboBox>(f, "cbSub3").Enabled);
            T.Get<NumericUpDown>(f, "numTotal").Value = 40; T.Get<NumericUpDown>(f, "numTech").Value = 2;
            // 2 technical staff of 40 is 5%, which the label reports as not meeting the
            // requirement.
            Assert.Contains("不达标", T.Get<Label>(f, "lbStaff").Text);
            T.Get<ComboBox>(f, "cbOwner").SelectedItem = "李经办";
            T.Call(f, "SaveProfile");
            var back = Store.Get(e.Id);
            Assert.Equal("软件", back.Field2); Assert.Equal(40, back.StaffTotal); Assert.Equal("李经办", back.Owner);
            // The new owner's staff-role list includes the record and another name's list does
            // not.
            Assert.Contains(Store.EnterprisesFor("李经办", "经办人"), x => x.Id == e.Id);
            Assert.DoesNotContain(Store.EnterprisesFor("王某", "经办人"), x => x.Id == e.Id);

            T.Get<TextBox>(f, "tbBiz").Text = "工业控制软件、嵌入式软件";
            // Handle clicks the adopt button in the PickDialog that RecommendField opens.
            Modal.Reset(d => { if (!(d is PickDialog)) return false; d.Controls.OfType<Button>().First(b => b.Text == "采纳这条").PerformClick(); return true; });
            T.Call(f, "RecommendField");
            Assert.Contains(Modal.Said, s => s.StartsWith("领域已改为"));
            Assert.Equal("工业控制软件、嵌入式软件", T.Get<TextBox>(f, "tbBiz").Text);   // 未保存的主营产品不被冲掉

            Store.CurrentRole = "经办人";
            Assert.False(T.Get<ComboBox>(new EnterpriseForm(new MainForm(), e.Id), "cbOwner").Enabled);
        }

        [Fact]
        public void Finance_SaveYearsRerunsCheck()
        {
            // Year 2026 makes the finance grid list 2023 to 2025, the three years before it.
            var e = Enterprise.New("admin"); e.Name = "财务测试"; e.Year = 2026;
            var f = T.Open(e);
            var gFin = Grid(f, "gFin"); var gRd = Grid(f, "gRd");
            Assert.Equal("2023", gFin.Rows[0].Cells[0].Value);
            // Each year gets revenue 10,000,000 in gFin column 1 and 600,000 in gRd columns 1 and
            // 9. 600,000 / 10,000,000 gives the 6.00% checked on lbFin.
            for (int r = 0; r < 3; r++) { gFin.Rows[r].Cells[1].Value = "10000000"; gRd.Rows[r].Cells[1].Value = "600000"; gRd.Rows[r].Cells[9].Value = "600000"; }
            T.Call(f, "SaveFinance");
            var back = Store.Get(e.Id);
            Assert.Equal(3, back.Fin.Count); Assert.Equal(1e7, back.Fin[2].Revenue);
            Assert.True(T.Get<DataGridView>(f, "gGate").Rows[4].Cells[4].Value.Equals("达标"));
            Assert.Contains("占比 6.00%", T.Get<Label>(f, "lbFin").Text);
        }

        [Fact]
        public void Ip_SaveTableRecomputesScore()
        {
            var f = T.Open(T.Sample("知产页"));
            // The table is cleared and refilled. The second row has no name and is dropped,
            // leaving one item.
            var g = Grid(f, "gIp"); g.Rows.Clear();
            g.Rows.Add(new object[] { "Ⅰ类", "一种方法", "ZL1", "2024-01-01", "x", "否", "是", "" });
            g.Rows.Add(new object[] { "II", "", "", "", "", "否", "否", "" });
            T.Call(f, "SaveIp");
            var back = Store.Get(T.Get<string>(f, "eid"));
            // The kind text 'Ⅰ类' is stored as "I", and the '是' in the seventh column sets IsStd.
            Assert.Single(back.Ips); Assert.Equal("I", back.Ips[0].Kind); Assert.True(back.Ips[0].IsStd);
            Assert.Equal("27.0", Grid(f, "gScore").Rows[0].Cells[2].Value);
        }

        [Fact]
        public void Trans_SaveRecomputesScore()
        {
            var f = T.Open(T.Sample("转化页"));
            var g = Grid(f, "gTr"); g.Rows.Clear();
            // Six rows reuse three names. All six are stored, and the transfer score row shows
            // 1.0.
            for (int i = 0; i < 6; i++) g.Rows.Add(new object[] { "2024", "成果" + (i % 3), "自行投资转化", "", "" });
            T.Call(f, "SaveTrans");
            Assert.Equal(6, Store.Get(T.Get<string>(f, "eid")).Trans.Count);
            Assert.Equal("1.0", Grid(f, "gScore").Rows[1].Cells[2].Value);
        }

        [Fact]
        public void Org_SaveFourScoresWithinCaps()
        {
            var f = T.Open(T.Sample("组织页"));
            var nums = T.Get<NumericUpDown[]>(f, "orgNums");
            Assert.Equal(4, nums[3].Maximum);
            // 5 + 6 + 3.5 + 4 = 18.5, the organisation total checked in score row 2. The fourth
            // box's maximum is 4.
            nums[0].Value = 5; nums[1].Value = 6; nums[2].Value = 3.5m; nums[3].Value = 4;
            T.Call(f, "SaveOrg");
            var org = Store.Get(T.Get<string>(f, "eid")).Org;
            Assert.Equal(3.5, org["成果转化激励"]);
            Assert.Equal("18.5", Grid(f, "gScore").Rows[2].Cells[2].Value);
        }

        [Fact]
        public void Materials_RegisterFileOpenItAndMark()
        {
            var e = T.Sample("材料页");
            var f = T.Open(e);
            string src = Path.Combine(T.Root, "执照.png");
            File.WriteAllBytes(src, new byte[] { 1, 2, 3 });
            var g = Grid(f, "gMat");
            g.CurrentCell = g.Rows[1].Cells[0];
            // Handle fills the file dialog that Attach opens with the source path.
            Modal.Reset(d => Modal.PickFile(d, src));
            T.Call(f, "Attach");
            var m = Store.Get(e.Id).Mats[1];
            Assert.Equal("有", m.Status);
            // The stored path is relative to Store.Root and contains the enterprise name and id
            // joined by an underscore.
            Assert.False(Path.IsPathRooted(m.Path));
            Assert.True(File.Exists(Path.Combine(Store.Root, m.Path)));
            Assert.Contains("材料页_" + e.Id, m.Path);
            T.Call(f, "OpenAtt");
            // No 'file not at' message shows that the stored relative path was found.
            Assert.DoesNotContain(Modal.Said, s => s.StartsWith("文件不在"));
            g.CurrentCell = g.Rows[1].Cells[0];
            T.Call(f, "SetMat", "缺");
            Assert.Equal("缺", Store.Get(e.Id).Mats[1].Status);
        }

        [Fact]
        public void Check_GatesScoresAuditAndExports()
        {
            var e = T.Sample("体检页");
            var f = T.Open(e);
            var gate = Grid(f, "gGate");
            Assert.Equal(8, gate.Rows.Count);
            Assert.All(gate.Rows.Cast<DataGridViewRow>(), r => Assert.Equal("达标", r.Cells[4].Value));
            Assert.Equal("门槛 8/8", T.Get<Label>(f, "chipGate").Text);
            Assert.Equal("[绿] 数据核对未发现问题", T.Get<ListBox>(f, "lstAudit").Items[0]);
            Modal.Answer = DialogResult.No;
            T.Call(f, "ExportReport");
            T.Call(f, "ExportCsv");
            string html = File.ReadAllText(Directory.GetFiles(Store.OutDir, "体检报告_体检页_*.html").Last());
            Assert.Contains("研发费用占比", html); Assert.Contains("84.0", html);
            string csv = File.ReadAllText(Directory.GetFiles(Store.OutDir, "核对表_体检页_*.csv").Last());
            Assert.Contains("2025,17000000.00,0.00,17000000.00,17000000.00", csv);
            Assert.Contains("绿,数据核对未发现问题", csv);
        }
    }
}
