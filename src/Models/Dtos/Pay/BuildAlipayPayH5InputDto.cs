using ELROLIN.Core.Utilitys;
using System.Collections.Generic;

namespace ELROLIN.Common.Base.Models.Dtos.Pay
{
    /// <summary>
    /// 支付宝Wap支付输入
    /// </summary>
    public class BuildAlipayPayH5InputDto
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
        /// 订单名称
        /// </summary>
        public string? remark { get; set; }

        /// <summary>
        /// 异步通知地址
        /// </summary>
        [RequiredTrim]
        public string notify_url { get; set; }

        /// <summary>
        /// 跳转地址
        /// </summary>
        [RequiredTrim]
        public string return_url { get; set; }

        /// <summary>
        /// 扩展属性
        /// </summary>
        public Dictionary<string, string>? extend_attributes { get; set; }
    }
}
