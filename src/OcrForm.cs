/*
 * Lets the user open an image, runs Ocr.Read on it in a background thread, and shows the
 * recognised blocks in a grid and as editable full text, which can then be copied or saved as a
 * file. Pick hands the chosen path to LoadImage, which stores it in file, builds the preview and
 * enables the run button. Run sets busy, disables the buttons and starts the worker thread. The
 * worker hands its result or exception back to the UI thread through BeginInvoke into Done, which
 * fills the grid and text box and re-enables the buttons. file, busy and preview are the state
 * these steps share.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace GqDesk
{
    public class OcrForm : Form
    {
        /// <summary>
        /// Path of the currently loaded image; null after a failed load, which makes Run do
        /// nothing.
        /// </summary>
        string file;
        /// <summary>
        /// Owned copy of the picture shown in pic; this form disposes it on reload and on close.
        /// </summary>
        Bitmap preview;
        PictureBox pic;
        TextBox txt;
        DataGridView grid;
        Label state;
        Button pick, run, copy, save, close;
        /// <summary>
        /// Result of the last successful recognition; Done stores it.
        /// </summary>
        System.Collections.Generic.List<OcrLine> lines;
        /// <summary>
        /// True while a recognition thread runs; it blocks a second Run and keeps LoadImage from
        /// enabling the run button.
        /// </summary>
        bool busy;

        public OcrForm()
        {
            Text = "扫描件识别（本地，不上传）";
            ClientSize = new Size(1120, 700);
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White; Font = Ui.F(9.5f);
            MinimizeBox = false;

            var title = Ui.Lbl("扫描件／照片取字", 13, true);
            title.Location = new Point(16, 12);
            var tip = Ui.Hint("原件只在内存里过一遍，不联网、不落盘。清晰件准确率高；糊件、歪件先看右下表格再决定用不用。");
            tip.Location = new Point(18, 40);

            pick = Ui.Btn("选图片…", true); pick.Location = new Point(16, 66);
            pick.Click += delegate { Pick(); };
            run = Ui.Btn("开始识别", false); run.Location = new Point(132, 66);
            run.Enabled = false;
            run.Click += delegate { Run(); };
            copy = Ui.Btn("复制全文", true); copy.Location = new Point(250, 66); copy.Enabled = false;
            copy.Click += delegate { CopyText(); };
            save = Ui.Btn("存为 txt", true); save.Location = new Point(356, 66); save.Enabled = false;
            save.Click += delegate { SaveTxt(); };
            close = Ui.Btn("关闭", true); close.Location = new Point(1012, 66);
            close.Click += delegate { Close(); };
            state = Ui.Hint("还没选图。"); state.Location = new Point(464, 74);

            // 左：原图缩略
            pic = new PictureBox();
            pic.Location = new Point(16, 110);
            pic.Size = new Size(520, 570);
            pic.BorderStyle = BorderStyle.FixedSingle;
            pic.SizeMode = PictureBoxSizeMode.Zoom;
            pic.BackColor = Color.FromArgb(246, 248, 250);

            // 右上：行表
            grid = Ui.Grid(new[] { "#", "识别文本", "置信度", "行" }, new[] { 40, 380, 70, 60 }, true);
            grid.Location = new Point(548, 110);
            grid.Size = new Size(556, 250);
            // 右下：全文框（预览同一份，可改）
            txt = new TextBox();
            txt.Multiline = true; txt.ScrollBars = ScrollBars.Both; txt.WordWrap = false;
            txt.Font = new Font("Consolas", 9.5f);
            txt.Location = new Point(548, 372);
            txt.Size = new Size(556, 308);
            txt.BorderStyle = BorderStyle.FixedSingle;
            txt.BackColor = Color.FromArgb(252, 253, 254);

            Controls.Add(title); Controls.Add(tip);
            Controls.Add(pick); Controls.Add(run); Controls.Add(copy); Controls.Add(save);
            Controls.Add(close); Controls.Add(state);
            Controls.Add(pic); Controls.Add(grid); Controls.Add(txt);

            // Without the OCR package the run button stays disabled, and LoadImage also keeps it
            // off because it checks Ocr.Ready.
            if (!Ocr.Ready)
            {
                run.Enabled = false;
                state.Text = "这台机器没装 OCR 扩展包（程序目录\\ocr 不存在）。";
                state.ForeColor = Ui.Bad;
            }
        }

        void Pick()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "选扫描件或照片";
                dlg.Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff|所有文件|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                LoadImage(dlg.FileName);
            }
        }

        public void LoadImage(string path)
        {
            try
            {
                file = path;
                // The PictureBox is detached before the old bitmap is disposed, so it never paints
                // a disposed image.
                if (preview != null) { pic.Image = null; preview.Dispose(); preview = null; }
                var bytes = File.ReadAllBytes(path);
                // Copying into a new Bitmap lets the image opened from the file be disposed as
                // soon as the using block ends.
                using (var ms = new MemoryStream(bytes))
                using (var src = Image.FromFile(path))
                    preview = new Bitmap(src);
                pic.Image = preview;
                // A new image can be loaded while a recognition is running, but the button stays
                // off until Done clears busy.
                run.Enabled = Ocr.Ready && !busy;
                state.Text = Path.GetFileName(path) + "　" + preview.Width + "×" + preview.Height;
                state.ForeColor = Ui.Muted;
            }
            catch (Exception ex)
            {
                // After a failure file is null, so Run ignores clicks even if the button were
                // enabled.
                file = null; run.Enabled = false;
                MessageBox.Show(this, "这张图打不开：" + ex.Message, "提示");
            }
        }

        void Run()
        {
            if (file == null || busy) return;
            busy = true; run.Enabled = false; pick.Enabled = false;
            copy.Enabled = false; save.Enabled = false;
            state.ForeColor = Ui.Muted;
            state.Text = Ocr.Loaded ? "识别中…" : "首次使用，正在加载引擎（约 3-5 秒）…";
            grid.Rows.Clear(); txt.Text = "";
            // The path is captured locally, so loading another image during the run does not
            // change which file the thread reads.
            string path = file;
            var t0 = DateTime.Now;
            var th = new System.Threading.Thread(delegate ()
            {
                System.Collections.Generic.List<OcrLine> res = null;
                Exception err = null;
                try { res = Ocr.Read(path); }
                catch (Exception ex) { err = ex; }
                // BeginInvoke moves Done onto the UI thread. The empty catch swallows the
                // exception BeginInvoke throws when the form's handle is already gone, for example
                // after the window was closed mid-run.
                try { BeginInvoke((MethodInvoker)delegate { Done(res, err, t0); }); }
                catch { }
            });
            // As a background thread it does not keep the process alive after the window closes.
            th.IsBackground = true;
            th.Start();
        }

        void Done(System.Collections.Generic.List<OcrLine> res, Exception err, DateTime t0)
        {
            // On failure only run and pick come back; copy and save stay disabled from Run.
            busy = false; run.Enabled = true; pick.Enabled = true;
            int ms = (int)(DateTime.Now - t0).TotalMilliseconds;
            if (err != null) { state.Text = "识别失败：" + err.Message; state.ForeColor = Ui.Bad; return; }
            lines = res;
            var rows = Ocr.Rows(res);
            int good = 0;
            for (int i = 0; i < res.Count; i++)
            {
                var it = res[i];
                int rowNo = 0;
                // The row number is the 1-based index of the first row in Ocr.Rows that contains
                // the block, or 0 if no row contains it.
                for (int r = 0; r < rows.Count; r++) if (rows[r].Contains(it)) { rowNo = r + 1; break; }
                grid.Rows.Add((i + 1).ToString(), it.Text, it.Score.ToString("0.00"), rowNo.ToString());
                // good counts raw scores of at least 0.9; the colour thresholds below use
                // different cut-offs.
                if (it.Score >= 0.9f) good++;
            }
            // 低置信度标红，方便扫一眼
            for (int i = 0; i < grid.Rows.Count; i++)
            {
                // The score is parsed back from the two-decimal text, so colouring uses the
                // rounded value. For example, 0.849 shows as "0.85" and is not marked red.
                float s = 0; float.TryParse(Convert.ToString(grid.Rows[i].Cells[2].Value), out s);
                // Scores below 0.85 turn red, and scores from 0.85 up to below 0.95 turn amber, so
                // 0.93 is amber.
                if (s < 0.85f) grid.Rows[i].Cells[2].Style.ForeColor = Ui.Bad;
                else if (s < 0.95f) grid.Rows[i].Cells[2].Style.ForeColor = Color.FromArgb(196, 124, 20);
            }
            txt.Text = Ocr.ToText(res);
            // For example, 10 blocks of which 7 score at least 0.9 report 70%. With no blocks, the
            // count of 0 avoids dividing by zero.
            state.Text = string.Format("{0} 块，{1} 行，{2:0.0} 秒，{3:0}% 的块置信度在 0.9 以上",
                res.Count, rows.Count, ms / 1000.0,
                res.Count == 0 ? 0 : good * 100.0 / res.Count);
            state.ForeColor = Ui.Muted;
            // Copy and save are enabled only when the recognised text is non-empty.
            copy.Enabled = txt.Text.Length > 0;
            save.Enabled = txt.Text.Length > 0;
        }

        void CopyText()
        {
            if (txt.Text.Length == 0) return;
            try { Clipboard.SetText(txt.Text); state.Text = "全文已复制到剪贴板。"; }
            catch (Exception ex) { MessageBox.Show(this, ex.Message); }
        }

        void SaveTxt()
        {
            if (txt.Text.Length == 0) return;
            using (var sd = new SaveFileDialog())
            {
                sd.Filter = "文本|*.txt";
                // The suggested name is the image name plus a suffix, so photo.jpg suggests
                // photo_识别.txt.
                sd.FileName = Path.GetFileNameWithoutExtension(file) + "_识别.txt";
                if (sd.ShowDialog(this) != DialogResult.OK) return;
                // Writes UTF-8 with a byte-order mark.
                try { File.WriteAllText(sd.FileName, txt.Text, new System.Text.UTF8Encoding(true)); state.Text = "已存：" + sd.FileName; }
                catch (Exception ex) { MessageBox.Show(this, ex.Message); }
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Releases the preview bitmap that LoadImage created.
            if (preview != null) { preview.Dispose(); preview = null; }
        }
    }
}
