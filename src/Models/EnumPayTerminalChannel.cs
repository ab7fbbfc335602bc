namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 支付终端通道
    /// </summary>
    public enum EnumPayTerminalChannel
    {
        /// <summary>
        /// 1-B扫C [付款码]
        /// </summary>
        B扫C = 1,

        /// <summary>
        /// 2-H5与JSAPI [二维码,公众号]
        /// </summary>
        H5与JSAPI = 2, 
    }
}
