/*
 * Declares retrieval of an organisation's WeCom corp token, wrapped in a CallResult, with an
 * optional forced refresh.
 */
using ELROLIN.Core.Domain;
using ELROLIN.Core.Dependency;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ELROLIN.Common.Base.Services.Interface
{
    public interface IWeComTokenProvider : IDependency
    {
        Task<CallResult<string>> GetCorpTokenAsync(Guid orgId, bool isForceRefresh = false);
    }
}
