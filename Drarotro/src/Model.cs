using System;
using Microsoft.FSharp.Core;

namespace Drarotro
{
    /// <summary>
    /// One activity as read from a schedule. RemainingDuration is in working minutes.
    /// </summary>
    [Serializable]
    public sealed class Activity
    {
        public Activity(string code, string name, ActivityType activityType, FSharpValueOption<DateTime> actualStart, FSharpValueOption<DateTime> actualFinish, int remainingDuration)
        {
            this.Code = code;
            this.Name = name;
            this.ActivityType = activityType;
            this.ActualStart = actualStart;
            this.ActualFinish = actualFinish;
            this.RemainingDuration = remainingDuration;
        }

        public string Code { get; }
        public string Name { get; }
        public ActivityType ActivityType { get; }
        public FSharpValueOption<DateTime> ActualStart { get; }
        public FSharpValueOption<DateTime> ActualFinish { get; }
        public int RemainingDuration { get; }
    }

    /// <summary>
    /// A working period within one day, as times of day. A shift that runs to midnight has a Finish
    /// of 24:00 (one day).
    /// </summary>
    [Serializable]
    public sealed class WorkShift
    {
        public WorkShift(TimeSpan start, TimeSpan finish)
        {
            this.Start = start;
            this.Finish = finish;
        }

        public TimeSpan Start { get; }
        public TimeSpan Finish { get; }
    }

    /// <summary>
    /// A date whose shifts replace the standard shifts of its day of the week; no shifts means a
    /// non-working day.
    /// </summary>
    [Serializable]
    public sealed class CalendarException
    {
        public CalendarException(DateTime date, WorkShift[] shifts)
        {
            this.Date = date;
            this.Shifts = shifts;
        }

        public DateTime Date { get; }
        public WorkShift[] Shifts { get; }
    }

    [Serializable]
    public sealed class TimeConversionFactors
    {
        public TimeConversionFactors(double hoursPerDay)
        {
            this.HoursPerDay = hoursPerDay;
        }

        public double HoursPerDay { get; }
    }

    /// <summary>
    /// A work calendar. StandardShifts has 7 entries indexed by (int)DayOfWeek (0 = Sunday).
    /// Exceptions are sorted by Date.
    /// </summary>
    [Serializable]
    public sealed class Calendar
    {
        public Calendar(WorkShift[][] standardShifts, CalendarException[] exceptions, TimeConversionFactors conversionFactors)
        {
            this.StandardShifts = standardShifts;
            this.Exceptions = exceptions;
            this.ConversionFactors = conversionFactors;
        }

        public WorkShift[][] StandardShifts { get; }
        public CalendarException[] Exceptions { get; }
        public TimeConversionFactors ConversionFactors { get; }
    }
}
