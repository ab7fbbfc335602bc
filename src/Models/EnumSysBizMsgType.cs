/*
 * Business message types 0 to 5; the example's msgCate "公告需回复" matches member 1's name.
 */
namespace ELROLIN.Common.Base.Models
{
    public enum EnumSysBizMsgType
    {
        其他 = 0,
        公告需回复 = 1,
        存在待处理的新建主题指令 = 2,
        存在待处理的主题流转指令 = 3,
        门店取消已报订的订数 = 4,
        现金采购审核通过之后通知创建人 = 5,
    }
}
