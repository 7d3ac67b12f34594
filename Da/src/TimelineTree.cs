/*
 * Builds a timeline tree of periods, revision groups and revisions from a partitioned dataset, and
 * can later reorder it. create makes one period node per diffed snapshot pair. createPeriod
 * compares the two sides of that period's diff (relationships, structure, calendar versions, WBS
 * nodes, scheduling options and each activity's inputs) and files every revision in a bucket by
 * its kind's tag. It then wraps each non-empty bucket as a group. Some revisions carry a synthetic
 * event, which TimelineDetails turns into details. sort rebuilds the tree with each group's
 * revisions ordered by the keys RevisionHistory holds for their kind, leaving the periods and
 * groups in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Annotations;
using Customization;
using Da.Shared;
using Drarotro.Scheduling;
using Drarotro.Xer;
using Microsoft.FSharp.Core;
using static Da.Arrows.Core;
using static Drarotro.Scheduling.Calendars;

namespace Da
{
    /// <summary>The timeline of a calculated dataset: its periods, each with the revisions its snapshots differ by.</summary>
    public static class TimelineTree
    {
        /// <summary>
        /// One node per period of the partitioned dataset. A period's children are the groups of
        /// its revisions, one per kind in tag order, and a group's children are its revisions.
        /// </summary>
        public static TimelineNode[] create(PartitionedDataset partitioned, ScheduleElementViews views)
        {
            // Each entry is one period: a diff between two consecutive snapshots, indexed the same
            // way as the simulations.
            DiffedSnapshots[] periods = partitioned.snapshotData.diffedSnapshotsArray.rawArrayUnsafe;
            var nodes = new TimelineNode[periods.Length];
            for (int p = 0; p < periods.Length; p++)
            {
                // The period's position in the array becomes its periodIdx, which every child node
                // of the period also carries.
                nodes[p] = createPeriod(partitioned, views, p, periods[p]);
            }
            return nodes;
        }

        private static TimelineNode createPeriod(PartitionedDataset partitioned, ScheduleElementViews views, int periodIdx, DiffedSnapshots period)
        {
            CustomizedDiff diff = period.diff;
            var unifiedSchedule = partitioned.scheduleData.unifiedSchedule;
            // Calendar names are looked up by unified calendar index, both for labels here and for
            // sort keys in sort.
            var calendarName = new TimelineDetails.CalendarNameLookup<ProcessedCalendar>(unifiedSchedule);
            // There are 18 buckets, indexed by ScheduleRevisionKind.Tag, so every kind's tag must
            // lie in the range 0 to 17.
            var revisions = new List<TimelineNode>[18];
            for (int k = 0; k < revisions.Length; k++)
            {
                revisions[k] = new List<TimelineNode>();
            }
            void add(ScheduleRevisionKind kind, RevisionTargetProps target, FSharpValueOption<AnnotatedSyntheticEvent> ev, string label)
            {
                // A revision is a leaf with no children; its target and its optional event are
                // stored in its props.
                revisions[kind.Tag].Add(new TimelineNode(TimelineNodeType.NewScheduleRevision(new ScheduleRevisionProps(kind, target, ev)), periodIdx, label, Array.Empty<TimelineNode>()));
            }
            string activityLabel(int act)
            {
                ActivityView view = views.activities.GetActivityView(FSharpValueOption<int>.NewValueSome(act));
                // For example, an activity with code A100 and name Pour slab is labelled "A100
                // Pour slab".
                return view.code + " " + view.name;
            }
            // int.MaxValue means no actual date, e.g. 5000 gives ValueSome 5000 while int.MaxValue
            // gives ValueNone.
            FSharpValueOption<int> actual(int minutes) => minutes == int.MaxValue ? FSharpValueOption<int>.ValueNone : FSharpValueOption<int>.NewValueSome(minutes);

            ScheduleInputs<Types.UnifiedCalendarVersion> before = diff.before.scheduleInputs;
            ScheduleInputs<Types.UnifiedCalendarVersion> after = diff.after.scheduleInputs;

            // The structure: activities and relationships that exist on one side only. A
            // relationship added against the direction of a removed one inverts it.
            RelationshipInputs[] relsBefore = before.predecessorRelationships.rawArrayUnsafe;
            RelationshipInputs[] relsAfter = after.predecessorRelationships.rawArrayUnsafe;
            Types.UnifiedRelationship[] unifiedRels = unifiedSchedule.network.relationships.rawArrayUnsafe;
            var removedLinks = new HashSet<(int, int)>();
            var addedLinks = new List<(int, int)>();
            int numAddedRels = 0;
            int numRemovedRels = 0;
            for (int r = 0; r < relsBefore.Length; r++)
            {
                // The sign bit of the packed field marks whether the relationship exists on that
                // side. Both sides and the unified relationships are indexed by the same r.
                bool existsBefore = (relsBefore[r].exists_ignored_hasLag_unused_isFinal_relType_id & int.MinValue) != 0;
                bool existsAfter = (relsAfter[r].exists_ignored_hasLag_unused_isFinal_relType_id & int.MinValue) != 0;
                if (existsBefore && !existsAfter)
                {
                    numRemovedRels++;
                    removedLinks.Add((unifiedRels[r].predecessor, unifiedRels[r].successor));
                }
                else if (existsAfter && !existsBefore)
                {
                    numAddedRels++;
                    addedLinks.Add((unifiedRels[r].predecessor, unifiedRels[r].successor));
                }
                else if (existsBefore && before.lags.rawArrayUnsafe[r] != after.lags.rawArrayUnsafe[r])
                {
                    // Reaching this branch means the relationship exists on both sides, so only
                    // then are the lags at index r compared.
                    add(ScheduleRevisionKind.LagRevised, RevisionTargetProps.NewRelationship(r), FSharpValueOption<AnnotatedSyntheticEvent>.ValueNone,
                        activityLabel(unifiedRels[r].predecessor) + " → " + activityLabel(unifiedRels[r].successor));
                }
            }
            int numAddedActs = diff.addedActivities.Length;
            int numRemovedActs = diff.removedActivities.Length;
            if (numAddedActs + numRemovedActs + numAddedRels + numRemovedRels > 0)
            {
                // For example, removing A→B and adding B→A in the same period files the structure
                // revision as NetworkRevisedWithInversion instead of NetworkRevised.
                bool inverts = addedLinks.Exists(link => removedLinks.Contains((link.Item2, link.Item1)));
                // The counts are stored as added activities, added relationships, removed
                // activities, removed relationships, which is not the order the label uses.
                var counts = new StructureChangeCounts<int, int, int, int>(numAddedActs, numAddedRels, numRemovedActs, numRemovedRels);
                // At most one structure revision is made per period, and only when at least one
                // count is nonzero.
                add(inverts ? ScheduleRevisionKind.NetworkRevisedWithInversion : ScheduleRevisionKind.NetworkRevised, RevisionTargetProps.NewStructureChange(counts), FSharpValueOption<AnnotatedSyntheticEvent>.ValueNone,
                    $"+{numAddedActs} / -{numRemovedActs} activities, +{numAddedRels} / -{numRemovedRels} relationships");
            }

            // Calendar definitions: a unified calendar whose version differs. The 24-hour calendar
            // (calendar24HourId) never changes.
            Types.UnifiedCalendarVersion[] versions = unifiedSchedule.calendars.versions.rawArrayUnsafe;
            // Gives the first position in the unified versions whose calendarIdx equals the given
            // version's, or -1 when there is none.
            int versionIdx(Types.UnifiedCalendarVersion version) => Array.FindIndex(versions, v => v.calendarIdx == version.calendarIdx);
            for (int c = 0; c < diff.before.calendarVersions.rawArrayUnsafe.Length; c++)
            {
                Types.UnifiedCalendarVersion oldVersion = diff.before.calendarVersions.rawArrayUnsafe[c];
                Types.UnifiedCalendarVersion newVersion = diff.after.calendarVersions.rawArrayUnsafe[c];
                // Index c is the calendar: it serves as the revision's target, its name key and
                // the event's calendar.
                if (c != unifiedSchedule.calendars.calendar24HourId && oldVersion.calendarIdx != newVersion.calendarIdx)
                {
                    var ev = AnnotatedSyntheticEvent.NewAnnotatedCalendarEdited(new AnnotatedEvent<CalendarEdited>(periodIdx, new CalendarEdited(c, versionIdx(oldVersion), versionIdx(newVersion))));
                    add(ScheduleRevisionKind.CalendarDefinitionRevised, RevisionTargetProps.NewCalendar(c), FSharpValueOption<AnnotatedSyntheticEvent>.NewValueSome(ev), calendarName.Invoke(c));
                }
            }

            // The schedules as loaded: WBS nodes (matched by code), external predecessors and the
            // project's scheduling options.
            ScheduleCaching.Schedule scheduleBefore = partitioned.simulatedDataset.customizedDataset.dataset.schedules.rawArrayUnsafe[diff.before.snapshotIdx];
            ScheduleCaching.Schedule scheduleAfter = partitioned.simulatedDataset.customizedDataset.dataset.schedules.rawArrayUnsafe[diff.after.snapshotIdx];
            // WBS nodes are matched across snapshots by their dotted code, not by their ids.
            string[] wbsCodesBefore = wbsCodes(scheduleBefore.WbsNodes.rawArrayUnsafe);
            string[] wbsCodesAfter = wbsCodes(scheduleAfter.WbsNodes.rawArrayUnsafe);
            Dictionary<string, string> wbsNamesBefore = wbsNames(scheduleBefore, wbsCodesBefore);
            Dictionary<string, string> wbsNamesAfter = wbsNames(scheduleAfter, wbsCodesAfter);
            // A code found only on the before side is reported as removed; a code on both sides
            // with a different name is reported as renamed.
            foreach (KeyValuePair<string, string> node in wbsNamesBefore)
            {
                if (!wbsNamesAfter.TryGetValue(node.Key, out string newName))
                {
                    add(ScheduleRevisionKind.WbsNodeAddedOrRemoved, RevisionTargetProps.NewWbsNode(node.Key), FSharpValueOption<AnnotatedSyntheticEvent>.ValueNone, $"{node.Key} {node.Value} (removed)");
                }
                else if (newName != node.Value)
                {
                    add(ScheduleRevisionKind.WbsNodeNameRevised, RevisionTargetProps.NewWbsNode(node.Key), FSharpValueOption<AnnotatedSyntheticEvent>.ValueNone, $"{node.Key}: {node.Value} → {newName}");
                }
            }
            // This second pass catches codes found only on the after side.
            foreach (KeyValuePair<string, string> node in wbsNamesAfter)
            {
                if (!wbsNamesBefore.ContainsKey(node.Key))
                {
                    add(ScheduleRevisionKind.WbsNodeAddedOrRemoved, RevisionTargetProps.NewWbsNode(node.Key), FSharpValueOption<AnnotatedSyntheticEvent>.ValueNone, $"{node.Key} {node.Value} (added)");
                }
            }
            XerProject projectBefore = scheduleBefore.Project;
            XerProject projectAfter = scheduleAfter.Project;
            // The values are boxed and compared with Equals, so equal values of the same type add
            // nothing. The label shows each value through its ToString.
            void option(string name, object oldValue, object newValue)
            {
                if (!oldValue.Equals(newValue))
                {
                    add(ScheduleRevisionKind.SchedulingOptionChanged, RevisionTargetProps.NewSchedulingOption(name), FSharpValueOption<AnnotatedSyntheticEvent>.ValueNone, $"{name}: {oldValue} → {newValue}");
                }
            }
            option("Lag calendar", projectBefore.LagCalendarMode, projectAfter.LagCalendarMode);
            option("Progressed activities", projectBefore.ProgressedSchedulingMode, projectAfter.ProgressedSchedulingMode);
            option("Use expected finish dates", projectBefore.UseExpectedFinishes, projectAfter.UseExpectedFinishes);
            option("Start-to-start lag from", projectBefore.StartToStartLagMode, projectAfter.StartToStartLagMode);
            // Maps each unified activity to its position in each schedule, which is needed to look
            // up its external predecessors.
            int[] indexesBefore = activityIndexes(scheduleBefore, unifiedSchedule.counts.activitiesCount);
            int[] indexesAfter = activityIndexes(scheduleAfter, unifiedSchedule.counts.activitiesCount);

            // The activities on both sides.
            ActivityInputs[] actsBefore = before.activities.rawArrayUnsafe;
            ActivityInputs[] actsAfter = after.activities.rawArrayUnsafe;
            // A simulated period takes its expected remaining durations from the simulation's
            // final inputs; any other period uses the before side's inputs.
            ActivityInputs[] simulated = partitioned.simulatedDataset.simulated.rawArrayUnsafe[periodIdx]
                ? partitioned.simulatedDataset.simulations.rawArrayUnsafe[periodIdx].finalInputs.activities.rawArrayUnsafe
                : actsBefore;
            for (int a = 0; a < actsBefore.Length; a++)
            {
                ActivityInputs old = actsBefore[a];
                ActivityInputs @new = actsAfter[a];
                // Only activities present on both sides are checked, using the sign bit as the
                // presence mark. Added or removed activities show up only in the structure counts.
                if ((old.exists_activityConstraint & int.MinValue) == 0 || (@new.exists_activityConstraint & int.MinValue) == 0)
                {
                    continue;
                }
                RevisionTargetProps target = RevisionTargetProps.NewActivity(a);
                string label = activityLabel(a);
                int indexBefore = indexesBefore[a];
                int indexAfter = indexesAfter[a];
                // The loader gives each activity's WBS node (matched by code) and name as unified ids in the engine's inputs.
                if (before.activityWbsNodes.rawArrayUnsafe[a] != after.activityWbsNodes.rawArrayUnsafe[a])
                {
                    add(ScheduleRevisionKind.WbsAssignmentRevised, target, FSharpValueOption<AnnotatedSyntheticEvent>.ValueNone, label);
                }
                if (before.activityNames.rawArrayUnsafe[a] != after.activityNames.rawArrayUnsafe[a])
                {
                    add(ScheduleRevisionKind.ActivityNameRevised, target, FSharpValueOption<AnnotatedSyntheticEvent>.ValueNone, label);
                }
                // Each predecessor text is sorted, so the same set listed in a different order
                // compares equal.
                if (externalPredecessors(scheduleBefore, indexBefore) != externalPredecessors(scheduleAfter, indexAfter))
                {
                    add(ScheduleRevisionKind.ExternalPredecessorModified, target, FSharpValueOption<AnnotatedSyntheticEvent>.ValueNone, label);
                }
                if (old.calendarId != @new.calendarId)
                {
                    var ev = AnnotatedSyntheticEvent.NewAnnotatedCalendarReassigned(new AnnotatedEvent<CalendarReassigned>(periodIdx, new CalendarReassigned(a, old.calendarId, @new.calendarId)));
                    add(ScheduleRevisionKind.CalendarAssignmentRevised, target, FSharpValueOption<AnnotatedSyntheticEvent>.NewValueSome(ev), label);
                }
                // Only the low three bits are compared, e.g. 0b1011 and 0b0011 count as the same.
                if ((old.predsOffset_activityType & 7) != (@new.predsOffset_activityType & 7))
                {
                    add(ScheduleRevisionKind.ActivityTypeRevised, target, FSharpValueOption<AnnotatedSyntheticEvent>.ValueNone, label);
                }
                // Masking with int.MaxValue drops the presence bit and compares all the other
                // bits.
                if ((old.exists_activityConstraint & int.MaxValue) != (@new.exists_activityConstraint & int.MaxValue))
                {
                    add(ScheduleRevisionKind.ConstraintRevised, target, FSharpValueOption<AnnotatedSyntheticEvent>.ValueNone, label);
                }
                // A reported actual date is revised when a later snapshot moves or clears it.
                if (old.actualStartR != int.MaxValue && @new.actualStartR != old.actualStartR)
                {
                    // For example, an actual start moved from 1000 to 1440 records ValueSome 1000
                    // and ValueSome 1440, while a cleared one records ValueNone after. An actual
                    // start that first appears this period is not a revision.
                    var ev = AnnotatedSyntheticEvent.NewAnnotatedActualStartImproperlyChanged(new AnnotatedEvent<ActualStartImproperlyChanged>(periodIdx, new ActualStartImproperlyChanged(a, actual(old.actualStartR), actual(@new.actualStartR))));
                    add(ScheduleRevisionKind.ActualStartRevised, target, FSharpValueOption<AnnotatedSyntheticEvent>.NewValueSome(ev), label);
                }
                if (old.actualFinishR != int.MaxValue && @new.actualFinishR != old.actualFinishR)
                {
                    // This follows the same rule as the actual start: only a reported finish that
                    // later moves or clears is revised.
                    var ev = AnnotatedSyntheticEvent.NewAnnotatedActualFinishImproperlyChanged(new AnnotatedEvent<ActualFinishImproperlyChanged>(periodIdx, new ActualFinishImproperlyChanged(a, actual(old.actualFinishR), actual(@new.actualFinishR))));
                    add(ScheduleRevisionKind.ActualFinishRevised, target, FSharpValueOption<AnnotatedSyntheticEvent>.NewValueSome(ev), label);
                }
                // The remaining duration of an unfinished activity is revised when it differs from
                // what the period's simulation left it at (the snapshot before, when the data date
                // did not move).
                if (@new.actualFinishR == int.MaxValue && simulated[a].remainingDuration != diff.after.remainingDurations.rawArrayUnsafe[a])
                {
                    // For example, expected 480 and reported 600 give an event with a change of
                    // 120, followed by 480 and 600.
                    int expected = simulated[a].remainingDuration;
                    int reported = diff.after.remainingDurations.rawArrayUnsafe[a];
                    var ev = AnnotatedSyntheticEvent.NewAnnotatedForecastDurationChanged(new AnnotatedEvent<ForecastDurationChanged>(periodIdx, new ForecastDurationChanged(a, reported - expected, expected, reported)));
                    add(ScheduleRevisionKind.RemainingDurationRevised, target, FSharpValueOption<AnnotatedSyntheticEvent>.NewValueSome(ev), label);
                }
                // TryGetValue leaves (0, 0) when there is no entry, so the ContainsKey comparison
                // is what tells a missing entry from a real (0, 0).
                before.activitySuspendResumeDates.TryGetValue(a, out ValueTuple<int, int> oldSuspension);
                after.activitySuspendResumeDates.TryGetValue(a, out ValueTuple<int, int> newSuspension);
                if (before.activitySuspendResumeDates.ContainsKey(a) != after.activitySuspendResumeDates.ContainsKey(a) || !oldSuspension.Equals(newSuspension))
                {
                    add(ScheduleRevisionKind.SuspendResumeRevised, target, FSharpValueOption<AnnotatedSyntheticEvent>.ValueNone, label);
                }
                // Only the Date of each external early start is compared; its other fields do not
                // count toward a revision.
                FSharpValueOption<int> oldEes = diff.before.externalEarlyStarts.TryGetValue(a, out ExternalEarlyStartDate oldDate) ? FSharpValueOption<int>.NewValueSome(oldDate.Date) : FSharpValueOption<int>.ValueNone;
                FSharpValueOption<int> newEes = diff.after.externalEarlyStarts.TryGetValue(a, out ExternalEarlyStartDate newDate) ? FSharpValueOption<int>.NewValueSome(newDate.Date) : FSharpValueOption<int>.ValueNone;
                if (!oldEes.Equals(newEes))
                {
                    var ev = AnnotatedSyntheticEvent.NewAnnotatedExternalEarlyStartChanged(new AnnotatedEvent<ExternalEarlyStartChanged>(periodIdx, new ExternalEarlyStartChanged(a, oldEes, newEes)));
                    add(ScheduleRevisionKind.ExternalEarlyStartRevised, target, FSharpValueOption<AnnotatedSyntheticEvent>.NewValueSome(ev), label);
                }
            }

            // Each group takes its kind from the first revision in its bucket, which every
            // revision in that bucket shares. Its label reads, for example, "<kind label> (3)".
            var groups = new List<TimelineNode>();
            for (int tag = 0; tag < revisions.Length; tag++)
            {
                if (revisions[tag].Count > 0)
                {
                    ScheduleRevisionKind kind = ((TimelineNodeType.ScheduleRevision)revisions[tag][0].nodeType).item.kind;
                    groups.Add(new TimelineNode(TimelineNodeType.NewScheduleRevisionGroup(new ScheduleRevisionGroupProps(kind, revisions[tag].Count)), periodIdx, $"{kind.label} ({revisions[tag].Count})", revisions[tag].ToArray()));
                }
            }
            DateTime baseDate = partitioned.scheduleData.baseDate;
            // Period numbers are one-based, and both data dates are minutes from baseDate, shown
            // as day-month-year in the current culture.
            string periodLabel = $"Period {periodIdx + 1}: {baseDate.AddMinutes(diff.before.dataDate).ToString("d-MMM-yy", CultureInfo.CurrentCulture)} → {baseDate.AddMinutes(diff.after.dataDate).ToString("d-MMM-yy", CultureInfo.CurrentCulture)}";
            return new TimelineNode(TimelineNodeType.NewPeriod(period), periodIdx, periodLabel, groups.ToArray());
        }

        /// <summary>
        /// The timeline with the revisions under each group in the order of the sort keys of their
        /// kind: activity revisions, relationship revisions (by predecessor, then successor) and
        /// calendar revisions (by calendar name, for both activity keys). The revisions of a group
        /// share their period and its impact, so those keys tie; ties keep the order of the
        /// targets. Revisions of WBS nodes, options and the structure keep their order.
        /// </summary>
        public static TimelineNode[] sort(TimelineNode[] periods, RevisionHistory history, PartitionedDataset partitioned, ScheduleElementViews views)
        {
            var calendarName = new TimelineDetails.CalendarNameLookup<ProcessedCalendar>(partitioned.scheduleData.unifiedSchedule);
            Types.UnifiedRelationship[] unifiedRels = partitioned.scheduleData.unifiedSchedule.network.relationships.rawArrayUnsafe;
            ActivityView activity(int act) => views.activities.GetActivityView(FSharpValueOption<int>.NewValueSome(act));
            // A revision's event kind, its texts for the activity ID and name keys, and its target's index.
            (RevisionEventKind, string, string, int) keysOf(TimelineNode revision)
            {
                // Only activity, relationship and calendar targets get keys. Any other target
                // returns a null kind, so its group keeps the order it had.
                switch (((TimelineNodeType.ScheduleRevision)revision.nodeType).item.target)
                {
                    case RevisionTargetProps.Activity a:
                        return (RevisionEventKind.ActivityRevisions, activity(a.item).code, activity(a.item).name, a.item);
                    case RevisionTargetProps.Relationship r:
                        ActivityView predecessor = activity(unifiedRels[r.item].predecessor);
                        ActivityView successor = activity(unifiedRels[r.item].successor);
                        // The codes and the names of the predecessor and successor are each joined
                        // by a tab to form one key.
                        return (RevisionEventKind.RelationshipRevisions, predecessor.code + "\t" + successor.code, predecessor.name + "\t" + successor.name, r.item);
                    case RevisionTargetProps.Calendar c:
                        // A calendar has no code, so its name serves as both the ID key and the
                        // name key.
                        return (RevisionEventKind.CalendarRevisions, calendarName.Invoke(c.item), calendarName.Invoke(c.item), c.item);
                    default:
                        return (null, "", "", 0);
                }
            }
            int compare((RevisionEventKind, string, string, int) x, (RevisionEventKind, string, string, int) y)
            {
                // This walks the history's key slots for x's kind, and the first slot that orders
                // the pair decides, negated when the slot is descending. Keys other than the ID
                // and name add nothing.
                for (int k = 0; k < RevisionHistory.KeysPerKind; k++)
                {
                    RevisionSortSlot slot = history.Slot(x.Item1, k);
                    int order = slot.Key.IsActivityId ? string.Compare(x.Item2, y.Item2, StringComparison.CurrentCulture)
                        : slot.Key.IsActivityName ? string.Compare(x.Item3, y.Item3, StringComparison.CurrentCulture)
                        : 0;
                    if (order != 0)
                    {
                        return slot.Direction.IsDescending ? -order : order;
                    }
                }
                // When every key ties, the target index decides, e.g. activities 7 and 3 sort as 3
                // then 7.
                return x.Item4.CompareTo(y.Item4);
            }
            TimelineNode sortGroup(TimelineNode group)
            {
                var keyed = Array.ConvertAll(group.cfe, revision => (keysOf(revision), revision));
                // An empty group, or one whose first revision has no keys, is returned unchanged.
                // The first revision can stand for the whole group because a group holds one kind.
                if (keyed.Length == 0 || keyed[0].Item1.Item1 == null)
                {
                    return group;
                }
                // Array.Sort is not stable, so the target index in the comparison is what keeps
                // the result from depending on the input order.
                Array.Sort(keyed, (x, y) => compare(x.Item1, y.Item1));
                return new TimelineNode(group.nodeType, group.periodIdx, group.label, Array.ConvertAll(keyed, x => x.revision));
            }
            // Periods and groups are rebuilt with the same type, index and label; only the order
            // of each group's revisions changes.
            return Array.ConvertAll(periods, period => new TimelineNode(period.nodeType, period.periodIdx, period.label, Array.ConvertAll(period.cfe, sortGroup)));
        }

        /// <summary>Each unified activity's index in the schedule's activities (-1: not in it).</summary>
        private static int[] activityIndexes(ScheduleCaching.Schedule schedule, int activityCount)
        {
            // ids maps a schedule position to a unified index, and this array is its inverse.
            var indexes = new int[activityCount];
            Array.Fill(indexes, -1);
            int[] ids = schedule.ActivityIds.rawArrayUnsafe;
            for (int a = 0; a < ids.Length; a++)
            {
                // For example, ids [4, 1] set indexes[4] to 0 and indexes[1] to 1, and every other
                // entry stays -1.
                indexes[ids[a]] = a;
            }
            return indexes;
        }

        /// <summary>The code of each WBS node: the short names from its root down, joined by dots.</summary>
        internal static string[] wbsCodes(XerWbsNode[] nodes)
        {
            // An ordinal map from WbsId to position, used for parent lookups; when an id repeats,
            // its last position wins.
            var indexes = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int w = 0; w < nodes.Length; w++)
            {
                indexes[nodes[w].WbsId] = w;
            }
            var codes = new string[nodes.Length];
            for (int w = 0; w < nodes.Length; w++)
            {
                var path = new List<string>();
                // At most one step per node, should the parents run in a circle.
                for (int n = w; n >= 0 && path.Count <= nodes.Length; n = indexes.TryGetValue(nodes[n].ParentWbsId, out int parent) ? parent : -1)
                {
                    // Inserting at the front puts the root first, e.g. short names A (root), B and
                    // C give "A.B.C". The walk stops at a parent id that no node has.
                    path.Insert(0, nodes[n].ShortName);
                }
                codes[w] = string.Join(".", path);
            }
            return codes;
        }

        /// <summary>The name of each WBS node by its code.</summary>
        private static Dictionary<string, string> wbsNames(ScheduleCaching.Schedule schedule, string[] codes)
        {
            // When two nodes share a code, the later node's name wins.
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int w = 0; w < codes.Length; w++)
            {
                names[codes[w]] = schedule.WbsNodes.rawArrayUnsafe[w].Name;
            }
            return names;
        }

        /// <summary>An activity's external predecessors (project, activity, type and lag), in one text that two equal sets share.</summary>
        private static string externalPredecessors(ScheduleCaching.Schedule schedule, int activityIdx)
        {
            var keys = new List<string>();
            foreach (XerExternalRelationship relationship in schedule.ActivityExternalPredecessors.rawArrayUnsafe[activityIdx])
            {
                // The project code, activity code, relationship type as a number and lag are
                // joined by tabs, so a change to any one of them changes the text.
                keys.Add($"{relationship.PredecessorProjectCode}\t{relationship.PredecessorCode}\t{(int)relationship.RelationshipType}\t{relationship.Lag}");
            }
            // An ordinal sort gives a single text for each set of predecessors, whatever order the
            // schedule lists them in.
            keys.Sort(StringComparer.Ordinal);
            return string.Join("\n", keys);
        }
    }
}
