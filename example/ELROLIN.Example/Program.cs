// A short host for the library: builds the root container as a job host and message consumer
// do, runs one Quartz job derived from BaseTenantJob, receives its message in a subscriber
// derived from BaseTenantCapSubscribe, and runs two main-database jobs in the root scope.
using Autofac;
using Autofac.Extensions.DependencyInjection;
using CSRedis;
using Dapper;
using DotNetCore.CAP;
using ELROLIN.Autofac.Extensions;
using ELROLIN.Common.Base.Cap;
using ELROLIN.Common.Base.Job;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Dtos.Cap;
using ELROLIN.Common.Base.Models.Dtos.Member;
using ELROLIN.Common.Base.Models.Dtos.WhseStock;
using ELROLIN.Common.Base.OpService.Interface;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.CSRedisCore;
using ELROLIN.EntityFrameworkCore.DbContexts;
using ELROLIN.EntityFrameworkCore.Extensions;
using ELROLIN.StandIns;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using NLog;
using NLog.Extensions.Logging;
using Quartz;
using Quartz.Impl;
using System.Text.Json;

namespace ELROLIN.Example
{
    /// <summary>
    /// Host entry point, plus the two tasks that the job and the subscriber complete; Main awaits
    /// them to decide pass or fail.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Org id that the sample OP rows (the job link and the example_greeting config) are
        /// written for; the member balance call also uses it.
        /// </summary>
        public static readonly Guid Tenant = Guid.Parse("11111111-1111-1111-1111-111111111111");
        /// <summary>
        /// Completed by ExampleTenantJob. Continuations run asynchronously, so Main's await does
        /// not resume inline on the Quartz thread that calls TrySetResult.
        /// </summary>
        public static readonly TaskCompletionSource<string> JobDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Completed by ExampleMsgSubscriber when CAP delivers its message, with the same
        /// asynchronous-continuation rule.
        /// </summary>
        public static readonly TaskCompletionSource<string> MessageReceived = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Returns 0 when every step passed and 1 when any failed. Sample data is loaded before the
        /// container is built and bootstrapped, and the steps run one after another.
        /// </summary>
        public static async Task<int> Main()
        {
            // Only warnings and above reach the console, which keeps the step lines readable.
            NLog.LogManager.Setup().LoadConfiguration(b => b.ForLogger().FilterMinLevel(NLog.LogLevel.Warn).WriteToConsole());
            var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
            // Same file that LoadSampleData deletes and recreates, so each run starts from a fresh
            // main database.
            var mainDb = "Data Source=" + Path.Combine(AppContext.BaseDirectory, "main.example.db");
            LoadSampleData(configuration, mainDb);

            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(configuration);
            services.AddLogging(b => b.AddNLog());
            services.AddMemoryCache();
            services.AddHttpClient();
            services.AddCap(x =>
            {
                x.UsePostgreSql(configuration.GetConnectionString("CAP_PostgreSql"));
                // Messages travel in process, while the PostgreSql connection holds CAP's message
                // storage.
                x.UseInMemoryTransport();
                x.DefaultGroupName = "elrolin.example";
                // Failed deliveries are not retried; a subscriber that throws leaves its task
                // unset, so its step times out.
                x.FailedRetryCount = 0;
            });
            services.AddCapSubscribe();
            services.AddDbContext<EfCoreDbContext>(o => o.UseSqlServerStandIn(mainDb));
            // ERP and OP are MySQL databases, each with its server version detected from its own
            // connection string.
            var erp = configuration.GetConnectionString("ERP_MySql");
            services.AddDbContext<EfCoreOtherDbContext>(o => o.UseMySql(erp, ServerVersion.AutoDetect(erp)));
            var op = configuration.GetConnectionString("OP_MySql");
            services.AddDbContext<EfCoreOpDbContext>(o => o.UseMySql(op, ServerVersion.AutoDetect(op)));
            services.AddEFCoreRespository();
            // One client serves both the static RedisHelper and constructor injection (as in
            // WeComTokenProvider), so both reach the same Redis.
            var redis = new CSRedisClient(configuration.GetConnectionString("Redis"));
            RedisHelper.Initialization(redis);
            services.AddSingleton(redis);
            // Gives tenant clients from Redis_{tenantId} when that is configured, else from the
            // shared Redis string.
            services.AddSingleton<CSRedisClientFactory>();
            var builder = new ContainerBuilder();
            builder.Populate(services);
            // Adds every concrete IDependency class of the ELROLIN.* assemblies as its interfaces
            // and as itself, one instance per lifetime scope. It comes after Populate, so for a
            // shared interface these registrations are the later ones and Autofac resolves them by
            // default.
            builder.RegisterModule();
            // Must be set before any IocManager.Resolve, including AppConst's connection-string
            // look-ups and the bootstrapper resolved next.
            IocManager.Container = builder.Build();
            var bootstrapper = IocManager.Resolve<IBootstrapper>();
            await bootstrapper.BootstrapAsync();

            var failed = false;
            // Runs one step and prints its result or its exception message. A failure is recorded
            // instead of rethrown, so the later steps still run.
            async Task Step(string name, Func<Task<string>> step)
            {
                try { Console.WriteLine($"{name}: {await step()}"); }
                catch (Exception ex) { failed = true; Console.WriteLine($"{name}: FAILED {ex.Message}"); }
            }

            var scheduler = await new StdSchedulerFactory().GetScheduler();
            await scheduler.Start();
            // One-shot trigger: the job fires once, right away.
            await scheduler.ScheduleJob(JobBuilder.Create<ExampleTenantJob>().Build(), TriggerBuilder.Create().StartNow().Build());
            // WaitAsync throws TimeoutException after 30 s if JobDone is never completed, and Step
            // reports that as FAILED.
            await Step("Quartz job (BaseTenantJob)", () => JobDone.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            // This wait starts only after the job step; a message delivered earlier has already
            // set the task, so the wait then returns at once.
            await Step("CAP subscriber (BaseTenantCapSubscribe)", () => MessageReceived.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            await scheduler.Shutdown();

            // The scope gives these calls their own per-scope service instances, disposed when the
            // block ends.
            using (var scope = IocManager.Container.BeginLifetimeScope())
            {
                await Step("IMemberManager.EWalletChangeBalanceV2", async () =>
                {
                    // Requests a change of 25 for user 1 of store 9001 with trade type 收入. The
                    // sample row starts at balance 10, so the printed balance shows what the call
                    // did to it.
                    var result = scope.Resolve<IMemberManager>().EWalletChangeBalanceV2(Tenant, new EwalletBalanceChangeInputDto
                    {
                        user_id = 1, store_id = 9001, trade_type = EnumUpdateMbrACAccountTradeType.收入, pay_amount = 25,
                        biz_no = "EX1", trade_source = (int)EnumAppType.管理后台, is_notify_vc_balance_change = false
                    });
                    // Reads the stored balance back with raw SQL in the same scope, so the output
                    // shows the row as it stands after the call.
                    return $"Success={result.Success}, balance now {scope.Resolve<ELROLIN.EntityFrameworkCore.Repositories.IRepository>().ExecuteSqlScalar<decimal>("SELECT balance FROM tb_mbr_card_user WHERE user_id=1")}";
                });
                await Step("IWhseStockManager.CheckBizChangeWhseStockResult", async () =>
                {
                    // The item matches the sample row in tb_whse_sku_stock_9001 (product 500 on
                    // whse, area and shelf 1), whose count is 96, the figure the success text
                    // gives as 100 - 4.
                    var result = scope.Resolve<IWhseStockManager>().CheckBizChangeWhseStockResult(9001, 100, EnumWhseStockChangeSourceBizType.POS销售, "EX-SALE-1",
                        new WhseStockChangeItemDto { product_id = 500, whse_id = 1, area_id = 1, shelf_id = 1, change_num = -4 });
                    // A failed result becomes an exception, so Step prints its Message as FAILED.
                    if (!result.Success) throw new InvalidOperationException(result.Message);
                    return "stock change confirmed (100 - 4 = 96)";
                });
            }

            // Disposed only after the scope has closed and every step has run.
            await bootstrapper.DisposeAsync();
            Console.WriteLine(failed ? "example: a step failed" : "example: all steps passed");
            return failed ? 1 : 0;
        }

        /// <summary>A fresh main database with a member and a stock row; OP and ERP rows of the example's own.</summary>
        private static void LoadSampleData(IConfiguration configuration, string mainDb)
        {
            // Removes the previous database file; File.Delete does nothing when the file is
            // absent, so the first run works too.
            File.Delete(Path.Combine(AppContext.BaseDirectory, "main.example.db"));
            using (var main = new SqlServerStandInConnection(mainDb))
            {
                main.ExecuteScript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", "main.sqlserver.sql")));
                // The per-store script gets {store_id} set to 9001, giving the table name that
                // AppConst.StoreWhseSKUStockTb(9001) returns.
                main.ExecuteScript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema", "main.store_stock.sqlserver.sql")).Replace("{store_id}", "9001"));
                // User 1 starts at balance 10 and product 500 at count 96; the steps in Main read
                // these rows.
                main.Execute("INSERT INTO tb_mbr_card_user (user_id, balance) VALUES (1, 10)");
                main.Execute("INSERT INTO tb_whse_sku_stock_9001 (store_id, whse_id, area_id, shelf_id, product_id, sku_id, count) VALUES (9001, 1, 1, 1, 500, 500, 96)");
            }
            using (var op = new MySqlConnection(configuration.GetConnectionString("OP_MySql")))
            {
                // The sys_job row names the job by its class's full name.
                var cls = typeof(ExampleTenantJob).FullName;
                // Earlier sample rows are removed first so reruns do not duplicate them. The link
                // rows are deleted before their sys_job rows because the join needs the job row to
                // find them.
                op.Execute("DELETE r FROM u_org_job_rel r JOIN sys_job j ON r.job_id=j.id WHERE j.class_full_name=@cls; DELETE FROM sys_job WHERE class_full_name=@cls; DELETE FROM u_org_config WHERE org_id=@Tenant AND config_code='example_greeting'", new { cls, Tenant });
                // LAST_INSERT_ID() returns the id of the sys_job row inserted just before on this
                // connection, which links that job to Tenant.
                op.Execute("INSERT INTO sys_job (name, class_full_name, is_enabled) VALUES ('示例任务', @cls, 1); INSERT INTO u_org_job_rel (org_id, job_id) VALUES (@Tenant, LAST_INSERT_ID())", new { cls, Tenant });
                // JSON with a text field, matching the { text = "" } template the job reads it
                // with.
                op.Execute("INSERT INTO u_org_config (org_id, config_code, config_value) VALUES (@Tenant, 'example_greeting', '{\"text\":\"你好\"}')", new { Tenant });
            }
            using (var erp = new MySqlConnection(configuration.GetConnectionString("ERP_MySql")))
            {
                // Delete then insert keeps one example_emp row per run; the job checks that WeCom
                // id.
                erp.Execute("DELETE FROM scrm_wecom_employee WHERE wecom_id='example_emp'");
                erp.Execute("INSERT INTO scrm_wecom_employee (wecom_id, wecom_name, wecom_status, wecom_enable, is_config_customer_contact, license_type, license_status) VALUES ('example_emp', '示例员工', 1, 1, 0, 2, 1)");
            }
        }
    }

    /// <summary>
    /// Quartz job whose Execute passes its work to BaseTenantJob.RunInLifeTimeScopeAsync along with
    /// the merged job data; the callback receives a scope and an org id.
    /// </summary>
    public class ExampleTenantJob : BaseTenantJob, IJob
    {
        public Task Execute(IJobExecutionContext context) => RunInLifeTimeScopeAsync(async (scope, orgId) =>
        {
            // Deserializes the org's example_greeting value into the anonymous { text } shape.
            var greeting = scope.Resolve<IOrgConfigManager>().GetConfigValue("example_greeting", orgId, new { text = "" }).text;
            var check = await scope.Resolve<IWeComEmployeeCapabilityChecker>().CheckBaseApiCapabilityAsync(wecomUserIds: new[] { "example_emp" });
            // Pushes a message to user 1 with category "公告需回复", title "示例消息" and the greeting as
            // content.
            scope.Resolve<ISysBizMsgManager>().PushInBoxBizMsg(orgId, "公告需回复", new List<long> { 1 }, "示例消息", greeting);
            // TrySetResult keeps only the first result, without throwing, if the callback runs
            // again.
            Program.JobDone.TrySetResult($"org {orgId}: config text \"{greeting}\", qualified employees {string.Join(",", check.qualified_list.Select(x => x.wecom_name))}, in-box message pushed");
        }, jobDataMap: context.MergedJobDataMap);
    }

    public class ExampleMsgSubscriber : BaseTenantCapSubscribe
    {
        /// <summary>
        /// Data stays a JsonElement and is read by property name, so a missing title, userIdList or
        /// msgType throws and MessageReceived is never set.
        /// </summary>
        [CapSubscribe("sys.biz.msg.generate")]
        public void OnBizMsg(TenantCapMsgDto<JsonElement> msg) => RunInLifeTimeScope(msg, (scope, orgId) =>
            Program.MessageReceived.TrySetResult($"org {orgId}: \"{msg.data.GetProperty("title").GetString()}\" to users {msg.data.GetProperty("userIdList")}, msgType {msg.data.GetProperty("msgType")}"));
    }
}
