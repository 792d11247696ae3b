/*
 * Both classes drive the app against Loop and restore, in finally blocks, the static settings they
 * change. SyncTests check that Rules.Apply and Sync.CheckRules reject bad input with a specific
 * message and leave the Rules and Genre versions unchanged. AiTests check the error text returned
 * from Ai.Chat and AiWriter.Ps.
 */
using GqDesk;
using Xunit;

namespace GqDesk.Tests
{
    /// 口径同步：越界的规则包不取用；外域地址、坏包、体裁对不上一律拒收，本地规则与体裁不动。
    public class SyncTests
    {
        public SyncTests() { T.Init(); }

        [Fact]
        public void Apply_RefusesOutsourceRateOutsideZeroToOneAndKeepsValues()
        {
            // Snapshot of the current rule values, to prove the refused package changed none of
            // them.
            double rate = Rules.OutsourceRate; int line = Rules.ScoreLine; string v = Rules.Version;
            try
            {
                foreach (var bad in new[] { "1.5", "0" })   // > 1 与 ≤ 0 两头各一次
                {
                    Assert.False(Rules.Apply("{\"version\":\"越界\",\"outsourceRate\":" + bad + ",\"scoreLine\":60}"));
                    Assert.Equal(rate, Rules.OutsourceRate); Assert.Equal(line, Rules.ScoreLine); Assert.Equal(v, Rules.Version);
                }
            }
            finally { Rules.Reset(); }
        }

        /// 以 manifest 为清单查一次：应当不取用，规则与体裁版本不变；返回给用户的说明
        static string Check(string manifest)
        {
            string v = Rules.Version, g = Genre.Version, msg;
            // Serves the manifest at /m, which the saved manifest address points to once
            // SaveManifest(b + "/m") has run.
            Loop.Set("/m", 200, manifest);
            Assert.False(Sync.CheckRules(out msg));
            Assert.Equal(v, Rules.Version); Assert.Equal(g, Genre.Version);
            return msg;
        }

        [Fact]
        public void CheckRules_RefusesForeignHostsBadPackAndGenreMismatch()
        {
            // far names the same machine as localhost, so these refusals depend on the host name
            // rather than on where it leads.
            string b = Loop.Start(), far = b.Replace("127.0.0.1", "localhost"), junk = "<html>维护中</html>";
            Loop.Set("/junk", 200, junk); Loop.Set("/g", 200, "# 体式 9.9");
            try
            {
                Sync.SaveManifest("");
                Assert.StartsWith("未配置更新源", Check(""));
                Sync.SaveManifest(b + "/m");
                Assert.Equal("规则包地址不在白名单内，已拒绝。", Check(Loop.Json("ruleVersion", "9.9", "ruleUrl", far + "/junk")));
                Assert.Equal("体裁包地址不在白名单内，已拒绝。", Check(Loop.Json("genreVersion", "9.9", "genreUrl", far + "/g")));
                // The hash matches junk, so the refusal comes from the content itself.
                Assert.Equal("规则包内容非法，已放弃这一版。", Check(Loop.Json("ruleVersion", "9.9", "ruleUrl", b + "/junk", "sha256", Loop.Sha(junk))));
                // The hash is of different text, so the genre check fails.
                Assert.StartsWith("体裁包校验不通过", Check(Loop.Json("genreVersion", "9.9", "genreUrl", b + "/g", "genreSha256", Loop.Sha("# 体式 9.8"))));
            }
            finally { Sync.SaveManifest(""); Rules.Reset(); }
        }
    }

    /// AI 接口：失败要把原因带回来，回复不合要求不取用（出卷据此降级为模板）。
    public class AiTests
    {
        public AiTests() { T.Init(); }

        [Fact]
        public void Chat_ReportsHttpErrorAndBadJson_WriterRefusesShortField()
        {
            string b = Loop.Start(), err;
            Ai.Cfg.Enabled = true; Ai.Cfg.BaseUrl = b + "/ai"; Ai.Cfg.Model = "stub"; Ai.SetKey("sk-test");
            try
            {
                Loop.Set("/ai/chat/completions", 401, "{\"error\":{\"message\":\"密钥无效\"}}");
                Assert.Null(Ai.Chat("系统", "问", out err));
                Assert.StartsWith("HTTP 401", err); Assert.Contains("密钥无效", err);
                Loop.Set("/ai/chat/completions", 200, "<html>网关错误</html>");
                Assert.Null(Ai.Chat("系统", "问", out err));
                Assert.StartsWith("返回不是合法 JSON", err);
                // A well-formed reply whose content is JSON with an intro field too short for
                // AiWriter.Ps.
                Loop.Set("/ai/chat/completions", 200, Loop.Chat(Loop.Json("intro", "太短了")));
                var e = T.Sample("短稿");
                Assert.Null(AiWriter.Ps(e, e.Pss[0], out err));
                Assert.Equal("字段 intro 内容过短", err);
            }
            finally { Ai.Cfg.Enabled = false; }
        }
    }
}
