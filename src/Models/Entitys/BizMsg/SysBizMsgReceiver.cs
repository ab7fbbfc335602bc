using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Base.Models.Entitys.BizMsg
{
    /// <summary>
    /// 消息接收人表
    /// </summary>
    [Serializable]
    [Table("erp_sys_biz_msg_receiver")]
    public class SysBizMsgReceiver : EntityBase
    {

        /// <summary>
        /// 业务消息Id
        /// </summary>
        public long biz_msg_id { get; set; }

        /// <summary>
        /// 用户Id
        /// </summary>
        public long user_id { get; set; }

        /// <summary>
        /// 消息读取时间
        /// </summary>
        public DateTime? read_time { get; set; }
    }

}
