/*
 * Turns a message category string into EnumSysBizMsgType through a fixed table. Keys must match
 * exactly, and any other text, null or empty gives 其他.
 */
using ELROLIN.Common.Base.Models;

namespace ELROLIN.Common.Base.Helpers;


/// <summary>
/// 消息类型映射
/// </summary>
public static class SysBizMsgCateMapper
{
    /// <summary>
    /// 字符串类型映射字典
    /// </summary>
    private static readonly Dictionary<string, EnumSysBizMsgType> Mapping = new()
    {
        ["公告需回复"]    = EnumSysBizMsgType.公告需回复,
        ["主题新建指令"]  = EnumSysBizMsgType.存在待处理的新建主题指令,
        ["主题流转指令"]  = EnumSysBizMsgType.存在待处理的主题流转指令,
        ["门店取消订数提醒"] = EnumSysBizMsgType.门店取消已报订的订数,
        ["现金采购审核提醒"] = EnumSysBizMsgType.现金采购审核通过之后通知创建人,
    };

    /// <summary>
    /// 将字符串类型转为枚举类型
    /// </summary>
    /// <param name="msgCate">字符串类型（如"公告需回复"）</param>
    /// <returns>枚举类型结果</returns>
    public static EnumSysBizMsgType GetType(string? msgCate)
    {
        // TryGetValue on a Dictionary throws for a null key, so the null check is needed, not only
        // a shortcut.
        if (!string.IsNullOrEmpty(msgCate) && Mapping.TryGetValue(msgCate, out var result))
        {
            return result;
        }
        return EnumSysBizMsgType.其他;
    }
}
