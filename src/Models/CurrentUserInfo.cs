/*
 * Holds the current user's id, store id and organization id.
 */
namespace ELROLIN.Common.Base.Models
{
    public class CurrentUserInfo
    {
        public long UserId { get; set; }
        public long StoreId { get; set; }
        public Guid OrgId { get; set; }
    }
}
