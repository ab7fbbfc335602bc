using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Base.Models.Entitys.Member
{
    /// <summary>
    /// 用户资金流水表
    /// </summary>
    [Serializable]
    [Table("tb_user_funds_flow")]
    public class UserFundsFlow : EntityBase
    {
        /// <summary>
        /// 用户Id
        /// </summary>
        public long user_id { get; set; }

        /// <summary>
        /// 金额
        /// </summary>
        public decimal amount { get; set; }

        /// <summary>
        /// 交易类型(收入、支出) 参见 EnumTradeType
        /// </summary>
        public int trade_type { get; set; }

        /// <summary>
        /// 余额
        /// </summary>
        public decimal balance { get; set; }

        /// <summary>
        /// 业务类型(采购充值、采退、采购扣款、消耗返还、采销大使激励费、解冻、奖励、颜值金支付、颜值金津贴、取消保险) 参见 EnumTradeBizType
        /// </summary>
        public int biz_type { get; set; }

        /// <summary>
        /// 业务Id
        /// </summary>
        public long biz_id { get; set; }

        /// <summary>
        /// 单据流水号
        /// </summary>
        public string? serial_no { get; set; }

        /// <summary>
        /// 交易单号
        /// </summary>
        public string trade_no { get; set; }

        /// <summary>
        /// 订单Id
        /// </summary>
        public string order_no { get; set; }

        /// <summary>
        /// 支付方式参见 PayMethod
        /// </summary>
        public int pay_method { get; set; }

        /// <summary>
        /// 是否冻结/冻结中
        /// </summary>
        public bool is_freeze { get; set; }

        /// <summary>
        /// 是否启用/发生
        /// </summary>
        public bool is_enable { get; set; }

        /// <summary>
        /// 交易来源
        /// </summary>
        public int trade_source { get; set; }


        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime created_date { get; set; }

        /// <summary>
        /// 门店Id
        /// </summary>
        public long store_id { get; set; }
    }

}
