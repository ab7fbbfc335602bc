/*
 * Declares one rule computation that returns a nullable DateOnly from a SKU config and a category
 * deadline item. The first stock-in time, today's date and the SKU info are optional and default
 * to null, so callers may pass only the first two arguments.
 */
using ELROLIN.Common.Base.Models.Dtos.PurRetDeadline;
using ELROLIN.Common.Base.Models.Entitys.PurRetDeadline;
using ELROLIN.Core.Dependency;

namespace ELROLIN.Common.Base.Services.Interface
{
    public interface IBizRuleManager : IDependency
    {
        /// <summary>
        /// 计算单品退供期限逐步提示或自动日期
        /// 退供期限逐步提示总接口
        /// 1 总部商品查询和退货pda连上后的获取基础数据接口用，返回skuInfoList里的deadlineReturnDate优先使用byshelflifterm推算的日期
        /// </summary>
        /// <param name="config">配置参数</param>
        /// <param name="deadLineCatgItem">获取退货分类的期限配置</param>
        /// <param name="skuFirstTime">最先的一次库存入库时间</param>
        DateOnly? GetDeadlinePurRetAutoHandleDate(ReturnDeadLineSkuConfigTimeDto config, PurRetDeadlineCatg deadLineCatgItem, DateTime? skuFirstTime = null,DateOnly? todayDate=null,PurRetDeadlineSkuInfoDto? skuInfo = null);
    }
}
