/*
 * Converts documents to PDF offline by three routes: Word automation for docx/doc, Excel
 * automation for xlsx, and headless Edge printing a local HTML file. Each route returns a bool and
 * writes a status text into the shared static How, which callers read right after the call. Make
 * tries Word first and falls back to Edge, merging both status texts. MakeFromHtml writes an HTML
 * string to a temporary file, hands it to FromHtml and deletes it afterwards.
 */
using System;
using System.Web;
using System.IO;
using System.Text;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace GqDesk {
    // ============================== PDF 输出 ==============================
    // 转换链（均纯离线）：① Word COM 把 docx/doc 导出 PDF（有则用）；
    // ② 没有 Word 或失败 → 内嵌浏览器（不用 Word）把 HTML（报表 HTML / docx 内嵌 XHTML）打印成 PDF。
    public static class Pdf {
        /// <summary>
        /// Status text of the most recent conversion, shared by all callers and threads; most paths
        /// overwrite it, so read it immediately after a call.
        /// </summary>
        public static string How = "";

        // 本机是否装有 Word（只判注册，不真启动）
        public static bool HasWord() {
            // Only looks the ProgID up in the registry; any exception during the lookup counts as
            // Word being absent.
            try { return Type.GetTypeFromProgID("Word.Application") != null; } catch { return false; }
        }

        // ========== 链①：Word COM 把 docx/doc 导出 PDF ==========
        // 先 SaveAs2（wdFormatPDF=17），失败再试 ExportAsFixedFormat；只退出本次新起的 Word。
        public static bool FromDocx(string docx, string pdf) {
            if (!File.Exists(docx)) {
                How = "docx 不存在";
                return false;
            }
            if (!HasWord()) {
                How = "本机未装 Word";
                return false;
            }
            // True only when no WINWORD process existed beforehand; the finally block quits Word
            // only in that case, so an already running Word session is left open.
            bool started = Process.GetProcessesByName("WINWORD").Length == 0;
            dynamic app = null;
            dynamic doc = null;
            string err = "";
            try {
                // Removing an old PDF first keeps the later existence and size check from passing
                // on a stale file.
                if (File.Exists(pdf)) File.Delete(pdf);
                app = Activator.CreateInstance(Type.GetTypeFromProgID("Word.Application"));
                app.Visible = false;
                app.DisplayAlerts = 0;
                app.ScreenUpdating = false;
                // Positional Word arguments: no conversion prompt, read-only, not added to the
                // recent-files list.
                doc = app.Documents.Open(docx, false, true, false);
                try {
                    doc.SaveAs2(pdf, 17);
                } catch (Exception saveEx) {
                    err = saveEx.Message;
                    // Fallback export; when both attempts fail, err holds both messages joined as
                    // "first / second".
                    try { doc.ExportAsFixedFormat(pdf, 17); }
                    catch (Exception exportEx) { err = err + " / " + exportEx.Message; }
                }
                // Setting doc to null here keeps the finally block from closing the document a
                // second time.
                try { doc.Close(false); doc = null; } catch { }
            } catch (Exception ex) {
                // Save and export errors recorded earlier take precedence over this outer
                // exception's message.
                if (err.Length == 0) err = ex.Message;
            } finally {
                try { if (doc != null) doc.Close(false); } catch { }
                try { if (app != null && started) app.Quit(false); } catch { }
            }
            // Success is judged only from the file on disk: a missing PDF, or one of 2000 bytes or
            // less, counts as failure even if no exception was raised.
            bool success = File.Exists(pdf) && new FileInfo(pdf).Length > 2000L;
            How = success ? "Word 转换" : "Word 转换失败：" + (err.Length > 0 ? err : "未产出文件");
            return success;
        }

        // ========== XLSX → PDF ==========
        // 用 Excel COM（Workbooks.Open + ExportAsFixedFormat xlTypePDF）直接把报表 xlsx 导出为 PDF。
        // 本机未装 Excel 或导出失败返回 false。
        public static bool FromXlsx(string xlsx, string pdf) {
            if (!File.Exists(xlsx)) {
                How = "xlsx 不存在";
                return false;
            } else {
                // 先校验 Excel.Application ProgID；没装时直接跳过。
                try {
                    if (Type.GetTypeFromProgID("Excel.Application") == null) {
                        How = "本机未装 Excel";
                        return false;
                    }
                } catch {
                    How = "本机未装 Excel";
                    return false;
                }
                // Same rule as for Word: quit Excel afterwards only if this call was the one that
                // started it.
                bool started = Process.GetProcessesByName("EXCEL").Length == 0;
                dynamic app = null;
                dynamic wb = null;
                try {
                    if (File.Exists(pdf)) File.Delete(pdf);
                    app = Activator.CreateInstance(Type.GetTypeFromProgID("Excel.Application"));
                    app.Visible = false;
                    app.DisplayAlerts = false;
                    // Opens read-only with link updating off (the 0 argument).
                    wb = app.Workbooks.Open(xlsx, 0, true);
                    wb.ExportAsFixedFormat(0, pdf);
                    wb.Close(false);
                    wb = null;
                } catch (Exception ex) {
                    How = "Excel 导出失败：" + ex.Message;
                } finally {
                    try {
                        if (wb != null) {
                            wb.Close(false);
                        }
                    } catch {
                    }
                    try {
                        if (app != null && started) {
                            app.Quit();
                        }
                    } catch {
                    }
                }
                // If no exception occurred but the file is missing or too small, How keeps
                // whatever value it had before this call.
                bool success = File.Exists(pdf) && new FileInfo(pdf).Length > 2000L;
                if (success) How = "Excel 导出";
                return success;
            }
        }

        // 判断本机是否已装 Edge（系统自带，Win10/11 必有）
        private static string EdgePath() {
            string[] cands = new string[]{
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\Application\msedge.exe")};
            // Candidates are checked in order (x86 Program Files, Program Files, per-user
            // LocalAppData); the first existing one wins.
            foreach (string p in cands) if (File.Exists(p)) return p;
            return null;
        }

        // 内嵌浏览器把 HTML 打印成 PDF（Edge headless，不依赖 Word）。
        public static bool FromHtml(string htmlFile, string pdf) {
            string edge = EdgePath();
            if (edge == null) { How = "本机未找到 Edge"; return false; }
            try {
                if (File.Exists(pdf)) File.Delete(pdf);
                // headless 直接把 HTML 渲染成 PDF
                string args = "--headless=new --disable-gpu --no-pdf-header-footer --run-all-compositor-stages-before-draw --virtual-time-budget=4000 --print-to-pdf=\"" + pdf + "\" \"file:///" + htmlFile.Replace("\\", "/") + "\"";
                ProcessStartInfo psi = new ProcessStartInfo(edge, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
                // Draining stderr asynchronously stops a full pipe from stalling Edge; after 60
                // seconds the process is killed.
                using (Process p = Process.Start(psi)) { p.StandardError.ReadToEndAsync(); if (!p.WaitForExit(60000)) p.Kill(); }
                // Polls up to 20 times at 150 ms, about 3 seconds, for the PDF to appear after
                // Edge exits.
                for (int i = 0; i < 20 && !File.Exists(pdf); i++) Thread.Sleep(150);
                How = File.Exists(pdf) ? "Edge 打印" : "Edge 打印未产出";
                return File.Exists(pdf);
            } catch (Exception ex) { How = "Edge 打印失败：" + ex.Message; return false; }
        }

        // 统一入口：先原文件转换（Word COM），否则内嵌浏览器打印 HTML（报表 HTML 或 docx 内嵌 XHTML）。
        public static bool Make(string docxPath, string htmlPath, string pdfPath) {
            // 先原文件转换（Word COM）
            if (!string.IsNullOrEmpty(docxPath) && File.Exists(docxPath) && FromDocx(docxPath, pdfPath)) return true;   // ① Word COM
            // Keeps the Word failure reason before FromHtml overwrites How; if no docx was given,
            // this is whatever How already held.
            string why = How;
            if (!string.IsNullOrEmpty(htmlPath) && File.Exists(htmlPath)) {     // ② 内嵌浏览器打印
                bool ok = FromHtml(htmlPath, pdfPath);
                // Example: Word missing and Edge succeeds gives "Edge 打印（本机未装 Word）"; Edge also
                // failing gives "本机未装 Word；Edge 打印未产出".
                How = ok ? How + "（" + why + "）" : why + "；" + How;
                return ok;
            }
            // Neither route applied, so How still holds the Word reason or an earlier value.
            return false;
        }
        // 把完整 HTML 字符串临时落盘后经内嵌浏览器打印成 PDF。
        public static bool MakeFromHtml(string html, string pdfPath) {
            string tmp = Path.Combine(Path.GetTempPath(), "gq_pdf_" + Guid.NewGuid().ToString("N") + ".html");
            // Written as UTF-8 without BOM; the finally block removes the temp file once FromHtml
            // returns.
            try { File.WriteAllText(tmp, html, new UTF8Encoding(false)); return FromHtml(tmp, pdfPath); }
            finally { try { File.Delete(tmp); } catch { } }
        }
    }
}
