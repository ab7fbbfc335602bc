namespace ELROLIN.Common.Base.Models
{
    /// <summary>
    /// 域名类型
    /// </summary>
    public enum EnumDomain
    {
        /// <summary>
        /// 管理后台域名
        /// </summary>
        [System.ComponentModel.Description("DomainAdmin")]
        Admin = 0,
        /// <summary>
        /// 资源域名，图片和聊天资源图片域名
        /// </summary>
        [System.ComponentModel.Description("DomainRes")]
        Res = 1,
        /// <summary>
        /// POS接口域名
        /// </summary>
        [System.ComponentModel.Description("DomainPosApi")]
        PosApi = 2,
        /// <summary>
        /// 小程序,公众号,书店等业务域名
        /// </summary>
        [System.ComponentModel.Description("DomainApi")]
        Api = 3,
        /// <summary>
        /// 咖啡订阅业务域名
        /// </summary>
        [System.ComponentModel.Description("CoffeeApi")]
        CoffeeApi = 4,
        /// <summary>
        /// 营销中心域名
        /// </summary>
        [System.ComponentModel.Description("UMPApi")]
        UMP = 5,
        /// <summary>
        /// 商城ERP域名
        /// </summary>
        [System.ComponentModel.Description("MallERPApi")]
        MallERPApi = 6,
        /// <summary>
        /// 内部接口调用合法域名(gapi)(book)
        /// </summary>
        [System.ComponentModel.Description("InnerServiceApi")]
        InnerServiceApi = 7,
        /// <summary>
        /// 回调地址(gapi)(book)
        /// </summary>
        [System.ComponentModel.Description("ServiceGateWayDomain")]
        ServiceGateWayDomain = 8,
        /// <summary>
        /// 职工采购业务域名
        /// </summary>
        [System.ComponentModel.Description("OperationDomain")]
        OperationDomain = 9,
    }
}
