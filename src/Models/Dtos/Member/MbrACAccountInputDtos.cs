using ELROLIN.Core.Utilitys;
using Newtonsoft.Json;

namespace ELROLIN.Common.Base.Models.Dtos.Member
{
    /// <summary>
    /// 电子账户余额变更
    /// </summary>
    public class EwalletBalanceChangeInputDto
    {
        /// <summary>
        /// 用户id
        /// </summary>
        [RequiredTrim]
        public long user_id { get; set; }
        /// <summary>
        /// 门店id
        /// </summary>
        public long store_id { get; set; }

        /// <summary>
        /// 业务单号（订单编号、退款编号...）
        /// </summary>
        public string? biz_no { get; set; }

        /// <summary>
        /// 业务id
        /// </summary>
        public long biz_id { get; set; }
        /// <summary>
        /// 业务类型
        /// </summary>
        public int biz_type { get; set; }

        /// <summary>
        /// 交易来源
        /// </summary>
        public int trade_source { get; set; }

        /// <summary>
        /// 交易单号
        /// </summary>
        public string? trade_no { get; set; }
        /// <summary>
        /// 交易类型
        /// </summary>
        public EnumUpdateMbrACAccountTradeType trade_type { get; set; }

        /// <summary>
        /// 操作金额
        /// </summary>
        public decimal pay_amount { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string? remarks { get; set; }
        /// <summary>
        /// 是否推送分账更新通知
        /// </summary>
        public bool is_notify_vc_balance_change { get; set; } = true;

        /// <summary>
        /// 凭证图像路径
        /// </summary>
        public string? cert_img_path { get; set; }




    }


    /// <summary>
    /// 转账V1输入
    /// </summary>
    public class EWalletTransferBalanceV1InputDto
    {
        /// <summary>
        /// 用户id
        /// </summary>
        [RequiredTrim]
        public long user_id { get; set; }
        /// <summary>
        /// 门店id
        /// </summary>
        [RequiredTrim]
        public long store_id { get; set; }

        /// <summary>
        /// 交易来源
        /// </summary>
        [RequiredTrim]
        public int trade_source { get; set; }

        /// <summary>
        /// 操作金额
        /// </summary>
        [RequiredTrim]
        public decimal pay_amount { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string? remarks { get; set; }
        /// <summary>
        /// 凭证图像路径
        /// </summary>
        public string? cert_img_path { get; set; }

        /// <summary>
        /// 转账类型
        /// </summary>
        [RequiredTrim]
        public int transfer_type { get; set; }

        /// <summary>
        /// 转账给哪个用户
        /// </summary>
        public long? to_user_id { get; set; }
    }
}
