/*
 * Each Description repeats its name; the default 0 is 未授权.
 */
using System.ComponentModel;

namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 企业微信高级功能授权状态
    /// </summary>
    public enum EnumWeComAuthStatus
    {

        [Description("未授权")]
        未授权 = 0,
        [Description("已授权")]
        已授权 = 1
    }
}
