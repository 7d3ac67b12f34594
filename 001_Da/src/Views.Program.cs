using System;
using Annotations;
using Drarotro.Scheduling;

namespace Da.Views
{
    /// <summary>An activity's constraint as the reference lists show it.</summary>
    [Serializable]
    public sealed class ActivityConstraintView
    {
        public ActivityConstraintView(int activityId, string code, ActivityConstraintType type, DateTime date)
        {
            this.activityId = activityId;
            this.code = code;
            this.type = type;
            this.date = date;
        }

        public int activityId { get; }
        public string code { get; }
        public ActivityConstraintType type { get; }
        public DateTime date { get; }
    }

    /// <summary>A calendar of the dataset: its unified id and name.</summary>
    [Serializable]
    public sealed class CalendarView
    {
        public CalendarView(int id, string name)
        {
            this.id = id;
            this.name = name;
        }

        public int id { get; }
        public string name { get; }
    }

    /// <summary>A stretch of the timeline's axis, such as a year.</summary>
    [Serializable]
    public sealed class TimeRangeView
    {
        public TimeRangeView(string label, DateTime start, DateTime finish)
        {
            this.label = label;
            this.start = start;
            this.finish = finish;
        }

        public string label { get; }
        public DateTime start { get; }
        public DateTime finish { get; }
    }

    /// <summary>The timeline's axis: the years the dataset's data dates span.</summary>
    [Serializable]
    public sealed class TimelineAxisView
    {
        public TimelineAxisView(TimeRangeView[] yearViews)
        {
            this.yearViews = yearViews;
        }

        public TimeRangeView[] yearViews { get; }
    }

    /// <summary>
    /// The reference views of a dataset that the panes list: the WBS tree, the constraints and
    /// calendars of the last snapshot, the timeline's years and every activity (Activities).
    /// </summary>
    [Serializable]
    public sealed class DatasetViews
    {
        public DatasetViews(WbsTrees.WbsNodeView wbsRoot, ActivityConstraintView[] activityConstraints, CalendarView[] calendars, TimelineAxisView timeline, ActivityViews activities)
        {
            this.WbsRoot = wbsRoot;
            this.ActivityConstraints = activityConstraints;
            this.Calendars = calendars;
            this.Timeline = timeline;
            this.Activities = activities;
        }

        public WbsTrees.WbsNodeView WbsRoot { get; }
        public ActivityConstraintView[] ActivityConstraints { get; }
        public CalendarView[] Calendars { get; }
        public TimelineAxisView Timeline { get; }
        public ActivityViews Activities { get; }
    }
}
