/*
 * Checks that a business document's stock change really reached a store's warehouse stock table,
 * records one change log per document, and reads per-SKU stock counts with optional locked
 * quantities. The three CheckBizChangeWhseStockResult overloads all end in the list-of-tuples
 * version, which sums the requested changes, reads the affected stock rows, compares totals and
 * hands the logs to WriteWhseStockChangeLogs. QueryStoreStockCountBySkuIds unions in-store and
 * in-transit stock and, on request, attaches lock details built by the four private SQL builders
 * joined with union all. The caller's change_before_total must describe the same rows before the
 * change was applied, or the comparison cannot hold.
 */
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Dtos.WhseStock;
using ELROLIN.Common.Base.Models.Entitys.WhseStock;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Exceptions;
using ELROLIN.Core.Extensions;
using ELROLIN.EntityFrameworkCore.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELROLIN.Common.Base.Services.Implement
{
    /// <summary>
    /// 仓库库存管理
    /// </summary>
    public class WhseStockManager : IWhseStockManager, IDependency
    {
        /// <summary>
        /// Shared repository used for raw SQL queries, scalar reads and transactions; the typed log
        /// repository below only bulk-inserts change logs.
        /// </summary>
        private readonly IRepository _repository;
        private readonly IRepository<WhseStockChangeLog, long> _whseStockChangeLogRepository;
        public WhseStockManager(
            IRepository repository,
            IRepository<WhseStockChangeLog, long> whseStockChangeLogRepository)
        {
            _repository = repository;
            _whseStockChangeLogRepository = whseStockChangeLogRepository;
        }

        /// <inheritdoc/>
        public CallResult CheckBizChangeWhseStockResult(long store_id, long change_before_total, EnumWhseStockChangeSourceBizType source_biz_type, string source_biz_no, IEnumerable<WhseStockChangeItemDto> changeItemList, string remark, bool is_trans, DateTime? logCreateTime)
        {
            // Wraps the item sequence into one tuple keyed by the document number; ToList
            // enumerates changeItemList once here.
            return CheckBizChangeWhseStockResult(store_id, change_before_total, source_biz_type, new List<Tuple<string, List<WhseStockChangeItemDto>>>() { new Tuple<string, List<WhseStockChangeItemDto>>(source_biz_no, changeItemList.ToList()) }, remark, is_trans, logCreateTime);
        }

        /// <inheritdoc/>
        public CallResult CheckBizChangeWhseStockResult(long store_id, long change_before_total, EnumWhseStockChangeSourceBizType source_biz_type, string source_biz_no, WhseStockChangeItemDto whse_stock_change_item, string remark, bool is_trans, DateTime? logCreateTime)
        {
            // Wraps the single item into a one-item list inside one tuple, so it is checked and
            // logged exactly like the list form.
            return CheckBizChangeWhseStockResult(store_id, change_before_total, source_biz_type, new List<Tuple<string, List<WhseStockChangeItemDto>>>() { new Tuple<string, List<WhseStockChangeItemDto>>(source_biz_no, new List<WhseStockChangeItemDto>() { whse_stock_change_item }) }, remark, is_trans, logCreateTime);
        }

        /// <inheritdoc/>
        public CallResult CheckBizChangeWhseStockResult(long store_id, long change_before_total, EnumWhseStockChangeSourceBizType source_biz_type, List<Tuple<string, List<WhseStockChangeItemDto>>> change_tuple_item_list, string remark, bool is_tran, DateTime? logCreateTime)
        {
            // An empty tuple list returns success without querying stock or writing any log.
            if (change_tuple_item_list.Count == 0)
            {
                return CallResult.Ok();
            }

            // Items are split into two lookups, by product and by stock row id; duplicates are
            // allowed here because the SQL below applies Distinct.
            List<long> productIdList = new List<long>(); 
            List<long> stockIdList = new List<long>();
            long change_total = 0;
            change_tuple_item_list.ForEach(tuple =>
            {
                tuple.Item2.ForEach(item =>
                {
                    if (item.product_id > 0) 
                    { 
                        productIdList.Add(item.product_id);
                    }
                    // An item with a product_id is matched by product only, so its row is not read
                    // (and counted) a second time by id.
                    else if (item.id > 0) 
                    { 
                        stockIdList.Add(item.id); 
                    }
                });
                // change_total adds change_num over every item of every tuple, including items
                // with neither product_id nor id above zero, which still count but match no row.
                // Example: tuples with +5 and -2 give 3.
                change_total += (long)tuple.Item2.Sum(t => t.change_num);
            });

            //查询出来与出入库记录的库存id关联的商品实时库存数据，用于对比库存修改是否正确
            List<WhseStockDto> whseStockDtoList = new List<WhseStockDto>();
            // A product lookup reads every row of that product across all warehouses, areas,
            // shelves and specsets, so the later sum covers the product's whole stock, not only
            // the touched locations.
            if (productIdList.Any())
            {
                // The table name comes from AppConst.StoreWhseSKUStockTb for this store, and the
                // product ids are joined into the IN list.
                var sql = @$"
SELECT id,whse_id,area_id,shelf_id,specset,product_id,count FROM {AppConst.StoreWhseSKUStockTb(store_id)} 
WHERE product_id IN ({string.Join(",", productIdList.Distinct())})";//商品存储数据库的时候，保存的是门店登录账号的store_id
                whseStockDtoList.AddRange(_repository.SqlQuery<WhseStockDto>(sql));

            }
            if (stockIdList.Any())
            {
                // Rows for id-only items are read by stock id from the same per-store table.
                var sql = @$"
SELECT id,whse_id,area_id,shelf_id,specset,product_id,count FROM {AppConst.StoreWhseSKUStockTb(store_id)} 
WHERE id IN ({string.Join(",", stockIdList.Distinct())})";//商品存储数据库的时候，保存的是门店登录账号的store_id
                whseStockDtoList.AddRange(_repository.SqlQuery<WhseStockDto>(sql));

            }

            //先判断库仓是否产生变化，然后逐条对照比较变化之前的数量
            var is_changed = change_before_total + change_total ==
                (long)whseStockDtoList.Sum(t => t.count);

            //仓库出入库数量写入日志
            List<WhseStockChangeLog> insertWhseStockChangeLogList = new List<WhseStockChangeLog>();
            // is_changed is true only when the before total plus change_total equals the sum of
            // the rows just read. Example: before 100, changes +5 and -2, rows now sum 103, so
            // true; if they still sum 100, false. The same flag is stamped on every document's
            // log.
            change_tuple_item_list.ForEach(tuple =>
            {
                // Each document's log holds only its own items.
                List<WhseStockChangeContentItemDto> changeContentItemList = new List<WhseStockChangeContentItemDto>();
                tuple.Item2.ForEach(changeItem => 
                {
                    WhseStockDto whseStock = null;
                    if (changeItem.product_id > 0)
                    {
                        // A product item matches the first row with the same product, warehouse,
                        // area and shelf, treating a null specset as an empty string on both
                        // sides.
                        whseStock = whseStockDtoList.FirstOrDefault(t =>
                        t.product_id == changeItem.product_id && (t.specset ?? "") == (changeItem.specset ?? "")
                        && t.whse_id == changeItem.whse_id
                        && t.area_id == changeItem.area_id
                        && t.shelf_id == changeItem.shelf_id);
                    }
                    else if (changeItem.id > 0)
                    {
                        // Items without a product_id are matched by stock row id alone.
                        whseStock = whseStockDtoList.FirstOrDefault(t => t.id == changeItem.id);
                    }

                    // Items whose row was not found are left out of the log content, so a log can
                    // hold an empty JSON array.
                    if (whseStock == null)
                    {
                        return;
                    }
                    // after_num is the count read after the change, narrowed to int along with
                    // change_num.
                    changeContentItemList.Add(new WhseStockChangeContentItemDto()
                    {
                        stock_id = whseStock.id,
                        after_num = (int)whseStock.count,
                        change_num = (int)changeItem.change_num
                    });
                });
                // One log is added per tuple even when none of its items matched; create_time
                // falls back to local DateTime.Now, and source_biz_name is the enum member's name.
                insertWhseStockChangeLogList.Add(new WhseStockChangeLog()
                {
                    create_time = logCreateTime ?? DateTime.Now,
                    is_changed = is_changed,
                    source_biz_no = tuple.Item1,
                    source_biz_type = source_biz_type,
                    source_biz_name = source_biz_type.ToString(),
                    store_id = store_id,
                    change_content = JsonConvert.SerializeObject(changeContentItemList),
                    remark = remark
                });
            });
            //写入仓库出入库数量日志
            WriteWhseStockChangeLogs(insertWhseStockChangeLogList, is_tran);

            // Logs are written before the outcome is returned, so a failed check still leaves logs
            // marked is_changed false.
            if (!is_changed)
            {
                return CallResult.Fail("系统库存未修改");
            }

            return CallResult.Ok();
        }

        /// <inheritdoc/>
        public long GetCurrentWhseProductTotalNum(long store_id, IEnumerable<long> change_product_ids)
        {
            // An empty id set returns 0 without querying.
            if (!change_product_ids.Any())
            {
                return 0;
            }
            // Sums count over all locations and specsets of the given products in the store's SKU
            // stock table.
            var sql = @$"SELECT SUM(count) FROM {AppConst.StoreWhseSKUStockTb(store_id)}
WHERE product_id IN ({string.Join(",", change_product_ids.Distinct())})";

            // The SUM is read as a double and truncated to long.
            return (long)_repository.ExecuteSqlScalar<double>(sql);
        }

        /// <inheritdoc/>
        public void WriteWhseStockChangeLogs(List<WhseStockChangeLog> logs, bool is_tran)
        {
            // An empty list performs no insert.
            if (logs.Any())
            {
                // With is_tran true the bulk insert runs inside a repository transaction;
                // otherwise it runs in whatever context the caller provides.
                if (is_tran)
                {
                    _repository.RunInTransaction(() => { _whseStockChangeLogRepository.InsertBulk(logs); });
                }
                else
                {
                    _whseStockChangeLogRepository.InsertBulk(logs);
                }
            }
        }

        /// <inheritdoc/>
        public List<WhseStockCount> QueryStoreStockCountBySkuIds(QueryStockCountInputDto input_dto)
        {
            // sku_ids is checked before store_id, so input failing both reports the empty sku_ids
            // message.
            if (!input_dto.sku_ids.Any())
            {
                throw new ELROLINException("sku_ids不能为空", EnumStateCode.操作失败);
            }
            if (input_dto.store_id <= 0)
            {
                throw new ELROLINException("未传入正确的store_id", EnumStateCode.操作失败);
            }
            // The first branch returns each in-store row per location with is_out_trans 0; the
            // second sums tb_whse_trans_sku_stock per location with negative counts taken as 0 and
            // is_out_trans 1. Example: transit counts 4 and -1 at one location give 4. A null
            // whse_id, area_id or shelf_id parameter turns that filter off.
            var sql = $@"
select store_id,sku_id,whse_id,area_id,shelf_id,count as stock_count,0 as is_out_trans
from {AppConst.StoreWhseSKUStockTb(input_dto.store_id)} with(nolock)
where ({string.Join(" or ", input_dto.sku_ids.Select(x => $" sku_id = {x}"))})
and store_id = @store_id
and (@whse_id is null or whse_id = @whse_id)
and (@area_id is null or area_id = @area_id)
and (@shelf_id is null or shelf_id = @shelf_id )

union all 
select store_id,sku_id,whse_id,area_id,shelf_id,sum(CASE WHEN count >= 0 THEN count ELSE 0 END) as stock_count,1 as is_out_trans
from tb_whse_trans_sku_stock with(nolock)
where ({string.Join(" or ", input_dto.sku_ids.Select(x => $" sku_id = {x}"))})
and store_id = @store_id
and (@whse_id is null or whse_id = @whse_id)
and (@area_id is null or area_id = @area_id)
and (@shelf_id is null or shelf_id = @shelf_id )
group by store_id,sku_id,whse_id,area_id,shelf_id
";
            // The anonymous object's property names supply the @store_id, @whse_id, @area_id and
            // @shelf_id parameters.
            var list = _repository.SqlQuery<WhseStockCount>(sql, new { input_dto.store_id, input_dto.whse_id, input_dto.area_id, input_dto.shelf_id });
            // Lock details are queried only on request; exclude_biz_id and exclude_biz_type are
            // passed so a caller's own document can be left out of the locked amounts.
            if (input_dto.is_query_biz_lock_count)
            {
                var lock_details = _repository.SqlQuery<WhseStockLockCountDetails>($@"
                {GetStockAllotLockCountSql(input_dto)}
                union all
                {GetBizOutLockCountSql(input_dto)}
                union all
                {GetPurRetOrderLockCountSql(input_dto)}
                union all
                {GetStoOrderFollowLockCountSql(input_dto)}
", new
                {
                    input_dto.store_id,
                    input_dto.whse_id,
                    input_dto.area_id,
                    input_dto.shelf_id,
                    input_dto.exclude_biz_id,
                    exclude_biz_type = input_dto.exclude_biz_type?.ToInt()
                });
                // Only in-store rows receive lock details, matched on SKU plus warehouse, area and
                // shelf; transit rows keep whatever lock_details they were created with.
                foreach (var item in list.Where(w => !w.is_out_trans))
                {
                    item.lock_details = lock_details.Where(w => w.sku_id == item.sku_id
                    && w.whse_id == item.whse_id
                    && w.area_id == item.area_id
                    && w.shelf_id == item.shelf_id).ToList();
                }
            }
            return list;
        }

        /// <summary>
        /// 获取调拨出库库存占用量明细查询SQL
        /// </summary>
        /// <param name="input_dto"></param>
        /// <returns></returns>
        private string GetStockAllotLockCountSql(QueryStockCountInputDto input_dto)
        {
            // Each builder repeats the sku_ids check, so it also throws when called on its own.
            if (!input_dto.sku_ids.Any())
            {
                throw new ELROLINException("sku_ids不可为空", EnumStateCode.操作失败);
            }
            // Counts transfer-out quantities with stock_status 0 or 1, invalid 0 or 2 and status
            // below 2, grouped by SKU and outgoing location. A row is dropped by the exclusion
            // only when its transfer id equals @exclude_biz_id and @exclude_biz_type is the
            // transfer type; for example type transfer with id 7 removes transfer 7 alone.
            var sql = @$"
select 
out_whse_id as whse_id,area_id,shelf_id,
sku_id,{EnumWhseStockCountLockBizType.调拨出库.ToInt()} as biz_type,sum(count) as lock_count
from v_whse_stockallot_details
where
(stock_status = 0 or stock_status = 1) and (invalid = 0 or invalid =2) and status<2
and out_store_id = @store_id
and ({string.Join(" or ", input_dto.sku_ids.Select(x => $" sku_id = {x}"))})
and (@exclude_biz_id is null or @exclude_biz_type <> {EnumWhseStockCountLockBizType.调拨出库.ToInt()} or (stockallot_id <> @exclude_biz_id and @exclude_biz_type = {EnumWhseStockCountLockBizType.调拨出库.ToInt()})) 
and (@whse_id is null or out_whse_id = @whse_id)
and (@area_id is null or area_id = @area_id)
and (@shelf_id is null or shelf_id = @shelf_id )
group by sku_id,out_whse_id,area_id,shelf_id
";
            return sql;
        }

        /// <summary>
        /// 获取业务出库库存占用量明细查询SQL
        /// </summary>
        /// <param name="input_dto"></param>
        /// <returns></returns>
        private string GetBizOutLockCountSql(QueryStockCountInputDto input_dto)
        {
            if (!input_dto.sku_ids.Any())
            {
                throw new ELROLINException("sku_ids不可为空", EnumStateCode.操作失败);
            }
            // Business out-stock locks use only status 0 and match on out_store_id and
            // out_whse_id, like transfers.
            var sql = @$"
select 
out_whse_id as whse_id,area_id,shelf_id,
sku_id,{EnumWhseStockCountLockBizType.业务出库.ToInt()} as biz_type,sum(count) as lock_count
from v_whse_biz_out_in_details
where
status = 0 and(invalid = 0 or invalid = 2)
and out_store_id = @store_id
and ({string.Join(" or ", input_dto.sku_ids.Select(x => $" sku_id = {x}"))})
and (@exclude_biz_id is null or @exclude_biz_type <> {EnumWhseStockCountLockBizType.业务出库.ToInt()} or (biz_out_in_id <> @exclude_biz_id and @exclude_biz_type = {EnumWhseStockCountLockBizType.业务出库.ToInt()})) 
and (@whse_id is null or out_whse_id = @whse_id)
and (@area_id is null or area_id = @area_id)
and (@shelf_id is null or shelf_id = @shelf_id )
group by sku_id,out_whse_id,area_id,shelf_id
";
            return sql;
        }

        /// <summary>
        /// 获取退货供应商库存占用量明细查询SQL
        /// </summary>
        /// <param name="input_dto"></param>
        /// <returns></returns>
        private string GetPurRetOrderLockCountSql(QueryStockCountInputDto input_dto)
        {
            if (!input_dto.sku_ids.Any())
            {
                throw new ELROLINException("sku_ids不可为空", EnumStateCode.操作失败);
            }
            // Supplier return locks match on store_id and whse_id, with status 0 only.
            var sql = @$"
select 
whse_id,area_id,shelf_id,
sku_id,{EnumWhseStockCountLockBizType.退货供应商.ToInt()} as biz_type,sum(count) as lock_count
from v_pur_ret_order_details
where
status = 0
and store_id = @store_id
and ({string.Join(" or ", input_dto.sku_ids.Select(x => $" sku_id = {x}"))})
and (@exclude_biz_id is null or @exclude_biz_type <> {EnumWhseStockCountLockBizType.退货供应商.ToInt()} or (ret_order_id <> @exclude_biz_id and @exclude_biz_type = {EnumWhseStockCountLockBizType.退货供应商.ToInt()})) 
and (@whse_id is null or whse_id = @whse_id)
and (@area_id is null or area_id = @area_id)
and (@shelf_id is null or shelf_id = @shelf_id )
group by sku_id,whse_id,area_id,shelf_id
";
            return sql;
        }

        /// <summary>
        /// 获取门店订数量查询SQL
        /// </summary>
        /// <param name="input_dto"></param>
        /// <returns></returns>
        private string GetStoOrderFollowLockCountSql(QueryStockCountInputDto input_dto)
        {
            // The default warehouse, area and shelf are the highest-id rows flagged is_default_use
            // for the store, or 0 when none exists; all three are read before the SQL is built.
            var whse_id = _repository.ExecuteSqlScalar<long>("(select ISNULL(max(id),0) from tb_whse WHERE  store_id = @store_id and is_default_use = 1)", new { input_dto.store_id }, 0);
            var area_id = _repository.ExecuteSqlScalar<long>("(select ISNULL(max(id),0) from tb_whse_area WHERE  store_id = @store_id and is_default_use = 1)", new { input_dto.store_id }, 0);
            var shelf_id = _repository.ExecuteSqlScalar<long>("(select ISNULL(max(id),0) from tb_whse_area_shelf WHERE store_id = @store_id and is_default_use = 1)", new { input_dto.store_id }, 0);
            // All store-order locks are attributed to that default location, grouped by SKU only,
            // with lock_count adding allocation, purchase-follow and delivery quantities. The
            // location filters compare the parameters with the defaults, so filtering on any other
            // location returns no rows. Only rows created after a fixed cutoff and without a
            // wholesale id are counted.
            var sql = @$"
select 
{whse_id} as whse_id,
{area_id} as area_id,
{shelf_id} as shelf_id,
sku_id,{EnumWhseStockCountLockBizType.门店订数.ToInt()} as biz_type,
SUM(ISNULL(a.allocation_rec_total_count, 0)) + SUM(ISNULL(a.pur_order_follow_rec_total_count, 0)) + SUM(ISNULL(a.store_delivery_count, 0)) as lock_count
from tb_store_order_follow as a 
where
order_status =1  and  ISNULL(wholesale_id, 0) = 0  and a.sku_id > 0 and a.created_date > '2024-8-1 00:00:00' 
and store_id = @store_id
and ({string.Join(" or ", input_dto.sku_ids.Select(x => $" sku_id = {x}"))})
and (@exclude_biz_id is null or @exclude_biz_type <> {EnumWhseStockCountLockBizType.门店订数.ToInt()} or (a.id <> @exclude_biz_id and @exclude_biz_type = {EnumWhseStockCountLockBizType.门店订数.ToInt()})) 
and (@whse_id is null or @whse_id = {whse_id})
and (@area_id is null or @area_id = {area_id})
and (@shelf_id is null or @shelf_id = {shelf_id})
group by sku_id
";
            return sql;
        }
    }
}
