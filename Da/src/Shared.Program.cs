/*
 * Defines the values that the main window's screens, report, network view and Gantt pass around
 * and keep as settings. Most are closed sets of cases built one way: a private constructor, one
 * static instance per constant in the nested Tags class, Is properties, equality and hash by Tag
 * alone, and a ToString that indexes a name array by Tag, the text Serialization.Case writes and
 * matches when reading back. The rest are get-only records of those cases and numbers,
 * RevisionHistory, which flattens the sort keys of every event kind into one array, and a view
 * model the settings dialog edits in place.
 */
using System;
using System.ComponentModel;

namespace Da.Shared
{
    /// <summary>The main window's screens; the bindings rely on the tags Report = 1, Network = 2, Gantt = 3.</summary>
    [Serializable]
    public sealed class Screen : IEquatable<Screen>
    {
        /// <summary>
        /// Tags run from 0 with no gap because ToString indexes its name array by Tag and All lists
        /// the cases in the same order; a new case needs the next number, a name at that position
        /// and an entry in All.
        /// </summary>
        public static class Tags
        {
            public const int Timeline = 0;
            public const int Report = 1;
            public const int Network = 2;
            public const int Gantt = 3;
        }

        /// <summary>
        /// Private, so the four static instances below are the only Screen objects that code can
        /// create.
        /// </summary>
        private Screen(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static Screen Timeline { get; } = new Screen(Tags.Timeline);
        public static Screen Report { get; } = new Screen(Tags.Report);
        public static Screen Network { get; } = new Screen(Tags.Network);
        public static Screen Gantt { get; } = new Screen(Tags.Gantt);

        public bool IsTimeline => Tag == Tags.Timeline;
        public bool IsReport => Tag == Tags.Report;
        public bool IsNetwork => Tag == Tags.Network;
        public bool IsGantt => Tag == Tags.Gantt;

        /// <summary>Every case, in tag order.</summary>
        public static Screen[] All { get; } = new[] { Timeline, Report, Network, Gantt };

        /// <summary>
        /// Equality goes by Tag alone and a null argument gives false, so any two Screen objects
        /// with the same tag are equal even when they are different instances.
        /// </summary>
        public bool Equals(Screen obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is Screen other && Equals(other);

        /// <summary>
        /// The tag doubles as the hash, which stays consistent with Equals since both read only
        /// Tag.
        /// </summary>
        public override int GetHashCode() => Tag;

        /// <summary>
        /// These names are the text Serialization.Case writes and matches, so renaming one stops a
        /// value saved under the old name from reading back. Example: Screen.Gantt has Tag 3, the
        /// fourth name, and gives "Gantt".
        /// </summary>
        public override string ToString() => new[] { "Timeline", "Report", "Network", "Gantt" }[Tag];
    }

    /// <summary>The sections of the report screen, in the order of its section list.</summary>
    [Serializable]
    public sealed class ReportSection : IEquatable<ReportSection>
    {
        /// <summary>
        /// Consecutive from 0 like Screen.Tags; a section inserted in the middle moves the later
        /// tags, and their names and All entries must move with them.
        /// </summary>
        public static class Tags
        {
            public const int ProjectFinish = 0;
            public const int CumAccel = 1;
            public const int ProjectRemDur = 2;
            public const int ActivityHistograms = 3;
            public const int ForwardArrows = 4;
        }

        private ReportSection(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static ReportSection ProjectFinish { get; } = new ReportSection(Tags.ProjectFinish);
        public static ReportSection CumAccel { get; } = new ReportSection(Tags.CumAccel);
        public static ReportSection ProjectRemDur { get; } = new ReportSection(Tags.ProjectRemDur);
        public static ReportSection ActivityHistograms { get; } = new ReportSection(Tags.ActivityHistograms);
        public static ReportSection ForwardArrows { get; } = new ReportSection(Tags.ForwardArrows);

        public bool IsProjectFinish => Tag == Tags.ProjectFinish;
        public bool IsCumAccel => Tag == Tags.CumAccel;
        public bool IsProjectRemDur => Tag == Tags.ProjectRemDur;
        public bool IsActivityHistograms => Tag == Tags.ActivityHistograms;
        public bool IsForwardArrows => Tag == Tags.ForwardArrows;

        /// <summary>Every case, in tag order.</summary>
        public static ReportSection[] All { get; } = new[] { ProjectFinish, CumAccel, ProjectRemDur, ActivityHistograms, ForwardArrows };

        public bool Equals(ReportSection obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is ReportSection other && Equals(other);

        public override int GetHashCode() => Tag;

        /// <summary>
        /// Example: ForwardArrows has tag 4, the fifth name, so it gives "ForwardArrows".
        /// </summary>
        public override string ToString() => new[] { "ProjectFinish", "CumAccel", "ProjectRemDur", "ActivityHistograms", "ForwardArrows" }[Tag];
    }

    /// <summary>What a report chart's series show: running totals or each period's own amount.</summary>
    [Serializable]
    public sealed class ChartSeriesMode : IEquatable<ChartSeriesMode>
    {
        /// <summary>
        /// Cumulative is tag 0, so it is both All[0] and the first name ToString can give.
        /// </summary>
        public static class Tags
        {
            public const int Cumulative = 0;
            public const int PerPeriod = 1;
        }

        private ChartSeriesMode(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static ChartSeriesMode Cumulative { get; } = new ChartSeriesMode(Tags.Cumulative);
        public static ChartSeriesMode PerPeriod { get; } = new ChartSeriesMode(Tags.PerPeriod);

        public bool IsCumulative => Tag == Tags.Cumulative;
        public bool IsPerPeriod => Tag == Tags.PerPeriod;

        /// <summary>Every case, in tag order.</summary>
        public static ChartSeriesMode[] All { get; } = new[] { Cumulative, PerPeriod };

        public bool Equals(ChartSeriesMode obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is ChartSeriesMode other && Equals(other);

        public override int GetHashCode() => Tag;

        /// <summary>
        /// Reading back: Serialization.Case.deserialize("PerPeriod", ChartSeriesMode.All) walks
        /// All, matches the tag-1 case and gives ValueSome(PerPeriod); "perperiod" matches nothing,
        /// as the comparison is ordinal.
        /// </summary>
        public override string ToString() => new[] { "Cumulative", "PerPeriod" }[Tag];
    }

    /// <summary>What a report chart's x axis counts in.</summary>
    [Serializable]
    public sealed class ChartXAxisMode : IEquatable<ChartXAxisMode>
    {
        public static class Tags
        {
            public const int DataDates = 0;
            public const int PeriodNumbers = 1;
        }

        private ChartXAxisMode(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static ChartXAxisMode DataDates { get; } = new ChartXAxisMode(Tags.DataDates);
        public static ChartXAxisMode PeriodNumbers { get; } = new ChartXAxisMode(Tags.PeriodNumbers);

        public bool IsDataDates => Tag == Tags.DataDates;
        public bool IsPeriodNumbers => Tag == Tags.PeriodNumbers;

        /// <summary>Every case, in tag order.</summary>
        public static ChartXAxisMode[] All { get; } = new[] { DataDates, PeriodNumbers };

        public bool Equals(ChartXAxisMode obj) => obj != null && Tag == obj.Tag;

        /// <summary>
        /// The type test comes first, so a case of another type with the same tag number, such as
        /// ChartSeriesMode.PerPeriod next to PeriodNumbers at tag 1, never equals a ChartXAxisMode.
        /// </summary>
        public override bool Equals(object obj) => obj is ChartXAxisMode other && Equals(other);

        public override int GetHashCode() => Tag;

        public override string ToString() => new[] { "DataDates", "PeriodNumbers" }[Tag];
    }

    /// <summary>What the network view colours its activities by.</summary>
    [Serializable]
    public sealed class ColorsMode : IEquatable<ColorsMode>
    {
        /// <summary>
        /// Five cases, tags 0 to 4; All holds five entries and ToString five names, and the three
        /// have to grow together.
        /// </summary>
        public static class Tags
        {
            public const int WbsColors = 0;
            public const int CalendarColors = 1;
            public const int ConstraintColors = 2;
            public const int StartDateColors = 3;
            public const int FinishDateColors = 4;
        }

        private ColorsMode(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static ColorsMode WbsColors { get; } = new ColorsMode(Tags.WbsColors);
        public static ColorsMode CalendarColors { get; } = new ColorsMode(Tags.CalendarColors);
        public static ColorsMode ConstraintColors { get; } = new ColorsMode(Tags.ConstraintColors);
        public static ColorsMode StartDateColors { get; } = new ColorsMode(Tags.StartDateColors);
        public static ColorsMode FinishDateColors { get; } = new ColorsMode(Tags.FinishDateColors);

        public bool IsWbsColors => Tag == Tags.WbsColors;
        public bool IsCalendarColors => Tag == Tags.CalendarColors;
        public bool IsConstraintColors => Tag == Tags.ConstraintColors;
        public bool IsStartDateColors => Tag == Tags.StartDateColors;
        public bool IsFinishDateColors => Tag == Tags.FinishDateColors;

        /// <summary>Every case, in tag order.</summary>
        public static ColorsMode[] All { get; } = new[] { WbsColors, CalendarColors, ConstraintColors, StartDateColors, FinishDateColors };

        public bool Equals(ColorsMode obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is ColorsMode other && Equals(other);

        public override int GetHashCode() => Tag;

        /// <summary>
        /// Example: StartDateColors has tag 3 and gives "StartDateColors"; a tag of 5 or more,
        /// which the private constructor never receives, would throw IndexOutOfRangeException here.
        /// </summary>
        public override string ToString() => new[] { "WbsColors", "CalendarColors", "ConstraintColors", "StartDateColors", "FinishDateColors" }[Tag];
    }

    /// <summary>What the network and Gantt bars are labelled with.</summary>
    [Serializable]
    public sealed class LabelsMode : IEquatable<LabelsMode>
    {
        /// <summary>
        /// Three cases, tags 0 to 2; NoLabels is a case of its own at tag 2, so code choosing a
        /// label text handles it beside the id and name cases.
        /// </summary>
        public static class Tags
        {
            public const int ActivityIds = 0;
            public const int ActivityNames = 1;
            public const int NoLabels = 2;
        }

        private LabelsMode(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static LabelsMode ActivityIds { get; } = new LabelsMode(Tags.ActivityIds);
        public static LabelsMode ActivityNames { get; } = new LabelsMode(Tags.ActivityNames);
        public static LabelsMode NoLabels { get; } = new LabelsMode(Tags.NoLabels);

        public bool IsActivityIds => Tag == Tags.ActivityIds;
        public bool IsActivityNames => Tag == Tags.ActivityNames;
        public bool IsNoLabels => Tag == Tags.NoLabels;

        /// <summary>Every case, in tag order.</summary>
        public static LabelsMode[] All { get; } = new[] { ActivityIds, ActivityNames, NoLabels };

        public bool Equals(LabelsMode obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is LabelsMode other && Equals(other);

        public override int GetHashCode() => Tag;

        /// <summary>
        /// Example: ActivityNames, tag 1, gives "ActivityNames".
        /// </summary>
        public override string ToString() => new[] { "ActivityIds", "ActivityNames", "NoLabels" }[Tag];
    }

    /// <summary>How the Gantt shows an activity it is asked to go to.</summary>
    [Serializable]
    public sealed class ActivityFocusBehavior : IEquatable<ActivityFocusBehavior>
    {
        /// <summary>
        /// Two cases, ZoomToBar at tag 0 and ScrollToRow at tag 1, the order All and ToString
        /// follow.
        /// </summary>
        public static class Tags
        {
            public const int ZoomToBar = 0;
            public const int ScrollToRow = 1;
        }

        private ActivityFocusBehavior(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static ActivityFocusBehavior ZoomToBar { get; } = new ActivityFocusBehavior(Tags.ZoomToBar);
        public static ActivityFocusBehavior ScrollToRow { get; } = new ActivityFocusBehavior(Tags.ScrollToRow);

        public bool IsZoomToBar => Tag == Tags.ZoomToBar;
        public bool IsScrollToRow => Tag == Tags.ScrollToRow;

        /// <summary>Every case, in tag order.</summary>
        public static ActivityFocusBehavior[] All { get; } = new[] { ZoomToBar, ScrollToRow };

        public bool Equals(ActivityFocusBehavior obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is ActivityFocusBehavior other && Equals(other);

        public override int GetHashCode() => Tag;

        public override string ToString() => new[] { "ZoomToBar", "ScrollToRow" }[Tag];
    }

    /// <summary>A click on a network node: Select picks the activity, Open also shows it in the Gantt.</summary>
    [Serializable]
    public sealed class NodeClickType : IEquatable<NodeClickType>
    {
        /// <summary>
        /// Select is tag 0 and Open tag 1; NodeClickParameters carries one of them together with
        /// the clicked node's id.
        /// </summary>
        public static class Tags
        {
            public const int Select = 0;
            public const int Open = 1;
        }

        private NodeClickType(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static NodeClickType Select { get; } = new NodeClickType(Tags.Select);
        public static NodeClickType Open { get; } = new NodeClickType(Tags.Open);

        public bool IsSelect => Tag == Tags.Select;
        public bool IsOpen => Tag == Tags.Open;

        /// <summary>Every case, in tag order.</summary>
        public static NodeClickType[] All { get; } = new[] { Select, Open };

        public bool Equals(NodeClickType obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is NodeClickType other && Equals(other);

        public override int GetHashCode() => Tag;

        public override string ToString() => new[] { "Select", "Open" }[Tag];
    }

    /// <summary>The panes of the selected activity under the Gantt, in the order GanttCycleNextSubView goes through them.</summary>
    [Serializable]
    public sealed class GanttSubView : IEquatable<GanttSubView>
    {
        /// <summary>
        /// With tags 0 and 1, All[Tag] gives back each case, as it does in every type here that has
        /// All.
        /// </summary>
        public static class Tags
        {
            public const int Details = 0;
            public const int Trends = 1;
        }

        private GanttSubView(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static GanttSubView Details { get; } = new GanttSubView(Tags.Details);
        public static GanttSubView Trends { get; } = new GanttSubView(Tags.Trends);

        public bool IsDetails => Tag == Tags.Details;
        public bool IsTrends => Tag == Tags.Trends;

        /// <summary>Every case, in tag order.</summary>
        public static GanttSubView[] All { get; } = new[] { Details, Trends };

        public bool Equals(GanttSubView obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is GanttSubView other && Equals(other);

        public override int GetHashCode() => Tag;

        public override string ToString() => new[] { "Details", "Trends" }[Tag];
    }

    /// <summary>The Gantt's row filters.</summary>
    [Serializable]
    public sealed class GanttFilter : IEquatable<GanttFilter>
    {
        /// <summary>
        /// Six cases, tags 0 to 5; Serialization.Filters reads a saved set by matching each
        /// comma-separated name against All, so a case missing from All could be written but never
        /// read back.
        /// </summary>
        public static class Tags
        {
            public const int Critical = 0;
            public const int NearCritical = 1;
            public const int NotStarted = 2;
            public const int InProgress = 3;
            public const int Completed = 4;
            public const int Milestones = 5;
        }

        private GanttFilter(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static GanttFilter Critical { get; } = new GanttFilter(Tags.Critical);
        public static GanttFilter NearCritical { get; } = new GanttFilter(Tags.NearCritical);
        public static GanttFilter NotStarted { get; } = new GanttFilter(Tags.NotStarted);
        public static GanttFilter InProgress { get; } = new GanttFilter(Tags.InProgress);
        public static GanttFilter Completed { get; } = new GanttFilter(Tags.Completed);
        public static GanttFilter Milestones { get; } = new GanttFilter(Tags.Milestones);

        public bool IsCritical => Tag == Tags.Critical;
        public bool IsNearCritical => Tag == Tags.NearCritical;
        public bool IsNotStarted => Tag == Tags.NotStarted;
        public bool IsInProgress => Tag == Tags.InProgress;
        public bool IsCompleted => Tag == Tags.Completed;
        public bool IsMilestones => Tag == Tags.Milestones;

        /// <summary>Every case, in tag order.</summary>
        public static GanttFilter[] All { get; } = new[] { Critical, NearCritical, NotStarted, InProgress, Completed, Milestones };

        public bool Equals(GanttFilter obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is GanttFilter other && Equals(other);

        public override int GetHashCode() => Tag;

        /// <summary>
        /// Example: {Critical, Milestones} is written as "Critical,Milestones" because string.Join
        /// calls this ToString, and reads back as Critical (tag 0) and Milestones (tag 5).
        /// </summary>
        public override string ToString() => new[] { "Critical", "NearCritical", "NotStarted", "InProgress", "Completed", "Milestones" }[Tag];
    }

    /// <summary>What the Gantt's rows are sorted by.</summary>
    [Serializable]
    public sealed class ActivitySortField : IEquatable<ActivitySortField>
    {
        /// <summary>
        /// Tags 0 to 3; unlike the other case types in this namespace, this one has no All array
        /// listing its cases.
        /// </summary>
        public static class Tags
        {
            public const int ActivityId = 0;
            public const int TopoOrdinal = 1;
            public const int RemainingEarlyStart = 2;
            public const int RemainingEarlyFinish = 3;
        }

        private ActivitySortField(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static ActivitySortField ActivityId { get; } = new ActivitySortField(Tags.ActivityId);
        public static ActivitySortField TopoOrdinal { get; } = new ActivitySortField(Tags.TopoOrdinal);
        public static ActivitySortField RemainingEarlyStart { get; } = new ActivitySortField(Tags.RemainingEarlyStart);
        public static ActivitySortField RemainingEarlyFinish { get; } = new ActivitySortField(Tags.RemainingEarlyFinish);

        public bool IsActivityId => Tag == Tags.ActivityId;
        public bool IsTopoOrdinal => Tag == Tags.TopoOrdinal;
        public bool IsRemainingEarlyStart => Tag == Tags.RemainingEarlyStart;
        public bool IsRemainingEarlyFinish => Tag == Tags.RemainingEarlyFinish;

        public bool Equals(ActivitySortField obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is ActivitySortField other && Equals(other);

        public override int GetHashCode() => Tag;

        public override string ToString() => new[] { "ActivityId", "TopoOrdinal", "RemainingEarlyStart", "RemainingEarlyFinish" }[Tag];
    }

    /// <summary>The kinds of events in the revision history, each with its own sort keys.</summary>
    [Serializable]
    public sealed class RevisionEventKind : IEquatable<RevisionEventKind>
    {
        /// <summary>
        /// Each tag also picks a block of RevisionHistory.Slots: tag × KeysPerKind is the index of
        /// that kind's primary key, so these numbers must stay 0, 1 and 2 for histories built
        /// earlier to line up.
        /// </summary>
        public static class Tags
        {
            public const int ActivityRevisions = 0;
            public const int RelationshipRevisions = 1;
            public const int CalendarRevisions = 2;
        }

        private RevisionEventKind(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static RevisionEventKind ActivityRevisions { get; } = new RevisionEventKind(Tags.ActivityRevisions);
        public static RevisionEventKind RelationshipRevisions { get; } = new RevisionEventKind(Tags.RelationshipRevisions);
        public static RevisionEventKind CalendarRevisions { get; } = new RevisionEventKind(Tags.CalendarRevisions);

        public bool IsActivityRevisions => Tag == Tags.ActivityRevisions;
        public bool IsRelationshipRevisions => Tag == Tags.RelationshipRevisions;
        public bool IsCalendarRevisions => Tag == Tags.CalendarRevisions;

        /// <summary>Every case, in tag order.</summary>
        public static RevisionEventKind[] All { get; } = new[] { ActivityRevisions, RelationshipRevisions, CalendarRevisions };

        public bool Equals(RevisionEventKind obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is RevisionEventKind other && Equals(other);

        public override int GetHashCode() => Tag;

        public override string ToString() => new[] { "ActivityRevisions", "RelationshipRevisions", "CalendarRevisions" }[Tag];
    }

    /// <summary>What a revision-history list is sorted by.</summary>
    [Serializable]
    public sealed class RevisionSortKey : IEquatable<RevisionSortKey>
    {
        /// <summary>
        /// ActivityId here is a different type from ActivitySortField.ActivityId, though both are
        /// tag 0; Equals(object) checks the type first, so the two never compare equal.
        /// </summary>
        public static class Tags
        {
            public const int ActivityId = 0;
            public const int ActivityName = 1;
            public const int Period = 2;
            public const int Impact = 3;
        }

        private RevisionSortKey(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static RevisionSortKey ActivityId { get; } = new RevisionSortKey(Tags.ActivityId);
        public static RevisionSortKey ActivityName { get; } = new RevisionSortKey(Tags.ActivityName);
        public static RevisionSortKey Period { get; } = new RevisionSortKey(Tags.Period);
        public static RevisionSortKey Impact { get; } = new RevisionSortKey(Tags.Impact);

        public bool IsActivityId => Tag == Tags.ActivityId;
        public bool IsActivityName => Tag == Tags.ActivityName;
        public bool IsPeriod => Tag == Tags.Period;
        public bool IsImpact => Tag == Tags.Impact;

        /// <summary>Every case, in tag order.</summary>
        public static RevisionSortKey[] All { get; } = new[] { ActivityId, ActivityName, Period, Impact };

        public bool Equals(RevisionSortKey obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is RevisionSortKey other && Equals(other);

        public override int GetHashCode() => Tag;

        public override string ToString() => new[] { "ActivityId", "ActivityName", "Period", "Impact" }[Tag];
    }

    /// <summary>The direction of a sort key.</summary>
    [Serializable]
    public sealed class SortDirection : IEquatable<SortDirection>
    {
        /// <summary>
        /// Ascending is tag 0 and Descending tag 1; RevisionHistory.Default uses Ascending for the
        /// period key and Descending for the impact key.
        /// </summary>
        public static class Tags
        {
            public const int Ascending = 0;
            public const int Descending = 1;
        }

        private SortDirection(int tag)
        {
            Tag = tag;
        }

        public int Tag { get; }

        public static SortDirection Ascending { get; } = new SortDirection(Tags.Ascending);
        public static SortDirection Descending { get; } = new SortDirection(Tags.Descending);

        public bool IsAscending => Tag == Tags.Ascending;
        public bool IsDescending => Tag == Tags.Descending;

        /// <summary>Every case, in tag order.</summary>
        public static SortDirection[] All { get; } = new[] { Ascending, Descending };

        public bool Equals(SortDirection obj) => obj != null && Tag == obj.Tag;

        public override bool Equals(object obj) => obj is SortDirection other && Equals(other);

        public override int GetHashCode() => Tag;

        public override string ToString() => new[] { "Ascending", "Descending" }[Tag];
    }


    /// <summary>A click on the network view: which node (activity id) and how.</summary>
    [Serializable]
    public sealed class NodeClickParameters
    {
        /// <summary>
        /// Stores the pair as given; nodeId is not checked against any activity.
        /// </summary>
        public NodeClickParameters(NodeClickType clickType, int nodeId)
        {
            this.clickType = clickType;
            this.nodeId = nodeId;
        }

        public NodeClickType clickType { get; }
        public int nodeId { get; }
    }

    /// <summary>
    /// An element the views can point at: Id is the activity's unified id (-1: the project
    /// finish) and Text is what the pickers show for it.
    /// </summary>
    [Serializable]
    public sealed class ElementHandle : IEquatable<ElementHandle>
    {
        /// <summary>
        /// Neither argument is checked, so a null Text is kept and later returned by ToString.
        /// </summary>
        public ElementHandle(int id, string text)
        {
            this.Id = id;
            this.Text = text;
        }

        public int Id { get; }
        public string Text { get; }

        /// <summary>The analysis target when no activity is chosen.</summary>
        public static ElementHandle ProjectFinish { get; } = new ElementHandle(-1, "Project finish");

        /// <summary>
        /// Any negative id counts, yet Equals compares Id exactly, so a handle with id -2 reports
        /// IsProjectFinish without being equal to ProjectFinish, whose id is -1.
        /// </summary>
        public bool IsProjectFinish => Id < 0;

        /// <summary>
        /// Text plays no part: handles (5, "A") and (5, "B") are equal and hash alike, so a renamed
        /// activity still matches its old handle.
        /// </summary>
        public bool Equals(ElementHandle obj) => obj != null && Id == obj.Id;

        public override bool Equals(object obj) => obj is ElementHandle other && Equals(other);

        public override int GetHashCode() => Id;

        /// <summary>
        /// Gives Text alone, so two handles with the same text look alike even when their ids
        /// differ.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>The activity the find bar found, and whether the views go to it (FocusOnActivity).</summary>
    [Serializable]
    public sealed class ActivityToFind
    {
        /// <summary>
        /// Both values are stored as given; Handle may be ProjectFinish, the negative-id handle.
        /// </summary>
        public ActivityToFind(ElementHandle handle, bool focusOnActivity)
        {
            this.Handle = handle;
            this.FocusOnActivity = focusOnActivity;
        }

        public ElementHandle Handle { get; }
        public bool FocusOnActivity { get; }
    }

    /// <summary>A pane of a screen: whether it is open and its size in pixels.</summary>
    [Serializable]
    public sealed class ScreenPaneState : IEquatable<ScreenPaneState>
    {
        /// <summary>
        /// Size is stored as given with no range check; Serialization.ScreenPaneState writes it
        /// with "R" so it reads back exactly.
        /// </summary>
        public ScreenPaneState(bool isExpanded, double size)
        {
            this.IsExpanded = isExpanded;
            this.Size = size;
        }

        public bool IsExpanded { get; }
        public double Size { get; }

        /// <summary>
        /// Read through Serialization.ScreenPaneState, this default is written as "1;250".
        /// </summary>
        public static ScreenPaneState Default { get; } = new ScreenPaneState(true, 250.0);

        /// <summary>
        /// Sizes are compared exactly with ==, so 250.0 and 250.0000001 make unequal states; the
        /// hash combines the same two fields.
        /// </summary>
        public bool Equals(ScreenPaneState obj) => obj != null && IsExpanded == obj.IsExpanded && Size == obj.Size;

        public override bool Equals(object obj) => obj is ScreenPaneState other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(IsExpanded, Size);
    }

    /// <summary>The panes of the main window, each saved under its own setting.</summary>
    [Serializable]
    public sealed class PaneStates
    {
        /// <summary>
        /// Holds the six panes separately so that each can be read and written under its own
        /// setting; every argument is stored as given.
        /// </summary>
        public PaneStates(ScreenPaneState arrowsBottomPane, ScreenPaneState ganttPane, ScreenPaneState sidePane, ScreenPaneState timelinePane, ScreenPaneState timelineDetailsPane, ScreenPaneState bottomPane)
        {
            this.ArrowsBottomPane = arrowsBottomPane;
            this.GanttPane = ganttPane;
            this.SidePane = sidePane;
            this.TimelinePane = timelinePane;
            this.TimelineDetailsPane = timelineDetailsPane;
            this.BottomPane = bottomPane;
        }

        public ScreenPaneState ArrowsBottomPane { get; }
        public ScreenPaneState GanttPane { get; }
        public ScreenPaneState SidePane { get; }
        public ScreenPaneState TimelinePane { get; }
        public ScreenPaneState TimelineDetailsPane { get; }
        public ScreenPaneState BottomPane { get; }
    }

    /// <summary>One column of the Gantt table: its header and width in pixels.</summary>
    [Serializable]
    public sealed class GanttColumn : IEquatable<GanttColumn>
    {
        public GanttColumn(string name, double width)
        {
            this.Name = name;
            this.Width = width;
        }

        public string Name { get; }
        public double Width { get; }

        /// <summary>
        /// Name is compared ordinally and Width exactly, matching the pair
        /// Serialization.GanttColumns writes per line.
        /// </summary>
        public bool Equals(GanttColumn obj) => obj != null && Name == obj.Name && Width == obj.Width;

        public override bool Equals(object obj) => obj is GanttColumn other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Name, Width);
    }

    /// <summary>The Gantt table's columns in the order shown.</summary>
    [Serializable]
    public sealed class GanttColumns
    {
        /// <summary>
        /// The array is stored by reference, not copied, so later writes into the caller's array
        /// show through Columns.
        /// </summary>
        public GanttColumns(GanttColumn[] columns)
        {
            this.Columns = columns;
        }

        public GanttColumn[] Columns { get; }

        /// <summary>
        /// Built once when the type initializes, so every read returns the same instance and the
        /// same array; writing into Default.Columns would change the default for every later
        /// reader.
        /// </summary>
        public static GanttColumns Default { get; } = new GanttColumns(new[]
        {
            new GanttColumn("Activity ID", 90.0),
            new GanttColumn("Activity Name", 220.0),
            new GanttColumn("Start", 110.0),
            new GanttColumn("Finish", 110.0),
            new GanttColumn("Total Float", 70.0),
        });
    }

    /// <summary>A stretch of time (minutes from the base date) in which an activity is critical.</summary>
    [Serializable]
    public readonly struct CriticalInterval : IEquatable<CriticalInterval>
    {
        /// <summary>
        /// A readonly struct, so copies are independent values, and default(CriticalInterval) is
        /// the interval from 0 to 0.
        /// </summary>
        public CriticalInterval(int start, int finish)
        {
            this.start = start;
            this.finish = finish;
        }

        public int start { get; }
        public int finish { get; }

        /// <summary>
        /// Equal only when both ends match: (0, 60) and (0, 61) differ.
        /// </summary>
        public bool Equals(CriticalInterval other) => start == other.start && finish == other.finish;

        public override bool Equals(object obj) => obj is CriticalInterval other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(start, finish);
    }

    /// <summary>One sort key of a revision-history list.</summary>
    [Serializable]
    public sealed class RevisionSortSlot
    {
        /// <summary>
        /// Both cases are stored as given; a slot is never changed, only replaced through
        /// RevisionHistory.With.
        /// </summary>
        public RevisionSortSlot(RevisionSortKey key, SortDirection direction)
        {
            this.Key = key;
            this.Direction = direction;
        }

        public RevisionSortKey Key { get; }
        public SortDirection Direction { get; }
    }

    /// <summary>
    /// The sort of the revision-history lists: for each event kind (by tag) a primary (key number
    /// 0) and a secondary (1) key.
    /// </summary>
    [Serializable]
    public sealed class RevisionHistory
    {
        /// <summary>
        /// Two keys per kind: key number 0 is the primary key and 1 the secondary, the only values
        /// Slot and With are meant to receive.
        /// </summary>
        public const int KeysPerKind = 2;

        /// <summary>
        /// Slots needs RevisionEventKind.All.Length × KeysPerKind entries, 6 today, so that Slot
        /// reaches every kind; a shorter array makes the later kinds throw
        /// IndexOutOfRangeException.
        /// </summary>
        public RevisionHistory(RevisionSortSlot[] slots)
        {
            this.Slots = slots;
        }

        public RevisionSortSlot[] Slots { get; }

        /// <summary>
        /// Example: CalendarRevisions (tag 2) with key number 1 reads index 2 × 2 + 1 = 5, the last
        /// slot. A key number of 2 for ActivityRevisions lands on index 2, RelationshipRevisions'
        /// primary key, without any error.
        /// </summary>
        public RevisionSortSlot Slot(RevisionEventKind kind, int keyNumber) => Slots[kind.Tag * KeysPerKind + keyNumber];

        /// <summary>A copy with one slot replaced.</summary>
        public RevisionHistory With(RevisionEventKind kind, int keyNumber, RevisionSortSlot slot)
        {
            // Clone copies the array but not the slots; those have only get-only properties, so
            // sharing them lets neither history change the other, and the original stays as it
            // was.
            var slots = (RevisionSortSlot[])Slots.Clone();
            slots[kind.Tag * KeysPerKind + keyNumber] = slot;
            return new RevisionHistory(slots);
        }

        /// <summary>Each kind sorted by period, then by impact, largest first.</summary>
        public static RevisionHistory Default
        {
            // Computed on every read, so each caller gets a fresh history and a fresh array,
            // unlike GanttColumns.Default.
            get
            {
                var slots = new RevisionSortSlot[RevisionEventKind.All.Length * KeysPerKind];
                for (int k = 0; k < RevisionEventKind.All.Length; k++)
                {
                    // Per kind k, index k × 2 is the primary key (period ascending) and k × 2 + 1
                    // the secondary (impact descending); for three kinds the array is 6 long.
                    slots[k * KeysPerKind] = new RevisionSortSlot(RevisionSortKey.Period, SortDirection.Ascending);
                    slots[k * KeysPerKind + 1] = new RevisionSortSlot(RevisionSortKey.Impact, SortDirection.Descending);
                }
                return new RevisionHistory(slots);
            }
        }
    }

    /// <summary>
    /// The analysis settings dialog: the near-critical float in 8-hour days and the target activity
    /// (ProjectFinish: the project finish), whose own late dates end at its early finish. The
    /// dialog edits it in place; UpdateAnalysisSettings applies it.
    /// </summary>
    public sealed class SimulationSettingsVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields of the two properties; the constructor fills them without raising
        /// PropertyChanged.
        /// </summary>
        private double nearCriticalDays;
        private ElementHandle lateDatesTarget;

        /// <summary>
        /// Neither value is checked, so a null lateDatesTarget or a negative nearCriticalDays is
        /// kept as given.
        /// </summary>
        public SimulationSettingsVM(double nearCriticalDays, ElementHandle lateDatesTarget)
        {
            this.nearCriticalDays = nearCriticalDays;
            this.lateDatesTarget = lateDatesTarget;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public double NearCriticalDays
        {
            get => nearCriticalDays;
            // The field is written before the event is raised, so a handler reading
            // NearCriticalDays sees the new value; the event is raised on every set, even when the
            // value is unchanged, and with no subscribers nothing is called.
            set { nearCriticalDays = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NearCriticalDays))); }
        }

        public ElementHandle LateDatesTarget
        {
            get => lateDatesTarget;
            // Same pattern as NearCriticalDays: assign, then raise PropertyChanged with the
            // property's name.
            set { lateDatesTarget = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LateDatesTarget))); }
        }
    }
}
