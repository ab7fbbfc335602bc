using ELROLIN.Core.Entity;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
namespace ELROLIN.Common.Base.Models.Entitys.WhseStock
{
    /// <summary>
    /// 仓库库存变动日志
    /// </summary>
    [Table("tb_whse_stock_change_log")]
    public class WhseStockChangeLog : EntityBase
    {
        /// <summary>
        /// 所属门店（物流/部门）Id
        /// </summary>
        public long store_id { get; set; }

        /// <summary>
        /// 业务ID
        /// </summary>
        public string source_biz_no { get; set; }
        /// <summary>
        /// 业务单据类型
        /// </summary>
        public EnumWhseStockChangeSourceBizType source_biz_type { get; set; }

        /// <summary>
        /// 来源单据的名称
        /// </summary>
        public string source_biz_name { get; set; }

        /// <summary>
        /// 变更内容
        /// </summary>
        public string change_content { get; set; }

        /// <summary>
        /// 是否已改变
        /// </summary>
        public bool is_changed { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime create_time { get; set; }

        /// <summary>
        /// 备注
        /// </summary>
        public string? remark { get; set; }
    }

}
