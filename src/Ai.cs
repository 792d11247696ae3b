/*
 * Holds the settings for an OpenAI-style chat-completions endpoint and makes the calls to it.
 * Settings load lazily from a JSON file under the data directory into one cached AiConfig that Cfg
 * hands out. Edits change that shared object and reach disk only when Save runs. The key is stored
 * encrypted with Windows DPAPI and is decrypted on every read of Key, which both Ready and Chat
 * depend on. Chat builds the body with Payload, posts it, retries once on rate limiting or server
 * errors, and extracts the reply with Read. Test and AskTax build their own prompts and report
 * through Chat's contract: a null return with a reason in err.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace GqDesk
{
    /// <summary>
    /// Persisted settings. The constructor values are the defaults used for a fresh install and
    /// whenever the file is missing or unreadable.
    /// </summary>
    public class AiConfig
    {
        public bool Enabled { get; set; }
        public string BaseUrl { get; set; }
        public string Model { get; set; }
        /// <summary>
        /// Base64 of the DPAPI-protected key bytes, never the plain key. An empty string means no
        /// key is set.
        /// </summary>
        public string KeyEnc { get; set; }
        public double Temperature { get; set; }
        public bool SkipPreview { get; set; }
        /// <summary>
        /// Written by Test as a month-day hour:minute stamp followed by the outcome word.
        /// </summary>
        public string LastTest { get; set; }

        public AiConfig()
        {
            Enabled = true;
            BaseUrl = "https://ark.cn-beijing.volces.com/api/v3";
            Model = "doubao-seed-1-6-250615";
            KeyEnc = "";
            Temperature = 0.7;
            SkipPreview = false;
            LastTest = "";
        }
    }

    public static class Ai
    {
        private static AiConfig cfg;
        /// <summary>
        /// Loaded on first access and then cached. All later reads and edits share this one
        /// instance until Reload replaces it.
        /// </summary>
        public static AiConfig Cfg { get { if (cfg == null) cfg = Load(); return cfg; } }

        public static readonly string ConfDir = System.IO.Path.Combine(Store.DataDir, "配置");
        private static readonly string ConfFile = System.IO.Path.Combine(ConfDir, "ai.json");

        private static AiConfig Load()
        {
            try
            {
                // A missing file falls through to the defaults without creating a file. Only Save
                // writes it.
                if (File.Exists(ConfFile))
                {
                    var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var c = js.Deserialize<AiConfig>(File.ReadAllText(ConfFile, Encoding.UTF8));
                    if (c != null)
                    {
                        // The serializer leaves absent string fields null. Blanking them lets
                        // Ready and StatusLine call Trim without null checks.
                        if (c.BaseUrl == null) c.BaseUrl = "";
                        if (c.Model == null) c.Model = "";
                        if (c.KeyEnc == null) c.KeyEnc = "";
                        if (c.LastTest == null) c.LastTest = "";
                        // Out-of-range temperatures fall back to 0.7. A stored 2.0 and a stored 0
                        // both become 0.7, so exactly zero cannot be kept, while 1.5 is accepted.
                        if (c.Temperature <= 0 || c.Temperature > 1.5) c.Temperature = 0.7;
                        return c;
                    }
                }
            }
            catch { }
            // Any read or parse failure is swallowed and yields fresh defaults, so a corrupt file
            // behaves like no file.
            return new AiConfig();
        }

        public static void Save()
        {
            try
            {
                Directory.CreateDirectory(ConfDir);
                var js = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Serializes whatever Cfg holds, loading it first if nothing has read it yet. The
                // BOM-prefixed UTF-8 it writes is read back correctly by Load.
                File.WriteAllText(ConfFile, js.Serialize(Cfg), new UTF8Encoding(true));
            }
            catch (Exception ex) { Store.Log(Store.CurrentUser, "AI 配置保存失败", ex.Message); }
        }

        /// <summary>
        /// Discards unsaved in-memory edits and rereads the file.
        /// </summary>
        public static void Reload() { cfg = Load(); }

        // ---------- 密钥：只在本机解密，明文不落盘 ----------

        public static string Key
        {
            get
            {
                try
                {
                    // CurrentUser-scope decryption only works for the Windows account that
                    // protected the value. Any failure, including bad Base64, reads as no key,
                    // which makes Ready false.
                    if (string.IsNullOrEmpty(Cfg.KeyEnc)) return "";
                    var p = Convert.FromBase64String(Cfg.KeyEnc);
                    var raw = System.Security.Cryptography.ProtectedData.Unprotect(p, null,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(raw);
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Only updates the in-memory config, so callers must call Save to persist the change. Null
        /// or empty input clears the stored key.
        /// </summary>
        public static void SetKey(string plain)
        {
            if (string.IsNullOrEmpty(plain)) { Cfg.KeyEnc = ""; return; }
            var raw = System.Security.Cryptography.ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            Cfg.KeyEnc = Convert.ToBase64String(raw);
        }

        public static bool Ready
        {
            get
            {
                var c = Cfg;
                // All four conditions must hold. Key is decrypted again on every evaluation.
                return c.Enabled && c.BaseUrl.Trim().Length > 0 && c.Model.Trim().Length > 0 && Key.Length > 0;
            }
        }

        public static string StatusLine
        {
            get
            {
                var c = Cfg;
                // Disabled is checked first, so the not-configured message only appears when AI is
                // on but the address, model or key is missing.
                if (!c.Enabled) return "AI 写作：已关闭（只用模板）";
                if (!Ready) return "AI 写作：未配置（缺少接口地址／模型／密钥），出卷按模板";
                return "AI 写作：已启用　" + c.Model + "　" + Host(c.BaseUrl);
            }
        }

        private static string Host(string url)
        {
            // Shows only the host part in the status line. An address that fails to parse is shown
            // exactly as typed.
            try { return new Uri(url).Host; } catch { return url; }
        }

        // ---------- 调用接口（OpenAI Chat Completions 兼容格式） ----------

        /// <summary>返回模型正文；失败返回 null 并把原因写进 err。</summary>
        public static string Chat(string system, string user, out string err)
        {
            err = "";
            var c = Cfg;
            // The precondition check avoids any network call when settings or key are incomplete.
            if (!Ready) { err = "AI 未启用或未配置完整"; return null; }

            // Trailing slashes are trimmed so that a base address ending in '/' does not produce a
            // double slash before chat/completions.
            var url = c.BaseUrl.TrimEnd('/') + "/chat/completions";
            string payload;
            // The payload is built once, outside the loop, so a retry resends identical bytes.
            try { payload = Payload(system, user); }
            catch (Exception ex) { err = "请求组装失败：" + ex.Message; return null; }

            // 失败重试一次：限流（429）与服务端错误（5xx）
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.Accept = "application/json";
                    req.UserAgent = "GaoQiDesk/0.1.2";
                    req.Timeout = 90000;
                    req.ReadWriteTimeout = 90000;
                    // Key is decrypted again for each attempt, and the plain value lives only in
                    // the request header in memory.
                    req.Headers.Add("Authorization", "Bearer " + Key);
                    var body = Encoding.UTF8.GetBytes(payload);
                    req.ContentLength = body.Length;
                    // ContentLength must be set before the request stream is opened. The body is
                    // then written in one piece.
                    using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);

                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var rd = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        var txt = rd.ReadToEnd();
                        string content;
                        // Success is judged by content being non-null. On failure, e carries
                        // Read's reason.
                        var e = Read(txt, out content);
                        if (content == null) { err = e; return null; }
                        return content;
                    }
                }
                catch (WebException wex)
                {
                    // Code stays 0 when there is no HTTP response, as with a timeout. In that case
                    // only the exception message is reported.
                    int code = 0;
                    string body = wex.Message;
                    try
                    {
                        if (wex.Response != null)
                        {
                            var hr = (HttpWebResponse)wex.Response;
                            code = (int)hr.StatusCode;
                            using (var rd = new StreamReader(hr.GetResponseStream(), Encoding.UTF8)) body = rd.ReadToEnd();
                            // The error body is cut to 200 characters to keep the message short
                            // enough to display.
                            if (body.Length > 200) body = body.Substring(0, 200);
                        }
                    }
                    catch { }
                    // Only the first attempt may retry, and only on 429 or 5xx, after a 1.5 s
                    // pause. For example, a 503 followed by a 200 returns the content, while two
                    // 429s report the second one. Any other 4xx fails at once.
                    if (attempt == 0 && (code == 429 || code >= 500)) { System.Threading.Thread.Sleep(1500); continue; }
                    // Produces, for example, "HTTP 401 " followed by the truncated body, or the
                    // bare exception text when no status was received.
                    err = code > 0 ? "HTTP " + code + " " + body : body;
                    return null;
                }
                catch (Exception ex) { err = ex.Message; return null; }
            }
            if (err.Length == 0) err = "调用失败";
            return null;
        }

        /// <summary>
        /// Builds an OpenAI-compatible body with one system message and one user message, the
        /// configured model and temperature, a fixed cap of 2000 output tokens and streaming off.
        /// The raised MaxJsonLength lets long prompts serialize.
        /// </summary>
        private static string Payload(string system, string user)
        {
            var c = Cfg;
            var m1 = new Dictionary<string, object>(); m1["role"] = "system"; m1["content"] = system;
            var m2 = new Dictionary<string, object>(); m2["role"] = "user"; m2["content"] = user;
            var body = new Dictionary<string, object>();
            body["model"] = c.Model;
            body["messages"] = new object[] { m1, m2 };
            body["temperature"] = c.Temperature;
            body["max_tokens"] = 2000;
            body["stream"] = false;
            var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
            return js.Serialize(body);
        }

        /// <summary>
        /// Walks choices[0].message.content through the loosely typed dictionaries the serializer
        /// produces. On success it returns an empty string with content set; otherwise it returns a
        /// reason and leaves content null. Only the first choice is used, and trimming makes
        /// whitespace-only replies count as empty.
        /// </summary>
        private static string Read(string txt, out string content)
        {
            content = null;
            try
            {
                var js = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
                var obj = js.Deserialize<Dictionary<string, object>>(txt);
                object ch;
                if (obj == null || !obj.TryGetValue("choices", out ch)) return "返回里没有 choices";
                // Arrays come back as a list object, so IList is tested rather than a concrete
                // array type.
                var il = ch as System.Collections.IList;
                if (il == null || il.Count == 0) return "返回的 choices 是空的";
                var c0 = il[0] as Dictionary<string, object>;
                if (c0 == null) return "choices 结构不对";
                object msg;
                if (!c0.TryGetValue("message", out msg)) return "没有 message";
                var m = msg as Dictionary<string, object>;
                if (m == null) return "message 结构不对";
                object t;
                if (!m.TryGetValue("content", out t) || t == null) return "message.content 为空";
                var s = t.ToString().Trim();
                if (s.Length == 0) return "模型返回空文本";
                content = s;
                return "";
            }
            catch (Exception ex) { return "返回不是合法 JSON：" + ex.Message; }
        }

        /// <summary>测试连通性。返回成功与否，msg 给界面显示。</summary>
        public static bool Test(out string msg)
        {
            string e;
            // Sends a tiny fixed prompt. The outcome and time go into LastTest and are saved on
            // both success and failure, which also persists any other unsaved config edits.
            var r = Chat("你是一个连通性测试助手。只回复两个字：可用。", "测试", out e);
            if (r == null) { msg = "测试失败：" + e; Cfg.LastTest = DateTime.Now.ToString("MM-dd HH:mm") + " 失败"; Save(); return false; }
            // Replies longer than 40 characters are cut and given an ellipsis for display.
            msg = "连接正常，模型返回：" + (r.Length > 40 ? r.Substring(0, 40) + "…" : r);
            Cfg.LastTest = DateTime.Now.ToString("MM-dd HH:mm") + " 正常"; Save();
            return true;
        }

        // ---------- 拿企业数据去问 ----------

        /// <summary>
        /// 税务页“问 AI”：把当年算出来的所得税数据拼成上下文，让模型讲怎么省、依据是什么。
        /// </summary>
        public static string AskTax(Enterprise e, TaxResult r, string q, out string err)
        {
            // Builds a labelled plain-text context from the enterprise and the computed tax
            // result, then sends it with a system prompt of answering rules. The return value and
            // err follow Chat's contract.
            err = "";
            var sb = new StringBuilder();
            sb.AppendLine("【企业】" + (e.Name ?? "") + "　主营：" + (e.MainBiz ?? "") + "　高企申报年度：" + e.Year);
            // The financial and R&D lines are included only when the result carries its financial
            // record. The computed-tax line below is always sent.
            if (r.Fin != null)
            {
                sb.AppendLine("【财务数据（元）】" + r.Year + " 年度：营业收入 " + Tax.M(r.Rev)
                              + "；营业成本 " + Tax.M(r.Cost)
                              + "；税金及附加 " + Tax.M(r.TaxSur)
                              + "；销售费用 " + Tax.M(r.Sell)
                              + "；管理费用 " + Tax.M(r.Admin)
                              + "；财务费用 " + Tax.M(r.FinExp)
                              + "；利润总额 " + Tax.M(r.ProfitTotal));
                sb.AppendLine("【研发费用（元）】人员人工 " + Tax.M(r.Fin.RdPerson) + "；直接投入 " + Tax.M(r.Fin.RdDirect)
                              + "；折旧 " + Tax.M(r.Fin.RdDepr) + "；无形资产摊销 " + Tax.M(r.Fin.RdIntang)
                              + "；设计费 " + Tax.M(r.Fin.RdDesign) + "；装备调试 " + Tax.M(r.Fin.RdDebug)
                              + "；委托外部 " + Tax.M(r.Fin.RdOutsource) + "；其他费用 " + Tax.M(r.Fin.RdOther)
                              + "；研发费合计（高企口径）" + Tax.M(r.Fin.RdCounted));
            }
            sb.AppendLine("【本次测算】纳税调整增加 " + Tax.M(r.AdjUp) + "，减少 " + Tax.M(r.AdjDown)
                          + "，研发加计扣除 " + Tax.M(r.RdAdd) + "，纳税调整后所得 " + Tax.M(r.TaxedIncome)
                          + "，弥补亏损 " + Tax.M(r.LossUsed) + "，应纳税所得额 " + Tax.M(r.Taxable)
                          + "，应纳 " + Tax.M(r.TaxDue) + "，减免 " + Tax.M(r.Relief) + "（" + r.ReliefKind + "），实际应纳 " + Tax.M(r.TaxPayable)
                          + "，已预缴 " + Tax.M(r.Prepaid) + "，应补（退）" + Tax.M(r.Settle));
            // Risks are listed one per line as mark, title and detail. A null or empty list adds
            // nothing.
            if (r.Risks != null && r.Risks.Count > 0)
            {
                sb.AppendLine("【程序扫出的风险】");
                foreach (var x in r.Risks) sb.AppendLine("· " + x.Mark + x.Title + "：" + x.Detail);
            }
            sb.AppendLine("【问题】" + q);

            // Rates are injected from TaxRules as whole percentages, so a rate of 1.0 would read
            // as 100%. The other limits are fixed text.
            string sys =
                "你是中国企业的资深税务会计，专精企业所得税汇算清缴与高企口径。" +
                "回答守则：1) 先给一句结论，再给依据，依据要写文号（如财税〔2015〕119号、国家税务总局公告2021年第28号、" +
                "财政部 税务总局公告2023年第7号）；记不准的文号宁可不写，写“需按最新文件核实”。" +
                "2) 区分“可以确定”和“要看当地执行口径／要看合同与凭证”，后者明确说要核实什么。" +
                "3) 严格用上面给的企业真实数字讲，不要自己编数；没给的数据就说“需要补充”。" +
                "4) 口径：研发费用加计扣除 " + (TaxRules.AddRate * 100).ToString("0") +
                "%，委托研发按实际发生额 " + (TaxRules.OutsourceRate * 100).ToString("0") +
                "% 计入，其他相关费用限额 10%，高企认定其他费用限额 20%；高企减按 15%，资格三年；" +
                "一般亏损结转 5 年、高企 10 年；小微实际税负 5%（年应纳税所得额不超过 300 万）。" +
                "5) 300 字以内，分点写，不写客套话，不给投资或逃税建议，只讲合规口径。";

            return Chat(sys, sb.ToString(), out err);
        }
    }
}
