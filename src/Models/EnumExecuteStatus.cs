namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 执行状态
    /// </summary>
    public enum EnumExecuteStatus
    {
        /// <summary>
        /// 执行完成
        /// </summary>
        [System.ComponentModel.Description("执行完成")]
        Executed = 1,
        /// <summary>
        /// 执行出错
        /// </summary>
        [System.ComponentModel.Description("执行出错")]
        Error = 99,
    }
}
