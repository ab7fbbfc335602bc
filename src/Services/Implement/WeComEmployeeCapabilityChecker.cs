/*
 * Sorts employees by whether they may use WeCom APIs. Records are loaded by system employee ids,
 * WeCom user ids, or both. Any requested id with no record is reported as unqualified. Each loaded
 * record then goes through ordered checks: account status, enable flag, license status, license
 * expiry and license type. It lands in the qualified or unqualified list, and an unqualified
 * record carries the reason from the first check it failed. Both public methods share one internal
 * routine and differ only in whether an interop-account license is required.
 */
using ELROLIN.Common.Base.Models.Dtos.WeCom;
using ELROLIN.Common.Base.Models.Entitys.WeCom;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Services.Interface;
using Microsoft.EntityFrameworkCore;
using ELROLIN.Core.Dependency;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.Logging;

namespace ELROLIN.Common.Base.Services.Implement
{
    /// <summary>
    /// 员工企微能力校验器实现
    /// </summary>
    public class WeComEmployeeCapabilityChecker : IWeComEmployeeCapabilityChecker, IDependency
    {
        /// <summary>
        /// The query uses AsNoTracking, so setting unqualified_reason on the loaded records changes
        /// only the in-memory objects.
        /// </summary>
        private readonly IOtherRepository<WeComEmployee, long> _weComEmployeeOtherRepository;
        private readonly ILogger<WeComEmployeeCapabilityChecker> _logger;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="weComEmployeeOtherRepository">企微员工老库仓储</param>
        /// <param name="logger">日志记录器</param>
        public WeComEmployeeCapabilityChecker(
            IOtherRepository<WeComEmployee, long> weComEmployeeOtherRepository,
            ILogger<WeComEmployeeCapabilityChecker> logger)
        {
            _weComEmployeeOtherRepository = weComEmployeeOtherRepository;
            _logger = logger;
        }

        #region 公开方法

        /// <summary>
        /// 校验员工是否满足企微通讯录/部门/标签/入群/WO1.0 审批等基础接口能力要求
        /// </summary>
        /// <param name="sysEmpIds">待校验的系统员工ID列表（1.0 ID）；可选</param>
        /// <param name="wecomUserIds">待校验的企微 userId 列表；可选</param>
        /// <returns>校验结果</returns>
        public async Task<EmployeeCapabilityCheckResultDto> CheckBaseApiCapabilityAsync(
            IEnumerable<long>? sysEmpIds = null,
            IEnumerable<string>? wecomUserIds = null)
        {
            // Base mode accepts any license type except none.
            return await CheckInternalAsync(sysEmpIds, wecomUserIds, requireCustomerContact: false);
        }

        /// <summary>
        /// 校验员工是否满足企微客户联系（外部联系人/客户群）能力要求（互通账号校验）
        /// </summary>
        /// <param name="sysEmpIds">待校验的系统员工ID列表</param>
        /// <param name="wecomUserIds">待校验的企微 userId 列表</param>
        /// <returns>校验结果</returns>
        public async Task<EmployeeCapabilityCheckResultDto> CheckCustomerContactCapabilityAsync(
            IEnumerable<long>? sysEmpIds = null,
            IEnumerable<string>? wecomUserIds = null)
        {
            // Customer-contact mode accepts only the interop-account license type.
            return await CheckInternalAsync(sysEmpIds, wecomUserIds, requireCustomerContact: true);
        }

        #endregion

        #region 私有方法

        /// <summary>
        /// 内部统一校验逻辑
        /// </summary>
        private async Task<EmployeeCapabilityCheckResultDto> CheckInternalAsync(
            IEnumerable<long>? sysEmpIds,
            IEnumerable<string>? wecomUserIds,
            bool requireCustomerContact)
        {
            var result = new EmployeeCapabilityCheckResultDto();

            // Non-positive ids and blank user ids are dropped, and duplicates are removed. Null
            // inputs become empty lists.
            var idList = sysEmpIds?.Where(x => x > 0).Distinct().ToList() ?? new List<long>();
            var userIdList = wecomUserIds?.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList() ?? new List<string>();
            // With no usable input, an empty result is returned and the database is not queried.
            if (idList.Count == 0 && userIdList.Count == 0)
            {
                return result;
            }

            var query = _weComEmployeeOtherRepository.AsNoTracking();
            // When both lists are given, a record matching either one is loaded (an OR match). An
            // employee named in both lists is therefore loaded and checked only once.
            if (idList.Count > 0 && userIdList.Count > 0)
            {
                query = query.Where(x => idList.Contains(x.id) || userIdList.Contains(x.wecom_id));
            }
            else if (idList.Count > 0)
            {
                query = query.Where(x => idList.Contains(x.id));
            }
            else
            {
                query = query.Where(x => userIdList.Contains(x.wecom_id));
            }

            var employees = await query.ToListAsync();
            // Taking the time once means every expiry comparison uses the same local instant.
            var now = DateTime.Now;

            // 1. 缺失员工判定
            if (idList.Count > 0)
            {
                // For example, if idList is [1, 2, 3] and only records 1 and 3 exist, a
                // placeholder is added for 2 with the name "员工ID_2".
                var foundIds = employees.Select(x => x.id).ToHashSet();
                foreach (var missingId in idList.Where(id => !foundIds.Contains(id)))
                {
                    result.unqualified_list.Add(new WeComEmployee
                    {
                        id = missingId,
                        wecom_name = $"员工ID_{missingId}",
                        unqualified_reason = "系统不存在该员工记录",
                    });
                }
            }
            if (userIdList.Count > 0)
            {
                // A record loaded through a system id also counts as found for its wecom_id.
                // Missing user ids get placeholders with id 0 and the user id as their name.
                var foundUserIds = employees.Select(x => x.wecom_id).ToHashSet();
                foreach (var missingUid in userIdList.Where(uid => !foundUserIds.Contains(uid)))
                {
                    result.unqualified_list.Add(new WeComEmployee
                    {
                        id = 0,
                        wecom_id = missingUid,
                        wecom_name = missingUid,
                        unqualified_reason = "系统不存在该企微成员记录",
                    });
                }
            }

            // 2. 逐个员工做能力判定
            foreach (var emp in employees)
            {
                // 2.1 企微账号状态校验（通讯录可见性）
                if (emp.wecom_status != EnumWeComEmployeeStatus.已激活)
                {
                    // The checks run in a fixed order, and each failure sets a reason and moves to
                    // the next employee. As a result, each record ends up in exactly one list with
                    // a single reason. Status values without a specific message include their
                    // numeric code in the reason.
                    emp.unqualified_reason = emp.wecom_status switch
                    {
                        EnumWeComEmployeeStatus.未激活 => "员工尚未激活或关注企业微信",
                        EnumWeComEmployeeStatus.已禁用 => "员工账号处于已禁用状态",
                        EnumWeComEmployeeStatus.退出企业 => "员工已退出企业（已离职）",
                        EnumWeComEmployeeStatus.不存在企微 => "企微通讯录中已不存在该成员",
                        _ => $"员工账号状态异常（{(int)emp.wecom_status}）",
                    };
                    result.unqualified_list.Add(emp);
                    continue;
                }

                // 2.2 启用开关校验（服务端启用字段）
                if (!emp.wecom_enable)
                {
                    // The status is already active at this point, but a disabled flag still
                    // rejects the record.
                    emp.unqualified_reason = "员工账号已被停用";
                    result.unqualified_list.Add(emp);
                    continue;
                }

                // 2.3 许可状态校验
                if (emp.license_status != EnumWeComEmployeeLicenseStatus.生效中)
                {
                    // Any license status other than active fails, and unknown values get the
                    // generic message.
                    emp.unqualified_reason = emp.license_status switch
                    {
                        EnumWeComEmployeeLicenseStatus.未激活 => "员工未分配企微接口调用许可",
                        EnumWeComEmployeeLicenseStatus.已失效 => "员工企微接口调用许可已失效",
                        _ => "员工企微接口许可状态未生效",
                    };
                    result.unqualified_list.Add(emp);
                    continue;
                }

                // 2.4 许可过期时间校验
                if (emp.license_expire_time.HasValue && emp.license_expire_time.Value < now)
                {
                    // This check applies only when an expiry is set; a null expiry passes. For
                    // example, an expiry at 10:00 checked at 10:05 fails, and the reason shows the
                    // time as yyyy-MM-dd HH:mm.
                    emp.unqualified_reason = $"员工企微接口许可已于 {emp.license_expire_time.Value:yyyy-MM-dd HH:mm} 过期";
                    result.unqualified_list.Add(emp);
                    continue;
                }

                // 2.5 客户联系接口（含客户群发送）走互通账号能力；其余基础接口任意许可即可
                if (requireCustomerContact && emp.license_type != EnumWeComLicenseType.互通账号)
                {
                    // In customer-contact mode, a basic account fails as well as no license at
                    // all.
                    emp.unqualified_reason = emp.license_type switch
                    {
                        EnumWeComLicenseType.无许可 => "员工未开通企微互通账号许可",
                        EnumWeComLicenseType.基础账号 => "员工仅持有基础账号，缺少外部客户联系与营销所需的互通账号许可",
                        _ => "员工缺少外部客户联系所需的互通账号许可",
                    };
                    result.unqualified_list.Add(emp);
                    continue;
                }
                // In base mode, a basic account passes even though it would fail the
                // customer-contact check.
                if (!requireCustomerContact && emp.license_type == EnumWeComLicenseType.无许可)
                {
                    emp.unqualified_reason = "员工无任何有效企微接口调用许可";
                    result.unqualified_list.Add(emp);
                    continue;
                }

                // Only records that pass every check above reach this line.
                result.qualified_list.Add(emp);
            }

            // Placeholders for missing ids come before failed records in unqualified_list.
            return result;
        }

        #endregion
    }
}
