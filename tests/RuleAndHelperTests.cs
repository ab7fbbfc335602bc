/*
 * Exercises the deadline rule that turns a category's time point, interval and optional month and
 * day into an auto-handle date, along with several small helpers. BizRuleManagerTests resolves
 * IBizRuleManager from a new child scope of the shared container on every call and feeds it a
 * fixed term calendar. HelperTests calls static helpers and extension methods directly, with no
 * container.
 */
using Autofac;
using ELROLIN.Common.Base.Helpers;
using ELROLIN.Common.Base.Models;
using ELROLIN.Common.Base.Models.Dtos.PurRetDeadline;
using ELROLIN.Common.Base.Models.Entitys.PurRetDeadline;
using ELROLIN.Common.Base.Services.Interface;
using ELROLIN.Core.Dependency;
using ELROLIN.Core.Exceptions;
using Xunit;

namespace ELROLIN.Common.Base.Tests
{
    /// <summary>
    /// Joining the "host" collection keeps these tests from running in parallel with the other
    /// tests in that collection.
    /// </summary>
    [Collection("host")]
    public class BizRuleManagerTests
    {
        /// <summary>
        /// Term calendar as MM-dd strings: spring starts 02-20 with its exam on 06-25, and autumn
        /// starts 09-01 with its exam on 01-10 of the following calendar year.
        /// </summary>
        private static readonly ReturnDeadLineSkuConfigTimeDto Config = new()
        {
            spring_start_date = "02-20",
            spring_exam_date = "06-25",
            autumn_start_date = "09-01",
            autumn_exam_date = "01-10",
        };

        /// <summary>
        /// Each call opens and disposes its own lifetime scope, so nothing resolved for one case
        /// carries into the next. config falls back to the shared calendar, and only the error
        /// tests pass their own.
        /// </summary>
        private static DateOnly? Run(PurRetDeadlineCatg catg, DateOnly today, PurRetDeadlineSkuInfoDto skuInfo = null,
            DateTime? firstArrival = null, ReturnDeadLineSkuConfigTimeDto config = null)
        {
            using var scope = IocManager.Container.BeginLifetimeScope();
            return scope.Resolve<IBizRuleManager>().GetDeadlinePurRetAutoHandleDate(config ?? Config, catg, firstArrival, today, skuInfo);
        }

        /// <summary>
        /// The interval type defaults to "之后" (after). A null interval leaves the time point
        /// unshifted, as the cases without days show.
        /// </summary>
        private static PurRetDeadlineCatg Catg(string type, string intervalType = "之后", int? days = null, string month = null, string day = null) =>
            new() { time_point_type = type, interval_type = intervalType, interval_days = days, deadline_month = month, deadline_day = day };

        [Fact]
        public void Deadline_from_each_time_point()
        {
            // 10 May falls after spring's 02-20 start and before its 06-25 exam.
            var today = new DateOnly(2024, 5, 10); // spring 2024 term
            // 开学日 after: next term's start (autumn 2024) plus the interval; before: minus it.
            Assert.Equal(new DateOnly(2024, 9, 11), Run(Catg("开学日", "之后", 10), today));
            // 08-22 is 09-01 minus 10 days, so "before" subtracts from the same start date rather
            // than picking an earlier one.
            Assert.Equal(new DateOnly(2024, 8, 22), Run(Catg("开学日", "之前", 10), today));
            // 考试日 before the exam day takes this term's exam; on the exam day the next one.
            Assert.Equal(new DateOnly(2024, 6, 25), Run(Catg("考试日"), today));
            // On the exam day itself the current exam no longer counts, so autumn's 01-10 exam is
            // taken, in 2025.
            Assert.Equal(new DateOnly(2025, 1, 10), Run(Catg("考试日"), new DateOnly(2024, 6, 25)));
            // Only the calendar date of the arrival counts: 2 May at 15:00 plus 30 days is 1 June,
            // with the time of day dropped.
            Assert.Equal(new DateOnly(2024, 6, 1), Run(Catg("首次到货日", "之后", 30), today, firstArrival: new DateTime(2024, 5, 2, 15, 0, 0)));
            // An indefinite category yields the largest DateOnly, 9999-12-31, rather than null.
            Assert.Equal(DateOnly.FromDateTime(DateTime.MaxValue), Run(Catg("无限期"), today));
        }

        [Fact]
        public void Season_from_sku_info_and_deadline_snap()
        {
            var today = new DateOnly(2024, 5, 10);
            // school_year/school_term term 1 is autumn of the first year: its start date.
            Assert.Equal(new DateOnly(2025, 9, 1), Run(Catg("开学日"), today, new PurRetDeadlineSkuInfoDto { school_year = "2025-2026", school_term = 1 }));
            // "24秋" resolves autumn 2024, whose exam falls in January 2025.
            Assert.Equal(new DateOnly(2025, 1, 10), Run(Catg("考试日"), today, new PurRetDeadlineSkuInfoDto { sku_name = "24秋" }));
            // Deadline month/day: same year when not yet past, else the next year.
            Assert.Equal(new DateOnly(2024, 7, 31), Run(Catg("考试日", month: "7月", day: "31日"), today));
            // The snap compares against the computed date, not today. Autumn start plus 10 is
            // 2024-09-11, already past 31 July, so the deadline moves to 2025. In the exam case,
            // 2024-06-25 is before 31 July, so 2024 is kept.
            Assert.Equal(new DateOnly(2025, 7, 31), Run(Catg("开学日", "之后", 10, "7月", "31日"), today));
        }

        [Fact]
        public void Result_is_floored_at_the_given_today()
        {
            var today = new DateOnly(2030, 3, 1);
            // The first arrival date is long past; the result is the given day, not the machine's.
            Assert.Equal(today, Run(Catg("首次到货日"), today, firstArrival: new DateTime(2020, 1, 1)));
        }

        [Fact]
        public void Configuration_errors()
        {
            var today = new DateOnly(2024, 5, 10);
            // A calendar with only some of its four dates set fails as empty before any format
            // check runs.
            Assert.Equal("限期退货处理关键时间点配置为空", Assert.Throws<ELROLINException>(() =>
                Run(Catg("开学日"), today, config: new ReturnDeadLineSkuConfigTimeDto { spring_start_date = "02-20" })).Message);
            // "0220" lacks the dash, so the message names the expected MM-dd pattern.
            Assert.Contains("MM-dd", Assert.Throws<ELROLINException>(() =>
                Run(Catg("开学日"), today, config: new ReturnDeadLineSkuConfigTimeDto { spring_start_date = "0220", spring_exam_date = "06-25", autumn_start_date = "09-01", autumn_exam_date = "01-10" })).Message);
            // 30 February does not exist, so the month/day snap fails instead of rolling over into
            // March.
            Assert.Contains("无效的限期退货日期配置", Assert.Throws<ELROLINException>(() => Run(Catg("考试日", month: "2月", day: "30日"), today)).Message);
            Assert.Equal("未知的限期退货处理关键时间点类型", Assert.Throws<ELROLINException>(() => Run(Catg("其他"), today)).Message);
            // A first-arrival category needs firstArrival, and leaving it out fails instead of
            // defaulting to today.
            Assert.Equal("未指定SKU首次到货日", Assert.Throws<ELROLINException>(() => Run(Catg("首次到货日"), today)).Message);
        }
    }

    /// <summary>
    /// Checks static helpers and extension methods that need neither the container nor a database.
    /// </summary>
    public class HelperTests
    {
        [Fact]
        public void AlgorithmHelper_hash_and_numbers()
        {
            // Compares against the known MD5 digest of the input, so the output is lowercase hex
            // with no separators.
            Assert.Equal("e10adc3949ba59abbe56e057f20f883e", AlgorithmHelper.ComputeMD5Hash("123456"));
            Assert.Matches(@"^\d{18}$", AlgorithmHelper.CreateNo());
            // Here a prefix is added on top of the 18 digits.
            Assert.Matches(@"^PO\d{18}$", AlgorithmHelper.CreateNo("PO"));
            // A length of 20 is honoured, while 14 yields an empty string rather than a shorter
            // number or an exception.
            Assert.Matches(@"^\d{20}$", AlgorithmHelper.CreateNo(20));
            Assert.Equal("", AlgorithmHelper.CreateNo(14));
            Assert.Matches(@"^\d{16}$", AlgorithmHelper.CreateNo16());
            // For CreateNo16 the prefix counts toward the 16 characters, so "X" leaves 15 digits.
            Assert.Matches(@"^X\d{15}$", AlgorithmHelper.CreateNo16("X"));
        }

        [Fact]
        public void StringHelper_noncestr_and_sku_compare()
        {
            // The allowed set leaves out 0, 1, I, O, l and o.
            Assert.Matches("^[a-km-np-zA-HJ-NP-Z2-9]{32}$", StringHelper.CreateNoncestr(32));
            // Comma-separated lists are compared as unordered sets.
            Assert.True(StringHelper.CompSkuStr("a,b", "b,a"));
            Assert.False(StringHelper.CompSkuStr("a,b", "a,c"));
            Assert.True(StringHelper.CompSkuStr("a", "a"));
            // Two nulls compare as unequal, not equal.
            Assert.False(StringHelper.CompSkuStr(null, null));
        }

        [Fact]
        public void Small_helpers()
        {
            // Digits beyond n places are cut off, not rounded, so 3.9 with 0 places gives 3.
            Assert.Equal(3.14m, 3.14159m.CutDecimalWithN(2));
            Assert.Equal(3m, 3.9m.CutDecimalWithN(0));
            // Decimal equality ignores scale, so this only checks that no value is lost when the
            // input already has fewer places.
            Assert.Equal(2.50m, 2.5m.CutDecimalWithN(2));
            Assert.Equal(EnumSysBizMsgType.存在待处理的新建主题指令, SysBizMsgCateMapper.GetType("主题新建指令"));
            // Unknown category text falls back to 其他.
            Assert.Equal(EnumSysBizMsgType.其他, SysBizMsgCateMapper.GetType("未知"));
            // Both logistics and department stores count as departments, while type 1 does not.
            Assert.True(EnumStoreType.物流.IsDepartment());
            Assert.True(EnumStoreType.部门.IsDepartment());
            Assert.False(((EnumStoreType)1).IsDepartment());
            // Membership needs a user id and no pending mobile binding, so a default user is not a
            // member.
            Assert.True(new CurrentElreNorUser { UserId = 5 }.IsMember);
            Assert.False(new CurrentElreNorUser { UserId = 5, NeedBindMobile = true }.IsMember);
            Assert.False(new CurrentElreNorUser().IsMember);
        }
    }
}
