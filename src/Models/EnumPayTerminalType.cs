/*
 * 未配置 is 0 and so the default; values jump from 1 to 9.
 */
namespace ELROLIN.Common.Base.Models
{
    public enum EnumPayTerminalType
    {
        未配置 = 0,
        主终端 = 1,
        读享 = 9,
    }
}
