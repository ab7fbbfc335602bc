/*
 * 试用期中 is 0 and the default, then 1 and 2; each Description matches its name.
 */
using System.ComponentModel;

namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 租户开通状态
    /// </summary>
    public enum EnumWeComOrgLicenseStatus
    {
        [Description("试用期中")]
        试用期中 = 0,
        [Description("正式生效")]
        正式生效 =1 ,
        [Description("已过期")]
        已过期 = 2
    }

}
