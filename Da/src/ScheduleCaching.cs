/*
 * Turns the parsed XER schedules of the chosen snapshots into one dataset in which activities,
 * relationships, WBS nodes, calendars and names from every snapshot share one set of dense unified
 * ids. createDataset works in phases over all snapshots: it unifies calendars and their versions,
 * then activities, WBS nodes and relationships; it lays the relationships out twice, grouped by
 * successor and by predecessor, with offset tables; then it builds one ScheduleInputs per snapshot
 * that spans every unified id, with placeholders for what the snapshot lacks. Duplicate codes and
 * relationship loops are gathered into a map keyed by snapshot id, and any entry there turns the
 * result into an error. calculateSchedule runs the forward pass and then the backward pass, and
 * ScheduleInputsOutputsCache runs it at most once per snapshot. loadDataset only moves the load
 * onto the thread pool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Drarotro;
using Drarotro.Scheduling;
using Drarotro.Xer;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using UtilFs.Collections;
using static Drarotro.Scheduling.Calendars;

/// <summary>
/// Loading a dataset: the chosen snapshots read from their XER files into schedules, under the
/// ids of one unified schedule, with the inputs of the scheduling engine for each (an F# module:
/// callers import it with using static).
/// </summary>
public static partial class ScheduleCaching
{
    /// <summary>A snapshot chosen on the dataset screen: snapshotId is its id there.</summary>
    [Serializable]
    public sealed class SnapshotToLoad
    {
        /// <summary>
        /// The constructor stores its arguments as given and checks none of them.
        /// </summary>
        public SnapshotToLoad(int snapshotId, string filePath, string projectId, Encoding encoding)
        {
            this.snapshotId = snapshotId;
            this.filePath = filePath;
            this.projectId = projectId;
            this.encoding = encoding;
        }

        public int snapshotId { get; }
        public string filePath { get; }
        /// <summary>The proj_id of the project in the file.</summary>
        public string projectId { get; }
        public Encoding encoding { get; }
    }

    /// <summary>Why a load failed: errorsBySnapshotId holds (error, detail) by snapshot id.</summary>
    [Serializable]
    public sealed class LoadFailureInfo
    {
        public LoadFailureInfo(FSharpMap<int, Tuple<string, string>> errorsBySnapshotId)
        {
            this.errorsBySnapshotId = errorsBySnapshotId;
        }

        /// <summary>
        /// This is an F# map keyed by snapshot id. createDataset adds to it with Add, which
        /// replaces an existing key, so a later failure of the same snapshot replaces the earlier
        /// one and each snapshot keeps only one (error, detail).
        /// </summary>
        public FSharpMap<int, Tuple<string, string>> errorsBySnapshotId { get; }

        /// <summary>
        /// This is an overload that takes a comparer, in the shape of F# structural equality; it
        /// does not override object.Equals. Two infos are equal when their maps hold the same
        /// entries under comp, and null is never equal.
        /// </summary>
        public bool Equals(LoadFailureInfo obj, IEqualityComparer comp)
        {
            return obj != null && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, errorsBySnapshotId, obj.errorsBySnapshotId);
        }

        /// <summary>
        /// The hash is taken over the same map with the same comparer, so infos that Equals calls
        /// equal also hash alike.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            return LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, errorsBySnapshotId);
        }
    }

    /// <summary>
    /// One snapshot as its file holds it. Relationships join activities by their index in
    /// Activities (lags in minutes); ActivityCalendars gives each activity's index in Calendars and
    /// ActivityIds its unified id; WbsNodeIds gives each WBS node's unified id, ActivityWbsNodes each
    /// activity's index in WbsNodes (-1: none) and ActivityExternalPredecessors its relationships
    /// from activities of other projects.
    /// </summary>
    [Serializable]
    public sealed class Schedule
    {
        /// <summary>
        /// The per-activity arrays are filled by createDataset with one entry per activity, in the
        /// order of Activities: ActivityCalendars, ActivityIds, ActivityWbsNodes and
        /// ActivityExternalPredecessors. WbsNodeIds has one entry per WBS node.
        /// </summary>
        public Schedule(XerProject project, TypedIndexArray<Activity> activities, TypedIndexArray<FlatRelationship> relationships, TypedIndexArray<XerCalendar> calendars, TypedIndexArray<int> activityCalendars, TypedIndexArray<int> activityIds, TypedIndexArray<XerWbsNode> wbsNodes, TypedIndexArray<int> wbsNodeIds, TypedIndexArray<int> activityWbsNodes, TypedIndexArray<XerExternalRelationship[]> activityExternalPredecessors)
        {
            this.Project = project;
            this.Activities = activities;
            this.Relationships = relationships;
            this.Calendars = calendars;
            this.ActivityCalendars = activityCalendars;
            this.ActivityIds = activityIds;
            this.WbsNodes = wbsNodes;
            this.WbsNodeIds = wbsNodeIds;
            this.ActivityWbsNodes = activityWbsNodes;
            this.ActivityExternalPredecessors = activityExternalPredecessors;
        }

        public XerProject Project { get; }
        public TypedIndexArray<Activity> Activities { get; }
        public TypedIndexArray<FlatRelationship> Relationships { get; }
        public TypedIndexArray<XerCalendar> Calendars { get; }
        public TypedIndexArray<int> ActivityCalendars { get; }
        /// <summary>
        /// These unified ids index the snapshot's ScheduleInputs arrays, which span every activity
        /// of the dataset and not only this file's.
        /// </summary>
        public TypedIndexArray<int> ActivityIds { get; }
        public TypedIndexArray<XerWbsNode> WbsNodes { get; }
        public TypedIndexArray<int> WbsNodeIds { get; }
        public TypedIndexArray<int> ActivityWbsNodes { get; }
        public TypedIndexArray<XerExternalRelationship[]> ActivityExternalPredecessors { get; }
    }

    /// <summary>
    /// The loaded snapshots, in the order of their data dates: snapshotsToLoad the snapshots as asked for,
    /// projectInfos and schedules what their files hold, scheduleInputs the engine's inputs of each
    /// (indexed by the ids of unifiedSchedule, dates in minutes from baseDate), and
    /// dedicatedLoeCounts (snapshot index, count) for the snapshots with project-dedicated LOE
    /// activities.
    /// </summary>
    [Serializable]
    public sealed class LoadedDataset
    {
        /// <summary>
        /// The constructor stores its arguments as given and checks none of them.
        /// </summary>
        public LoadedDataset(TypedIndexArray<SnapshotToLoad> snapshotsToLoad, TypedIndexArray<Types.ProjectInfoSDA> projectInfos, TypedIndexArray<Schedule> schedules, DateTime baseDate, Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule, TypedIndexArray<ScheduleInputs<Types.UnifiedCalendarVersion>> scheduleInputs, Tuple<int, int>[] dedicatedLoeCounts)
        {
            this.snapshotsToLoad = snapshotsToLoad;
            this.projectInfos = projectInfos;
            this.schedules = schedules;
            this.baseDate = baseDate;
            this.unifiedSchedule = unifiedSchedule;
            this.scheduleInputs = scheduleInputs;
            this.dedicatedLoeCounts = dedicatedLoeCounts;
        }

        public TypedIndexArray<SnapshotToLoad> snapshotsToLoad { get; }
        public TypedIndexArray<Types.ProjectInfoSDA> projectInfos { get; }
        public TypedIndexArray<Schedule> schedules { get; }
        public DateTime baseDate { get; }
        public Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule { get; }
        public TypedIndexArray<ScheduleInputs<Types.UnifiedCalendarVersion>> scheduleInputs { get; }
        public Tuple<int, int>[] dedicatedLoeCounts { get; }

        /// <summary>(snapshot index, activity index) of each project-dedicated LOE activity.</summary>
        public IEnumerable<ValueTuple<int, int>> DedicatedLoeActivities
        {
            get
            {
                // The pairs are rebuilt on each enumeration by rescanning every schedule, and they
                // come out by snapshot and then by activity. The activity index is a position in
                // that snapshot's Activities, not a unified id.
                for (int s = 0; s < schedules.rawArrayUnsafe.Length; s++)
                {
                    Activity[] activities = schedules.rawArrayUnsafe[s].Activities.rawArrayUnsafe;
                    for (int a = 0; a < activities.Length; a++)
                    {
                        if (activities[a].ActivityType == ActivityType.ProjectDedicatedLoe)
                        {
                            yield return new ValueTuple<int, int>(s, a);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Equals compares every field, with comp for the F# values and plain equality for
        /// baseDate. GetHashCode hashes only some of these fields, which still gives equal datasets
        /// equal hashes.
        /// </summary>
        public bool Equals(LoadedDataset obj, IEqualityComparer comp)
        {
            return obj != null
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, snapshotsToLoad, obj.snapshotsToLoad)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, projectInfos, obj.projectInfos)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, schedules, obj.schedules)
                && baseDate == obj.baseDate
                && unifiedSchedule.Equals(obj.unifiedSchedule, comp)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, scheduleInputs, obj.scheduleInputs)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, dedicatedLoeCounts, obj.dedicatedLoeCounts);
        }

        /// <summary>
        /// projectInfos, schedules and scheduleInputs are left out of the hash, although Equals
        /// compares them.
        /// </summary>
        public int GetHashCode(IEqualityComparer comp)
        {
            return HashCode.Combine(
                LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, snapshotsToLoad),
                baseDate,
                unifiedSchedule.GetHashCode(comp),
                LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, dedicatedLoeCounts));
        }
    }

    /// <summary>
    /// The engine's inputs of each snapshot of a dataset, with their outputs once asked for: the
    /// forward and backward pass at the snapshot's data date, computed once.
    /// </summary>
    [Serializable]
    public sealed class ScheduleInputsOutputsCache
    {
        /// <summary>
        /// There is one slot per snapshot, and a slot stays null until getOutputs fills it. The
        /// array also serves as the lock object.
        /// </summary>
        private readonly ScheduleCalculationOutputs[] outputs;

        public ScheduleInputsOutputsCache(TypedIndexArray<ScheduleInputs<Types.UnifiedCalendarVersion>> inputs)
        {
            this.inputs = inputs;
            // The slots follow the inputs, so a snapshot index is valid for both arrays.
            this.outputs = new ScheduleCalculationOutputs[inputs.rawArrayUnsafe.Length];
        }

        public TypedIndexArray<ScheduleInputs<Types.UnifiedCalendarVersion>> inputs { get; }

        /// <summary>
        /// The slot is filled lazily while the lock on the whole array is held, so each snapshot is
        /// calculated at most once per cache. A caller for any snapshot waits while another
        /// snapshot is being calculated. An index out of range throws from the array access.
        /// </summary>
        public ScheduleCalculationOutputs getOutputs(int snapshotIdx)
        {
            lock (outputs)
            {
                if (outputs[snapshotIdx] == null)
                {
                    outputs[snapshotIdx] = calculateSchedule(inputs.rawArrayUnsafe[snapshotIdx]);
                }
                return outputs[snapshotIdx];
            }
        }
    }

    /// <summary>The early and late dates of a schedule at its data date.</summary>
    public static ScheduleCalculationOutputs calculateSchedule<T>(ScheduleInputs<T> inputs)
    {
        // Fresh buffers and outputs sized to this schedule are made on every call, so calls share
        // no mutable state.
        int activityCount = inputs.activities.rawArrayUnsafe.Length;
        int relationshipCount = inputs.predecessorRelationships.rawArrayUnsafe.Length;
        var buffers = new ScheduleCalculationBuffers(activityCount, relationshipCount);
        var forward = new ForwardPassOutput(activityCount, relationshipCount);
        var backward = new BackwardPassOutput(activityCount, relationshipCount);
        // The forward pass comes first because the backward pass reads the forward output passed
        // to it.
        Engine.forwardPass(inputs, buffers, forward, false);
        Engine.backwardPass(FSharpValueOption<int>.ValueNone, inputs, buffers, Engine.Impulse.NotImpulse, Engine.ImpulseDataModule.empty, forward, backward);
        return new ScheduleCalculationOutputs(forward, backward);
    }

    /// <summary>Loads the snapshots on a thread-pool thread (see DelayCalculation.loadDataset).</summary>
    public static Task<FSharpResult<LoadedDataset, LoadFailureInfo>> loadDataset(Types.ApplicationContext appCtx, SnapshotToLoad[] snapshotsToLoad)
    {
        // The work is given CancellationToken.None, so it cannot be cancelled from here, and any
        // exception reaches the caller through the task.
        return Task.Run(() => Da.DelayCalculation.loadDataset(appCtx, CancellationToken.None, snapshotsToLoad));
    }

    /// <summary>
    /// Builds the loaded dataset from the snapshots (in the order of their data dates) and their
    /// schedules. A snapshot whose activities or relationships cannot be told apart, or whose
    /// relationships form a loop, makes it fail.
    /// </summary>
    internal static FSharpResult<LoadedDataset, LoadFailureInfo> createDataset(SnapshotToLoad[] snapshots, XerSchedule[] xer)
    {
        // With no snapshots every loop is empty and the result is an empty dataset; baseDate is
        // then the date part of DateTime.MaxValue.
        int count = snapshots.Length;
        // baseDate is midnight of the earliest date found, so every date that earliestDate scans
        // maps to zero or more minutes. For example, if the earliest date is at 13:30, then 13:30
        // counts as minute 810 and a date 36 hours later as minute 2970.
        DateTime baseDate = earliestDate(xer).Date;
        // The division of ticks truncates, so the seconds are dropped.
        int minutes(DateTime date) => (int)((date - baseDate).Ticks / TimeSpan.TicksPerMinute);
        // The value for no date is chosen by the caller: int.MaxValue for a missing actual date,
        // int.MinValue for a missing resume date, and 0 for a missing constraint date.
        int minutesOr(FSharpValueOption<DateTime> date, int none) => date.IsSome ? minutes(date.Value) : none;
        var failures = MapModule.Empty<int, Tuple<string, string>>();

        // Calendars: one unified calendar per type, project (for project calendars) and name, and
        // one version of it per distinct definition. Id 0 is the 24-hour calendar.
        Drarotro.Calendar calendar24Hour = createCalendar24Hour();
        // The four lists run in parallel from index 0, which the 24-hour calendar takes: unified
        // calendar 0, version 0 of calendar 0, and processed calendar 0. No key maps to id 0, so a
        // file calendar named "24 Hour" still gets an id of its own.
        var unifiedCalendars = new List<Types.UnifiedCalendar> { new Types.UnifiedCalendar(calendar24HourName) };
        var versions = new List<Types.UnifiedCalendarVersion> { new Types.UnifiedCalendarVersion(0, calendar24HourName) };
        var processed = new List<ProcessedCalendar> { new ProcessedCalendar(calendar24Hour, baseDate) };
        var versionCalendars = new List<int> { 0 };
        // Project calendars are kept apart by project code, while other calendar types match on
        // type and name alone. For example, a project calendar named Standard in two projects
        // gives two ids, but a global calendar of that name in both gives one.
        var calendarIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var versionIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var calendarUnifiedIds = new int[count][];
        var calendarVersionIds = new int[count][];
        for (int s = 0; s < count; s++)
        {
            XerCalendar[] calendars = xer[s].Calendars;
            calendarUnifiedIds[s] = new int[calendars.Length];
            calendarVersionIds[s] = new int[calendars.Length];
            for (int c = 0; c < calendars.Length; c++)
            {
                XerCalendar calendar = calendars[c];
                // The key joins the numeric calendar type, the project code (empty unless the
                // calendar type is Project) and the name, separated by tabs.
                string key = $"{(int)calendar.CalendarType}\t{(calendar.CalendarType == CalendarType.Project ? xer[s].Project.ProjectCode : "")}\t{calendar.Name}";
                if (!calendarIds.TryGetValue(key, out int calendarId))
                {
                    calendarId = unifiedCalendars.Count;
                    calendarIds.Add(key, calendarId);
                    unifiedCalendars.Add(new Types.UnifiedCalendar(calendar.Name));
                }
                // A version is keyed by unified calendar id and working-time signature. A calendar
                // that changes between snapshots gets a new version, the same definition seen
                // again reuses its version, and two calendars with equal definitions still get
                // separate versions.
                string versionKey = calendarId + "\t" + calendarSignature(calendar.Calendar);
                if (!versionIds.TryGetValue(versionKey, out int versionId))
                {
                    versionId = versions.Count;
                    versionIds.Add(versionKey, versionId);
                    // processed grows with versions in lockstep, so a version's calendarIdx equals
                    // its own version id.
                    versions.Add(new Types.UnifiedCalendarVersion(processed.Count, calendar.Name));
                    processed.Add(new ProcessedCalendar(calendar.Calendar, baseDate));
                    versionCalendars.Add(calendarId);
                }
                // Both tables are indexed by snapshot and then by position in that file's
                // Calendars.
                calendarUnifiedIds[s][c] = calendarId;
                calendarVersionIds[s][c] = versionId;
            }
        }
        int calendarCount = unifiedCalendars.Count;

        // Activities: one unified id per project code and activity code.
        var activityIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var snapshotActivityIds = new int[count][];
        var snapshotActivityCalendars = new int[count][];
        for (int s = 0; s < count; s++)
        {
            XerActivity[] activities = xer[s].Activities;
            // If CalendarId repeats within a file, the later position replaces the earlier one in
            // this map.
            var calendarIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int c = 0; c < xer[s].Calendars.Length; c++)
            {
                calendarIndexes[xer[s].Calendars[c].CalendarId] = c;
            }
            var ids = new int[activities.Length];
            var activityCalendars = new int[activities.Length];
            var seen = new HashSet<int>();
            for (int a = 0; a < activities.Length; a++)
            {
                // The key is the project code and the activity code. The same code in the same
                // project gets one id in every snapshot, and equal codes in different projects
                // stay apart.
                int id = idOf(activityIds, xer[s].Project.ProjectCode + "\t" + activities[a].Activity.Code);
                // seen is kept per snapshot. A repeated code records a failure but the loop goes
                // on, and both rows keep the same id.
                if (!seen.Add(id))
                {
                    failures = failures.Add(snapshots[s].snapshotId, fileFailure(snapshots[s], $"activity code {activities[a].Activity.Code} appears twice"));
                }
                ids[a] = id;
                // The dictionary indexer throws KeyNotFoundException for a CalendarId that is not
                // among this file's calendars; such a case is not recorded as a failure.
                activityCalendars[a] = calendarIndexes[activities[a].CalendarId];
            }
            snapshotActivityIds[s] = ids;
            snapshotActivityCalendars[s] = activityCalendars;
        }
        // Every per-snapshot input array below is sized by this count of distinct ids across all
        // snapshots.
        int activityCount = activityIds.Count;

        // WBS nodes: one unified id per project code and node code (as the timeline matches them).
        var wbsNodeIds = new Dictionary<string, int>(StringComparer.Ordinal);
        var snapshotWbsNodeIds = new int[count][];
        for (int s = 0; s < count; s++)
        {
            // The result is indexed below by position in WbsNodes, so the code expects one code
            // per node, in that order.
            string[] codes = Da.TimelineTree.wbsCodes(xer[s].WbsNodes);
            snapshotWbsNodeIds[s] = new int[codes.Length];
            for (int w = 0; w < codes.Length; w++)
            {
                snapshotWbsNodeIds[s][w] = idOf(wbsNodeIds, xer[s].Project.ProjectCode + "\t" + codes[w]);
            }
        }
        // Activity and WBS node names: one id per text.
        var nameIds = new Dictionary<string, int>(StringComparer.Ordinal);

        // Relationships: one unified id per predecessor, successor and type, numbered in the order
        // of the predecessor lists (by successor, then predecessor and type).
        var snapshotRelationships = new FlatRelationship[count][];
        // The key lists the successor first, then the predecessor and the type, so sorting the
        // tuples groups the relationships by successor.
        var relationshipKeys = new HashSet<ValueTuple<int, int, int>>();
        for (int s = 0; s < count; s++)
        {
            // The indexer below throws if a relationship names a TaskId that is not among this
            // file's activities.
            var taskIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int a = 0; a < xer[s].Activities.Length; a++)
            {
                taskIndexes[xer[s].Activities[a].TaskId] = a;
            }
            XerRelationship[] relationships = xer[s].Relationships;
            var flat = new FlatRelationship[relationships.Length];
            var seen = new HashSet<ValueTuple<int, int, int>>();
            for (int r = 0; r < relationships.Length; r++)
            {
                XerRelationship relationship = relationships[r];
                int predecessor = taskIndexes[relationship.PredecessorTaskId];
                int successor = taskIndexes[relationship.SuccessorTaskId];
                // The flat relationship keeps file positions and the lag as the file holds it, for
                // the Schedule.
                flat[r] = new FlatRelationship(predecessor, successor, relationship.RelationshipType, relationship.Lag);
                var key = new ValueTuple<int, int, int>(snapshotActivityIds[s][successor], snapshotActivityIds[s][predecessor], (int)relationship.RelationshipType);
                // A repeat of the same predecessor, successor and type within one snapshot is a
                // failure, whatever the lags of the two rows.
                if (!seen.Add(key))
                {
                    failures = failures.Add(snapshots[s].snapshotId, fileFailure(snapshots[s], $"relationship {xer[s].Activities[predecessor].Activity.Code} - {xer[s].Activities[successor].Activity.Code} appears twice"));
                }
                relationshipKeys.Add(key);
            }
            snapshotRelationships[s] = flat;
        }
        // Duplicate failures stop the load here, before any relationship is numbered or any inputs
        // are built. Loops are found later, and only once this point has been passed.
        if (!failures.IsEmpty)
        {
            return FSharpResult<LoadedDataset, LoadFailureInfo>.NewError(new LoadFailureInfo(failures));
        }
        ValueTuple<int, int, int>[] relationshipsBySuccessor = relationshipKeys.ToArray();
        // ValueTuple sorts by its items in order, and the sorted position becomes the unified
        // relationship id. For example, the keys (5,2,1), (3,7,0) and (5,1,0) sort to (3,7,0),
        // (5,1,0), (5,2,1) and get ids 0, 1 and 2, so activity 5's predecessor relationships are
        // ids 1 and 2.
        Array.Sort(relationshipsBySuccessor);
        int relationshipCount = relationshipsBySuccessor.Length;
        var relationshipIds = new Dictionary<ValueTuple<int, int, int>, int>();
        var unifiedRelationships = new Types.UnifiedRelationship[relationshipCount];
        for (int r = 0; r < relationshipCount; r++)
        {
            ValueTuple<int, int, int> key = relationshipsBySuccessor[r];
            relationshipIds.Add(key, r);
            // Item2 is the predecessor and Item1 the successor, which reverses the order used in
            // the key.
            unifiedRelationships[r] = new Types.UnifiedRelationship(key.Item2, key.Item1, (RelationshipType)key.Item3);
        }
        // This is a permutation of the relationship ids ordered by predecessor, then successor,
        // then type, so each activity's outgoing relationships sit next to each other.
        // succsOffsets indexes into it.
        int[] relationshipsByPredecessor = Enumerable.Range(0, relationshipCount)
            .OrderBy(r => unifiedRelationships[r].predecessor).ThenBy(r => unifiedRelationships[r].successor).ThenBy(r => (int)unifiedRelationships[r].relationshipType)
            .ToArray();
        // The counts are stored one slot ahead and then summed into prefix sums. With the example
        // above, predsOffsets[3] is 0, predsOffsets[5] is 1 and predsOffsets[6] is 3, so activity
        // 3 owns range [0,1) and activity 5 owns [1,3).
        var predsOffsets = new int[activityCount + 1];
        var succsOffsets = new int[activityCount + 1];
        foreach (Types.UnifiedRelationship relationship in unifiedRelationships)
        {
            predsOffsets[relationship.successor + 1]++;
            succsOffsets[relationship.predecessor + 1]++;
        }
        // The ranges cover the relationships of every snapshot together; the existence flags built
        // per snapshot mark which ones this snapshot holds.
        for (int u = 0; u < activityCount; u++)
        {
            predsOffsets[u + 1] += predsOffsets[u];
            succsOffsets[u + 1] += succsOffsets[u];
        }

        // The inputs of each snapshot, over every unified id.
        var infos = new Types.ProjectInfoSDA[count];
        var schedules = new Schedule[count];
        var inputs = new ScheduleInputs<Types.UnifiedCalendarVersion>[count];
        var dedicatedLoeCounts = new List<Tuple<int, int>>();
        // Each calendar starts at its first version, which for calendar 0 is version 0. A snapshot
        // overwrites the calendars its file holds, so a calendar missing from a snapshot keeps the
        // version of the latest earlier snapshot that had it, or its first version.
        var currentVersions = new int[calendarCount];
        for (int c = 0; c < calendarCount; c++)
        {
            currentVersions[c] = versionCalendars.IndexOf(c);
        }
        for (int s = 0; s < count; s++)
        {
            XerSchedule schedule = xer[s];
            XerActivity[] xerActivities = schedule.Activities;
            int dataDate = minutes(schedule.Project.DataDate);
            for (int c = 0; c < calendarUnifiedIds[s].Length; c++)
            {
                currentVersions[calendarUnifiedIds[s][c]] = calendarVersionIds[s][c];
            }
            // These arrays span every unified id, including the activities that this snapshot
            // lacks.
            var activityInputs = new ActivityInputs[activityCount];
            var exists = new bool[activityCount];
            var percentCompletes = new double[activityCount];
            var constraints = new ActivityConstraint[activityCount];
            var suspendResumeDates = new Dictionary<int, ValueTuple<int, int>>();
            var externalEarlyStarts = new Dictionary<int, ExternalEarlyStartDate>();
            var alapActivities = new HashSet<int>();
            for (int a = 0; a < xerActivities.Length; a++)
            {
                XerActivity activity = xerActivities[a];
                int u = snapshotActivityIds[s][a];
                exists[u] = true;
                int actualStart = minutesOr(activity.Activity.ActualStart, int.MaxValue);
                int actualFinish = minutesOr(activity.Activity.ActualFinish, int.MaxValue);
                // The flag byte of ActivityInputs: 1 hasSuspension, 2 hasExternalEarlyStart,
                // 4 isConstrained, 8 wasStartedInFuture, 16 wasFinishedInFuture.
                int flags = 0;
                // Suspend and resume are stored in minutes, and a missing resume date is stored as
                // int.MinValue.
                if (activity.SuspendDate.IsSome)
                {
                    flags |= 1;
                    suspendResumeDates.Add(u, new ValueTuple<int, int>(minutes(activity.SuspendDate.Value), minutesOr(activity.ResumeDate, int.MinValue)));
                }
                if (activity.ExternalEarlyStart.IsSome)
                {
                    flags |= 2;
                    externalEarlyStarts.Add(u, new ExternalEarlyStartDate(minutes(activity.ExternalEarlyStart.Value)));
                }
                int constraint = constraintBits(activity.ConstraintType, minutesOr(activity.ConstraintDate, 0));
                // ALAP does not set the flag but is recorded in alapActivities, and it is still
                // packed into the constraint bits as kind 5.
                if (activity.ConstraintType != ActivityConstraintType.ASAP && activity.ConstraintType != ActivityConstraintType.ALAP)
                {
                    flags |= 4;
                }
                if (activity.ConstraintType == ActivityConstraintType.ALAP)
                {
                    alapActivities.Add(u);
                }
                // Flags 8 and 16 mark actual dates that fall after the data date; an absent date
                // is int.MaxValue and is excluded.
                if (actualStart != int.MaxValue && actualStart > dataDate)
                {
                    flags |= 8;
                }
                if (actualFinish != int.MaxValue && actualFinish > dataDate)
                {
                    flags |= 16;
                }
                // The third argument holds u's first predecessor relationship id above three low
                // bits that carry the activity type; for example, offset 1 with a type value of 2
                // packs to 10. The fifth argument sets bit 31, which placeholders leave clear.
                activityInputs[u] = new ActivityInputs(
                    u,
                    calendarUnifiedIds[s][snapshotActivityCalendars[s][a]],
                    (predsOffsets[u] << 3) | (int)activity.Activity.ActivityType,
                    succsOffsets[u],
                    int.MinValue | constraint,
                    activity.Activity.RemainingDuration,
                    actualStart,
                    actualFinish,
                    (byte)flags);
                percentCompletes[u] = activity.PhysicalPercentComplete;
                constraints[u] = new ActivityConstraint(activity.ConstraintType, minutesOr(activity.ConstraintDate, 0));
            }
            // Ids missing from this snapshot get placeholders: calendar 0, zero duration, no
            // actual dates and bit 31 clear. They still carry their offsets, so every activity's
            // relationship ranges stay aligned.
            for (int u = 0; u < activityCount; u++)
            {
                if (!exists[u])
                {
                    activityInputs[u] = new ActivityInputs(u, 0, predsOffsets[u] << 3, succsOffsets[u], 0, 0, int.MaxValue, int.MaxValue, 0);
                }
            }

            // A relationship this snapshot lacks keeps lag 0 and is marked as not existing.
            var lags = new int[relationshipCount];
            var relationshipExists = new bool[relationshipCount];
            foreach (FlatRelationship relationship in snapshotRelationships[s])
            {
                // Each file relationship is found again through the same (successor, predecessor,
                // type) key in unified ids.
                int r = relationshipIds[new ValueTuple<int, int, int>(snapshotActivityIds[s][relationship.succ], snapshotActivityIds[s][relationship.pred], (int)relationship.relType)];
                relationshipExists[r] = true;
                lags[r] = relationship.lag;
            }
            var packed = new int[relationshipCount];
            var predecessorRelationships = new RelationshipInputs[relationshipCount];
            // For example, an existing relationship with id 6, a nonzero lag and a type value of 1
            // packs to 0xA2000006.
            for (int r = 0; r < relationshipCount; r++)
            {
                // The packed word of RelationshipInputs: bit 31 exists, bit 29 hasLag, bits 25-26
                // the relationship type, the low bits the relationship id.
                packed[r] = (relationshipExists[r] ? int.MinValue : 0)
                    | (lags[r] != 0 ? 1 << 29 : 0)
                    | ((int)unifiedRelationships[r].relationshipType << 25)
                    | r;
                // Predecessor entries are indexed by relationship id and name the predecessor.
                // Successor entries follow relationshipsByPredecessor and name the successor. Both
                // share the packed word, so the id can be read back from its low bits.
                predecessorRelationships[r] = new RelationshipInputs(unifiedRelationships[r].predecessor, packed[r]);
            }
            var successorRelationships = new RelationshipInputs[relationshipCount];
            for (int k = 0; k < relationshipCount; k++)
            {
                int r = relationshipsByPredecessor[k];
                successorRelationships[k] = new RelationshipInputs(unifiedRelationships[r].successor, packed[r]);
            }

            // A loop records a failure and skips the rest of this snapshot, leaving its inputs,
            // schedule and info null. The check after the loop then returns an error.
            int[] order = topologicalOrder(exists, unifiedRelationships, relationshipExists, predsOffsets, relationshipsByPredecessor, succsOffsets);
            if (order == null)
            {
                failures = failures.Add(snapshots[s].snapshotId, fileFailure(snapshots[s], $"the relationships of project {schedule.Project.ProjectCode} form a loop"));
                continue;
            }
            // The ALAP activities are kept in topological order.
            var alapOrder = new List<int>();
            foreach (int u in order)
            {
                if (alapActivities.Contains(u))
                {
                    alapOrder.Add(u);
                }
            }

            // Every unified calendar gets an entry here, in its current version, and its processed
            // calendar is found through the version's calendarIdx.
            var snapshotCalendars = new ProcessedCalendar[calendarCount];
            var snapshotVersions = new Types.UnifiedCalendarVersion[calendarCount];
            for (int c = 0; c < calendarCount; c++)
            {
                snapshotVersions[c] = versions[currentVersions[c]];
                snapshotCalendars[c] = processed[snapshotVersions[c].calendarIdx];
            }
            // This is the unified id of the file calendar whose id matches the project's default,
            // and the last match wins. With no match it stays -1 and becomes ValueNone.
            int defaultCalendar = -1;
            for (int c = 0; c < schedule.Calendars.Length; c++)
            {
                if (schedule.Calendars[c].CalendarId == schedule.Project.DefaultCalendarId)
                {
                    defaultCalendar = calendarUnifiedIds[s][c];
                }
            }
            var activityWbsNodes = new int[xerActivities.Length];
            var activityExternalPredecessors = new XerExternalRelationship[xerActivities.Length][];
            var wbsIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int w = 0; w < schedule.WbsNodes.Length; w++)
            {
                wbsIndexes[schedule.WbsNodes[w].WbsId] = w;
            }
            // A lookup returns an empty sequence for a missing key, so each activity gets an
            // array, which is empty when it has no external predecessors.
            ILookup<string, XerExternalRelationship> externalPredecessors = schedule.ExternalPredecessors.ToLookup(r => r.SuccessorTaskId, StringComparer.Ordinal);
            for (int a = 0; a < xerActivities.Length; a++)
            {
                // An activity whose WbsId matches no node of the file gets -1.
                activityWbsNodes[a] = wbsIndexes.TryGetValue(xerActivities[a].WbsId, out int w) ? w : -1;
                activityExternalPredecessors[a] = externalPredecessors[xerActivities[a].TaskId].ToArray();
            }
            // Names and WBS nodes by unified id (-1: not in this snapshot).
            var activityNames = new int[activityCount];
            var unifiedActivityWbsNodes = new int[activityCount];
            Array.Fill(activityNames, -1);
            Array.Fill(unifiedActivityWbsNodes, -1);
            for (int a = 0; a < xerActivities.Length; a++)
            {
                activityNames[snapshotActivityIds[s][a]] = idOf(nameIds, xerActivities[a].Activity.Name);
                unifiedActivityWbsNodes[snapshotActivityIds[s][a]] = activityWbsNodes[a] < 0 ? -1 : snapshotWbsNodeIds[s][activityWbsNodes[a]];
            }
            // Every WBS id was assigned before the per-snapshot loop, so this count already covers
            // every snapshot.
            var wbsNodeExists = new bool[wbsNodeIds.Count];
            var wbsNodeNames = new int[wbsNodeIds.Count];
            Array.Fill(wbsNodeNames, -1);
            for (int w = 0; w < schedule.WbsNodes.Length; w++)
            {
                wbsNodeExists[snapshotWbsNodeIds[s][w]] = true;
                wbsNodeNames[snapshotWbsNodeIds[s][w]] = idOf(nameIds, schedule.WbsNodes[w].Name);
            }
            // The lag array is passed twice, the second time as a copy, so a change to one leaves
            // the other unchanged.
            inputs[s] = new ScheduleInputs<Types.UnifiedCalendarVersion>(
                dataDate,
                new TypedIndexArray<ActivityInputs>(activityInputs),
                new TypedIndexArray<double>(percentCompletes),
                new TypedIndexArray<int>(activityNames),
                new TypedIndexArray<int>(unifiedActivityWbsNodes),
                new TypedIndexArray<ActivityConstraint>(constraints),
                suspendResumeDates,
                externalEarlyStarts,
                new TypedIndexArray<ProcessedCalendar>(snapshotCalendars),
                new TypedIndexArray<Types.UnifiedCalendarVersion>(snapshotVersions),
                new TypedIndexArray<RelationshipInputs>(predecessorRelationships),
                successorRelationships,
                new TypedIndexArray<int>(lags),
                new TypedIndexArray<int>((int[])lags.Clone()),
                new TypedIndexArray<bool>(wbsNodeExists),
                new TypedIndexArray<int>(wbsNodeNames),
                // No period has started: lags run from the actual dates they follow.
                0,
                false,
                schedule.Project.UseExpectedFinishes,
                schedule.Project.StartToStartLagMode == StartToStartLagMode.ActualStart,
                schedule.Project.ProgressedSchedulingMode == ProgressedSchedulingMode.ProgressOverride,
                0,
                order,
                alapOrder,
                0,
                ForwardPassMode.Normal,
                schedule.Project.LagCalendarMode,
                processed[0],
                defaultCalendar >= 0 ? FSharpValueOption<int>.NewValueSome(defaultCalendar) : FSharpValueOption<int>.ValueNone);

            // The counts use the snapshot index s, not the snapshot id, and only snapshots with at
            // least one such activity are listed.
            var activities = new Activity[xerActivities.Length];
            int dedicatedLoeCount = 0;
            for (int a = 0; a < activities.Length; a++)
            {
                activities[a] = xerActivities[a].Activity;
                if (activities[a].ActivityType == ActivityType.ProjectDedicatedLoe)
                {
                    dedicatedLoeCount++;
                }
            }
            if (dedicatedLoeCount > 0)
            {
                dedicatedLoeCounts.Add(Tuple.Create(s, dedicatedLoeCount));
            }
            // The Schedule keeps the file's own arrays of project, calendars and WBS nodes,
            // together with the position-indexed tables built above.
            schedules[s] = new Schedule(
                schedule.Project,
                new TypedIndexArray<Activity>(activities),
                new TypedIndexArray<FlatRelationship>(snapshotRelationships[s]),
                new TypedIndexArray<XerCalendar>(schedule.Calendars),
                new TypedIndexArray<int>(snapshotActivityCalendars[s]),
                new TypedIndexArray<int>(snapshotActivityIds[s]),
                new TypedIndexArray<XerWbsNode>(schedule.WbsNodes),
                new TypedIndexArray<int>(snapshotWbsNodeIds[s]),
                new TypedIndexArray<int>(activityWbsNodes),
                new TypedIndexArray<XerExternalRelationship[]>(activityExternalPredecessors));
            // The info is named after the file name without its extension.
            infos[s] = new Types.ProjectInfoSDA(schedule.Project.ProjectId, schedule.Project.ProjectCode, schedule.Project.ProjectName, Path.GetFileNameWithoutExtension(snapshots[s].filePath), schedule.Project.DataDate);
        }
        // Loop failures are gathered across all snapshots before returning, so one error lists
        // every snapshot that failed.
        if (!failures.IsEmpty)
        {
            return FSharpResult<LoadedDataset, LoadFailureInfo>.NewError(new LoadFailureInfo(failures));
        }
        var unifiedSchedule = new Types.UnifiedSchedule<ProcessedCalendar>(
            new Types.UnifiedCounts(activityCount, relationshipCount),
            new Types.UnifiedNetwork(new TypedIndexArray<Types.UnifiedRelationship>(unifiedRelationships)),
            Da.Arrows.Core.createVirtualNetwork(activityCount, unifiedRelationships, inputs),
            new Types.UnifiedCalendars<ProcessedCalendar>(
                0,
                new TypedIndexArray<Types.UnifiedCalendar>(unifiedCalendars.ToArray()),
                new TypedIndexArray<Types.UnifiedCalendarVersion>(versions.ToArray()),
                new TypedIndexArray<ProcessedCalendar>(processed.ToArray())));
        // The snapshots array is wrapped as given, so its order stays that of the input array.
        return FSharpResult<LoadedDataset, LoadFailureInfo>.NewOk(new LoadedDataset(
            new TypedIndexArray<SnapshotToLoad>(snapshots),
            new TypedIndexArray<Types.ProjectInfoSDA>(infos),
            new TypedIndexArray<Schedule>(schedules),
            baseDate,
            unifiedSchedule,
            new TypedIndexArray<ScheduleInputs<Types.UnifiedCalendarVersion>>(inputs),
            dedicatedLoeCounts.ToArray()));
    }

    /// <summary>The id of key in ids, the next free one (the count) for a key not there yet.</summary>
    private static int idOf(Dictionary<string, int> ids, string key)
    {
        // Ids are dense and start at 0 in first-seen order; for example, the keys A, B, A get 0,
        // 1, 0.
        if (!ids.TryGetValue(key, out int id))
        {
            id = ids.Count;
            ids.Add(key, id);
        }
        return id;
    }

    /// <summary>The (error, detail) that a snapshot fails with, naming its file.</summary>
    internal static Tuple<string, string> fileFailure(SnapshotToLoad snapshot, string detail)
    {
        // The error names only the file, while the detail gives the full path.
        return Tuple.Create($"Cannot load {Path.GetFileName(snapshot.filePath)}", $"{snapshot.filePath}: {detail}");
    }

    /// <summary>
    /// The packed constraint of ActivityInputs: the date in bits 3-30 and the kind + 1 in bits 0-2;
    /// 0 for none. The kinds put the start constraints first (0 MS, 1 SOOA, 2 MF, 3 FOOA, 4 ALAP), as
    /// the arrows' virtual network reads them.
    /// </summary>
    private static int constraintBits(ActivityConstraintType constraintType, int date)
    {
        // The kind is its position in packedConstraintKinds plus 1. For example, MF at minute 1000
        // gives (1000 << 3) | 3 = 8003. A type that is neither ASAP nor in the list gets kind bits
        // 0 but keeps its date.
        return constraintType == ActivityConstraintType.ASAP ? 0 : (date << 3) | (Array.IndexOf(packedConstraintKinds, constraintType) + 1);
    }

    /// <summary>
    /// The order of this array fixes the packed kinds, so reordering it changes every packed
    /// constraint.
    /// </summary>
    private static readonly ActivityConstraintType[] packedConstraintKinds =
        { ActivityConstraintType.MS, ActivityConstraintType.SOOA, ActivityConstraintType.MF, ActivityConstraintType.FOOA, ActivityConstraintType.ALAP };

    /// <summary>
    /// The existing activities ordered so that each comes after its existing predecessors (ties by
    /// id), or null when the relationships form a loop.
    /// </summary>
    private static int[] topologicalOrder(bool[] exists, Types.UnifiedRelationship[] relationships, bool[] relationshipExists, int[] predsOffsets, int[] relationshipsByPredecessor, int[] succsOffsets)
    {
        // The counts hold each activity's existing incoming relationships; absent activities have
        // none. The ready set is a SortedSet, so the smallest ready id goes first and the order is
        // deterministic. For example, with 0→2 and 1→2 the order is 0, 1, then 2.
        int activityCount = exists.Length;
        var remaining = new int[activityCount];
        int existing = 0;
        for (int u = 0; u < activityCount; u++)
        {
            if (exists[u])
            {
                existing++;
            }
            for (int r = predsOffsets[u]; r < predsOffsets[u + 1]; r++)
            {
                if (relationshipExists[r])
                {
                    remaining[u]++;
                }
            }
        }
        var ready = new SortedSet<int>();
        for (int u = 0; u < activityCount; u++)
        {
            if (exists[u] && remaining[u] == 0)
            {
                ready.Add(u);
            }
        }
        var order = new List<int>(existing);
        while (ready.Count > 0)
        {
            int u = ready.Min;
            ready.Remove(u);
            order.Add(u);
            // The range indexes relationshipsByPredecessor, which maps each position to a
            // relationship id.
            for (int k = succsOffsets[u]; k < succsOffsets[u + 1]; k++)
            {
                int r = relationshipsByPredecessor[k];
                if (relationshipExists[r] && --remaining[relationships[r].successor] == 0)
                {
                    ready.Add(relationships[r].successor);
                }
            }
        }
        // Activities on or behind a loop never reach zero, so the order comes out short of the
        // count of existing activities.
        return order.Count == existing ? order.ToArray() : null;
    }

    /// <summary>The earliest date that the schedules hold, from which dates are counted in minutes.</summary>
    private static DateTime earliestDate(XerSchedule[] schedules)
    {
        // DataDate is always counted, while PlanStart and the activity dates count only when
        // present. With no schedules the result stays DateTime.MaxValue.
        DateTime earliest = DateTime.MaxValue;
        void take(FSharpValueOption<DateTime> date)
        {
            if (date.IsSome && date.Value < earliest)
            {
                earliest = date.Value;
            }
        }
        foreach (XerSchedule schedule in schedules)
        {
            take(FSharpValueOption<DateTime>.NewValueSome(schedule.Project.DataDate));
            take(schedule.Project.PlanStart);
            foreach (XerActivity activity in schedule.Activities)
            {
                take(activity.Activity.ActualStart);
                take(activity.Activity.ActualFinish);
                take(activity.ConstraintDate);
                take(activity.SuspendDate);
                take(activity.ResumeDate);
                take(activity.ExternalEarlyStart);
                take(activity.EarlyStart);
            }
        }
        return earliest;
    }

    /// <summary>The name of the unified 24-hour calendar (id 0).</summary>
    internal const string calendar24HourName = "24 Hour";

    /// <summary>Every day worked from midnight to midnight.</summary>
    internal static Drarotro.Calendar createCalendar24Hour()
    {
        // Each weekday gets one shift from zero to a full day, with no exceptions and 24 hours per
        // day.
        var shifts = new WorkShift[7][];
        for (int d = 0; d < 7; d++)
        {
            shifts[d] = new[] { new WorkShift(TimeSpan.Zero, TimeSpan.FromDays(1)) };
        }
        return new Drarotro.Calendar(shifts, new CalendarException[0], new TimeConversionFactors(24.0));
    }

    /// <summary>A text that two calendars share exactly when they define the same working time.</summary>
    internal static string calendarSignature(Drarotro.Calendar calendar)
    {
        // The signature holds the hours per day written with "R" in the invariant culture, then
        // each standard day's shifts, then each exception's date ticks and shifts. The order of
        // the input matters, so the same shifts listed in another order give another signature and
        // another version.
        var text = new StringBuilder();
        text.Append(calendar.ConversionFactors.HoursPerDay.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        foreach (WorkShift[] day in calendar.StandardShifts)
        {
            text.Append('|');
            appendShifts(text, day);
        }
        foreach (CalendarException exception in calendar.Exceptions)
        {
            text.Append('|').Append(exception.Date.Ticks).Append(':');
            appendShifts(text, exception.Shifts);
        }
        return text.ToString();
    }

    /// <summary>
    /// Each shift is written as its start and finish ticks followed by a comma; for example, 8:00
    /// to 12:00 gives "288000000000-432000000000,". A day with no shifts adds nothing after its
    /// separator.
    /// </summary>
    private static void appendShifts(StringBuilder text, WorkShift[] shifts)
    {
        foreach (WorkShift shift in shifts)
        {
            text.Append(shift.Start.Ticks).Append('-').Append(shift.Finish.Ticks).Append(',');
        }
    }
}
