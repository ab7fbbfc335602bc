using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Base.Models.Entitys.Member
{
    /// <summary>
    /// 用户交易记录表
    /// </summary>
    [Serializable]
    [Table("tb_user_trade_record")]
    public class UserTradeRecord : EntityBase
    {
        /// <summary>
        /// 用户Id
        /// </summary>
        public long user_id { get; set; }

        /// <summary>
        /// 记录流水Id
        /// </summary>
        public long flow_id { get; set; }

        /// <summary>
        /// 订单号
        /// </summary>
        public string order_no { get; set; }

        /// <summary>
        /// 单据流水号
        /// </summary>
        public string serial_no { get; set; }

        /// <summary>
        /// 交易金额
        /// </summary>
        public decimal amount { get; set; }

        /// <summary>
        /// 交易类型
        /// </summary>
        public int trade_type { get; set; }

        /// <summary>
        /// 业务类型(采购充值、采退、采退补差、采购扣款、消耗返还、采销大使激励费、解冻、奖励、颜值金支付、颜值金支出、颜值金津贴、取消保险、采购单付款、采购单变更) 参见 EnumTradeBizType
        /// </summary>
        public int biz_type { get; set; }

        /// <summary>
        /// 支付方式
        /// </summary>
        public int pay_method { get; set; }

        /// <summary>
        /// 交易内容
        /// </summary>
        public string content { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime created_date { get; set; }

        /// <summary>
        /// 凭证
        /// </summary>
        public string? cert_img_path { get; set; }
    }

}
