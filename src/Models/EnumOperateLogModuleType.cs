/*
 * No member has value 0, so the default value is unnamed.
 */
namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 业务模块类型
    /// </summary>
    public enum EnumOperateLogModuleType
    {
        管理后台 = 1,
        UMP = 2,
        POS = 3,
        ERP小程序 = 4,
        Job = 5,
    }
}
