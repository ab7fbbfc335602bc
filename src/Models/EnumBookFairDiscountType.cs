namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 特殊专区职工优惠路由算法。
    /// </summary>
    public enum EnumBookFairDiscountType
    {
        /// <summary>
        /// 只取工号折扣
        /// </summary>
        只取工号折扣 = 1,
        /// <summary>
        /// 取最优的折扣：工号折扣与场内折扣取更小者
        /// </summary>
        单品最优 = 2,
    }
}
