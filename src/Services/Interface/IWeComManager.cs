/*
 * Declares the WeCom API gateway for an organisation. It gets an access token, optionally forcing
 * a refresh, and calls an API path by HTTP method with optional URL parameters and request body.
 * Results come back as raw text, as a typed response, as an anonymous type, or from a file upload.
 * For the anonymous-type and upload calls, the anonymousObj argument lets the compiler infer T.
 */
using ELROLIN.Common.Base.Models.Dtos.WeCom;
using ELROLIN.Core.Dependency;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;
using System.Net.Http;

namespace ELROLIN.Common.Base.Services.Interface
{
    public interface IWeComManager : IDependency
    {
        Task<string> GetAccessTokenAsync(Guid orgId, bool isForceRefresh = false);

        /// <summary>
        /// Returns the response as a string. apiDescription defaults to empty.
        /// </summary>
        Task<string> ApiExecuteAsync(Guid orgId, string apiPath, HttpMethod httpMethod, string apiDescription = "",
            Dictionary<string, string> urlParamDic = null, object requestBody = null, bool isResponseThrowException = true);

        /// <summary>
        /// T must derive from WeComResponseBaseDto. isResponseThrowException defaults to true in
        /// every call overload.
        /// </summary>
        Task<T> ApiExecuteAsync<T>(Guid orgId, string apiPath, HttpMethod httpMethod, string apiDescription = "",
            Dictionary<string, string> urlParamDic = null, object requestBody = null, bool isResponseThrowException = true) where T : WeComResponseBaseDto;

        /// <summary>
        /// 匿名类型返序列化
        /// </summary>
        Task<T> ApiExecuteAsyncAnonymous<T>(Guid orgId, string apiPath, HttpMethod httpMethod,T anonymousObj ,string apiDescription = "",
            Dictionary<string, string> urlParamDic = null, object requestBody = null, bool isResponseThrowException = true);

        /// <summary>
        /// 上传文件到企业微信
        /// </summary>
        Task<T> UploadFileAsync<T>(Guid orgId, string apiPath, string fileName, string fieldName,
            byte[] bytes, T anonymousObj, Dictionary<string, string> urlParamDic = null, string apiDescription = "上传文件到企微");
    }
}
