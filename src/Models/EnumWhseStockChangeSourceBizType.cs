/*
 * Values run from 1 through 35 without gaps, then 数值平衡调整 stands alone at 999. There is no 0
 * member, so default(EnumWhseStockChangeSourceBizType) matches no name.
 */
namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 库存异动来源业务类型(用于描述操作日志 业务类型列）对应所有使用了日志API的地方,将来增加一个功能就新增一个枚举类型
    /// </summary>
    public enum EnumWhseStockChangeSourceBizType
    {
        到货单审核 = 1,
        分拣差异 = 2,
        分拣差异作废 = 3,
        调拨出库单立即出库 = 4,
        调拨出库单收货前作废 = 5,
        调拨收货立即收货 = 6,
        调出差异少发调回 = 7,
        调出差异多发调出 = 8,
        业务入库审核 = 9,
        业务入库反审 = 10,
        业务出库审核 = 11,
        业务出库反审 = 12,
        负库存业务入库对冲处理 = 13,
        负库存卖错处理 = 14,
        负库存自动处理 = 15,
        POS销售 = 16,
        商城销售 = 17,
        批销审核 = 18,
        POS销售退货 = 19,
        商城销售退货 = 20,
        批销退货 = 21,
        供应商自动退货 = 22,
        供应商退货单审核 = 23,
        供应商退货单反审 = 24,
        整仓盘核 = 25,
        调架 = 26,
        强卖处理 = 27,
        调出差异多发核销 = 28,
        ERP小程序POS销售 = 29,
        ERP小程序POS销售退货 = 30,
        咖啡POS销售制作完成 = 31,
        线上咖啡销售制作完成 = 32,
        咖啡批销审核 = 33,
        咖啡业务出库 = 34,
        咖啡销售退货 = 35,
        /// <summary>
        /// Set apart at 999, leaving 36 through 998 unused.
        /// </summary>
        数值平衡调整 = 999,
    }
}
