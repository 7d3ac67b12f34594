/*
 * Builds the Gantt's view of a loaded dataset and the export dialog's view model. createActivities
 * walks the snapshots from last to first and takes each activity from the latest snapshot that has
 * it, with status, dates and float read from the cache's schedule outputs for that snapshot.
 * createViewState wraps those activities in a GanttViewState whose rows come from computeRows,
 * which filters, groups and sorts indexes into the activities array. Later changes go through
 * With, which computes the rows again only when a sort, grouping or filter option is passed, and
 * through WithRows, which moves the selection to the new position of the same activity. ExportVM
 * holds the export path, and its BrowseExportPathCommand replaces that path with the file picked
 * in a save dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Da.Shared;
using Da.Views;
using Drarotro;
using Drarotro.Scheduling;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Da.Arrows.Core;
using static ScheduleCaching;

namespace Da
{
    public static partial class Gantt
    {
        /// <summary>
        /// One activity as the Gantt shows it, from the last snapshot that has it: dates are those
        /// of that snapshot's schedule (remaining early start and finish, minutes from the base
        /// date), totalFloat in working minutes.
        /// </summary>
        [Serializable]
        public sealed class GanttActivity
        {
            public GanttActivity(int id, string code, string name, ActivityType activityType, ActivityStatus status, int remainingEarlyStart, int remainingEarlyFinish, int totalFloat, int topoOrdinal, int wbsNode)
            {
                this.id = id;
                this.code = code;
                this.name = name;
                this.activityType = activityType;
                this.status = status;
                this.remainingEarlyStart = remainingEarlyStart;
                this.remainingEarlyFinish = remainingEarlyFinish;
                this.totalFloat = totalFloat;
                this.topoOrdinal = topoOrdinal;
                this.wbsNode = wbsNode;
            }

            public int id { get; }
            public string code { get; }
            public string name { get; }
            public ActivityType activityType { get; }
            public ActivityStatus status { get; }
            public int remainingEarlyStart { get; }
            public int remainingEarlyFinish { get; }
            public int totalFloat { get; }
            public int topoOrdinal { get; }
            public int wbsNode { get; }

            /// <summary>
            /// Both start and finish milestones count; every other activity type is treated as a
            /// plain activity.
            /// </summary>
            public bool isMilestone => activityType == ActivityType.StartMilestone || activityType == ActivityType.FinishMilestone;
        }

        /// <summary>
        /// The Gantt's state over a dataset: its activities and the rows shown (indexes into
        /// activities, filtered, grouped and sorted), the selected row and sub-view, the options
        /// (each kept in the settings) and the pickers of the filter dialog.
        /// </summary>
        [Serializable]
        public sealed class GanttViewState
        {
            public GanttViewState(GanttActivity[] activities, int[] rows, FSharpValueOption<int> selectedRow, GanttSubView subView, bool isLocked, ActivitySortField sortField, bool sortIsAscending, bool isGroupedByWbs, bool isFilteringEnabled, bool mustAllFiltersMatch, GanttFilter[] activeFilters, bool showExceptionLines, bool showDelayAnnotations, bool isActiveFilterSelected, bool isNoneActiveFilterSelected, int nearCriticalFloat, FSharpValueOption<int> focusedActivity, ActivityFocusBehavior focusBehavior)
            {
                this.activities = activities;
                this.rows = rows;
                this.selectedRow = selectedRow;
                this.subView = subView;
                this.isLocked = isLocked;
                this.sortField = sortField;
                this.sortIsAscending = sortIsAscending;
                this.isGroupedByWbs = isGroupedByWbs;
                this.isFilteringEnabled = isFilteringEnabled;
                this.mustAllFiltersMatch = mustAllFiltersMatch;
                this.activeFilters = activeFilters;
                this.showExceptionLines = showExceptionLines;
                this.showDelayAnnotations = showDelayAnnotations;
                this.isActiveFilterSelected = isActiveFilterSelected;
                this.isNoneActiveFilterSelected = isNoneActiveFilterSelected;
                this.nearCriticalFloat = nearCriticalFloat;
                this.focusedActivity = focusedActivity;
                this.focusBehavior = focusBehavior;
            }

            public GanttActivity[] activities { get; }
            public int[] rows { get; }
            public FSharpValueOption<int> selectedRow { get; }
            public GanttSubView subView { get; }
            public bool isLocked { get; }
            public ActivitySortField sortField { get; }
            public bool sortIsAscending { get; }
            public bool isGroupedByWbs { get; }
            public bool isFilteringEnabled { get; }
            public bool mustAllFiltersMatch { get; }
            public GanttFilter[] activeFilters { get; }
            public bool showExceptionLines { get; }
            public bool showDelayAnnotations { get; }
            public bool isActiveFilterSelected { get; }
            public bool isNoneActiveFilterSelected { get; }
            /// <summary>The total float (working minutes) up to which an activity is near-critical.</summary>
            public int nearCriticalFloat { get; }
            /// <summary>The activity the Gantt was asked to go to, and how.</summary>
            public FSharpValueOption<int> focusedActivity { get; }
            public ActivityFocusBehavior focusBehavior { get; }

            /// <summary>The activity of the selected row.</summary>
            public FSharpValueOption<GanttActivity> selectedActivity =>
                selectedRow.IsSome && selectedRow.Value < rows.Length
                    ? FSharpValueOption<GanttActivity>.NewValueSome(activities[rows[selectedRow.Value]])
                    : FSharpValueOption<GanttActivity>.ValueNone;

            /// <summary>A copy; the rows are computed again when an option they follow is given.</summary>
            public GanttViewState With(
                FSharpValueOption<int>? selectedRow = null, GanttSubView subView = null, bool? isLocked = null, ActivitySortField sortField = null,
                bool? sortIsAscending = null, bool? isGroupedByWbs = null, bool? isFilteringEnabled = null, bool? mustAllFiltersMatch = null,
                GanttFilter[] activeFilters = null, bool? showExceptionLines = null, bool? showDelayAnnotations = null, bool? isActiveFilterSelected = null,
                bool? isNoneActiveFilterSelected = null, FSharpValueOption<int>? focusedActivity = null, ActivityFocusBehavior focusBehavior = null)
            {
                // nearCriticalFloat has no parameter here, so it is always kept. selectedRow is a
                // nullable option: null keeps the current selection, while an explicit ValueNone
                // clears it.
                var state = new GanttViewState(activities, rows, selectedRow ?? this.selectedRow, subView ?? this.subView, isLocked ?? this.isLocked,
                    sortField ?? this.sortField, sortIsAscending ?? this.sortIsAscending, isGroupedByWbs ?? this.isGroupedByWbs,
                    isFilteringEnabled ?? this.isFilteringEnabled, mustAllFiltersMatch ?? this.mustAllFiltersMatch, activeFilters ?? this.activeFilters,
                    showExceptionLines ?? this.showExceptionLines, showDelayAnnotations ?? this.showDelayAnnotations,
                    isActiveFilterSelected ?? this.isActiveFilterSelected, isNoneActiveFilterSelected ?? this.isNoneActiveFilterSelected,
                    nearCriticalFloat, focusedActivity ?? this.focusedActivity, focusBehavior ?? this.focusBehavior);
                // Only these six options can change which rows are shown or their order. Changes
                // to the selection, sub-view, lock, display flags, filter pickers or focus reuse
                // the current rows.
                bool rowsChange = sortField != null || sortIsAscending != null || isGroupedByWbs != null || isFilteringEnabled != null
                    || mustAllFiltersMatch != null || activeFilters != null;
                // The new state still holds the old rows, so WithRows can map the selected index
                // from the old rows to the new ones. For example, rows [4, 2, 7] with selection 1
                // (activity 2) and new rows [2, 7] give selection 0.
                return state.WithRows(rowsChange ? computeRows(state) : rows);
            }

            /// <summary>
            /// The same state over other rows; the selection follows its activity, or goes when the
            /// activity is no longer shown.
            /// </summary>
            public GanttViewState WithRows(int[] newRows)
            {
                FSharpValueOption<int> selection = FSharpValueOption<int>.ValueNone;
                // The selected index is resolved against the current rows, because it is an index
                // into rows and not into activities.
                if (selectedRow.IsSome && selectedRow.Value < rows.Length)
                {
                    // Array.IndexOf is a linear search. It is exact because each activity index
                    // appears at most once in rows.
                    int row = Array.IndexOf(newRows, rows[selectedRow.Value]);
                    // A negative result means the activity was filtered out, so the selection
                    // stays ValueNone.
                    if (row >= 0)
                    {
                        selection = FSharpValueOption<int>.NewValueSome(row);
                    }
                }
                return new GanttViewState(activities, newRows, selection, subView, isLocked, sortField, sortIsAscending, isGroupedByWbs,
                    isFilteringEnabled, mustAllFiltersMatch, activeFilters, showExceptionLines, showDelayAnnotations,
                    isActiveFilterSelected, isNoneActiveFilterSelected, nearCriticalFloat, focusedActivity, focusBehavior);
            }
        }

        /// <summary>Whether an activity passes a filter.</summary>
        public static bool matchesFilter(GanttFilter filter, GanttActivity activity, int nearCriticalFloat)
        {
            switch (filter.Tag)
            {
                case GanttFilter.Tags.Critical:
                    // Any total float at or below zero counts, so activities with negative float
                    // are critical too. Completed activities never are.
                    return activity.status != ActivityStatus.Completed && activity.totalFloat <= 0;
                case GanttFilter.Tags.NearCritical:
                    // This range starts just above zero, so no activity is both critical and
                    // near-critical. With nearCriticalFloat 2400, a float of 480 passes and a
                    // float of 0 does not. A nearCriticalFloat of zero or less lets no activity
                    // through.
                    return activity.status != ActivityStatus.Completed && activity.totalFloat > 0 && activity.totalFloat <= nearCriticalFloat;
                case GanttFilter.Tags.NotStarted:
                    return activity.status == ActivityStatus.NotStarted;
                case GanttFilter.Tags.InProgress:
                    return activity.status == ActivityStatus.InProgress;
                case GanttFilter.Tags.Completed:
                    return activity.status == ActivityStatus.Completed;
                default:
                    // Every tag not matched above is treated as the milestone filter.
                    return activity.isMilestone;
            }
        }

        /// <summary>
        /// Gives the numeric key for the sort fields that have one. computeRows sorts by activity
        /// ID through the code text and never calls this for that field.
        /// </summary>
        private static int sortKey(ActivitySortField field, GanttActivity activity)
        {
            switch (field.Tag)
            {
                case ActivitySortField.Tags.TopoOrdinal:
                    return activity.topoOrdinal;
                case ActivitySortField.Tags.RemainingEarlyStart:
                    return activity.remainingEarlyStart;
                case ActivitySortField.Tags.RemainingEarlyFinish:
                    return activity.remainingEarlyFinish;
                default:
                    // Any other field gives 0 for every activity, so all compare equal and the
                    // code tie-break alone decides the order.
                    return 0;
            }
        }

        /// <summary>
        /// The rows the options give: the activities that pass the active filters (all of them or
        /// any, when filtering is on and a filter is active), grouped by WBS node when asked, sorted
        /// by the sort field (activity ID by its text), ties by activity ID.
        /// </summary>
        public static int[] computeRows(GanttViewState state)
        {
            // Rows start as every index into activities. The Where below is lazy and is only
            // evaluated by ToArray.
            IEnumerable<int> rows = Enumerable.Range(0, state.activities.Length);
            // When filtering is off, or no filter is active, every activity is shown.
            if (state.isFilteringEnabled && state.activeFilters.Length > 0)
            {
                // mustAllFiltersMatch picks AND (All) or OR (Any) over the active filters.
                rows = rows.Where(i => state.mustAllFiltersMatch
                    ? state.activeFilters.All(f => matchesFilter(f, state.activities[i], state.nearCriticalFloat))
                    : state.activeFilters.Any(f => matchesFilter(f, state.activities[i], state.nearCriticalFloat)));
            }
            Comparison<int> bySortField = (a, b) =>
            {
                GanttActivity x = state.activities[a];
                GanttActivity y = state.activities[b];
                // Codes are compared ordinally, by character value, so "A10" sorts before "A2".
                int order = state.sortField.IsActivityId
                    ? string.CompareOrdinal(x.code, y.code)
                    : sortKey(state.sortField, x).CompareTo(sortKey(state.sortField, y));
                // Descending reverses only the field comparison. The code tie-break stays
                // ascending.
                if (!state.sortIsAscending)
                {
                    order = -order;
                }
                // Activities with equal codes and equal keys compare as 0. Array.Sort is not
                // stable, so their order is unspecified.
                return order != 0 ? order : string.CompareOrdinal(x.code, y.code);
            };
            int[] sorted = rows.ToArray();
            // Grouping sorts by WBS node ascending first, whatever the sort direction, and then
            // applies the field order within each node.
            Comparison<int> comparison = state.isGroupedByWbs
                ? (a, b) => { int group = state.activities[a].wbsNode.CompareTo(state.activities[b].wbsNode); return group != 0 ? group : bySortField(a, b); }
                : bySortField;
            Array.Sort(sorted, comparison);
            return sorted;
        }

        /// <summary>
        /// The dataset's activities as of the last snapshot that has each one, scheduled by the
        /// engine (the cache's outputs of that snapshot).
        /// </summary>
        public static GanttActivity[] createActivities(LoadedDataset dataset, ScheduleInputsOutputsCache cache)
        {
            // The array is indexed by unified activity ID, so every ID in a snapshot must be below
            // activitiesCount.
            int count = dataset.unifiedSchedule.counts.activitiesCount;
            var activities = new GanttActivity[count];
            Schedule[] schedules = dataset.schedules.rawArrayUnsafe;
            // Snapshots are walked from last to first, so the first write for an ID comes from the
            // latest snapshot that has it.
            for (int s = schedules.Length - 1; s >= 0; s--)
            {
                ScheduleInputs<Types.UnifiedCalendarVersion> inputs = dataset.scheduleInputs.rawArrayUnsafe[s];
                ScheduleCalculationOutputs outputs = cache.getOutputs(s);
                // Maps each ID to its position in this snapshot's topological order, for the
                // TopoOrdinal sort.
                int[] topoOrder = inputs.topoSortedActivityIds;
                var topoOrdinals = new Dictionary<int, int>();
                for (int k = 0; k < topoOrder.Length; k++)
                {
                    topoOrdinals[topoOrder[k]] = k;
                }
                Activity[] snapshotActivities = schedules[s].Activities.rawArrayUnsafe;
                // ids runs parallel to snapshotActivities: ids[a] is the unified ID of the a-th
                // activity of the snapshot.
                int[] ids = schedules[s].ActivityIds.rawArrayUnsafe;
                for (int a = 0; a < snapshotActivities.Length; a++)
                {
                    int id = ids[a];
                    // This activity was already taken from a later snapshot.
                    if (activities[id] != null)
                    {
                        continue;
                    }
                    Activity activity = snapshotActivities[a];
                    // The name, code and type come from the snapshot's own activity record. The
                    // schedule arrays are indexed by unified ID, not by the snapshot position a.
                    activities[id] = new GanttActivity(
                        id, activity.Code, activity.Name, activity.ActivityType,
                        outputs.forwardPass.actStatuses.rawArrayUnsafe[id],
                        outputs.forwardPass.actRemEarlyStarts.rawArrayUnsafe[id],
                        outputs.forwardPass.actRemEarlyFinishes.rawArrayUnsafe[id],
                        outputs.backwardPass.actFinishTotalFloats.rawArrayUnsafe[id],
                        topoOrdinals.TryGetValue(id, out int ordinal) ? ordinal : int.MaxValue,
                        inputs.activityWbsNodes.rawArrayUnsafe[id]);
                }
            }
            // IDs that no snapshot has are dropped. This compacts the array, so positions in the
            // result no longer equal GanttActivity.id.
            return activities.Where(a => a != null).ToArray();
        }

        /// <summary>The Gantt of a dataset with the options given, sorted and filtered.</summary>
        public static GanttViewState createViewState(GanttActivity[] activities, ActivitySortField sortField, bool sortIsAscending, bool isGroupedByWbs, bool isFilteringEnabled, bool mustAllFiltersMatch, GanttFilter[] activeFilters, bool showExceptionLines, bool showDelayAnnotations, int nearCriticalFloat)
        {
            // The state starts with no rows and no selection, so WithRows only installs the
            // computed rows. It opens on the Details sub-view, unlocked, with no focused activity,
            // focus behavior ZoomToBar and neither filter picker selected.
            var state = new GanttViewState(activities, new int[0], FSharpValueOption<int>.ValueNone, GanttSubView.Details, false, sortField, sortIsAscending,
                isGroupedByWbs, isFilteringEnabled, mustAllFiltersMatch, activeFilters, showExceptionLines, showDelayAnnotations, false, false,
                nearCriticalFloat, FSharpValueOption<int>.ValueNone, ActivityFocusBehavior.ZoomToBar);
            return state.WithRows(computeRows(state));
        }

        /// <summary>
        /// The export dialog: the file to write, with a Browse command that picks it.
        /// </summary>
        public sealed class ExportVM : INotifyPropertyChanged
        {
            private string path;

            public ExportVM(string title, string path)
            {
                this.Title = title;
                this.path = path;
                // The command keeps this view model so that Execute can read the title and path
                // and write the picked path back.
                this.BrowseCommand = new BrowseExportPathCommand(this);
            }

            public event PropertyChangedEventHandler PropertyChanged;

            public string Title { get; }

            public string Path
            {
                get => path;
                // PropertyChanged is raised on every set, even when the value is unchanged, so
                // bound views always refresh.
                set { path = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Path))); }
            }

            public ICommand BrowseCommand { get; }
        }

        public partial class BrowseExportPathCommand
        {
            public BrowseExportPathCommand(ExportVM vm)
            {
                this.vm = vm;
                this.canExecuteChangedEvent = new FSharpEvent<EventHandler, EventArgs>();
            }

            /// <summary>
            /// Subscriptions are forwarded to an F# event held by the command.
            /// </summary>
            public event EventHandler CanExecuteChanged
            {
                add => canExecuteChangedEvent.Publish.AddHandler(value);
                remove => canExecuteChangedEvent.Publish.RemoveHandler(value);
            }

            /// <summary>
            /// Browse is always available.
            /// </summary>
            public bool CanExecute(object parameter) => true;

            /// <summary>Asks where to write the workbook, starting from the path the dialog holds.</summary>
            public void Execute(object parameter)
            {
                // The dialog opens at the current path, with the view model's title.
                FSharpValueOption<string> path = WpfDialogs.askSaveFile(vm.Title, vm.Path);
                // When the dialog gives no path, the current path is kept.
                if (path.IsSome)
                {
                    vm.Path = path.Value;
                }
            }
        }
    }
}
