/*
 * Builds the main window from a left sidebar, a top bar and a content area, and switches among
 * four page panels. All four panels are created once and stay stacked in the content area. Each
 * sidebar button routes its click through KeyOf to Go. Go is the one place that updates button
 * highlighting, panel visibility, the breadcrumb text and, for three pages, the panel's data. The
 * projects panel gets a reference back to this form so it can call OpenEnterprise, which opens
 * enterprise workspaces as separate owned windows.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GqDesk
{
    public class MainForm : Form
    {
        Panel content;
        Label crumb, roleChip;
        Button navProjects, navUsers, navAbout, navUpdate;
        ProjectsPanel projectsPanel;
        UsersPanel usersPanel;
        AboutPanel aboutPanel;
        UpdatePanel updatePanel;
        string page = "projects";

        public MainForm()
        {
            Text = "高企工作台"; BackColor = Ui.Bg; Font = Ui.F(9.5f);
            Ui.FitScreen(this, 1240, 800, new Size(1040, 660));

            var sidebar = new Panel { Dock = DockStyle.Left, Width = 210, BackColor = Ui.Side };
            var brand = new Label { Text = "高企工作台", Font = Ui.FB(15), ForeColor = Color.White, AutoSize = true, Location = new Point(18, 22) };
            var brandSub = new Label { Text = "HIGH-TECH ENTERPRISE DESK", Font = Ui.F(6.5f), ForeColor = Color.FromArgb(115, 150, 180), AutoSize = true, Location = new Point(20, 52) };

            navProjects = NavBtn("项目坞", 96, true);
            navUsers = NavBtn("用户与权限", 142, false);
            navAbout = NavBtn("口径与关于", 188, false);
            navUpdate = NavBtn("更新与规则", 234, false);

            var userLine = new Label { Text = Store.CurrentUser + "｜" + Store.CurrentRole, Font = Ui.F(8f), ForeColor = Color.FromArgb(120, 150, 180), AutoSize = true, Location = new Point(18, 726) };
            var ver = new Label { Text = "v0.1.2", Font = Ui.F(8f), ForeColor = Color.FromArgb(90, 120, 150), AutoSize = true, Location = new Point(18, 748) };
            sidebar.Controls.Add(brand); sidebar.Controls.Add(brandSub); sidebar.Controls.Add(navProjects);
            sidebar.Controls.Add(navUsers); sidebar.Controls.Add(navAbout); sidebar.Controls.Add(navUpdate); sidebar.Controls.Add(userLine); sidebar.Controls.Add(ver);

            var top = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Color.White };
            top.Paint += (s, e) => { using (var pen = new Pen(Ui.Line)) e.Graphics.DrawLine(pen, 0, top.Height - 1, top.Width, top.Height - 1); };
            crumb = new Label { Text = "项目坞", Font = Ui.FB(10.5f), ForeColor = Color.FromArgb(18, 48, 76), AutoSize = true, Location = new Point(20, 17) };
            roleChip = new Label { Text = Store.CurrentRole, Font = Ui.F(8.5f), ForeColor = Color.FromArgb(27, 94, 150), BackColor = Color.FromArgb(231, 240, 249), AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Size = new Size(64, 24), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            top.Controls.Add(crumb); top.Controls.Add(roleChip);
            // Keeps the role chip 22 px from the right edge; a 1030 px wide bar puts it at 1030 -
            // 64 - 22 = 944. It also runs on HandleCreated so the first layout is right before any
            // resize happens.
            top.Resize += (s, e) => roleChip.Left = top.ClientSize.Width - roleChip.Width - 22;
            top.HandleCreated += (s, e) => roleChip.Left = top.ClientSize.Width - roleChip.Width - 22;

            content = new Panel { Dock = DockStyle.Fill, BackColor = Ui.Bg };
            // Docked controls are laid out in reverse order of addition. So the sidebar is placed
            // first and takes the full height, the top bar spans only the remaining width, and
            // content fills what is left.
            Controls.Add(content); Controls.Add(top); Controls.Add(sidebar);

            projectsPanel = new ProjectsPanel(this);
            usersPanel = new UsersPanel();
            aboutPanel = new AboutPanel();
            updatePanel = new UpdatePanel();
            content.Controls.Add(projectsPanel); content.Controls.Add(usersPanel); content.Controls.Add(aboutPanel); content.Controls.Add(updatePanel);
            // Every nav button is built unhighlighted, so this call gives the projects entry its
            // highlight and loads the first page's rows.
            Go("projects");
        }

        Button NavBtn(string text, int top, bool active)
        {
            var b = new Button { Text = "   " + text, TextAlign = ContentAlignment.MiddleLeft, Font = Ui.F(9.5f), FlatStyle = FlatStyle.Flat, Height = 38, Width = 178, Left = 16, Top = top, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderSize = 0; b.Tag = false;
            // KeyOf runs at click time, when all four nav fields are assigned; while NavBtn is
            // still running, the field for this button is still null.
            b.Click += (s, e) => Go(KeyOf(b));
            SetNav(b, false);
            return b;
        }

        string KeyOf(Button b)
        {
            // Any button not matched here maps to about, so a new nav button must be added here or
            // it will open the about page.
            if (b == navProjects) return "projects"; if (b == navUsers) return "users"; if (b == navUpdate) return "update"; return "about";
        }

        void SetNav(Button b, bool on)
        {
            b.BackColor = on ? Ui.SideHi : Ui.Side;
            b.ForeColor = on ? Color.White : Color.FromArgb(188, 211, 230);
            b.Font = on ? Ui.FB(9.5f) : Ui.F(9.5f);
        }

        public void Go(string key)
        {
            page = key;
            SetNav(navProjects, key == "projects"); SetNav(navUsers, key == "users"); SetNav(navAbout, key == "about"); SetNav(navUpdate, key == "update");
            // Exactly one panel is visible for each known key; an unknown key hides all four and
            // leaves the breadcrumb unchanged.
            projectsPanel.Visible = key == "projects"; usersPanel.Visible = key == "users"; aboutPanel.Visible = key == "about"; updatePanel.Visible = key == "update";
            // The about page has no Reload call; the other three refetch their data every time
            // they are shown.
            if (key == "projects") { crumb.Text = "项目坞"; projectsPanel.Reload(); }
            if (key == "users") { crumb.Text = "用户与权限"; usersPanel.Reload(); }
            if (key == "about") { crumb.Text = "口径与关于"; }
            if (key == "update") { crumb.Text = "更新与规则"; updatePanel.Reload(); }
            projectsPanel.BringToFront(); usersPanel.BringToFront(); aboutPanel.BringToFront(); updatePanel.BringToFront();
        }

        public void OpenEnterprise(string id)
        {
            // Each call creates a new owned, modeless window, so opening the same id twice gives
            // two windows.
            var f = new EnterpriseForm(this, id);
            f.Show(this);
        }
    }
}
