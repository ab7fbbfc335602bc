using ELROLIN.Core.Utilitys;
using System.Collections.Generic;

namespace ELROLIN.Common.Base.Models.Dtos.Pay
{
    /// <summary>
    /// 日汇总数据
    /// </summary>
    internal class CopoteDailySummaryData
    {
        /// <summary>
        /// 日期
        /// </summary>
        public string? Date { get; set; }

        /// <summary>
        /// 商户号
        /// </summary>
        public string? MerchantNo { get; set; }

        /// <summary>
        /// 终端汇总列表
        /// </summary>
        public List<CopoteTerminalSummary>? Terminals { get; set; }
    }

    /// <summary>
    /// 终端汇总
    /// </summary>
    internal class CopoteTerminalSummary
    {
        /// <summary>
        /// 终端号
        /// </summary>
        public string? TerminalCode { get; set; }

        /// <summary>
        /// 支付方式汇总列表
        /// </summary>
        public List<CopotePayMethodSummary>? PayMethods { get; set; }
    }

    /// <summary>
    /// 支付方式汇总
    /// </summary>
    internal class CopotePayMethodSummary
    {
        /// <summary>
        /// 支付方式
        /// </summary>
        public string? PayMethod { get; set; }

        /// <summary>
        /// 交易笔数
        /// </summary>
        public int TradeCount { get; set; }

        /// <summary>
        /// 退款笔数
        /// </summary>
        public int RefundCount { get; set; }

        /// <summary>
        /// 净额
        /// </summary>
        public decimal NetAmount { get; set; }
    }

    /// <summary>
    /// 支付输入参数
    /// </summary>
    public class PayOrderAsyncInputDto
    {
        /// <summary>
        /// 付款码
        /// </summary>
        [RequiredTrim]
        public string pay_code { get; set; }
        /// <summary>
        /// 支付金额
        /// </summary>
        [RequiredTrim]
        public decimal pay_amount { get; set; }

        /// <summary>
        /// 订单编号
        /// </summary>
        [RequiredTrim]
        public string order_no { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        [RequiredTrim]
        public string? remark { get; set; }

        /// <summary>
        /// 场景
        /// </summary>

        [RequiredTrim]
        public string scene { get; set; }

        /// <summary>
        /// ip地址
        /// </summary>
        [RequiredTrim]
        public string ip { get; set; }

        /// <summary>
        /// 扩展属性
        /// </summary>
        public Dictionary<string, object>? extend_attributes { get; set; }
        /// <summary>
        /// When true, the caller asks to wait for the final payment result instead of returning as
        /// soon as the order is submitted. How that wait is done is up to the code that reads this
        /// flag.
        /// </summary>
        public bool is_wait_pay_result { get; set; }
    }


}
