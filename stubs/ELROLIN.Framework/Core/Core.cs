// Stand-in for the maker's ELROLIN.Core framework: only the members this library calls,
// written from its callers.
using Autofac;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace ELROLIN.Core.Dependency
{
    /// <summary>Marker: every class implementing it is registered by RegisterModule().</summary>
    public interface IDependency { }

    /// <summary>The root container that a host builds and sets at start-up.</summary>
    public static class IocManager
    {
        public static ILifetimeScope Container { get; set; }

        public static T Resolve<T>() => Container.Resolve<T>();
    }
}

namespace ELROLIN.Core
{
    /// <summary>Type look-ups over the ELROLIN.* assemblies of the running program.</summary>
    public static class AssemblyHelper
    {
        private static readonly HashSet<string> LoadedPrefixes = new();

        public static List<Assembly> GetAssemblies(string prefix)
        {
            // Assemblies beside the program are loaded once per prefix, so types of a referenced
            // assembly that nothing has touched yet are found too; each tenant container calls
            // this again, and only the loaded assemblies are read then.
            lock (LoadedPrefixes)
            {
                if (LoadedPrefixes.Add(prefix))
                {
                    foreach (var file in Directory.GetFiles(AppContext.BaseDirectory, prefix + "*.dll"))
                    {
                        var name = AssemblyName.GetAssemblyName(file);
                        if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == name.Name))
                        {
                            try { Assembly.Load(name); } catch (Exception) { }
                        }
                    }
                }
            }
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetName().Name?.StartsWith(prefix) == true)
                .ToList();
        }

        private static IEnumerable<Type> GetTypes(string prefix) =>
            GetAssemblies(prefix).SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
            });

        public static List<Type> GetImplInterfaceTypes(string prefix, Type interfaceType) =>
            GetTypes(prefix).Where(t => t.IsClass && interfaceType.IsAssignableFrom(t)).ToList();

        public static List<Type> GetSubclassTypes(string prefix, Type baseType) =>
            GetTypes(prefix).Where(t => t.IsClass && !t.IsAbstract && t.IsSubclassOf(baseType)).ToList();
    }
}

namespace ELROLIN.Core.Domain
{
    public enum EnumStateCode
    {
        [Description("系统错误")]
        Error = 500,
        [Description("其他错误")]
        OtherError = 501,
        [Description("会员账户余额不足")]
        MemberAccountBalanceNotEnough = 1001,
        [Description("操作失败")]
        操作失败 = 1002,
    }

    public class CallResult
    {
        public bool Success { get; set; }
        public EnumStateCode Code { get; set; }
        public string Message { get; set; }

        public static CallResult Ok() => new CallResult { Success = true };

        public static CallResult<T> Ok<T>(T data) => new CallResult<T> { Success = true, Data = data };

        public static CallResult Fail(string message, EnumStateCode code = EnumStateCode.Error) =>
            new CallResult { Success = false, Code = code, Message = message };
    }

    public class CallResult<T> : CallResult
    {
        public T Data { get; set; }

        public static new CallResult<T> Fail(string message, EnumStateCode code = EnumStateCode.Error) =>
            new CallResult<T> { Success = false, Code = code, Message = message };
    }
}

namespace ELROLIN.Core.Exceptions
{
    using ELROLIN.Core.Domain;
    using ELROLIN.Core.Extensions;

    public class ELROLINException : Exception
    {
        public EnumStateCode Code { get; }
        public int ErrorCode { get; }

        public ELROLINException(string message) : this(message, EnumStateCode.Error) { }

        public ELROLINException(EnumStateCode code) : this(code.ToDescription(), code) { }

        public ELROLINException(string message, EnumStateCode code) : this(message, code, (int)code) { }

        public ELROLINException(string message, EnumStateCode code, int errorCode) : base(message)
        {
            Code = code;
            ErrorCode = errorCode;
        }
    }
}

namespace ELROLIN.Core.Extensions
{
    public static class EnumExtensions
    {
        public static int ToInt(this Enum value) => Convert.ToInt32(value);

        /// <summary>The member's Description attribute, else its name.</summary>
        public static string ToDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}

namespace ELROLIN.Core.Entity
{
    public abstract class EntityBase
    {
        [Key]
        public long id { get; set; }
    }
}

namespace ELROLIN.Core.Utilitys
{
    /// <summary>Required, and a string must hold more than white space.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public class RequiredTrimAttribute : RequiredAttribute
    {
        public override bool IsValid(object value) =>
            value is string s ? !string.IsNullOrWhiteSpace(s) : value != null;
    }
}

namespace ELROLIN.Autofac.Extensions
{
    using ELROLIN.Core;
    using ELROLIN.Core.Dependency;

    public static class ContainerBuilderExtensions
    {
        /// <summary>Registers every IDependency class of the ELROLIN.* assemblies as its interfaces.</summary>
        public static void RegisterModule(this ContainerBuilder builder)
        {
            var types = AssemblyHelper.GetImplInterfaceTypes("ELROLIN.", typeof(IDependency))
                .Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition).ToArray();
            builder.RegisterTypes(types).AsImplementedInterfaces().AsSelf().InstancePerLifetimeScope();
        }
    }
}

namespace ELROLIN.CSRedisCore
{
    using CSRedis;
    using Microsoft.Extensions.Configuration;

    /// <summary>
    /// A Redis client for a tenant, from connection string Redis_{tenantId}, else Redis. Each call
    /// gives a new client, since the tenant container that asks for it disposes it.
    /// </summary>
    public class CSRedisClientFactory
    {
        private readonly IConfiguration _configuration;

        public CSRedisClientFactory(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public CSRedisClient GetClient(Guid tenantId) =>
            new CSRedisClient(_configuration.GetConnectionString($"Redis_{tenantId}") ?? _configuration.GetConnectionString("Redis"));
    }
}
