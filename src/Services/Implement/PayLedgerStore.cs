/*
 * Provides pay-ledger repositories for StorePayLog, StorePayRefundLog and untyped use, all on
 * their own EF Core context. That context opens a second SQL Server connection from the business
 * repository's connection string with Enlist=False, so it stays out of any ambient
 * System.Transactions transaction. The context is built lazily, under double-checked locking, on
 * first access to any repository property. Dispose tears the context down, and any property access
 * after that throws.
 */
using ELROLIN.Common.Base.Models.Entitys.Pay;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Exceptions;
using ELROLIN.EntityFrameworkCore.DbContexts;
using ELROLIN.EntityFrameworkCore.Repositories;
using ELROLIN.EntityFrameworkCore.UnitOfWorks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;

namespace ELROLIN.Common.Base.Services.Implement
{
    public class PayLedgerStore : IPayLedgerStore, IDependency, IDisposable
    {
        private readonly IRepository _bizRepository;
        private readonly ILogger<PayLedgerStore> _logger;

        /// <summary>
        /// volatile so that the check outside the lock sees the context only after the repositories
        /// it guards have been assigned.
        /// </summary>
        private volatile EfCoreDbContext _ledgerDbContext;
        private IRepository _ledgerRepository;
        private IRepository<StorePayLog, long> _storePayLogRepository;
        private IRepository<StorePayRefundLog, long> _storePayRefundLogRepository;
        /// <summary>
        /// Written only under _contextLock; once it is true, EnsureLedgerContext refuses to build a
        /// new context.
        /// </summary>
        private bool _isDisposed;
        private readonly object _contextLock = new object();

        public PayLedgerStore(IRepository bizRepository, ILogger<PayLedgerStore> logger)
        {
            _bizRepository = bizRepository;
            _logger = logger;
        }

        private void EnsureLedgerContext()
        {
            if (_ledgerDbContext != null)
            {
                return;
            }

            lock (_contextLock)
            {
                if (_ledgerDbContext != null)
                {
                    return;
                }

                // Also reached after Dispose, because Dispose clears the context and the fast path
                // no longer returns.
                if (_isDisposed)
                {
                    throw new ELROLINException("支付台账独立上下文已释放，当前作用域不能再读写支付台账", Core.Domain.EnumStateCode.Error, (int)Core.Domain.EnumStateCode.Error);
                }

                var bizConnectionString = _bizRepository.DbContext.Database.GetConnectionString();
                if (string.IsNullOrEmpty(bizConnectionString))
                {
                    throw new ELROLINException("支付台账独立上下文建立失败：业务库连接字符串为空", Core.Domain.EnumStateCode.Error, (int)Core.Domain.EnumStateCode.Error);
                }

                // Enlist=false keeps this connection out of any ambient TransactionScope, so
                // ledger writes commit independently of the business connection's transaction.
                var connectionStringBuilder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(bizConnectionString)
                {
                    Enlist = false
                };

                var dbContextOptionsBuilder = new DbContextOptionsBuilder<EfCoreDbContext>();
                dbContextOptionsBuilder.UseSqlServer(connectionStringBuilder.ConnectionString, sqlServerOptions =>
                {
                    // EF Core translates queries for this context as for SQL Server compatibility
                    // level 120.
                    sqlServerOptions.UseCompatibilityLevel(120);
                });

                // All three repositories share one unit of work, and so one context and one
                // connection.
                var unitOfWork = new EfCoreUnitOfWork(new EfCoreDbContext(dbContextOptionsBuilder.Options));
                _ledgerRepository = new Repository(unitOfWork);
                _storePayLogRepository = new Repository<StorePayLog, long>(unitOfWork);
                _storePayRefundLogRepository = new Repository<StorePayRefundLog, long>(unitOfWork);
                // Set last: the check outside the lock returns as soon as it sees the context.
                _ledgerDbContext = (EfCoreDbContext)unitOfWork.EfCoreDbContext;

                _logger.LogDebug("支付台账独立上下文已建立（第二条连接，Enlist=False）");
            }
        }

        public IRepository Repository
        {
            get
            {
                EnsureLedgerContext();
                return _ledgerRepository;
            }
        }

        public IRepository<StorePayLog, long> StorePayLogRepository
        {
            get
            {
                EnsureLedgerContext();
                return _storePayLogRepository;
            }
        }

        public IRepository<StorePayRefundLog, long> StorePayRefundLogRepository
        {
            get
            {
                EnsureLedgerContext();
                return _storePayRefundLogRepository;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes only the context this store created; the injected business repository is left
        /// alone. Repeat calls return at once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
            {
                return;
            }

            if (disposing)
            {
                lock (_contextLock)
                {
                    _isDisposed = true;
                    _ledgerRepository = null;
                    _storePayLogRepository = null;
                    _storePayRefundLogRepository = null;
                    _ledgerDbContext?.Dispose();
                    _ledgerDbContext = null;
                }
            }
        }
    }
}
