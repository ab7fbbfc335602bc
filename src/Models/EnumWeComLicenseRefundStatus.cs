/*
 * Only two values, 1 and 2; with no 0 member, the default is unnamed.
 */
using System.ComponentModel;

namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 订单退款状态
    /// </summary>
    public enum EnumWeComLicenseRefundStatus
    {
        [Description("退款成功")]
        退款成功 = 1,
        [Description("退款被拒绝")]
        退款被拒绝 = 2
    }

}
