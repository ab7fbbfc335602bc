using ELROLIN.Core.Entity;
using System.ComponentModel.DataAnnotations.Schema;


namespace ELROLIN.Common.Base.Models.Entitys.WeCom
{
    /// <summary>
    /// 企业微信员工实体类
    /// </summary>
    [System.Serializable]
    [Table("scrm_wecom_employee")]
    public class WeComEmployee : EntityBase
    {
        /// <summary>
        /// 成员UserID对应于本企业的userid.对应管理端的账号,企业内必须唯一.不区分大小写，长度为1~64个字节,第三方仅返回该应用可见部门范围内的成员ID，非应用可见范围内的成员返回为空字符串
        /// </summary>
        public string wecom_id { get; set; } = string.Empty;

        /// <summary>
        /// 员工名字
        /// </summary>
        public string wecom_name { get; set; } = string.Empty;

        /// <summary>
        /// 成员UserID。对应管理端的账号，企业内必须唯一。不区分大小写，长度为1-64个字节
        /// </summary>
        public string? open_userid { get; set; }

        /// <summary>
        /// 员工在企业微信的状态
        /// </summary>
        public EnumWeComEmployeeStatus wecom_status { get; set; } = EnumWeComEmployeeStatus.已激活;

        /// <summary>
        /// 员工是否启用
        /// </summary>
        public bool wecom_enable { get; set; } = true;

        /// <summary>
        /// 手机号
        /// </summary>
        public string? wecom_mobile { get; set; }

        /// <summary>
        /// 邮箱，第三方仅通讯录应用可获取
        /// </summary>
        public string? wecom_email { get; set; }

        /// <summary>
        /// 职务信息
        /// </summary>
        public string? wecom_position { get; set; }

        /// <summary>
        /// 主部门
        /// </summary>
        public long? main_department { get; set; }

        /// <summary>
        /// 头像url。第三方仅通讯录应用可获取
        /// </summary>
        public string? avatar { get; set; }

        /// <summary>
        /// 头像缩略图url。第三方仅通讯录应用可获取
        /// </summary>
        public string thumb_avatar { get; set; }

        /// <summary>
        /// 性别。0表示未定义，1表示男性，2表示女性
        /// </summary>
        public int? gender { get; set; }

        /// <summary>
        /// 座机。仅第三方通讯录应用可获取
        /// </summary>
        public string? telephone { get; set; }

        /// <summary>
        /// 别名;第三方仅通讯录应用可获取
        /// </summary>
        public string? @alias { get; set; }

        /// <summary>
        /// 地址
        /// </summary>
        public string? address { get; set; }

        /// <summary>
        /// 员工个人二维码，扫描可添加为外部联系人(注意返回的是一个url，可在浏览器上打开该url以展示二维码)第三方仅通讯录应用可获取
        /// </summary>
        public string? qr_code { get; set; }

        /// <summary>
        /// 对外职务，如果设置了该值，则以此作为对外展示的职务，否则以position来展示。第三方仅通讯录应用可获取
        /// </summary>
        public string? external_position { get; set; }

        /// <summary>
        /// 直属上级UserID，返回在应用可见范围内的直属上级列表，最多有一个直属上级第三方仅通讯录应用可获取
        /// </summary>
        public string? direct_leader { get; set; }

        /// <summary>
        /// 是否可以配置「联系我」
        /// </summary>
        public bool is_config_customer_contact { get; set; } = false;

        /// <summary>
        /// 许可证类型
        /// </summary>
        public EnumWeComLicenseType license_type { get; set; }

        /// <summary>
        /// 许可证状态
        /// </summary>
        public EnumWeComEmployeeLicenseStatus license_status { get; set; } = EnumWeComEmployeeLicenseStatus.未激活;

        /// <summary>
        /// 授权证件有效期
        /// </summary>
        public DateTime? license_expire_time { get; set; }

        /// <summary>
        /// Defaults to local server time when the object is created, so a row built in code gets a
        /// creation time even if no one sets it.
        /// </summary>
        public DateTime? create_time { get; set; } = DateTime.Now;

        /// <summary>
        /// 创建人Id
        /// </summary>
        public long? create_user_id { get; set; }
        /// <summary>
        /// 创建者姓名
        /// </summary>
        public string? create_user_name { get; set; }

        /// <summary>
        /// 更新人Id
        /// </summary>
        public long? update_user_id { get; set; }
        /// <summary>
        /// 更新人姓名
        /// </summary>
        public string? update_user_name { get; set; }


        /// <summary>
        /// 更新时间
        /// </summary>
        public DateTime? update_time { get; set; }

        #region 非数据表字段

        /// <summary>
        /// Not stored in the table; set while employees are being processed, to flag whether this
        /// record was synchronized.
        /// </summary>
        [NotMapped]
        public bool is_sync { get; set; }

        /// <summary>
        /// Not stored in the table; holds the reason an employee was placed in unqualified_list of
        /// EmployeeCapabilityCheckResultDto.
        /// </summary>
        [NotMapped]
        public string? unqualified_reason { get; set; }
        #endregion
    }
}
