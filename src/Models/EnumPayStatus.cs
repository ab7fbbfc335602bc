namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 支付状态。状态均为中文
    /// - 1-待支付 支付流程发起后的初始状态，表示待支付
    /// - 2-支付中 发起了实际的支付，需要用户输入付款码付款的过程
    /// - 3-支付成功 已支付成功
    /// - 4-支付失败 已支付发生错误
    /// </summary>
    public enum EnumPayStatus
    {
        /// <summary>
        /// Values follow the order of the payment flow, from initiation to a final result.
        /// </summary>
        待支付 = 1,
        支付中 = 2,
        支付成功 = 3,
        支付失败 = 4,
    }
}
