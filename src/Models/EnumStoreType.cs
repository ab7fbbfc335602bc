/*
 * Store types from IOrgConfigManager.GetOrgStoreTypeById: 物流 is 2, 部门 is 3.
 */
namespace ELROLIN.Common.Base.Models
{
    public enum EnumStoreType
    {
        物流 = 2,
        部门 = 3,
    }
}
