using NLog.Time;
using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Base.Models.Entitys.Pay
{
    /// <summary>
    /// 门店支付日志
    /// </summary>
    [Serializable]
    [Table("tb_sto_pay_log")]
    public class StorePayLog : EntityBase
    {


        /// <summary>
        /// 所属门店Id
        /// </summary>
        public long store_id { get; set; }

        /// <summary>
        /// 商户号
        /// </summary>
        public string merchant_code { get; set; } = "";

        /// <summary>
        /// 终端号
        /// </summary>
        public string terminal_code { get; set; } = "";

        /// <summary>
        /// 供应商终端号
        /// </summary>
        public string provider_terminal_code { get; set; } = "";

        /// <summary>
        /// 支付金额 单位：分(单笔请求支付金额,在商户收银订单系统处理 refund_bill_no 这个参数在这里面生成的 金额范围(0， 800000000)单位：分)
        /// </summary>
        public int pay_amount { get; set; }

        /// <summary>
        /// 支付码(付款码 ，请求方通过扫描或其他途径等方式生成固定长度20位数字的字符串 条码支付需要支付授权码,取值类似：135202504210827042262，在店内扫码付产生的数据。example：20个字符)
        /// </summary>
        public string pay_code { get; set; }

        /// <summary>
        /// 支付业务单号
        /// </summary>
        public string pay_biz_no { get; set; }

        /// <summary>
        /// 源业务ID
        /// </summary>
        public string source_biz_no { get; set; } = "";

        /// <summary>
        /// 源业务备注
        /// </summary>
        public string source_biz_remark { get; set; } = "";

        /// <summary>
        /// 扩展参数(用于回传的参数（原文返回）)
        /// </summary>
        public string extern_param { get; set; } = "";

        /// <summary>
        /// 交易号(当流水不存在的情况下，会返回交易成功，所以如果需要查询交易流水状态，不要通过是否存在该交易号来判断。 当流水存在不传outBillNo，直接返回以前的记录 )
        /// </summary>
        public string transaction_id { get; set; } = "";

        /// <summary>
        /// 三方交易方名称
        /// </summary>
        public string? third_party_name { get; set; } = "";

        /// <summary>
        /// 第三方支付流水号
        /// </summary>
        public string? thirdparty_order_id { get; set; } = "";

        /// <summary>
        /// 第三方支付信息
        /// </summary>
        public string? thirdparty_pay_info { get; set; } = "";

        /// <summary>
        /// 第三方买家Id
        /// </summary>
        public string? thirdparty_buyer_id { get; set; } = "";

        /// <summary>
        /// 第三方买家姓名
        /// </summary>
        public string? thirdparty_buyer_name { get; set; } = "";

        /// <summary>
        /// 支付时间
        /// </summary>
        public DateTime create_time { get; set; }

        /// <summary>
        /// 支付状态 待确认、已完成、失败
        /// </summary>
        public EnumPayStatus status { get; set; }

        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime? update_time { get; set; }

        /// <summary>
        /// 失败原因
        /// </summary>
        public string? reason { get; set; }

    }


    /// <summary>
    /// 门店支付退款日志
    /// </summary>
    [Serializable]
    [Table("tb_sto_pay_refund_log")]
    public class StorePayRefundLog : EntityBase
    {

        /// <summary>
        /// 所属门店Id
        /// </summary>
        public long store_id { get; set; }

        /// <summary>
        /// 支付日志Id
        /// </summary>
        public long pay_log_id { get; set; }

        /// <summary>
        /// 退款序号
        /// </summary>
        [StringLength(50)]
        public string serial_number { get; set; } = "";

        /// <summary>
        /// 退款备注
        /// </summary>
        [StringLength(50)]
        public string refund_remark { get; set; } = "";

        /// <summary>
        /// 退款金额
        /// </summary>
        public int refund_amount { get; set; }

        /// <summary>
        /// 交易号
        /// </summary>
        public string transaction_id { get; set; }

        /// <summary>
        /// 支付时间
        /// </summary>
        public DateTime create_time { get; set; }


        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime? update_time { get; set; }

        /// <summary>
        /// 退款状态 待确认、已完成、失败
        /// </summary>
        public EnumPayRefundStatus refund_status { get; set; }

        /// <summary>
        /// 失败原因
        /// </summary>
        public string? reason { get; set; }

    }
}
