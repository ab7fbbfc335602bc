/*
 * Values are +1 and -1, so the int value carries the sign.
 */
namespace ELROLIN.Common.Base.Models
{
    public enum EnumUpdateMbrACAccountTradeType
    {
        收入 = 1,
        支出 = -1,
    }
}
