/*
 * Checks that a warehouse stock change took effect by comparing a caller-supplied before-total
 * plus the summed change quantities with the stock total read afterwards, and records one
 * change-log row per source document. The single-document and single-item overloads wrap their
 * input into the document-list form. That overload reads current stock rows by product id or stock
 * row id, builds per-item after-counts, writes the logs via SqlHelper and returns Fail on a
 * mismatch. The before-total must therefore be read before the stock rows change, for example with
 * GetCurrentWhseProductTotalNum over the same products.
 */
using Dapper;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Dtos.WhseStock;
using ELROLIN.Common.Base.Models.Entitys.WhseStock;
using ELROLIN.Core.Domain;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace ELROLIN.Common.Base.Helpers
{
    /// <summary>
    /// 仓库库存变动日志帮助类
    /// </summary>
    public static class WhseStockChangeLogHelper
    {
        /// <summary>
        /// 查询指定货品当前的库存总数
        /// </summary>
        public static long GetCurrentWhseProductTotalNum(DbConnection connection, long store_id, IEnumerable<long> change_product_ids, DbTransaction transaction = null)
        {
            // An empty id list returns 0 without querying, which also avoids building an empty IN
            // () clause.
            if (!change_product_ids.Any())
            {
                return 0L;
            }
            var sql = $"SELECT SUM(count) FROM {AppConst.StoreWhseSKUStockTb(store_id)}\r\nWHERE product_id IN ({string.Join(",", change_product_ids.Distinct())})";
            // The SUM is read as a double and cast to long, dropping any fraction.
            return (long)connection.ExecuteScalar<double>(sql, transaction: transaction);
        }

        /// <summary>
        /// 校验单个业务单据的库存变动结果
        /// </summary>
        public static CallResult CheckBizChangeWhseStockResult(DbConnection connection, long store_id, long change_before_total, EnumWhseStockChangeSourceBizType source_biz_type, string source_biz_no, IEnumerable<WhseStockChangeItemDto> change_item_list, string remark = null, DbTransaction transaction = null, DateTime? logCreateTime = null)
        {
            // Wraps the single document into the list form handled by the main overload.
            var changeTupleItemList = new List<Tuple<string, List<WhseStockChangeItemDto>>>
            {
                Tuple.Create(source_biz_no, change_item_list.ToList())
            };
            return CheckBizChangeWhseStockResult(connection, store_id, change_before_total, source_biz_type, changeTupleItemList, remark, transaction, logCreateTime);
        }

        /// <summary>
        /// 校验单个业务单据单条明细的库存变动结果
        /// </summary>
        public static CallResult CheckBizChangeWhseStockResult(DbConnection connection, long store_id, long change_before_total, EnumWhseStockChangeSourceBizType source_biz_type, string source_biz_no, WhseStockChangeItemDto whse_stock_change_item, string remark = null, DbTransaction transaction = null, DateTime? logCreateTime = null)
        {
            var changeTupleItemList = new List<Tuple<string, List<WhseStockChangeItemDto>>>
            {
                Tuple.Create(source_biz_no, new List<WhseStockChangeItemDto> { whse_stock_change_item })
            };
            return CheckBizChangeWhseStockResult(connection, store_id, change_before_total, source_biz_type, changeTupleItemList, remark, transaction, logCreateTime);
        }

        /// <summary>
        /// 校验多个业务单据的库存变动结果，并写入库存变动日志
        /// </summary>
        public static CallResult CheckBizChangeWhseStockResult(DbConnection connection, long store_id, long change_before_total, EnumWhseStockChangeSourceBizType source_biz_type, List<Tuple<string, List<WhseStockChangeItemDto>>> change_tuple_item_list, string remark = null, DbTransaction transaction = null, DateTime? logCreateTime = null)
        {
            // No documents means no query and no log rows.
            if (change_tuple_item_list.Count == 0)
            {
                return CallResult.Ok();
            }

            var productIdList = new List<long>();
            var stockIdList = new List<long>();
            long change_total = 0L;
            change_tuple_item_list.ForEach(tuple =>
            {
                tuple.Item2.ForEach(item =>
                {
                    // product_id takes precedence over id; an item with neither still adds its
                    // change_num to change_total below, but no stock row is read for it.
                    if (item.product_id > 0L)
                    {
                        productIdList.Add(item.product_id);
                    }
                    // An item with a product_id is matched by product only, so its row is not read
                    // (and counted) a second time by id.
                    else if (item.id > 0L)
                    {
                        stockIdList.Add(item.id);
                    }
                });
                change_total += (long)tuple.Item2.Sum(t => t.change_num);
            });

            // 查询变动后的库存
            var whseStockDtoList = new List<WhseStockDto>();
            // Items with a product_id are matched by product; the rest by stock row id.
            if (productIdList.Any())
            {
                // Reads every stock row of the listed products across all warehouses, areas,
                // shelves and specsets, so the after-total covers each product's whole stock, not
                // only the changed locations.
                var sql = $"\r\nSELECT id,whse_id,area_id,shelf_id,specset,product_id,count FROM {AppConst.StoreWhseSKUStockTb(store_id)} \r\nWHERE product_id IN ({string.Join(",", productIdList.Distinct())})";
                whseStockDtoList.AddRange(connection.Query<WhseStockDto>(sql, transaction: transaction).AsList());
            }
            if (stockIdList.Any())
            {
                var sql = $"\r\nSELECT id,whse_id,area_id,shelf_id,specset,product_id,count FROM {AppConst.StoreWhseSKUStockTb(store_id)} \r\nWHERE id IN ({string.Join(",", stockIdList.Distinct())})";
                whseStockDtoList.AddRange(connection.Query<WhseStockDto>(sql, transaction: transaction).AsList());
            }

            // E.g. a before-total of 100 with changes of +10 and −3 expects 107: an after-sum of
            // 107 gives true, while 100, where nothing was applied, gives false.
            var is_changed = change_before_total + change_total == (long)whseStockDtoList.Sum(t => t.count);

            var insertWhseStockChangeLogList = new List<WhseStockChangeLog>();
            change_tuple_item_list.ForEach(tuple =>
            {
                // Each document's log holds only its own items.
                var changeContentItemList = new List<WhseStockChangeContentItemDto>();
                tuple.Item2.ForEach(changeItem =>
                {
                    WhseStockDto stock = null;
                    if (changeItem.product_id > 0L)
                    {
                        // A product item is matched to the row with the same product, specset
                        // (null treated as empty), warehouse, area and shelf. An item with no
                        // matching row is left out of the log content but was still counted in the
                        // totals.
                        stock = whseStockDtoList.FirstOrDefault(t => t.product_id == changeItem.product_id
                            && (t.specset ?? "") == (changeItem.specset ?? "")
                            && t.whse_id == changeItem.whse_id
                            && t.area_id == changeItem.area_id
                            && t.shelf_id == changeItem.shelf_id);
                    }
                    else if (changeItem.id > 0L)
                    {
                        stock = whseStockDtoList.FirstOrDefault(t => t.id == changeItem.id);
                    }
                    if (stock == null)
                    {
                        return;
                    }
                    changeContentItemList.Add(new WhseStockChangeContentItemDto
                    {
                        after_num = (int)stock.count,
                        change_num = (int)changeItem.change_num,
                        stock_id = stock.id
                    });
                });

                // Every document gets a row even if none of its items matched; all rows share the
                // batch-wide is_changed and take logCreateTime or, when it is null, the local time
                // at that moment.
                insertWhseStockChangeLogList.Add(new WhseStockChangeLog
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

            // Logs are written before the result is decided, so a mismatch is logged as well,
            // inside the caller's transaction when one is given.
            WriteWhseStockChangeLogs(connection, transaction, insertWhseStockChangeLogList);

            // A mismatch is returned as a Fail result rather than thrown, so handling it is up to
            // the caller.
            if (!is_changed)
            {
                return CallResult.Fail("系统库存未修改", EnumStateCode.Error);
            }
            return CallResult.Ok();
        }

        /// <summary>
        /// 批量写入库存变动日志
        /// </summary>
        public static void WriteWhseStockChangeLogs(DbConnection connection, DbTransaction transaction, List<WhseStockChangeLog> logs)
        {
            if (logs.Any())
            {
                SqlHelper.ExecInsertList(logs, connection, transaction);
            }
        }
    }
}
