/*
 * Per-organisation look-ups: find an org id from a config value, domain, store or pay merchant,
 * read config values (the generic form fills an anonymous-type template, as the example job does
 * with { text }), and classify stores as department or logistics. Any implementing class also
 * implements IDependency, so RegisterModule registers it once per lifetime scope.
 */
using ELROLIN.Common.Base.Models;
using ELROLIN.Core.Dependency;

namespace ELROLIN.Common.Base.OpService.Interface
{
    public interface IOrgConfigManager : IDependency
    {
        Guid GetOrgIdByConfig(string configCode, string configValue);
        Guid GetOrgIdByDomain(string domainName);
        Guid GetOrgIdByStoreId(long storeId);
        Guid GetOrgIdByPayMerchant(string merchantCode, string terminalCode, EnumPayTerminalChannel channel, EnumPayTerminalType? type = null);
        Guid GetOrgIdByPayMerchantCode(string merchantCode, EnumPayTerminalChannel channel);
        string GetConfigValue(string configCode, Guid orgId);
        T GetConfigValue<T>(string configCode, Guid orgId, T anonymousObj);
        EnumStoreType GetOrgStoreTypeById(long storeId);
        bool IsDepartment(long storeId);
        bool IsLogistics(long storeId);
        List<long> GetDepartmentStoreIdList();
        List<long> GetLogisticsStoreIdList();
    }
}
