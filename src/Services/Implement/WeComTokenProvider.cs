/*
 * Supplies a WeCom access token per organisation. It reads the first undeleted WeComApp corp
 * account through IOtherRepository. It returns the token cached in Redis under WeComToken:{orgId}
 * unless a refresh is forced or nothing is cached. Otherwise it calls gettoken with the account's
 * corp id and secret and caches the new token slightly shorter than its stated lifetime. Failures
 * come back as failed CallResults, which WeComManager turns into exceptions.
 */
using CSRedis;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Dtos.WeCom;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace ELROLIN.Common.Base.Services.Implement
{
    /// <summary>
    /// 企微应用AccessToken提供者：读取组织的企微应用账号，Token缓存至Redis，过期或强制刷新时重新获取。
    /// </summary>
    public class WeComTokenProvider : IWeComTokenProvider, IDependency
    {
        /// <summary>
        /// 企微AccessToken Redis缓存Key前缀
        /// </summary>
        private const string WECOM_TOKEN_CACHE_KEY_PREFIX = "WeComToken";

        /// <summary>
        /// AccessToken过期提前保护秒数，与后台Token缓存一致
        /// </summary>
        private const int ACCESS_TOKEN_EXPIRE_SAFETY_SECONDS = 10;

        private readonly IOtherRepository<SysCorpAccount, long> _sysCorpAccountRepository;
        private readonly CSRedisClient _redisClient;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _configuration;
        private readonly ILogger<WeComTokenProvider> _logger;

        public WeComTokenProvider(IOtherRepository<SysCorpAccount, long> sysCorpAccountRepository, CSRedisClient redisClient,
            IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<WeComTokenProvider> logger)
        {
            _sysCorpAccountRepository = sysCorpAccountRepository;
            _redisClient = redisClient;
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
            _logger = logger;
        }

        public async Task<CallResult<string>> GetCorpTokenAsync(Guid orgId, bool isForceRefresh = false)
        {
            // The query has no orgId condition; the account comes from whatever database the
            // injected repository reads, and the first match is taken.
            var account = await _sysCorpAccountRepository.AsNoTracking()
                .FirstOrDefaultAsync(x => x.type == EnumSysCorpAccountType.WeComApp && !x.is_delete);
            if (account == null)
            {
                return CallResult<string>.Fail($"[{orgId}]未找到企微应用账号");
            }

            var cacheKey = $"{WECOM_TOKEN_CACHE_KEY_PREFIX}:{orgId}";
            if (!isForceRefresh)
            {
                // An empty cached string counts as missing and leads to a new gettoken call.
                var cachedToken = await _redisClient.GetAsync<string>(cacheKey);
                if (!string.IsNullOrEmpty(cachedToken))
                {
                    return CallResult.Ok(cachedToken);
                }
            }

            // Corp id and secret are escaped, so reserved characters in them cannot break the
            // query string.
            var url = $"{WeComManager.GetApiDomain(_configuration)}/cgi-bin/gettoken?corpid={Uri.EscapeDataString(account.wecom_corp_id)}&corpsecret={Uri.EscapeDataString(account.wecom_agent_secret)}";
            var responseJson = await _httpClientFactory.CreateClient().GetStringAsync(url);
            var response = JsonConvert.DeserializeObject<WeComGetTokenResponseDto>(responseJson);
            // An empty body deserializes to null and is reported as a failure, logging the raw
            // response.
            if (response == null || !response.is_success)
            {
                _logger.LogWarning($"[{orgId}]获取企微AccessToken失败：{responseJson}");
                return CallResult<string>.Fail($"获取企微AccessToken失败：{response?.errmsg}");
            }

            // TTL in seconds is expires_in minus 10, with a floor of 1: 7200 gives 7190, and 5
            // gives 1 instead of a zero or negative expiry.
            await _redisClient.SetAsync(cacheKey, response.access_token, Math.Max(1, response.expires_in - ACCESS_TOKEN_EXPIRE_SAFETY_SECONDS));
            return CallResult.Ok(response.access_token);
        }
    }
}
