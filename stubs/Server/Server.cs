// Stand-in for the cloud model (OpenAI-style chat/completions) and the update site: one HttpListener on 127.0.0.1:<port>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class Server {
  static string Base, Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update");
  static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };

  static void Main(string[] a) {
    Base = "http://127.0.0.1:" + int.Parse(a[0]);
    HttpListener l = new HttpListener();
    l.Prefixes.Add(Base + "/");
    l.Start();
    Console.WriteLine("listening on " + Base + "/, files from " + Root);
    while (true) {
      HttpListenerContext c = l.GetContext();
      try { Handle(c); } catch (Exception e) { Console.WriteLine(e); try { Send(c, 500, "text/plain", e.Message); } catch { } }
    }
  }

  static void Handle(HttpListenerContext c) {
    HttpListenerRequest q = c.Request;
    string path = q.Url.AbsolutePath;
    Console.WriteLine(q.HttpMethod + " " + path);
    if (q.HttpMethod == "POST" && path.EndsWith("/chat/completions")) {
      string auth = q.Headers["Authorization"] ?? "";
      // Any non-empty token after "Bearer" is accepted here, while the real chat completions API
      // answers 401 for a key it does not recognise.
      if (!Regex.IsMatch(auth, @"^Bearer\s+\S+")) { Send(c, 401, "application/json", "{\"error\":{\"message\":\"缺少 API 密钥（Authorization: Bearer …）\",\"type\":\"unauthorized\"}}"); return; }
      string body; using (StreamReader r = new StreamReader(q.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
      Dictionary<string, object> req = Js.Deserialize<Dictionary<string, object>>(body);
      string sys = "", user = "";
      foreach (object o in (System.Collections.IList)req["messages"]) {
        Dictionary<string, object> m = (Dictionary<string, object>)o;
        if ((string)m["role"] == "system") sys = (string)m["content"]; else if ((string)m["role"] == "user") user = (string)m["content"];
      }
      // The reply is text built by Reply from the messages, not model output. Only the last system
      // message and the last user message are read, whereas the real API takes the whole
      // conversation into account.
      Dictionary<string, object> msg = new Dictionary<string, object> { { "role", "assistant" }, { "content", Reply(sys, user) } };
      // The response holds only model and choices. The real API also returns fields such as id,
      // object, created and usage.
      Send(c, 200, "application/json", Js.Serialize(new Dictionary<string, object> {
        { "model", req.ContainsKey("model") ? req["model"] : "" },
        { "choices", new object[] { new Dictionary<string, object> { { "index", 0 }, { "message", msg }, { "finish_reason", "stop" } } } } }));
      return;
    }
    string f = Path.Combine(Root, Uri.UnescapeDataString(path).TrimStart('/'));
    if (q.HttpMethod != "GET" || !File.Exists(f)) { Send(c, 404, "text/plain", "not found"); return; }
    byte[] b = File.ReadAllBytes(f);
    if (Path.GetFileName(f).StartsWith("manifest")) b = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace("{base}", Base));
    Send(c, 200, f.EndsWith(".json") ? "application/json" : f.EndsWith(".md") ? "text/markdown" : "application/octet-stream", b);
  }

  // 【名】值 —— 提示词里给的字段
  static List<KeyValuePair<string, string>> Fields(string s) {
    List<KeyValuePair<string, string>> o = new List<KeyValuePair<string, string>>();
    foreach (Match m in Regex.Matches(s, "【([^】]+)】([^【\n]*)")) {
      string v = m.Groups[2].Value.Trim(' ', '\u3000', '，', '；');
      if (v.Length > 0) o.Add(new KeyValuePair<string, string>(m.Groups[1].Value, v));
    }
    return o;
  }

  static string Reply(string sys, string user) {
    List<KeyValuePair<string, string>> fs = Fields(user);
    int i = user.IndexOf("{\""), j = i < 0 ? -1 : user.IndexOf('}', i);
    if (j > i) {
      // 要 JSON：按模板里的键逐个写，值由字段拼成；说明里要求“每条单独一行”的键写成多行
      Dictionary<string, object> tpl = Js.Deserialize<Dictionary<string, object>>(user.Substring(i, j - i + 1));
      string rest = user.Substring(j + 1);
      Dictionary<string, object> o = new Dictionary<string, object>();
      foreach (KeyValuePair<string, object> kv in tpl) {
        Match m = Regex.Match(rest, "(?<![A-Za-z])" + Regex.Escape(kv.Key) + " [^；。]*");
        Match n = Regex.Match(m.Value, @"(\d+)—\d+ 条");
        int lines = !m.Value.Contains("每条单独一行") ? 1 : n.Success ? int.Parse(n.Groups[1].Value) : 2;
        // 已有要点（“目的：…”这类行）里名字出现在标签中的，放在最前
        Match d = Regex.Match(user, "^([^【\n：]{1,6})：(.+)$", RegexOptions.Multiline);
        string lead = "";
        for (; d.Success; d = d.NextMatch()) if (kv.Value.ToString().Contains(d.Groups[1].Value) && !d.Groups[2].Value.Contains("未提供")) lead = "已有要点“" + d.Groups[2].Value.Trim() + "”；";
        List<string> parts = new List<string>();
        for (int k = 0; k < lines; k++) {
          List<string> bits = new List<string>();
          for (int x = k; x < fs.Count; x += lines) bits.Add(fs[x].Key + "：" + fs[x].Value);
          parts.Add(kv.Value + "——" + (k == 0 ? lead : "") + (bits.Count > 0 ? string.Join("；", bits) : "（待补）") + "。");
        }
        o[kv.Key] = string.Join("\n", parts);
      }
      return Js.Serialize(o);
    }
    Match only = Regex.Match(sys + "\n" + user, "只回复[^：:]*[：:]([^。\n]+)");
    if (only.Success) return only.Groups[1].Value.Trim();
    string ask = user.Trim();
    StringBuilder sb = new StringBuilder();
    foreach (KeyValuePair<string, string> f in fs) if (f.Key == "问题") ask = f.Value; else sb.Append("\n· " + f.Key + "：" + f.Value);
    return "关于“" + ask + "”，按所给数据：" + (sb.Length > 0 ? sb.ToString() : "未给出数据，需要补充。");
  }

  static void Send(HttpListenerContext c, int code, string type, string s) { Send(c, code, type, Encoding.UTF8.GetBytes(s)); }
  static void Send(HttpListenerContext c, int code, string type, byte[] b) {
    c.Response.StatusCode = code;
    c.Response.ContentType = type + (type.StartsWith("text") || type.EndsWith("json") ? "; charset=utf-8" : "");
    c.Response.ContentLength64 = b.Length;
    c.Response.OutputStream.Write(b, 0, b.Length);
    c.Response.Close();
  }
}
