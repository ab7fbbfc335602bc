/*
 * Integration tests for the tenant-scoped services, run against the shared host fixture's OP and
 * ERP databases and Redis. Each test seeds rows through the fixture under random ids or Guids,
 * opens a tenant scope with TenantLifetimeScopeBuilder, resolves one manager from it and checks
 * results against the seeded rows. The builder disposes the scope when the callback ends, whether
 * it returns or throws. InTenant wraps the async builder for tenant T1 so that a synchronous test
 * can get a value out of the scope.
 */
using Autofac;
using CSRedis;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Entitys.OperateLog;
using ELROLIN.Common.Base.Models.Entitys.WeCom;
using ELROLIN.Common.Base.OpService.Interface;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Exceptions;
using ELROLIN.EntityFrameworkCore.Repositories;
using Xunit;

namespace ELROLIN.Common.Base.Tests
{
    [Collection("host")]
    public class TenantJobsTests
    {
        /// <summary>
        /// Shared fixture whose Op, Erp and ErpQuery methods seed and read the databases directly,
        /// outside any tenant scope.
        /// </summary>
        private readonly HostFixture _host;

        public TenantJobsTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// Blocks on BuildAsync for tenant T1 and hands back what work produced. The value is
        /// captured through the closure and read after the blocking wait, and callers with nothing
        /// to return give 0.
        /// </summary>
        private static T InTenant<T>(Func<ILifetimeScope, Task<T>> work)
        {
            T result = default;
            TenantLifetimeScopeBuilder.BuildAsync(HostFixture.T1, async (scope, _) => result = await work(scope)).GetAwaiter().GetResult();
            return result;
        }

        [Fact]
        public async Task TenantLifetimeScopeBuilder_builds_a_scope_per_tenant()
        {
            // The random id lets repeated runs insert fresh rows, and the store row ties this id
            // to tenant T1.
            var storeId = Random.Shared.NextInt64(1_000_000, 9_000_000);
            _host.Op("INSERT INTO u_org_store (id, org_id, type) VALUES (@storeId, @org, 1)", new { storeId, org = HostFixture.T1 });
            ILifetimeScope captured = null;
            // Given a store id, Build finds the owning tenant and passes it in as tenantId. The
            // user argument becomes the scope's current user, as the UserId 7 check shows.
            TenantLifetimeScopeBuilder.Build(storeId, (scope, tenantId) =>
            {
                captured = scope;
                Assert.Equal(HostFixture.T1, tenantId);
                var context = scope.Resolve<ICurrentUserContext>();
                Assert.Equal(HostFixture.T1, context.TenantId);
                Assert.Equal(7, context.GetCurrentUser().UserId);
                // Both repositories and the Redis client resolve and answer inside the tenant
                // scope.
                Assert.Equal(1, scope.Resolve<IOtherRepository>().ExecuteSqlScalar<int>("SELECT 1"));
                Assert.Equal(HostFixture.T1, scope.Resolve<IOpRepository>().ExecuteSqlScalar<Guid>("SELECT org_id FROM u_org_store WHERE id=@storeId", new { storeId }));
                Assert.True(scope.Resolve<CSRedisClient>().Ping());
            }, user: new CurrentUserInfo { UserId = 7 });
            // captured outlives the callback, and resolving from it afterwards shows that Build
            // disposed the scope on return.
            Assert.Throws<ObjectDisposedException>(() => captured.Resolve<ICurrentUserContext>());

            // The async form disposes the scope even when the work throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => TenantLifetimeScopeBuilder.BuildAsync(storeId, async (scope, _) =>
            {
                captured = scope;
                throw new InvalidOperationException("work failed");
            }));
            Assert.Throws<ObjectDisposedException>(() => captured.Resolve<ICurrentUserContext>());

            // -1 matches no store, so no tenant is found. T2 is passed as a tenant id whose
            // configuration is absent, which fails with a different message.
            Assert.Equal("未找到对应的租户信息", Assert.Throws<ELROLINException>(() => TenantLifetimeScopeBuilder.Build(-1L, (_, _) => { })).Message);
            Assert.Contains("配置不存在", Assert.Throws<ELROLINException>(() => TenantLifetimeScopeBuilder.Build(HostFixture.T2, (_, _) => { })).Message);
        }

        [Fact]
        public void OrgConfigManager_reads_the_OP_database()
        {
            // Seeds a new org with a domain, three consecutive stores of types 3, 2 and 1, two
            // config rows and one enabled pay terminal. Everything is keyed by a fresh Guid, so
            // lookups can match only this test's rows.
            var org = Guid.NewGuid();
            var storeId = Random.Shared.NextInt64(1_000_000, 9_000_000);
            _host.Op("INSERT INTO u_org (id, org_domain) VALUES (@org, @domain)", new { org, domain = $"{org:N}.example" });
            _host.Op("INSERT INTO u_org_store (id, org_id, type) VALUES (@storeId, @org, 3), (@storeId + 1, @org, 2), (@storeId + 2, @org, 1)", new { storeId, org });
            _host.Op("INSERT INTO u_org_config (org_id, config_code, config_value) VALUES (@org, 'wx_appid', @appid), (@org, 'settings', '{\"limit\":5}')", new { org, appid = $"wx{org:N}" });
            _host.Op("INSERT INTO u_org_store_pay_terminal (org_id, merchant_code, terminal_code, channel, type, is_enabled) VALUES (@org, @m, 'T1', 1, 1, 1)", new { org, m = $"m{org:N}" });

            // The lookups run in T1's scope yet return the newly seeded org, so they are not
            // limited to the scope's tenant.
            Assert.Equal(org, InTenant(scope => Task.FromResult(scope.Resolve<IOrgConfigManager>().GetOrgIdByConfig("wx_appid", $"wx{org:N}"))));
            InTenant(async scope =>
            {
                var m = scope.Resolve<IOrgConfigManager>();
                Assert.Equal(org, m.GetOrgIdByDomain($"{org:N}.example"));
                Assert.Equal(org, m.GetOrgIdByStoreId(storeId));
                // With the seeded terminal type, or with no type at all, the org is found. Another
                // terminal type finds nothing and yields Guid.Empty instead of throwing.
                Assert.Equal(org, m.GetOrgIdByPayMerchant($"m{org:N}", "T1", EnumPayTerminalChannel.B扫C, EnumPayTerminalType.主终端));
                Assert.Equal(org, m.GetOrgIdByPayMerchant($"m{org:N}", "T1", EnumPayTerminalChannel.B扫C));
                Assert.Equal(Guid.Empty, m.GetOrgIdByPayMerchant($"m{org:N}", "T1", EnumPayTerminalChannel.B扫C, EnumPayTerminalType.读享));
                Assert.Equal(org, m.GetOrgIdByPayMerchantCode($"m{org:N}", EnumPayTerminalChannel.B扫C));
                // The stored JSON is deserialized into the template's shape, and a missing code
                // falls back to the template's values, hence 9.
                Assert.Equal(5, m.GetConfigValue("settings", org, new { limit = 0 }).limit);
                Assert.Equal(9, m.GetConfigValue("missing", org, new { limit = 9 }).limit);

                // Type 3 counts as a department and type 2 as logistics, while type 1 is not a
                // department.
                Assert.True(m.IsDepartment(storeId));
                Assert.True(m.IsLogistics(storeId + 1));
                Assert.False(m.IsDepartment(storeId + 2));
                // The store type is cached in Redis, so a later change is not seen.
                Assert.Equal("3", RedisHelper.Get($"org_store_type:{storeId}"));
                _host.Op("UPDATE u_org_store SET type = 1 WHERE id = @storeId", new { storeId });
                Assert.Equal(EnumStoreType.部门, m.GetOrgStoreTypeById(storeId));

                // The department list includes the type 2 logistics store, matching IsDepartment
                // on the enum, and leaves out type 1.
                Assert.Contains(storeId + 1, m.GetDepartmentStoreIdList());
                Assert.DoesNotContain(storeId + 2, m.GetDepartmentStoreIdList());
                Assert.Contains(storeId + 1, m.GetLogisticsStoreIdList());
                // An unknown store id throws rather than yielding a default type.
                Assert.Contains("门店不存在", Assert.Throws<ELROLINException>(() => m.GetOrgStoreTypeById(-5)).Message);
                return 0;
            });
        }

        [Fact]
        public void ConfigManager_reads_Redis_then_the_table()
        {
            // Fresh keys for each run: the plain key holds a JSON array and the _obj key a single
            // object.
            var key = "cfg_" + Guid.NewGuid().ToString("N");
            _host.Erp("INSERT INTO erp_sys_config_param (config_key, config_value) VALUES (@key, '[{\"id\":1},{\"id\":2}]'), (@key2, '{\"id\":3}')", new { key, key2 = key + "_obj" });
            InTenant(async scope =>
            {
                var m = scope.Resolve<IConfigManager>();
                // List values are deserialized element by element into the template's shape.
                Assert.Equal(new[] { 1L, 2L }, m.GetConfigListValue(key, new { id = 0L }).Select(x => x.id));
                Assert.Equal(3, m.GetConfigValue(key + "_obj", new { id = 0 }).id);
                // Writing the Redis entry changes the answer from 3 to 4, so Redis is read before
                // the table.
                RedisHelper.Set("sys_config_param:" + key + "_obj", "{\"id\":4}");
                Assert.Equal(4, m.GetConfigValue(key + "_obj", new { id = 0 }).id);
                // A missing key gives the template's values for a single value and an empty list
                // for a list.
                Assert.Equal(8, m.GetConfigValue("missing" + key, new { id = 8 }).id);
                Assert.Empty(m.GetConfigListValue("missing" + key, new { id = 0 }));
                return 0;
            });
        }

        [Fact]
        public void ERPOperateLogManager_writes_and_completes_logs()
        {
            var no = "NO" + Guid.NewGuid().ToString("N");
            InTenant(async scope =>
            {
                var m = scope.Resolve<IERPOperateLogManager>();
                // Writes one log for each business number, here for no and no+"b". The list
                // overload writes the prepared entity as given.
                m.InsertOperateLogs(EnumOperateLogModuleType.Job, 9001, EnumOperateLogSourceBizType.储值卡操作, new[] { no, no + "b" }, 3, "emp", "127.0.0.1");
                m.InsertOperateLogs(new List<ERPOperateLog> { new() { store_id = 9001, emp_name = "x", source_biz_no = no + "c", module_type = EnumOperateLogModuleType.POS } });
                // Completing by business type and number marks the open row and returns how many
                // changed. A second call finds nothing open and returns 0.
                Assert.Equal(1, m.OperateLogComplete(EnumOperateLogSourceBizType.储值卡操作, no, "done"));
                Assert.Equal(0, m.OperateLogComplete(EnumOperateLogSourceBizType.储值卡操作, no, "done"));
                // The id is read back from the table so that the row can be completed by id.
                var id = _host.ErpQuery<long>("SELECT id FROM erp_operate_log WHERE source_biz_no=@n", new { n = no + "c" }).Single();
                Assert.Equal(1, m.OperateLogComplete(id, "ok"));
                Assert.Equal(0, m.OperateLogComplete(id, "ok"));
                return 0;
            });
            // Checked outside the scope: the no and no+"c" rows are both complete.
            Assert.Equal(2, _host.ErpQuery<int>("SELECT COUNT(*) FROM erp_operate_log WHERE source_biz_no IN (@a, @b) AND is_complete = 1", new { a = no, b = no + "c" }).Single());
        }

        [Fact]
        public async Task WeComEmployeeCapabilityChecker_sorts_employees()
        {
            // A short random prefix on each wecom_id confines the LIKE query to this run's rows,
            // while the names stay unprefixed for the asserts.
            var prefix = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Two qualifying rows, one per license type, then one row per failing rule: status 2,
            // enable 0, license status 0, an expiry in the past, and license type 0.
            var rows = new (string name, int status, int enable, int licenseType, int licenseStatus, DateTime? expire)[]
            {
                ("ok_interop", 1, 1, 2, 1, null),
                ("ok_basic", 1, 1, 1, 1, DateTime.Now.AddDays(1)),
                ("disabled", 2, 1, 2, 1, null),
                ("stopped", 1, 0, 2, 1, null),
                ("unlicensed", 1, 1, 2, 0, null),
                ("expired", 1, 1, 2, 1, DateTime.Now.AddDays(-1)),
                ("none", 1, 1, 0, 1, null),
            };
            foreach (var r in rows)
                _host.Erp(@"INSERT INTO scrm_wecom_employee (wecom_id, wecom_name, wecom_status, wecom_enable, is_config_customer_contact, license_type, license_status, license_expire_time)
VALUES (@id, @name, @status, @enable, 0, @type, @ls, @expire)", new { id = prefix + r.name, r.name, r.status, r.enable, type = r.licenseType, ls = r.licenseStatus, r.expire });
            var ids = _host.ErpQuery<long>("SELECT id FROM scrm_wecom_employee WHERE wecom_id LIKE @p ORDER BY id", new { p = prefix + "%" });

            await TenantLifetimeScopeBuilder.BuildAsync(HostFixture.T1, async (scope, _) =>
            {
                var checker = scope.Resolve<IWeComEmployeeCapabilityChecker>();
                // The id list adds -1 and an id with no row. The WeCom id list adds an unknown id
                // and a blank one. ok_interop is named in both lists yet qualifies once.
                var baseResult = await checker.CheckBaseApiCapabilityAsync(ids.Append(-1).Append(999_999_999), new[] { prefix + "ok_interop", "ghost", " " });
                Assert.Equal(new[] { "ok_interop", "ok_basic" }, baseResult.qualified_list.Select(x => x.wecom_name));
                var reasons = baseResult.unqualified_list.ToDictionary(x => x.wecom_name, x => x.unqualified_reason);
                // An id with no row is reported under a name built from the id. -1 and the blank
                // WeCom id produce no entry, which the count of 7 confirms.
                Assert.Equal("系统不存在该员工记录", reasons["员工ID_999999999"]);
                Assert.Equal("系统不存在该企微成员记录", reasons["ghost"]);
                Assert.Equal("员工账号处于已禁用状态", reasons["disabled"]);
                Assert.Equal("员工账号已被停用", reasons["stopped"]);
                Assert.Equal("员工未分配企微接口调用许可", reasons["unlicensed"]);
                Assert.StartsWith("员工企微接口许可已于", reasons["expired"]);
                Assert.Equal("员工无任何有效企微接口调用许可", reasons["none"]);
                Assert.Equal(7, baseResult.unqualified_list.Count);

                // The customer-contact check is stricter: the license type 1 employee that passed
                // the base check is rejected here.
                var contact = await checker.CheckCustomerContactCapabilityAsync(wecomUserIds: new[] { prefix + "ok_interop", prefix + "ok_basic" });
                Assert.Equal("ok_interop", Assert.Single(contact.qualified_list).wecom_name);
                Assert.StartsWith("员工仅持有基础账号", Assert.Single(contact.unqualified_list).unqualified_reason);
                // Id 0 is skipped like -1, leaving nothing to report.
                Assert.Empty((await checker.CheckBaseApiCapabilityAsync(new long[] { 0 })).unqualified_list);
            });
        }

        [Fact]
        public void OrderManager_serial_numbers_count_up_within_the_second()
        {
            // Both numbers come from the same manager within one scope.
            var (first, second) = InTenant(async scope =>
            {
                var m = scope.Resolve<IOrderManager>();
                return (m.GetFlowSerialNo(), m.GetFlowSerialNo());
            });
            Assert.Matches(@"^F2\d{12}\d{5}$", first);
            // The first 14 characters are "F2" plus 12 digits. Only when they match must the
            // 5-digit tail rise by exactly one, so a change between the two calls goes unchecked.
            if (first.Substring(0, 14) == second.Substring(0, 14))
                Assert.Equal(long.Parse(first.Substring(14)) + 1, long.Parse(second.Substring(14)));
        }
    }
}
