/*
 * Values 0 to 2, each Description matching its name; the default is 0 (未激活).
 */
using System.ComponentModel;

namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 员工坐席状态
    /// </summary>
    public enum EnumWeComEmployeeLicenseStatus
    {

        [Description("未激活")]
        未激活 = 0,
        [Description("生效中")]
        生效中 = 1,
        [Description("已失效")]
        已失效 = 2
    }
}
