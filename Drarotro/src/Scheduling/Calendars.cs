using System;
using System.Collections.Generic;

namespace Drarotro.Scheduling
{
    /// <summary>
    /// Calendars as the scheduling engine uses them (an F# module: callers import it with using static).
    /// </summary>
    public static class Calendars
    {
        /// <summary>
        /// A calendar prepared for scheduling. Real time is in minutes from the base date (0 = the base
        /// date, which may fall anywhere in a day); working time is the signed count of working minutes
        /// from the base date, so ToWorkingTime(0) is 0 and times before the base date are negative.
        /// The working periods are built lazily, a range of days at a time, as far as the queries
        /// reach (at most to the limits of int minutes and of DateTime). Sunday to Saturday come from
        /// StandardShifts unless an exception replaces that date's shifts. int.MaxValue and
        /// int.MinValue (no date) pass through the conversions unchanged.
        /// </summary>
        public sealed class ProcessedCalendar
        {
            private const int MinutesPerDay = 1440;

            /// <summary>
            /// The working periods of the days firstDay until endDay (day 0 holds the base date), as
            /// half-open real-time intervals [starts[i], finishes[i]), sorted, merged where they touch,
            /// none empty. cumStarts[i] is the working time at starts[i]; workAtRangeStart is the
            /// working time at the start of firstDay (equal to cumStarts[0] when there is a period).
            /// A table is never changed once published.
            /// </summary>
            private sealed class Table
            {
                internal int firstDay;
                internal int endDay;
                internal int[] starts;
                internal int[] finishes;
                internal int[] cumStarts;
                internal int workAtRangeStart;
                internal int workAtRangeEnd;
            }

            private readonly Dictionary<DateTime, WorkShift[]> exceptionsByDate;
            private readonly DateTime baseDay;
            private readonly int baseMinuteOfDay;
            private readonly int minDay;
            private readonly int maxDay;
            private readonly object extendLock = new object();
            private volatile Table table;

            public ProcessedCalendar(Drarotro.Calendar sourceCalendar, DateTime baseDate)
            {
                this.SourceCalendar = sourceCalendar;
                this.exceptionsByDate = new Dictionary<DateTime, WorkShift[]>();
                foreach (CalendarException exception in sourceCalendar.Exceptions)
                {
                    this.exceptionsByDate[exception.Date.Date] = exception.Shifts;
                }
                this.baseDay = baseDate.Date;
                this.baseMinuteOfDay = (int)((baseDate - this.baseDay).Ticks / TimeSpan.TicksPerMinute);
                // Every day start must fit in an int, and every day must be a valid DateTime.
                int intLimitDays = int.MaxValue / MinutesPerDay - 2;
                this.minDay = -Math.Min(intLimitDays, (this.baseDay - DateTime.MinValue.Date).Days);
                this.maxDay = Math.Min(intLimitDays, (DateTime.MaxValue.Date - this.baseDay).Days);
                Table initial = this.BuildDays(0, 1, 0, null, true);
                // Shift the working times so that the base date itself is working time 0.
                this.table = Shifted(initial, -WorkingTimeIn(initial, 0));
            }

            public Drarotro.Calendar SourceCalendar { get; }

            /// <summary>
            /// The working time at a real time: working minutes from the base date to it (negative
            /// before the base date). Within non-working time it is the working time at which the next
            /// working period starts.
            /// </summary>
            public int ToWorkingTime(int realTime)
            {
                if (realTime == int.MaxValue || realTime == int.MinValue) return realTime;
                Table t = this.TableCoveringRealTime(realTime);
                return WorkingTimeIn(t, Math.Clamp(realTime, DayStart(t.firstDay), DayStart(t.endDay)));
            }

            /// <summary>The real time at which working minute workingTime begins.</summary>
            public int ToRealTimeStart(int workingTime) => this.RealTime(workingTime, false);

            /// <summary>
            /// The real time at which work up to workingTime ends: at a break this is the end of the
            /// last working period before it, not the start of the next.
            /// </summary>
            public int ToRealTimeFinish(int workingTime) => this.RealTime(workingTime, true);

            /// <summary>As ToRealTimeStart, for working times that may lie before the base date.</summary>
            public int ToRealTimeStartForPotentialNegative(int workingTime) => this.RealTime(workingTime, false);

            /// <summary>As ToRealTimeFinish, for working times that may lie before the base date.</summary>
            public int ToRealTimeFinishForPotentialNegative(int workingTime) => this.RealTime(workingTime, true);

            /// <summary>Working minutes from one real time to another; negative when to is before from.</summary>
            public int GetWorkingMinutesBetween(int from, int to)
            {
                long minutes = (long)this.ToWorkingTime(to) - this.ToWorkingTime(from);
                return (int)Math.Clamp(minutes, int.MinValue, int.MaxValue);
            }

            /// <summary>
            /// Real minutes from realTime to the start of the next non-working period: 0 when realTime
            /// is not working time (including the end of a working period). Where no non-working time
            /// follows within the calendar's limits, it is the distance to those limits.
            /// </summary>
            public int GetRealTimeDistanceToNextNonworkingPeriodUnsafe(int realTime)
            {
                Table t = this.TableCoveringRealTime(realTime);
                while (true)
                {
                    int i = LastPeriodStartingAtOrBefore(t, realTime);
                    if (i < 0 || realTime >= t.finishes[i]) return 0;
                    // A period reaching the end of the built range may go on in the next days.
                    if (t.finishes[i] < DayStart(t.endDay) || t.endDay >= this.maxDay)
                        return t.finishes[i] - realTime;
                    t = this.Extend(t, true);
                }
            }

            /// <summary>
            /// The real time at working time workingTime: as a start, where working minute
            /// workingTime begins; as a finish, where working minute workingTime - 1 ends.
            /// </summary>
            private int RealTime(int workingTime, bool asFinish)
            {
                if (workingTime == int.MaxValue || workingTime == int.MinValue) return workingTime;
                int minute = asFinish ? workingTime - 1 : workingTime;
                Table t = this.table;
                while (minute < t.workAtRangeStart && t.firstDay > this.minDay) t = this.Extend(t, false);
                while (minute >= t.workAtRangeEnd && t.endDay < this.maxDay) t = this.Extend(t, true);
                if (minute < t.workAtRangeStart) return DayStart(t.firstDay);
                if (minute >= t.workAtRangeEnd) return DayStart(t.endDay);
                // The first period that ends after that working minute holds it.
                int i = FirstPeriodEndingAfter(t, minute);
                return t.starts[i] + (workingTime - t.cumStarts[i]);
            }

            private int DayStart(int day) => day * MinutesPerDay - this.baseMinuteOfDay;

            private Table TableCoveringRealTime(int realTime)
            {
                Table t = this.table;
                while (realTime < DayStart(t.firstDay) && t.firstDay > this.minDay) t = this.Extend(t, false);
                while (realTime >= DayStart(t.endDay) && t.endDay < this.maxDay) t = this.Extend(t, true);
                return t;
            }

            private static int WorkingTimeIn(Table t, int realTime)
            {
                int i = LastPeriodStartingAtOrBefore(t, realTime);
                if (i < 0) return t.workAtRangeStart;
                return t.cumStarts[i] + (Math.Min(realTime, t.finishes[i]) - t.starts[i]);
            }

            private static int LastPeriodStartingAtOrBefore(Table t, int realTime)
            {
                int lo = 0, hi = t.starts.Length;
                while (lo < hi)
                {
                    int mid = (lo + hi) >> 1;
                    if (t.starts[mid] <= realTime) lo = mid + 1; else hi = mid;
                }
                return lo - 1;
            }

            /// <summary>
            /// The first period whose working time at its end is greater than workingTime. The
            /// caller has made sure that one exists.
            /// </summary>
            private static int FirstPeriodEndingAfter(Table t, int workingTime)
            {
                int lo = 0, hi = t.starts.Length - 1;
                while (lo < hi)
                {
                    int mid = (lo + hi) >> 1;
                    int workAtEnd = t.cumStarts[mid] + (t.finishes[mid] - t.starts[mid]);
                    if (workAtEnd > workingTime) hi = mid; else lo = mid + 1;
                }
                return lo;
            }

            /// <summary>
            /// Returns a table that covers more days in one direction (as many again as it covers, at
            /// least a year), or the current one if that direction is at its limit. Tables are replaced,
            /// never changed, so readers on other threads keep a consistent one.
            /// </summary>
            private Table Extend(Table seen, bool forward)
            {
                lock (this.extendLock)
                {
                    Table t = this.table;
                    // Another thread may have extended it meanwhile.
                    if (forward ? t.endDay > seen.endDay : t.firstDay < seen.firstDay) return t;
                    int days = Math.Max(366, t.endDay - t.firstDay);
                    Table extended;
                    if (forward)
                    {
                        if (t.endDay >= this.maxDay) return t;
                        int endDay = (int)Math.Min((long)t.endDay + days, this.maxDay);
                        extended = this.BuildDays(t.firstDay, endDay, t.workAtRangeStart, t, forward);
                    }
                    else
                    {
                        if (t.firstDay <= this.minDay) return t;
                        int firstDay = (int)Math.Max((long)t.firstDay - days, this.minDay);
                        extended = this.BuildDays(firstDay, t.endDay, 0, t, forward);
                        // The days already built keep their working times.
                        extended = Shifted(extended, t.workAtRangeStart - WorkingTimeIn(extended, DayStart(t.firstDay)));
                    }
                    this.table = extended;
                    return extended;
                }
            }

            private static Table Shifted(Table t, int workingTimeDelta)
            {
                var cumStarts = new int[t.cumStarts.Length];
                for (int i = 0; i < cumStarts.Length; i++) cumStarts[i] = t.cumStarts[i] + workingTimeDelta;
                return new Table
                {
                    firstDay = t.firstDay,
                    endDay = t.endDay,
                    starts = t.starts,
                    finishes = t.finishes,
                    cumStarts = cumStarts,
                    workAtRangeStart = t.workAtRangeStart + workingTimeDelta,
                    workAtRangeEnd = t.workAtRangeEnd + workingTimeDelta,
                };
            }

            /// <summary>
            /// Builds the table of the days firstDay until endDay. When existing is given, its periods
            /// are reused and only the days outside it (after it when forward, before it otherwise) are
            /// worked out from the shifts.
            /// </summary>
            private Table BuildDays(int firstDay, int endDay, int workAtRangeStart, Table existing, bool forward)
            {
                var starts = new List<int>();
                var finishes = new List<int>();
                if (existing == null)
                {
                    this.AddPeriodsOfDays(firstDay, endDay, starts, finishes);
                }
                else if (forward)
                {
                    AddPeriods(existing.starts, existing.finishes, starts, finishes);
                    this.AddPeriodsOfDays(existing.endDay, endDay, starts, finishes);
                }
                else
                {
                    this.AddPeriodsOfDays(firstDay, existing.firstDay, starts, finishes);
                    AddPeriods(existing.starts, existing.finishes, starts, finishes);
                }
                var cumStarts = new int[starts.Count];
                int work = workAtRangeStart;
                for (int i = 0; i < starts.Count; i++)
                {
                    cumStarts[i] = work;
                    work += finishes[i] - starts[i];
                }
                return new Table
                {
                    firstDay = firstDay,
                    endDay = endDay,
                    starts = starts.ToArray(),
                    finishes = finishes.ToArray(),
                    cumStarts = cumStarts,
                    workAtRangeStart = workAtRangeStart,
                    workAtRangeEnd = work,
                };
            }

            private static void AddPeriods(int[] fromStarts, int[] fromFinishes, List<int> starts, List<int> finishes)
            {
                for (int i = 0; i < fromStarts.Length; i++) AddPeriod(fromStarts[i], fromFinishes[i], starts, finishes);
            }

            /// <summary>Appends a period, joining it to the last one where they overlap or touch.</summary>
            private static void AddPeriod(int start, int finish, List<int> starts, List<int> finishes)
            {
                if (finish <= start) return;
                int last = starts.Count - 1;
                if (last >= 0 && start <= finishes[last])
                {
                    if (finish > finishes[last]) finishes[last] = finish;
                    return;
                }
                starts.Add(start);
                finishes.Add(finish);
            }

            private void AddPeriodsOfDays(int firstDay, int endDay, List<int> starts, List<int> finishes)
            {
                var dayPeriods = new List<(int start, int finish)>();
                for (int day = firstDay; day < endDay; day++)
                {
                    DateTime date = this.baseDay.AddDays(day);
                    if (!this.exceptionsByDate.TryGetValue(date, out WorkShift[] shifts))
                    {
                        shifts = this.SourceCalendar.StandardShifts[(int)date.DayOfWeek];
                    }
                    dayPeriods.Clear();
                    foreach (WorkShift shift in shifts)
                    {
                        int start = Math.Clamp((int)(shift.Start.Ticks / TimeSpan.TicksPerMinute), 0, MinutesPerDay);
                        int finish = Math.Clamp((int)(shift.Finish.Ticks / TimeSpan.TicksPerMinute), 0, MinutesPerDay);
                        dayPeriods.Add((start, finish));
                    }
                    dayPeriods.Sort();
                    int dayStart = this.DayStart(day);
                    foreach ((int start, int finish) in dayPeriods)
                    {
                        AddPeriod(dayStart + start, dayStart + finish, starts, finishes);
                    }
                }
            }
        }
    }
}
