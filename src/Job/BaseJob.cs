/*
 * Runs a job body inside its own Autofac lifetime scope and records each run as a JobLog row. Each
 * run method gets the log repository from the scope and calls GetJobLog to start the entry. It
 * logs the start, passes the scope to the body, then sets the status and content and inserts the
 * entry. If the body fails, an error row is written and the exception goes to an outer catch,
 * which logs it and does not pass it on.
 */
using Autofac;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Entitys.OperateLog;
using ELROLIN.Core.Dependency;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace ELROLIN.Common.Base.Job
{
    public class BaseJob
    {
        /// <summary>
        /// GetType() returns the derived class, so each subclass finds its own tb_sys_job row by
        /// its full name. When no row matches, sys_job_id is null and content falls back to the
        /// class full name.
        /// </summary>
        JobLog GetJobLog(EntityFrameworkCore.Repositories.IRepository<JobLog, long> jobLogRepository) {
            // created_date is set here, before the body runs, so it records when the run started.
            var result = new JobLog { created_date = DateTime.Now };
            var className = GetType().FullName;
            var sysJob = jobLogRepository.SqlFirstOrDefaultAnonymousType(@"SELECT id,name FROM tb_sys_job WHERE class_full_name=@class_full_name", new { id = 0L, name = "" }, new { class_full_name = className });
            result.sys_job_id = sysJob?.id;
            result.content = sysJob?.name ?? className ?? "";
            return result;
        }

        public void RunInLifeTimeScope(Action<ILifetimeScope> execInScope) {
            using (var scope = IocManager.Container.BeginLifetimeScope()) {
                var logger = scope.Resolve<ILogger<BaseJob>>();
                try {
                    var jobLogRepository = scope.Resolve<EntityFrameworkCore.Repositories.IRepository<JobLog, long>>();
                    var jobLog = GetJobLog(jobLogRepository);
                    // The bare name is kept so the error message starts from it, even if the
                    // success suffix was already added before a later step failed.
                    var taskName = jobLog.content;
                    try
                    {
                        logger.LogInformation(jobLog.content + " - 开始执行...");
                        execInScope(scope);
                        jobLog.content = jobLog.content + " - 已成功执行";
                        jobLog.execute_status = EnumExecuteStatus.Executed;
                        logger.LogInformation(jobLog.content ?? "");
                        jobLogRepository.Insert(jobLog);

                    }
                    catch (Exception ex)
                    {

                        // The inner exception's message is appended with no separator, and a null
                        // InnerException adds nothing.
                        jobLog.content = taskName + " - 执行出错:" + ex.Message + ex.InnerException?.Message;
                        jobLog.execute_status = EnumExecuteStatus.Error;

                        jobLogRepository.Insert(jobLog);
                        // Rethrown after the error row is saved, so the outer catch can log the
                        // full exception.
                        throw;


                    }

                }
                catch (Exception ex) {
                    // Not rethrown, so failures end here; an error while resolving the logger
                    // above is outside this try and still reaches the caller.
                    logger.LogError(ex,"执行Job出错");
                }
                

            }


        }

        /// <summary>
        /// Same flow as RunInLifeTimeScope, with the body and the insert awaited; the using block
        /// keeps the scope open until the awaited body finishes.
        /// </summary>
        public async Task RunInLifeTimeScopeAsync(Func<ILifetimeScope,Task> execInScope)
        {
            using (var scope = IocManager.Container.BeginLifetimeScope())
            {
                var logger = scope.Resolve<ILogger<BaseJob>>();
                try
                {
                    var jobLogRepository = scope.Resolve<EntityFrameworkCore.Repositories.IRepository<JobLog, long>>();
                    var jobLog = GetJobLog(jobLogRepository);
                    var taskName = jobLog.content;
                    try
                    {
                        logger.LogInformation(jobLog.content + " - 开始执行...");
                        await execInScope(scope);
                        jobLog.content = jobLog.content + " - 已成功执行";
                        jobLog.execute_status = EnumExecuteStatus.Executed;
                        logger.LogInformation(jobLog.content ?? "");
                        await jobLogRepository.InsertAsync(jobLog);

                    }
                    catch (Exception ex)
                    {

                        jobLog.content = taskName + " - 执行出错:" + ex.Message + ex.InnerException?.Message;
                        jobLog.execute_status = EnumExecuteStatus.Error;

                        await jobLogRepository.InsertAsync(jobLog);
                        throw;


                    }

                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "执行Job出错");
                }


            }


        }

    }
}
