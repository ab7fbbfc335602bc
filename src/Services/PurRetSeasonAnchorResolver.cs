/*
 * Works out which school term (spring or autumn) a date or a SKU belongs to. It then turns that
 * term into four dates: the current term's start and exam, and the next term's start and exam.
 * ParseMonthDay checks each configured "MM-dd" string, and the four private helpers place it in a
 * calendar year. ResolveSeason and TryResolveSeasonFromSkuInfo choose the term and its year, and
 * the two ResolveAnchors overloads map either result to the anchors. Nothing is cached, so each
 * call parses the configuration again.
 */
using ELROLIN.Common.Base.Models.Dtos.PurRetDeadline;
using ELROLIN.Core.Domain;
using ELROLIN.Core.Exceptions;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ELROLIN.Common.Base.Services
{
    /// <summary>SKU 学季判定与四锚点解析。</summary>
    internal static class PurRetSeasonAnchorResolver
    {
        /// <summary>
        /// Suffix that marks a spring SKU name; any other name that passes SkuNameRegex is treated
        /// as autumn.
        /// </summary>
        private const string SKU_NAME_SPRING = "春";

        /// <summary>
        /// Accepts exactly two digits followed by one term character, for example "24春", whose
        /// digits become the year 2000 + 24.
        /// </summary>
        private static readonly Regex SkuNameRegex = new(
            @"^(\d{2})[春秋]$",
            RegexOptions.Compiled);

        /// <summary>校历 MM-dd 解析为月、日（须合法日历日）。</summary>
        internal static (int Month, int Day) ParseMonthDay(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) throw new ELROLINException("校历月日配置为空。");
            var parts = s.Trim().Split('-');
            if (parts.Length != 2)
                throw new ELROLINException($"校历月日格式应为 MM-dd，当前: \"{s}\"");
            // NumberStyles.None rejects signs and spaces, so "03-01" gives (3, 1) while "+3-1" or
            // "03 - 01" throws here.
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var mm)
                || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var dd))
                throw new ELROLINException($"校历月日无法解析: \"{s}\"");
            try
            {
                // The leap year 2000 is used only to check that the day exists, so "02-29" passes
                // while "02-30" and "13-01" throw.
                _ = new DateOnly(2000, mm, dd);
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new ELROLINException($"校历月日无效（非法日历日）: \"{s}\"");
            }

            return (mm, dd);
        }

        /// <summary>
        /// Each of the four helpers parses its config string again and throws ELROLINException when
        /// the string is empty or invalid.
        /// </summary>
        private static DateOnly SpringStart(ReturnDeadLineSkuConfigTimeDto c, int year)
        {
            var (mm, dd) = ParseMonthDay(c.spring_start_date);
            return new DateOnly(year, mm, dd);
        }

        private static DateOnly AutumnStart(ReturnDeadLineSkuConfigTimeDto c, int year)
        {
            var (mm, dd) = ParseMonthDay(c.autumn_start_date);
            return new DateOnly(year, mm, dd);
        }

        private static DateOnly SpringExam(ReturnDeadLineSkuConfigTimeDto c, int year)
        {
            var (mm, dd) = ParseMonthDay(c.spring_exam_date);
            return new DateOnly(year, mm, dd);
        }

        /// <summary>秋学期考试日历年：秋学期开学年 +1。</summary>
        private static DateOnly AutumnExam(ReturnDeadLineSkuConfigTimeDto c, int autumnSeasonYear)
        {
            var (mm, dd) = ParseMonthDay(c.autumn_exam_date);
            return new DateOnly(autumnSeasonYear + 1, mm, dd);
        }

        internal static (bool IsSpring, int SeasonYear) ResolveSeason(DateOnly today, ReturnDeadLineSkuConfigTimeDto config)
        {
            // With spring start "02-20" and autumn start "09-01", 2024-05-10 lies in [spring,
            // autumn) and is spring 2024, while 2024-10-01 lies in [autumn, next spring) and is
            // autumn 2024.
            var yCur = today.Year;
            var springStartCur = SpringStart(config, yCur);
            var autumnStartCur = AutumnStart(config, yCur);

            if (today >= springStartCur && today < autumnStartCur)
                return (true, yCur);

            var springStartNext = SpringStart(config, yCur + 1);
            if (today >= autumnStartCur && today < springStartNext)
                return (false, yCur);

            // A date before this year's spring start, such as 2024-01-10, still belongs to the
            // autumn term that began the previous year, here autumn 2023.
            if (today < springStartCur)
                return (false, yCur - 1);

            // Reached only if none of the three ranges above contains the date.
            throw new ELROLINException($"学季无法解析（请检查开学月日配置是否合理）: {today:yyyy-MM-dd}");
        }

        /// <summary>
        /// Finds the term from the date, then builds the anchors exactly as the overload that takes
        /// an explicit term does.
        /// </summary>
        internal static (DateOnly StartDate, DateOnly ExamDate, DateOnly NextStartDate, DateOnly NextExamDate) ResolveAnchors(DateOnly today, ReturnDeadLineSkuConfigTimeDto config)
        {
            var (isSpring, seasonYear) = ResolveSeason(today, config);
            if (isSpring)
            {
                var syStart = SpringStart(config, seasonYear);
                var syExam = SpringExam(config, seasonYear);
                var ayStart = AutumnStart(config, seasonYear);
                // For spring 2024 the next-term anchors are the autumn start in 2024 and the
                // autumn exam in 2025, because AutumnExam adds one year.
                var ayExam = AutumnExam(config, seasonYear);
                return (syStart, syExam, ayStart, ayExam);
            }
            else
            {
                var ayStart = AutumnStart(config, seasonYear);
                var ayExam = AutumnExam(config, seasonYear);
                // For autumn 2024 the current exam falls in 2025, and the next spring start and
                // exam come from seasonYear + 1, also 2025.
                var syNextStart = SpringStart(config, seasonYear + 1);
                var syNextExam = SpringExam(config, seasonYear + 1);
                return (ayStart, ayExam, syNextStart, syNextExam);
            }
        }

        /// <summary>
        /// School year plus term take priority over the SKU name; returns null when neither of them
        /// yields a term.
        /// </summary>
        internal static (bool IsSpring, int SeasonYear)? TryResolveSeasonFromSkuInfo(PurRetDeadlineSkuInfoDto? skuInfo)
        {
            if (skuInfo == null) return null;
            if (!string.IsNullOrWhiteSpace(skuInfo.school_year) && skuInfo.school_term.HasValue)
            {
                // "2024-2025" with term 1 gives autumn 2024 (first year), and with term 2 gives
                // spring 2025 (second year); any other term or a malformed year falls through to
                // the name check.
                var parts = skuInfo.school_year.Trim().Split('-');
                if (parts.Length == 2 && int.TryParse(parts[0], out var y1) && int.TryParse(parts[1], out var y2))
                {
                    if (skuInfo.school_term.Value == 1)
                        return (false, y1);
                    if (skuInfo.school_term.Value == 2)
                        return (true, y2);
                }
            }
            if (!string.IsNullOrWhiteSpace(skuInfo.sku_name))
            {
                var m = SkuNameRegex.Match(skuInfo.sku_name.Trim());
                // "24秋" gives (false, 2024), and "24春" gives (true, 2024).
                if (m.Success && int.TryParse(m.Groups[1].Value, out var yy))
                {
                    var year = 2000 + yy;
                    return (skuInfo.sku_name.Trim().EndsWith(SKU_NAME_SPRING), year);
                }
            }
            return null;
        }

        /// <summary>
        /// Same mapping as the date-based overload, for a term that is already known, such as one
        /// from TryResolveSeasonFromSkuInfo.
        /// </summary>
        internal static (DateOnly StartDate, DateOnly ExamDate, DateOnly NextStartDate, DateOnly NextExamDate) ResolveAnchors(bool isSpring, int seasonYear, ReturnDeadLineSkuConfigTimeDto config)
        {
            if (isSpring)
            {
                var syStart = SpringStart(config, seasonYear);
                var syExam = SpringExam(config, seasonYear);
                var ayStart = AutumnStart(config, seasonYear);
                var ayExam = AutumnExam(config, seasonYear);
                return (syStart, syExam, ayStart, ayExam);
            }
            else
            {
                var ayStart = AutumnStart(config, seasonYear);
                var ayExam = AutumnExam(config, seasonYear);
                var syNextStart = SpringStart(config, seasonYear + 1);
                var syNextExam = SpringExam(config, seasonYear + 1);
                return (ayStart, ayExam, syNextStart, syNextExam);
            }
        }
    }
}
