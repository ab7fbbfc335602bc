/*
 * Exposes one disposable dependency holding a general repository plus typed repositories, keyed by
 * long, for store payment logs and store payment refund logs.
 */
using ELROLIN.Core.Dependency;
using ELROLIN.EntityFrameworkCore;
using System;
using ELROLIN.Common.Base.Models.Entitys.Pay;
using ELROLIN.Common.Base.Models;
using ELROLIN.EntityFrameworkCore.Repositories;
using ELROLIN.Core.Domain;
using System.Web;
namespace ELROLIN.Common.Base.Services.Interface
{
    public interface IPayLedgerStore : IDependency,IDisposable
    {
        IRepository Repository { get; }

        IRepository<StorePayLog, long> StorePayLogRepository { get; }

        IRepository<StorePayRefundLog,long> StorePayRefundLogRepository { get; }
    }
}
