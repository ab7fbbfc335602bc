using System.Collections.Generic;

namespace ELROLIN.Common.Base.Models.Dtos.WhseStock
{
    /// <summary>
    /// Input for a stock count query. Scope narrows step by step: store, then optionally warehouse,
    /// area and shelf, and optionally a set of sku_ids. The exclude_biz_id and exclude_biz_type
    /// pair names one business document to leave out of the lock counts.
    /// </summary>
    public class QueryStockCountInputDto
    {
        /// <summary>
        /// 查询门店
        /// </summary>
        public long store_id { get; set; }
        /// <summary>
        /// 查询仓库（不选仓库时，查询门店所有仓库库存)
        /// </summary>
        public long? whse_id { get; set; }

        /// <summary>
        /// 查询的库区（查询仓库时可选某个库区库存 ——一般用于 WMS 进出货、移位）
        /// </summary>
        public long? area_id { get; set; }

        /// <summary>
        /// 查询的货位（查询库区时可选某个货位库存——一般用于 WMS 进出货、移位）
        /// </summary>
        public long? shelf_id { get; set; }

        /// <summary>
        /// 查询商品ID集合(查询商品时可选某些商品库存 —— 一般用于 Data、Service或者批量商品库存查询等)
        /// </summary>
        public List<long> sku_ids { get; set; }

        /// <summary>
        /// 是否查询业务锁定数量 （查询门店库存时可选查询锁定数量 ——一般用于页面展示所有仓库库存、进出货查询、移位查询等)
        /// </summary>
        public bool is_query_biz_lock_count { get; set; }

        /// <summary>
        /// 查询库存排除的业务单据Id
        /// </summary>
        public long? exclude_biz_id { get; set; }

        /// <summary>
        /// 查询库存排除的业务单据类型
        /// </summary>
        public EnumWhseStockCountLockBizType? exclude_biz_type { get; set; }
    }
    /// <summary>
    /// 库存变更单据详情项
    /// </summary>
    public class WhseStockChangeContentItemDto
    {
        /// <summary>
        /// 库存数据ID
        /// </summary>
        public long stock_id { get; set; }
        /// <summary>
        /// 变化数量
        /// </summary>
        public int change_num { get; set; }

        /// <summary>
        /// 变化后数量
        /// </summary>
        public int after_num { get; set; }
    }

    /// <summary>
    /// One stock row together with a change. change_num is a double here, while
    /// WhseStockChangeContentItemDto uses int, so values must be converted when moving between the
    /// two.
    /// </summary>
    public class WhseStockChangeItemDto
    {
        /// <summary>
        /// 库存Id
        /// </summary>
        public long id { get; set; }

        /// <summary>
        /// 仓库Id
        /// </summary>
        public long whse_id { get; set; }

        /// <summary>
        /// 库区Id
        /// </summary>
        public long area_id { get; set; }

        /// <summary>
        /// 货位Id
        /// </summary>
        public long shelf_id { get; set; }

        /// <summary>
        /// 型号
        /// </summary>
        public string specset { get; set; }

        /// <summary>
        /// 商品Id
        /// </summary>
        public long product_id { get; set; }

        /// <summary>
        /// 变化数据
        /// </summary>
        public double change_num { get; set; }
    }


    /// <summary>
    /// Adds the current quantity to a change item. It inherits id, location and change_num, so it
    /// can be passed wherever a WhseStockChangeItemDto is expected.
    /// </summary>
    public class WhseStockDto : WhseStockChangeItemDto
    {
     
        /// <summary>
        /// 库存数量
        /// </summary>
        public double count { get; set; }
    }

    /// <summary>
    /// Stock count for one sku at one store, warehouse, area and shelf. lock_details lists
    /// quantities held by business documents; it may be null when lock counts were not requested.
    /// </summary>
    public class WhseStockCount
    {
        /// <summary>
        /// 门店Id
        /// </summary>
        public long store_id { get; set; }
        /// <summary>
        /// 仓库Id
        /// </summary>
        public long whse_id { get; set; }
        /// <summary>
        /// 库区Id
        /// </summary>
        public long area_id { get; set; }
        /// <summary>
        /// 货位Id
        /// </summary>
        public long shelf_id { get; set; }
        /// <summary>
        /// 商品Id
        /// </summary>
        public long sku_id { get; set; }
        /// <summary>
        /// 是否外部调拨锁
        /// </summary>
        public bool is_out_trans { get; set; }
        /// <summary>
        /// 库存量
        /// </summary>
        public int stock_count { get; set; }

        /// <summary>
        /// 锁定数量明细
        /// </summary>
        public List<WhseStockLockCountDetails> lock_details { get; set; }
    }

    /// <summary>
    /// Quantity of one sku held at one location by one kind of business document.
    /// </summary>
    public class WhseStockLockCountDetails
    {
        /// <summary>
        /// 仓库Id
        /// </summary>
        public long whse_id { get; set; }
        /// <summary>
        /// 库区Id
        /// </summary>
        public long area_id { get; set; }
        /// <summary>
        /// 货位Id
        /// </summary>
        public long shelf_id { get; set; }
        /// <summary>
        /// 商品Id
        /// </summary>
        public long sku_id { get; set; }
        /// <summary>
        /// 业务类型
        /// </summary>
        public EnumWhseStockCountLockBizType biz_type { get; set; }
        /// <summary>
        /// 库存量
        /// </summary>
        public int lock_count { get; set; }
    }
}
