using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Da.Shared;
using Drarotro;
using Drarotro.Scheduling;
using Microsoft.FSharp.Core;
using static Da.Arrows.Core;
using static ScheduleCaching;

namespace Da.Views
{
    /// <summary>A controller that the views bind to: it raises PropertyChanged when it shows something new.</summary>
    public abstract class ViewController : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>The schedule as of a snapshot: its data date, project finish and activity counts.</summary>
    [Serializable]
    public sealed class ScheduleInfoValues
    {
        public ScheduleInfoValues(DateTime dataDate, DateTime projectFinish, int activitiesCount, int criticalCount)
        {
            this.dataDate = dataDate;
            this.projectFinish = projectFinish;
            this.activitiesCount = activitiesCount;
            this.criticalCount = criticalCount;
        }

        public DateTime dataDate { get; }
        public DateTime projectFinish { get; }
        public int activitiesCount { get; }
        public int criticalCount { get; }
    }

    /// <summary>The project finish of each snapshot, in order.</summary>
    [Serializable]
    public sealed class ScheduleInfoTrends
    {
        public ScheduleInfoTrends(DateTime[] projectFinishes)
        {
            this.projectFinishes = projectFinishes;
        }

        public DateTime[] projectFinishes { get; }
    }

    /// <summary>The selected activity: its ID, name, dates, total float (8-hour days) and status.</summary>
    [Serializable]
    public sealed class SelectedActivityInfoValues
    {
        public SelectedActivityInfoValues(string code, string name, DateTime start, DateTime finish, double totalFloatDays, ActivityStatus status)
        {
            this.code = code;
            this.name = name;
            this.start = start;
            this.finish = finish;
            this.totalFloatDays = totalFloatDays;
            this.status = status;
        }

        public string code { get; }
        public string name { get; }
        public DateTime start { get; }
        public DateTime finish { get; }
        public double totalFloatDays { get; }
        public ActivityStatus status { get; }
    }

    /// <summary>The selected activity's finish in each snapshot that has it (ValueNone where it is missing).</summary>
    [Serializable]
    public sealed class SelectedActivityInfoTrends
    {
        public SelectedActivityInfoTrends(FSharpValueOption<DateTime>[] finishes)
        {
            this.finishes = finishes;
        }

        public FSharpValueOption<DateTime>[] finishes { get; }
    }

    /// <summary>The selected WBS node: its name, how many activities it holds and their span.</summary>
    [Serializable]
    public sealed class SelectedWbsNodeInfoValues
    {
        public SelectedWbsNodeInfoValues(string name, int activitiesCount, DateTime start, DateTime finish)
        {
            this.name = name;
            this.activitiesCount = activitiesCount;
            this.start = start;
            this.finish = finish;
        }

        public string name { get; }
        public int activitiesCount { get; }
        public DateTime start { get; }
        public DateTime finish { get; }
    }

    /// <summary>
    /// A row of the Gantt table: its activity, its remaining early start and finish, its total
    /// float in 8-hour days, and its bar (its left and width in the chart's pixels).
    /// </summary>
    public sealed class GanttRow
    {
        public GanttRow(Gantt.GanttActivity activity, DateTime start, DateTime finish, double barLeft, double barWidth)
        {
            this.activity = activity;
            this.start = start;
            this.finish = finish;
            this.barLeft = barLeft;
            this.barWidth = barWidth;
        }

        public Gantt.GanttActivity activity { get; }
        public DateTime start { get; }
        public DateTime finish { get; }
        public double totalFloatDays => activity.totalFloat / 480.0;
        public double barLeft { get; }
        public double barWidth { get; }

        /// <summary>Rows of one activity are equal, so the table keeps its selected row when the rows are shown again.</summary>
        public override bool Equals(object obj) => obj is GanttRow other && other.activity.id == activity.id;

        public override int GetHashCode() => activity.id;
    }

    /// <summary>The Gantt table: the rows shown, the selected one and the options the control draws with.</summary>
    public sealed class GanttController : ViewController
    {
        /// <summary>The width of the bars' column (MainWindow.xaml draws its canvas this wide).</summary>
        public const double ChartWidth = 600.0;
        /// <summary>The width of a milestone's bar; the chart's span ends this short of its right edge, so a bar there shows.</summary>
        public const double MinBarWidth = 2.0;

        public IReadOnlyList<GanttRow> Rows { get; private set; } = new GanttRow[0];
        /// <summary>The dates at the chart's left and right edges.</summary>
        public DateTime ChartStart { get; private set; }
        public DateTime ChartFinish { get; private set; }
        public int SelectedIndex { get; private set; } = -1;
        public bool ShowExceptionLines { get; private set; }
        public bool IsLocked { get; private set; }
        /// <summary>The row the control scrolls (or zooms, ZoomToBar) to; -1 for none.</summary>
        public int FocusedIndex { get; private set; } = -1;
        public ActivityFocusBehavior FocusBehavior { get; private set; } = ActivityFocusBehavior.ScrollToRow;

        /// <summary>Shows the rows, each with its bar over the chart's span (Gantt.chartSpan).</summary>
        public void Show(Gantt.GanttViewState state, DateTime baseDate)
        {
            Tuple<int, int> span = Gantt.chartSpan(state);
            double scale = (ChartWidth - MinBarWidth) / (span.Item2 - span.Item1);
            Rows = state.rows.Select(i => state.activities[i]).Select(a => new GanttRow(a, baseDate.AddMinutes(a.remainingEarlyStart), baseDate.AddMinutes(a.remainingEarlyFinish),
                (a.remainingEarlyStart - span.Item1) * scale, Math.Max(MinBarWidth, (a.remainingEarlyFinish - a.remainingEarlyStart) * scale))).ToArray();
            ChartStart = baseDate.AddMinutes(span.Item1);
            ChartFinish = baseDate.AddMinutes(span.Item2);
            SelectedIndex = state.selectedRow.IsSome ? state.selectedRow.Value : -1;
            ShowExceptionLines = state.showExceptionLines;
            IsLocked = state.isLocked;
            FocusedIndex = state.focusedActivity.IsSome ? Array.FindIndex(state.rows, i => state.activities[i].id == state.focusedActivity.Value) : -1;
            FocusBehavior = state.focusBehavior;
            Changed(null);
        }
    }

    public sealed class ScheduleDetailsController : ViewController
    {
        public ScheduleInfoValues Info { get; private set; }
        public ScheduleInfoTrends Trends { get; private set; }

        public void Show(ScheduleInfoValues info, ScheduleInfoTrends trends)
        {
            Info = info;
            Trends = trends;
            Changed(null);
        }
    }

    public sealed class SelectedActivityDetailsController : ViewController
    {
        public SelectedActivityInfoValues Info { get; private set; }
        public SelectedActivityInfoTrends Trends { get; private set; }
        public GanttSubView SubView { get; private set; } = GanttSubView.Details;

        public void Show(SelectedActivityInfoValues info, SelectedActivityInfoTrends trends, GanttSubView subView)
        {
            Info = info;
            Trends = trends;
            SubView = subView;
            Changed(null);
        }
    }

    public sealed class SelectedWbsNodeDetailsController : ViewController
    {
    }
}

namespace Da
{
    using Da.Views;

    public static partial class Gantt
    {
        private static DateTime dateOf(DateTime baseDate, int minutes) => baseDate.AddMinutes(minutes);

        /// <summary>
        /// The span the Gantt's bars are drawn over (minutes from the base date): the dataset's,
        /// from its first start to its last finish (at least a day), the same whichever rows are
        /// shown; while the activity the Gantt was sent to with ZoomToBar is the selected one, that
        /// activity's bar with half its length (at least half a day) either side.
        /// </summary>
        public static Tuple<int, int> chartSpan(GanttViewState state)
        {
            FSharpValueOption<GanttActivity> selected = state.selectedActivity;
            if (state.focusBehavior.IsZoomToBar && selected.IsSome && state.focusedActivity.IsSome && selected.Value.id == state.focusedActivity.Value)
            {
                int margin = Math.Max(1440, selected.Value.remainingEarlyFinish - selected.Value.remainingEarlyStart) / 2;
                return Tuple.Create(selected.Value.remainingEarlyStart - margin, selected.Value.remainingEarlyFinish + margin);
            }
            int start = state.activities.Length == 0 ? 0 : state.activities.Min(a => a.remainingEarlyStart);
            int finish = state.activities.Length == 0 ? 0 : state.activities.Max(a => a.remainingEarlyFinish);
            return Tuple.Create(start, Math.Max(finish, start + 1440));
        }

        public partial class ScheduleDetailsManager
        {
            public ScheduleDetailsManager(ScheduleInputsOutputsCache inputsOutputsCache, ScheduleDetailsController controller)
            {
                this.inputsOutputsCache = inputsOutputsCache;
                this.controller = controller;
            }

            /// <summary>
            /// Shows the schedule of the snapshot the simulation pointer is in (the last snapshot
            /// without one), and the project finish of every snapshot.
            /// </summary>
            public void Update(PartitionedDataset dataset, FSharpValueOption<Simulation.SimulationPtr> simulation)
            {
                partitionedDataset = FSharpValueOption<PartitionedDataset>.NewValueSome(dataset);
                simEventPtr = simulation;
                Customization.CustomizedSnapshot[] snapshots = dataset.scheduleData.snapshots.rawArrayUnsafe;
                DateTime baseDate = dataset.scheduleData.baseDate;
                int shown = simulation.IsSome ? Math.Min(simulation.Value.periodIdx, snapshots.Length - 1) : snapshots.Length - 1;
                var finishes = new DateTime[snapshots.Length];
                for (int s = 0; s < snapshots.Length; s++)
                {
                    finishes[s] = dateOf(baseDate, inputsOutputsCache.getOutputs(snapshots[s].snapshotIdx).forwardPass.projectFinish);
                }
                var outputs = inputsOutputsCache.getOutputs(snapshots[shown].snapshotIdx);
                int[] floats = outputs.backwardPass.actFinishTotalFloats.rawArrayUnsafe;
                ActivityStatus[] statuses = outputs.forwardPass.actStatuses.rawArrayUnsafe;
                int[] starts = outputs.forwardPass.actRemEarlyStarts.rawArrayUnsafe;
                int count = 0;
                int critical = 0;
                for (int a = 0; a < starts.Length; a++)
                {
                    if (starts[a] == int.MaxValue)
                    {
                        continue;
                    }
                    count++;
                    if (statuses[a] != ActivityStatus.Completed && floats[a] <= 0)
                    {
                        critical++;
                    }
                }
                currentInfo = new ScheduleInfoValues(dateOf(baseDate, snapshots[shown].scheduleInputs.dataDate), finishes[shown], count, critical);
                currentTrends = new ScheduleInfoTrends(finishes);
                controller.Show(currentInfo, currentTrends);
            }
        }

        public partial class SelectedActivityDetailsManager
        {
            public SelectedActivityDetailsManager(ScheduleInputsOutputsCache inputsOutputsCache, SelectedActivityDetailsController controller)
            {
                this.inputsOutputsCache = inputsOutputsCache;
                this.controller = controller;
            }

            /// <summary>Shows the activity as of the last snapshot, and its finish in each snapshot.</summary>
            public void Update(PartitionedDataset dataset, FSharpValueOption<Simulation.SimulationPtr> simulation, GanttActivity activity, GanttSubView subView)
            {
                partitionedDataset = FSharpValueOption<PartitionedDataset>.NewValueSome(dataset);
                simEventPtr = simulation;
                DateTime baseDate = dataset.scheduleData.baseDate;
                Customization.CustomizedSnapshot[] snapshots = dataset.scheduleData.snapshots.rawArrayUnsafe;
                var finishes = new FSharpValueOption<DateTime>[snapshots.Length];
                for (int s = 0; s < snapshots.Length; s++)
                {
                    int finish = inputsOutputsCache.getOutputs(snapshots[s].snapshotIdx).forwardPass.actRemEarlyFinishes.rawArrayUnsafe[activity.id];
                    finishes[s] = finish == int.MaxValue ? FSharpValueOption<DateTime>.ValueNone : FSharpValueOption<DateTime>.NewValueSome(dateOf(baseDate, finish));
                }
                currentInfo = new SelectedActivityInfoValues(activity.code, activity.name, dateOf(baseDate, activity.remainingEarlyStart), dateOf(baseDate, activity.remainingEarlyFinish), activity.totalFloat / 480.0, activity.status);
                currentTrends = new SelectedActivityInfoTrends(finishes);
                controller.Show(currentInfo, currentTrends, subView);
            }
        }
    }
}
