using ELROLIN.Common.Base.Models.Entitys.WeCom;
using System.Collections.Generic;

namespace ELROLIN.Common.Base.Models.Dtos.WeCom
{
    /// <summary>
    /// 成员持久化/外呼能力检查结果DTO
    /// </summary>
    public class EmployeeCapabilityCheckResultDto
    {
        /// <summary>
        /// 符合条件的员工列表
        /// </summary>
        public List<WeComEmployee> qualified_list { get; set; } = new List<WeComEmployee>();

        /// <summary>
        /// 不符合条件的员工列表
        /// </summary>
        public List<WeComEmployee> unqualified_list { get; set; } = new List<WeComEmployee>();
    }
}
