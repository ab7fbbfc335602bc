using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Base.Models.Entitys.Market
{
    /// <summary>
    /// 用户优惠券表
    /// </summary>
    [Serializable]
    [Table("tb_user_coupon")]
    public class UserCoupon : EntityBase
    {
        /// <summary>
        /// 用户Id
        /// </summary>
        public long? user_id { get; set; }
        /// <summary>
        /// 优惠券Id
        /// </summary>
        public long coupon_id { get; set; }
        /// <summary>
        /// 应用系统 1001.0001.0006	商城
        /// </summary>
        public int module { get; set; }
        /// <summary>
        /// 使用场景
        /// </summary>
        public string apply_scene { get; set; }
        /// <summary>
        /// 券类型 2现金
        /// </summary>
        public int type { get; set; }
        /// <summary>
        /// 营销活动Id
        /// </summary>
        public long activity_id { get; set; }
        /// <summary>
        /// 单据流水号
        /// </summary>
        public string serial_no { get; set; }
        /// <summary>
        /// 使用订单号
        /// </summary>
        public string use_order_no { get; set; }
        /// <summary>
        /// 是否使用
        /// </summary>
        public bool is_used { get; set; }
        /// <summary>
        /// 订单总价(备份订单总价)
        /// </summary>
        public decimal? order_total_amount { get; set; }
        /// <summary>
        /// 订单优惠券总金额(备份优惠券金额)
        /// </summary>
        public decimal? order_coupon_amount { get; set; }
        /// <summary>
        /// 备注
        /// </summary>
        public string remark { get; set; }
        /// <summary>
        /// 备用备注
        /// </summary>
        public string? remark1 { get; set; }
        /// <summary>
        /// 优惠券名称
        /// </summary>
        public string name { get; set; }
        /// <summary>
        /// 优惠券金额
        /// </summary>
        public decimal amount { get; set; }
        /// <summary>
        /// 满减金额
        /// </summary>
        public decimal full_amount { get; set; }
        /// <summary>
        /// 来源类型
        /// </summary>
        public int source_type { get; set; }
        /// <summary>
        /// 来源业务Id
        /// </summary>
        public long? source_biz_id { get; set; }
        /// <summary>
        /// 来源订单号
        /// </summary>
        public string source_order_no { get; set; }
        /// <summary>
        /// 有效开始日期
        /// </summary>
        public DateTime expiry_sdate { get; set; }
        /// <summary>
        /// 有效结束日期
        /// </summary>
        public DateTime expiry_edate { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime created_date { get; set; }
        /// <summary>
        /// 使用时间
        /// </summary>
        public DateTime? used_date { get; set; }
        /// <summary>
        /// 创建人Id
        /// </summary>
        public long created_user_id { get; set; }
        /// <summary>
        /// 创建人名称
        /// </summary>
        public string created_user_name { get; set; }
        /// <summary>
        /// 修改人Id
        /// </summary>
        public long? updated_user_id { get; set; }
        /// <summary>
        /// 修改人名称
        /// </summary>
        public string? updated_user_name { get; set; }
        /// <summary>
        /// 修改时间
        /// </summary>
        public DateTime? updated_date { get; set; }

       
        /// <summary>
        /// 核销备注
        /// </summary>
        public string? wirte_off_remark { get; set; }

        /// <summary>
        /// 优预所属门店Id
        /// </summary>
        public long? presort_store_id { get; set; }

    }
}
