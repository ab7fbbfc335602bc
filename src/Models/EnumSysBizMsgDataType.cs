using System.ComponentModel;

namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 业务消息数据类型
    /// </summary>
    public enum EnumSysBizMsgDataType
    {
        /// <summary>
        /// 链接
        /// </summary>
        [Description("链接")]
        链接 = 1,
        /// <summary>
        /// 表格行
        /// </summary>
        [Description("表格行")]
        表格行 = 2,
    }
}
