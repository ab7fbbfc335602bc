/*
 * Balance operations for e-wallets and member AC accounts, each scoped by a tenant Guid. The V1
 * methods take a caller-supplied IDbConnection and IDbTransaction; V2 takes neither. In
 * UpdateMbrACAccount, to_user_id is optional and defaults to null.
 */
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Dtos.Member;
using ELROLIN.Common.Base.Models.Entitys.Member;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Domain;
using System.Data;

namespace ELROLIN.Common.Base.Services.Interface
{
	public interface IMemberManager : IDependency
	{
		CallResult EWalletChangeBalanceV2(Guid orgId, EwalletBalanceChangeInputDto inputDto);
		CallResult EWalletChangeBalanceV1(IDbConnection connection, IDbTransaction transaction, Guid orgId, EwalletBalanceChangeInputDto inputDto);
		CallResult EWalletTransferBalanceV1(IDbConnection connection, IDbTransaction transaction, Guid orgId, EWalletTransferBalanceV1InputDto inputDto);
		void UpdateMbrACAccount(Guid org_id, EnumUpdateMbrACAccountType type, long user_id, decimal amount, string order_no, string remark, long? to_user_id = null);
    }
}
