/*
 * Tests register a status and body per path with Set, and the server returns them to the code
 * under test. Start is idempotent and serves on a background thread. The remaining helpers build
 * JSON bodies and hashes for those responses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace GqDesk.Tests
{
    /// 本机回环服务：测试按路径放好状态码与正文，由它扮演更新站与 AI 接口；没放的路径回 404。
    static class Loop
    {
        static string url;
        static readonly Dictionary<string, Tuple<int, byte[]>> routes = new Dictionary<string, Tuple<int, byte[]>>();

        /// 起一次，之后只返回根地址 http://127.0.0.1:端口
        public static string Start()
        {
            if (url != null) return url;
            // Port 0 has the OS pick a free port. The TcpListener only discovers the number and is
            // stopped before HttpListener claims it.
            var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
            var l = new HttpListener(); l.Prefixes.Add(url + "/"); l.Start();
            // Requests are served one at a time. Any exception in Serve is swallowed so the loop
            // keeps running, and IsBackground lets the test process exit.
            new Thread(() => { while (true) { var c = l.GetContext(); try { Serve(c); } catch { } } }) { IsBackground = true }.Start();
            return url;
        }

        public static void Set(string path, int code, string body) { lock (routes) routes[path] = Tuple.Create(code, Encoding.UTF8.GetBytes(body)); }

        static void Serve(HttpListenerContext c)
        {
            Tuple<int, byte[]> r;
            // Lookup uses only the absolute path, so query strings are ignored.
            lock (routes) if (!routes.TryGetValue(c.Request.Url.AbsolutePath, out r)) r = Tuple.Create(404, new byte[0]);
            c.Request.InputStream.CopyTo(Stream.Null);
            c.Response.StatusCode = r.Item1; c.Response.ContentLength64 = r.Item2.Length;
            c.Response.OutputStream.Write(r.Item2, 0, r.Item2.Length); c.Response.Close();
        }

        /// 值都是字符串的 JSON 对象：Json("k1", "v1", "k2", "v2")
        public static string Json(params string[] kv) { return "{" + string.Join(",", Enumerable.Range(0, kv.Length / 2).Select(i => "\"" + kv[2 * i] + "\":\"" + kv[2 * i + 1] + "\"")) + "}"; }

        /// OpenAI 兼容的 chat/completions 回复，content 是模型正文（不含换行）
        public static string Chat(string content) { return "{\"choices\":[{\"message\":" + Json("role", "assistant", "content", content.Replace("\\", "\\\\").Replace("\"", "\\\"")) + "}]}"; }

        /// 清单里填的 SHA256：对所发的 UTF-8 字节另算一遍，大写十六进制
        public static string Sha(string s) { return BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", ""); }
    }
}
