using System;
using System.Collections.Generic;
using System.Drawing;
namespace PaddleOCRSharp {
  public class OCRModelConfig { public string det_infer, cls_infer, rec_infer, keys; }
  public class OCRParameter { public int cpu_math_library_num_threads, max_side_len, rec_batch_num; public bool enable_mkldnn, use_angle_cls, cls; public float det_db_box_thresh; }
  public class OCRPoint { public int X, Y; }
  public class TextBlock { public string Text; public float Score; public List<OCRPoint> BoxPoints; }
  public class OCRResult { public List<TextBlock> TextBlocks = new List<TextBlock>(); }
  public class PaddleOCREngine : IDisposable {
    public PaddleOCREngine(OCRModelConfig c, OCRParameter p) { }
    public OCRResult DetectText(string f) { return null; }
    public OCRResult DetectText(Bitmap b) { return null; }
    public void Dispose() { }
  }
}
