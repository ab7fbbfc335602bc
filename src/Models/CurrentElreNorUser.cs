/*
 * Carries the current user's ids and OpenId/UnionId, which default to empty strings, and derives
 * membership from them.
 */
namespace ELROLIN.Common.Base.Models
{
    public class CurrentElreNorUser
    {
        public long UserId { get; set; }
        public Guid OrgId { get; set; }
        public long StoreId { get; set; }
        /// <summary>
        /// 当前切换的门店
        /// </summary>
        public long? CurrentShopStoreId { get; set; }

        public string OpenId { get; set; } = string.Empty;
        public string UnionId { get; set; } = string.Empty;
        /// <summary>
        /// 是否需要绑定手机号
        /// </summary>
        public bool NeedBindMobile { get; set; } = false;
        /// <summary>
        /// True only when UserId is positive and no mobile binding is pending; UserId 5 with
        /// NeedBindMobile true gives false.
        /// </summary>
        public bool IsMember => UserId > 0 && !NeedBindMobile;
    }
}
