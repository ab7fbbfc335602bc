namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 退款状态。状态均为中文
    /// - 1-待退款。退款流程发起后的初始状态，表示待退款
    /// - 2-退款成功。已退款成功
    /// - 3-退款失败。已退款发生错误
    /// </summary>
    public enum EnumPayRefundStatus
    {
        /// <summary>
        /// Starts at 1, so 0 is not a valid status.
        /// </summary>
        待退款 = 1,
        退款成功 = 2,
        退款失败 = 3,
    }
}
