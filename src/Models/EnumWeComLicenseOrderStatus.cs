/*
 * Order states numbered 0 through 7 without gaps, each with a Description equal to its name. The
 * default is 0 (待支付). The blank line does not detach the attribute from 退款成功.
 */
using System.ComponentModel;

namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 订单状态
    /// </summary>
    public enum EnumWeComLicenseOrderStatus
    {

        [Description("待支付")]
        待支付 = 0,
        [Description("已支付")]
        已支付 = 1,
        [Description("已取消")]
        已取消 = 2,
        [Description("未支付已过期")]
        未支付已过期 = 3,
        [Description("申请退款中")]
        申请退款中 = 4,
        [Description("退款成功")]

        退款成功 = 5,
        [Description("退款被拒绝")]
        退款被拒绝 = 6,
        [Description("订单已失效")]
        订单已失效 = 7
    }
}
