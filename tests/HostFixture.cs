/*
 * Provides the one host that every "host" collection test shares. InitializeAsync first resets
 * state: it recreates the main SQLite file from schema scripts, empties the tables tests count in
 * the OP and ERP MySQL databases, and flushes Redis. It then registers CAP, the subscribers, three
 * EF Core contexts and Redis, builds the Autofac container into the static IocManager.Container
 * and bootstraps it, and last starts two helper services on domains from AppSettings. The Op, Erp
 * and Main helpers run Dapper SQL on new connections so tests can check what the code under test
 * wrote. Parallel runs are disabled because tests share this container, the static collections and
 * the same tables.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using CSRedis;
using Dapper;
using DotNetCore.CAP;
using ELROLIN.Autofac.Extensions;
using ELROLIN.Common.Base.Cap;
using ELROLIN.Core.Dependency;
using ELROLIN.CSRedisCore;
using ELROLIN.EntityFrameworkCore.DbContexts;
using ELROLIN.EntityFrameworkCore.Extensions;
using ELROLIN.StandIns;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Data.Sqlite;
using MySqlConnector;
using NLog.Extensions.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELROLIN.Common.Base.Tests
{
    /// <summary>
    /// Binds the "host" collection name to HostFixture, so xUnit creates one instance for every
    /// class in that collection and disposes it after the last test.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }

    /// <summary>
    /// Builds the root container as a host does, on the local services and the stand-ins, and
    /// starts CAP. Tenant T1 has an ERP database; tenant T2 has no connection strings.
    /// </summary>
    public class HostFixture : IAsyncLifetime
    {
        /// <summary>
        /// Fixed ids that tests use as organisations for published messages, job bindings and
        /// manager calls.
        /// </summary>
        public static readonly Guid T1 = Guid.Parse("11111111-1111-1111-1111-111111111111");
        public static readonly Guid T2 = Guid.Parse("22222222-2222-2222-2222-222222222222");

        public IConfiguration Configuration { get; private set; }
        public string MainDb { get; private set; }
        public BackendGatewayStandIn Gateway { get; private set; }
        public WeComApiStandIn WeCom { get; private set; }

        public async Task InitializeAsync()
        {
            // Read from the output directory, so appsettings.json must be copied there.
            Configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
            // The main database is a fresh SQLite file beside the tests, behind the SQL Server stand-in.
            var mainDbFile = Path.Combine(AppContext.BaseDirectory, new SqliteConnectionStringBuilder(Configuration.GetConnectionString("DataBase")).DataSource);
            // File.Delete does nothing when the file is absent, so each run starts from an empty
            // main database without a prior check.
            File.Delete(mainDbFile);
            MainDb = "Data Source=" + mainDbFile;
            // A local copy, which the DbContext lambda below captures.
            var mainDb = MainDb;
            using (var connection = new SqlServerStandInConnection(mainDb))
            {
                connection.ExecuteScript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", "main.sqlserver.sql")));
                // The store stock script is a template; 9001 matches the store id the stock tests
                // use.
                connection.ExecuteScript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", "main.store_stock.sqlserver.sql")).Replace("{store_id}", "9001"));
            }
            // The OP and ERP databases outlive the run, so these tables are emptied each time,
            // which keeps counts such as log rows starting from zero.
            foreach (var table in new[] { "u_org", "u_org_store", "u_org_config", "u_org_store_pay_terminal", "u_org_employee", "sys_job", "u_org_job_rel", "u_org_job_log", "u_cap_subscribe_log" })
                Op($"DELETE FROM {table}");
            foreach (var table in new[] { "erp_sys_config_param", "erp_operate_log", "scrm_wecom_employee", "scrm_sys_corp_account" })
                Erp($"DELETE FROM {table}");

            // The same client is flushed, passed to RedisHelper's static setup and registered as a
            // singleton, so static and injected callers share one client.
            var redis = new CSRedisClient(Configuration.GetConnectionString("Redis"));
            redis.NodesServerManager.FlushDb();
            RedisHelper.Initialization(redis);

            var services = new ServiceCollection();
            services.AddSingleton(Configuration);
            services.AddLogging(b => b.AddNLog());
            services.AddMemoryCache();
            services.AddHttpClient();
            // Messages are stored in PostgreSQL and carried in memory. DefaultGroupName becomes
            // the start of group_name in subscribe logs, and FailedRetryCount is set to 0 for
            // failed messages.
            services.AddCap(x =>
            {
                x.UsePostgreSql(Configuration.GetConnectionString("CAP_PostgreSql"));
                x.UseInMemoryTransport();
                x.DefaultGroupName = "elrolin.tests";
                x.FailedRetryCount = 0;
            });
            // Called after AddCap; the CAP tests show that it throws ArgumentException for
            // subscriber types that break its rules, so such a type would stop the fixture here.
            services.AddCapSubscribe();
            services.AddDbContext<EfCoreDbContext>(o => o.UseSqlServerStandIn(mainDb));
            var erp = Configuration.GetConnectionString("ERP_MySql");
            // ServerVersion.AutoDetect opens a connection to read the server version, so the MySQL
            // servers must be reachable while services are registered.
            services.AddDbContext<EfCoreOtherDbContext>(o => o.UseMySql(erp, ServerVersion.AutoDetect(erp)));
            var op = Configuration.GetConnectionString("OP_MySql");
            services.AddDbContext<EfCoreOpDbContext>(o => o.UseMySql(op, ServerVersion.AutoDetect(op)));
            services.AddEFCoreRespository();
            services.AddSingleton(redis);
            services.AddSingleton<CSRedisClientFactory>();

            // Populate copies the service registrations into Autofac before the module
            // registration and Build.
            var builder = new ContainerBuilder();
            builder.Populate(services);
            builder.RegisterModule();
            // Stored statically, so tests, jobs and subscribers resolve through IocManager rather
            // than through this fixture.
            IocManager.Container = builder.Build();
            // Must finish before any test publishes, since CAP's processing starts here.
            await IocManager.Resolve<IBootstrapper>().BootstrapAsync();

            // Start returns a more general type, hence the casts.
            Gateway = (BackendGatewayStandIn)new BackendGatewayStandIn(Configuration["AppSettings:ServiceGateWayDomain"],
                new Dictionary<string, string> { ["backend"] = "secret" }).Start();
            WeCom = (WeComApiStandIn)new WeComApiStandIn(Configuration["AppSettings:WeComApiDomain"],
                new Dictionary<string, string> { ["corp1"] = "corp-secret" }).Start();
        }

        public async Task DisposeAsync()
        {
            // Null-conditional because InitializeAsync may have stopped before these were
            // assigned.
            Gateway?.Dispose();
            WeCom?.Dispose();
            // Stops CAP's processing through the same bootstrapper that started it.
            await IocManager.Resolve<IBootstrapper>().DisposeAsync();
        }

        /// <summary>
        /// Each helper opens a new connection per call, so it does not share any transaction a test
        /// holds open.
        /// </summary>
        public int Op(string sql, object param = null)
        {
            using var connection = new MySqlConnection(Configuration.GetConnectionString("OP_MySql"));
            return connection.Execute(sql, param);
        }

        public List<T> OpQuery<T>(string sql, object param = null)
        {
            using var connection = new MySqlConnection(Configuration.GetConnectionString("OP_MySql"));
            // AsList returns the list Dapper already buffered rather than copying it.
            return connection.Query<T>(sql, param).AsList();
        }

        public int Erp(string sql, object param = null)
        {
            using var connection = new MySqlConnection(Configuration.GetConnectionString("ERP_MySql"));
            return connection.Execute(sql, param);
        }

        public List<T> ErpQuery<T>(string sql, object param = null)
        {
            using var connection = new MySqlConnection(Configuration.GetConnectionString("ERP_MySql"));
            return connection.Query<T>(sql, param).AsList();
        }

        /// <summary>
        /// Reads the main database through the same connection type that built its schema.
        /// </summary>
        public List<T> Main<T>(string sql, object param = null)
        {
            using var connection = new SqlServerStandInConnection(MainDb);
            return connection.Query<T>(sql, param).AsList();
        }

        /// <summary>Polls until the condition holds, for work that finishes on CAP's threads.</summary>
        public static async Task<bool> WaitUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            // Checks every 100 ms: with the default 15000 that is up to 150 checks inside the loop
            // plus one more after it, so a condition that becomes true during the final delay
            // still passes. The total wait can exceed timeoutMs by the time the checks themselves
            // take.
            for (var waited = 0; waited < timeoutMs; waited += 100)
            {
                if (condition()) return true;
                await Task.Delay(100);
            }
            return condition();
        }
    }
}
