using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;


namespace ELROLIN.Common.Base.Models.Entitys.OperateLog
{
    /// <summary>
    /// 事件(消息)订阅器日志
    /// </summary>
    [Serializable]
    [Table("u_cap_subscribe_log")]
    public class CapSubscribeLog : EntityBase
    {

        /// <summary>
        /// 组织机构编码
        /// </summary>
        public Guid org_id { get; set; }

        /// <summary>
        /// 订阅者名称
        /// </summary>
        [StringLength(300)]
        public string subscriber { get; set; } = "";

        /// <summary>
        /// cap程序对发布/订阅消息的唯一标识
        /// </summary>
        [StringLength(60)]
        public string cap_msg_id { get; set; } = "";

        /// <summary>
        /// 事件(消息)主题名称
        /// </summary>
        [StringLength(300)]
        public string topic { get; set; } = "";

        /// <summary>
        /// 事件(消息)分组名称
        /// </summary>
        [StringLength(300)]
        public string group_name { get; set; } = "";

        /// <summary>
        /// CAP表统一前缀
        /// </summary>
        [StringLength(100)]
        public string cap_schema { get; set; } = "";

        /// <summary>
        /// 事件(消息)内容
        /// </summary>
        [StringLength(int.MaxValue)]
        public string content { get; set; } = "";

        /// <summary>
        /// 执行耗时 毫秒
        /// </summary>
        public long elapsed_ms { get; set; }

        /// <summary>
        /// 执行状态 成功/失败/警告
        /// </summary>
        public EnumExecuteStatus execute_status { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime created_date { get; set; }

    }
}
