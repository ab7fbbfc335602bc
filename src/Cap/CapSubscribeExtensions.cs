/*
 * Checks CAP subscribers when services are registered, and offers publish wrappers that accept
 * only TenantCapMsgDto payloads. AddCapSubscribe adds a subscribe filter, then makes two passes
 * over types under the "ELROLIN." prefix. The first pass rejects concrete ICapSubscribe
 * implementers that carry CapSubscribe methods but do not derive from BaseTenantCapSubscribe. The
 * second pass registers each BaseTenantCapSubscribe subclass, rejects any constructor parameter
 * other than ILogger<T>, and collects its subscribe methods. Each collected method must then take
 * exactly one TenantCapMsgDto-typed parameter. Any breach throws ArgumentException, so the host
 * fails at startup.
 */
using DotNetCore.CAP;
using DotNetCore.CAP.Filter;
using DotNetCore.CAP.Internal;
using ELROLIN.Common.Base.Models.Dtos.Cap;
using ELROLIN.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace ELROLIN.Common.Base.Cap
{
    public static class CapSubscribeExtensions
    {
        /// <summary>
        /// 发布监听消息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="publisher"></param>
        /// <param name="name"></param>
        /// <param name="obj"></param>
        public static void PublishWrap<T>(this ICapPublisher publisher, string name, T obj) where T : TenantCapMsgDto
        {
            // The only thing this adds to Publish is the compile-time constraint on T; name and
            // obj are passed on as given.
            publisher.Publish(name, obj);
        }

        public static void PublishDelayWrap<T>(this ICapPublisher publisher, TimeSpan delay, string name, T obj) where T : TenantCapMsgDto
        {
            // Same as PublishWrap, with the delay forwarded first.
            publisher.PublishDelay(delay, name, obj);
        }
        /// <summary>
        /// Throws on the first breach it meets, so each failed start reports only one offending
        /// type or method.
        /// </summary>
        public static void AddCapSubscribe(this IServiceCollection services)
        {
            //注入初始化发布者上下文过滤器到CAP
            services.TryAddEnumerable(ServiceDescriptor.Singleton<ISubscribeFilter, CapSubscribeContextCaptureFilter>());


            // Filled only by the second pass; the first pass never adds to it, because it throws
            // as soon as it finds any attributed method.
            List<MethodInfo> methodList = new List<MethodInfo>();
            //获取和遍历所有CAP订阅者接口实现类
            AssemblyHelper.GetImplInterfaceTypes("ELROLIN.", typeof(ICapSubscribe)).ForEach(impType =>
            {
                // Only the first pass filters out abstract types and interfaces; the second pass
                // registers whatever AssemblyHelper returns.
                if (impType.IsAbstract || impType.IsInterface)
                    return;
                //继承BaseTenantCapSubscribe的类在这里跳过, 只继续检查基类之外的订阅者
                if (impType.IsSubclassOf(typeof(BaseTenantCapSubscribe)))
                    return;
                //IHostedService 子类属于托管服务（生命周期由 HostedService 管理），不是 CAP 订阅者，跳过
                if (typeof(IHostedService).IsAssignableFrom(impType))
                    return;

                //未继承BaseTenantCapSubscribe却带有Cap订阅标记的方法不会被注册, 启动时直接报错
                List<MethodInfo> overMethods = GetDefinedAttributeMethods<CapSubscribeAttribute>(impType);
                // A non-base subscriber with zero CapSubscribe methods passes without error.
                if (overMethods.Count > 0)
                {
                    //把“订阅方法”的 topic 都列出来，给开发快速定位问题；筛选出有 topic 的方法
                    var topicList = overMethods.Select(m => m.GetCustomAttribute<CapSubscribeAttribute>(false)?.Name)
                                               .Where(topic => !string.IsNullOrEmpty(topic));

                    // Method names and topics are joined separately, and empty Name values are
                    // dropped from the topics. For example, two methods where one attribute has an
                    // empty Name list two method names but only one topic.
                    throw new ArgumentException(
                        $"CAP 订阅者 {impType.FullName} 实现了 ICapSubscribe 但未继承 {nameof(BaseTenantCapSubscribe)}，" +
                        $"其订阅方法 {string.Join(", ", overMethods.Select(m => m.Name))}(topic: {string.Join(", ", topicList)}) 不会被注册，" +
                        $"请改为继承 {nameof(BaseTenantCapSubscribe)} 并把订阅参数类型设为 TenantCapMsgDto 的子类。");
                }
            });

            //获取和遍历所有继承BaseTenantCapSubscribe的订阅者实现类
            AssemblyHelper.GetSubclassTypes("ELROLIN.", typeof(BaseTenantCapSubscribe)).ForEach(impType =>
            {
                // Includes static and non-public methods, via GetDefinedAttributeMethods.
                methodList.AddRange(GetDefinedAttributeMethods<CapSubscribeAttribute>(impType));
                // Every subclass is registered under the same service type, so
                // IEnumerable<BaseTenantCapSubscribe> resolves one transient instance per
                // subclass.
                services.AddTransient(typeof(BaseTenantCapSubscribe), impType);

                //硬约束：订阅者构造函数禁止注入租户依赖, 仅允许 Microsoft.Extensions.Logging.ILogger<T>。
                //CAP 在「无租户上下文」下实例化订阅者, 租户依赖须在订阅方法内
                //using(msgDto.org_id.RunInLifeTimeScope(scope)) { scope.Resolve<xxxManager>() } 进租户 scope 后解析。
                //在启动期失败(快失败)。
                List<ParameterInfo> tenantCtorParams = impType.GetConstructors()
                    .SelectMany(c => c.GetParameters())
                    .Where(p => !IsSafeSubscriptionCtorParam(p.ParameterType))
                    .ToList();
                // GetConstructors returns only public constructors, and their parameters are
                // pooled. One public constructor taking ILogger<T> plus a repository fails; a
                // parameterless one passes.
                if (tenantCtorParams.Count > 0)
                    throw new ArgumentException(
                        $"CAP 订阅者 {impType.FullName} 构造函数注入了租户依赖：" +
                        $"{string.Join(", ", tenantCtorParams.Select(p => $"{p.ParameterType.Name} {p.Name}"))}。" +
                        $"订阅方法内禁止构造注入（应由 CAP 在无租户上下文实例化），请改为无构造注入，" +
                        $"在订阅方法内 RunInLifeTimeScope 进 `msgDto.org_id` 租户 scope 后 scope.Resolve（仅允许 ILogger<T>）。");
            });


            //判断订阅方法参数格式是否符合 继承 TenantCapMsgDto 的规范
            //这里会在程序启动阶段检查, 如果出错, 程序是无法启动的
            methodList.ForEach(method =>
            {
                // Runs after both passes, so registration and constructor checks for every type
                // happen before any signature check.
                var paramInfos = method.GetParameters();
                // Zero parameters fail, and so do two.
                if (paramInfos.Length != 1)
                    throw new ArgumentException(method.DeclaringType.FullName + "." + method.Name + ":订阅方法参数必须有且仅为1个");

                Type baseType = typeof(TenantCapMsgDto);
                // TenantCapMsgDto itself or any class derived from it is accepted; a parameter of
                // type string or object throws.
                if (paramInfos[0].ParameterType != baseType && !paramInfos[0].ParameterType.IsSubclassOf(baseType))
                    throw new ArgumentException($"{method.DeclaringType.FullName}.{method.Name}:订阅方法参数必须本身是或继承自{baseType.FullName}类型");
            });
        }

        /// <summary>
        /// 订阅者构造函数安全参数：仅 Microsoft.Extensions.Logging.ILogger&lt;T&gt;。
        /// 其余租户/数据访问依赖一律禁止构造注入，须在订阅方法内 RunInLifeTimeScope 进租户 scope 后解析。
        /// </summary>
        private static bool IsSafeSubscriptionCtorParam(Type type)
        {
            //Microsoft.Extensions.Logging.ILogger<T>
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ILogger<>))
                return true;
            // Everything else is rejected, including the non-generic ILogger and ILoggerFactory.
            return false;
        }

        /// <summary>
        /// GetMethods is called without DeclaredOnly, so inherited non-private instance methods are
        /// scanned too.
        /// </summary>
        public static List<MethodInfo> GetDefinedAttributeMethods<T>(Type type) where T : Attribute
        {
            var methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).ToList();
            var attributeMethods = new List<MethodInfo>();
            methods.ForEach(m =>
            {
                // With inherit false, an override without its own attribute is not matched, even
                // if the base method has one.
                if (m.GetCustomAttributes(typeof(T), false).Any())
                    attributeMethods.Add(m);
            });
            // Returns an empty list, not null, when no method matches.
            return attributeMethods;
        }
    }
}
