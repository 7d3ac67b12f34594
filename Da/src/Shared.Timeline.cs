/*
 * Holds the immutable data that the timeline details pane and its activity rows show for a
 * selected node. Each revision kind gets its own ITimelineNodeDetails class, filled elsewhere with
 * counts, dates and list items. Activity-level details share two pieces:
 * NetworkRevisionDetailActivityDataContext for the activity row, and GeometryCalloutData for the
 * callout over the network drawing, with GeometryCalloutDataModule.empty used when there is
 * nothing to point at. Group details for most kinds derive from RevisionGroupDetails and carry
 * only a count. Every class takes its values in the constructor and exposes get-only properties,
 * so showing a change means building a new instance.
 */
using System;
using System.Collections.Generic;
using Controls;
using Drarotro.Scheduling;

namespace Da.Shared
{
    /// <summary>What the timeline details pane shows for the selected timeline node.</summary>
    public interface ITimelineNodeDetails
    {
    }

    /// <summary>How an activity row draws its icon.</summary>
    public enum IconMode
    {
        DefaultIcons = 0,
        SolidBackground = 1
    }

    /// <summary>
    /// What the network drawing gives the callouts: how far the callout box stands off from the
    /// point of the bar it points at.
    /// </summary>
    [Serializable]
    public sealed class NetworkRenderInputs
    {
        public NetworkRenderInputs(double calloutOffsetX, double calloutOffsetY)
        {
            this.calloutOffsetX = calloutOffsetX;
            this.calloutOffsetY = calloutOffsetY;
        }

        public double calloutOffsetX { get; }
        public double calloutOffsetY { get; }
    }

    /// <summary>
    /// A callout drawn over the network: it belongs to the annotation set annotationSetId, points
    /// at (anchorX, anchorY) and has its box at (boxX, boxY).
    /// </summary>
    [Serializable]
    public sealed class GeometryCalloutData
    {
        /// <summary>
        /// The constructor checks nothing and keeps each value as given. The empty instance shows
        /// the sentinel shape: Guid.Empty, calloutId -1, all coordinates 0 and empty strings.
        /// </summary>
        public GeometryCalloutData(Guid annotationSetId, int calloutId, double anchorX, double anchorY, double boxX, double boxY, string title, string text)
        {
            this.annotationSetId = annotationSetId;
            this.calloutId = calloutId;
            this.anchorX = anchorX;
            this.anchorY = anchorY;
            this.boxX = boxX;
            this.boxY = boxY;
            this.title = title;
            this.text = text;
        }

        /// <summary>
        /// Guid.Empty only in the shared empty instance among the values built in this document;
        /// other callers pass their own set id.
        /// </summary>
        public Guid annotationSetId { get; }
        /// <summary>
        /// -1 in the empty instance, which keeps it apart from any callout numbered from zero up.
        /// </summary>
        public int calloutId { get; }
        public double anchorX { get; }
        public double anchorY { get; }
        public double boxX { get; }
        public double boxY { get; }
        public string title { get; }
        public string text { get; }
    }

    /// <summary>
    /// GeometryCalloutData overrides no equality here, so comparing a callout with empty using ==
    /// tests reference identity. A freshly built callout with the same sentinel values would not
    /// match.
    /// </summary>
    public static class GeometryCalloutDataModule
    {
        /// <summary>No callout: the activity has no geometry to point at.</summary>
        public static readonly GeometryCalloutData empty = new GeometryCalloutData(Guid.Empty, -1, 0, 0, 0, 0, "", "");
    }

    /// <summary>An activity row of a details pane; edu is the label its callout shows.</summary>
    public sealed class NetworkRevisionDetailActivityDataContext
    {
        /// <summary>
        /// The row keeps the caller's view, icon mode and relationship type without copying or
        /// checking them. A null view is accepted here but makes edu throw when read.
        /// </summary>
        public NetworkRevisionDetailActivityDataContext(Annotations.ActivityView view, IconMode iconMode, Drarotro.RelationshipType relationshipType)
        {
            this.view = view;
            this.iconMode = iconMode;
            this.relationshipType = relationshipType;
        }

        public Annotations.ActivityView view { get; }
        public IconMode iconMode { get; }
        public Drarotro.RelationshipType relationshipType { get; }
        /// <summary>
        /// Built on every read by joining code and name with a colon and space. For example, code
        /// "A100" and name "Pour slab" give "A100: Pour slab".
        /// </summary>
        public string edu => view.code + ": " + view.name;
    }

    /// <summary>The root row of a calendar reassignment: the activity (eeh) and the names of its calendar before (eei) and after (eej).</summary>
    public sealed class CalendarAssigmentRevisedRootNodeDataContext
    {
        public CalendarAssigmentRevisedRootNodeDataContext(NetworkRevisionDetailActivityDataContext eeh, string eei, string eej)
        {
            this.eeh = eeh;
            this.eei = eei;
            this.eej = eej;
        }

        public NetworkRevisionDetailActivityDataContext eeh { get; }
        public string eei { get; }
        public string eej { get; }
    }

    /// <summary>
    /// Values are 0, 1 and 2, so an unset field of this type reads as NoChange, the enum's default.
    /// </summary>
    public enum CalendarDiffShiftLabelType
    {
        NoChange = 0,
        Added = 1,
        Removed = 2
    }

    /// <summary>One piece of a calendar diff row: a shift ("08:00-12:00") or a summary text.</summary>
    public sealed class CalendarDiffShiftLabel
    {
        /// <summary>
        /// Pairs a shift or summary text with its change tag. The text is free-form and is not
        /// parsed or checked against the type.
        /// </summary>
        public CalendarDiffShiftLabel(CalendarDiffShiftLabelType type, string text)
        {
            this.type = type;
            this.text = text;
        }

        public CalendarDiffShiftLabelType type { get; }
        public string text { get; }
    }

    /// <summary>
    /// A row of a calendar diff tree: a header ("Standard Week", "Exceptions", ...) or a day. isDayRow
    /// and showsStandardShifts tell a day row (one of whose sides is the standard week), isEdited
    /// that something changed, hasChildren that rows hang below it.
    /// </summary>
    public sealed class CalendarDiffLabeledShiftsDataContext
    {
        /// <summary>
        /// labelWidth and indent are layout values passed straight through, and hasChildren is
        /// taken as given rather than worked out from any child rows.
        /// </summary>
        public CalendarDiffLabeledShiftsDataContext(string label, bool isDayRow, double labelWidth, bool isEdited, IEnumerable<CalendarDiffShiftLabel> labels, bool showsStandardShifts, double indent, bool hasChildren)
        {
            this.label = label;
            this.isDayRow = isDayRow;
            this.labelWidth = labelWidth;
            this.isEdited = isEdited;
            // The sequence is stored as passed, not turned into a list. If it is a deferred query,
            // each enumeration by the view runs it again and may see different items.
            this.labels = labels;
            this.showsStandardShifts = showsStandardShifts;
            this.indent = indent;
            this.hasChildren = hasChildren;
        }

        public string label { get; }
        public bool isDayRow { get; }
        public double labelWidth { get; }
        public bool isEdited { get; }
        public IEnumerable<CalendarDiffShiftLabel> labels { get; }
        public bool showsStandardShifts { get; }
        public double indent { get; }
        public bool hasChildren { get; }
    }

    /// <summary>An actual date changed after it was reported: isStart tells start from finish.</summary>
    public sealed class ActualDateImproperlyChangedDescription
    {
        /// <summary>
        /// Holds both the changed dates and the bounds of the period in which the change was found.
        /// </summary>
        public ActualDateImproperlyChangedDescription(bool isStart, DateTime? beforeDate, DateTime? afterDate, DateTime periodStart, DateTime periodFinish)
        {
            this.isStart = isStart;
            this.beforeDate = beforeDate;
            this.afterDate = afterDate;
            this.periodStart = periodStart;
            this.periodFinish = periodFinish;
        }

        public bool isStart { get; }
        /// <summary>
        /// Nullable, so either side can lack a date. periodStart and periodFinish are plain
        /// DateTime values and always hold one.
        /// </summary>
        public DateTime? beforeDate { get; }
        public DateTime? afterDate { get; }
        public DateTime periodStart { get; }
        public DateTime periodFinish { get; }
    }

    /// <summary>An activity with an external early start in either snapshot of the period.</summary>
    public sealed class ExternalEarlyStartContributorDataContext
    {
        /// <summary>
        /// The driving dates and their display texts are taken separately. Nothing here derives
        /// beforeText from BeforeDrivingDate, so keeping them consistent is up to the caller.
        /// </summary>
        public ExternalEarlyStartContributorDataContext(NetworkRevisionDetailActivityDataContext activity, DateTime? BeforeDrivingDate, DateTime? AfterDrivingDate, string beforeText, string afterText)
        {
            this.activity = activity;
            this.BeforeDrivingDate = BeforeDrivingDate;
            this.AfterDrivingDate = AfterDrivingDate;
            this.beforeText = beforeText;
            this.afterText = afterText;
        }

        public NetworkRevisionDetailActivityDataContext activity { get; }
        public DateTime? BeforeDrivingDate { get; }
        public DateTime? AfterDrivingDate { get; }
        public string beforeText { get; }
        public string afterText { get; }
    }

    /// <summary>Activities and relationships added and removed in a period; numRevisions counts its structure revisions.</summary>
    public sealed class NetworkRevisedGroupDetails : ITimelineNodeDetails
    {
        /// <summary>
        /// All six counts are stored as given, with no check that they are non-negative or add up
        /// to numRevisions.
        /// </summary>
        public NetworkRevisedGroupDetails(int periodNum, int numAddedActs, int numRemovedActs, int numAddedRels, int numRemovedRels, int numRevisions)
        {
            this.periodNum = periodNum;
            this.numAddedActs = numAddedActs;
            this.numRemovedActs = numRemovedActs;
            this.numAddedRels = numAddedRels;
            this.numRemovedRels = numRemovedRels;
            this.numRevisions = numRevisions;
        }

        public int periodNum { get; }
        public int numAddedActs { get; }
        public int numRemovedActs { get; }
        public int numAddedRels { get; }
        public int numRemovedRels { get; }
        public int numRevisions { get; }
    }

    /// <summary>
    /// Carries the same added and removed counts as NetworkRevisedGroupDetails, but without a
    /// revision count. As a separate type, it lets a consumer of ITimelineNodeDetails tell the two
    /// cases apart by type alone.
    /// </summary>
    public sealed class NetworkRevisedWithInversionGroupDetails : ITimelineNodeDetails
    {
        public NetworkRevisedWithInversionGroupDetails(int periodNum, int numAddedActs, int numRemovedActs, int numAddedRels, int numRemovedRels)
        {
            this.periodNum = periodNum;
            this.numAddedActs = numAddedActs;
            this.numRemovedActs = numRemovedActs;
            this.numAddedRels = numAddedRels;
            this.numRemovedRels = numRemovedRels;
        }

        public int periodNum { get; }
        public int numAddedActs { get; }
        public int numRemovedActs { get; }
        public int numAddedRels { get; }
        public int numRemovedRels { get; }
    }

    /// <summary>The summary of a group of revisions of one kind: how many revisions it holds.</summary>
    public abstract class RevisionGroupDetails : ITimelineNodeDetails
    {
        /// <summary>
        /// Protected on an abstract class, so an instance only comes from one of the derived group
        /// types below. The count is stored unchecked.
        /// </summary>
        protected RevisionGroupDetails(int numRevisions)
        {
            this.numRevisions = numRevisions;
        }

        public int numRevisions { get; }
    }

    /// <summary>
    /// Each of the fifteen one-line classes from here on adds nothing to the count. Their runtime
    /// type alone marks the revision kind, so adding a kind means adding another such class.
    /// </summary>
    public sealed class CalendarDefinitionRevisedGroupDetails : RevisionGroupDetails { public CalendarDefinitionRevisedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class CalendarAssignmentRevisedGroupDetails : RevisionGroupDetails { public CalendarAssignmentRevisedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class ActivityTypeRevisedGroupDetails : RevisionGroupDetails { public ActivityTypeRevisedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class ConstraintRevisedGroupDetails : RevisionGroupDetails { public ConstraintRevisedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class ActualStartRevisedGroupDetails : RevisionGroupDetails { public ActualStartRevisedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class ActualFinishRevisedGroupDetails : RevisionGroupDetails { public ActualFinishRevisedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class RemainingDurationRevisedGroupDetails : RevisionGroupDetails { public RemainingDurationRevisedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class SuspendResumeRevisedGroupDetails : RevisionGroupDetails { public SuspendResumeRevisedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class WbsAssignmentRevisedGroupDetails : RevisionGroupDetails { public WbsAssignmentRevisedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class ActivityNameRevisedGroupDetails : RevisionGroupDetails { public ActivityNameRevisedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class ExternalPredecessorModifiedGroupDetails : RevisionGroupDetails { public ExternalPredecessorModifiedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class LagRevisedGroupDetails : RevisionGroupDetails { public LagRevisedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class WbsNodeAddedOrRemovedGroupDetails : RevisionGroupDetails { public WbsNodeAddedOrRemovedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class WbsNodeNameRevisedGroupDetails : RevisionGroupDetails { public WbsNodeNameRevisedGroupDetails(int numRevisions) : base(numRevisions) { } }
    public sealed class SchedulingOptionChangedGroupDetails : RevisionGroupDetails { public SchedulingOptionChangedGroupDetails(int numRevisions) : base(numRevisions) { } }

    /// <summary>External early starts revised in a period, with every external early start of the after snapshot.</summary>
    public sealed class ExternalEarlyStartRevisedGroupDetails : RevisionGroupDetails
    {
        /// <summary>
        /// Adds the dictionary to the inherited count. It is kept as the same instance the caller
        /// passed, so later changes to that dictionary show through this property.
        /// </summary>
        public ExternalEarlyStartRevisedGroupDetails(int numRevisions, Dictionary<int, ExternalEarlyStartDate> externalEarlyStarts) : base(numRevisions)
        {
            this.externalEarlyStarts = externalEarlyStarts;
        }

        public Dictionary<int, ExternalEarlyStartDate> externalEarlyStarts { get; }
    }

    /// <summary>
    /// Week-day and exception changes are counted separately, each split into added, removed and
    /// modified.
    /// </summary>
    public sealed class CalendarDefinitionRevisedDetails : ITimelineNodeDetails
    {
        public CalendarDefinitionRevisedDetails(string calendarName, int numWeekDaysAdded, int numWeekDaysRemoved, int numWeekDaysModified, int numExceptionsAdded, int numExceptionsRemoved, int numExceptionsModified, List<SuperListBoxItem> calendarItems, int numActivities, List<SuperListBoxItem> activityItems)
        {
            this.calendarName = calendarName;
            this.numWeekDaysAdded = numWeekDaysAdded;
            this.numWeekDaysRemoved = numWeekDaysRemoved;
            this.numWeekDaysModified = numWeekDaysModified;
            this.numExceptionsAdded = numExceptionsAdded;
            this.numExceptionsRemoved = numExceptionsRemoved;
            this.numExceptionsModified = numExceptionsModified;
            this.calendarItems = calendarItems;
            // numActivities is passed in on its own instead of being read from
            // activityItems.Count, so the two are not tied together here.
            this.numActivities = numActivities;
            this.activityItems = activityItems;
        }

        public string calendarName { get; }
        public int numWeekDaysAdded { get; }
        public int numWeekDaysRemoved { get; }
        public int numWeekDaysModified { get; }
        public int numExceptionsAdded { get; }
        public int numExceptionsRemoved { get; }
        public int numExceptionsModified { get; }
        public List<SuperListBoxItem> calendarItems { get; }
        public int numActivities { get; }
        public List<SuperListBoxItem> activityItems { get; }
    }

    public sealed class CalendarAssignmentRevisedDetails : ITimelineNodeDetails
    {
        /// <summary>
        /// The week-day and exception counts mirror those of CalendarDefinitionRevisedDetails for
        /// the calendars before and after. The callout may be GeometryCalloutDataModule.empty when
        /// the activity has no geometry.
        /// </summary>
        public CalendarAssignmentRevisedDetails(NetworkRevisionDetailActivityDataContext activity, string beforeCalendarName, string afterCalendarName, int numWeekDaysAdded, int numWeekDaysRemoved, int numWeekDaysRevised, int numExceptionsAdded, int numExceptionsRemoved, int numExceptionsUpdated, List<SuperListBoxItem> items, GeometryCalloutData callout)
        {
            this.activity = activity;
            this.beforeCalendarName = beforeCalendarName;
            this.afterCalendarName = afterCalendarName;
            this.numWeekDaysAdded = numWeekDaysAdded;
            this.numWeekDaysRemoved = numWeekDaysRemoved;
            this.numWeekDaysRevised = numWeekDaysRevised;
            this.numExceptionsAdded = numExceptionsAdded;
            this.numExceptionsRemoved = numExceptionsRemoved;
            this.numExceptionsUpdated = numExceptionsUpdated;
            this.items = items;
            this.callout = callout;
        }

        public NetworkRevisionDetailActivityDataContext activity { get; }
        public string beforeCalendarName { get; }
        public string afterCalendarName { get; }
        public int numWeekDaysAdded { get; }
        public int numWeekDaysRemoved { get; }
        public int numWeekDaysRevised { get; }
        public int numExceptionsAdded { get; }
        public int numExceptionsRemoved { get; }
        public int numExceptionsUpdated { get; }
        public List<SuperListBoxItem> items { get; }
        public GeometryCalloutData callout { get; }
    }

    public sealed class ActualFinishRevisedDetails : ITimelineNodeDetails
    {
        /// <summary>
        /// before and after are nullable, so a finish that appears or disappears can be shown. The
        /// description carries its own copy of the dates plus the period bounds.
        /// </summary>
        public ActualFinishRevisedDetails(NetworkRevisionDetailActivityDataContext activity, DateTime? before, DateTime? after, ActualDateImproperlyChangedDescription description, GeometryCalloutData callout)
        {
            this.activity = activity;
            this.before = before;
            this.after = after;
            this.description = description;
            this.callout = callout;
        }

        public NetworkRevisionDetailActivityDataContext activity { get; }
        public DateTime? before { get; }
        public DateTime? after { get; }
        public ActualDateImproperlyChangedDescription description { get; }
        public GeometryCalloutData callout { get; }
    }

    /// <summary>
    /// A remaining duration revised in a period, in hours and working days: base at the period's
    /// start, old as the simulation expected it at the period's finish, new as reported, revision
    /// (new - old) and done (base - old, the work the simulation credited).
    /// </summary>
    public sealed class RemainingDurationRevisedDetails : ITimelineNodeDetails
    {
        /// <summary>
        /// Every figure arrives precomputed. For example, base 40 h, old 24 h and new 32 h should
        /// come with revision 32 - 24 = 8 h and done 40 - 24 = 16 h. The constructor does not
        /// enforce these relations, and the days figures are taken on trust in the same way.
        /// </summary>
        public RemainingDurationRevisedDetails(bool wasAffectedByCustomization, bool totalFloatWasCapped, int periodNum, DateTime beforeDate, DateTime afterDate, double baseHours, double baseDays, double oldHours, double oldDays, double newHours, double newDays, double revisionHours, double revisionDays, double doneHours, double doneDays, NetworkRevisionDetailActivityDataContext activity, GeometryCalloutData callout)
        {
            this.wasAffectedByCustomization = wasAffectedByCustomization;
            this.totalFloatWasCapped = totalFloatWasCapped;
            this.periodNum = periodNum;
            this.beforeDate = beforeDate;
            this.afterDate = afterDate;
            this.baseHours = baseHours;
            this.baseDays = baseDays;
            this.oldHours = oldHours;
            this.oldDays = oldDays;
            this.newHours = newHours;
            this.newDays = newDays;
            this.revisionHours = revisionHours;
            this.revisionDays = revisionDays;
            this.doneHours = doneHours;
            this.doneDays = doneDays;
            this.activity = activity;
            this.callout = callout;
        }

        public bool wasAffectedByCustomization { get; }
        /// <summary>
        /// A flag passed through from the caller; nothing here reads or combines it with the
        /// duration figures.
        /// </summary>
        public bool totalFloatWasCapped { get; }
        public int periodNum { get; }
        public DateTime beforeDate { get; }
        public DateTime afterDate { get; }
        public double baseHours { get; }
        public double baseDays { get; }
        public double oldHours { get; }
        public double oldDays { get; }
        public double newHours { get; }
        public double newDays { get; }
        public double revisionHours { get; }
        public double revisionDays { get; }
        public double doneHours { get; }
        public double doneDays { get; }
        public NetworkRevisionDetailActivityDataContext activity { get; }
        public GeometryCalloutData callout { get; }
    }

    /// <summary>
    /// An external early start revised in a period: the activity's dates before and after, and every
    /// activity with an external early start in the period (contributorItems, latest after date first).
    /// </summary>
    public sealed class ExternalEarlyStartRevisedDetails : ITimelineNodeDetails
    {
        /// <summary>
        /// contributorItems is stored as given, so the latest-first order described above has to be
        /// established by whoever builds the list.
        /// </summary>
        public ExternalEarlyStartRevisedDetails(NetworkRevisionDetailActivityDataContext activity, DateTime? before, DateTime? after, List<SuperListBoxItem> contributorItems, GeometryCalloutData callout)
        {
            this.activity = activity;
            this.before = before;
            this.after = after;
            this.contributorItems = contributorItems;
            this.callout = callout;
        }

        public NetworkRevisionDetailActivityDataContext activity { get; }
        public DateTime? before { get; }
        public DateTime? after { get; }
        public List<SuperListBoxItem> contributorItems { get; }
        /// <summary>
        /// As with the other activity details, this may be the shared empty callout when there is
        /// nothing on the network to point at.
        /// </summary>
        public GeometryCalloutData callout { get; }
    }
}
