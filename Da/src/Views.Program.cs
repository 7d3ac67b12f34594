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

        /// <summary>The colour of its constraint type.</summary>
        public string color => LegendColors.Of((int)type);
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

        /// <summary>The colour of the calendar.</summary>
        public string color => LegendColors.Of(id);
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

        /// <summary>The colour of its year.</summary>
        public string color => LegendColors.Of(start.Year);
    }

    /// <summary>
    /// The colours of the network's legend: each key (a WBS node, calendar, constraint type or
    /// year) has its colour of the palette, the same in the legend and on the nodes.
    /// </summary>
    public static class LegendColors
    {
        /// <summary>The colour of a node that no entry of the legend holds.</summary>
        public const string None = "Transparent";

        private static readonly string[] palette = { "#4E79A7", "#F28E2B", "#E15759", "#76B7B2", "#59A14F", "#EDC948", "#B07AA1", "#FF9DA7", "#9C755F", "#BAB0AC" };

        public static string Of(int key) => palette[(key % palette.Length + palette.Length) % palette.Length];
    }

    /// <summary>A node of the network: its activity, name, text (as the labels mode asks) and colour (as the colours mode asks).</summary>
    [Serializable]
    public sealed class NetworkNodeView
    {
        public NetworkNodeView(int id, string name, string label, string color)
        {
            this.id = id;
            this.name = name;
            this.label = label;
            this.color = color;
        }

        public int id { get; }
        public string name { get; }
        public string label { get; }
        public string color { get; }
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
