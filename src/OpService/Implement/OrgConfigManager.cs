/*
 * Finds organization ids by matching config, domain, store or pay terminal rows, and reads
 * per-organization config values, either as raw text or deserialized from JSON into the shape of a
 * supplied template object. Every query goes through the injected repository with parameterized
 * SQL. Store type lookups check Redis first, fall back to the u_org_store table and then write the
 * result back to Redis. IsDepartment and IsLogistics both use that cached lookup, while the store
 * id lists are queried directly on each call.
 */
using Dapper;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.OpService.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.EntityFrameworkCore.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ELROLIN.Common.Base.OpService.Implement
{
    public class OrgConfigManager : IOrgConfigManager, IDependency
    {
        private readonly IOpRepository _opRepository;

        public OrgConfigManager(IOpRepository opRepository)
        {
            _opRepository = opRepository;
        }

        public Guid GetOrgIdByConfig(string configCode, string configValue)
        {
            return _opRepository.ExecuteSqlScalar<Guid>("SELECT org_id from u_org_config WHERE config_value=@config_value AND config_code=@config_code", new { config_value = configValue, config_code = configCode });
        }
        public Guid GetOrgIdByDomain(string domainName)
        {
            return _opRepository.ExecuteSqlScalar<Guid>("SELECT id from u_org WHERE org_domain = @domainName", new { domainName });
        }

        public Guid GetOrgIdByStoreId(long storeId)
        {
            return _opRepository.ExecuteSqlScalar<Guid>("SELECT org_id FROM u_org_store WHERE id=@id", new { id = storeId });
        }

        public Guid GetOrgIdByPayMerchant(string merchantCode, string terminalCode, EnumPayTerminalChannel channel, EnumPayTerminalType? type = null)
        {
            return _opRepository.ExecuteSqlScalar<Guid>(@"SELECT org_id FROM u_org_store_pay_terminal
WHERE terminal_code=@terminal_code AND merchant_code=@merchant_code AND is_enabled=1 AND (@type IS NULL OR type=@type) AND (channel=@channel)", new { terminal_code = terminalCode, merchant_code = merchantCode, type = (int?)type, channel = (int)channel });
        }

        public Guid GetOrgIdByPayMerchantCode(string merchantCode, EnumPayTerminalChannel channel)
        {
            return _opRepository.ExecuteSqlScalar<Guid>(@"SELECT org_id FROM u_org_store_pay_terminal
WHERE merchant_code=@merchant_code AND is_enabled=1 AND (channel=@channel)", new { merchant_code = merchantCode, channel = (int)channel });
        }
        public string GetConfigValue(string configCode, Guid orgId)
        {
            return _opRepository.ExecuteSqlScalar<string>("SELECT config_value FROM u_org_config WHERE config_code=@config_code AND org_id=@org_id", new { config_code = configCode, org_id = orgId });
        }
        /// <summary>
        /// anonymousObj is both the target shape for deserialization and the fallback returned
        /// unchanged when the stored value is null or empty. For example, the template new {
        /// Enabled = false } with a stored value of {"Enabled":true} yields Enabled = true.
        /// </summary>
        public T GetConfigValue<T>(string configCode, Guid orgId, T anonymousObj)
        {
            var configValue = GetConfigValue(configCode, orgId);
            if (string.IsNullOrEmpty(configValue))
                return anonymousObj;
            return JsonConvert.DeserializeAnonymousType(configValue, anonymousObj);
        }
        public EnumStoreType GetOrgStoreTypeById(long storeId)
        {
            string key = $"org_store_type:{storeId}";
            // A cached entry that is missing or not an integer fails TryParse and falls through to
            // the database query.
            if (int.TryParse(RedisHelper.Get(key), out var val))
                return (EnumStoreType)val;
            // The template { type = (int?)null } lets a NULL type column be told apart from a real
            // value; a missing row and a NULL type both throw below.
            var model = _opRepository.SqlFirstOrDefaultAnonymousType(
                "SELECT type FROM u_org_store WHERE id=@id",
                new { type = (int?)null },
                new { id = storeId });
            if (model == null || model.type == null)
                throw new ELROLIN.Core.Exceptions.ELROLINException($"门店不存在:{storeId}");
            val = model.type.Value;
            // Stores the integer under the per-store key so later calls for this store skip the
            // query.
            RedisHelper.Set(key, val.ToString(), 3600);
            return (EnumStoreType)val;
        }

        public bool IsDepartment(long storeId)
        {
            return GetOrgStoreTypeById(storeId).IsDepartment();
        }

        public bool IsLogistics(long storeId)
        {
            return GetOrgStoreTypeById(storeId) == EnumStoreType.物流;
        }

        /// <summary>
        /// The filter includes stores of type 物流 as well as 部门.
        /// </summary>
        public List<long> GetDepartmentStoreIdList()
        {
            return _opRepository.SqlQueryAnonymousType("SELECT id FROM u_org_store WHERE type IN (@type_logistics, @type_department)", new { id = 0L }, new { type_logistics = (int)EnumStoreType.物流, type_department = (int)EnumStoreType.部门 }).Select(x => x.id).ToList();
        }

        public List<long> GetLogisticsStoreIdList()
        {
            return _opRepository.SqlQueryAnonymousType("SELECT id FROM u_org_store WHERE type = @type_logistics", new { id = 0L }, new { type_logistics = (int)EnumStoreType.物流 }).Select(x => x.id).ToList();
        }
    }
}
