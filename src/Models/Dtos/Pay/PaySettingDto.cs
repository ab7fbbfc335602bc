/*
 * Holds payment channel settings for one merchant terminal and the input for a refund request;
 * both are plain property bags with no logic.
 */
namespace ELROLIN.Common.Base.Models.Dtos.Pay
{
    public class PaySettingDto
    {

        /// <summary>
        /// 平台id
        /// </summary>
        public string? app_id { get; set; }
        /// <summary>
        /// 平台秘钥
        /// </summary>
        public string app_key { get; set; }

        /// <summary>
        /// 商户号
        /// </summary>
        public string merchant_code { get; set; }

        /// <summary>
        /// 商户终端号
        /// </summary>
        public string terminal_code { get; set; }

        /// <summary>
        /// 支付平台提供的终端号
        /// </summary>
        public string provider_terminal_code { get; set; }

        /// <summary>
        /// 通道商
        /// </summary>
        public string provider { get; set; }
        public string source_no { get; set; }
        /// <summary>
        /// terminal_is_enabled and base_is_enabled are separate flags, and nothing here combines
        /// them, so callers decide which must hold.
        /// </summary>
        public bool terminal_is_enabled { get; set; }
        public bool base_is_enabled { get; set; }
    }

    public class RefundOrderAsyncInputDto
    {
        /// <summary>
        /// order_no may be null, while refund_no is declared non-nullable.
        /// </summary>
        public string? order_no { get; set; }

        public string refund_no { get; set; }
        public decimal refund_amount { get; set; }

        /// <summary>
        /// 退款备注
        /// </summary>
        public string? refund_remark { get; set; }
    }
}
