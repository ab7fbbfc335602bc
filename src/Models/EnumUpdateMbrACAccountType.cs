/*
 * Values 1 to 4 with no zero member; used by IMemberManager.UpdateMbrACAccount.
 */
namespace ELROLIN.Common.Base.Models
{
    public enum EnumUpdateMbrACAccountType
    {
        充值 = 1,
        消费 = 2,
        退货 = 3,
        转账 = 4,
    }
}
