/*
 * Finds a genre pack under the data directory, made of a Markdown body file and a version text
 * file. It reports whether the pack exists, what its version is, and a status line, and Save
 * writes both files. Plain row and cell holders for .docx table blocks are declared alongside.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.IO.Compression;
using PaddleOCRSharp;

namespace GqDesk
{
    // 立项书与中期(结题)报告的体裁包
    // 体裁包存放：<数据目录>/规则/体裁/立项书与结题报告（体式）.md
    //   版本标记另存于同目录 genre-version.txt
    // 文件不存在 ⇒ 回退内置体式。
    public static class Genre
    {
        public static string Dir { get { return Path.Combine(Store.DataDir, "规则", "体裁"); } }
        public static string BodyFile { get { return Path.Combine(Dir, "立项书与结题报告（体式）.md"); } }
        public static string VerFile { get { return Path.Combine(Dir, "genre-version.txt"); } }

        public static string Version
        {
            get
            {
                // A read failure, or a file that is blank after trimming, falls back to the
                // built-in label, so the status line still gets a version.
                try { if (File.Exists(VerFile)) { var v = File.ReadAllText(VerFile, Encoding.UTF8).Trim(); if (v.Length > 0) return v; } } catch { }
                return "内置";
            }
        }
        public static bool HasPack { get { return File.Exists(BodyFile); } }

        // 保存体裁正文＋版本
        public static void Save(string text, string ver)
        {
            // The folder is created first so both writes work on a fresh data directory. The body
            // is written with a UTF-8 BOM and the version file without one.
            Directory.CreateDirectory(Dir);
            File.WriteAllText(BodyFile, text, new UTF8Encoding(true));
            File.WriteAllText(VerFile, ver, new UTF8Encoding(false));
        }

        // 当前体式状态说明
        public static string StatusLine
        { get { return "立项／结题体式：" + (HasPack ? "本地体裁包 " : "内置骨架九章／八章，") + Version + (HasPack ? "" : "（可在规则页导入云端体裁包）"); } }
    }

    // .docx 内容块：表格行／单元格（合并、底纹、对齐、无边框）
    public class DocBlock { public string Kind; public List<DocRow> Rows; public bool NoBorder; public bool Ph; public int Cols; public string[] Widths; public string Text=""; }
    public class DocRow { public bool Head; public List<DocCell> Cells=new List<DocCell>(); }
    /// <summary>
    /// Span defaults to one column and Text to empty, so a new cell is usable as is.
    /// </summary>
    public class DocCell { public bool Key,Shade; public string Text=""; public int Span=1; public string Align=""; }
}
