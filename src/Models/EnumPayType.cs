/*
 * Pay type enum with a single member, 电子钱包, fixed at 5.
 */
namespace ELROLIN.Common.Base.Models
{
    public enum EnumPayType
    {
        电子钱包 = 5,
    }
}
