using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Base.Models.Entitys.BizMsg
{
    /// <summary>
    /// 业务系统消息表
    /// </summary>
    [Serializable]
    [Table("erp_sys_biz_msg")]
    public class SysBizMsg : EntityBase
    {

   

        /// <summary>
        /// 接受消息用户Id
        /// </summary>
        public long user_id { get; set; }
    
        /// <summary>
        /// 消息标题
        /// </summary>
        public string title { get; set; }

        /// <summary>
        /// 消息内容
        /// </summary>
        public string content { get; set; }

        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime create_time { get; set; }


        /// <summary>
        /// 消息类型1.业务消息2.系统消息
        /// </summary>
        public int msg_type { get; set; }

        /// <summary>
        /// 消息大类
        /// </summary>
        public string msg_cate { get; set; }

        /// <summary>
        /// 业务Id
        /// </summary>
        public string? biz_id { get; set; }

        /// <summary>
        /// 移动端链接
        /// </summary>
        public string url { get; set; }

        /// <summary>
        /// web端链接
        /// </summary>
        public string web_path { get; set; }


        ///<summary>
        /// 任务ID
        ///</summary>
        public string task_id { get; set; }

        /// <summary>
        /// 消息级别 参考：https://cap.dotnetcore.xyz/filters/
        /// </summary>
        public EnumSysMsgSeverity severity { get; set; }

        /// <summary>
        /// 消息状态:0.未处理2.已处理
        /// </summary>
        public int handle_status { get; set; }

        /// <summary>
        /// 操作时间
        /// </summary>
        public DateTime? handle_time { get; set; }

        /// <summary>
        /// 操作人用户Id
        /// </summary>
        public long? handle_user_id { get; set; }

        /// <summary>
        /// 消息数据
        /// </summary>
        [NotMapped]
        public List<SysBizMsgData> datas { get; set; }

        /// <summary>
        /// 消息接收人
        /// </summary>
        [NotMapped]
        public List<SysBizMsgReceiver> receivers { get; set; }
    }

}
