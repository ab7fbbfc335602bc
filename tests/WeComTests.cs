/*
 * Tests WeCom token handling and the API client against the WeCom server the host fixture
 * provides, which counts the tokens it issues and echoes requests back. Each test starts from a
 * single corp account row and no cached token for tenant T1, then resolves IWeComManager and
 * IWeComTokenProvider from one T1 scope. The tests cover token caching in Redis, refresh of a
 * stale token with one retry, how errors are returned or thrown, and multipart upload.
 */
using Autofac;
using ELROLIN.Common.Base.Models.Dtos.WeCom;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Exceptions;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ELROLIN.Common.Base.Tests
{
    /// <summary>
    /// Response shape for echoed calls: on top of the base result fields, it carries the method,
    /// path, query and body the server received.
    /// </summary>
    public class WeComEchoDto : WeComResponseBaseDto
    {
        public string method { get; set; }
        public string path { get; set; }
        public Dictionary<string, string> query { get; set; }
        public string body { get; set; }
    }

    [Collection("host")]
    public class WeComTests
    {
        private readonly HostFixture _host;

        public WeComTests(HostFixture host)
        {
            _host = host;
            // xUnit builds a new instance per test, so this reset runs before every test. It
            // leaves one active account with the secret the server accepts and no Redis token, so
            // the first token request goes to the server.
            _host.Erp("DELETE FROM scrm_sys_corp_account");
            _host.Erp(@"INSERT INTO scrm_sys_corp_account (company_name, wecom_corp_id, wecom_agent_id, wecom_agent_secret, wecom_agent_name, type, create_user_name, create_time, is_delete, create_user_id)
VALUES ('c', 'corp1', '1000002', 'corp-secret', 'app', 1, 'u', NOW(), 0, 1)");
            RedisHelper.Del($"WeComToken:{HostFixture.T1}");
        }

        /// <summary>
        /// Both services come from one T1 scope, so the provider sees the token the manager cached.
        /// </summary>
        private static Task InTenant(Func<IWeComManager, IWeComTokenProvider, Task> work) =>
            TenantLifetimeScopeBuilder.BuildAsync(HostFixture.T1, (scope, _) => work(scope.Resolve<IWeComManager>(), scope.Resolve<IWeComTokenProvider>()));

        [Fact]
        public Task Token_is_cached_refreshed_and_failures_are_results() => InTenant(async (manager, provider) =>
        {
            // TokenCount is how many tokens the server has issued, so comparing before and after
            // separates a cache hit from a fetch.
            var issued = _host.WeCom.TokenCount;
            var token = await manager.GetAccessTokenAsync(HostFixture.T1);
            // The provider returns the cached token without a new fetch, while forcing refresh on
            // the manager fetches a different one.
            Assert.Equal(token, (await provider.GetCorpTokenAsync(HostFixture.T1)).Data);
            Assert.Equal(issued + 1, _host.WeCom.TokenCount);
            Assert.NotEqual(token, await manager.GetAccessTokenAsync(HostFixture.T1, true));
            Assert.Equal(issued + 2, _host.WeCom.TokenCount);

            _host.Erp("UPDATE scrm_sys_corp_account SET wecom_agent_secret = 'wrong'");
            // A rejected secret comes back as a failed result carrying the server's message
            // instead of an exception.
            var wrong = await provider.GetCorpTokenAsync(HostFixture.T1, true);
            Assert.False(wrong.Success);
            Assert.Contains("invalid credential", wrong.Message);

            _host.Erp("UPDATE scrm_sys_corp_account SET is_delete = 1");
            // With the account soft-deleted, the provider reports it in its result while the
            // manager throws the same message.
            Assert.Contains("未找到企微应用账号", (await provider.GetCorpTokenAsync(HostFixture.T1)).Message);
            Assert.Contains("未找到企微应用账号", (await Assert.ThrowsAsync<ELROLINException>(() => manager.GetAccessTokenAsync(HostFixture.T1))).Message);
        });

        [Fact]
        public Task Api_calls_send_token_query_and_body() => InTenant(async (manager, _) =>
        {
            var echo = await manager.ApiExecuteAsync<WeComEchoDto>(HostFixture.T1, "/cgi-bin/externalcontact/list", HttpMethod.Post, "客户列表",
                new Dictionary<string, string> { ["userid"] = "zhang san" }, new { cursor = "c1" });
            Assert.True(echo.is_success);
            // The leading slash is dropped from the path, the query value keeps its space, and the
            // body object is sent as JSON.
            Assert.Equal(("POST", "cgi-bin/externalcontact/list", "zhang san", "{\"cursor\":\"c1\"}"), (echo.method, echo.path, echo.query["userid"], echo.body));
            // The anonymous overload fills the template's properties from the answer, replacing
            // errcode -1 with 0.
            var anonymous = await manager.ApiExecuteAsyncAnonymous(HostFixture.T1, "cgi-bin/user/get", HttpMethod.Get, new { errcode = -1, method = "" });
            Assert.Equal((0, "GET"), (anonymous.errcode, anonymous.method));

            // An error answer is thrown with the description, or returned as it is.
            var error = await Assert.ThrowsAsync<ELROLINException>(() => manager.ApiExecuteAsync(HostFixture.T1, "cgi-bin/gettoken", HttpMethod.Get, "取应用凭证",
                new Dictionary<string, string> { ["corpid"] = "unknown" }));
            // The message joins the description and the server's errmsg.
            Assert.Equal("取应用凭证失败：invalid corpid", error.Message);
            var raw = await manager.ApiExecuteAsync(HostFixture.T1, "cgi-bin/gettoken", HttpMethod.Get, "取应用凭证",
                new Dictionary<string, string> { ["corpid"] = "unknown" }, isResponseThrowException: false);
            // With isResponseThrowException false, the raw response text comes back with its error
            // code.
            Assert.Contains("40013", raw);
        });

        [Fact]
        public Task Invalid_cached_token_is_refreshed_and_retried_once() => InTenant(async (manager, _) =>
        {
            // The planted token is refused, so the call fetches exactly one new token, retries,
            // and stores the new token over the stale one.
            RedisHelper.Set($"WeComToken:{HostFixture.T1}", "stale-token", 600);
            var issued = _host.WeCom.TokenCount;
            var echo = await manager.ApiExecuteAsync<WeComEchoDto>(HostFixture.T1, "cgi-bin/user/get", HttpMethod.Get);
            Assert.True(echo.is_success);
            Assert.Equal(issued + 1, _host.WeCom.TokenCount);
            Assert.NotEqual("stale-token", RedisHelper.Get($"WeComToken:{HostFixture.T1}"));
        });

        [Fact]
        public Task File_upload_posts_multipart_form_data() => InTenant(async (manager, _) =>
        {
            // A stale cached token is refreshed once, with the form sent anew.
            RedisHelper.Set($"WeComToken:{HostFixture.T1}", "stale-token", 600);
            // The payload holds a CRLF followed by dashes, the pattern of a multipart boundary
            // line. The MD5 echoed as media_id shows the bytes arrived unchanged.
            var bytes = Encoding.UTF8.GetBytes("文件内容\r\n--x");
            var result = await manager.UploadFileAsync(HostFixture.T1, "cgi-bin/media/upload", "readme.txt", "media", bytes,
                new { errcode = -1, media_id = "", field_name = "", file_name = "", type = "" }, new Dictionary<string, string> { ["type"] = "file" });
            // The server also echoes the form field name, the file name and the type query value,
            // so each is compared.
            Assert.Equal((0, Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant(), "media", "readme.txt", "file"),
                (result.errcode, result.media_id, result.field_name, result.file_name, result.type));
            Assert.NotEqual("stale-token", RedisHelper.Get($"WeComToken:{HostFixture.T1}"));
        });
    }
}
