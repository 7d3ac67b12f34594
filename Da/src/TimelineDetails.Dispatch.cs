/*
 * Builds the details view for a selected timeline node. createTimelineNodeDetails finds the node's
 * period diff and sends a group node to its summary builder, and a revision that carries a
 * synthetic event to createEventDetails. createEventDetails works out the before and after data
 * dates, computes activity geometry once when the network is drawn, and picks a builder by the
 * event's tag. The calendar day helpers share static buffers: diffShifts fills calendarDiffBuf,
 * and createItemsForCalendarDay reads it back to label each shift. Because these buffers are
 * static, every caller shares one copy of them. Callouts are anchored on an activity bar by
 * getSimpleActivityCalloutData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Controls;
using Customization;
using Da.Shared;
using Drarotro;
using Microsoft.FSharp.Core;
using static Da.Arrows.Core;

namespace Da
{
    /// <summary>
    /// What the details of a timeline node need besides the node: the calculated dataset, the
    /// views of its activities, and the drawing the callouts go on (visualStructure, when the
    /// network is drawn; annotationSetId, rendering, calloutBarScalar and calloutId place them).
    /// </summary>
    public sealed class TimelineDetailsInputs
    {
        public TimelineDetailsInputs(PartitionedDataset partitioned, ScheduleElementViews views, Guid annotationSetId, NetworkRenderInputs rendering, double calloutBarScalar, FSharpValueOption<ScheduleStructure.VisualStructure> visualStructure, int calloutId)
        {
            this.partitioned = partitioned;
            this.views = views;
            this.annotationSetId = annotationSetId;
            this.rendering = rendering;
            this.calloutBarScalar = calloutBarScalar;
            this.visualStructure = visualStructure;
            this.calloutId = calloutId;
        }

        public PartitionedDataset partitioned { get; }
        public ScheduleElementViews views { get; }
        public Guid annotationSetId { get; }
        public NetworkRenderInputs rendering { get; }
        public double calloutBarScalar { get; }
        /// <summary>
        /// ValueNone when the network is not drawn; createEventDetails then passes every builder no
        /// geometry, and the external early start builder gives an empty callout.
        /// </summary>
        public FSharpValueOption<ScheduleStructure.VisualStructure> visualStructure { get; }
        public int calloutId { get; }
    }

    public static partial class TimelineDetails
    {
        internal partial struct DiffType
        {
            /// <summary>
            /// Tag 0 marks an addition, and IsAddition tests for exactly that value.
            /// </summary>
            internal readonly int _tag;

            /// <summary>A shift that only the after side has.</summary>
            internal static DiffType Addition => new DiffType(0);

            internal bool IsAddition => _tag == 0;
        }

        // Buffers that the calendar diff builders share; the builders clear them before use.
        internal static readonly List<ValueTuple<WorkShift, DiffType>> calendarDiffBuf = new List<ValueTuple<WorkShift, DiffType>>();
        /// <summary>
        /// Index lists for calendar exception diffs. Like calendarDiffBuf they are static, so every
        /// builder that uses them shares the same lists.
        /// </summary>
        internal static readonly List<int> removedExceptionIdxs = new List<int>();
        internal static readonly List<int> addedExceptionIdxs = new List<int>();
        internal static readonly List<ValueTuple<int, int>> retainedExceptionIdxPairs = new List<ValueTuple<int, int>>();
        internal static readonly List<int> unchangedExceptionAfterIdxs = new List<int>();

        /// <summary>
        /// The details of the selected timeline node: a group's summary, or the details of a
        /// revision whose event has a builder; ValueNone for a period and for other revisions.
        /// </summary>
        public static FSharpValueOption<ITimelineNodeDetails> createTimelineNodeDetails(TimelineDetailsInputs inputs, TimelineNode node)
        {
            PartitionedDataset partitioned = inputs.partitioned;
            // The node's periodIdx indexes the diffed snapshots array directly, so every node of a
            // period reads that period's diff.
            CustomizedDiff diff = partitioned.snapshotData.diffedSnapshotsArray.rawArrayUnsafe[node.periodIdx].diff;
            // One-based number for display, e.g. period index 0 is shown as period 1.
            int periodNum = node.periodIdx + 1;
            TimelineNodeType nodeType = node.nodeType;
            switch (nodeType)
            {
                // Every group node gets details, built from the node itself and its revision
                // children.
                case TimelineNodeType.ScheduleRevisionGroup _:
                    return FSharpValueOption<ITimelineNodeDetails>.NewValueSome(createScheduleRevisionGroupDetails(node, periodNum, diff, nodeType, null));
                // Only revisions whose kind was given a synthetic event in TimelineTree get here;
                // WBS, option, name and structure revisions carry ValueNone and fall to the
                // default.
                case TimelineNodeType.ScheduleRevision revision when revision.item.syntheticEvent.IsSome:
                    return createEventDetails(inputs, periodNum, diff, revision.item.syntheticEvent.Value);
                // Period nodes, and revisions with no event, have no details.
                default:
                    return FSharpValueOption<ITimelineNodeDetails>.ValueNone;
            }
        }

        private static FSharpValueOption<ITimelineNodeDetails> createEventDetails(TimelineDetailsInputs inputs, int periodNum, CustomizedDiff diff, AnnotatedSyntheticEvent matchValue)
        {
            PartitionedDataset partitioned = inputs.partitioned;
            DateTime baseDate = partitioned.scheduleData.baseDate;
            // Data dates are minutes from the schedule's base date, e.g. a dataDate of 1440 gives
            // baseDate plus one day.
            DateTime beforeDate = baseDate.AddMinutes(diff.before.dataDate);
            DateTime afterDate = baseDate.AddMinutes(diff.after.dataDate);
            // The geometry lookup is built once here and shared by all the builders, rather than
            // once per builder.
            FSharpValueOption<Dictionary<int, Trees.ActivityGeometry>> geometry = inputs.visualStructure.IsSome
                ? FSharpValueOption<Dictionary<int, Trees.ActivityGeometry>>.NewValueSome(GeometryOfVisual.Instance.Invoke(inputs.visualStructure.Value))
                : FSharpValueOption<Dictionary<int, Trees.ActivityGeometry>>.ValueNone;
            ITimelineNodeDetails details;
            switch (matchValue.Tag)
            {
                case AnnotatedSyntheticEvent.Tags.AnnotatedCalendarEdited:
                    // A calendar edit is described from the after side's schedule inputs alone and
                    // gets no callout arguments.
                    details = createCalendarEditedDetails(inputs.views, partitioned, diff.after.scheduleInputs, matchValue, null);
                    break;
                case AnnotatedSyntheticEvent.Tags.AnnotatedCalendarReassigned:
                    // A calendar reassignment needs the whole diff, so that it can read both
                    // sides.
                    details = createCalendarReassignedDetails(inputs.views, partitioned, inputs.annotationSetId, inputs.rendering, diff, inputs.calloutBarScalar, geometry, inputs.calloutId, matchValue, null);
                    break;
                case AnnotatedSyntheticEvent.Tags.AnnotatedActualFinishImproperlyChanged:
                    details = createActualFinishChangedDetails(inputs.views, inputs.annotationSetId, inputs.rendering, baseDate, beforeDate, afterDate, inputs.calloutBarScalar, geometry, inputs.calloutId, matchValue, null);
                    break;
                case AnnotatedSyntheticEvent.Tags.AnnotatedForecastDurationChanged:
                    details = createForecastDurationChangedDetails(inputs.views, inputs.annotationSetId, inputs.rendering, diff.after.scheduleInputs, periodNum, diff, beforeDate, afterDate, inputs.calloutBarScalar, geometry, inputs.calloutId, matchValue, null);
                    break;
                case AnnotatedSyntheticEvent.Tags.AnnotatedExternalEarlyStartChanged:
                    details = createExternalEarlyStartDetails(inputs.views, inputs.annotationSetId, inputs.rendering, diff, baseDate, inputs.calloutBarScalar, geometry, inputs.calloutId, matchValue, null);
                    break;
                default:
                    // No details builder shows an actual start revision.
                    return FSharpValueOption<ITimelineNodeDetails>.ValueNone;
            }
            // Every case that reaches this line has set details, so the result is always
            // ValueSome.
            return FSharpValueOption<ITimelineNodeDetails>.NewValueSome(details);
        }

        /// <summary>
        /// Details for a revised external early start: the activity's dates before and after, and
        /// every activity with an external early start in the period, the latest date first (by
        /// the after date, or the before date when the revision removed it). The selected
        /// activity's row takes template 0, the others template 1.
        /// </summary>
        internal static ITimelineNodeDetails createExternalEarlyStartDetails(ScheduleElementViews views, Guid annotationSetId, NetworkRenderInputs rendering, CustomizedDiff diff, DateTime baseDate, double calloutBarScalar, FSharpValueOption<Dictionary<int, Trees.ActivityGeometry>> activityGeometryLookup, int calloutId, AnnotatedSyntheticEvent matchValue, Unit unitVar)
        {
            // The cast holds because createEventDetails calls this builder only for the
            // AnnotatedExternalEarlyStartChanged tag.
            var ev = ((AnnotatedSyntheticEvent.AnnotatedExternalEarlyStartChanged)matchValue).item.@event;
            FSharpFunc<int, DateTime> toDate = realTimeToDate(baseDate);
            // A side with no date gives null, e.g. an external early start added this period has
            // no before date.
            DateTime? before = ev.before.IsSome ? toDate.Invoke(ev.before.Value) : (DateTime?)null;
            DateTime? after = ev.after.IsSome ? toDate.Invoke(ev.after.Value) : (DateTime?)null;
            // The selected activity itself uses default icons; the rows of the list below use a
            // solid background.
            var activity = new NetworkRevisionDetailActivityDataContext(views.activities.GetActivityView(FSharpValueOption<int>.NewValueSome(ev.activity)), IconMode.DefaultIcons, RelationshipType.FinishToStart);

            // Each of these converters is bound to baseDate. One pair gives the date of each side
            // and the other pair gives its text, and the results fill each row below.
            var beforeDateOf = new ExternalEarlyStartClosure1(baseDate);
            var afterDateOf = new ExternalEarlyStartClosure2(baseDate);
            var beforeTextOf = new ExternalEarlyStartStringClosure1(baseDate);
            var afterTextOf = new ExternalEarlyStartStringClosure2(baseDate);
            var entries = new List<ValueTuple<int, ExternalEarlyStartContributorDataContext>>();
            // Activities with an external early start on either side, taken in ascending index
            // order. An activity whose date was added or dropped this period still gets a row.
            foreach (int act in diff.before.externalEarlyStarts.Keys.Union(diff.after.externalEarlyStarts.Keys).OrderBy(act => act))
            {
                // An activity missing from a side gets a null date and the text "N/A" on that
                // side.
                bool hasBefore = diff.before.externalEarlyStarts.TryGetValue(act, out Drarotro.Scheduling.ExternalEarlyStartDate beforeEes);
                bool hasAfter = diff.after.externalEarlyStarts.TryGetValue(act, out Drarotro.Scheduling.ExternalEarlyStartDate afterEes);
                var context = new ExternalEarlyStartContributorDataContext(
                    new NetworkRevisionDetailActivityDataContext(views.activities.GetActivityView(FSharpValueOption<int>.NewValueSome(act)), IconMode.SolidBackground, RelationshipType.FinishToStart),
                    hasBefore ? beforeDateOf.Invoke(beforeEes) : (DateTime?)null,
                    hasAfter ? afterDateOf.Invoke(afterEes) : (DateTime?)null,
                    hasBefore ? beforeTextOf.Invoke(beforeEes) : "N/A",
                    hasAfter ? afterTextOf.Invoke(afterEes) : "N/A");
                entries.Add(new ValueTuple<int, ExternalEarlyStartContributorDataContext>(act == ev.activity ? 0 : 1, context));
            }
            // When the revision removed the selected activity's date, after is ValueNone, so the
            // rows are ordered by their before dates instead.
            Comparison<ValueTuple<int, ExternalEarlyStartContributorDataContext>> order = ev.after.IsSome
                ? compareByAfterDrivingDateDescending
                : compareByBeforeDrivingDateDescending;
            // LINQ OrderBy is stable, so rows that the comparison ties stay in activity index
            // order. Each row's sorted position is passed to toSuperListBoxItem.
            var items = entries.OrderBy(entry => entry, Comparer<ValueTuple<int, ExternalEarlyStartContributorDataContext>>.Create(order))
                .Select((entry, idx) => toSuperListBoxItem(idx, entry))
                .ToList();

            var niceDate = new NiceDateStringClosure1(baseDate);
            // A removed date reads, for example, "Ext. Early Start: <before date> → N/A".
            string text = string.Concat("Ext. Early Start: ", ev.before.IsSome ? niceDate.Invoke(ev.before.Value) : "N/A", " → ", ev.after.IsSome ? niceDate.Invoke(ev.after.Value) : "N/A");
            // With no geometry there is no bar to anchor on, so the callout is empty. With
            // geometry, the lookup is expected to hold the event's activity.
            GeometryCalloutData callout =
                activityGeometryLookup.IsSome
                    ? getSimpleActivityCalloutData(rendering, annotationSetId, calloutId, activityGeometryLookup.Item[ev.activity].bar, calloutBarScalar, activity.edu, text)
                    : GeometryCalloutDataModule.empty;
            return new ExternalEarlyStartRevisedDetails(activity, before, after, items, callout);
        }

        /// <summary>(added activities, removed activities, added relationships, removed relationships) of a structure revision.</summary>
        internal static (int, int, int, int) networkRevisedCounts(TimelineNode node) => StructureCountsOfNode1.Instance.Invoke(node);

        internal static (int, int, int, int) sumNetworkRevisedCounts((int, int, int, int) left, (int, int, int, int) right) => StructureCountsSum1.Instance.Invoke(left, right);

        internal static (int, int, int, int) networkRevisedWithInversionCounts(TimelineNode node) => StructureCountsOfNode2.Instance.Invoke(node);

        internal static (int, int, int, int) sumNetworkRevisedWithInversionCounts((int, int, int, int) left, (int, int, int, int) right) => StructureCountsSum2.Instance.Invoke(left, right);

        /// <summary>
        /// Appends to buf each shift that only one side has: Removal for the before side, Addition
        /// for the after side. Equal days append nothing.
        /// </summary>
        internal static void diffShifts(WorkShift[] before, WorkShift[] after, List<ValueTuple<WorkShift, DiffType>> buf)
        {
            // Each shift is compared against every shift on the other side. For example, before
            // [08:00-12:00, 13:00-17:00] and after [08:00-12:00, 13:00-18:00] append 13:00-17:00
            // as a Removal, then 13:00-18:00 as an Addition.
            foreach (WorkShift shift in before)
            {
                if (!Array.Exists(after, other => sameShift(shift, other)))
                {
                    buf.Add(new ValueTuple<WorkShift, DiffType>(shift, DiffType.Removal));
                }
            }
            foreach (WorkShift shift in after)
            {
                if (!Array.Exists(before, other => sameShift(shift, other)))
                {
                    buf.Add(new ValueTuple<WorkShift, DiffType>(shift, DiffType.Addition));
                }
            }
        }

        /// <summary>
        /// Shifts match on start and finish only, so a shift that appears twice on one side is
        /// matched by a single shift on the other.
        /// </summary>
        private static bool sameShift(WorkShift x, WorkShift y) => x.Start == y.Start && x.Finish == y.Finish;

        private static string shiftText(WorkShift shift)
        {
            // Hours come from TotalHours, so a finish at the end of the day reads 24:00 rather
            // than 00:00, e.g. 8.5 hours reads 08:30 and one day reads 24:00.
            string time(TimeSpan t) => $"{(int)t.TotalHours:00}:{t.Minutes:00}";
            return time(shift.Start) + "-" + time(shift.Finish);
        }

        /// <summary>
        /// Appends one day row (template 3, under parentId) to items: the after side's shifts, the
        /// added ones marked, then the shifts removed from the before side; a suffix follows the
        /// shifts of its side. With computeDiff the day's diff is worked out into calendarDiffBuf
        /// first, else the buffer is used as the caller left it.
        /// </summary>
        internal static void createItemsForCalendarDay(bool computeDiff, WorkShift[] before, FSharpValueOption<string> beforeSuffix, WorkShift[] after, FSharpValueOption<string> afterSuffix, string label, double labelWidth, int parentId, double indent, List<SuperListBoxItem> items)
        {
            // With computeDiff false, the labels come from whatever the caller already put in the
            // shared buffer.
            if (computeDiff)
            {
                calendarDiffBuf.Clear();
                diffShifts(before, after, calendarDiffBuf);
            }
            var labels = new List<CalendarDiffShiftLabel>();
            // An after shift is marked Added only if the buffer holds it as an Addition; a shift
            // found on both sides shows as unchanged.
            foreach (WorkShift shift in after)
            {
                bool added = calendarDiffBuf.Exists(d => d.Item2.IsAddition && sameShift(d.Item1, shift));
                labels.Add(new CalendarDiffShiftLabel(added ? CalendarDiffShiftLabelType.Added : CalendarDiffShiftLabelType.NoChange, shiftText(shift)));
            }
            // A day with no shifts after the revision reads "non-working".
            if (after.Length == 0)
            {
                labels.Add(new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, "non-working"));
            }
            if (afterSuffix.IsSome)
            {
                labels.Add(new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, afterSuffix.Value));
            }
            bool anyRemoved = false;
            // Removed shifts follow all the after labels, in the order they appear in the buffer.
            foreach (ValueTuple<WorkShift, DiffType> diff in calendarDiffBuf)
            {
                if (diff.Item2.IsRemoval)
                {
                    anyRemoved = true;
                    labels.Add(new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.Removed, shiftText(diff.Item1)));
                }
            }
            // The before side's suffix is shown only when that side contributed a removed shift.
            if (anyRemoved && beforeSuffix.IsSome)
            {
                labels.Add(new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.Removed, beforeSuffix.Value));
            }
            // calendarDiffBuf.Count > 0 passes whether this day changed at all, and the next flag
            // passes whether either side has a suffix.
            var row = new CalendarDiffLabeledShiftsDataContext(label, true, labelWidth, calendarDiffBuf.Count > 0, labels, beforeSuffix.IsSome || afterSuffix.IsSome, indent, false);
            // The row's position in items is passed as its first argument, and parentId puts it
            // under its parent row.
            items.Add(new SuperListBoxItem(items.Count, row, new int?(parentId), 3, false, false, false, false, false));
        }

        /// <summary>
        /// A callout pointing at an activity's bar, calloutBarScalar of the way along it, with its
        /// box set off by the rendering's offsets.
        /// </summary>
        internal static GeometryCalloutData getSimpleActivityCalloutData(NetworkRenderInputs rendering, Guid annotationSetId, int calloutId, Trees.BarGeometry bar, double calloutBarScalar, string title, string text)
        {
            // For example, a bar with left 100, width 200 and calloutBarScalar 0.25 gives anchorX
            // 150. With top 40 and height 20, anchorY is 50, and the box sits at the anchor plus
            // the rendering's offsets.
            double anchorX = bar.left + bar.width * calloutBarScalar;
            double anchorY = bar.top + bar.height / 2;
            return new GeometryCalloutData(annotationSetId, calloutId, anchorX, anchorY, anchorX + rendering.calloutOffsetX, anchorY + rendering.calloutOffsetY, title, text);
        }
    }
}
