namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 退款查询结果状态.用于统一业务层判定语义,屏蔽不同支付通道返回格式差异
    /// </summary>
    public enum EnumPayRefundResultState
    {
        /// <summary>
        /// 未知.通讯超时/请求异常,无法判断远端状态,由复查兜底
        /// </summary>
        Unknown = 0,
        /// <summary>
        /// 退款成功.对应业务可入账
        /// </summary>
        Success = 1,
        /// <summary>
        /// 退款处理中.继续轮询
        /// </summary>
        Refunding = 2,
        /// <summary>
        /// 退款失败
        /// </summary>
        Fail = 3,
        /// <summary>
        /// 渠道侧不存在该退款单,由复查链路兜底
        /// </summary>
        NotFound = 4,
    }
}
