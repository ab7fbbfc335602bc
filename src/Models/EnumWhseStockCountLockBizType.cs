/*
 * Four consecutive values from 1; no member is 0, so the default is unnamed.
 */
namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 库存锁的业务类型
    /// 把本单据的异动数量计入到库存锁里面，将来就能检验一个SKU当前还未执行的单据总异动量。
    /// </summary>
    public enum EnumWhseStockCountLockBizType
    {
        调拨出库 = 1,
        业务出库 = 2,
        退货供应商 = 3,
        门店订数 = 4,
    }
}
