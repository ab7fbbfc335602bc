/*
 * Member account transaction types for transfers: 转账发起 is 1, 转账支持 is 2.
 */
namespace ELROLIN.Common.Base.Models
{
    public enum EnumUpdateMbrACAccountTxnType
    {
        转账发起 = 1,
        转账支持 = 2,
    }
}
