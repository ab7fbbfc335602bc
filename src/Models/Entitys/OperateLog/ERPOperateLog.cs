using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Base.Models.Entitys.OperateLog
{
    /// <summary>
    /// 系统操作日志
    /// </summary>
    [Serializable]
    [Table("erp_operate_log")]
    public class ERPOperateLog : EntityBase
    {


        /// <summary>
        /// Action地址
        /// </summary>
        public string? action_url { get; set; }

        /// <summary>
        /// 来源业务名称
        /// </summary>
        public string? source_biz_name { get; set; }

        /// <summary>
        /// 来源业务单号
        /// </summary>
        public string? source_biz_no { get; set; }

        /// <summary>
        /// 来源业务Id
        /// </summary>
        public long? source_biz_id { get; set; }

        /// <summary>
        /// 来源业务类别
        /// </summary>
        public EnumOperateLogSourceBizType? source_biz_type { get; set; }

        /// <summary>
        /// 来源Ip
        /// </summary>
        public string? source_ip { get; set; }

        /// <summary>
        /// 门店Id
        /// </summary>
        public long store_id { get; set; }

        /// <summary>
        /// 操作员工Id
        /// </summary>
        public long emp_id { get; set; }

        /// <summary>
        /// 操作员工名称
        /// </summary>
        public string emp_name { get; set; }

        /// <summary>
        /// 模块类型（物业、营销、供应链）
        /// </summary>
        public EnumOperateLogModuleType module_type { get; set; }

        /// <summary>
        /// 是否操作完成
        /// </summary>
        public bool is_complete { get; set; }

        /// <summary>
        /// 操作完成时间
        /// </summary>
        public DateTime? complete_time { get; set; }

        /// <summary>
        /// 请求内容
        /// </summary>
        public string? request_content { get; set; }

        /// <summary>
        /// 接口返回内容
        /// </summary>
        public string? response_content { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime create_time { get; set; } = DateTime.Now;


        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime? update_time { get; set; }

    }
}
