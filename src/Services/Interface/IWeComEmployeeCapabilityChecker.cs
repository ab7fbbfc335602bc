/*
 * Declares asynchronous checks of whether employees can use the WeCom base API or its
 * customer-contact API. Each check takes optional system employee ids and WeCom user ids, both
 * defaulting to null.
 */
using ELROLIN.Common.Base.Models.Dtos.WeCom;
using ELROLIN.Core.Dependency;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ELROLIN.Common.Base.Services.Interface
{
    public interface IWeComEmployeeCapabilityChecker : IDependency
    {
        Task<EmployeeCapabilityCheckResultDto> CheckBaseApiCapabilityAsync(IEnumerable<long> sysEmpIds = null, IEnumerable<string> wecomUserIds = null);

        Task<EmployeeCapabilityCheckResultDto> CheckCustomerContactCapabilityAsync(IEnumerable<long> sysEmpIds = null, IEnumerable<string> wecomUserIds = null);
    }
}
