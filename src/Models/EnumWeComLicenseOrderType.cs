/*
 * Only 1, 2, 5, 6 and 8 are named, leaving 0, 3, 4 and 7 unnamed; each Description repeats its
 * name.
 */
using System.ComponentModel;

namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 许权订单类型
    /// </summary>
    public enum EnumWeComLicenseOrderType
    {
        [Description("购买账号")]
        购买账号 =1,
        [Description("续期账号")]
        续期账号 = 2,
        [Description("版本付费迁移订单")]
        版本付费迁移订单 = 5,
        [Description("历史合同迁移订单")]
        历史合同迁移订单 = 6,
        [Description("多企业新购订单")]
        多企业新购订单 = 8
    }
   

}
