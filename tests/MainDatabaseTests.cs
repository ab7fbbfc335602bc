/*
 * Exercises managers and helpers that work on the main database: member wallet balance changes and
 * transfers, stock-change checks and their change logs, stock counts with lock details, BaseJob
 * run logging, and the pay-ledger store's own context. Each test opens its own lifetime scope on
 * IocManager.Container. It creates rows keyed by random member or product ids, so rows that other
 * tests leave in the shared tables don't match its queries. Results are read back through
 * HostFixture.Main on a separate connection. The stock tests use store 9001, whose per-store stock
 * table the fixture builds from its template script.
 */
using Autofac;
using Dapper;
using ELROLIN.Common.Base.Helpers;
using ELROLIN.Common.Base.Job;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Dtos.Member;
using ELROLIN.Common.Base.Models.Dtos.WhseStock;
using ELROLIN.Common.Base.Models.Entitys.Member;
using ELROLIN.Common.Base.Models.Entitys.WhseStock;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Entity;
using ELROLIN.Core.Exceptions;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.EntityFrameworkCore;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using Xunit;

namespace ELROLIN.Common.Base.Tests
{
    /// <summary>
    /// TestJob gets a tb_sys_job row in the BaseJob test and TestUnnamedJob never does, so the
    /// latter's log rows carry no job id and use the class's full name as their label.
    /// </summary>
    public class TestJob : BaseJob { }
    public class TestUnnamedJob : BaseJob { }

    /// <summary>A row whose type, flag and date are nullable.</summary>
    [Table("tb_nullable_row")]
    public class NullableRow : EntityBase
    {
        public EnumWhseStockChangeSourceBizType? type { get; set; }
        public bool? flag { get; set; }
        public DateTime? at { get; set; }
    }

    [Collection("host")]
    public class MemberManagerTests
    {
        private readonly HostFixture _host;

        public MemberManagerTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>
        /// A random id between 1 and half of long.MaxValue keeps this member apart from rows of
        /// earlier tests in the same table.
        /// </summary>
        private static long NewMember(ILifetimeScope scope, decimal balance)
        {
            var userId = Random.Shared.NextInt64(1, long.MaxValue / 2);
            scope.Resolve<IRepository>().ExecuteSqlRaw("INSERT INTO tb_mbr_card_user (user_id, balance) VALUES (@userId, @balance)", new { userId, balance });
            return userId;
        }

        /// <summary>
        /// Single throws if the member row is missing or duplicated.
        /// </summary>
        private decimal Balance(long userId) => _host.Main<decimal>("SELECT balance FROM tb_mbr_card_user WHERE user_id=@userId", new { userId }).Single();

        /// <summary>
        /// biz_no is derived from the user id; the offline POS trade source and the remarks make up
        /// the trade record's content.
        /// </summary>
        private static EwalletBalanceChangeInputDto Change(long userId, EnumUpdateMbrACAccountTradeType type, decimal amount) => new()
        {
            user_id = userId, store_id = 9001, trade_type = type, pay_amount = amount, biz_no = "B" + userId,
            trade_source = (int)EnumAppType.线下POS, remarks = "r", is_notify_vc_balance_change = true
        };

        [Fact]
        public void EWalletChangeBalanceV2_moves_the_balance_with_linked_rows()
        {
            using var scope = IocManager.Container.BeginLifetimeScope();
            var manager = scope.Resolve<IMemberManager>();
            var userId = NewMember(scope, 50);

            // 50 + 100 = 150 after the income, then 150 − 30 = 120 after the expense; each result
            // carries the balance after its own change.
            var income = (CallResult<UserFundsFlow>)manager.EWalletChangeBalanceV2(HostFixture.T1, Change(userId, EnumUpdateMbrACAccountTradeType.收入, 100));
            var expense = (CallResult<UserFundsFlow>)manager.EWalletChangeBalanceV2(HostFixture.T1, Change(userId, EnumUpdateMbrACAccountTradeType.支出, 30));
            Assert.Equal(120m, Balance(userId));
            Assert.Equal(150m, income.Data.balance);
            Assert.Equal(120m, expense.Data.balance);
            var record = _host.Main<UserTradeRecord>("SELECT * FROM tb_user_trade_record WHERE flow_id=@id", new { expense.Data.id }).Single();
            // The content joins the trade source's enum name and the remarks with "|".
            Assert.Equal("线下POS订单支付|r", record.content);
            Assert.StartsWith("U", record.serial_no);

            // 500 is more than the 120 held, so the call throws with
            // MemberAccountBalanceNotEnough.
            var ex = Assert.Throws<ELROLINException>(() => manager.EWalletChangeBalanceV2(HostFixture.T1, Change(userId, EnumUpdateMbrACAccountTradeType.支出, 500)));
            Assert.Equal(EnumStateCode.MemberAccountBalanceNotEnough, ex.Code);
            Assert.Contains("支付金额不可为0", Assert.Throws<ELROLINException>(() => manager.EWalletChangeBalanceV2(HostFixture.T1, Change(userId, EnumUpdateMbrACAccountTradeType.收入, 0))).Message);
            // Neither rejected call changed the balance.
            Assert.Equal(120m, Balance(userId));
        }

        [Fact]
        public void V1_forms_run_on_the_callers_connection_and_transaction()
        {
            // Worked through: from goes 80 + 20 = 100, then transfers 60 and ends at 40, while to
            // goes 5 + 60 = 65. drained starts at 40, and a 发起转账 of amount 0 leaves it at 0.
            using var scope = IocManager.Container.BeginLifetimeScope();
            var manager = scope.Resolve<IMemberManager>();
            var from = NewMember(scope, 80);
            var to = NewMember(scope, 5);
            var drained = NewMember(scope, 40);
            // The scope's EF Core connection and a transaction are handed to the V1 methods, so
            // all their writes commit together.
            var connection = scope.Resolve<IRepository>().DbContext.Database.GetDbConnection();
            using (var transaction = connection.BeginTransaction())
            {
                var flow = (CallResult<UserFundsFlow>)manager.EWalletChangeBalanceV1(connection, transaction, HostFixture.T1, Change(from, EnumUpdateMbrACAccountTradeType.收入, 20));
                // Read inside the same transaction, so the uncommitted trade record is visible and
                // shown to link to the flow id.
                Assert.Equal(flow.Data.id, connection.ExecuteScalar<long>("SELECT flow_id FROM tb_user_trade_record WHERE serial_no=@s", new { s = flow.Data.serial_no }, transaction));

                EWalletTransferBalanceV1InputDto Transfer(long user, EWalletTransferType type, decimal amount, long? toUser) =>
                    new() { user_id = user, store_id = 9001, trade_source = 1, pay_amount = amount, transfer_type = (int)type, to_user_id = toUser };
                Assert.True(manager.EWalletTransferBalanceV1(connection, transaction, HostFixture.T1, Transfer(from, EWalletTransferType.转账, 60, to)).Success);
                Assert.True(manager.EWalletTransferBalanceV1(connection, transaction, HostFixture.T1, Transfer(drained, EWalletTransferType.发起转账, 0, null)).Success);
                // 1000 exceeds from's balance; failed transfers report through Message instead of
                // throwing.
                Assert.Equal("转账：余额不足", manager.EWalletTransferBalanceV1(connection, transaction, HostFixture.T1, Transfer(from, EWalletTransferType.转账, 1000, to)).Message);
                Assert.Equal("转账：转入账户不能为空", manager.EWalletTransferBalanceV1(connection, transaction, HostFixture.T1, Transfer(from, EWalletTransferType.转账, 10, null)).Message);
                // 9 is not a defined transfer type.
                Assert.Equal("未支持的转账类型", manager.EWalletTransferBalanceV1(connection, transaction, HostFixture.T1, Transfer(from, (EWalletTransferType)9, 10, to)).Message);
                // Balances are read after the commit, through a separate connection.
                transaction.Commit();
            }
            Assert.Equal(40m, Balance(from));
            Assert.Equal(65m, Balance(to));
            Assert.Equal(0m, Balance(drained));
        }
    }

    [Collection("host")]
    public class WhseStockTests
    {
        private const long Store = 9001;
        private readonly HostFixture _host;

        public WhseStockTests(HostFixture host)
        {
            _host = host;
        }

        /// <summary>Two stock rows of their own: product p (count 95) and product p+1 (count 50).</summary>
        private (long Product, long Row1, long Row2) Stock(IRepository repository)
        {
            // A random product id keeps these rows apart from those of other tests in the shared
            // store table.
            var product = Random.Shared.NextInt64(1, 1_000_000_000);
            // The two rows differ in shelf (1 and 2) and in specset (NULL and empty string);
            // sku_id equals product_id, which the count test relies on when it uses the product id
            // as the sku.
            repository.ExecuteSqlRaw($"INSERT INTO {AppConst.StoreWhseSKUStockTb(Store)} (store_id, whse_id, area_id, shelf_id, specset, product_id, sku_id, count) VALUES (@Store, 1, 1, 1, NULL, @product, @product, 95), (@Store, 1, 1, 2, '', @p2, @p2, 50)",
                new { Store, product, p2 = product + 1 });
            // Ordered by product_id, so rows[0] is the row of product p and rows[1] that of p+1.
            var rows = repository.SqlQuery<long>($"SELECT id FROM {AppConst.StoreWhseSKUStockTb(Store)} WHERE product_id IN (@product, @p2) ORDER BY product_id", new { product, p2 = product + 1 });
            return (product, rows[0], rows[1]);
        }

        /// <summary>
        /// A prefix match on the document number, so one test's documents all share its prefix.
        /// </summary>
        private List<WhseStockChangeLog> Logs(string no) =>
            _host.Main<WhseStockChangeLog>("SELECT * FROM tb_whse_stock_change_log WHERE source_biz_no LIKE @no ORDER BY id", new { no = no + "%" });

        [Fact]
        public void CheckBizChangeWhseStockResult_compares_the_stock_rows_and_logs_each_document()
        {
            using var scope = IocManager.Container.BeginLifetimeScope();
            var manager = scope.Resolve<IWhseStockManager>();
            var (product, row1, row2) = Stock(scope.Resolve<IRepository>());
            var no = "D" + product;
            // 95 + 50 = 145 across both products.
            Assert.Equal(145, manager.GetCurrentWhseProductTotalNum(Store, new[] { product, product + 1 }));

            var item = new WhseStockChangeItemDto { product_id = product, whse_id = 1, area_id = 1, shelf_id = 1, change_num = -5 };
            // 100 with a change of −5 expects 95, which matches product p's stored count, so the
            // check passes and a changed log is written.
            Assert.True(manager.CheckBizChangeWhseStockResult(Store, 100, EnumWhseStockChangeSourceBizType.POS销售, no + "-one", item).Success);
            // 100 − 3 = 97 does not match row1's 95, so this fails, yet a log row is still written
            // for it.
            var failed = manager.CheckBizChangeWhseStockResult(Store, 100, EnumWhseStockChangeSourceBizType.POS销售, no + "-list", new List<WhseStockChangeItemDto> { new() { id = row1, change_num = -3 } }, "r", false);
            Assert.Equal("系统库存未修改", failed.Message);

            // Two documents; the first item carries both product_id and its row id.
            var batch = new List<Tuple<string, List<WhseStockChangeItemDto>>>
            {
                Tuple.Create(no + "-a", new List<WhseStockChangeItemDto> { new() { product_id = product, id = row1, whse_id = 1, area_id = 1, shelf_id = 1, change_num = -5 } }),
                Tuple.Create(no + "-b", new List<WhseStockChangeItemDto> { new() { id = row2, change_num = 10 } }),
            };
            // 140 − 5 + 10 = 145, the total of both rows, so the batch passes and each document
            // gets its own log.
            Assert.True(manager.CheckBizChangeWhseStockResult(Store, 140, EnumWhseStockChangeSourceBizType.调拨收货立即收货, batch).Success);

            var logs = Logs(no);
            // One log per document in call order, with the failed one marked unchanged.
            Assert.Equal(new[] { true, false, true, true }, logs.Select(x => x.is_changed));
            Assert.Equal(new[] { no + "-one", no + "-list", no + "-a", no + "-b" }, logs.Select(x => x.source_biz_no));
            // change_content lists each stock row with its change and its count afterwards.
            Assert.Equal($"[{{\"stock_id\":{row1},\"change_num\":-5,\"after_num\":95}}]", logs[2].change_content);
            Assert.Equal($"[{{\"stock_id\":{row2},\"change_num\":10,\"after_num\":50}}]", logs[3].change_content);
            Assert.Equal("调拨收货立即收货", logs[3].source_biz_name);

            // Writes the given row as it is, adding a fifth log under this prefix.
            manager.WriteWhseStockChangeLogs(new List<WhseStockChangeLog> { new() { store_id = Store, source_biz_no = no + "-w", change_content = "[]", create_time = DateTime.Now } });
            Assert.Equal(5, Logs(no).Count);
        }

        [Fact]
        public void WhseStockChangeLogHelper_checks_on_the_callers_connection()
        {
            using var scope = IocManager.Container.BeginLifetimeScope();
            var (product, row1, row2) = Stock(scope.Resolve<IRepository>());
            var no = "H" + product;
            var connection = (DbConnection)scope.Resolve<IRepository>().DbContext.Database.GetDbConnection();
            using var transaction = connection.BeginTransaction();
            // The same calculation as the manager's, but on the caller's connection and
            // transaction.
            Assert.Equal(145, WhseStockChangeLogHelper.GetCurrentWhseProductTotalNum(connection, Store, new[] { product, product + 1 }, transaction));
            var batch = new List<Tuple<string, List<WhseStockChangeItemDto>>>
            {
                Tuple.Create(no + "-a", new List<WhseStockChangeItemDto> { new() { product_id = product, id = row1, whse_id = 1, area_id = 1, shelf_id = 1, change_num = -5 } }),
                Tuple.Create(no + "-b", new List<WhseStockChangeItemDto> { new() { id = row2, change_num = 10 } }),
            };
            // 140 − 5 + 10 = 145 again.
            Assert.True(WhseStockChangeLogHelper.CheckBizChangeWhseStockResult(connection, Store, 140, EnumWhseStockChangeSourceBizType.业务入库审核, batch, transaction: transaction).Success);
            // 0 + 1 = 1 does not match row2's 50, so this document fails and is logged as
            // unchanged.
            Assert.Equal("系统库存未修改", WhseStockChangeLogHelper.CheckBizChangeWhseStockResult(connection, Store, 0, EnumWhseStockChangeSourceBizType.业务入库审核, no + "-c",
                new WhseStockChangeItemDto { id = row2, change_num = 1 }, transaction: transaction).Message);
            // Logs are read only after the commit, through another connection.
            transaction.Commit();
            var logs = Logs(no);
            Assert.Equal(new[] { true, true, false }, logs.Select(x => x.is_changed));
            Assert.Equal($"[{{\"stock_id\":{row2},\"change_num\":10,\"after_num\":50}}]", logs[1].change_content);

            // Nullable properties holding a value are written as their plain types.
            connection.Execute("CREATE TABLE tb_nullable_row (id BIGINT IDENTITY(1,1) PRIMARY KEY, type INT NULL, flag BIT NULL, at DATETIME NULL)");
            var row = new NullableRow { type = EnumWhseStockChangeSourceBizType.业务入库审核, flag = true, at = new DateTime(2024, 1, 2, 3, 4, 5) };
            // A null transaction writes outside any transaction; the returned id is used to find
            // the row again.
            var id = SqlHelper.ExecInsert(row, connection, null);
            // Compares all three values after the round trip.
            Assert.Equal((row.type, row.flag, row.at), _host.Main<NullableRow>("SELECT * FROM tb_nullable_row WHERE id=@id", new { id }).Select(x => (x.type, x.flag, x.at)).Single());
        }

        [Fact]
        public void QueryStoreStockCountBySkuIds_with_and_without_lock_counts()
        {
            using var scope = IocManager.Container.BeginLifetimeScope();
            var repository = scope.Resolve<IRepository>();
            var manager = scope.Resolve<IWhseStockManager>();
            // The product id also serves as the sku id, since Stock writes the same value to both.
            var (sku, _, _) = Stock(repository);
            // In-transit rows of 7 and −2; the in-transit figure below is 7, so the −2 row does
            // not reduce it.
            repository.ExecuteSqlRaw("INSERT INTO tb_whse_trans_sku_stock (store_id, sku_id, whse_id, area_id, shelf_id, count) VALUES (@Store, @sku, 1, 1, 1, 7), (@Store, @sku, 1, 1, 1, -2)", new { Store, sku });
            var plain = manager.QueryStoreStockCountBySkuIds(new QueryStockCountInputDto { store_id = Store, sku_ids = new List<long> { sku } });
            // Ordered so the on-hand entry (95) comes before the in-transit one (7).
            Assert.Equal(new[] { (false, 95), (true, 7) }, plain.Select(x => (x.is_out_trans, x.stock_count)).OrderBy(x => x.is_out_trans));
            // Lock details stay null unless is_query_biz_lock_count is set.
            Assert.Null(plain[0].lock_details);

            // Three lock sources: allotment out 4, business out 3, and a supplier return of 2
            // under id 3, which the query below excludes.
            repository.ExecuteSqlRaw("INSERT INTO tb_whse_stockallot_details (stockallot_id, out_store_id, out_whse_id, area_id, shelf_id, sku_id, count, stock_status, invalid, status) VALUES (1, @Store, 1, 1, 1, @sku, 4, 0, 0, 0)", new { Store, sku });
            repository.ExecuteSqlRaw("INSERT INTO tb_whse_biz_out_in_details (biz_out_in_id, out_store_id, out_whse_id, area_id, shelf_id, sku_id, count, invalid, status) VALUES (2, @Store, 1, 1, 1, @sku, 3, 0, 0)", new { Store, sku });
            repository.ExecuteSqlRaw("INSERT INTO tb_pur_ret_order_details (ret_order_id, store_id, whse_id, area_id, shelf_id, sku_id, count, status) VALUES (3, @Store, 1, 1, 1, @sku, 2, 0)", new { Store, sku });
            // Store orders count at the store's default location; one is dated after 2024-8-1 only as a date, not as text.
            foreach (var table in new[] { "tb_whse", "tb_whse_area", "tb_whse_area_shelf" })
                repository.ExecuteSqlRaw($"INSERT INTO {table} (store_id, is_default_use) VALUES (@Store, 1)", new { Store });
            // Two store-order rows with delivery counts 1 and 4.
            repository.ExecuteSqlRaw("INSERT INTO tb_store_order_follow (store_id, sku_id, order_status, store_delivery_count, created_date) VALUES (@Store, @sku, 1, 1, '2025-01-01 00:00:00'), (@Store, @sku, 1, 4, '2024-10-05 00:00:00')", new { Store, sku });
            // whse_id 1 matches the default location rows just added; exclude_biz_id 3 with the
            // supplier-return type drops the 2.
            var locked = manager.QueryStoreStockCountBySkuIds(new QueryStockCountInputDto { store_id = Store, sku_ids = new List<long> { sku }, whse_id = 1, is_query_biz_lock_count = true, exclude_biz_id = 3, exclude_biz_type = EnumWhseStockCountLockBizType.退货供应商 });
            var onHand = locked.Single(x => !x.is_out_trans);
            // The supplier return is absent and the store orders add up to 1 + 4 = 5.
            Assert.Equal(new[] { (EnumWhseStockCountLockBizType.调拨出库, 4), (EnumWhseStockCountLockBizType.业务出库, 3), (EnumWhseStockCountLockBizType.门店订数, 5) },
                onHand.lock_details.Select(x => (x.biz_type, x.lock_count)).OrderBy(x => x.biz_type));

            // Empty sku_ids and a missing store_id are rejected with exceptions rather than giving
            // empty results.
            Assert.Equal("sku_ids不能为空", Assert.Throws<ELROLINException>(() => manager.QueryStoreStockCountBySkuIds(new QueryStockCountInputDto { store_id = Store, sku_ids = new List<long>() })).Message);
            Assert.Equal("未传入正确的store_id", Assert.Throws<ELROLINException>(() => manager.QueryStoreStockCountBySkuIds(new QueryStockCountInputDto { sku_ids = new List<long> { sku } })).Message);
        }
    }

    [Collection("host")]
    public class BaseJobAndPayLedgerTests
    {
        private readonly HostFixture _host;

        public BaseJobAndPayLedgerTests(HostFixture host)
        {
            _host = host;
        }

        [Fact]
        public async Task BaseJob_writes_one_log_row_per_run()
        {
            // Only TestJob gets a row, so only its logs carry a job id and its name.
            using (var scope = IocManager.Container.BeginLifetimeScope())
                scope.Resolve<IRepository>().ExecuteSqlRaw("INSERT INTO tb_sys_job (name, class_full_name) VALUES ('测试任务', @cls)", new { cls = typeof(TestJob).FullName });
            var jobId = _host.Main<long>("SELECT id FROM tb_sys_job WHERE class_full_name=@cls", new { cls = typeof(TestJob).FullName }).Single();

            var ran = false;
            // On success, ran is set through the scope's repository.
            new TestJob().RunInLifeTimeScope(scope => ran = scope.Resolve<IRepository>() != null);
            // The async form logs the thrown exception instead of passing it on, so the await
            // completes.
            await new TestJob().RunInLifeTimeScopeAsync(scope => throw new InvalidOperationException("job failed"));
            // The synchronous form does the same, and since there is no job row it labels the log
            // with the class's full name.
            new TestUnnamedJob().RunInLifeTimeScope(scope => throw new InvalidOperationException("unnamed failed"));

            Assert.True(ran);
            // Other rows may already be in tb_logs_job, so the checks look for these three rather
            // than counting rows.
            var logs = _host.Main<(long? sys_job_id, long execute_status, string content)>("SELECT sys_job_id, execute_status, content FROM tb_logs_job ORDER BY id");
            Assert.Contains((jobId, (long)EnumExecuteStatus.Executed, "测试任务 - 已成功执行"), logs);
            Assert.Contains((jobId, (long)EnumExecuteStatus.Error, "测试任务 - 执行出错:job failed"), logs);
            Assert.Contains(((long?)null, (long)EnumExecuteStatus.Error, typeof(TestUnnamedJob).FullName + " - 执行出错:unnamed failed"), logs);
        }

        [Fact]
        public void PayLedgerStore_has_its_own_context_until_disposed()
        {
            using var scope = IocManager.Container.BeginLifetimeScope();
            var store = scope.Resolve<IPayLedgerStore>();
            // The store's repository uses a DbContext separate from the scope's, and its two log
            // repositories share that context.
            Assert.NotSame(scope.Resolve<IRepository>().DbContext, store.Repository.DbContext);
            Assert.Same(store.Repository.DbContext, store.StorePayLogRepository.DbContext);
            Assert.Same(store.Repository.DbContext, store.StorePayRefundLogRepository.DbContext);
            store.Dispose();
            // After Dispose, reading a repository property throws an ELROLINException.
            Assert.Contains("已释放", Assert.Throws<ELROLINException>(() => store.StorePayLogRepository).Message);
        }
    }
}
