/*
 * Maps the scrm_sys_corp_account table to an entity that holds a company's WeCom app credentials
 * and audit fields. It also defines WeCom API response shapes, where the token response inherits
 * errcode and errmsg from the base.
 */
using ELROLIN.Core.Entity;
using Microsoft.EntityFrameworkCore;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace ELROLIN.Common.Base.Models.Dtos.WeCom
{
    [Table("scrm_sys_corp_account")]
    [Serializable]
    public class SysCorpAccount : EntityBase
    {
        /// <summary>
        /// 公司名称
        /// </summary>
        public string company_name { get; set; } = string.Empty;

        /// <summary>
        /// 企业id
        /// </summary>
        public string wecom_corp_id { get; set; } = string.Empty;


        /// <summary>
        /// 应用id
        /// </summary>
        public string wecom_agent_id { get; set; } = string.Empty;

        /// <summary>
        /// 应用秘钥
        /// </summary>
        public string wecom_agent_secret { get; set; } = string.Empty;

        /// <summary>
        /// 应用名称
        /// </summary>
        public string wecom_agent_name { get; set; } = string.Empty;

        /// <summary>
        /// 类型
        /// </summary>
        public EnumSysCorpAccountType type { get; set; } = EnumSysCorpAccountType.WeComApp;


        public string create_user_name { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to local time when the object is constructed, unless it is overwritten
        /// afterwards.
        /// </summary>
        public DateTime create_time { get; set; } = DateTime.Now;

        /// <summary>
        /// Defaults to false, so new rows start out not deleted.
        /// </summary>
        public bool is_delete { get; set; }

        public long create_user_id { get; set; }

        public long? update_user_id { get; set; }
        public string? update_user_name { get; set; }
        public DateTime? update_time { get; set; }


    }


    public class WeComGetTokenResponseDto : WeComResponseBaseDto
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
    }

    public class WeComResponseBaseDto
    {
        public int errcode { get; set; }
        public string errmsg { get; set; }


        /// <summary>
        /// Only errcode 0 counts as success; any nonzero code, such as 1, gives false.
        /// </summary>
        public bool is_success => errcode == 0;
    }
}
