using ELROLIN.Core.Utilitys;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;

namespace ELROLIN.Common.Base.Models.Dtos.Pay
{
    /// <summary>
    /// 查询支付异步输出
    /// </summary>
    public class QueryPayAsyncOutputDto
    {
        /// <summary>
        /// 支付是否成功
        /// </summary>
        public bool isPaySuccess => "TRADE_SUCCESS".Equals(orderStatus);
        /// <summary>
        /// 手机端确认中
        /// </summary>
        public bool isPayPending => "WAIT_BUYER_PAY".Equals(orderStatus);

        /// <summary>
        /// 订单状态
        /// </summary>
        public string? orderStatus { get; set; }
        /// <summary>
        /// 业务结果状态子码
        /// </summary>
        public string? queryResCode { get; set; }

        /// <summary>
        /// 支付返回的商户订单编号
        /// </summary>
        public string? merchantOrderId { get; set; }

        /// <summary>
        /// 支付返回的订单编号
        /// </summary>
        public string? orderId { get; set; }
    }

    /// <summary>
    /// Outcome of a remote refund query. The three flags are mutually exclusive because each tests
    /// refundState. Fail matches none of them, so a caller must check refundState directly to tell
    /// a failure from the default state.
    /// </summary>
    public class QueryRefundRemotePayAsyncOutputDto
    {
        /// <summary>
        /// 退款是否成功（保留老口径：一次退款终态成功）
        /// </summary>
        public bool isRefundSuccess => refundState == EnumPayRefundResultState.Success;
        /// <summary>
        /// 退款是否处理中（处理中包括 Refunding 与 Unknown）
        /// </summary>
        public bool isRefundPending => refundState == EnumPayRefundResultState.Refunding || refundState == EnumPayRefundResultState.Unknown;
        /// <summary>
        /// 退款是否不存在（仅在终态确认不存在时返回 true）
        /// </summary>
        public bool isRefundNotFound => refundState == EnumPayRefundResultState.NotFound;
        /// <summary>
        /// 退款结果状态
        /// </summary>
        public EnumPayRefundResultState refundState { get; set; }

        /// <summary>
        /// 错误码
        /// </summary>
        public string? errCode { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string? errMsg { get; set; }

        /// <summary>
        /// 业务单订单号
        /// </summary>
        public string? orderNo { get; set; }

        /// <summary>
        /// 第三方单订单号
        /// </summary>
        public string? refundOrderId { get; set; }

        /// <summary>
        /// 第三方平台退款订单号
        /// </summary>
        public string? platformRefundOrderId { get; set; }

        /// <summary>
        /// 退回金额
        /// </summary>
        public int sendBackAmount { get; set; }

        /// <summary>
        /// 退款日志id
        /// </summary>
        public long payRefundLogId { get; set; }
    }


    /// <summary>
    /// Remote payment query result. Payment counts as successful only when errCode is "SUCCESS" and
    /// status is "TRADE_SUCCESS". Both comparisons are ordinal and case-sensitive, and a null field
    /// gives false. totalAmount is decimal, while the refund DTOs use int amounts, so check the
    /// unit before comparing them.
    /// </summary>
    public class QueryRemotePayOutputDto
    {
        /// <summary>
        /// 支付是否成功
        /// </summary>
        public bool isPaySuccess => "SUCCESS".Equals(errCode) && "TRADE_SUCCESS".Equals(status);


        /// <summary>
        /// 错误码
        /// </summary>
        public string? errCode { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string? errMsg { get; set; }

        /// <summary>
        /// 订单状态
        /// </summary>
        public string? status { get; set; }

        /// <summary>
        /// 订单金额
        /// </summary>
        public decimal totalAmount { get; set; }

        /// <summary>
        /// 扩展参数
        /// </summary>
        public Dictionary<string, string>? externParam { get; set; }

        /// <summary>
        /// 订单编号
        /// </summary>
        public string? orderNo { get; set; }
        /// <summary>
        /// 支付宝单号
        /// </summary>
        public string? transactionId { get; set; }
    }

    /// <summary>
    /// Result of submitting a refund. Unknown counts as pending, not failed, so a caller should
    /// query again rather than retry the refund; retrying could refund twice. refundAmount is an
    /// int, unlike the decimal amounts on the input DTOs.
    /// </summary>
    public class RefundPayAsyncResultDto
    {
        /// <summary>
        /// 退款是否成功
        /// </summary>
        public bool isRefundSuccess => refundState == EnumPayRefundResultState.Success;

        /// <summary>
        /// 退款是否处理中（承接官方等处理中语义）
        /// </summary>
        public bool isRefundPending => refundState == EnumPayRefundResultState.Refunding || refundState == EnumPayRefundResultState.Unknown;

        /// <summary>
        /// 退款是否失败
        /// </summary>
        public bool isRefundFail => refundState == EnumPayRefundResultState.Fail;

        /// <summary>
        /// 退款结果状态
        /// </summary>
        public EnumPayRefundResultState refundState { get; set; }

        /// <summary>
        /// 退款日志id
        /// </summary>
        public long payRefundLogId { get; set; }

        /// <summary>
        /// 退款请求编号
        /// </summary>
        public string refundRequestId { get; set; }

        /// <summary>
        /// 订单编号
        /// </summary>
        public string? orderNo { get; set; }

        /// <summary>
        /// 退款金额
        /// </summary>
        public int refundAmount { get; set; }

        /// <summary>
        /// 第三方支付退款单号
        /// </summary>
        public string? channelRefundOrderId { get; set; }

        /// <summary>
        /// 第三方退款错误码
        /// </summary>
        public string? channelErrCode { get; set; }

        /// <summary>
        /// 第三方退款错误信息
        /// </summary>
        public string? channelErrMsg { get; set; }
    }

    /// <summary>
    /// Result of querying a refund by refundRequestId. The flags follow the same rules as the
    /// remote query result, and it has no failure flag, so Fail shows only through refundState.
    /// </summary>
    public class QueryRefundPayAsyncOutputDto
    {
        /// <summary>
        /// 退款是否成功（保留老口径：一次退款终态成功）
        /// </summary>
        public bool isRefundSuccess => refundState == EnumPayRefundResultState.Success;

        /// <summary>
        /// 退款是否处理中（处理中包括 Refunding 与 Unknown）
        /// </summary>
        public bool isRefundPending => refundState == EnumPayRefundResultState.Refunding || refundState == EnumPayRefundResultState.Unknown;

        /// <summary>
        /// 退款是否不存在（仅在终态确认不存在时返回 true）
        /// </summary>
        public bool isRefundNotFound => refundState == EnumPayRefundResultState.NotFound;

        /// <summary>
        /// 退款结果状态
        /// </summary>
        public EnumPayRefundResultState refundState { get; set; }

        /// <summary>
        /// 错误码
        /// </summary>
        public string? errCode { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string? errInfo { get; set; }

        /// <summary>
        /// 退款请求编号
        /// </summary>
        public string refundRequestId { get; set; }

        /// <summary>
        /// 本地退款流水号（三方支付平台退款订单号）
        /// </summary>
        public string? platformRefundOrderId { get; set; }

        /// <summary>
        /// 退款金额
        /// </summary>
        public int refundAmount { get; set; }

        /// <summary>
        /// 订单编号
        /// </summary>
        public string? orderNo { get; set; }

        /// <summary>
        /// 退款日志id
        /// </summary>
        public long payRefundLogId { get; set; }
    }

    /// <summary>
    /// 实时汇总报表第三方数据输出
    /// </summary>
    public class QueryRealTimeSummaryReportOutputDto
    {
        /// <summary>
        /// 汇总明细列表
        /// </summary>
        public List<QueryRealTimeSummaryReportItemDto> items { get; set; }

        /// <summary>
        /// 商户号
        /// </summary>
        public string? mchntNo { get; set; }

        /// <summary>
        /// 终端号
        /// </summary>
        public string? termNo { get; set; }

        /// <summary>
        /// 渠道名称
        /// </summary>
        public string? channelName { get; set; }
    }

    /// <summary>
    /// 实时汇总报表项
    /// </summary>
    public class QueryRealTimeSummaryReportItemDto
    {
        /// <summary>
        /// 交易类型
        /// </summary>
        public string transType { get; set; }

        /// <summary>
        /// 交易笔数
        /// </summary>
        public int transQty { get; set; }

        /// <summary>
        /// 交易金额
        /// </summary>
        public decimal transAmt { get; set; }
    }

    /// <summary>
    /// 上传支付宝刷卡商品输入
    /// </summary>
    public class UploadAlipayCodeAsyncInputDto
    {
        /// <summary>
        /// 订单编号
        /// </summary>
        [RequiredTrim]
        public string OrderNo { get; set; }

        /// <summary>
        /// 商户订单名称
        /// </summary>
        [RequiredTrim]
        public string MerchantName { get; set; }

        /// <summary>
        /// 明细
        /// </summary>
        [RequiredTrim]
        public List<UploadAlipayCodeAsyncItemDto> Items { get; set; }

    }

    /// <summary>
    /// 支付宝刷卡商品明细类
    /// </summary>
    public class UploadAlipayCodeAsyncItemDto
    {
        /// <summary>
        /// 条径条码
        /// </summary>
        [RequiredTrim]
        public string Barcode { get; set; }

        /// <summary>
        /// 数量
        /// </summary>
        [RequiredTrim]
        public int QuantityDec { get; set; }

        /// <summary>
        /// 商品ID
        /// </summary>
        [RequiredTrim]
        public string ItemId { get; set; }

        /// <summary>
        /// 商品名称
        /// </summary>
        [RequiredTrim]
        public string ItemName { get; set; }

        /// <summary>
        /// 预定义skuId
        /// </summary>
        [RequiredTrim]
        public string SkuId { get; set; }

        /// <summary>
        /// 总金额
        /// </summary>
        [RequiredTrim]
        public decimal SkuTotalPrice { get; set; }

        /// <summary>
        /// 单价
        /// </summary>
        [RequiredTrim]
        public decimal UnitPrice { get; set; }

    }
}
