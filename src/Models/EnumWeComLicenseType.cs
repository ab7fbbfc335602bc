/*
 * 无许可 is 0 and the default, followed by 1 and 2; Descriptions repeat the names.
 */
using System.ComponentModel;

namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 许权类型
    /// </summary>
    public enum EnumWeComLicenseType
    {
        [Description("无许可")]
        无许可 = 0,
        [Description("基础账号")]
        基础账号 = 1,
        [Description("互通账号")]
        互通账号 = 2
    }
   

}
