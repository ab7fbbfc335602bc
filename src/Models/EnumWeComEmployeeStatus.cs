using System.ComponentModel;

namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 员工状态
    /// </summary>
    public enum EnumWeComEmployeeStatus
    {
        /// <summary>
        /// 已激活
        /// </summary>
        [Description("已激活")]
        已激活 = 1,
        /// <summary>
        /// 已禁用
        /// </summary>
        [Description("已禁用")]
        已禁用 = 2,
        /// <summary>
        /// 未激活
        /// </summary>
        [Description("未激活")]
        未激活 = 4,
        /// <summary>
        /// 退出企业
        /// </summary>
        [Description("退出企业")]
        退出企业 = 5,
        /// <summary>
        /// 不存在企微
        /// </summary>
        [Description("不存在企微")]
        不存在企微 = -99
    }
}
