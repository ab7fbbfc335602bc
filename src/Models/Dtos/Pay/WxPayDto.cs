using ELROLIN.Core.Utilitys;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ELROLIN.Common.Base.Models.Dtos.Pay
{
    /// <summary>
    /// 微信jspay输入
    /// </summary>
    public class WxJSAPIPayInputDto
    {
        /// <summary>
        /// 订单编号
        /// </summary>
        [RequiredTrim]
        public string order_no { get; set; }
        /// <summary>
        /// 支付金额
        /// </summary>
        [RequiredTrim]
        public decimal pay_amount { get; set; }

        /// <summary>
        /// 公众号appid
        /// </summary>
        [RequiredTrim]
        public string app_id { get; set; }
        /// <summary>
        /// openid
        /// </summary>
        [RequiredTrim]
        public string open_id { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string? remark { get; set; }
        /// <summary>
        /// 回调地址
        /// </summary>
        public string? notify_url { get; set; }
        /// <summary>
        /// 跳转地址
        /// </summary>
        public string? return_url { get; set; }
        /// <summary>
        /// 扩展参数
        /// </summary>
        public Dictionary<string, string>? extend_attributes { get; set; }
    }

    /// <summary>
    ///  微信jspay输出
    /// </summary>
    public class WxJSAPIPayOutputDto
    {
        /// <summary>
        /// 支付方式
        /// </summary>

        public string payMode { get; set; }
        /// <summary>
        /// Used together with payMode. The other fields stay null when the pay mode does not need
        /// them.
        /// </summary>
        public string url { get; set; }

        /// <summary>
        /// 时间戳
        /// </summary>
        public string? timeStamp { get; set; }
        /// <summary>
        /// prepay_id
        /// </summary>
        public string? package { get; set; }

        /// <summary>
        /// 签名
        /// </summary>
        public string? paySign { get; set; }

        /// <summary>
        /// appid
        /// </summary>
        public string? appId { get; set; }

        /// <summary>
        /// 签名类型
        /// </summary>
        public string? signType { get; set; }

        /// <summary>
        /// 随机数
        /// </summary>
        public string? nonceStr { get; set; }
    }

    /// <summary>
    /// 微信小程序下单输入
    /// </summary>
    public class WxMiniProgramUnifiedOrderAsyncInputDto
    {
        /// <summary>
        /// 订单编号
        /// </summary>
        [RequiredTrim]
        public string order_no { get; set; }
        /// <summary>
        /// 支付金额
        /// </summary>
        [RequiredTrim]
        public decimal pay_amount { get; set; }

        /// <summary>
        /// 小程序appid
        /// </summary>
        [RequiredTrim]
        public string app_id { get; set; }
        /// <summary>
        /// openid
        /// </summary>
        [RequiredTrim]
        public string open_id { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string? remark { get; set; }
        /// <summary>
        /// 回调地址
        /// </summary>
        public string? notify_url { get; set; }
        /// <summary>
        /// 扩展参数
        /// </summary>
        public Dictionary<string, string>? extend_attributes { get; set; }
    }

    /// <summary>
    /// 微信小程序下单输出
    /// </summary>
    public class WxMiniProgramUnifiedOrderAsyncOutputDto
    {
        /// <summary>
        /// 时间戳
        /// </summary>
        [JsonProperty("timeStamp")]
        public string timeStamp { get; set; }
        /// <summary>
        /// prepay_id
        /// </summary>
        public string package { get; set; }
        /// <summary>
        /// 签名
        /// </summary>
        public string paySign { get; set; }
        /// <summary>
        /// 小程序appid
        /// </summary>
        public string? appId { get; set; }
        /// <summary>
        /// 签名类型
        /// </summary>
        [JsonProperty("signType")]
        public string signType { get; set; }
        /// <summary>
        /// 随机字符串
        /// </summary>
        [JsonProperty("nonceStr")]
        public string? nonceStr { get; set; }

        /// <summary>
        /// Return and result codes are reported in two layers. A reply can pass at the return level
        /// and still fail at the result level, so check both before using the signing fields.
        /// </summary>
        public string? return_code { get; set; }

        public string? result_code { get; set; }
    }
}
