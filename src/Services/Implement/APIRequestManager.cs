/*
 * Sends JSON POST and query-string GET calls to platform endpoints whose base URLs come from
 * configuration, and keeps a per-organization backend access token cached in Redis. Every public
 * request method ends in InternalPostAsync or InternalGetAsync, which build the message and pass
 * it to ExecuteRequestAsync; that method adds the customer ID header, an optional Bearer header
 * and any custom headers, then sends and logs. Typed variants deserialize the body with
 * DeserializeResponse, and each synchronous method blocks on its async twin through
 * RunSyncOverAsync. SendRequestAsync first gets the backend token from GetBackendAccessTokenAsync,
 * which reads Redis, then takes a per-org semaphore from a static map, reads Redis again and only
 * then logs in. The lock map is shared by every instance in the process, while the token cache is
 * shared through Redis.
 */
#region Namespace Imports
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Exceptions;
using ELROLIN.Core.Extensions;
using ELROLIN.EntityFrameworkCore.Repositories;
using System.Collections.Concurrent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using CSRedis;
#endregion

namespace ELROLIN.Common.Base.Services.Implement
{
    /// <summary>
    /// API请求管理器。
    /// 统一负责如下能力：
    /// - 自动执行后台登录。
    /// - 登录成功后，将完整AccessToken缓存至Redis。
    /// - 所有请求仅使用缓存中的AccessToken，不再单独复用 tokenType 组装 Authorization 头。
    /// - 当缓存中的AccessToken失效、不存在时，统一刷新AccessToken。
    /// - 任意类型接口请求继续通过构造函数注入的HttpClientFactory复用HttpClient。
    /// </summary>
    public class APIRequestManager : IAPIRequestManager, IDependency
    {
        /// <summary>
        /// Injected collaborators: the repository supplies the backend account row, configuration
        /// supplies the domain base URLs, Redis holds the cached tokens, the factory hands out an
        /// HttpClient for each send, and the logger records requests and responses.
        /// </summary>
        private readonly IOpRepository _opRepository;
        private readonly IConfiguration _configuration;
        private readonly CSRedisClient _redisClient;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly ILogger<APIRequestManager> _logger;

        /// <summary>
        /// 客户ID请求头
        /// </summary>
        private const string BRIVELIN_CUSTOMER_ID = "BRIVELIN-CUSTOMER-ID";

        /// <summary>
        /// 后台账号AccessToken Redis缓存Key前缀
        /// </summary>
        private const string BACKEND_TOKEN_CACHE_KEY_PREFIX = "BackendToken";

        /// <summary>
        /// AccessToken过期提前保护秒数。
        /// 预留少量安全时间，避免Redis缓存刚好在请求发送前到期，导致鉴权失败。
        /// </summary>
        private const int ACCESS_TOKEN_EXPIRE_SAFETY_SECONDS = 10;

        /// <summary>
        /// AccessToken最小缓存秒数，避免登录返回expires_in较小时缓存值失效过快。
        /// </summary>
        private const int ACCESS_TOKEN_MIN_CACHE_SECONDS = 1;

        /// <summary>
        /// 登录返回的并发现有会话拒绝错误码。
        /// 当前认证服务会对缓存存在但会话已失效的账号返回EnumStateCode.OtherError。
        /// </summary>
        private const EnumStateCode LOGIN_CONCURRENT_REJECT_CODE = EnumStateCode.OtherError;

        /// <summary>
        /// 登录返回的并发现有会话拒绝文案关键字。
        /// 用于兼容认证服务十秒窗口内重复登录被拒绝的提示。
        /// </summary>
        private const string LOGIN_CONCURRENT_REJECT_KEYWORD = "正在登录";

        /// <summary>
        /// 后台账号登录被并发现有会话拒绝时的最大重试次数。
        /// </summary>
        private const int BACKEND_LOGIN_CONCURRENT_RETRY_MAX_COUNT = 3;

        /// <summary>
        /// 后台账号登录被并发现有会话拒绝时的等待毫秒数。
        /// 该时间用于等待认证服务已失效的剩余会话自然过期。
        /// </summary>
        private const int BACKEND_LOGIN_CONCURRENT_RETRY_DELAY_MS = 300;

        /// <summary>
        /// 按组织区分的后台AccessToken刷新锁集合。
        /// cacheKey已经按BackendToken:orgId隔离，这里锁粒度仍需要按组织拆分，避免单组织耗时影响全局后台请求。
        /// </summary>
        internal static readonly ConcurrentDictionary<Guid, SemaphoreSlim> BackendTokenRefreshLockMap = new ConcurrentDictionary<Guid, SemaphoreSlim>();

        /// <summary>
        /// 请求体序列化配置
        /// 注意：必须使用Newtonsoft.Json序列化，否则DateTime等日期类型会按实体类默认配置序列化（如yyyy-MM-ddTHH:mm:ss.fffffffzzz），
        /// 认证服务XJsonConvert反序列化时会因格式不匹配（实际值为.000）而抛异常。
        /// DateTime统一序列化为 yyyy-MM-dd HH:mm:ss 格式，与项目日期显示规范保持一致。
        /// </summary>
        private static readonly JsonSerializerSettings RequestJsonSettings = new JsonSerializerSettings
        {
            Converters = new List<JsonConverter>
            {
                new IsoDateTimeConverter
                {
                    DateTimeFormat = "yyyy-MM-dd HH:mm:ss"
                }
            }
        };

        /// <summary>
        /// 构造函数，通过依赖注入获取依赖对象
        /// </summary>
        public APIRequestManager(IOpRepository opRepository, IConfiguration configuration, CSRedisClient redisClient, IHttpClientFactory httpClientFactory, ILogger<APIRequestManager> logger)
        {
            _opRepository = opRepository;
            _configuration = configuration;
            _redisClient = redisClient;
            _httpClientFactory = httpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// 发起POST请求调用平台API接口
        /// </summary>
        public CallResult Post(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null)
        {
            // Each synchronous wrapper blocks the calling thread until the matching async method
            // completes, and its exceptions surface directly.
            return RunSyncOverAsync(() => PostAsync(orgId, url, param, domain, token, getCustomHeader));
        }

        /// <summary>
        /// 发起POST请求调用平台API接口，返回类型转换到指定类型
        /// </summary>
        public CallResult<T> Post<T>(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null)
        {
            return RunSyncOverAsync(() => PostAsync<T>(orgId, url, param, domain, token, getCustomHeader));
        }

        /// <summary>
        /// 发起POST请求调用平台API接口，返回原始内容
        /// </summary>
        public string RawPost(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null)
        {
            return RunSyncOverAsync(() => RawPostAsync(orgId, url, param, domain, token, getCustomHeader));
        }

        /// <summary>
        /// 发起Get请求调用平台API接口
        /// </summary>
        public CallResult Get(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null)
        {
            return RunSyncOverAsync(() => GetAsync(orgId, url, param, domain, token, getCustomHeader));
        }

        /// <summary>
        /// 发起Get请求调用平台API接口，返回类型转换到指定类型
        /// </summary>
        public CallResult<T> Get<T>(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null)
        {
            return RunSyncOverAsync(() => GetAsync<T>(orgId, url, param, domain, token, getCustomHeader));
        }

        /// <summary>
        /// 发起Get请求调用平台API接口，返回原始内容
        /// </summary>
        public string RawGet(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null)
        {
            return RunSyncOverAsync(() => RawGetAsync(orgId, url, param, domain, token, getCustomHeader));
        }

        /// <summary>
        /// 使用全局默认HttpClient发送请求，返回类型转换到指定类型
        /// 该方式自动附加后台账号AccessToken和客户ID。
        /// </summary>
        public CallResult<T> SendRequest<T>(HttpMethod httpMethod, Guid orgId, string url, object param, EnumDomain? domain = null, Func<Dictionary<string, string>> getCustomHeader = null)
        {
            return RunSyncOverAsync(() => SendRequestAsync<T>(httpMethod, orgId, url, param, domain, getCustomHeader));
        }

        /// <summary>
        /// 使用全局默认HttpClient发送请求，返回原始内容
        /// 该方式自动附加后台账号AccessToken和客户ID。
        /// </summary>
        public string SendRequest(HttpMethod httpMethod, Guid orgId, string url, object param, EnumDomain? domain = null, Func<Dictionary<string, string>> getCustomHeader = null)
        {
            return RunSyncOverAsync(() => SendRequestAsync(httpMethod, orgId, url, param, domain, getCustomHeader));
        }

        /// <summary>
        /// 获取后台账号登录成功后的AccessToken，自动从Redis缓存读取，过期后自动重新登录刷新。
        /// </summary>
        public string GetBackendAccessToken(Guid orgId, int limitUseQty = 0, bool isForceRefresh = false)
        {
            // Blocks on GetBackendAccessTokenAsync, so a cache miss here waits for the per-org
            // lock and for a full login round trip.
            return RunSyncOverAsync(() => GetBackendAccessTokenAsync(orgId, limitUseQty, isForceRefresh));
        }

        #region Async Request APIs

        /// <summary>
        /// 异步发起POST请求调用平台API接口
        /// </summary>
        public async Task<CallResult> PostAsync(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default)
        {
            // Unlike SendRequestAsync, this method does not fetch the backend token: it sends only
            // the token argument, and an empty token means no Authorization header is added.
            return DeserializeResponse<CallResult>(await InternalPostAsync(orgId, GetUrl(url, domain), param, token, BuildSetHeader(getCustomHeader), cancellationToken));
        }

        /// <summary>
        /// 异步发起POST请求调用平台API接口，返回类型转换到指定类型
        /// </summary>
        public async Task<CallResult<T>> PostAsync<T>(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default)
        {
            return DeserializeResponse<CallResult<T>>(await InternalPostAsync(orgId, GetUrl(url, domain), param, token, BuildSetHeader(getCustomHeader), cancellationToken));
        }

        /// <summary>
        /// 异步发起POST请求调用平台API接口，返回原始内容
        /// </summary>
        public Task<string> RawPostAsync(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default)
        {
            return InternalPostAsync(orgId, GetUrl(url, domain), param, token, BuildSetHeader(getCustomHeader), cancellationToken);
        }

        /// <summary>
        /// 异步发起Get请求调用平台API接口
        /// </summary>
        public async Task<CallResult> GetAsync(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default)
        {
            return DeserializeResponse<CallResult>(await InternalGetAsync(orgId, GetUrl(url, domain), param, token, BuildSetHeader(getCustomHeader), cancellationToken));
        }

        /// <summary>
        /// 异步发起Get请求调用平台API接口，返回类型转换到指定类型
        /// </summary>
        public async Task<CallResult<T>> GetAsync<T>(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default)
        {
            return DeserializeResponse<CallResult<T>>(await InternalGetAsync(orgId, GetUrl(url, domain), param, token, BuildSetHeader(getCustomHeader), cancellationToken));
        }

        /// <summary>
        /// 异步发起Get请求调用平台API接口，返回原始内容
        /// </summary>
        public Task<string> RawGetAsync(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default)
        {
            return InternalGetAsync(orgId, GetUrl(url, domain), param, token, BuildSetHeader(getCustomHeader), cancellationToken);
        }

        /// <summary>
        /// 使用全局默认HttpClient异步发送请求，返回类型转换到指定类型
        /// </summary>
        public async Task<CallResult<T>> SendRequestAsync<T>(HttpMethod httpMethod, Guid orgId, string url, object param, EnumDomain? domain = null, Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default)
        {
            return DeserializeResponse<CallResult<T>>(await SendRequestAsync(httpMethod, orgId, url, param, domain, getCustomHeader, cancellationToken));
        }

        /// <summary>
        /// 使用全局默认HttpClient异步发送请求，返回原始内容
        /// 该方式自动附加后台账号AccessToken和客户ID，并兼容同组织多个请求并发访问。
        /// </summary>
        public async Task<string> SendRequestAsync(HttpMethod httpMethod, Guid orgId, string url, object param, EnumDomain? domain = null, Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default)
        {
            // The token is obtained before the method check, so an unsupported httpMethod can
            // still cause a login and a Redis write before the ArgumentException is thrown.
            var token = await GetBackendAccessTokenAsync(orgId, cancellationToken: cancellationToken);
            // 自定义请求头构建委托直接透传业务传入的 Dictionary，无自定义时返回 null。
            var setHeader = BuildSetHeader(getCustomHeader);
            // Only Post and Get are dispatched; HttpMethod compares by method name, so a new
            // HttpMethod("POST") instance also matches.
            if (httpMethod == HttpMethod.Post)
            {
                return await InternalPostAsync(orgId, GetUrl(url, domain), param, token, setHeader, cancellationToken);
            }
            else if (httpMethod == HttpMethod.Get)
            {
                return await InternalGetAsync(orgId, GetUrl(url, domain), param, token, setHeader, cancellationToken);
            }
            throw new ArgumentException($"不支持的httpMethod:{httpMethod.Method}");
        }

        /// <summary>
        /// 异步获取后台账号登录成功后的AccessToken，自动从Redis缓存读取，过期后自动重新登录刷新。
        /// </summary>
        public async Task<string> GetBackendAccessTokenAsync(Guid orgId, int limitUseQty = 0, bool isForceRefresh = false, CancellationToken cancellationToken = default)
        {
            // The key has the form BackendToken:{orgId}, so each organization has its own cached
            // token.
            var cacheKey = BuildBackendTokenCacheKey(orgId);
            // Fast path without taking the lock. A forced refresh or a limited-use token skips the
            // cache here, so it always ends in a new login.
            if (!isForceRefresh && limitUseQty <= 0)
            {
                // 优先使用Redis缓存中的AccessToken
                var cachedAccessToken = await GetCachedBackendAccessTokenAsync(cacheKey);
                if (!string.IsNullOrEmpty(cachedAccessToken))
                {
                    return cachedAccessToken;
                }
            }
            // A cache miss reaches this point. The semaphore lets one refresh per organization run
            // at a time inside this process; callers for other organizations are not blocked.
            var refreshLock = GetOrCreateRefreshLock(orgId);
            // Cancellation while waiting throws before the lock is taken, so the finally block
            // never releases a semaphore that this call does not hold.
            await refreshLock.WaitAsync(cancellationToken);
            try
            {
                // 强制刷新或限定使用次数的短token不读取缓存，直接重新登录。
                if (!isForceRefresh && limitUseQty <= 0)
                {
                    // 双重检查：当前请求进入刷新锁前，可能已有并发请求刷新成功，此处再读一次Redis，避免重复登录。
                    var cachedAccessToken = await GetCachedBackendAccessTokenAsync(cacheKey);
                    if (!string.IsNullOrEmpty(cachedAccessToken))
                    {
                        return cachedAccessToken;
                    }
                }

                // 缓存无效后刷新AccessToken，并同步写入Redis缓存供后续请求复用。
                return await LoginBackendAccountAndCacheTokenAsync(orgId, cacheKey, limitUseQty, isForceRefresh, cancellationToken);
            }
            finally
            {
                // Release must come before TryRemoveIdleRefreshLock, because the idle check reads
                // CurrentCount == 1, which holds only once the semaphore has been released.
                refreshLock.Release();
                TryRemoveIdleRefreshLock(orgId, refreshLock);
            }
        }

        /// <summary>
        /// 获取组织级后台Token刷新锁
        /// </summary>
        internal static SemaphoreSlim GetOrCreateRefreshLock(Guid orgId)
        {
            // GetOrAdd gives every concurrent caller for the same orgId the same SemaphoreSlim(1,
            // 1) instance while it stays in the map, so at most one of them holds it.
            return BackendTokenRefreshLockMap.GetOrAdd(orgId, _ => new SemaphoreSlim(1, 1));
        }

        /// <summary>
        /// 释放锁后如果目标锁没有等待请求，则从静态Map中移除，避免无限制堆积无用锁对象
        /// </summary>
        internal static void TryRemoveIdleRefreshLock(Guid orgId, SemaphoreSlim refreshLock)
        {
            // A count of 1 means no caller currently holds the semaphore.
            if (refreshLock.CurrentCount == 1)
            {
                // The key-value overload removes the entry only when orgId still maps to this same
                // semaphore, so a newer lock added for the org is left in place.
                BackendTokenRefreshLockMap.TryRemove(new KeyValuePair<Guid, SemaphoreSlim>(orgId, refreshLock));
            }
        }

        /// <summary>
        /// 获取Redis缓存中的后台AccessToken
        /// </summary>
        private async Task<string> GetCachedBackendAccessTokenAsync(string cacheKey)
        {
            // Yields null or empty on a miss; both callers treat either as "no token" and go on to
            // log in.
            return await _redisClient.GetAsync<string>(cacheKey);
        }

        /// <summary>
        /// 判断登录结果是否命中认证服务的并发现有会话拒绝
        /// </summary>
        internal static bool IsConcurrentLoginReject(bool success, object code, string message)
        {
            // A failure counts as a concurrent-login reject when its code equals OtherError or its
            // message contains the keyword. Both conditions require success to be false, so a
            // successful result never matches.
            return !success
                && (Convert.ToInt32(code) == Convert.ToInt32(LOGIN_CONCURRENT_REJECT_CODE)
                    || (message != null && message.Contains(LOGIN_CONCURRENT_REJECT_KEYWORD)));
        }

        /// <summary>
        /// 判断登录结果是否需要按并发现有会话拒绝策略重试
        /// </summary>
        internal static bool ShouldRetryBackendLogin(bool success, object code, string message, int retryCount)
        {
            // retryCount starts at 0, so retries happen for counts 0, 1 and 2. A fourth reject, at
            // count 3, is no longer retried, which allows four login attempts in all.
            return retryCount < BACKEND_LOGIN_CONCURRENT_RETRY_MAX_COUNT && IsConcurrentLoginReject(success, code, message);
        }

        /// <summary>
        /// 登录后台账号并将AccessToken写入Redis
        /// </summary>
        private async Task<string> LoginBackendAccountAndCacheTokenAsync(Guid orgId, string cacheKey, int limitUseQty, bool isForceRefresh, CancellationToken cancellationToken)
        {
            // Login always goes to auth/login on the service gateway domain, whatever domain the
            // original request targeted.
            var loginUrl = GetUrl("auth/login", EnumDomain.ServiceGateWayDomain);
            // Reads the login name and password of the org's employee flagged is_backend=1 and
            // status=1; the anonymous objects give the row's shape and bind @orgId.
            var employee = await _opRepository.SqlFirstOrDefaultAnonymousTypeAsync(@"SELECT login_name,pass_word FROM u_org_employee WHERE org_id=@orgId AND is_backend=1 AND status=1 ", new { login_name = "", pass_word = "" }, new { orgId });
            if (employee == null)
            {
                throw new ArgumentException($"[{orgId}]未找到后台账号");
            }

            // The loop has no exit condition of its own: it leaves only by returning a token or by
            // throwing when ShouldRetryBackendLogin returns false.
            for (var retryCount = 0; ; retryCount++)
            {
                // logContent is false so that neither the credentials in the request body nor the
                // token in the response is written to the log. Data is dynamic, so access_token
                // and expires_in are read by name at run time.
                var result = await InternalPostAsync<dynamic>(orgId, loginUrl, new
                {
                    loginName = employee.login_name,
                    passWord = employee.pass_word,
                    customerId = (long?)null,
                    single = true,
                    limitUseQty
                }, cancellationToken: cancellationToken, logContent: false);
                if (result == null)
                {
                    throw new ELROLINException("响应为空");
                }

                if (result.Success)
                {
                    var accessToken = Convert.ToString(result.Data.access_token);
                    // The token is cached for expires_in minus 10 seconds, with a floor of 1. For
                    // expires_in = 7200 it is cached 7190 seconds; for expires_in = 5 the result 5
                    // − 10 = −5 is raised to 1.
                    var tokenCacheSeconds = Math.Max(ACCESS_TOKEN_MIN_CACHE_SECONDS, Convert.ToInt32(result.Data.expires_in.ToString()) - ACCESS_TOKEN_EXPIRE_SAFETY_SECONDS);
                    _logger.LogInformation($"[{orgId}]获取后台AccessToken成功");
                    // 后台账号开启单会话登录后，每次登录都会刷新服务端有效token。
                    // 这里使用Redis缓存过期时间减少安全边际，避免请求命中临界点时服务端判定token已失效；设置后等待写入完成，避免并发请求短暂读到旧token或空缓存。
                    // A limited-use token belongs to its caller alone and is not cached for later
                    // requests.
                    if (limitUseQty <= 0)
                    {
                        // The write is awaited before the token is returned, so the next caller
                        // that gets the lock finds the new value in Redis.
                        await _redisClient.SetAsync(cacheKey, accessToken, tokenCacheSeconds);
                    }
                    return accessToken;
                }

                // A failure that is not a concurrent reject, or a reject after the retry budget is
                // used up, ends the loop with the service's message.
                if (!ShouldRetryBackendLogin(result.Success, result.Code, result.Message, retryCount))
                {
                    throw new ELROLINException($"登录失败，{result.Message}");
                }

                _logger.LogInformation("[{OrgId}]后台账号登录被并发拒绝，第{RetryCount}次重试", orgId, retryCount + 1);
                // The wait gives the auth service time to expire the previous session;
                // cancellation during the wait throws and leaves the loop.
                await Task.Delay(BACKEND_LOGIN_CONCURRENT_RETRY_DELAY_MS, cancellationToken);

                // After the wait, a cacheable request checks Redis again. A token written
                // meanwhile by a caller outside this process's lock, such as another process
                // sharing the cache, is reused instead of logging in again.
                if (!isForceRefresh && limitUseQty == 0)
                {
                    var accessTokenAfterRetry = await GetCachedBackendAccessTokenAsync(cacheKey);
                    if (!string.IsNullOrEmpty(accessTokenAfterRetry))
                    {
                        return accessTokenAfterRetry;
                    }
                }
            }
        }

        #endregion

        #region Shared Helper Methods

        /// <summary>
        /// 发送POST请求，调用平台API接口
        /// </summary>
        private async Task<CallResult<T>> InternalPostAsync<T>(Guid orgId, string url, object param, string token = "", Action<HttpRequestHeaders> setHeader = null, CancellationToken cancellationToken = default, bool logContent = true)
        {
            // A null or whitespace body becomes a CallResult with Success false instead of null,
            // which the login loop's null check relies on.
            return DeserializeResponse<CallResult<T>>(await InternalPostAsync(orgId, url, param, token, setHeader, cancellationToken, logContent));
        }

        /// <summary>
        /// 发送POST请求，调用平台API接口
        /// </summary>
        private async Task<string> InternalPostAsync(Guid orgId, string url, object param, string token = "", Action<HttpRequestHeaders> setHeader = null, CancellationToken cancellationToken = default, bool logContent = true)
        {
            // 统一用Newtonsoft.Json序列化，确保DateTime等日期类型格式与认证服务一致
            var jsonString = JsonConvert.SerializeObject(param, RequestJsonSettings);
            // The using declaration disposes the request, and its content with it, when the method
            // returns.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(jsonString, Encoding.UTF8, "application/json")
            };
            // With logContent false only the URL is logged, so the serialized body stays out of
            // the log.
            var requestLog = logContent ? $"请求地址：{url},请求参数：{jsonString}" : $"请求地址：{url}";
            return await ExecuteRequestAsync(httpRequest, orgId, token, setHeader, requestLog, cancellationToken, logContent);
        }

        /// <summary>
        /// 发送GET请求，调用平台API接口
        /// </summary>
        private async Task<CallResult<T>> InternalGetAsync<T>(Guid orgId, string url, object param, string token = "", Action<HttpRequestHeaders> setHeader = null, CancellationToken cancellationToken = default)
        {
            return DeserializeResponse<CallResult<T>>(await InternalGetAsync(orgId, url, param, token, setHeader, cancellationToken));
        }

        /// <summary>
        /// 发送GET请求，调用平台API接口
        /// </summary>
        private async Task<string> InternalGetAsync(Guid orgId, string url, object param, string token = "", Action<HttpRequestHeaders> setHeader = null, CancellationToken cancellationToken = default)
        {
            // GET sends no body: param becomes the query string, and a null param leaves the URL
            // unchanged.
            var paramString = BuildQueryString(param);
            var requestUrl = string.IsNullOrEmpty(paramString) ? url : $"{url}?{paramString}";
            using var httpRequest = new HttpRequestMessage(HttpMethod.Get, requestUrl);
            return await ExecuteRequestAsync(httpRequest, orgId, token, setHeader, $"请求地址：{requestUrl}", cancellationToken);
        }

        /// <summary>
        /// 执行统一请求发送与日志记录
        /// </summary>
        private async Task<string> ExecuteRequestAsync(HttpRequestMessage httpRequest, Guid orgId, string token, Action<HttpRequestHeaders> setHeader, string requestLog, CancellationToken cancellationToken, bool logContent = true)
        {
            // Every request carries the organization ID in the customer ID header, whether or not
            // a token is supplied.
            httpRequest.Headers.Add(BRIVELIN_CUSTOMER_ID, orgId.ToString());
            AddAuthorizationHeader(httpRequest.Headers, token);
            // Custom headers are applied last, through TryAddWithoutValidation, which appends
            // values to any header of the same name already present.
            setHeader?.Invoke(httpRequest.Headers);

            // 生成日志追踪ID，用于关联请求日志和响应日志
            var traceId = Guid.NewGuid().ToString("N");
            _logger.LogInformation($"[{traceId}]{requestLog}");

            // A non-success HTTP status does not throw here: the body is read and returned, and
            // its status appears only in the log.
            using var httpResponse = await _httpClientFactory.CreateClient().SendAsync(httpRequest, cancellationToken);
            var responseJson = await httpResponse.Content.ReadAsStringAsync(cancellationToken);
            // When logContent is false the body is masked as "***"; the status code is still
            // logged.
            _logger.LogInformation($"[{traceId}]HTTP {(int)httpResponse.StatusCode} {httpResponse.StatusCode}，响应数据：{(logContent ? responseJson : "***")}");

            if (responseJson == null)
            {
                throw new ELROLINException("响应内容为空");
            }
            return responseJson;
        }

        /// <summary>
        /// 根据平台环境域名获取完整URL
        /// </summary>
        private string GetDomainConfigUrl(EnumDomain domain)
        {
            // The enum value's description names the config key, so a description D is read from
            // AppSettings:D.
            var domainKey = domain.ToDescription();
            var key = $"AppSettings:{domainKey}";
            var url = _configuration.GetSection(key)?.Value;
            // A missing or empty setting throws before any request is built.
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException($"站点配置URL未找到，请在appsettings.json中配置AppSettings:{domainKey}");
            }
            return url;
        }

        private static string BuildBackendTokenCacheKey(Guid orgId)
        {
            return $"{BACKEND_TOKEN_CACHE_KEY_PREFIX}:{orgId}";
        }

        /// <summary>
        /// 添加Authorization请求头，缺少Bearer前缀时自动补全
        /// </summary>
        private void AddAuthorizationHeader(HttpRequestHeaders headers, string token)
        {
            // Null or empty means no Authorization header at all, and the request still goes out
            // with only the customer ID header.
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            // The prefix check ignores case: "abc" becomes "Bearer abc", while "bearer abc" is
            // kept as given.
            if (!token.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                token = $"Bearer {token}";
            }
            headers.Add("Authorization", token);
        }

        /// <summary>
        /// 获取URL
        /// </summary>
        private string GetUrl(string url, EnumDomain? domain)
        {
            // A null domain defaults to the service gateway.
            domain ??= EnumDomain.ServiceGateWayDomain;
            // One leading slash is removed so that joining with "/" gives a single separator: with
            // base B, "/auth/login" and "auth/login" both yield B/auth/login.
            if (url.StartsWith("/"))
            {
                url = url.Remove(0, 1);
            }
            url = $"{GetDomainConfigUrl(domain.Value)}/{url}";
            return url;
        }

        /// <summary>
        /// 构建自定义请求头设置委托
        /// </summary>
        /// <param name="getCustomHeader">自定义请求头获取委托</param>
        private Action<HttpRequestHeaders> BuildSetHeader(Func<Dictionary<string, string>> getCustomHeader)
        {
            if (getCustomHeader == null)
            {
                return null;
            }
            // The caller's delegate is invoked when headers are applied, once per request, not
            // when this Action is built; a null dictionary adds nothing.
            return (headers) =>
            {
                var customHeader = getCustomHeader.Invoke();
                if (customHeader != null)
                {
                    foreach (var item in customHeader)
                    {
                        headers.TryAddWithoutValidation(item.Key, item.Value);
                    }
                }
            };
        }

        /// <summary>
        /// 将参数转换为查询字符串，并URL编码
        /// </summary>
        private static string BuildQueryString(object param)
        {
            if (param == null)
            {
                return string.Empty;
            }
            // Reflection reads every public property of the runtime type, so an anonymous object
            // works.
            var properties = param.GetType().GetProperties();
            // Values go through ToString and UrlEncode. For new { page = 1, name = "a b" } the
            // result is page=1&name=a+b, and a null value yields an empty value such as name=.
            var list = properties.Select(p => $"{p.Name}={HttpUtility.UrlEncode(p.GetValue(param)?.ToString())}").ToList();
            return string.Join("&", list);
        }

        /// <summary>
        /// 反序列化接口响应，空响应时返回统一失败结果
        /// </summary>
        private static TResult DeserializeResponse<TResult>(string responseJson) where TResult : class
        {
            if (!string.IsNullOrWhiteSpace(responseJson))
            {
                // 使用Newtonsoft.Json反序列化，日期格式与XJsonConvert服务端保持一致，
                // 根治 2026-02-26T12:20:05.000000+08:00 反序列化异常问题（DateTimeToUnixTimestamp）
                return JsonConvert.DeserializeObject<TResult>(responseJson);
            }

            // 远程接口可能返回空Body，当前上层方法都是CallResult语义，统一转换为失败结果，
            // 避免继续返回null导致调用侧直接使用result?.Success时出现空引用。
            var result = Activator.CreateInstance<TResult>();
            // Only results that are CallResult instances are marked failed; any other TResult is
            // returned as a fresh default instance.
            if (result is CallResult callResult)
            {
                callResult.Success = false;
                callResult.Message = "响应内容为空";
            }
            return result;
        }

        /// <summary>
        /// 在同步方法中复用异步请求实现。
        /// 这里统一集中保留ConfigureAwait(false).GetAwaiter().GetResult()，避免每个同步方法单独书写
        /// </summary>
        private static TResult RunSyncOverAsync<TResult>(Func<Task<TResult>> requestFunc)
        {
            // GetResult rethrows the task's original exception rather than an AggregateException,
            // so sync callers see the same exception types as async ones.
            return requestFunc().ConfigureAwait(false).GetAwaiter().GetResult();
        }
        #endregion
    }
}
