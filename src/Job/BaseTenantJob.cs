/*
 * Runs one job class once for each organisation bound to it, passing each organisation's ID and
 * its own lifetime scope to the caller's callback. The public sync and async entry points check
 * their callbacks, then hand off to InternalRunInLifeTimeScopeAsync. That method finds the enabled
 * bindings, runs each organisation, and records one OrgJobLog per organisation whether it
 * succeeded or failed. All logs are bulk-inserted once every organisation has finished.
 */
using Autofac;
using ELROLIN.Common.Base;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Entitys.OperateLog;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Exceptions;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.Logging;
using System.Collections;
using System.Diagnostics;
using System.Runtime.CompilerServices;


namespace ELROLIN.Common.Base.Job;

/// <summary>
/// 集团级（多租户）Job执行基类
/// 自动读取u_org_job_rel中绑定的所有启用组织，并发执行Job业务逻辑
/// </summary>
public class BaseTenantJob
{
    /// <summary>
    /// Exactly one of execInScope or execInScopeAsync is used, and the sync callback wins if both
    /// are given; execBeforeScope and the org ID go on to TenantLifetimeScopeBuilder.
    /// </summary>
    private async Task InternalRunInLifeTimeScopeAsync(
        Action<ILifetimeScope, Guid>? execInScope,
        Func<ILifetimeScope, Guid, Task>? execInScopeAsync,
        Action<Microsoft.Extensions.DependencyInjection.IServiceCollection, ContainerBuilder>? execBeforeScope,
        IDictionary? jobDataMap = null)
    {

        if (execInScope == null && execInScopeAsync == null)
        {
            throw new ArgumentException("execInScope和execInScopeAsync不能同时为空");
        }

        // A null result means all bound organisations run, and an org ID limits the query to that
        // one organisation.
        var specifiedOrgId = GetSpecifiedOrgId(jobDataMap);

        var totalStopwatch = Stopwatch.StartNew();
        // This root scope only supplies the logger and the log repository, and it is disposed when
        // the method returns; each organisation's callback gets its scope from
        // TenantLifetimeScopeBuilder.
        using var scope = IocManager.Container.BeginLifetimeScope();
        var logger = scope.Resolve<ILogger<BaseTenantJob>>();
        var jobLogRepository = scope.Resolve<IOpRepository<OrgJobLog, long>>();

        // GetType() gives the runtime subclass, so the derived job's full class name must equal
        // sys_job.class_full_name exactly, or no rows are found.
        var fullClassName = GetType().FullName;

        //查询所有启用且绑定此Job的组织列表
        var orgJobList = specifiedOrgId.HasValue
            ? jobLogRepository.SqlQueryAnonymousType(
                @"SELECT r.org_id,r.job_id,j.name AS job_name FROM u_org_job_rel r
JOIN sys_job j ON r.job_id=j.id
WHERE j.class_full_name=@class_full_name AND j.is_enabled=1 AND r.org_id=@org_id;",
                new { org_id = Guid.Empty, job_id = 0L, job_name = "" },
                new { class_full_name = fullClassName, org_id = specifiedOrgId.Value }, 0)
            : jobLogRepository.SqlQueryAnonymousType(
                @"SELECT r.org_id,r.job_id,j.name AS job_name FROM u_org_job_rel r
JOIN sys_job j ON r.job_id=j.id
WHERE j.class_full_name=@class_full_name AND j.is_enabled=1",
                new { org_id = Guid.Empty, job_id = 0L, job_name = "" },
                new { class_full_name = fullClassName }, 0);

        if (!orgJobList.Any())
        {
            // A job with no bindings returns silently and writes no log rows; only a missing
            // binding for a requested organisation is logged as a warning.
            if (specifiedOrgId.HasValue)
            {
                logger.LogWarning($"任务[{fullClassName}]不存在组织[{specifiedOrgId.Value}]的关联，跳过执行");
            }
            return;
        }

        var orgJobLogList = new List<OrgJobLog>();
        var lockObj = new object();

        // Each async lambda runs synchronously until its first await that has not completed. With
        // the sync callback there is no such await, so organisations run one after another while
        // WhenAll enumerates them. Only async callbacks overlap.
        await Task.WhenAll(orgJobList.Select(async orgJob =>
        {
            var jobLog = new OrgJobLog
            {
                created_date = DateTime.Now,
                org_id = orgJob.org_id,
                job_id = orgJob.job_id,
                job_name = orgJob.job_name ?? fullClassName,
                class_full_name = fullClassName,
                content = orgJob.job_name ?? fullClassName ?? ""
            };

            var jobStopwatch = Stopwatch.StartNew();

            // The try/catch covers each organisation on its own, so one failure is logged as Error
            // and the others still run. WhenAll therefore never faults because of a callback.
            try
            {
                logger.LogInformation($"{jobLog.content} - 开始执行...");

                if (execInScope != null)
                {
                    TenantLifetimeScopeBuilder.Build(orgJob.org_id, execInScope, execBeforeScope);
                }
                else if (execInScopeAsync != null)
                {
                    await TenantLifetimeScopeBuilder.BuildAsync(orgJob.org_id, execInScopeAsync, execBeforeScope);
                }
                else
                {
                    throw new ELROLINException("未传递TenantBuilder.Build参数");
                }

                jobStopwatch.Stop();
                jobLog.elapsed_ms = jobStopwatch.ElapsedMilliseconds;
                jobLog.content = $"{jobLog.content} - 已成功执行，耗时:{jobLog.elapsed_ms}ms";
                jobLog.execute_status = EnumExecuteStatus.Executed;
                logger.LogInformation(jobLog.content ?? "");

                // Async continuations for different organisations can finish on different threads,
                // and List is not thread-safe, so every add goes through lockObj.
                lock (lockObj) { orgJobLogList.Add(jobLog); }
            }
            catch (Exception ex)
            {
                jobStopwatch.Stop();
                jobLog.elapsed_ms = jobStopwatch.ElapsedMilliseconds;
                // The outer and inner exception messages are joined, so a wrapped failure shows
                // both messages in the stored log.
                jobLog.content = $"{jobLog.content} - 执行出错:{ex.Message}{ex.InnerException?.Message}，耗时:{jobLog.elapsed_ms}ms";
                jobLog.execute_status = EnumExecuteStatus.Error;

                lock (lockObj) { orgJobLogList.Add(jobLog); }

                logger.LogError(ex, "执行Job出错");
            }
        }));

        // The logs are written only after every organisation has finished, so none are stored
        // while the job is still running.
        jobLogRepository.InsertBulk(orgJobLogList);

        totalStopwatch.Stop();
        // The count is every organisation found, including those that failed.
        logger.LogInformation($"任务[{fullClassName}]本次执行完成，组织数:{orgJobList.Count}，总耗时:{totalStopwatch.ElapsedMilliseconds}ms");
    }

    /// <summary>
    /// 同步执行Job业务逻辑（异步调用内部实现）
    /// </summary>
    /// <param name="execInScope">业务逻辑回调，参数为组织级LifetimeScope和组织ID</param>
    /// <param name="execBeforeScope">组织级LifetimeScope初始化前的服务注册回调（可选）</param>
    /// <param name="jobDataMap">Quartz传递的JobDataMap，可包含orgId参数来指定执行特定组织</param>
    public void RunInLifeTimeScope(
        Action<ILifetimeScope, Guid>? execInScope,
        Action<Microsoft.Extensions.DependencyInjection.IServiceCollection, ContainerBuilder>? execBeforeScope = null,
        IDictionary? jobDataMap = null)
    {
        // An async lambda passed as an Action compiles to an async void method that returns at its
        // first await, so its work would not finish inside the scope. Such lambdas are refused up
        // front.
        if (execInScope != null && execInScope.Method.IsDefined(typeof(AsyncStateMachineAttribute), false))
        {
            throw new ELROLINException("execInScope不支持执行异步Action");
        }
        if (execBeforeScope != null && execBeforeScope.Method.IsDefined(typeof(AsyncStateMachineAttribute), false))
        {
            throw new ELROLINException("execBeforeScope不支持执行异步Action");
        }
        // The caller's thread is blocked until every organisation has run and the logs are
        // inserted.
        InternalRunInLifeTimeScopeAsync(execInScope, null, execBeforeScope, jobDataMap).GetAwaiter().GetResult();
    }

    /// <summary>
    /// 异步执行Job业务逻辑
    /// </summary>
    /// <param name="execInScope">异步业务逻辑回调，参数为组织级LifetimeScope和组织ID</param>
    /// <param name="execBeforeScope">组织级LifetimeScope初始化前的服务注册回调（可选）</param>
    /// <param name="jobDataMap">Quartz传递的JobDataMap，可包含orgId参数来指定执行特定组织</param>
    public Task RunInLifeTimeScopeAsync(
        Func<ILifetimeScope, Guid, Task> execInScope,
        Action<Microsoft.Extensions.DependencyInjection.IServiceCollection, ContainerBuilder>? execBeforeScope = null,
        IDictionary? jobDataMap = null)
    {
        // The pre-scope registration callback must finish its work before the scope is built, so
        // the async path refuses async lambdas here as well.
        if (execBeforeScope != null && execBeforeScope.Method.IsDefined(typeof(AsyncStateMachineAttribute), false))
        {
            throw new ELROLINException("execBeforeScope不支持执行异步Action");
        }
        return InternalRunInLifeTimeScopeAsync(null, execInScope, execBeforeScope, jobDataMap);
    }

    /// <summary>
    /// 从JobDataMap中获取指定的组织ID
    /// </summary>
    private static Guid? GetSpecifiedOrgId(IDictionary? jobDataMap)
    {
        // A missing key, a null value or text that is not a GUID all give null. So with orgId
        // "abc" the job runs for every bound organisation.
        if (jobDataMap == null || !jobDataMap.Contains("orgId"))
        {
            return null;
        }

        var value = jobDataMap["orgId"];
        if (value == null)
        {
            return null;
        }

        if (Guid.TryParse(value.ToString(), out var orgId))
        {
            return orgId;
        }

        return null;
    }
}
