/*
 * Writes ERP operate logs either from prebuilt ERPOperateLog entities or from raw fields expanded
 * per business number. Logs are later marked complete with a response body, matched either by row
 * id or by source business type plus business number. Both completion overloads return an int.
 */
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Entitys.OperateLog;
using ELROLIN.Core.Dependency;

namespace ELROLIN.Common.Base.Services.Interface
{
    public interface IERPOperateLogManager : IDependency
    {
        void InsertOperateLogs(List<ERPOperateLog> operateLogList);

        /// <summary>
        /// 手工构造日志列表并落库：按传入的业务单号/员工/门店/客户端IP 组装 ERPOperateLog 后批量写入。
        /// </summary>
        void InsertOperateLogs(EnumOperateLogModuleType moduleType, long storeId, EnumOperateLogSourceBizType sourceBizType,
                               string[] sourceBizNos, long curEmpId, string curEmpName, string ip);

        /// <summary>
        /// 操作日志写入完成处理
        /// </summary>
        /// <returns></returns>
        int OperateLogComplete(EnumOperateLogSourceBizType sourceBizType, string sourceBizNo, string responseContent);

        /// <summary>
        /// 操作日志写入完成处理
        /// </summary>
        /// <returns></returns>
        int OperateLogComplete(long id, string responseContent);
    }
}
