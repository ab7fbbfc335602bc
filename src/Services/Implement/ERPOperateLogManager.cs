/*
 * Records ERP operation logs. Rows are bulk-inserted as open (is_complete false), either as given
 * or built one per business number. They are later closed by raw SQL updates that match on
 * business number and type, or on row id. Because closing only touches rows still open, the
 * returned affected-row count tells the caller whether an open log existed.
 */
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Entitys.OperateLog;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Extensions;
using ELROLIN.EntityFrameworkCore.Repositories;
using Newtonsoft.Json;

namespace ELROLIN.Common.Base.Services.Implement
{
    /// <summary>
    /// ERP操作日志管理器
    /// </summary>
    public class ERPOperateLogManager : IERPOperateLogManager, IDependency
    {
        private readonly IOtherRepository<ERPOperateLog, long> _operateLogRepository;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ERPOperateLogManager(IOtherRepository<ERPOperateLog, long> operateLogRepository)
        {
            _operateLogRepository = operateLogRepository;
        }

        /// <summary>
        /// 批量插入操作日志
        /// </summary>
        /// <param name="operateLogList">操作日志列表</param>
        public void InsertOperateLogs(List<ERPOperateLog> operateLogList)
        {
            // The result of InsertBulk is discarded and the list is written as supplied.
            _ = _operateLogRepository.InsertBulk(operateLogList);
        }

        /// <summary>
        /// 批量插入操作日志（快捷方式）
        /// </summary>
        /// <param name="moduleType">操作日志模块类型</param>
        /// <param name="storeId">SAAS门店id</param>
        /// <param name="sourceBizType">关联业务类型</param>
        /// <param name="sourceBizNos">关联业务编号</param>
        /// <param name="curEmpId">操作人id</param>
        /// <param name="curEmpName">操作人名称</param>
        /// <param name="ip">请求ip</param>
        public void InsertOperateLogs(EnumOperateLogModuleType moduleType, long storeId, EnumOperateLogSourceBizType sourceBizType, string[] sourceBizNos, long curEmpId, string curEmpName, string ip)
        {
            // A single timestamp is taken so every row in this batch shares the same create_time.
            var now = DateTime.Now;

            // Builds one row per entry of sourceBizNos. Each row's request_content holds the whole
            // array as JSON, so three numbers give three rows that each carry all three.
            // source_biz_name is the enum member's name.
            var operateLogList = sourceBizNos.Select(no => new ERPOperateLog
            {
                module_type = moduleType,
                source_biz_type = sourceBizType,
                create_time = now,
                emp_id = curEmpId,
                emp_name = curEmpName,
                is_complete = false,
                request_content = JsonConvert.SerializeObject(sourceBizNos),
                source_biz_no = no,
                source_ip = ip,
                store_id = storeId,
                source_biz_name = sourceBizType.ToString()
            }).ToList();

            // An empty sourceBizNos produces an empty list, which is still passed to InsertBulk.
            _ = _operateLogRepository.InsertBulk(operateLogList);
        }

        /// <summary>
        /// 操作日志完成
        /// </summary>
        /// <param name="sourceBizType">关联业务类型</param>
        /// <param name="sourceBizNo">关联业务编号</param>
        /// <param name="responseContent">响应参数</param>
        /// <returns>影响行数</returns>
        public int OperateLogComplete(EnumOperateLogSourceBizType sourceBizType, string sourceBizNo, string responseContent)
        {
            var now = DateTime.Now;
            // Closes every open row for this number and type in one statement, setting
            // complete_time and update_time to the same now. The enum is sent as its integer via
            // ToInt. A repeated call for the same pair finds no open rows and returns 0.
            return _operateLogRepository.ExecuteSqlRaw(@"UPDATE erp_operate_log 
            SET is_complete=1,response_content = @response_content, complete_time = @now, update_time = @now 
            WHERE source_biz_no = @source_biz_no AND source_biz_type=@source_biz_type AND is_complete=0", new
            {
                source_biz_no = sourceBizNo,
                source_biz_type = sourceBizType.ToInt(),
                response_content = responseContent,
                now,
            });
        }

        /// <summary>
        /// 操作日志完成
        /// </summary>
        /// <param name="id">日志ID</param>
        /// <param name="responseContent">响应参数</param>
        /// <returns>影响行数</returns>
        public int OperateLogComplete(long id, string responseContent)
        {
            var now = DateTime.Now;
            // Completes a single row by primary key. It returns 0 when the id does not exist or
            // the row is already complete.
            return _operateLogRepository.ExecuteSqlRaw(@"UPDATE erp_operate_log 
            SET is_complete=1,response_content = @response_content, complete_time = @now, update_time = @now 
            WHERE id=@id AND is_complete=0", new
            {
                id,
                response_content = responseContent,
                now,
            });
        }
    }
}
