/*
 * Declares store warehouse stock operations. They total quantities for a set of products and check
 * the outcome of stock changes raised by a business source against the total taken before the
 * change. They also write stock change logs and query store stock counts by SKU ids. The check
 * comes in three overloads that share their trailing defaults: remark null, is_trans true and
 * logCreateTime null.
 */
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Dtos.WhseStock;
using ELROLIN.Common.Base.Models.Entitys.WhseStock;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Dependency;
using ELROLIN.EntityFrameworkCore.Repositories;
using System;
using System.Collections.Generic;

namespace ELROLIN.Common.Base.Services.Interface
{
    public interface IWhseStockManager : IDependency
    {
        /// <summary>
        /// 查询门店商品总量
        /// </summary>
        long GetCurrentWhseProductTotalNum(long store_id, IEnumerable<long> product_ids);
        /// <summary>
        /// 检查变化后的结果
        /// </summary>
        /// <param name="store_id"></param>
        /// <param name="change_before_total"></param>
        /// <param name="source_biz_type"></param>
        /// <param name="source_biz_no"></param>
        /// <param name="whse_stock_change_item_list"></param>
        /// <param name="remark">备注 为空时系统自动补充</param>
        ///  <param name="logCreateTime">日志写入时间 为空则使用系统时间</param>
        /// <param name="is_trans">是否跟随上下文（事务）操作；当前为添加，进行设置</param>
        /// <returns></returns>
        CallResult CheckBizChangeWhseStockResult(long store_id, long change_before_total, EnumWhseStockChangeSourceBizType source_biz_type, string source_biz_no, 
            IEnumerable<WhseStockChangeItemDto> whse_stock_change_item_list, string remark = null, bool is_trans = true, DateTime? logCreateTime = null);

        /// <summary>
        /// Single-item form of the check, for one change item under one source business number.
        /// </summary>
        CallResult CheckBizChangeWhseStockResult(long store_id, long change_before_total, EnumWhseStockChangeSourceBizType source_biz_type,
            string source_biz_no, WhseStockChangeItemDto whse_stock_change_item, string remark = null, bool is_trans = true, DateTime? logCreateTime = null);

        /// <summary>
        /// Batch form of the check. Each tuple pairs a source business number with its own list of
        /// change items. Several business documents can then be checked under one store, one source
        /// type and one before-change total.
        /// </summary>
        CallResult CheckBizChangeWhseStockResult(long store_id, long change_before_total, EnumWhseStockChangeSourceBizType source_biz_type,
            List<Tuple<string, List<WhseStockChangeItemDto>>> change_tuple_item_list,
            string remark = null, bool is_trans = true, DateTime? logCreateTime = null);

        /// <summary>
        /// 写入仓库变化日志
        /// </summary>
        void WriteWhseStockChangeLogs(List<WhseStockChangeLog> logList, bool is_tran = true);
        /// <summary>
        /// 根据skuid列表查询门店库存
        /// </summary>
        List<WhseStockCount> QueryStoreStockCountBySkuIds(QueryStockCountInputDto input_dto);
    }
}
