using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations.Schema;


namespace ELROLIN.Common.Base.Models.Entitys.PurRetDeadline
{
    /// <summary>
    /// 采退截止日期分类
    /// </summary>
    [System.Serializable]
    [Table("erp_pur_ret_deadline_catg")]
    public class PurRetDeadlineCatg:EntityBase
    {
        /// <summary>
        /// 分类名称
        /// </summary>
        public string catg_name { get; set; }
        
        /// <summary>
        /// 时间节点类型
        /// </summary>
        public string time_point_type { get; set; }

        /// <summary>
        /// 间隔类型
        /// </summary>
        public string? interval_type { get; set; }

        /// <summary>
        /// 间隔天数
        /// </summary>
        public int? interval_days { get; set; }


        /// <summary>
        /// 截止月
        /// </summary>
        public string? deadline_month { get; set; }


        /// <summary>
        /// 截止日
        /// </summary>
        public string? deadline_day { get; set; }
       

        /// <summary>
        /// 提醒天数
        /// </summary>
        public int? reminder_days { get; set; }


        /// <summary>
        /// 备注
        /// </summary>
        public string? remarks { get; set; }


        /// <summary>
        /// 排序
        /// </summary>
        public int order_index { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime create_time { get; set; }


        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime update_time { get; set; }
        


    }
}
