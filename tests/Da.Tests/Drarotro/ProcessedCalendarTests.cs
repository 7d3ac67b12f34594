/*
 * Checks how ProcessedCalendar converts between real minutes, counted from a base date, and
 * working-time minutes that count only shift time. Most tests share one calendar built on Monday 8
 * Jan 2024; the last builds one whose base falls inside a shift. The cases cover start versus
 * finish mapping at breaks, negative times before the base, round trips years away, spans between
 * two instants, and distance to the next break.
 */
using System;
using Drarotro;
using Xunit;
using static Drarotro.Scheduling.Calendars;

namespace Da.Tests
{
    public class ProcessedCalendarTests
    {
        // Mon-Fri 8-12 and 13-17; Wednesday 10 Jan 2024 is a holiday. Minutes from Monday 8 Jan 2024.
        private const int Day = 1440;

        private static ProcessedCalendar Make(DateTime baseDate)
        {
            var workday = new[] { new WorkShift(TimeSpan.FromHours(8), TimeSpan.FromHours(12)), new WorkShift(TimeSpan.FromHours(13), TimeSpan.FromHours(17)) };
            var none = new WorkShift[0];
            // Index 0 is Sunday, matching DayOfWeek, so Saturday and Sunday get no shifts.
            var week = new[] { none, workday, workday, workday, workday, workday, none };
            // An exception with no shifts makes the whole of Wednesday nonworking.
            var holiday = new CalendarException(new DateTime(2024, 1, 10), none);
            return new ProcessedCalendar(new Calendar(week, new[] { holiday }, new TimeConversionFactors(8)), baseDate);
        }

        private static readonly ProcessedCalendar Cal = Make(new DateTime(2024, 1, 8));

        /// <summary>
        /// Monday 11:00 gives 180 (8 to 11), and 12:30 in lunch gives the full morning, 240.
        /// Wednesday counts nothing, so it yields Monday plus Tuesday, 960. Saturday yields Monday,
        /// Tuesday, Thursday and Friday, 1920.
        /// </summary>
        [Theory]
        // real, working time: inside a shift, the lunch break, the holiday, the weekend
        [InlineData(11 * 60, 180)]
        [InlineData(12 * 60 + 30, 240)]
        [InlineData(2 * Day + 12 * 60, 960)]
        [InlineData(5 * Day + 12 * 60, 1920)]
        public void ToWorkingTime_counts_only_working_minutes(int real, int workingTime) =>
            Assert.Equal(workingTime, Cal.ToWorkingTime(real));

        /// <summary>
        /// At 960, the start skips the holiday to Thursday 8:00 while the finish stays at Tuesday
        /// 17:00. At 100, both land on 9:40, inside the morning shift.
        /// </summary>
        [Theory]
        // working time, start, finish: at a break a start is the next shift's first minute and a
        // finish the end of the shift before it
        [InlineData(240, 13 * 60, 12 * 60)]
        [InlineData(960, 3 * Day + 8 * 60, Day + 17 * 60)]
        [InlineData(1920, 7 * Day + 8 * 60, 4 * Day + 17 * 60)]
        [InlineData(100, 8 * 60 + 100, 8 * 60 + 100)]
        public void ToRealTime_start_and_finish_differ_at_breaks(int workingTime, int start, int finish)
        {
            Assert.Equal(start, Cal.ToRealTimeStart(workingTime));
            Assert.Equal(finish, Cal.ToRealTimeFinish(workingTime));
        }

        [Fact]
        public void Negative_working_times_reach_back_before_the_base_date()
        {
            // Working time 0 finishes on the Friday before the base date, 17:00.
            Assert.Equal(-3 * Day + 17 * 60, Cal.ToRealTimeFinishForPotentialNegative(0));
            // One working hour back from the base starts at Friday 16:00.
            Assert.Equal(-3 * Day + 16 * 60, Cal.ToRealTimeStartForPotentialNegative(-60));
            // Working time -240 lies on Friday's lunch break, so its finish is 12:00 and its start
            // is 13:00.
            Assert.Equal(-3 * Day + 12 * 60, Cal.ToRealTimeFinishForPotentialNegative(-240));
            Assert.Equal(-3 * Day + 13 * 60, Cal.ToRealTimeStartForPotentialNegative(-240));
            Assert.Equal(-240, Cal.ToWorkingTime(-3 * Day + 12 * 60 + 30));
        }

        [Fact]
        public void Conversions_round_trip_years_away_from_the_base_date()
        {
            // Tuesday 9:30, two years later and two years earlier
            foreach (var date in new[] { new DateTime(2026, 1, 13, 9, 30, 0), new DateTime(2022, 1, 11, 9, 30, 0) })
            {
                // Both dates are Tuesdays, so 9:30 sits inside the morning shift.
                int real = (int)(date - new DateTime(2024, 1, 8)).TotalMinutes;
                int wt = Cal.ToWorkingTime(real);
                Assert.Equal(real, Cal.ToRealTimeStartForPotentialNegative(wt));
                Assert.Equal(real - 60, Cal.ToRealTimeFinishForPotentialNegative(wt - 60));
                // Any seven real days so far from January 2024 hold five plain workdays of 480
                // minutes.
                Assert.Equal(5 * 480, Cal.GetWorkingMinutesBetween(real, real + 7 * Day));
            }
        }

        [Fact]
        public void GetWorkingMinutesBetween_and_distance_to_next_break()
        {
            // Monday 10:00 to Thursday 9:00 over the holiday: 360 + 480 + 0 + 60
            Assert.Equal(900, Cal.GetWorkingMinutesBetween(10 * 60, 3 * Day + 9 * 60));
            // Swapping the ends negates the count.
            Assert.Equal(-900, Cal.GetWorkingMinutesBetween(3 * Day + 9 * 60, 10 * 60));
            // From Friday 17:00 to Monday 8:00 there are no working minutes.
            Assert.Equal(0, Cal.GetWorkingMinutesBetween(4 * Day + 17 * 60, 7 * Day + 8 * 60));
            // Monday 11:00 is one hour before lunch; at 12:00 the break has begun, and Wednesday
            // is all holiday.
            Assert.Equal(60, Cal.GetRealTimeDistanceToNextNonworkingPeriodUnsafe(11 * 60));
            Assert.Equal(0, Cal.GetRealTimeDistanceToNextNonworkingPeriodUnsafe(12 * 60));
            Assert.Equal(0, Cal.GetRealTimeDistanceToNextNonworkingPeriodUnsafe(2 * Day + 9 * 60));
        }

        [Fact]
        public void A_base_date_within_a_shift_is_working_time_zero()
        {
            var cal = Make(new DateTime(2024, 1, 8, 10, 0, 0));
            Assert.Equal(0, cal.ToWorkingTime(0));
            // Real time -120 is Monday 8:00, two shift hours before the 10:00 base.
            Assert.Equal(-120, cal.ToWorkingTime(-120));
            Assert.Equal(-120, cal.ToRealTimeStartForPotentialNegative(-120));
            // Working time 360 is 10 to 12 plus 13 to 17, which finishes seven real hours after
            // the base.
            Assert.Equal(7 * 60, cal.ToRealTimeFinish(360));
        }
    }
}
