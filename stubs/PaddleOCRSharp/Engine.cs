// Stand-in for PaddleOCRSharp (the OCR pack's engine): hands the image to Debian's tesseract.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Text;
namespace PaddleOCRSharp {
  public class OCRModelConfig { public string det_infer, cls_infer, rec_infer, keys; }
  public class OCRParameter { public int cpu_math_library_num_threads, max_side_len, rec_batch_num; public bool enable_mkldnn, use_angle_cls, cls; public float det_db_box_thresh; }
  public class OCRPoint { public int X, Y; }
  public class TextBlock { public string Text; public float Score; public List<OCRPoint> BoxPoints; }
  public class OCRResult { public List<TextBlock> TextBlocks = new List<TextBlock>(); }
  public class PaddleOCREngine : IDisposable {
    /// <summary>
    /// The model config and parameters are ignored in this stub, unlike PaddleOCRSharp, which loads
    /// the named models with them.
    /// </summary>
    public PaddleOCREngine(OCRModelConfig c, OCRParameter p) { }

    // tesseract 的 TSV：level 5 是词，按 block/par/line 归成行（行内词距超过两倍行高另起一块，像检测模型那样把表格的列分开），
    // 行框取词框的并集，置信度取均值 ÷ 100。
    public OCRResult DetectText(string f) {
      // Text is read by running the tesseract command with Chinese and English data, unlike
      // PaddleOCRSharp, which runs its own detection, angle and recognition models.
      ProcessStartInfo psi = new ProcessStartInfo("tesseract", "\"" + f + "\" stdout -l chi_sim+eng tsv") {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
      string tsv, err;
      using (Process p = Process.Start(psi)) {
        var e = p.StandardError.ReadToEndAsync();
        tsv = p.StandardOutput.ReadToEnd(); p.WaitForExit(); err = e.Result;
        if (p.ExitCode != 0) throw new Exception("tesseract 返回 " + p.ExitCode + "：" + err.Trim());
      }
      OCRResult r = new OCRResult();
      string key = null; StringBuilder sb = null; int l = 0, t = 0, R = 0, B = 0, n = 0; float conf = 0;
      Action flush = delegate {
        if (sb == null || sb.Length == 0) return;
        r.TextBlocks.Add(new TextBlock { Text = sb.ToString(), Score = conf / n / 100f, BoxPoints = new List<OCRPoint> {
          new OCRPoint { X = l, Y = t }, new OCRPoint { X = R, Y = t }, new OCRPoint { X = R, Y = B }, new OCRPoint { X = l, Y = B } } });
      };
      foreach (string line in tsv.Split('\n')) {
        string[] c = line.TrimEnd('\r').Split('\t');
        if (c.Length < 12 || c[0] != "5" || c[11].Trim().Length == 0) continue;
        string k = c[2] + "/" + c[3] + "/" + c[4], w = c[11].Trim();
        int x = int.Parse(c[6]), y = int.Parse(c[7]), xr = x + int.Parse(c[8]), yb = y + int.Parse(c[9]);
        if (k != key || x - R > 2 * (B - t)) { flush(); key = k; sb = new StringBuilder(); l = x; t = y; R = xr; B = yb; n = 0; conf = 0; }
        else if (!(Cjk(sb[sb.Length - 1]) && Cjk(w[0]))) sb.Append(' ');
        sb.Append(w); n++; conf += Math.Max(0f, float.Parse(c[10], CultureInfo.InvariantCulture));
        l = Math.Min(l, x); t = Math.Min(t, y); R = Math.Max(R, xr); B = Math.Max(B, yb);
      }
      flush();
      return r;
    }

    public OCRResult DetectText(Bitmap b) {
      string f = Path.Combine(Path.GetTempPath(), "ocr_" + Guid.NewGuid().ToString("N") + ".png");
      try { b.Save(f, ImageFormat.Png); return DetectText(f); }
      finally { try { File.Delete(f); } catch { } }
    }

    public void Dispose() { }

    static bool Cjk(char ch) {
      return (ch >= '\u2E80' && ch <= '\u9FFF') || (ch >= '\uF900' && ch <= '\uFAFF') || (ch >= '\uFF00' && ch <= '\uFFEF');
    }
  }
}
