/*
 * Builds a short-lived Autofac container for one tenant, runs a caller's callback against it, then
 * disposes it. InjectServices fills a fresh ServiceCollection with the tenant's user context, the
 * shared configuration and CAP publisher, logging, cache, HTTP clients, EF Core contexts on that
 * tenant's connection strings, and a Redis client. BuildLifetimeScope turns that collection into
 * the container. The storeId overloads first map the store to a tenant id through the Op
 * repository, then delegate to the tenantId overloads. Each call builds a new container, so its
 * services do not outlive the callback.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using CSRedis;
using DotNetCore.CAP;
using ELROLIN.Autofac.Extensions;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Services.Implement;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Exceptions;
using ELROLIN.CSRedisCore;
using ELROLIN.EntityFrameworkCore.DbContexts;
using ELROLIN.EntityFrameworkCore.Extensions;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NLog.Extensions.Logging;
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ELROLIN.Common.Base
{
    public static class TenantLifetimeScopeBuilder
    {
        /// <summary>
        /// Registers everything one tenant needs into a collection that belongs to a single
        /// container; the configuration is taken from the application-wide IocManager, so all
        /// tenant containers share it.
        /// </summary>
        private static void InjectServices(this IServiceCollection services, Guid tenantId, CurrentUserInfo? user = null)
        {
            // The tenant id and the optional user are fixed here as a singleton, so everything
            // resolved from this container sees the same identity.
            services.AddSingleton<ICurrentUserContext>(new NonWebCurrentUserContext(tenantId, user));

            var configuration = IocManager.Resolve<IConfiguration>();
            // The collection is new, so this registers the root configuration as the container's
            // IConfiguration.
            services.TryAddSingleton(configuration);

            //向不同租户Service中注入同一个CapPublisher(NonWebCurrentUserContext中使用)
            var capPublisher = IocManager.Resolve<ICapPublisher>();
            services.TryAddSingleton(capPublisher);

            services.AddLogging(loggingBuilder => loggingBuilder.AddNLog());
            services.AddMemoryCache();
            services.AddHttpClient();

            // 读取AppSettings:IsLocalDB配置
            bool isLocalDB = configuration.GetValue<bool>("AppSettings:IsLocalDB");
            
            //配置数据库
            string? sqlServerConnStr = isLocalDB ? configuration.GetConnectionString("DataBase") : AppConst.SQLServerConnectionString(tenantId);
            // With AppSettings:IsLocalDB true, both connection strings come from the
            // configuration's ConnectionStrings section; otherwise they are looked up per tenant
            // through AppConst, and a missing or empty one stops the build before any context is
            // registered.
            if (string.IsNullOrEmpty(sqlServerConnStr))
            {
                throw new ELROLINException($"[{tenantId}]配置不存在：未找到SQLServer连接字符串");
            }

            string? erpMySqlConnStr = isLocalDB ? configuration.GetConnectionString("ERP_MySql") : AppConst.ERPMySQLConnectionString(tenantId);
            if (string.IsNullOrEmpty(erpMySqlConnStr))
            {
                throw new ELROLINException("配置不存在：未找到ERPMySQL连接字符串");
            }

            //向容器中注入数据库连接
            services.AddDbContext<EfCoreDbContext>(options => options.UseSqlServer(sqlServerConnStr, o => o.UseCompatibilityLevel(120)));
            // The AddDbContext lambdas run when a context's options are built, so
            // ServerVersion.AutoDetect runs then, not at registration; the SQL Server context uses
            // compatibility level 120, which limits the SQL Server features that EF Core's
            // generated queries rely on.
            services.AddDbContext<EfCoreOtherDbContext>(options => options.UseMySql(erpMySqlConnStr, ServerVersion.AutoDetect(erpMySqlConnStr)));

            var opMySqlConnStr = configuration.GetValue<string>("ConnectionStrings:OP_MySql");
            // The Op context is optional and comes from configuration rather than from the tenant;
            // it is registered only when ConnectionStrings:OP_MySql is set.
            if (!string.IsNullOrEmpty(opMySqlConnStr)) services.AddDbContext<EfCoreOpDbContext>(options => options.UseMySql(opMySqlConnStr, ServerVersion.AutoDetect(opMySqlConnStr)));

            //注入仓储
            services.AddEFCoreRespository();

            // Registered as scoped, so the delegate runs once per lifetime scope it is resolved
            // in: locally it creates a new CSRedisClient on the Redis connection string, otherwise
            // it takes this tenant's client from the factory.
            services.AddScoped(provider =>
            {
                if (isLocalDB) return new CSRedisClient(configuration.GetConnectionString("Redis"));
                return IocManager.Resolve<CSRedisClientFactory>().GetClient(tenantId);
            });
        }

        private static ILifetimeScope BuildLifetimeScope(IServiceCollection services, Action<IServiceCollection, ContainerBuilder>? execBeforeScope)
        {
            ContainerBuilder container = new ContainerBuilder();
            // The callback receives the collection before Populate copies it into Autofac, so it
            // can still add services; its own ContainerBuilder registrations come first, so under
            // Autofac's last-registration-wins rule the collection's entry is used for a type
            // registered in both.
            execBeforeScope?.Invoke(services, container);
            container.Populate(services);
            container.RegisterModule();
            // The built container itself serves as the returned scope; disposing it releases the
            // instances it owns, such as the DbContexts.
            return container.Build(global::Autofac.Builder.ContainerBuildOptions.None);
        }

        #region 接受租户storeId作为参数，构建ILifetimeScope，执行自定义操作，销毁ILifetimeScope

        private static Guid GetTenantIdByStoreId(long storeId)
        {
            var repository = IocManager.Resolve<IOpRepository>();
            // The anonymous template fixes the result shape to one Guid column; when no row
            // matches, the result is null, which becomes an ELROLINException.
            var org = repository.SqlFirstOrDefaultAnonymousType("SELECT org_id FROM u_org_store WHERE id=@id", new { org_id = Guid.Empty }, new { id = storeId });
            if (org is null) throw new ELROLINException("未找到对应的租户信息");
            return org.org_id;
        }

        /// <summary>
        /// 为指定storeId的商户构建一个新的IServiceProvider，为每个商户注入其自己的服务和依赖项，执行自定义操作把后自动释放资源；
        /// </summary>
        /// <param name="storeId">商户ID</param>
        /// <param name="execInScope">构建好的scope执行的自定义操作</param>
        /// <param name="execBeforeScope">创建scope前执行的自定义Autofac模块注册操作</param>
        public static void Build(long storeId, Action<ILifetimeScope, Guid> execInScope, Action<IServiceCollection, ContainerBuilder> execBeforeScope = null, CurrentUserInfo? user = null)
        {
            // The store is resolved first, so an unknown store fails before any container is
            // built.
            var tenantId = GetTenantIdByStoreId(storeId);
            Build(tenantId, execInScope, execBeforeScope, user);
        }

        /// <summary>
        /// 为指定storeId的商户构建一个新的IServiceProvider，为每个商户注入其自己的服务和依赖项，执行自定义操作把后自动释放资源；
        /// </summary>
        /// <param name="storeId">商户ID</param>
        /// <param name="execInScope">构建好的scope执行的自定义操作</param>
        /// <param name="execBeforeScope">创建scope前执行的自定义Autofac模块注册操作</param>
        public static async Task BuildAsync(long storeId, Func<ILifetimeScope, Guid, Task> execInScope, Action<IServiceCollection, ContainerBuilder> execBeforeScope = null, CurrentUserInfo? user = null)
        {
            var tenantId = GetTenantIdByStoreId(storeId);
            await BuildAsync(tenantId, execInScope, execBeforeScope, user);
        }

        #endregion

        #region 接受租户tenantId作为参数，构建ILifetimeScope，执行自定义操作，销毁ILifetimeScope

        /// <summary>
        /// 为指定tenantId的商户构建一个新的IServiceProvider，为每个商户注入其自己的服务和依赖项，执行自定义操作把后自动释放资源；
        /// </summary>
        /// <param name="tenantId">租户ID</param>
        /// <param name="execInScope">构建好的scope中执行的自定义操作</param>
        /// <param name="execBeforeScope">创建scope前执行的自定义Autofac模块注册操作</param>
        public static void Build(Guid tenantId, Action<ILifetimeScope, Guid> execInScope, Action<IServiceCollection, ContainerBuilder>? execBeforeScope = null, CurrentUserInfo? user = null)
        {
            //构建容器
            IServiceCollection services = new ServiceCollection();
            services.InjectServices(tenantId, user);
            // The using block disposes the container both on normal return and on exception.
            using (var scope = BuildLifetimeScope(services, execBeforeScope))
            {
                // A null callback still builds the container, so configuration errors such as
                // missing connection strings still surface.
                if (execInScope == null) return;
                execInScope(scope, tenantId);
            }
        }

        /// <summary>
        /// 为指定tenantId的商户构建一个新的IServiceProvider，为每个商户注入其自己的服务和依赖项，执行自定义操作把后自动释放资源；
        /// </summary>
        /// <param name="tenantId">租户ID</param>
        /// <param name="execInScope">构建好的scope中执行的自定义操作</param>
        /// <param name="execBeforeScope">创建scope前执行的自定义Autofac模块注册操作</param>
        public static async Task BuildAsync(Guid tenantId, Func<ILifetimeScope, Guid, Task>? execInScope, Action<IServiceCollection, ContainerBuilder>? execBeforeScope = null, CurrentUserInfo? user = null)
        {
            IServiceCollection services = new ServiceCollection();
            services.InjectServices(tenantId, user);
            // try/finally takes the place of using so that disposal waits until the callback's
            // task completes; the callback must not keep references to resolved services beyond
            // that point.
            var scope = BuildLifetimeScope(services, execBeforeScope);
            try
            {
                if (execInScope != null) await execInScope(scope, tenantId);
            }
            finally
            {
                scope.Dispose();
            }
        }

        #endregion
    }
}
