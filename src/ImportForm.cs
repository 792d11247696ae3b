using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GqDesk
{
    // 导入核对表：从试算表/财务明细表识别的科目，列出来给人看——识别错了绝不自作主张写入期中数据。
    public class ImportForm : Form
    {
        private DataGridView g;
        public int Count;                      // 实际采用的条数
        private List<ImportHit> hits;
        public ImportForm(List<ImportHit> h, string file)
        {
            hits = h;
            Text = "导入核对 · " + file; BackColor = Ui.Bg; Font = Ui.F(9.5f);
            Ui.FitScreen(this, 900, 560, new Size(700, 420));
            var tip = Ui.Hint("读到 " + h.Count + " 项。核对一下科目对不对、金额单位是不是「元」；不要的去掉勾。");
            tip.Dock = DockStyle.Top; tip.Height = 34; tip.Padding = new Padding(6, 8, 6, 0);
            g = new DataGridView(); g.Dock = DockStyle.Fill;
            g.BackgroundColor = Color.White; g.BorderStyle = BorderStyle.None; g.AllowUserToAddRows = false;
            g.RowHeadersVisible = false; g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.Font = Ui.F(9.5f);
            g.ColumnHeadersDefaultCellStyle.Font = Ui.FB(9.5f);
            g.EnableHeadersVisualStyles = false;
            g.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(240, 244, 248);
            g.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(18, 48, 76);
            var chk = new DataGridViewCheckBoxColumn(); chk.HeaderText = "导入";
            chk.FillWeight = 12; g.Columns.Add(chk);
            g.Columns.Add("k", "科目"); g.Columns[1].FillWeight = 26;
            g.Columns.Add("v", "金额（元）"); g.Columns[2].FillWeight = 22;
            g.Columns.Add("s", "来源行"); g.Columns[3].FillWeight = 40;
            // The amount is shown with thousands separators. The confirm handler strips the commas
            // again before parsing.
            foreach (var x in h) g.Rows.Add(new object[] { true, x.Label, x.Value.ToString("#,##0.00"), x.Src });
            var foot = new Panel(); foot.Dock = DockStyle.Bottom; foot.Height = 52;
            foot.BackColor = Ui.Bg;
            var ok = Ui.Btn("确认导入", false); ok.Location = new Point(12, 10); ok.Size = new Size(110, 32);
            ok.Click += (s, ev) =>
            {
                Count = 0;
                // Row i matches hits[i] because rows are added in list order. Checking both counts
                // stops the loop at the shorter one.
                for (int i = 0; i < g.Rows.Count && i < hits.Count; i++)
                {
                    bool use = true;
                    object v = g.Rows[i].Cells[0].Value;
                    // A checkbox value that is not a bool, such as null, counts as checked.
                    if (v is bool) use = (bool)v;
                    hits[i].Use = use;
                    double dv;
                    // An edited amount is written back only if it parses, for example "1,234.50"
                    // becomes 1234.5. Text that doesn't parse keeps the old value.
                    if (double.TryParse(Convert.ToString(g.Rows[i].Cells[2].Value).Replace(",", ""), out dv)) hits[i].Value = dv;
                    // Check and RdTip hits still get their Use flag set, but they never add to
                    // Count.
                    if (use && hits[i].Field != "Check" && hits[i].Field != "RdTip") Count++;
                }
                DialogResult = DialogResult.OK; Close();
            };
            var cancel = Ui.Btn("取消", true); cancel.Location = new Point(130, 10); cancel.Size = new Size(90, 32);
            cancel.Click += (s, ev) => { DialogResult = DialogResult.Cancel; Close(); };
            foot.Controls.Add(ok); foot.Controls.Add(cancel);
            Controls.Add(g); Controls.Add(foot); Controls.Add(tip);
        }
    }
}
