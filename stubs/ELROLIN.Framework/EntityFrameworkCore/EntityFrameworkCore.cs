// Stand-in for the maker's ELROLIN.EntityFrameworkCore framework: the three database contexts,
// their repositories (EF Core for entities, Dapper for raw SQL on the context's own connection
// and current transaction) and their registration. Only the members this library calls.
using Dapper;
using ELROLIN.Core;
using ELROLIN.Core.Entity;
using ELROLIN.EntityFrameworkCore.DbContexts;
using ELROLIN.EntityFrameworkCore.Repositories;
using ELROLIN.EntityFrameworkCore.UnitOfWorks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Reflection;

namespace ELROLIN.EntityFrameworkCore.DbContexts
{
    /// <summary>Maps every [Table] entity of the ELROLIN.* assemblies.</summary>
    public abstract class EfCoreDbContextBase : DbContext
    {
        protected EfCoreDbContextBase(DbContextOptions options) : base(options) { }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            foreach (var type in AssemblyHelper.GetSubclassTypes("ELROLIN.", typeof(EntityBase))
                         .Where(t => t.GetCustomAttribute<TableAttribute>() != null))
            {
                modelBuilder.Entity(type);
            }
        }
    }

    /// <summary>The tenant's main (SQL Server) database.</summary>
    public class EfCoreDbContext : EfCoreDbContextBase
    {
        public EfCoreDbContext(DbContextOptions<EfCoreDbContext> options) : base(options) { }
    }

    /// <summary>The tenant's ERP (MySQL) database.</summary>
    public class EfCoreOtherDbContext : EfCoreDbContextBase
    {
        public EfCoreOtherDbContext(DbContextOptions<EfCoreOtherDbContext> options) : base(options) { }
    }

    /// <summary>The shared OP (MySQL) database.</summary>
    public class EfCoreOpDbContext : EfCoreDbContextBase
    {
        public EfCoreOpDbContext(DbContextOptions<EfCoreOpDbContext> options) : base(options) { }
    }
}

namespace ELROLIN.EntityFrameworkCore.UnitOfWorks
{
    public class EfCoreUnitOfWork
    {
        public EfCoreUnitOfWork(DbContext dbContext)
        {
            EfCoreDbContext = dbContext;
        }

        public DbContext EfCoreDbContext { get; }
    }
}

namespace ELROLIN.EntityFrameworkCore.Repositories
{
    public interface IRepository
    {
        DbContext DbContext { get; }
        DataTable SqlQuery(string sql, object param = null, int? commandTimeout = null);
        List<T> SqlQuery<T>(string sql, object param = null, int? commandTimeout = null);
        List<T> SqlQueryAnonymousType<T>(string sql, T anonymousObj, object param = null, int? commandTimeout = null);
        T SqlFirstOrDefaultAnonymousType<T>(string sql, T anonymousObj, object param = null, int? commandTimeout = null);
        Task<T> SqlFirstOrDefaultAnonymousTypeAsync<T>(string sql, T anonymousObj, object param = null, int? commandTimeout = null);
        int ExecuteSqlRaw(string sql, object param = null, int? commandTimeout = null);
        T ExecuteSqlScalar<T>(string sql, object param = null, int? commandTimeout = null);
        void RunInTransaction(Action action);
    }

    public interface IRepository<T, K> : IRepository where T : EntityBase
    {
        T Insert(T entity);
        Task<T> InsertAsync(T entity);
        int InsertBulk(IEnumerable<T> entities);
        IQueryable<T> AsNoTracking();
    }

    public interface IOtherRepository : IRepository { }
    public interface IOtherRepository<T, K> : IRepository<T, K>, IOtherRepository where T : EntityBase { }
    public interface IOpRepository : IRepository { }
    public interface IOpRepository<T, K> : IRepository<T, K>, IOpRepository where T : EntityBase { }

    public class Repository : IRepository
    {
        public Repository(EfCoreUnitOfWork unitOfWork)
        {
            DbContext = unitOfWork.EfCoreDbContext;
        }

        public DbContext DbContext { get; }

        private IDbConnection Connection
        {
            get
            {
                if (DbContext.Database.GetDbConnection().State != ConnectionState.Open) DbContext.Database.OpenConnection();
                return DbContext.Database.GetDbConnection();
            }
        }

        private IDbTransaction Transaction => DbContext.Database.CurrentTransaction?.GetDbTransaction();

        public DataTable SqlQuery(string sql, object param = null, int? commandTimeout = null)
        {
            var table = new DataTable();
            using var reader = Connection.ExecuteReader(sql, param, Transaction, commandTimeout);
            table.Load(reader);
            return table;
        }

        public List<T> SqlQuery<T>(string sql, object param = null, int? commandTimeout = null) =>
            Connection.Query<T>(sql, param, Transaction, commandTimeout: commandTimeout).AsList();

        // Anonymous types have no setters, so each row is converted through JSON by name.
        public List<T> SqlQueryAnonymousType<T>(string sql, T anonymousObj, object param = null, int? commandTimeout = null) =>
            Connection.Query(sql, param, Transaction, commandTimeout: commandTimeout)
                .Select(row => JObject.FromObject((IDictionary<string, object>)row).ToObject<T>()).ToList();

        public T SqlFirstOrDefaultAnonymousType<T>(string sql, T anonymousObj, object param = null, int? commandTimeout = null) =>
            SqlQueryAnonymousType(sql, anonymousObj, param, commandTimeout).FirstOrDefault();

        public Task<T> SqlFirstOrDefaultAnonymousTypeAsync<T>(string sql, T anonymousObj, object param = null, int? commandTimeout = null) =>
            Task.FromResult(SqlFirstOrDefaultAnonymousType(sql, anonymousObj, param, commandTimeout));

        public int ExecuteSqlRaw(string sql, object param = null, int? commandTimeout = null) =>
            Connection.Execute(sql, param, Transaction, commandTimeout);

        public T ExecuteSqlScalar<T>(string sql, object param = null, int? commandTimeout = null) =>
            Connection.ExecuteScalar<T>(sql, param, Transaction, commandTimeout);

        public void RunInTransaction(Action action)
        {
            if (DbContext.Database.CurrentTransaction != null)
            {
                action();
                return;
            }
            using var transaction = DbContext.Database.BeginTransaction();
            action();
            transaction.Commit();
        }
    }

    public class Repository<T, K> : Repository, IRepository<T, K> where T : EntityBase
    {
        public Repository(EfCoreUnitOfWork unitOfWork) : base(unitOfWork) { }

        public T Insert(T entity)
        {
            DbContext.Set<T>().Add(entity);
            DbContext.SaveChanges();
            return entity;
        }

        public async Task<T> InsertAsync(T entity)
        {
            DbContext.Set<T>().Add(entity);
            await DbContext.SaveChangesAsync();
            return entity;
        }

        public int InsertBulk(IEnumerable<T> entities)
        {
            DbContext.Set<T>().AddRange(entities);
            return DbContext.SaveChanges();
        }

        public IQueryable<T> AsNoTracking() => DbContext.Set<T>().AsNoTracking();
    }

    public class OtherRepository : Repository, IOtherRepository
    {
        public OtherRepository(EfCoreOtherDbContext dbContext) : base(new EfCoreUnitOfWork(dbContext)) { }
    }

    public class OtherRepository<T, K> : Repository<T, K>, IOtherRepository<T, K> where T : EntityBase
    {
        public OtherRepository(EfCoreOtherDbContext dbContext) : base(new EfCoreUnitOfWork(dbContext)) { }
    }

    public class OpRepository : Repository, IOpRepository
    {
        public OpRepository(EfCoreOpDbContext dbContext) : base(new EfCoreUnitOfWork(dbContext)) { }
    }

    public class OpRepository<T, K> : Repository<T, K>, IOpRepository<T, K> where T : EntityBase
    {
        public OpRepository(EfCoreOpDbContext dbContext) : base(new EfCoreUnitOfWork(dbContext)) { }
    }
}

namespace ELROLIN.EntityFrameworkCore.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>IRepository on the main context, IOtherRepository on the ERP one, IOpRepository on the OP one.</summary>
        public static IServiceCollection AddEFCoreRespository(this IServiceCollection services)
        {
            services.AddScoped(sp => new EfCoreUnitOfWork(sp.GetRequiredService<EfCoreDbContext>()));
            services.AddScoped<IRepository, Repository>();
            services.AddScoped(typeof(IRepository<,>), typeof(Repository<,>));
            services.AddScoped<IOtherRepository, OtherRepository>();
            services.AddScoped(typeof(IOtherRepository<,>), typeof(OtherRepository<,>));
            services.AddScoped<IOpRepository, OpRepository>();
            services.AddScoped(typeof(IOpRepository<,>), typeof(OpRepository<,>));
            return services;
        }
    }
}
