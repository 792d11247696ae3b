/*
 * Lists the enterprises that Store returns for the current user and role in a grid, filtered as
 * the user types. Each row summarises threshold checks, innovation score and material readiness
 * computed through Calc. The unfiltered list from the last Reload is kept in cache. Row actions
 * find their enterprise by matching the grid's name cell against cache. Opening goes through
 * MainForm.OpenEnterprise, and creation and deletion are limited to the administrator role, after
 * which the grid is reloaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GqDesk
{
    public class ProjectsPanel : Panel
    {
        MainForm main;
        TextBox search;
        DataGridView grid;
        Label foot;
        List<Enterprise> cache = new List<Enterprise>();

        public ProjectsPanel(MainForm m)
        {
            main = m;
            Dock = DockStyle.Fill; BackColor = Ui.Bg; Padding = new Padding(18, 14, 18, 12);

            var bar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Ui.Bg };
            search = Ui.Txt("", 280); search.Location = new Point(0, 4);
            search.TextChanged += (s, e) => Reload();
            var lbl = Ui.Hint("搜企业名称 / 信用代码");
            lbl.Location = new Point(286, 8);
            var btnOpen = Ui.Btn("打开企业工作台", true);
            btnOpen.Location = new Point(560, 2); btnOpen.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnOpen.Click += (s, e) => OpenSel();
            var btnDel = Ui.Btn("删除企业档案", true);
            btnDel.Location = new Point(470, 2); btnDel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnDel.ForeColor = Color.FromArgb(170, 40, 40);
            // Visibility is fixed once at construction from the role, and DelSel checks the role
            // again by itself.
            btnDel.Visible = (Store.CurrentRole == "管理员");
            btnDel.Click += (s, e) => DelSel();
            var btnAdd = Ui.Btn("新建企业档案", false);
            btnAdd.Location = new Point(700, 2); btnAdd.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnAdd.Click += (s, e) => NewEnt();
            bar.Controls.Add(search); bar.Controls.Add(lbl); bar.Controls.Add(btnDel); bar.Controls.Add(btnOpen); bar.Controls.Add(btnAdd);
            // Right-aligns the buttons from the bar's right edge: add first, then open 10 px to
            // its left, then delete 10 px further left. The delete button keeps its slot even when
            // hidden.
            bar.Resize += (s, e) => { btnAdd.Left = bar.Width - btnAdd.Width; btnOpen.Left = btnAdd.Left - btnOpen.Width - 10; btnDel.Left = btnOpen.Left - btnDel.Width - 10; };

            grid = Ui.Grid(new string[] { "企业名称", "技术领域", "申报年度", "负责人", "阶段", "门槛", "创新得分", "材料" },
                                        new int[] { 280, 216, 84, 80, 80, 64, 80, 64 }, true);
            grid.CellDoubleClick += (s, e) => OpenSel();
            grid.Dock = DockStyle.Fill;
            foot = Ui.Hint(""); foot.Dock = DockStyle.Bottom; foot.Height = 26; foot.AutoSize = false;

            var pad = new Panel { Dock = DockStyle.Top, Height = 8 };
            Controls.Add(grid); Controls.Add(pad); Controls.Add(bar); Controls.Add(foot);
            // Docking follows reverse z-order, so foot, bar and pad are placed first and the grid,
            // kept at the front, fills the space they leave.
            grid.BringToFront();
        }

        public void Reload()
        {
            string key = search.Text.Trim();
            // Each call refetches from Store, including once per keystroke in the search box.
            cache = Store.EnterprisesFor(Store.CurrentUser, Store.CurrentRole);
            var rows = new List<string[]>();
            var tips = new List<string>();
            int shown = 0;
            foreach (var e in cache)
            {
                // A blank key keeps every row. Otherwise a row stays if the key occurs, ignoring
                // case, in the name or the credit code, with null fields treated as empty.
                if (key.Length > 0 && (e.Name ?? "").IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0
                    && (e.Credit ?? "").IndexOf(key, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var ch = Calc.Check(e);
                int rdy, tot; Calc.MatReady(e, out rdy, out tot);
                string dom = string.IsNullOrEmpty(e.Field2) ? e.Field1 : e.Field1 + " · " + e.Field2;
                // The threshold column counts passed checks out of 8, so two fails show 6/8; the
                // materials column shows ready/total.
                rows.Add(new string[] {
                    e.Name, dom, e.Year.ToString(), e.Owner, e.Stage,
                    (8 - ch.Fails.Count) + "/8", ch.Total.ToString("0.0"), rdy + "/" + tot });
                // tips is filled in the same order as rows, so tips[i] belongs to grid row i once
                // SetRows has loaded them.
                tips.Add(Fields.FullPath(e) + (Fields.Code(e).Length > 0 ? "\u3000（" + Fields.Code(e) + "）" : ""));
                shown++;
            }
            Ui.SetRows(grid, rows);
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                string g = grid.Rows[i].Cells[5].Value.ToString();
                grid.Rows[i].Cells[5].Style.ForeColor = (g == "8/8") ? Ui.Ok : Ui.Bad;
                // The score is read back from its one-decimal text before being compared with
                // Calc.ScoreLine, so the colour follows the rounded value.
                double sc = Ui.D(grid.Rows[i].Cells[6].Value.ToString());
                grid.Rows[i].Cells[6].Style.ForeColor = (sc >= Calc.ScoreLine ? Ui.Ok : Ui.Warn);
                if (i < tips.Count) grid.Rows[i].Cells[1].ToolTipText = tips[i];
            }
            foot.Text = "共 " + shown + " 家企业\u3000｜\u3000管理员看全部，经办人只看自己名下的企业\u3000｜\u3000双击一行打开工作台";
        }

        void OpenSel()
        {
            int i = grid.CurrentRow == null ? -1 : grid.CurrentRow.Index;
            if (i < 0) { MessageBox.Show(this, "先在表里点一行企业", "提示"); return; }
            string name = grid.Rows[i].Cells[0].Value.ToString();
            // Rows carry no id, so the first cached enterprise whose name equals the cell is
            // opened; if none matches, nothing happens.
            foreach (var e in cache) if (e.Name == name) { main.OpenEnterprise(e.Id); return; }
        }

        void DelSel()
        {
            if (Store.CurrentRole != "管理员") { MessageBox.Show(this, "只有管理员能删除企业档案。", "权限", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); return; }
            int i = grid.CurrentRow == null ? -1 : grid.CurrentRow.Index;
            if (i < 0) { MessageBox.Show(this, "先在表里点一行企业，再点删除。", "提示"); return; }
            string name = grid.Rows[i].Cells[0].Value.ToString();
            Enterprise target = null;
            foreach (var e in cache) if (e.Name == name) { target = e; break; }
            if (target == null) return;
            // Cancel is the default button, so pressing Enter does not delete.
            var ok = MessageBox.Show(this, "确定把「" + target.Name + "」从项目坞里删掉？\n\n"
                + "· 不是直接销毁：档案、录的数、材料原件整体挪到\n   " + Store.RecycleDir + "\n"
                + "· 想找回来，把回收站里那一包整个挪回原处即可\n"
                + "· 删除动作会记进操作日志", "删除企业档案",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (ok != DialogResult.OK) return;
            try
            {
                Store.Delete(target);
                // Reload runs before the footer message is set, because Reload overwrites
                // foot.Text with the count.
                Reload();
                foot.Text = "「" + target.Name + "」已移入回收站：" + Store.RecycleDir;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "删除失败：" + ex.Message, "出错");
            }
        }

        void NewEnt()
        {
            if (Store.CurrentRole != "管理员")
            {
                MessageBox.Show(this, "只有管理员能建企业档案。\n需要一个新项目：请管理员建档并把企业指派给你。", "权限", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var dlg = new NewEnterpriseDialog())
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                // NewId is read inside the using block, before the dialog is disposed.
                Reload(); main.OpenEnterprise(dlg.NewId);
            }
        }
    }
}
