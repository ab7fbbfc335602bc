/*
 * Records e-wallet balance changes for members and publishes stored-value-card account events.
 * Each change reads the current balance through the p_member_account procedure.
 * CheckAndSetEWalletPayEntity then validates the change and builds a funds-flow row and a
 * trade-record row. Both rows are inserted, with the trade record pointing at the flow id, and
 * tb_mbr_card_user.balance is adjusted by the signed amount. The V2 path uses the injected
 * repositories, the V1 path runs every query on a caller-supplied connection and transaction, and
 * transfers are built from V1 changes.
 */
using Dapper;
using DotNetCore.CAP;
using ELROLIN.Common.Base.Cap;
using ELROLIN.Common.Base.Helpers;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Dtos.Cap;
using ELROLIN.Common.Base.Models.Dtos.Member;
using ELROLIN.Common.Base.Models.Entitys.Member;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Exceptions;
using ELROLIN.Core.Extensions;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.Logging;
using System;
using System.Data;

namespace ELROLIN.Common.Base.Services.Implement
{
    public class MemberManager : IMemberManager, IDependency
    {
        /// <summary>
        /// Runs raw SQL for the V2 path: the balance procedure and the balance update.
        /// </summary>
        private readonly IRepository _repository;
        private readonly IRepository<UserTradeRecord, long> _userTradeRecordRepository;
        private readonly IRepository<UserFundsFlow, long> _userFundsFlowRepository;
        private readonly ILogger<MemberManager> _logger;
        private readonly ICapPublisher _capPublisher;

        public MemberManager(
            IRepository repository,
            IRepository<UserTradeRecord, long> userTradeRecordRepository,
            IRepository<UserFundsFlow, long> userFundsFlowRepository,
            ILogger<MemberManager> logger,
            ICapPublisher capPublisher
            )
        {
            _repository = repository;
            _userTradeRecordRepository = userTradeRecordRepository;
            _userFundsFlowRepository = userFundsFlowRepository;
            _logger = logger;
            _capPublisher = capPublisher;
        }

        /// <summary>
        /// 检查并设置电子钱包付款实体
        /// </summary>
        private CallResult<Tuple<UserFundsFlow, UserTradeRecord>> CheckAndSetEWalletPayEntity(
            decimal userBalance,
            EwalletBalanceChangeInputDto inputDto
            )
        {
            // Validation throws an ELROLINException rather than returning a failed CallResult.
            if (inputDto == null)
            {
                throw new ELROLINException("CheckAndSetEWalletPayEntity未传入正确参数", EnumStateCode.Error, (int)EnumStateCode.Error);
            }
            // Only 收入 and 支出 are accepted; any other trade type is rejected before anything is
            // built.
            if (inputDto.trade_type != EnumUpdateMbrACAccountTradeType.收入 && inputDto.trade_type != EnumUpdateMbrACAccountTradeType.支出)
            {
                throw new ELROLINException("CheckAndSetEWalletPayEntity未传入正确参数交易类型不正确", EnumStateCode.Error, (int)EnumStateCode.Error);
            }
            // Only zero is rejected here; the sign of the amount is tested only through the
            // balance < 0 check after the new balance is computed.
            if (inputDto.pay_amount == decimal.Zero)
            {
                throw new ELROLINException("CheckAndSetEWalletPayEntity未传入正确参数支付金额不可为0", EnumStateCode.Error, (int)EnumStateCode.Error);
            }
            // For 支出 the current balance must cover the payment: a balance of 50 with pay_amount
            // 80 gives -30 and throws MemberAccountBalanceNotEnough. A zero balance throws before
            // any subtraction.
            if (inputDto.trade_type == EnumUpdateMbrACAccountTradeType.支出)
            {
                if (userBalance == decimal.Zero || userBalance - inputDto.pay_amount < decimal.Zero)
                {
                    throw new ELROLINException(EnumStateCode.MemberAccountBalanceNotEnough);
                }
            }

            // The serial number starts with U for 支出 and E for 收入, and trade_no falls back to
            // biz_no when empty. balance holds the balance after this change: 100 with a 支出 of 30
            // gives 70, and with a 收入 of 30 gives 130.
            var userFundsFlow = new UserFundsFlow
            {
                user_id = inputDto.user_id,
                store_id = inputDto.store_id,
                pay_method = (int)EnumPayType.电子钱包,
                serial_no = CreateNo19(inputDto.trade_type == EnumUpdateMbrACAccountTradeType.支出 ? "U" : "E"),
                order_no = inputDto.biz_no,
                trade_no = string.IsNullOrEmpty(inputDto.trade_no) ? inputDto.biz_no : inputDto.trade_no,
                trade_type = inputDto.trade_type.ToInt(),
                amount = inputDto.pay_amount,
                balance = userBalance - (inputDto.trade_type == EnumUpdateMbrACAccountTradeType.支出 ? inputDto.pay_amount : -inputDto.pay_amount),
                biz_type = inputDto.biz_type,
                biz_id = inputDto.biz_id,
                is_enable = true,
                is_freeze = false,
                created_date = DateTime.Now,
                trade_source = inputDto.trade_source
            };
            // Also covers a 收入 with a negative amount: a balance of 100 plus -150 gives -50 and
            // throws.
            if (userFundsFlow.balance < 0)
            {
                throw new ELROLINException("电子钱包变更后余额不可小于0", EnumStateCode.Error, (int)EnumStateCode.Error);
            }
            string funcContent = string.Empty;
            // Maps the trade source to a label for the trade record's content; a source not listed
            // leaves the label empty.
            switch (inputDto.trade_source)
            {
                case (int)EnumAppType.线下POS:
                    funcContent = "线下POS订单";
                    break;
                case (int)EnumAppType.咖啡POS:
                    funcContent = "咖啡POS订单";
                    break;
                case (int)EnumAppType.微信小程序:
                    funcContent = "小程序订单";
                    break;
                case (int)EnumAppType.App:
                    funcContent = "App订单";
                    break;
                case (int)EnumAppType.H5:
                    funcContent = "H5订单";
                    break;
                case (int)EnumAppType.商米机:
                    funcContent = "商米机订单";
                    break;
                case (int)EnumAppType.管理后台:
                    funcContent = "管理后台";
                    break;
                case (int)EnumAppType.商城后台:
                    funcContent = "商城后台";
                    break;
            }

            // Transfer legs keep only the source label. Other changes append 支付 for 支出 or 退款 for
            // 收入, so a 线下POS debit reads 线下POS订单支付.
            if (inputDto.biz_type != (int)EnumUpdateMbrACAccountTxnType.转账发起
                && inputDto.biz_type != (int)EnumUpdateMbrACAccountTxnType.转账支持)
            {
                funcContent += inputDto.trade_type == EnumUpdateMbrACAccountTradeType.支出 ? "支付" : "退款";
            }
            // Shares pay_method and serial_no with the flow row. flow_id stays unset here and is
            // filled in by the caller after the flow row is inserted. content is the label, a
            // pipe, then the remarks.
            var userTradeRecord = new UserTradeRecord
            {
                user_id = inputDto.user_id,
                order_no = inputDto.biz_no,
                pay_method = userFundsFlow.pay_method,
                serial_no = userFundsFlow.serial_no,
                trade_type = inputDto.trade_type.ToInt(),
                biz_type = inputDto.biz_type,
                created_date = DateTime.Now,
                amount = inputDto.pay_amount,
                content = funcContent + "|" + inputDto.remarks,
                cert_img_path = inputDto.cert_img_path
            };
            return CallResult.Ok<Tuple<UserFundsFlow, UserTradeRecord>>(new Tuple<UserFundsFlow, UserTradeRecord>(userFundsFlow, userTradeRecord));
        }

        #region 使用IRepository的方法
        /// <summary>
        /// 获取余额
        /// </summary>
        private decimal GetBalanceV2(long userId)
        {
            // Stays 0 when the procedure returns no rows; otherwise the amount column of the first
            // row is parsed as a decimal.
            var balanceMbrAccount = 0M;

            using (var dataTable = _repository.SqlQuery("execute [dbo].[p_member_account] @userId", new { userId }, commandTimeout: 0))
            {
                if (dataTable.Rows.Count > 0)
                {
                    balanceMbrAccount = decimal.Parse(dataTable.Rows[0]["amount"].ToString());
                }
            }

            return balanceMbrAccount;
        }

        /// <summary>
        /// Reads the balance, validates and builds both entities, inserts the flow and then the
        /// trade record, and finally applies the signed amount to tb_mbr_card_user.
        /// </summary>
        public CallResult EWalletChangeBalanceV2(Guid orgId, EwalletBalanceChangeInputDto inputDto)
        {
            var balance = GetBalanceV2(inputDto.user_id);
            var result = CheckAndSetEWalletPayEntity(balance, inputDto);
            if (!result.Success)
            {
                throw new ELROLINException(result.Message, result.Code);
            }
            var userFundsFlow = result.Data.Item1;
            var userTradeRecord = result.Data.Item2;

            _userFundsFlowRepository.Insert(userFundsFlow);
            // The trade record takes its flow_id from the flow entity, so the flow row is inserted
            // first.
            userTradeRecord.flow_id = userFundsFlow.id;
            _userTradeRecordRepository.Insert(userTradeRecord);

            // Signed delta: a 支出 of 30 becomes -30 and a 收入 of 30 stays +30. The SQL adds it to
            // the stored balance instead of writing the balance computed earlier.
            decimal amount = inputDto.trade_type == EnumUpdateMbrACAccountTradeType.支出 ? -userFundsFlow.amount : userFundsFlow.amount;
            _repository.ExecuteSqlRaw("update tb_mbr_card_user set balance += @amount where user_id=@user_id ", new { amount, user_id = inputDto.user_id });
            // Only debits raise a stored-value-card event, and only when the caller asks for one;
            // the amount sent is the negative delta.
            if (inputDto.is_notify_vc_balance_change && inputDto.trade_type == EnumUpdateMbrACAccountTradeType.支出)
            {
                UpdateMbrACAccount(orgId, EnumUpdateMbrACAccountType.消费, inputDto.user_id, amount, inputDto.biz_no, inputDto.remarks);
            }

            return CallResult.Ok(userFundsFlow);
        }
        #endregion

        #region 使用IDbConnection的方法
        /// <summary>
        /// 获取余额
        /// </summary>
        private decimal GetBalanceV1(IDbConnection connection, IDbTransaction transaction, long userId)
        {
            // Uses the same procedure and parsing as GetBalanceV2, but runs through Dapper inside
            // the caller's transaction, with the reader loaded into a DataTable.
            var balanceMbrAccount = 0M;

            using (var dataTable = new DataTable())
            {
                using (var reader = connection.ExecuteReader("execute [dbo].[p_member_account] @userId", new { userId }, transaction: transaction))
                {
                    dataTable.Load(reader);
                }
                if (dataTable.Rows.Count > 0)
                {
                    balanceMbrAccount = decimal.Parse(dataTable.Rows[0]["amount"].ToString());
                }
            }

            return balanceMbrAccount;
        }

        /// <summary>
        /// Same steps as EWalletChangeBalanceV2, but every read and write runs on the given
        /// connection and transaction, so commit or rollback is left to the caller.
        /// </summary>
        public CallResult EWalletChangeBalanceV1(IDbConnection connection, IDbTransaction transaction, Guid orgId, EwalletBalanceChangeInputDto inputDto)
        {
            var balance = GetBalanceV1(connection, transaction, inputDto.user_id);
            var result = CheckAndSetEWalletPayEntity(balance, inputDto);
            if (!result.Success)
            {
                throw new ELROLINException(result.Message, result.Code);
            }
            var userFundsFlow = result.Data.Item1;
            var userTradeRecord = result.Data.Item2;

            // The value ExecInsert returns is stored as the flow id and then copied into the trade
            // record's flow_id.
            userFundsFlow.id = SqlHelper.ExecInsert(userFundsFlow, connection, transaction);
            userTradeRecord.flow_id = userFundsFlow.id;
            SqlHelper.ExecInsert(userTradeRecord, connection, transaction);

            decimal amount = inputDto.trade_type == EnumUpdateMbrACAccountTradeType.支出 ? -userFundsFlow.amount : userFundsFlow.amount;
            connection.Execute("update tb_mbr_card_user set balance += @amount where user_id=@user_id ", new { amount, user_id = inputDto.user_id }, transaction: transaction);

            if (inputDto.is_notify_vc_balance_change && inputDto.trade_type == EnumUpdateMbrACAccountTradeType.支出)
            {
                UpdateMbrACAccount(orgId, EnumUpdateMbrACAccountType.消费, inputDto.user_id, amount, inputDto.biz_no, inputDto.remarks);
            }

            return CallResult.Ok(userFundsFlow);
        }

        /// <summary>
        /// For 发起转账, debits the user's whole balance as one 转账发起 change. For 转账, moves pay_amount
        /// from user_id to to_user_id as a debit followed by a credit on the same transaction.
        /// </summary>
        public CallResult EWalletTransferBalanceV1(IDbConnection connection, IDbTransaction transaction, Guid orgId, EWalletTransferBalanceV1InputDto inputDto)
        {
            switch ((EWalletTransferType)inputDto.transfer_type)
            {
                case EWalletTransferType.发起转账:
                    {
                        var fromBalance = GetBalanceV1(connection, transaction, inputDto.user_id);
                        // With a zero or negative balance nothing is written, and control falls
                        // through to the final failure result.
                        if (fromBalance > 0)
                        {
                            // is_notify_vc_balance_change is not set here, so the DTO's default
                            // value decides whether a 消费 event is published.
                            var fromInputDto = new EwalletBalanceChangeInputDto
                            {
                                biz_id = 0,
                                user_id = inputDto.user_id,
                                store_id = inputDto.store_id,
                                trade_type = EnumUpdateMbrACAccountTradeType.支出,
                                trade_source = inputDto.trade_source,
                                pay_amount = fromBalance,
                                biz_type = (int)EnumUpdateMbrACAccountTxnType.转账发起,
                                biz_no = "",
                                trade_no = "",
                                remarks = inputDto.remarks,
                                cert_img_path = inputDto.cert_img_path,
                            };
                            return EWalletChangeBalanceV1(connection, transaction, orgId, fromInputDto);
                        }
                        break;
                    }
                case EWalletTransferType.转账:
                    {
                        var fromBalance = GetBalanceV1(connection, transaction, inputDto.user_id);
                        // Overdraft is refused with a failed result rather than the exception the
                        // change itself would throw. A pay_amount of 0 or less skips the transfer
                        // and ends in the final failure result.
                        if (inputDto.pay_amount > fromBalance)
                        {
                            return CallResult.Fail("转账：余额不足");
                        }
                        if (inputDto.pay_amount > 0)
                        {
                            if (!inputDto.to_user_id.HasValue)
                            {
                                return CallResult.Fail("转账：转入账户不能为空");
                            }
                            // Both legs switch notification off, so neither sends a per-leg 消费
                            // event; a single 转账 event for the whole transfer follows a successful
                            // credit.
                            var fromInputDto = new EwalletBalanceChangeInputDto
                            {
                                biz_id = 0,
                                user_id = inputDto.user_id,
                                store_id = inputDto.store_id,
                                trade_type = EnumUpdateMbrACAccountTradeType.支出,
                                trade_source = inputDto.trade_source,
                                pay_amount = inputDto.pay_amount,
                                biz_type = (int)EnumUpdateMbrACAccountTxnType.转账发起,
                                biz_no = "",
                                trade_no = "",
                                remarks = inputDto.remarks,
                                cert_img_path = inputDto.cert_img_path,
                                is_notify_vc_balance_change = false
                            };
                            var fromDtoResult = EWalletChangeBalanceV1(connection, transaction, orgId, fromInputDto);
                            // A failed debit result is returned as it is, before the credit leg
                            // runs.
                            if (!fromDtoResult.Success)
                            {
                                return fromDtoResult;
                            }
                            var toInputDto = new EwalletBalanceChangeInputDto
                            {
                                biz_id = 0,
                                user_id = inputDto.to_user_id.Value,
                                store_id = inputDto.store_id,
                                trade_type = EnumUpdateMbrACAccountTradeType.收入,
                                trade_source = inputDto.trade_source,
                                pay_amount = inputDto.pay_amount,
                                biz_type = (int)EnumUpdateMbrACAccountTxnType.转账支持,
                                biz_no = "",
                                trade_no = "",
                                remarks = inputDto.remarks,
                                cert_img_path = inputDto.cert_img_path,
                                is_notify_vc_balance_change = false
                            };
                            var toDtoResult = EWalletChangeBalanceV1(connection, transaction, orgId, toInputDto);
                            if (toDtoResult.Success)
                            {
                                // This event carries the positive pay_amount together with
                                // to_user_id, unlike the debit path, which sends a negative
                                // amount.
                                UpdateMbrACAccount(orgId, EnumUpdateMbrACAccountType.转账, inputDto.user_id, inputDto.pay_amount, "", inputDto.remarks, inputDto.to_user_id);
                            }
                            return toDtoResult;
                        }
                        break;
                    }
                default:
                    return CallResult.Fail("未支持的转账类型");
            }
            // Reached when a known transfer type wrote nothing: 发起转账 with no positive balance, or
            // 转账 with pay_amount not above 0.
            return CallResult.Fail("未支持的转账类型");
        }
        #endregion

        #region 更新账户余额
        /// <summary>
        /// Publishes to the account.storevaluecard.change topic a tenant-scoped message built from
        /// org_id and an anonymous payload; the enum type is sent as its int value.
        /// </summary>
        public void UpdateMbrACAccount(Guid org_id, EnumUpdateMbrACAccountType type, long user_id, decimal amount, string order_no, string remark, long? to_user_id = null)
        {
            try
            {
                var param = new
                {
                    user_id,
                    to_user_id,
                    amount,
                    type = type.ToInt(),
                    order_no,
                    remark
                };
                _capPublisher.PublishWrap("account.storevaluecard.change",
                    TenantCapMsgFactory.Create(org_id, param
                        )
                    );
            }
            catch (Exception e)
            {
                // Publish failures are logged and rethrown with their original stack, so the
                // caller still sees them.
                _logger.LogError(e, "更新会员储值卡账户发生错误:" + e.Message);
                throw;
            }
        }
        #endregion

        #region 工具方法
        /// <summary>
        /// Returns the prefix, then a 14-digit local timestamp down to hundredths of a second
        /// (yyMMddHHmmssff), then the output of GetRandomNum(5).
        /// </summary>
        private static string CreateNo19(string prefix)
        {
            var now = DateTime.Now;
            string nowStr = now.ToString("yyMMddHHmmssff");
            string no = AlgorithmHelper.GetRandomNum(5);
            return prefix + nowStr + no;
        }
        #endregion
    }
}
