using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace ELROLIN.Common.Base.Models.Entitys.OperateLog
{
    /// <summary>
    /// 组织任务日志(后台任务随着系统创建参数数据，类型为设置类别，用途为模块)
    /// </summary>
    [Serializable]
    [Table("u_org_job_log")]
    public class OrgJobLog: EntityBase
    {

        /// <summary>
        /// 组织机构编码
        /// </summary>
        public Guid org_id { get; set; }

        /// <summary>
        /// 后台任务Id
        /// </summary>
        public long job_id { get; set; }

        /// <summary>
        /// 任务名称
        /// </summary>
        [StringLength(200)]
        public string job_name { get; set; } = "";

        /// <summary>
        /// 完整类名称
        /// </summary>
        [StringLength(300)]
        public string class_full_name { get; set; } = "";

        /// <summary>
        /// 内容
        /// </summary>
        [StringLength(int.MaxValue)]
        public string content { get; set; } = "";

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime created_date { get; set; }

        /// <summary>
        /// 执行状态
        /// </summary>
        public EnumExecuteStatus? execute_status { get; set; }


        /// <summary>
        /// 执行耗时 毫秒
        /// </summary>
        public long? elapsed_ms { get; set; }
    }

}
