using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Base.Models.Entitys.BizMsg
{
    /// <summary>
    /// 消息数据表
    /// </summary>
    [Serializable]
    [Table("erp_sys_biz_msg_data")]
    public class SysBizMsgData : EntityBase
    {

        /// <summary>
        /// 业务消息Id
        /// </summary>
        public long biz_msg_id { get; set; }

        /// <summary>
        /// 数据类型
        /// </summary>
        public EnumSysBizMsgDataType data_type { get; set; }

        /// <summary>
        /// 数据内容
        /// </summary>
        public string data_content { get; set; }


        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime create_time { get; set; }

        /// <summary>
        /// 顺序
        /// </summary>
        public int order_index { get; set; }
    }

}
