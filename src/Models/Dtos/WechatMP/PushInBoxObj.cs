/*
 * Plain data holder with a list of user ids, an identifier, a web path and a severity.
 */
using Pomelo.EntityFrameworkCore.MySql;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Base.Models.Dtos.WechatMP
{
    public class PushInBoxObj
    {
        public List<long> user_ids { get; set; }

        /// <summary>
        /// 一种标识
        /// </summary>
        public string biz_id { get; set; }

        /// <summary>
        /// web跳转路径
        /// </summary>
        public string web_path { get; set; }


        /// <summary>
        /// When the caller leaves severity unset, it stays at 中.
        /// </summary>
        public EnumSysMsgSeverity severity { get; set; } = EnumSysMsgSeverity.中;
    }
}
