/*
 * Maps a token row to tb_wx_account_ent_token, keeping the lifetime in seconds and an absolute
 * expiry time.
 */
using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Base.Models.Entitys.WeCom
{
    /// <summary>
    /// 企业微信Token实体类
    /// </summary>
    [System.Serializable]
    [Table("tb_wx_account_ent_token")]
    public class WeChatAccountEntToken : EntityBase
    {
        /// <summary>
        /// 获取到的凭证有效时间（秒）
        /// </summary>
        public int expires_in { get; set; }

        /// <summary>
        /// Raw token value; expires_in and expires_time describe how long it stays usable.
        /// </summary>
        public string access_token { get; set; }

        /// <summary>
        /// 过期时间
        /// </summary>
        public DateTime expires_time { get; set; }
    }
}
