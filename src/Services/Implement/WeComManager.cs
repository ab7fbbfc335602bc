/*
 * Calls WeCom server APIs on behalf of an organisation. Each call gets the org's access token from
 * IWeComTokenProvider. It then builds the URL from the configured API domain, or the public
 * default, adding access_token and URL-encoded parameters. The request goes out through an
 * IHttpClientFactory client, and the raw response is logged. ExecuteWithTokenAsync is the shared
 * path. If the first response carries a token-invalid error code, it gets a forcibly refreshed
 * token and sends once more; otherwise a non-success errcode becomes an ELROLINException when
 * requested. The JSON, typed, anonymous-type and multipart-upload entry points differ only in how
 * content is built and how the response text is deserialized.
 */
using ELROLIN.Common.Base.Models.Dtos.WeCom;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Text;
using System.Web;

namespace ELROLIN.Common.Base.Services.Implement
{
    /// <summary>
    /// 企微接口调用管理器：附加组织的AccessToken，Token无效或过期时强制刷新后重试一次。
    /// </summary>
    public class WeComManager : IWeComManager, IDependency
    {
        /// <summary>
        /// 企微接口地址配置Key，未配置时使用企微公网接口地址
        /// </summary>
        private const string WECOM_API_DOMAIN_KEY = "AppSettings:WeComApiDomain";
        private const string WECOM_API_DEFAULT_DOMAIN = "https://qyapi.weixin.qq.com";

        /// <summary>
        /// AccessToken无效或过期的错误码
        /// </summary>
        private static readonly int[] TOKEN_INVALID_ERR_CODES = { 40001, 40014, 42001 };

        private readonly IWeComTokenProvider _weComTokenProvider;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _configuration;
        private readonly ILogger<WeComManager> _logger;

        public WeComManager(IWeComTokenProvider weComTokenProvider, IHttpClientFactory httpClientFactory, IConfiguration configuration, ILogger<WeComManager> logger)
        {
            _weComTokenProvider = weComTokenProvider;
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
            _logger = logger;
        }

        internal static string GetApiDomain(IConfiguration configuration)
        {
            var domain = configuration[WECOM_API_DOMAIN_KEY];
            return (string.IsNullOrEmpty(domain) ? WECOM_API_DEFAULT_DOMAIN : domain).TrimEnd('/');
        }

        /// <summary>
        /// A failed provider result (no WeComApp account, or a failed gettoken call) is thrown as
        /// ELROLINException with the provider's message, so callers see failure as an exception.
        /// </summary>
        public async Task<string> GetAccessTokenAsync(Guid orgId, bool isForceRefresh = false)
        {
            var result = await _weComTokenProvider.GetCorpTokenAsync(orgId, isForceRefresh);
            if (!result.Success)
            {
                throw new ELROLINException(result.Message);
            }
            return result.Data;
        }

        public Task<string> ApiExecuteAsync(Guid orgId, string apiPath, HttpMethod httpMethod, string apiDescription = "",
            Dictionary<string, string> urlParamDic = null, object requestBody = null, bool isResponseThrowException = true)
        {
            // Content is passed as a factory because a retry needs a fresh HttpContent: disposing
            // the first HttpRequestMessage also disposes its content. A null body gives a request
            // with no content.
            return ExecuteWithTokenAsync(orgId, apiPath, httpMethod, apiDescription, urlParamDic, isResponseThrowException,
                () => requestBody == null ? null : new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json"));
        }

        /// <summary>
        /// 附加AccessToken发送请求，每次请求重新生成请求内容
        /// </summary>
        private async Task<string> ExecuteWithTokenAsync(Guid orgId, string apiPath, HttpMethod httpMethod, string apiDescription,
            Dictionary<string, string> urlParamDic, bool isResponseThrowException, Func<HttpContent> createContent)
        {
            // At most two passes: pass 0 may use the cached token and pass 1 forces a refresh. The
            // loop needs no exit condition because pass 1 always reaches a return or a throw.
            for (var retryCount = 0; ; retryCount++)
            {
                var token = await GetAccessTokenAsync(orgId, retryCount > 0);
                using var httpRequest = new HttpRequestMessage(httpMethod, BuildUrl(apiPath, token, urlParamDic)) { Content = createContent() };
                var responseJson = await SendAsync(httpRequest, apiDescription);
                // Parsed into the base DTO only to read errcode; the raw text is what gets
                // returned, for callers to deserialize into their own type. An empty body
                // deserializes to null, skips both checks and is returned as is.
                var response = JsonConvert.DeserializeObject<WeComResponseBaseDto>(responseJson);
                // Token无效或过期时强制刷新Token后重试一次
                if (retryCount == 0 && response != null && TOKEN_INVALID_ERR_CODES.Contains(response.errcode))
                {
                    // For example, errcode 42001 on pass 0 means refresh and resend; 42001 again
                    // on pass 1 falls through to the success check below.
                    continue;
                }
                // With isResponseThrowException false, a failed response is returned so the caller
                // can inspect errcode itself.
                if (isResponseThrowException && response != null && !response.is_success)
                {
                    throw new ELROLINException($"{apiDescription}失败：{response.errmsg}");
                }
                return responseJson;
            }
        }

        public async Task<T> ApiExecuteAsync<T>(Guid orgId, string apiPath, HttpMethod httpMethod, string apiDescription = "",
            Dictionary<string, string> urlParamDic = null, object requestBody = null, bool isResponseThrowException = true) where T : WeComResponseBaseDto
        {
            // T must derive from WeComResponseBaseDto, so the typed result still exposes errcode,
            // errmsg and is_success.
            return JsonConvert.DeserializeObject<T>(await ApiExecuteAsync(orgId, apiPath, httpMethod, apiDescription, urlParamDic, requestBody, isResponseThrowException));
        }

        public async Task<T> ApiExecuteAsyncAnonymous<T>(Guid orgId, string apiPath, HttpMethod httpMethod, T anonymousObj, string apiDescription = "",
            Dictionary<string, string> urlParamDic = null, object requestBody = null, bool isResponseThrowException = true)
        {
            return JsonConvert.DeserializeAnonymousType(await ApiExecuteAsync(orgId, apiPath, httpMethod, apiDescription, urlParamDic, requestBody, isResponseThrowException), anonymousObj);
        }

        /// <summary>
        /// Multipart upload: the bytes go as application/octet-stream under fieldName with
        /// fileName, and a non-success errcode always throws. The closure builds new content on
        /// each pass from the same byte array.
        /// </summary>
        public async Task<T> UploadFileAsync<T>(Guid orgId, string apiPath, string fileName, string fieldName,
            byte[] bytes, T anonymousObj, Dictionary<string, string> urlParamDic = null, string apiDescription = "上传文件到企微")
        {
            var responseJson = await ExecuteWithTokenAsync(orgId, apiPath, HttpMethod.Post, apiDescription, urlParamDic, true, () =>
            {
                var fileContent = new ByteArrayContent(bytes);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                return new MultipartFormDataContent { { fileContent, fieldName, fileName } };
            });
            return JsonConvert.DeserializeAnonymousType(responseJson, anonymousObj);
        }

        /// <summary>
        /// access_token comes first, then each urlParamDic entry with only its value URL-encoded;
        /// e.g. "/cgi-bin/user/get", token T, {userid: "a b"} gives
        /// "{domain}/cgi-bin/user/get?access_token=T&amp;userid=a+b".
        /// </summary>
        private string BuildUrl(string apiPath, string token, Dictionary<string, string> urlParamDic)
        {
            var query = new List<string> { $"access_token={HttpUtility.UrlEncode(token)}" };
            if (urlParamDic != null)
            {
                query.AddRange(urlParamDic.Select(x => $"{x.Key}={HttpUtility.UrlEncode(x.Value)}"));
            }
            return $"{GetApiDomain(_configuration)}/{apiPath.TrimStart('/')}?{string.Join("&", query)}";
        }

        private async Task<string> SendAsync(HttpRequestMessage httpRequest, string apiDescription)
        {
            // The HTTP status is only logged, never checked, so a non-2xx reply with a JSON body
            // is judged by its errcode alone.
            using var httpResponse = await _httpClientFactory.CreateClient().SendAsync(httpRequest);
            var responseJson = await httpResponse.Content.ReadAsStringAsync();
            _logger.LogInformation($"企微接口[{apiDescription}]HTTP {(int)httpResponse.StatusCode}，响应数据：{responseJson}");
            return responseJson;
        }
    }
}
