/*
 * Values 0 to 3 with Description text identical to each name; the default 0 is 空闲待分配.
 */
using System.ComponentModel;

namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 许权码状态
    /// </summary>
    public enum EnumWeComLicenseCodeStatus
    {
        [Description("空闲待分配")]
        空闲待分配 = 0,
        [Description("已激活生效")]
        已激活生效 = 1,
        [Description("已过期")]
        已过期 = 2,
        [Description("已退款作废")]
        已退款作废 = 3
    }
}
