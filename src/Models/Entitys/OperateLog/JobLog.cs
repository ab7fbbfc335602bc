using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace ELROLIN.Common.Base.Models.Entitys.OperateLog
{
    /// <summary>
    /// 任务日志
    /// </summary>
    [Serializable]
    [Table("tb_logs_job")]
    public class JobLog : EntityBase
    {

        /// <summary>
        /// 定时任务ID
        /// </summary>
        public long? sys_job_id { get; set; }

        /// <summary>
        /// 执行状态
        /// </summary>
        public EnumExecuteStatus? execute_status { get; set; }

        /// <summary>
        /// 内容
        /// </summary>
        [StringLength(int.MaxValue)]
        public string content { get; set; } = "";

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime created_date { get; set; }

    }
}
