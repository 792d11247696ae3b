using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace GqDesk
{
    // ---------- 配色与基础件：统一的「清爽专业」视觉 ----------
    public static class Ui
    {
        public const string NoThird = "（未选定）";

        public static readonly Color Bg = Color.FromArgb(245, 247, 250);
        public static readonly Color Ink = Color.FromArgb(27, 39, 51);
        public static readonly Color Side = Color.FromArgb(19, 50, 79);
        public static readonly Color SideHi = Color.FromArgb(27, 74, 110);
        public static readonly Color Accent = Color.FromArgb(30, 111, 217);
        public static readonly Color AccentDim = Color.FromArgb(198, 214, 228);
        public static readonly Color Muted = Color.FromArgb(107, 123, 138);
        public static readonly Color Line = Color.FromArgb(227, 233, 239);
        public static readonly Color Ok = Color.FromArgb(27, 122, 75);
        public static readonly Color Bad = Color.FromArgb(179, 38, 30);
        public static readonly Color Warn = Color.FromArgb(169, 97, 28);

        // 字体统一用系统自带的微软雅黑——中文显示不糊
        public static Font F(float size) { return new Font("Microsoft YaHei UI", size, FontStyle.Regular); }
        public static Font FB(float size) { return new Font("Microsoft YaHei UI", size, FontStyle.Bold); }

        // ================= 屏幕尺寸自适应 =================
        // 只问操作系统要工作区（已扣掉任务栏）与 DPI，让界面在小屏上也排得下。

        // 屏幕 DPI 缩放，读系统注册表；读不到或数值异常时按 1 处理
        public static float DpiScale()
        {
            // Any registry failure, including a value that cannot be converted, falls through to a
            // scale of 1.
            try
            {
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop\\WindowMetrics"))
                {
                    if (k != null)
                    {
                        object v = k.GetValue("AppliedDPI");
                        if (v != null)
                        {
                            // Only values from 96 to 480 are accepted. For example, 144 gives 1.5,
                            // while 72 is rejected and yields 1.
                            float dpi = Convert.ToSingle(v, CultureInfo.InvariantCulture);
                            if (dpi >= 96f && dpi <= 480f) return dpi / 96f;
                        }
                    }
                }
            }
            catch { }
            return 1f;
        }

        // 工作区的**逻辑**尺寸（像素 ÷ DPI 缩放）；有已创建的宿主控件时取它所在的屏，否则取主屏
        public static Rectangle WorkArea(Control owner)
        {
            // Screen.FromControl needs a created handle; without one, or with a null owner, the
            // primary screen is used.
            Screen s = (owner != null && owner.IsHandleCreated) ? Screen.FromControl(owner) : Screen.PrimaryScreen;
            Rectangle r = s.WorkingArea;
            float sc = DpiScale();
            // Only width and height are scaled while X and Y stay unscaled. For example, 1920×1040
            // at scale 1.5 becomes 1280×693.
            return new Rectangle(r.X, r.Y, (int)Math.Round(r.Width / sc), (int)Math.Round(r.Height / sc));
        }

        // 主窗口：需求尺寸加上边框后与工作区取小；最小尺寸不超过窗口尺寸，窗口再居中
        public static void FitScreen(Form f, int wantW, int wantH, Size min)
        {
            Rectangle wa = WorkArea(f.Owner);

            // 标题栏+边框的额外宽高：由窗口尺寸减客户区得出，算不出时用默认值
            int padW = 16, padH = 39;
            Size clientSz = f.ClientSize, sz = f.Size;
            // Frame size is taken from the form itself only when both outer dimensions exceed the
            // client area; otherwise the 16/39 defaults stand.
            if (sz.Width > clientSz.Width && sz.Height > clientSz.Height) { padW = sz.Width - clientSz.Width; padH = sz.Height - clientSz.Height; }

            // 需求尺寸加上额外宽高，再与工作区（留出边距）取 min
            int availW = wa.Width - 24;
            // Leaves a 24-pixel horizontal and 28-pixel vertical margin inside the work area.
            int availH = wa.Height - 28;
            int needW = Math.Min(wantW + padW, availW);
            // Example: wantW 1200 with padW 16 on a 1280-wide area gives availW 1256 and needW =
            // min(1216, 1256) = 1216.
            int needH = Math.Min(wantH + padH, availH);

            // The minimum is capped at the chosen size, so the MinimumSize applied below never
            // exceeds the window.
            int minW = Math.Min(min.Width + padW, needW);
            int minH = Math.Min(min.Height + padH, needH);
            if (needW < minW) needW = minW;
            if (needH < minH) needH = minH;

            // The old minimum is cleared before resizing, because WinForms would otherwise clamp a
            // smaller Size up to it; the new minimum is applied afterwards.
            f.MinimumSize = Size.Empty;
            f.Size = new Size(needW, needH);
            f.MinimumSize = new Size(minW, minH);
            CenterOn(f, wa);
        }

        // 次级窗口（对话框/登录框）：保持原定义尺寸；装不下工作区时改为可调大小、可滚动并缩到工作区内
        public static void FitDialog(Form f)
        {
            Rectangle wa = WorkArea(f.Owner);
            // Dialogs are only changed when they would not fit within an 8-pixel margin; otherwise
            // they keep their fixed size and border.
            if (f.Width > wa.Width - 8 || f.Height > wa.Height - 8)
            {
                f.AutoScroll = true;
                f.FormBorderStyle = FormBorderStyle.Sizable;
                f.MaximizeBox = false;
                f.MinimumSize = Size.Empty;
                f.Size = new Size(Math.Min(f.Width, wa.Width - 8), Math.Min(f.Height, wa.Height - 8));
            }
            CenterOn(f, wa);
        }

        // 把窗口置于工作区正中——运行时设过尺寸，不能相信 StartPosition 会替你居中；
        // Location 用 Math.Max 钳到工作区左上角，标题栏不会跑出屏幕
        public static void CenterOn(Form f, Rectangle wa)
        {
            // x or y goes negative when the form is larger than the area; the Math.Max below then
            // pins it to the area's top-left corner.
            int x = wa.Left + (wa.Width - f.Width) / 2;
            int y = wa.Top + (wa.Height - f.Height) / 2;
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new Point(Math.Max(wa.Left, x), Math.Max(wa.Top, y));
        }

        public static Label Lbl(string text, float size, bool bold)
        {
            return new Label() { Text = text, Font = bold ? FB(size) : F(size), ForeColor = Ink, AutoSize = true };
        }

        public static Label Hint(string text)
        {
            return new Label() { Text = text, Font = F(8.5f), ForeColor = Muted, AutoSize = true };
        }

        // 蓝底白字主按钮 / 描边次按钮
        public static Button Btn(string text, bool ghost)
        {
            Button b = new Button();
            b.Text = text;
            b.Font = F(9.5f);
            b.AutoSize = false;
            b.Height = 32;
            // Width grows with text length but never drops below 88. For example, "确定" (2 chars)
            // gives 54 and is raised to 88, while 6 chars give 118.
            b.Width = Math.Max(88, text.Length * 16 + 22);
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = ghost ? 1 : 0;
            b.BackColor = ghost ? Color.White : Accent;
            b.ForeColor = ghost ? Color.FromArgb(27, 94, 150) : Color.White;
            // The border colour is set for both styles, but it only shows on ghost buttons, since
            // primary buttons have BorderSize 0.
            b.FlatAppearance.BorderColor = AccentDim;
            b.Cursor = Cursors.Hand;
            return b;
        }

        public static TextBox Txt(string text, int width)
        {
            return new TextBox() { Text = text ?? "", Font = F(9.5f), Width = width, BorderStyle = BorderStyle.FixedSingle };
        }

        // ---------- 表格：可改可删可加，行数可长可短 ----------
        // heads 是列名，widths 是各列初始宽度（像素），同时用作填充比例；缺省 120
        public static DataGridView Grid(string[] heads, int[] widths, bool readOnly)
        {
            DataGridView g = new DataGridView();
            g.BackgroundColor = Color.White;
            g.BorderStyle = BorderStyle.None;
            g.GridColor = Line;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeRows = false;
            g.RowHeadersVisible = false;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.MultiSelect = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.ScrollBars = ScrollBars.Vertical;
            g.ColumnHeadersHeight = 34;
            g.RowTemplate.Height = 28;
            g.Font = F(9f);
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(247, 250, 252);
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(70, 88, 107);
            g.ColumnHeadersDefaultCellStyle.Font = FB(8.8f);
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(247, 250, 252);
            g.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.FromArgb(70, 88, 107);
            g.DefaultCellStyle.SelectionBackColor = Color.FromArgb(231, 240, 249);
            g.DefaultCellStyle.SelectionForeColor = Ink;
            g.DefaultCellStyle.Padding = new Padding(6, 0, 6, 0);   // 左右留白，别让字贴着边
            g.ReadOnly = readOnly;
            for (int i = 0; i < heads.Length; i++)
            {
                DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
                c.HeaderText = heads[i];
                // Columns beyond the widths array, or every column when it is null, get 120 for
                // both width and fill weight.
                c.Width = (widths != null && i < widths.Length) ? widths[i] : 120;
                c.FillWeight = (widths != null && i < widths.Length) ? widths[i] : 120;
                // 窄列（≤ 90）以自身宽度为下限，其余下限 70
                c.MinimumWidth = c.Width <= 90 ? c.Width : 70;
                c.SortMode = DataGridViewColumnSortMode.NotSortable;
                g.Columns.Add(c);
            }
            return g;
        }

        // 按可用宽度摊列宽：原始列宽记在 g.Tag；有富余全给最后一列，
        // 不够时从最右列往左逐列收窄，每列最多收到 70（原本更窄的列不动）
        public static void FitGridColumns(DataGridView g, int avail)
        {
            if (g == null || g.Columns.Count == 0) return;
            // The first call snapshots current widths into Tag, and later calls reuse that
            // snapshot. It is rebuilt only when the column count no longer matches.
            int[] orig = g.Tag as int[];
            if (orig == null || orig.Length != g.Columns.Count)
            {
                orig = new int[g.Columns.Count];
                for (int i = 0; i < orig.Length; i++) orig[i] = g.Columns[i].Width;
                g.Tag = orig;
            }
            int total = 0;
            foreach (int w in orig) total += w;
            // Widths are reset to the snapshot first, so repeated calls with different widths do
            // not compound.
            for (int i = 0; i < orig.Length; i++) g.Columns[i].Width = orig[i];
            // Example: originals 100, 200 and 150 (total 450) with avail 500 give diff 47, so the
            // last column becomes 197.
            int diff = avail - 3 - total;
            // A difference of one pixel either way is ignored.
            if (Math.Abs(diff) <= 1) return;
            if (diff >= 0)
            {
                g.Columns[orig.Length - 1].Width = orig[orig.Length - 1] + diff;
            }
            else
            {
                int left = -diff;
                for (int i = orig.Length - 1; i >= 0 && left > 0; i--)
                {
                    // The floor is 70, or the original width if that is smaller, so columns
                    // already narrower than 70 are never cut. Example: with avail 400, diff is −53
                    // and the last column goes from 150 to 97.
                    int floor = Math.Min(70, orig[i]);
                    int cut = Math.Min(left, Math.Max(0, g.Columns[i].Width - floor));
                    g.Columns[i].Width -= cut;
                    left -= cut;
                }
            }
        }

        // 整表换行；填完回到左上角并选中首行
        public static void SetRows(DataGridView g, List<string[]> rows)
        {
            // Rows are cleared even when the new list is null or empty, leaving an empty grid.
            g.Rows.Clear();
            if (rows == null || rows.Count == 0) return;
            foreach (string[] r in rows) g.Rows.Add(r);
            // Exceptions from these positioning steps are swallowed, so the rows already added
            // stay in place.
            try
            {
                g.CurrentCell = null;
                g.ClearSelection();
                g.FirstDisplayedScrollingRowIndex = 0;
                g.FirstDisplayedScrollingColumnIndex = 0;
                g.HorizontalScrollingOffset = 0;
                g.CurrentCell = g.Rows[0].Cells[0];
                g.Rows[0].Selected = true;
            }
            catch { }
        }

        // 读出全部行（去首尾空格）；skipEmpty 时跳过整行空白或首列为空的行
        public static List<string[]> GetRows(DataGridView g, bool skipEmpty)
        {
            List<string[]> list = new List<string[]>();
            foreach (DataGridViewRow r in g.Rows)
            {
                if (r.IsNewRow) continue;
                string[] vals = new string[g.Columns.Count];
                bool any = false;
                for (int i = 0; i < g.Columns.Count; i++)
                {
                    object v = r.Cells[i].Value;
                    vals[i] = v == null ? "" : v.ToString().Trim();
                    if (vals[i].Length > 0) any = true;
                }
                // With skipEmpty, a row such as ["", "x"] is dropped because its first cell is
                // empty, even though another cell has text.
                if (skipEmpty && (!any || vals[0].Length == 0)) continue;
                list.Add(vals);
            }
            return list;
        }

        // 数字解析：去掉千分位逗号，先按本机区域、再按固定区域，都不行就是 0
        public static double D(string s)
        {
            double v;
            // Commas are removed before parsing, so "1,234.50" becomes "1234.50" and parses to
            // 1234.5. Null or unparsable text returns 0.
            string t = (s ?? "").Replace(",", "").Trim();
            if (double.TryParse(t, NumberStyles.Any, CultureInfo.CurrentCulture, out v)) return v;
            if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
            return 0d;
        }

        public static int I(string s)
        {
            int v;
            // Unlike D, commas are not stripped, so "1,000" fails to parse and returns 0.
            return int.TryParse((s ?? "").Trim(), out v) ? v : 0;
        }

        // 金额格式：千分位两位小数
        public static string M(double v)
        {
            // Uses the current culture's separators. For example, 1234.5 becomes "1,234.50" under
            // a culture that uses comma grouping and a dot for decimals.
            return v.ToString("#,##0.00");
        }

        public static GroupBox Section(string title)
        {
            // The two leading spaces keep the title off the GroupBox border line.
            return new GroupBox() { Text = "  " + title, Font = FB(9.5f), ForeColor = Color.FromArgb(18, 48, 76), Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 10), BackColor = Color.White };
        }

        // 概览卡片：上面小字标题，下面大字数值；数值标签传出去以便后续刷新
        public static Panel Card(string title, string value, out Label valueLabel)
        {
            // Callers keep the label returned through valueLabel so they can update the value text
            // later without searching the panel.
            Panel p = new Panel();
            p.BackColor = Color.White;
            p.BorderStyle = BorderStyle.FixedSingle;
            p.Width = 168;
            p.Height = 74;
            Label t = Hint(title);
            t.Location = new Point(12, 10);
            Label v = Lbl(value, 15f, true);
            v.Location = new Point(12, 32);
            p.Controls.Add(t);
            p.Controls.Add(v);
            valueLabel = v;
            return p;
        }
    }
}
