/*
 * Computes the date on which stock under a deadline-return rule is sent back automatically. The
 * public entry point fills in today's date when none is given and passes everything to the
 * internal calculation. That calculation picks a base date from the rule's time point type and
 * shifts it by the rule's interval. When the rule has both a deadline month and day, it snaps the
 * result to that date. It then floors the result at the today date. Season anchor dates come from
 * PurRetSeasonAnchorResolver, using the season parsed from skuInfo when there is one and the today
 * date otherwise. Bad configuration or an unknown time point type is raised as ELROLINException.
 */
using ELROLIN.Common.Base.Models.Dtos.PurRetDeadline;
using ELROLIN.Common.Base.Models.Entitys.PurRetDeadline;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Exceptions;
using ELROLIN.Core.Extensions;
using ELROLIN.EntityFrameworkCore.Repositories;
using Microsoft.Extensions.Logging;

namespace ELROLIN.Common.Base.Services.Implement
{
    /// <summary>
    /// 业务规则管理器
    /// </summary>
    public class BizRuleManager : IBizRuleManager, IDependency
    {
        /// <summary>
        /// These texts are compared against time_point_type in the switch and against interval_type
        /// in the interval lambda, so rule rows must hold exactly these values or the default
        /// branch throws.
        /// </summary>
        private const string TIME_POINT_START = "开学日";
        private const string TIME_POINT_EXAM = "考试日";
        private const string TIME_POINT_FIRST_ARRIVAL = "首次到货日";
        private const string TIME_POINT_UNLIMITED = "无限期";
        private const string TIME_POINT_INTERVAL_TYPE_BEFORE = "之前";

        private readonly IConfigManager configManager;
        private readonly IRepository _repository;
        private readonly ILogger<BizRuleManager> _logger;

        public BizRuleManager(
            IConfigManager configManager,
            IRepository repository,
            ILogger<BizRuleManager> logger)
        {
            this.configManager = configManager;
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// 按限期月份日生成日期，无效日期（如2月30日）时抛出异常
        /// </summary>
        /// <param name="year"></param>
        /// <param name="deadlineCatg"></param>
        /// <returns></returns>
        /// <exception cref="ELROLINException"></exception>
        private DateOnly GetValidDeadLineDate(int year, PurRetDeadlineCatg deadlineCatg)
        {
            try
            {
                // The trailing month and day suffix characters are trimmed before Convert.ToInt32.
                // Month 2 with day 30 parses but builds an impossible date, and that error, like
                // any non-numeric text, lands in the catch below.
                return new DateOnly(
                    year,
                    Convert.ToInt32(deadlineCatg.deadline_month.TrimEnd('月')),
                    Convert.ToInt32(deadlineCatg.deadline_day.TrimEnd('日'))
                );
            }
            catch (Exception ex)
            {
                // The original exception is logged, then replaced by one whose message carries the
                // year and the raw month and day texts.
                _logger.LogError(ex,nameof(GetValidDeadLineDate));
                throw new ELROLINException($"无效的限期退货日期配置:{year}-{deadlineCatg.deadline_month}-{deadlineCatg.deadline_day}");
            }
        }

        /// <summary>
        /// 内部：限期退货规则SKU配置 获取 限期退货自动出库日期
        /// </summary>
        /// <param name="config"></param>
        /// <param name="assignTodayDate">当天</param>
        /// <param name="deadLineCatgItem">一个限期类型规则</param>
        /// <param name="skuFirstTime">（可选）SKU初次上架日期</param>
        /// <param name="skuInfo">SKU信息（用于解析SKU所属学期季节，优先于入参学期）</param>
        /// <returns></returns>
        /// <exception cref="ELROLINException"></exception>
        private DateOnly? InternalGetDeadlinePurRetAutoHandleDate(DateOnly assignTodayDate, ReturnDeadLineSkuConfigTimeDto config, PurRetDeadlineCatg deadLineCatgItem, DateTime? skuFirstTime, PurRetDeadlineSkuInfoDto skuInfo)
        {
            // All four season date settings must be non-blank, even for rules whose time point
            // never reads them, such as first arrival or unlimited.
            if (string.IsNullOrWhiteSpace(config.spring_start_date) || string.IsNullOrWhiteSpace(config.spring_exam_date)
                || string.IsNullOrWhiteSpace(config.autumn_start_date) || string.IsNullOrWhiteSpace(config.autumn_exam_date))
            {
                throw new ELROLINException("限期退货处理关键时间点配置为空");
            }

            //解析SKU所属学期季节
            var skuSeason = skuInfo == null
                ? null
                : PurRetSeasonAnchorResolver.TryResolveSeasonFromSkuInfo(skuInfo);

            // Four anchors come back: startDate and examDate plus secondStartDate and
            // secondExamDate. With a SKU season the resolver gets its spring flag and season year;
            // otherwise it gets the today date.
            var (startDate, examDate, secondStartDate, secondExamDate) = skuSeason.HasValue
                ? PurRetSeasonAnchorResolver.ResolveAnchors(skuSeason.Value.IsSpring, skuSeason.Value.SeasonYear, config)
                : PurRetSeasonAnchorResolver.ResolveAnchors(assignTodayDate, config);

            // Shifts a date by interval_days: backwards when interval_type equals the before
            // constant and forwards for any other type. With no interval_days the date is
            // unchanged. Example: 10 days before 2024-09-01 gives 2024-08-22.
            Func<DateOnly, DateOnly> calIntervalDays = (date) =>
            {
                if (deadLineCatgItem.interval_days.HasValue)
                {
                    return date.AddDays(deadLineCatgItem.interval_type == TIME_POINT_INTERVAL_TYPE_BEFORE
                        ? -deadLineCatgItem.interval_days.Value
                        : deadLineCatgItem.interval_days.Value); //负数为之前
                }
                else
                {
                    return date;
                }
            };

            //规则结果原始时间（此处不关心跨年等问题）
            DateOnly originalTimeRet;

            switch (deadLineCatgItem.time_point_type)
            {
                //开学日
                case TIME_POINT_START:
                    // A before interval always counts back from secondStartDate. An after interval
                    // uses startDate only when a SKU season was resolved, and secondStartDate
                    // otherwise.
                    if (deadLineCatgItem.interval_type.Equals(TIME_POINT_INTERVAL_TYPE_BEFORE))
                    {
                        originalTimeRet = calIntervalDays(secondStartDate);
                    }
                    else
                    {
                        originalTimeRet = skuSeason.HasValue
                            ? calIntervalDays(startDate)
                            : calIntervalDays(secondStartDate);
                    }
                    break;
                //考试日
                case TIME_POINT_EXAM:
                    // With a SKU season the exam anchor is used as is. Otherwise examDate is used
                    // while today is still before it, and secondExamDate from that day on.
                    if (skuSeason.HasValue)
                    {
                        originalTimeRet = calIntervalDays(examDate);
                    }
                    else
                    {
                        originalTimeRet = assignTodayDate < examDate
                            ? calIntervalDays(examDate)
                            : calIntervalDays(secondExamDate);
                    }
                    break;
                //首次到货日
                case TIME_POINT_FIRST_ARRIVAL:
                    // First-arrival rules require skuFirstTime, and only its date part is used.
                    if (!skuFirstTime.HasValue)
                        throw new ELROLINException("未指定SKU首次到货日");
                    originalTimeRet = calIntervalDays(DateOnly.FromDateTime(skuFirstTime.Value));
                    break;
                //无限期
                case TIME_POINT_UNLIMITED:
                    // Uses the largest DateOnly, so stock under an unlimited rule gets a date far
                    // beyond any today date.
                    originalTimeRet = DateOnly.FromDateTime(DateTime.MaxValue);
                    break;
                default:
                    throw new ELROLINException("未知的限期退货处理关键时间点类型");
            }

            //限期月(考虑限期月不跨年）
            if (!string.IsNullOrEmpty(deadLineCatgItem.deadline_month) && !string.IsNullOrEmpty(deadLineCatgItem.deadline_day))
            {
                //限期日期
                var originalDeadLineDate = GetValidDeadLineDate(originalTimeRet.Year, deadLineCatgItem);

                //如果原来日期大于限期日期，跳数到下一年
                if (originalTimeRet > originalDeadLineDate)
                {
                    // Snapping example: base 2024-07-10 with a June 30 deadline builds 2024-06-30.
                    // The base is later, so the result becomes 2025-06-30. A base on or before the
                    // deadline takes the deadline in its own year.
                    originalTimeRet = originalDeadLineDate.AddYears(1);
                }
                else
                {
                    originalTimeRet = originalDeadLineDate;
                }

                //如果最后一笔时间小于@TodayDate 再跳数到下一年
                if (originalTimeRet < assignTodayDate)
                {
                    // If the snapped date is still before today it moves one more year, so today
                    // 2025-08-01 turns 2025-06-30 into 2026-06-30. Only a single extra year is
                    // ever added here.
                    originalTimeRet = originalTimeRet.AddYears(1);
                }
            }

            // 确保时间不早于当前日期（带出当天可退）
            // The floor is the given today date, so the result for a todayDate does not change
            // with the day it is run; returning it means the stock can be sent back the same day.
            if (originalTimeRet < assignTodayDate)
            {
                originalTimeRet = assignTodayDate;
            }

            return originalTimeRet;
        }

        /// <summary>
        /// 限期退货规则SKU配置 获取 限期退货自动出库日期
        /// </summary>
        /// <param name="config"></param>
        /// <param name="todayDate">当前日期 非必填 传空则使用系统时间</param>
        /// <param name="deadLineCatgItem"></param>
        /// <param name="skuFirstTime">SKU初次上架日期 非必填</param>
        /// <param name="skuInfo">SKU信息（用于解析SKU所属学期季节，优先于入参学期）</param>
        /// <returns></returns>
        /// <exception cref="ELROLINException"></exception>
        public DateOnly? GetDeadlinePurRetAutoHandleDate(ReturnDeadLineSkuConfigTimeDto config, PurRetDeadlineCatg deadLineCatgItem, DateTime? skuFirstTime = null, DateOnly? todayDate = null, PurRetDeadlineSkuInfoDto? skuInfo = null)
        {
            // A null todayDate falls back to the machine's local DateTime.Today, so callers
            // needing a repeatable result should pass the date explicitly.
            return InternalGetDeadlinePurRetAutoHandleDate(todayDate ?? DateOnly.FromDateTime(DateTime.Today), config, deadLineCatgItem, skuFirstTime, skuInfo);
        }
    }
}
