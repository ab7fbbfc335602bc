/*
 * Runs a subscriber callback inside a lifetime scope that TenantLifetimeScopeBuilder builds for
 * the message's org_id, timing both the whole run and the callback alone. Both entry points reject
 * async lambdas where they would be invoked without being awaited, then pass the callback to the
 * builder. A finally around the callback writes a CapSubscribeLog row through that scope for each
 * failure and for slow successes. If the run fails before the callback starts,
 * RecordFailureOutsideScope writes the error row through IocManager instead. Every run ends with a
 * LogElapsed line, and failures while logging are swallowed so the original exception still
 * propagates.
 */
using Autofac;
using DotNetCore.CAP;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Entitys.OperateLog;
using ELROLIN.Common.Base.Models.Dtos.Cap;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Exceptions;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace ELROLIN.Common.Base.Cap
{
    /// <summary>
    /// 租户Cap订阅基类
    /// 统一处理租户数据库解析逻辑，所有订阅都通过此方法解析数据库，获得租户对应的ILifetimeScope
    /// </summary>
    public class BaseTenantCapSubscribe : ICapSubscribe
    {
        /// <summary>
        /// 普通Action接收（同步方法调用），使用lambda表达式，函数返回声明了 void的函数
        /// </summary>
        public void RunInLifeTimeScope(TenantCapMsgDto msgDto, Action<ILifetimeScope, Guid> execInScope, Action<IServiceCollection, ContainerBuilder> execBeforeScope = null)
        {
            //同步方法内无法等待异步Action，传入异步Action时直接抛出异常
            if (execInScope != null && execInScope.Method.IsDefined(typeof(AsyncStateMachineAttribute), false))
            {
                // An async lambda passed as Action compiles to async void, so Invoke would return
                // at its first pending await. The remainder would then run after timing and
                // logging finished, and its exceptions would never reach the catch below. The
                // compiler marks such lambdas with AsyncStateMachineAttribute, which this check
                // detects; execBeforeScope is checked the same way.
                throw new ELROLINException("execInScope不支持执行异步Action", EnumStateCode.Error);
            }
            if (execBeforeScope != null && execBeforeScope.Method.IsDefined(typeof(AsyncStateMachineAttribute), false))
            {
                throw new ELROLINException("execBeforeScope不支持执行异步Action", EnumStateCode.Error);
            }

            // Times the whole run, including scope building and any fallback log write;
            // callbackWatch below times only the business callback.
            var stopwatch = Stopwatch.StartNew();
            var isSuccess = false;
            // Set once the builder reaches the callback, so the outer catch can tell whether the
            // in-scope finally has already recorded the run.
            var callbackInvoked = false;
            try
            {
                TenantLifetimeScopeBuilder.Build(msgDto.org_id, (scope, orgId) =>
                {
                    callbackInvoked = true;
                    var callbackWatch = Stopwatch.StartNew();
                    var callbackSucceeded = false;
                    string callbackError = null;
                    try
                    {
                        execInScope?.Invoke(scope, orgId);
                        callbackSucceeded = true;
                    }
                    catch (Exception ex)
                    {
                        // Message and inner message are joined with no separator, e.g. "Timeout"
                        // and "Socket closed" give "TimeoutSocket closed"; a null inner exception
                        // adds nothing.
                        callbackError = ex.Message + ex.InnerException?.Message;
                        throw;
                    }
                    finally
                    {
                        callbackWatch.Stop();
                        // Runs inside the callback, so the row goes through the repository of the
                        // scope the builder supplied; GetType().FullName names the derived
                        // subscriber, not this base class.
                        RecordSlowExecutionIfNeeded(scope, orgId, GetType().FullName,
                            callbackWatch.ElapsedMilliseconds, callbackSucceeded, callbackError, msgDto);
                    }
                }, execBeforeScope);
                isSuccess = true;
            }
            catch (Exception ex)
            {
                // Writes a fallback row only when the callback never ran, such as when scope
                // building failed, then rethrows unchanged.
                RecordFailureOutsideScope(msgDto, callbackInvoked, stopwatch.ElapsedMilliseconds, ex);
                throw;
            }
            finally
            {
                LogElapsed(msgDto, stopwatch.ElapsedMilliseconds, isSuccess);
            }
        }

        /// <summary>
        /// 异步Action接收（异步方法调用），使用lambda表达式，并且还声明了 ***执行异步函数的函数***，
        /// 如果不引进异步概念的话，业务层最终执行的仍是同步函数
        /// </summary>
        public async Task RunInLifeTimeScopeAsync(TenantCapMsgDto msgDto, Func<ILifetimeScope, Guid, Task> execInScope, Action<IServiceCollection, ContainerBuilder> execBeforeScope = null)
        {
            //execBeforeScope为同步调用，传入异步Action时直接抛出异常
            if (execBeforeScope != null && execBeforeScope.Method.IsDefined(typeof(AsyncStateMachineAttribute), false))
            {
                throw new ELROLINException("execBeforeScope不支持执行异步Action", EnumStateCode.Error);
            }

            var stopwatch = Stopwatch.StartNew();
            var isSuccess = false;
            var callbackInvoked = false;
            try
            {
                await TenantLifetimeScopeBuilder.BuildAsync(msgDto.org_id, async (scope, orgId) =>
                {
                    callbackInvoked = true;
                    var callbackWatch = Stopwatch.StartNew();
                    var callbackSucceeded = false;
                    string callbackError = null;
                    try
                    {
                        // A null execInScope counts as a success of near-zero duration, so it
                        // normally writes no row.
                        if (execInScope != null)
                        {
                            await execInScope(scope, orgId);
                        }
                        callbackSucceeded = true;
                    }
                    catch (Exception ex)
                    {
                        callbackError = ex.Message + ex.InnerException?.Message;
                        throw;
                    }
                    finally
                    {
                        callbackWatch.Stop();
                        RecordSlowExecutionIfNeeded(scope, orgId, GetType().FullName,
                            callbackWatch.ElapsedMilliseconds, callbackSucceeded, callbackError, msgDto);
                    }
                }, execBeforeScope);
                isSuccess = true;
            }
            catch (Exception ex)
            {
                RecordFailureOutsideScope(msgDto, callbackInvoked, stopwatch.ElapsedMilliseconds, ex);
                throw;
            }
            finally
            {
                LogElapsed(msgDto, stopwatch.ElapsedMilliseconds, isSuccess);
            }
        }

        /// <summary>
        /// 在业务回调外兜底写入订阅执行日志（租户解析失败、回调前已抛错等）
        /// </summary>
        private void RecordFailureOutsideScope(TenantCapMsgDto msgDto, bool callbackInvoked, long elapsedMs, Exception ex)
        {
            // Anything thrown inside the callback was already recorded by its finally, so once
            // callbackInvoked is true nothing is written here, even for an exception the builder
            // raises after the callback returns.
            if (callbackInvoked)
            {
                return;
            }

            var subscriber = GetType().FullName;
            try
            {
                // No tenant scope exists on this path, so services come from the root container
                // and the row uses msgDto.org_id.
                var repo = IocManager.Resolve<IOpRepository<CapSubscribeLog, long>>();
                var configuration = IocManager.Resolve<IConfiguration>();
                repo.Insert(BuildCapSubscribeLog(msgDto, msgDto.org_id, subscriber, elapsedMs,
                    EnumExecuteStatus.Error, ex.Message + ex.InnerException?.Message, configuration));
            }
            catch (Exception logEx)
            {
                // A failing insert is only logged as a warning and a failing logger is ignored, so
                // the caller rethrows the subscriber's exception, not a logging one.
                try
                {
                    IocManager.Resolve<ILogger<BaseTenantCapSubscribe>>().LogWarning(
                        logEx, "记录Cap订阅失败日志失败 Subscriber={Subscriber} OrgId={OrgId} ElapsedMs={ElapsedMs}",
                        subscriber, msgDto.org_id, elapsedMs);
                }
                catch
                {
                    // 日志基础设施异常时忽略兜底日志写入，避免影响业务异常传播
                }
            }
        }

        /// <summary>
        /// 记录回调内的执行日志：失败必写；成功时仅在耗时达到阈值时写
        /// </summary>
        private static void RecordSlowExecutionIfNeeded(
            ILifetimeScope scope, Guid orgId, string subscriber,
            long elapsedMs, bool isSuccess, string errorMessage, TenantCapMsgDto msgDto)
        {
            // This runs in the callback's finally, where an escaping exception would replace the
            // callback's own exception or turn a success into a failure, so the whole body is
            // guarded.
            try
            {
                IConfiguration configuration = null;
                if (isSuccess)
                {
                    configuration = scope.Resolve<IConfiguration>();
                    // The threshold defaults to 3000 ms when the setting is missing: a 2999 ms
                    // success writes nothing, a 3000 ms success writes an Executed row, and a
                    // failure writes an Error row at any duration.
                    var threshold = configuration.GetValue<long?>("AppSettings:CapSlowElapsedThresholdMs") ?? 3000L;
                    if (elapsedMs < threshold)
                    {
                        return;
                    }
                }

                configuration ??= scope.Resolve<IConfiguration>();
                var repo = scope.Resolve<IOpRepository<CapSubscribeLog, long>>();
                repo.Insert(BuildCapSubscribeLog(msgDto, orgId, subscriber, elapsedMs,
                    isSuccess ? EnumExecuteStatus.Executed : EnumExecuteStatus.Error, errorMessage, configuration));
            }
            catch (Exception ex)
            {
                try
                {
                    scope.Resolve<ILogger<BaseTenantCapSubscribe>>().LogWarning(
                        ex, "记录Cap订阅耗时失败 Subscriber={Subscriber} OrgId={OrgId} ElapsedMs={ElapsedMs}",
                        subscriber, orgId, elapsedMs);
                }
                catch
                {
                    // 记录失败时忽略，不影响订阅主流程结果
                }
            }
        }

        /// <summary>
        /// Shared by both logging paths. The CAP id, topic and group are looked up by the msgDto
        /// instance, so they are filled only when CapSubscribeContextCaptureFilter captured this
        /// same object, and are empty strings otherwise.
        /// </summary>
        private static CapSubscribeLog BuildCapSubscribeLog(TenantCapMsgDto msgDto, Guid orgId,
            string subscriber, long elapsedMs, EnumExecuteStatus status, string errorMessage,
            IConfiguration configuration)
        {
            //msg日志字段：存在上下文取值，不存在则为空
            var hasCap = CapSubscribeContextCaptureFilter.TryGetExecutionContext(msgDto, out var cap);
            var capMsgId = hasCap ? cap!.MsgId : "";
            var topic = hasCap ? cap!.Topic : "";
            var groupName = hasCap ? cap!.GroupName : "";

            return new CapSubscribeLog
            {
                org_id = orgId,
                subscriber = subscriber ?? "",
                elapsed_ms = elapsedMs,
                execute_status = status,
                cap_msg_id = capMsgId,
                topic = topic,
                group_name = groupName,
                cap_schema = ResolveCapSchemaName(configuration),
                content = BuildCapSubscribeLogContent(errorMessage, msgDto),
                created_date = DateTime.Now
            };
        }

        /// <summary>
        /// 组装日志 content：异常在前、参数负载在后，总长度不超过 4000
        /// </summary>
        internal static string BuildCapSubscribeLogContent(string errorMessage, TenantCapMsgDto msgDto)
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(errorMessage))
            {
                sb.Append("异常：").Append(errorMessage);
            }

            // A CRLF precedes the parameter label only after an error section, so a success row
            // starts with the label; errors come first so they survive truncation from the end.
            sb.Append(sb.Length > 0 ? "\r\n参数：" : "参数：");
            sb.Append(SerializeMsgDto(msgDto));

            return TruncateForCapLog(sb.ToString(), 4000);
        }

        /// <summary>
        /// 将租户 CAP 消息序列化为日志负载
        /// </summary>
        internal static string SerializeMsgDto(TenantCapMsgDto msgDto)
        {
            if (msgDto == null)
            {
                return "";
            }

            try
            {
                // ReferenceLoopHandling.Ignore skips self-references, and the Error handler marks
                // member errors as handled so a failing property is skipped; the catch turns any
                // other failure into text instead of an exception on the logging path.
                return Newtonsoft.Json.JsonConvert.SerializeObject(msgDto, Newtonsoft.Json.Formatting.None,
                    new Newtonsoft.Json.JsonSerializerSettings
                    {
                        ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
                        Error = (_, args) => { args.ErrorContext.Handled = true; }
                    });
            }
            catch (Exception ex)
            {
                return "消息参数序列化失败：" + ex.Message;
            }
        }

        /// <summary>
        /// 从配置串中解析当前库名（自建数据库时即为 <see cref="CapSubscribeLog.cap_schema"/>）
        /// </summary>
        internal static string ResolveCapSchemaName(IConfiguration configuration)
        {
            var connectionString = configuration?.GetConnectionString("CAP_MySql");
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return "";
            }

            // Segments are split on ';' with empties dropped, then on the first '=' only, so
            // values containing '=' stay whole. The first Database or Initial Catalog key, trimmed
            // and case-insensitive, wins. E.g. "Server=db1; Database = capdb ;Uid=app" gives
            // "capdb"; a null configuration or blank string gives "".
            foreach (var segment in connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = segment.Split('=', 2, StringSplitOptions.None);
                if (kv.Length != 2)
                {
                    continue;
                }

                var key = kv[0].Trim();
                if (key.Equals("database", StringComparison.OrdinalIgnoreCase) ||
                    key.Equals("initial catalog", StringComparison.OrdinalIgnoreCase))
                {
                    return kv[1].Trim();
                }
            }

            return "";
        }

        /// <summary>
        /// Null or empty text comes back as is (null stays null), a non-positive maxLen gives "",
        /// and text within maxLen is untouched; otherwise the result, suffix included, is at most
        /// maxLen UTF-16 units.
        /// </summary>
        internal static string TruncateForCapLog(string text, int maxLen)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            if (maxLen <= 0)
            {
                return "";
            }

            if (text.Length <= maxLen)
            {
                return text;
            }

            // The suffix records the original length and the cap. For a 5000-unit text and maxLen
            // 4000 it is 24 units, leaving 3976 for the head, which can end shorter at a
            // text-element boundary.
            var suffix = $"……（原文 {text.Length} 字符，已截断至 {maxLen}）";
            if (suffix.Length >= maxLen)
            {
                // If the suffix alone does not fit, only a cut-down suffix is returned and none of
                // the original text.
                return TakeTextElements(suffix, maxLen);
            }

            return TakeTextElements(text, maxLen - suffix.Length) + suffix;
        }

        private static string TakeTextElements(string text, int maxUtf16Length)
        {
            if (maxUtf16Length <= 0)
            {
                return "";
            }

            if (text.Length <= maxUtf16Length)
            {
                return text;
            }

            // 按 Unicode 文本元素切分，避免从代理对中间截断导致 JSON 乱码
            var enumerator = StringInfo.GetTextElementEnumerator(text);
            var sb = new StringBuilder(maxUtf16Length);
            var used = 0;
            // Stops at the first element that would overflow, never splitting a surrogate pair or
            // a character from its combining marks; e.g. with a limit of 3, "ab" followed by a
            // two-unit emoji yields "ab".
            while (enumerator.MoveNext())
            {
                var element = enumerator.GetTextElement();
                if (used + element.Length > maxUtf16Length)
                {
                    break;
                }

                sb.Append(element);
                used += element.Length;
            }

            return sb.ToString();
        }

        /// <summary>
        /// 记录订阅方法执行耗时
        /// 通过日志系统记录，由日志框架（如Serilog/NLog）控制输出方式
        /// </summary>
        /// <param name="msgDto">消息DTO</param>
        /// <param name="elapsedMs">执行耗时（毫秒）</param>
        /// <param name="isSuccess">是否成功</param>
        private void LogElapsed(TenantCapMsgDto msgDto, long elapsedMs, bool isSuccess)
        {
            try
            {
                // Resolved from the root container; the line names the short subscriber type and
                // msgDto.org_id, as information on success and a warning on failure.
                var logger = IocManager.Resolve<ILogger<BaseTenantCapSubscribe>>();
                var message = $"Cap订阅[{this.GetType().Name}]执行{(isSuccess ? "完成" : "失败")}，组织:[{msgDto.org_id}]，耗时:{elapsedMs}ms";

                if (isSuccess)
                {
                    logger.LogInformation(message);
                }
                else
                {
                    logger.LogWarning(message);
                }
            }
            catch (Exception ex)
            {
                // 日志系统不可用时写入控制台作为保底
                Console.WriteLine($"Cap订阅[{this.GetType().Name}]记录耗时日志失败：{ex.Message}");
            }
        }
    }
}
