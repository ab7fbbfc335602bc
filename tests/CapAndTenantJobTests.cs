/*
 * Exercises tenant-scoped CAP subscribers and tenant jobs against the host that HostFixture
 * builds. CAP calls the test subscribers on its own threads through instances the container makes,
 * so they record what they handled in static collections. Tests publish a message, poll with
 * HostFixture.WaitUntil, then read those collections and the u_cap_subscribe_log rows, finding
 * each row by a unique key inside the logged payload. Tenant job tests bind job classes to
 * organisations through sys_job and u_org_job_rel rows, run the jobs directly and read
 * u_org_job_log. The last CAP test emits faulty subscriber types at runtime so AddCapSubscribe's
 * start-up checks can be seen to fail.
 */
using Autofac;
using DotNetCore.CAP;
using ELROLIN.Common.Base.Cap;
using ELROLIN.Common.Base.Job;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Dtos.Cap;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.Json;
using Xunit;

namespace ELROLIN.Common.Base.Tests
{
    /// <summary>
    /// Message body for the test topics: key tells each published message apart, and mode picks
    /// what Work does with it ("ok", "fail" or "slow").
    /// </summary>
    public class TestPayload
    {
        public string key { get; set; }
        public string mode { get; set; }
    }

    /// <summary>Records each run by its payload key; "fail" throws, "slow" outlasts the log threshold.</summary>
    public class TestTenantSubscriber : BaseTenantCapSubscribe
    {
        /// <summary>
        /// Static so the test class can read what container-made instances recorded. Entries are
        /// keyed by the payload key, so different messages never share an entry; each value holds
        /// the tenant resolved inside the scope and the local time of the run.
        /// </summary>
        public static readonly ConcurrentDictionary<string, (Guid TenantId, DateTime At)> Runs = new();

        private static void Work(ILifetimeScope scope, TestPayload payload)
        {
            // Recorded before the mode checks, so a failing run still leaves its tenant here,
            // which the first test asserts for the "fail" message.
            Runs[payload.key] = (scope.Resolve<ICurrentUserContext>().TenantId, DateTime.Now);
            if (payload.mode == "fail") throw new InvalidOperationException("boom " + payload.key);
            // 1300 ms keeps elapsed_ms above the 1000 that the first test requires, with room for
            // timer slack.
            if (payload.mode == "slow") Thread.Sleep(1300);
        }

        /// <summary>
        /// Synchronous handler; the first test checks that the scope passed to the lambda carries
        /// the message's organisation as its tenant.
        /// </summary>
        [CapSubscribe("elrolin.tests.sync")]
        public void Handle(TenantCapMsgDto<TestPayload> msg) => RunInLifeTimeScope(msg, (scope, _) => Work(scope, msg.data));

        /// <summary>
        /// Asynchronous counterpart on its own topic; the first test sends its failing message
        /// here, so error logging is checked for the async form.
        /// </summary>
        [CapSubscribe("elrolin.tests.async")]
        public Task HandleAsync(TenantCapMsgDto<TestPayload> msg) => RunInLifeTimeScopeAsync(msg, async (scope, _) =>
        {
            // Forces a real asynchronous continuation, so Work and its exception happen after the
            // lambda has already returned a pending task.
            await Task.Yield();
            Work(scope, msg.data);
        });
    }

    public class TestCaptureSubscriber : BaseTenantCapSubscribe
    {
        /// <summary>
        /// Collects messages that the managers publish; JsonElement leaves the body untyped so
        /// tests read fields by their serialized names. It is static and never cleared, so tests
        /// pick out their own entries by a unique title or remark.
        /// </summary>
        public static readonly ConcurrentQueue<(string Topic, TenantCapMsgDto<JsonElement> Msg)> Received = new();

        [CapSubscribe("sys.biz.msg.generate")]
        public void OnBizMsg(TenantCapMsgDto<JsonElement> msg) => Received.Enqueue(("sys.biz.msg.generate", msg));

        [CapSubscribe("account.storevaluecard.change")]
        public void OnAccountChange(TenantCapMsgDto<JsonElement> msg) => Received.Enqueue(("account.storevaluecard.change", msg));
    }

    /// <summary>
    /// Each job class's full name keys its sys_job row and its log rows, so separate types keep the
    /// job tests' rows apart; TestUnboundTenantJob is never given a sys_job row.
    /// </summary>
    public class TestTenantJob : BaseTenantJob { }
    public class TestFailingTenantJob : BaseTenantJob { }
    public class TestUnboundTenantJob : BaseTenantJob { }

    [Collection("host")]
    public class CapTests
    {
        private readonly HostFixture _host;

        public CapTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, and a fresh key lets Logs find
        /// exactly this message's log row by searching the content text.
        /// </summary>
        private static TenantCapMsgDto<TestPayload> Msg(Guid org, string mode, out string key)
        {
            key = Guid.NewGuid().ToString("N");
            return TenantCapMsgFactory.Create(org, new TestPayload { key = key, mode = mode });
        }

        /// <summary>
        /// Depends on the log content holding the serialized payload; a run that writes no row
        /// gives an empty list, as the "ok" message does.
        /// </summary>
        private List<dynamic> Logs(string key) =>
            _host.OpQuery<dynamic>("SELECT * FROM u_cap_subscribe_log WHERE content LIKE @k", new { k = $"%{key}%" });

        [Fact]
        public async Task Published_messages_run_in_the_tenant_scope_and_log_failures_and_slow_runs()
        {
            // T1 can build its tenant scope and T2 cannot. Of these four messages, only the fast
            // ok one on T1 should leave no log row; the failure, the slow run and the T2 message
            // are all logged.
            var publisher = IocManager.Resolve<ICapPublisher>();
            publisher.PublishWrap("elrolin.tests.sync", Msg(HostFixture.T1, "ok", out var okKey));
            publisher.PublishWrap("elrolin.tests.async", Msg(HostFixture.T1, "fail", out var failKey));
            publisher.PublishWrap("elrolin.tests.sync", Msg(HostFixture.T1, "slow", out var slowKey));
            publisher.PublishWrap("elrolin.tests.sync", Msg(HostFixture.T2, "ok", out var noTenantKey));

            // Waits only on the three logged runs, since a fast successful run writes nothing to
            // poll for.
            Assert.True(await HostFixture.WaitUntil(() => Logs(failKey).Count == 1 && Logs(slowKey).Count == 1 && Logs(noTenantKey).Count == 1));
            Assert.Equal(HostFixture.T1, TestTenantSubscriber.Runs[okKey].TenantId);
            Assert.Equal(HostFixture.T1, TestTenantSubscriber.Runs[failKey].TenantId);
            // The T2 handler body never ran: the scope could not be built, and that is logged as
            // an error whose content names the missing configuration.
            Assert.False(TestTenantSubscriber.Runs.ContainsKey(noTenantKey));

            var fail = Logs(failKey).Single();
            // Columns come back as dynamic values, hence the casts on both sides of each
            // comparison.
            Assert.Equal((int)EnumExecuteStatus.Error, (int)fail.execute_status);
            Assert.StartsWith("异常：boom " + failKey, (string)fail.content);
            Assert.Equal("elrolin.tests.async", (string)fail.topic);
            // The fixture's DefaultGroupName is "elrolin.tests"; CAP appends its default version
            // to form the group name stored here.
            Assert.Equal("elrolin.tests.v1", (string)fail.group_name);
            Assert.False(string.IsNullOrEmpty((string)fail.cap_msg_id));
            Assert.Equal(typeof(TestTenantSubscriber).FullName, (string)fail.subscriber);

            var slow = Logs(slowKey).Single();
            // A slow but successful run is logged with status Executed along with its elapsed
            // time.
            Assert.Equal((int)EnumExecuteStatus.Executed, (int)slow.execute_status);
            Assert.True((long)slow.elapsed_ms >= 1000);

            var noTenant = Logs(noTenantKey).Single();
            Assert.Equal((int)EnumExecuteStatus.Error, (int)noTenant.execute_status);
            // The org_id column keeps the tenant even though no tenant scope could be made for it.
            Assert.Equal(HostFixture.T2, (Guid)noTenant.org_id);
            Assert.Contains("配置不存在", (string)noTenant.content);

            // A fast successful run leaves no log row at all.
            Assert.Empty(Logs(okKey));
        }

        [Fact]
        public async Task Delayed_message_arrives_after_its_delay()
        {
            // sentAt is read before publishing, so the measured gap can only be longer than the
            // real delay; 2.9 s instead of 3 allows for clock resolution.
            var sentAt = DateTime.Now;
            IocManager.Resolve<ICapPublisher>().PublishDelayWrap(TimeSpan.FromSeconds(3), "elrolin.tests.sync", Msg(HostFixture.T1, "ok", out var key));
            // A 30 s ceiling instead of the default 15 s leaves room for the delay plus CAP's
            // scheduling of delayed messages.
            Assert.True(await HostFixture.WaitUntil(() => TestTenantSubscriber.Runs.ContainsKey(key), 30000));
            Assert.True(TestTenantSubscriber.Runs[key].At - sentAt >= TimeSpan.FromSeconds(2.9));
        }

        [Fact]
        public void Synchronous_form_rejects_an_async_lambda()
        {
            // An async lambda given where a void-returning delegate is expected becomes an async
            // void method whose work can outlive the call, so the synchronous form throws instead
            // of running it.
            var ex = Assert.Throws<ELROLINException>(() => new TestTenantSubscriber().RunInLifeTimeScope(
                Msg(HostFixture.T1, "ok", out _), async (scope, orgId) => await Task.Yield()));
            Assert.Equal("execInScope不支持执行异步Action", ex.Message);
        }

        [Fact]
        public void Log_content_is_cut_at_4000_without_splitting_a_surrogate_pair()
        {
            // 3000 ASCII characters plus 1000 emoji of two UTF-16 units each make a 5000-unit
            // payload, so the log content has to be cut.
            var msg = TenantCapMsgFactory.Create(HostFixture.T1, new string('a', 3000) + string.Concat(Enumerable.Repeat("😀", 1000)));
            var content = BaseTenantCapSubscribe.BuildCapSubscribeLogContent("boom", msg);
            Assert.StartsWith("异常：boom\r\n参数：{", content);
            // Truncated content ends with a note naming the 4000 limit, and the whole string, note
            // included, stays within 4000.
            Assert.EndsWith("已截断至 4000）", content);
            Assert.True(content.Length <= 4000);
            // Every high surrogate must be followed by a low surrogate, so no emoji is split in
            // half at the cut.
            Assert.All(Enumerable.Range(0, content.Length), i =>
                Assert.False(char.IsHighSurrogate(content[i]) && (i + 1 == content.Length || !char.IsLowSurrogate(content[i + 1]))));
            // 2 + 3×2 + 100 = 108 UTF-16 units cut to 60; the character before the inserted
            // ellipsis must not be an unpaired high surrogate.
            var cut = BaseTenantCapSubscribe.TruncateForCapLog("ab😀😀😀" + new string('x', 100), 60);
            Assert.False(char.IsHighSurrogate(cut[cut.IndexOf('…') - 1]));
            // Input within the limit comes back unchanged, with no ellipsis.
            Assert.Equal("short", BaseTenantCapSubscribe.TruncateForCapLog("short", 4000));

            // Builds a configuration holding only the CAP_MySql connection string, which is the
            // value ResolveCapSchemaName reads.
            IConfiguration Config(string cs) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["ConnectionStrings:CAP_MySql"] = cs }).Build();
            // The spaces around the DATABASE value are trimmed; Initial Catalog is accepted as
            // another key; a string with neither key gives an empty name.
            Assert.Equal("cap_db", BaseTenantCapSubscribe.ResolveCapSchemaName(Config("Server=x;DATABASE= cap_db ;Uid=u")));
            Assert.Equal("cat", BaseTenantCapSubscribe.ResolveCapSchemaName(Config("Server=x;Initial Catalog=cat")));
            Assert.Equal("", BaseTenantCapSubscribe.ResolveCapSchemaName(Config("Server=x")));
        }

        [Fact]
        public async Task Managers_publish_biz_messages_and_account_changes()
        {
            // The GUID in the title, which is also used as the remark, marks this run's messages
            // in the shared static Received queue.
            var title = "title " + Guid.NewGuid().ToString("N");
            using (var scope = IocManager.Container.BeginLifetimeScope())
            {
                var bizMsg = scope.Resolve<ISysBizMsgManager>();
                // Five ids go in and the published list is 5 and 8: the duplicate 5, the 0 and the
                // negative −3 are dropped.
                bizMsg.PushInBoxBizMsg(HostFixture.T1, "公告需回复", new List<long> { 5, 5, 0, -3, 8 }, title, "content");
                // A list that ends up empty after this filtering publishes nothing, which the test
                // checks after a pause at its end.
                bizMsg.PushInBoxBizMsg(HostFixture.T1, "公告需回复", new List<long> { 0 }, title + " empty", "content");
                // The arguments as the assertions read them back: user 11, amount 9.5, remark
                // title, target user 12.
                scope.Resolve<IMemberManager>().UpdateMbrACAccount(HostFixture.T1, EnumUpdateMbrACAccountType.转账, 11, 9.5m, "", title, 12);
            }

            Assert.True(await HostFixture.WaitUntil(() =>
                TestCaptureSubscriber.Received.Any(x => x.Topic == "sys.biz.msg.generate" && x.Msg.data.GetProperty("title").GetString() == title)
                && TestCaptureSubscriber.Received.Any(x => x.Topic == "account.storevaluecard.change" && x.Msg.data.GetProperty("remark").GetString() == title)));
            // Single also proves that the manager call published its message once.
            var biz = TestCaptureSubscriber.Received.Single(x => x.Topic == "sys.biz.msg.generate" && x.Msg.data.GetProperty("title").GetString() == title).Msg;
            Assert.Equal(HostFixture.T1, biz.org_id);
            Assert.Equal((int)EnumSysBizMsgType.公告需回复, biz.data.GetProperty("msgType").GetInt32());
            // The sequence comparison also checks order, so the kept ids keep their input order.
            Assert.Equal(new[] { 5L, 8L }, biz.data.GetProperty("userIdList").EnumerateArray().Select(x => x.GetInt64()));
            var account = TestCaptureSubscriber.Received.Single(x => x.Topic == "account.storevaluecard.change" && x.Msg.data.GetProperty("remark").GetString() == title).Msg.data;
            Assert.Equal(11, account.GetProperty("user_id").GetInt64());
            Assert.Equal(12, account.GetProperty("to_user_id").GetInt64());
            Assert.Equal(9.5m, account.GetProperty("amount").GetDecimal());
            Assert.Equal((int)EnumUpdateMbrACAccountType.转账, account.GetProperty("type").GetInt32());

            // Half a second gives the filtered-out message time to arrive, had it been published,
            // before its absence is asserted.
            await Task.Delay(500);
            Assert.DoesNotContain(TestCaptureSubscriber.Received, x => x.Topic == "sys.biz.msg.generate" && x.Msg.data.GetProperty("title").GetString() == title + " empty");
        }

        /// <summary>
        /// Each wrong subscriber is emitted into an assembly of its own; each later one fails a check
        /// that runs earlier than the one before, so every call reports the newest.
        /// </summary>
        [Fact]
        public void AddCapSubscribe_stops_start_up_for_wrong_subscribers()
        {
            // The handler parameter is string, not a TenantCapMsgDto type.
            var wrongParameter = Emit("WrongParameter", typeof(BaseTenantCapSubscribe), typeof(string), null);
            Assert.Contains("订阅方法参数必须本身是或继承自", Assert.Throws<ArgumentException>(() => new ServiceCollection().AddCapSubscribe()).Message);

            // The parameter is correct, but the constructor takes IConfiguration, which the check
            // reports as a tenant dependency.
            Emit("WrongConstructor", typeof(BaseTenantCapSubscribe), typeof(TenantCapMsgDto), typeof(IConfiguration));
            Assert.Contains("构造函数注入了租户依赖：IConfiguration", Assert.Throws<ArgumentException>(() => new ServiceCollection().AddCapSubscribe()).Message);

            // The parameter and constructor are correct, but the base type is object.
            Emit("NotDerived", typeof(object), typeof(TenantCapMsgDto), null);
            Assert.Contains("未继承 BaseTenantCapSubscribe", Assert.Throws<ArgumentException>(() => new ServiceCollection().AddCapSubscribe()).Message);
            // Checks that the first emitted type was created.
            Assert.NotNull(wrongParameter);
        }

        /// <summary>
        /// Defines a public class in a new run-only dynamic assembly. The class derives from
        /// baseType, implements ICapSubscribe and has one void Handle(parameterType) marked
        /// CapSubscribe on topic "elrolin.tests." plus name. Its constructor takes ctorParameter
        /// when one is given, ignores it, and only calls the base parameterless constructor.
        /// </summary>
        private static Type Emit(string name, Type baseType, Type parameterType, Type ctorParameter)
        {
            var assembly = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("ELROLIN.Tests.Emitted." + name), AssemblyBuilderAccess.Run);
            var type = assembly.DefineDynamicModule(name).DefineType("ELROLIN.Tests.Emitted." + name, TypeAttributes.Public | TypeAttributes.Class, baseType, new[] { typeof(ICapSubscribe) });
            var ctor = type.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, ctorParameter == null ? Type.EmptyTypes : new[] { ctorParameter });
            var il = ctor.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            // The null-forgiving operator assumes baseType declares a public parameterless
            // constructor.
            il.Emit(OpCodes.Call, baseType.GetConstructor(Type.EmptyTypes)!);
            il.Emit(OpCodes.Ret);
            var method = type.DefineMethod("Handle", MethodAttributes.Public, typeof(void), new[] { parameterType });
            // Uses the attribute's (string, bool) constructor and passes false as the second
            // argument.
            method.SetCustomAttribute(new CustomAttributeBuilder(typeof(CapSubscribeAttribute).GetConstructor(new[] { typeof(string), typeof(bool) })!, new object[] { "elrolin.tests." + name, false }));
            method.GetILGenerator().Emit(OpCodes.Ret);
            // CreateType completes the type; before that it cannot be instantiated or used as a
            // runtime type.
            return type.CreateType();
        }
    }

    [Collection("host")]
    public class BaseTenantJobTests
    {
        private readonly HostFixture _host;

        public BaseTenantJobTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// Inserts an enabled sys_job row named after the class plus "任务", which is the name the
        /// success log content starts with. It then adds one u_org_job_rel row per organisation,
        /// and INSERT…SELECT takes the job id by class name from the row just added.
        /// </summary>
        private void Bind(Type jobType, params Guid[] orgs)
        {
            _host.Op("INSERT INTO sys_job (name, class_full_name, is_enabled) VALUES (@name, @cls, 1)", new { name = jobType.Name + "任务", cls = jobType.FullName });
            foreach (var org in orgs)
                _host.Op("INSERT INTO u_org_job_rel (org_id, job_id) SELECT @org, id FROM sys_job WHERE class_full_name=@cls", new { org, cls = jobType.FullName });
        }

        /// <summary>
        /// Ordered by id, so rows appear in run order.
        /// </summary>
        private List<dynamic> Logs(Type jobType) =>
            _host.OpQuery<dynamic>("SELECT * FROM u_org_job_log WHERE class_full_name=@cls ORDER BY id", new { cls = jobType.FullName });

        [Fact]
        public async Task Runs_every_bound_organisation_in_its_tenant_scope()
        {
            // T1 can build its scope and T2 cannot, so one run succeeds and the other is logged as
            // failed.
            Bind(typeof(TestTenantJob), HostFixture.T1, HostFixture.T2);
            var seen = new ConcurrentBag<Guid>();
            // The lambda runs for each bound organisation that gets a scope; seen collects the
            // tenant each scope reports.
            new TestTenantJob().RunInLifeTimeScope((scope, orgId) => seen.Add(scope.Resolve<ICurrentUserContext>().TenantId));
            // Only T1 reached the lambda; T2 failed before it.
            Assert.Equal(new[] { HostFixture.T1 }, seen);
            var logs = Logs(typeof(TestTenantJob));
            Assert.Equal(2, logs.Count);
            var ok = logs.Single(x => (Guid)x.org_id == HostFixture.T1);
            Assert.Equal((int)EnumExecuteStatus.Executed, (int)ok.execute_status);
            Assert.StartsWith("TestTenantJob任务 - 已成功执行", (string)ok.content);
            var failed = logs.Single(x => (Guid)x.org_id == HostFixture.T2);
            Assert.Equal((int)EnumExecuteStatus.Error, (int)failed.execute_status);
            Assert.Contains("配置不存在", (string)failed.content);

            // An orgId in the job data map narrows the run to that organisation.
            await new TestTenantJob().RunInLifeTimeScopeAsync(async (scope, orgId) => await Task.Yield(),
                jobDataMap: new Dictionary<string, object> { ["orgId"] = HostFixture.T1.ToString() });
            // One extra row, since only T1 ran this time.
            Assert.Equal(3, Logs(typeof(TestTenantJob)).Count);
        }

        [Fact]
        public async Task Failing_work_unbound_jobs_and_async_lambdas()
        {
            Bind(typeof(TestFailingTenantJob), HostFixture.T1);
            // The lambda throws at once, yet the call completes without throwing: the failure is
            // written to the log with the exception message.
            await new TestFailingTenantJob().RunInLifeTimeScopeAsync((scope, orgId) => throw new InvalidOperationException("job failed"));
            var log = Assert.Single(Logs(typeof(TestFailingTenantJob)));
            Assert.Equal((int)EnumExecuteStatus.Error, (int)log.execute_status);
            Assert.Contains("执行出错:job failed", (string)log.content);

            // This class has no sys_job row, so there is no organisation to run and no log is
            // written.
            new TestUnboundTenantJob().RunInLifeTimeScope((scope, orgId) => { });
            Assert.Empty(Logs(typeof(TestUnboundTenantJob)));

            // The same refusal and message as the CAP form.
            Assert.Equal("execInScope不支持执行异步Action", Assert.Throws<ELROLINException>(() =>
                new TestTenantJob().RunInLifeTimeScope(async (scope, orgId) => await Task.Yield())).Message);
        }
    }
}
