/*
 * Contract for HTTP calls made on behalf of an organisation. Each Post or Get comes in three
 * result shapes, CallResult, CallResult<T> and plain string, and each has a synchronous and an
 * async form. All take orgId, url, param, an optional EnumDomain and a header factory. Only the
 * async forms take a CancellationToken.
 */
using ELROLIN.Common.Base.Models;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;

namespace ELROLIN.Common.Base.Services.Interface
{
    public interface IAPIRequestManager : IDependency
    {
        /// <summary>
        /// Post and Get also take a token string that defaults to empty, while SendRequest has no
        /// token parameter and instead takes the HTTP method.
        /// </summary>
        CallResult Post(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null);
        /// <summary>
        /// CallResult&lt;T&gt; adds Data to Success, Code and Message, so callers check Success
        /// before reading Data.
        /// </summary>
        CallResult<T> Post<T>(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null);
        /// <summary>
        /// The Raw forms return a string rather than a CallResult, so no Success flag or Code comes
        /// back.
        /// </summary>
        string RawPost(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null);
        CallResult Get(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null);
        CallResult<T> Get<T>(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null);
        string RawGet(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null);
        /// <summary>
        /// Same choice of result shape as Post and Get, with the HttpMethod supplied by the caller.
        /// </summary>
        CallResult<T> SendRequest<T>(HttpMethod httpMethod, Guid orgId, string url, object param, EnumDomain? domain = null, Func<Dictionary<string, string>> getCustomHeader = null);
        string SendRequest(HttpMethod httpMethod, Guid orgId, string url, object param, EnumDomain? domain = null, Func<Dictionary<string, string>> getCustomHeader = null);
        /// <summary>
        /// limitUseQty defaults to 0 and isForceRefresh to false.
        /// </summary>
        string GetBackendAccessToken(Guid orgId, int limitUseQty = 0, bool isForceRefresh = false);
        /// <summary>
        /// The async forms repeat the synchronous ones parameter for parameter, adding only the
        /// CancellationToken, which defaults to none.
        /// </summary>
        Task<CallResult> PostAsync(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default);
        Task<CallResult<T>> PostAsync<T>(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default);
        Task<string> RawPostAsync(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default);
        Task<CallResult> GetAsync(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default);
        Task<CallResult<T>> GetAsync<T>(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default);
        Task<string> RawGetAsync(Guid orgId, string url, object param, EnumDomain? domain = null, string token = "", Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default);
        Task<CallResult<T>> SendRequestAsync<T>(HttpMethod httpMethod, Guid orgId, string url, object param, EnumDomain? domain = null, Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default);
        Task<string> SendRequestAsync(HttpMethod httpMethod, Guid orgId, string url, object param, EnumDomain? domain = null, Func<Dictionary<string, string>> getCustomHeader = null, CancellationToken cancellationToken = default);
        Task<string> GetBackendAccessTokenAsync(Guid orgId, int limitUseQty = 0, bool isForceRefresh = false, CancellationToken cancellationToken = default);
    }
}
