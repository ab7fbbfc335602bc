/*
 * Enum of e-wallet transfer kinds: 发起转账 is 1 and 转账 is 2.
 */
namespace ELROLIN.Common.Base.Models
{
    public enum EWalletTransferType
    {
        发起转账 = 1,
        转账 = 2,
    }
}
