/*
 * Message severity enum; 中 (2) is PushInBoxBizMsg's default severity.
 */
namespace ELROLIN.Common.Base.Models
{
    public enum EnumSysMsgSeverity
    {
        中 = 2,
    }
}
