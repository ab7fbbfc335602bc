using Autofac;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Services.Implement;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Exceptions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELROLIN.Common.Base.Tests
{
    [Collection("host")]
    public class APIRequestManagerTests
    {
        private readonly HostFixture _host;

        public APIRequestManagerTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// A fresh org id per call keeps one test's Redis token cache and login counts apart from
        /// the others. The row is marked is_backend 1 and status 1. The defaults must be an account
        /// the fixture's gateway accepts, since passing "wrong" as the password makes the login
        /// fail.
        /// </summary>
        private Guid NewOrg(string loginName = "backend", string password = "secret")
        {
            var org = Guid.NewGuid();
            _host.Op("INSERT INTO u_org_employee (org_id, login_name, pass_word, is_backend, status) VALUES (@org, @loginName, @password, 1, 1)", new { org, loginName, password });
            return org;
        }

        private static IAPIRequestManager Manager() => IocManager.Container.BeginLifetimeScope().Resolve<IAPIRequestManager>();

        [Fact]
        public async Task Post_and_Get_send_to_the_configured_domain()
        {
            var org = NewOrg();
            var manager = Manager();
            var token = manager.GetBackendAccessToken(org);
            Dictionary<string, string> Headers() => new() { ["X-Trace"] = "t1" };

            // The DateTime carries 123 milliseconds, yet the body asserted below is "2024-01-02
            // 03:04:05", so the manager writes dates in that format and drops the milliseconds.
            var post = manager.Post<JObject>(org, "/orders/create", new { id = 5, at = new DateTime(2024, 1, 2, 3, 4, 5, 123) }, token: token, getCustomHeader: Headers);
            Assert.True(post.Success);
            Assert.Equal("POST", (string)post.Data["method"]);
            Assert.Equal("orders/create", (string)post.Data["path"]);
            Assert.Equal("{\"id\":5,\"at\":\"2024-01-02 03:04:05\"}", (string)post.Data["body"]);
            Assert.Equal(org.ToString(), (string)post.Data["customer_id"]);
            Assert.Equal("t1", (string)post.Data["headers"]["X-Trace"]);

            // Here the token is passed already prefixed with "Bearer " and is still accepted. The
            // anonymous object becomes the query string, with the space in "a b" encoded as "+".
            var get = await manager.GetAsync<JObject>(org, "admin/items", new { id = 5, name = "a b" }, EnumDomain.ServiceGateWayDomain, "Bearer " + token);
            Assert.Equal("GET", (string)get.Data["method"]);
            Assert.Equal("id=5&name=a+b", (string)get.Data["query"]);
            Assert.Equal("admin/x", (string)JObject.Parse(manager.RawGet(org, "x", null, EnumDomain.Admin, token))["Data"]["path"]);
            Assert.Contains("\"Success\":true", await manager.RawPostAsync(org, "x", new { }, token: token));
            Assert.True(manager.Get(org, "x", null, token: token).Success);
            Assert.True((await manager.PostAsync(org, "x", null, token: token)).Success);

            // Post with no token fails, unlike SendRequest in the next test, which fetches a token
            // itself.
            Assert.False(manager.Post(org, "x", null).Success);
            var empty = manager.Get(org, "nocontent", null, token: token);
            Assert.False(empty.Success);
            Assert.Equal("响应内容为空", empty.Message);
            Assert.Contains("AppSettings:DomainRes", Assert.Throws<ArgumentException>(() => manager.Post(org, "x", null, EnumDomain.Res)).Message);
        }

        [Fact]
        public async Task SendRequest_logs_in_once_and_reuses_the_cached_token()
        {
            var org = NewOrg();
            var manager = Manager();
            var logins = _host.Gateway.LoginCount;
            // Six requests run at once with no token, with even i sent as POST and odd i as GET.
            // Only one more login may reach the gateway, so concurrent callers share a single
            // login.
            var results = await Task.WhenAll(Enumerable.Range(0, 6).Select(i =>
                manager.SendRequestAsync<JObject>(i % 2 == 0 ? HttpMethod.Post : HttpMethod.Get, org, "orders", new { i })));
            Assert.All(results, r => Assert.True(r.Success));
            Assert.Equal(logins + 1, _host.Gateway.LoginCount);
            Assert.Equal("GET", (string)manager.SendRequest<JObject>(HttpMethod.Get, org, "orders", new { i = 9 }).Data["method"]);
            Assert.Contains("\"path\":\"orders\"", manager.SendRequest(HttpMethod.Post, org, "orders", null));
            Assert.Equal(logins + 1, _host.Gateway.LoginCount);
            Assert.Equal("不支持的httpMethod:PUT", Assert.Throws<ArgumentException>(() => manager.SendRequest(HttpMethod.Put, org, "orders", null)).Message);
        }

        [Fact]
        public void GetBackendAccessToken_refreshes_and_reports_login_failures()
        {
            var org = NewOrg();
            var manager = Manager();
            var cached = manager.GetBackendAccessToken(org);
            Assert.Equal(cached, manager.GetBackendAccessToken(org));
            Assert.Equal(cached, RedisHelper.Get($"BackendToken:{org}"));

            var logins = _host.Gateway.LoginCount;
            // Forcing a refresh logs in again and yields a new token. Together with the
            // limited-use login after it, the gateway counts exactly two more logins.
            var forced = manager.GetBackendAccessToken(org, isForceRefresh: true);
            Assert.NotEqual(cached, forced);
            // A limited-use token is a login of its own, never the cached ordinary token.
            var limited = manager.GetBackendAccessToken(org, limitUseQty: 1);
            Assert.NotEqual(forced, limited);
            Assert.Equal(logins + 2, _host.Gateway.LoginCount);
            Assert.True(manager.Get(org, "x", null, token: limited).Success);
            Assert.False(manager.Get(org, "x", null, token: limited).Success);
            // Nor does it replace the cached token that later ordinary requests use.
            Assert.Equal(forced, manager.GetBackendAccessToken(org));

            Assert.Contains("未找到后台账号", Assert.Throws<ArgumentException>(() => manager.GetBackendAccessToken(Guid.NewGuid())).Message);
            Assert.Equal("登录失败，账号或密码错误", Assert.Throws<ELROLINException>(() => manager.GetBackendAccessToken(NewOrg(password: "wrong"))).Message);
        }

        [Fact]
        public void Concurrent_login_rejects_are_retried_three_times()
        {
            // A failed login counts as a concurrent-login reject for code OtherError or "501"
            // whatever the message, or for code 0 with the message asserted here. A success never
            // counts, nor does Error with a password message.
            Assert.True(APIRequestManager.IsConcurrentLoginReject(false, EnumStateCode.OtherError, "x"));
            Assert.True(APIRequestManager.IsConcurrentLoginReject(false, "501", "x"));
            Assert.True(APIRequestManager.IsConcurrentLoginReject(false, 0, "账号正在登录中"));
            Assert.False(APIRequestManager.IsConcurrentLoginReject(true, EnumStateCode.OtherError, "正在登录"));
            Assert.False(APIRequestManager.IsConcurrentLoginReject(false, EnumStateCode.Error, "密码错误"));
            // For the same reject, a last argument of 2 still retries and 3 does not, which
            // matches the three attempts in the test name.
            Assert.True(APIRequestManager.ShouldRetryBackendLogin(false, EnumStateCode.OtherError, "", 2));
            Assert.False(APIRequestManager.ShouldRetryBackendLogin(false, EnumStateCode.OtherError, "", 3));
        }
    }
}
