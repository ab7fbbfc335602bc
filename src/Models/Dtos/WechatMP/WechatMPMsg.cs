using ELROLIN.Core.Utilitys;
using System.ComponentModel.DataAnnotations;

namespace ELROLIN.Common.Base.Models.Dtos.WechatMP
{
    /// <summary>
    /// 发送订阅消息输入
    /// </summary>
    public class SendSubscribeMsgAsyncInputDto
    {


        /// <summary>
        /// 用户openId
        /// </summary>
        [RequiredTrim]
        public string touser { get; set; }

        /// <summary>
        ///  订阅消息模板ID
        /// </summary>
        [RequiredTrim]
        public string template_id { get; set; }

        /// <summary>
        /// 跳转小程序页面路径
        /// </summary>
        public string? page { get; set; }

        /// <summary>
        /// 发送小程序版本
        /// </summary>
        public string? miniprogram_state { get; set; } = "";
        /// <summary>
        /// 语言
        /// </summary>
        public string lang { get; set; } = "zh_CN";

        /// <summary>
        /// 发送
        /// </summary>
        [RequiredTrim]
        public dynamic? data { get; set; }
    }

    /// <summary>
    /// 发送模板消息输入
    /// </summary>
    public class SendTemplateMsgAsyncInputDto
    {
        /// <summary>
        /// 接收者（用户）的 openid
        /// </summary>
        [RequiredTrim]
        public string? openId { get; set; }

        /// <summary>
        /// 所需下发的模板消息的id
        /// </summary>
        [RequiredTrim]
        public string? templateId { get; set; }

        /// <summary>
        /// 模板数据
        /// </summary>
        [RequiredTrim]
        public dynamic? data { get; set; }

        /// <summary>
        /// 模板跳转链接（海外帐号没有跳转能力）
        /// </summary>
        public string? url { get; set; }

        /// <summary>
        /// 跳小程序所需数据，不需跳小程序可不用传该数据
        /// </summary>
        public dynamic? miniprogram { get; set; }
    }
}
