/*
 * Shared plumbing of the update loop plus the handlers that are not Gantt-specific. noCmd,
 * datasetOf, withDataset and withReport return a changed copy of the model. The settings helpers
 * read and write global settings with fallbacks. createDatasetModel turns a calculation's results
 * into the dataset model: WBS tree, Gantt, network callouts, report, histograms and timeline. It
 * is used both after a first calculation and after a recalculation over another scheme. Many
 * handlers also push state into controllers or write settings before returning the new model.
 * Every handler that calls datasetOf needs a loaded dataset, which ifDatasetExists checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Annotations;
using Da.Arrows.View;
using Da.Report;
using Da.Shared;
using Da.Views;
using Drarotro.Scheduling;
using Drarotro.Xer;
using Elmish;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using WbsTrees;
using static Da.Arrows.Core;
using DatasetModelG = Da.Program.DatasetModel<Da.Gantt.GanttViewState>;
using MsgCmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Da.Program.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;

namespace Da
{
    /// <summary>The jobs that update hands on: the dataset's start, selection, find, screens, report and the arrows view.</summary>
    public static partial class Program
    {
        /// <summary>The dispatch of the running loop, which the start hands over once the loop runs.</summary>
        internal static FSharpFunc<Msg, Unit> programDispatch;

        /// <summary>
        /// The dispatch that the dataset screen's update is given (its dialogs send their close
        /// messages through it): each message goes back into the loop as Msg.DatasetManagement.
        /// </summary>
        internal static FSharpFunc<DatasetManagement.Msg, Unit> datasetManagementDispatch { get; } =
            FuncConvert.FromAction<DatasetManagement.Msg>(msg => programDispatch?.Invoke(Msg.NewDatasetManagement(msg)));

        /// <summary>
        /// An empty command list, so the loop starts no follow-up messages.
        /// </summary>
        private static Tuple<Model, MsgCmd> noCmd(Model model) => Tuple.Create(model, MsgCmd.Empty);

        /// <summary>f() when a dataset is loaded, else the model unchanged and no command.</summary>
        public static Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>> ifDatasetExists<TMsg>(Func<Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>>> f, Model model)
        {
            // f runs only when a dataset is loaded, so the handlers it wraps can call datasetOf.
            return model.ReferenceDatasetAnalysis.IsSome ? f() : Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>.Empty);
        }

        /// <summary>
        /// Requires ReferenceDatasetAnalysis to be Some.
        /// </summary>
        private static DatasetModelG datasetOf(Model model) => model.ReferenceDatasetAnalysis.Value;

        /// <summary>
        /// Always stores Some; all other model fields stay as they were.
        /// </summary>
        private static Model withDataset(Model model, DatasetModelG dataset) =>
            model.With(referenceDatasetAnalysis: FSharpValueOption<DatasetModelG>.NewValueSome(dataset));

        /// <summary>
        /// Applies change to the dataset's report view and stores the dataset back.
        /// </summary>
        private static Model withReport(Model model, Func<ReportViewState, ReportViewState> change)
        {
            DatasetModelG dataset = datasetOf(model);
            return withDataset(model, dataset.With(reportView: change(dataset.reportView)));
        }

        /// <summary>Whether the exception, or any exception inside it, is the simulation's hang.</summary>
        public static bool exceptionChainContainsHangException(Exception exception)
        {
            // A null inner exception ends the recursion at the bottom of the chain.
            if (exception == null)
            {
                return false;
            }
            if (exception is Simulation.HungSimulation)
            {
                return true;
            }
            // Every inner exception of an aggregate is searched, not only its first, which is the
            // one InnerException gives. For example, an aggregate holding an IOException whose
            // inner exception is a HungSimulation returns true.
            if (exception is AggregateException aggregate && aggregate.InnerExceptions.Any(exceptionChainContainsHangException))
            {
                return true;
            }
            // Otherwise the search continues down the single inner-exception chain.
            return exceptionChainContainsHangException(exception.InnerException);
        }

        /// <summary>Shows the calculation's progress in the progress dialog.</summary>
        public static void OnDelayCalcProgress(Model model, DelayCalculation.CalculationProgress progress)
        {
            // Only the progress dialog's controller changes; the model stays as it is.
            calculationProgress.Show(progress);
        }

        /// <summary>
        /// The delay calculation of the dataset the dataset screen loaded, with the model's partition
        /// scheme and the default analysis settings, as a session of the model's CurrentCalculation.
        /// </summary>
        public static FSharpAsync<Types.Cancellable<Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, ArrowsAnalysisResults>>> calculateSchedule(Types.ApplicationContext appCtx, Services services, Model model, DatasetManagement.OpenProjectModel dMgmtModel, DatasetManagement.StoredDataset storedDataset, ScheduleCaching.LoadedDataset dataset, IProgress<DelayCalculation.CalculationProgress> progress)
        {
            // The calculation uses the model's partition scheme and the default parameters. It
            // runs as a session of CurrentCalculation, so cancelling that session cancels it.
            return services.calculate(model.CurrentCalculation, model.PartitionScheme, Simulation.defaultParameters, dataset, progress);
        }

        // ---------------------------------------------------------------------------------------
        // Settings

        private static T readSetting<T>(Types.ApplicationContext appCtx, string key, Func<string, FSharpValueOption<T>> parse, T fallback)
        {
            FSharpOption<string> text = Database.tryReadGlobalSetting(appCtx.Configuration, key);
            // A missing key comes back as a null option, which is F#'s None, and gives the
            // fallback.
            if (text == null)
            {
                return fallback;
            }
            // A stored value that does not parse also gives the fallback.
            FSharpValueOption<T> value = parse(text.Value);
            return value.IsSome ? value.Value : fallback;
        }

        /// <summary>
        /// The stored text is matched against the cases in all.
        /// </summary>
        private static T readCase<T>(Types.ApplicationContext appCtx, string key, T[] all, T fallback) =>
            readSetting(appCtx, key, text => Serialization.Case.deserialize(text, all), fallback);

        private static bool readFlag(Types.ApplicationContext appCtx, string key, bool fallback) =>
            readSetting(appCtx, key, Serialization.Flag.deserialize, fallback);

        /// <summary>
        /// The union case is passed as an object, so any union's case can be saved under a key.
        /// </summary>
        private static void writeCase(Types.ApplicationContext appCtx, string key, object unionCase) =>
            Database.tryWriteGlobalSetting(appCtx.Configuration, key, Serialization.Case.serialize(unionCase));

        private static void writeFlag(Types.ApplicationContext appCtx, string key, bool flag) =>
            Database.tryWriteGlobalSetting(appCtx.Configuration, key, Serialization.Flag.serialize(flag));

        // ---------------------------------------------------------------------------------------
        // The calculated dataset

        /// <summary>The near-critical threshold (8-hour days) of simulation parameters.</summary>
        private static double nearCriticalDays(Simulation.SimulationParameters parameters) => parameters.nearCriticalFloat / 480.0;

        /// <summary>
        /// The reference views: the WBS tree, the constraints and calendars of the last snapshot,
        /// the years of the data dates and the activities.
        /// </summary>
        public static DatasetViews createDatasetViews(ScheduleCaching.LoadedDataset dataset, FSharpSet<int> openNodes)
        {
            // Activity views of the whole dataset, indexed by unified activity id; the constraints
            // below look them up by id.
            ActivityViews activities = ScheduleElementViewsModule.create(dataset).activities;
            // The tree, the constraints and the calendars' inputs all come from the last snapshot.
            int last = dataset.schedules.rawArrayUnsafe.Length - 1;
            ScheduleCaching.Schedule lastSchedule = dataset.schedules.rawArrayUnsafe[last];
            ScheduleInputs<Types.UnifiedCalendarVersion> inputs = dataset.scheduleInputs.rawArrayUnsafe[last];
            // The WBS tree of the last snapshot: each node (by its unified id, as the Gantt groups
            // them) under its parent, each activity under its node. The root is the project: its
            // node in the file, or one (id -1) over the nodes and activities that have no parent.
            XerWbsNode[] nodes = lastSchedule.WbsNodes.rawArrayUnsafe;
            // Maps each WBS id to its index in nodes. If an id is repeated, the last index wins.
            var wbsIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int w = 0; w < nodes.Length; w++)
            {
                wbsIndexes[nodes[w].WbsId] = w;
            }
            // Groups node indexes by parent index. A parent id that is not among the nodes gives
            // -1, so group -1 holds the top-level nodes.
            ILookup<int, int> childrenOf = Enumerable.Range(0, nodes.Length).ToLookup(w => wbsIndexes.TryGetValue(nodes[w].ParentWbsId, out int parent) ? parent : -1);
            // Groups activity ids by the index of their WBS node. Indexing the lookup with a
            // missing key yields an empty sequence, so childless nodes get empty arrays.
            ILookup<int, int> activitiesOf = Enumerable.Range(0, lastSchedule.ActivityIds.rawArrayUnsafe.Length).ToLookup(a => lastSchedule.ActivityWbsNodes.rawArrayUnsafe[a], a => lastSchedule.ActivityIds.rawArrayUnsafe[a]);
            // Local recursive builder. The name is passed in so the root can take the project's
            // name instead of its node's name.
            WbsNodeView node(int w, string name)
            {
                // Index -1 is the made-up root with id -1. Otherwise the unified node id at the
                // same index is used, and that id is looked up in openNodes.
                int id = w < 0 ? -1 : lastSchedule.WbsNodeIds.rawArrayUnsafe[w];
                return new WbsNodeView(id, name, activitiesOf[w].ToArray(), childrenOf[w].Select(c => node(c, nodes[c].Name)).ToArray(), openNodes.Contains(id));
            }
            // If exactly one node is at the top and no activity lies outside all nodes, that node
            // becomes the root under the project's name. For example, top nodes A and B, or an
            // activity with no node, give the made-up root -1 over them.
            WbsNodeView root = childrenOf[-1].Count() == 1 && !activitiesOf.Contains(-1)
                ? node(childrenOf[-1].Single(), lastSchedule.Project.ProjectName)
                : node(-1, lastSchedule.Project.ProjectName);
            var constraints = new List<ActivityConstraintView>();
            foreach (int id in lastSchedule.ActivityIds.rawArrayUnsafe)
            {
                // Constraints are indexed by activity id. Only those other than ASAP are listed,
                // with their dates as minutes after the base date.
                ActivityConstraint constraint = inputs.activityConstraints.rawArrayUnsafe[id];
                if (constraint.type != ActivityConstraintType.ASAP)
                {
                    constraints.Add(new ActivityConstraintView(id, activities.views[id].code, constraint.type, dataset.baseDate.AddMinutes(constraint.date)));
                }
            }
            Types.UnifiedCalendar[] calendars = dataset.unifiedSchedule.calendars.unifiedCalendars.rawArrayUnsafe;
            var calendarViews = new CalendarView[calendars.Length];
            for (int c = 0; c < calendars.Length; c++)
            {
                // Each calendar's view carries its index in the unified calendars.
                calendarViews[c] = new CalendarView(c, calendars[c].name);
            }
            // The SortedSet drops repeated years and orders them. For example, gyt years 2022,
            // 2021, 2022 give 2021 and 2022.
            var years = new SortedSet<int>(dataset.projectInfos.rawArrayUnsafe.Select(p => p.gyt.Year));
            // Each year runs from 1 January to the next 1 January, so the end is the next year's
            // start.
            TimeRangeView[] yearViews = years.Select(y => new TimeRangeView(y.ToString(CultureInfo.InvariantCulture), new DateTime(y, 1, 1), new DateTime(y + 1, 1, 1))).ToArray();
            return new DatasetViews(root, constraints.ToArray(), calendarViews, new TimelineAxisView(yearViews), activities);
        }

        /// <summary>
        /// The callout pages of the network view: one for each period that moved the target
        /// finish, listing the events that moved it (in days of 1440 minutes).
        /// </summary>
        public static AnnotationPage[] createAnnotationPages(PartitionedDataset dataset)
        {
            var pages = new List<AnnotationPage>();
            Simulation.DiffSimulation[] periods = dataset.simulatedDataset.simulations.rawArrayUnsafe;
            DateTime baseDate = dataset.scheduleData.baseDate;
            for (int p = 0; p < periods.Length; p++)
            {
                // Only events that moved the target finish are listed. A period with none gets no
                // page, so page positions can differ from period numbers.
                Simulation.SimulationEvent[] moving = periods[p].events.Where(e => e.targetFinishDelta != 0).ToArray();
                if (moving.Length == 0)
                {
                    continue;
                }
                // Minutes to calendar days. For example, 2880 minutes is 2.0 days, shown as "+2.0
                // days".
                double delay = (periods[p].finalTargetFinish - periods[p].initialTargetFinish) / 1440.0;
                // The format shows a sign on both sides of zero. For example, a delta of -720
                // minutes shows as "-0.5 days". The invariant culture keeps the text the same on
                // every machine.
                string[] lines = moving.Select(e => string.Format(CultureInfo.InvariantCulture, "{0:d MMM yyyy HH:mm}: {1:+0.0;-0.0} days", baseDate.AddMinutes(e.start), e.targetFinishDelta / 1440.0)).ToArray();
                // The title uses p + 1, the period's own number, so skipped periods leave gaps. A
                // zero net delay, from moves that cancel out, shows as "+0.0".
                pages.Add(new AnnotationPage(string.Format(CultureInfo.InvariantCulture, "Period {0}: {1:+0.0;-0.0} days", p + 1, delay), lines));
            }
            return pages.ToArray();
        }

        /// <summary>The Gantt of a dataset with the options kept in the settings.</summary>
        public static Gantt.GanttViewState createGanttViewState(Types.ApplicationContext appCtx, ScheduleCaching.LoadedDataset dataset, ScheduleCaching.ScheduleInputsOutputsCache cache, bool showDelayAnnotations, Simulation.SimulationParameters parameters)
        {
            // The options come from the settings, under the keys the Gantt handlers write, each
            // with the fallback shown. The near-critical threshold stays in minutes, as
            // nearCriticalFloat.
            return Gantt.createViewState(
                Gantt.createActivities(dataset, cache),
                readCase(appCtx, "gantt sort field", Startup.Gantt.ActivitySortFieldTable, ActivitySortField.RemainingEarlyStart),
                readFlag(appCtx, "gantt sort ascending", true),
                readFlag(appCtx, "gantt grouped by wbs", false),
                readFlag(appCtx, "gantt filtering enabled", false),
                readFlag(appCtx, "gantt all filters match", false),
                readSetting(appCtx, "gantt active filters", Serialization.Filters.deserialize, new GanttFilter[0]),
                readFlag(appCtx, "gantt exception lines", false),
                showDelayAnnotations,
                parameters.nearCriticalFloat);
        }

        /// <summary>
        /// The dataset model of a calculation's results, its views set from the model's choices and
        /// the settings; the Gantt, schedule details and histogram controllers show it.
        /// </summary>
        public static DatasetModelG createDatasetModel(Types.ApplicationContext appCtx, Model model, DatasetManagement.StoredDataset storedDataset, ScheduleCaching.LoadedDataset loadedDataset, PartitionedDataset partitioned, ScheduleCaching.ScheduleInputsOutputsCache cache, ArrowsAnalysisResults arrowsResults, AnalysisState analysis)
        {
            // The model's open WBS nodes are passed in, so the tree keeps its expansion across
            // recalculations.
            DatasetViews views = createDatasetViews(loadedDataset, model.NetworkOpenNodes);
            Gantt.GanttViewState gantt = createGanttViewState(appCtx, loadedDataset, cache, model.ShowDelayAnnotations, analysis.parameters);
            // The network starts on the first callout page with no node selected. Its modes come
            // from the model, where the display handlers keep them.
            var network = new NetworkViewState(model.ColorsMode, model.LabelsMode, new AnnotationState(model.ShowDelayAnnotations, createAnnotationPages(partitioned), 0), FSharpValueOption<int>.ValueNone, model.IsLegendPaneExpanded);
            // The report starts at the project-finish section with all period indexes at 0. The
            // project-finish chart modes come from the model; the other charts' modes are read
            // from settings.
            var report = new ReportViewState(ReportSection.ProjectFinish, 0, 0, 0,
                model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode,
                readCase(appCtx, "cum accel chart series mode", ChartSeriesMode.All, ChartSeriesMode.Cumulative),
                readCase(appCtx, "cum accel chart x axis mode", ChartXAxisMode.All, ChartXAxisMode.DataDates),
                readCase(appCtx, "project rem dur chart series mode", ChartSeriesMode.All, ChartSeriesMode.Cumulative),
                readCase(appCtx, "project rem dur chart x axis mode", ChartXAxisMode.All, ChartXAxisMode.DataDates),
                true, FSharpValueOption<int>.ValueNone, readFlag(appCtx, "report cumulative text", false));
            // Find starts enabled and keeps the model's open or closed state, with nothing found
            // and empty text.
            var find = new FindState(true, model.IsFindActive, FSharpValueOption<ActivityToFind>.ValueNone, "");
            ActivityHistograms.ActivityHistogramsView histograms = ActivityHistograms.createView(controllers.ActivityHistogramsTable, controllers.HistogramsGridBox, partitioned, cache);
            // The histograms are created over their controllers and then initialised before the
            // model holds them.
            ActivityHistograms.initActivityHistograms(histograms);
            var elementViews = new ScheduleElementViews(views.Activities);
            // The timeline is built from the partitioned dataset and sorted by the model's
            // revision history. It keeps the model's open nodes and starts with no selection or
            // details.
            var timeline = new TimelineState(TimelineTree.sort(TimelineTree.create(partitioned, elementViews), model.RevisionHistory, partitioned, elementViews), model.TimelineOpenNodes, FSharpValueOption<TimelineNode>.ValueNone, FSharpValueOption<ITimelineNodeDetails>.ValueNone);
            // These controller updates happen as the model is built, before the loop installs it.
            // Details show the schedule with no simulation pointer.
            controllers.Gantt.Show(gantt, partitioned.scheduleData.baseDate);
            new Gantt.ScheduleDetailsManager(cache, controllers.ScheduleDetails).Update(partitioned, FSharpValueOption<Simulation.SimulationPtr>.ValueNone);
            return new DatasetModelG(storedDataset, loadedDataset, partitioned, cache, arrowsResults, new ArrowsAnalysisVM(arrowsResults), views, network, gantt, report, analysis, find, histograms, timeline);
        }

        /// <summary>The analysis settings of a first calculation: the project finish as target, the default threshold.</summary>
        private static AnalysisState defaultAnalysis()
        {
            // The threshold in days comes from the default parameters. For example, 2400 minutes /
            // 480 = 5.0 days.
            double days = nearCriticalDays(Simulation.defaultParameters);
            // The settings dialog starts with the same target and threshold as the analysis.
            return new AnalysisState(ElementHandle.ProjectFinish, false, days, new SimulationSettingsVM(days, ElementHandle.ProjectFinish), Simulation.defaultParameters);
        }

        /// <summary>
        /// The end of the dataset's calculation: the results become the dataset model and the
        /// progress dialog closes. When it was cancelled, the dataset shown stays, or the dataset
        /// screen opens again when there is none.
        /// </summary>
        public static Tuple<Model, MsgCmd> finishedCalculatingSchedule(Types.ApplicationContext appCtx, Msg msg, Model model, Unit _)
        {
            // Only FinishedCalculatingSchedule may be passed here; any other message makes the
            // cast throw.
            var finished = (Msg.FinishedCalculatingSchedule)msg;
            if (!(finished.result is Types.Cancellable<Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, ArrowsAnalysisResults>>.Completed completed))
            {
                // A result other than Completed closes the progress dialog. With no dataset yet,
                // OpenDataset sends the user back to the dataset screen.
                Model restored = model.With(modalDisplay: ModalDisplay.NoModal);
                return model.ReferenceDatasetAnalysis.IsSome ? noCmd(restored) : Tuple.Create(restored, Cmd.OfFunc.result(Msg.OpenDataset));
            }
            // The result's items are, in order, the partitioned dataset, the cache and the arrows
            // results.
            DatasetModelG dataset = createDatasetModel(appCtx, model, finished.storedDataset, finished.loadedDataset, completed.item.Item1, completed.item.Item2, completed.item.Item3, defaultAnalysis());
            // The selection and the found activity are reset. The model's target follows the new
            // analysis, which is the project finish.
            return noCmd(model.With(
                modalDisplay: ModalDisplay.NoModal,
                referenceDatasetAnalysis: FSharpValueOption<DatasetModelG>.NewValueSome(dataset),
                annotationPages: dataset.networkView.annotations.pages,
                selectedActivity: FSharpValueOption<int>.ValueNone,
                activityToFind: FSharpValueOption<ActivityToFind>.ValueNone,
                targetActivityView: dataset.analysis.targetActivityView));
        }

        /// <summary>
        /// The end of a calculation over another partition scheme: the dataset model is built again
        /// over its results, with the analysis settings kept.
        /// </summary>
        public static Tuple<Model, MsgCmd> finishedReAnalyzingSchedule(Types.ApplicationContext appCtx, Msg msg, Model model, Unit _)
        {
            // Only FinishedReanalyzingSchedule may be passed here; any other message makes the
            // cast throw.
            var finished = (Msg.FinishedReanalyzingSchedule)msg;
            if (model.ReferenceDatasetAnalysis.IsNone || !(finished.result is Types.Cancellable<Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, ArrowsAnalysisResults>>.Completed completed))
            {
                // On cancel, or with no dataset, only the dialog closes and the model's partition
                // scheme stays as it was.
                return noCmd(model.With(modalDisplay: ModalDisplay.NoModal));
            }
            DatasetModelG old = datasetOf(model);
            // The model takes the new scheme only once the calculation has completed.
            // createDatasetModel is given this updated model.
            Model withScheme = model.With(partitionScheme: finished.scheme);
            // The stored and loaded dataset and the analysis settings are reused; only the
            // calculated results are new.
            DatasetModelG dataset = createDatasetModel(appCtx, withScheme, old.storedDataset, old.loadedDataset, completed.item.Item1, completed.item.Item2, completed.item.Item3, old.analysis);
            return noCmd(withDataset(withScheme, dataset).With(modalDisplay: ModalDisplay.NoModal, annotationPages: dataset.networkView.annotations.pages));
        }

        // ---------------------------------------------------------------------------------------
        // Timeline

        /// <summary>Selects a timeline node and shows its details (none for a period).</summary>
        public static Tuple<Model, MsgCmd> handleSelectTimelineNode(Model model, FSharpValueOption<TimelineNode> selection)
        {
            DatasetModelG dataset = datasetOf(model);
            FSharpValueOption<ITimelineNodeDetails> details = FSharpValueOption<ITimelineNodeDetails>.ValueNone;
            if (selection.IsSome)
            {
                // The detail inputs combine the partitioned dataset, the activity views and the
                // stored dataset's key with fixed render inputs.
                var inputs = new TimelineDetailsInputs(dataset.partitionedDataset, new ScheduleElementViews(dataset.Views.Activities), dataset.storedDataset.Key,
                    new NetworkRenderInputs(0.0, 0.0), 1.0, FSharpValueOption<ScheduleStructure.VisualStructure>.ValueNone, 0);
                // The result may still be ValueNone for a selected node.
                details = TimelineDetails.createTimelineNodeDetails(inputs, selection.Value);
            }
            TimelineState timeline = dataset.timeline;
            // Nodes and open nodes stay. ValueNone as the selection leaves the details ValueNone.
            return noCmd(withDataset(model, dataset.With(timeline: new TimelineState(timeline.nodes, timeline.openNodes, selection, details))));
        }

        // ---------------------------------------------------------------------------------------
        // Selection and find

        /// <summary>
        /// Selects an activity (unified id) in every view: the network's node, the Gantt's row
        /// (unless the Gantt is locked, or the activity is not shown) and the activity's details
        /// (unless the Gantt is locked: they stay with its row).
        /// </summary>
        public static Tuple<Model, MsgCmd> handleSelectActivity(Model model, FSharpValueOption<int> activity)
        {
            DatasetModelG dataset = datasetOf(model);
            Gantt.GanttViewState gantt = dataset.ganttView;
            if (!gantt.isLocked)
            {
                // The row is found by activity id among the shown rows. If the activity is
                // filtered out, or none is given, the result is -1 and the row selection is
                // cleared.
                int row = activity.IsSome ? Array.FindIndex(gantt.rows, i => gantt.activities[i].id == activity.Value) : -1;
                gantt = gantt.With(selectedRow: row >= 0 ? FSharpValueOption<int>.NewValueSome(row) : FSharpValueOption<int>.ValueNone);
                // A locked Gantt keeps its row and is not redrawn.
                controllers.Gantt.Show(gantt, dataset.partitionedDataset.scheduleData.baseDate);
            }
            // The activity is looked up among all activities, not only the shown rows, so a
            // filtered-out activity still gets its details.
            Gantt.GanttActivity selected = activity.IsSome ? gantt.activities.FirstOrDefault(a => a.id == activity.Value) : null;
            if (selected != null && !gantt.isLocked)
            {
                new Gantt.SelectedActivityDetailsManager(dataset.cache, controllers.SelectedActivityDetails).Update(dataset.partitionedDataset, FSharpValueOption<Simulation.SimulationPtr>.ValueNone, selected, gantt.subView);
            }
            // The network's selected node follows even when the Gantt is locked; a locked Gantt's
            // state is stored back unchanged.
            DatasetModelG updated = dataset.With(networkView: dataset.networkView.With(selectedNode: activity), ganttView: FSharpValueOption<Gantt.GanttViewState>.NewValueSome(gantt));
            return noCmd(withDataset(model, updated).With(selectedActivity: activity));
        }

        /// <summary>The handle of an activity, as the pickers show it.</summary>
        internal static ElementHandle handleOf(ActivityView view) => new ElementHandle(view.id, view.code + " - " + view.name);

        /// <summary>
        /// Finds the activity the text names: the one whose ID is the text, else the first (by ID)
        /// whose ID or name holds it, ignoring case. The find bar keeps the text.
        /// </summary>
        public static Tuple<Model, MsgCmd> handleFindActivity(Model model, string text)
        {
            DatasetModelG dataset = datasetOf(model);
            // Null entries are skipped. Sorting by code in ordinal order makes "first" the first
            // in that order.
            ActivityView[] views = dataset.Views.Activities.views.Where(v => v != null).OrderBy(v => v.code, StringComparer.Ordinal).ToArray();
            // An exact match wins over a substring. For example, with codes A10 and A100, the text
            // "a10" finds A10.
            ActivityView found = views.FirstOrDefault(v => string.Equals(v.code, text, StringComparison.OrdinalIgnoreCase))
                ?? views.FirstOrDefault(v => v.code.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 || v.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);
            // Empty text is excluded here because the substring test would match the first view.
            FSharpValueOption<ActivityToFind> toFind = found == null || text.Length == 0
                ? FSharpValueOption<ActivityToFind>.ValueNone
                : FSharpValueOption<ActivityToFind>.NewValueSome(new ActivityToFind(handleOf(found), true));
            // The text is kept even when nothing is found, so the find bar keeps showing it.
            var find = new FindState(dataset.Find.IsEnabled, dataset.Find.IsActive, toFind, text);
            // The model's activity to find mirrors the find state's.
            return noCmd(withDataset(model, dataset.With(find: find)).With(activityToFind: toFind));
        }

        /// <summary>Opens or closes the find bar; closing it forgets what was found.</summary>
        public static Tuple<Model, MsgCmd> handleSetIsFindActive(Model model, bool openSearchAutomatically, bool isActive)
        {
            DatasetModelG dataset = datasetOf(model);
            // Closing the bar forgets the text as well as the activity; opening it keeps both.
            FSharpValueOption<ActivityToFind> toFind = isActive ? dataset.Find.ActivityToFind : FSharpValueOption<ActivityToFind>.ValueNone;
            var find = new FindState(dataset.Find.IsEnabled, isActive, toFind, isActive ? dataset.Find.Text : "");
            return noCmd(withDataset(model, dataset.With(find: find)).With(isFindActive: isActive, activityToFind: toFind));
        }

        /// <summary>Sets the activity found; with focusOnActivity the views select it.</summary>
        public static Tuple<Model, MsgCmd> handleSetActivityToFind(Model model, FSharpValueOption<ElementHandle> handle, bool focusOnActivity)
        {
            DatasetModelG dataset = datasetOf(model);
            FSharpValueOption<ActivityToFind> toFind = handle.IsSome
                ? FSharpValueOption<ActivityToFind>.NewValueSome(new ActivityToFind(handle.Value, focusOnActivity))
                : FSharpValueOption<ActivityToFind>.ValueNone;
            var find = new FindState(dataset.Find.IsEnabled, dataset.Find.IsActive, toFind, dataset.Find.Text);
            Model updated = withDataset(model, dataset.With(find: find)).With(activityToFind: toFind);
            // The views select the activity only when focus is asked for; the handle's id is the
            // unified activity id.
            return handle.IsSome && focusOnActivity ? handleSelectActivity(updated, FSharpValueOption<int>.NewValueSome(handle.Value.Id)) : noCmd(updated);
        }

        /// <summary>UpdatePanes: the window's layout after a pane changed.</summary>
        public static Tuple<Model, MsgCmd> handleUpdatePanes(Types.ApplicationContext appCtx, Model model, string paneSetting, ScreenPaneState paneState, PaneStates paneStates)
        {
            // The pane's state is saved under the key the caller passes.
            Database.tryWriteGlobalSetting(appCtx.Configuration, paneSetting, Serialization.ScreenPaneState.serialize(paneState));
            // Only PaneStates differs from the old model. The arguments must stay in the
            // constructor's field order.
            return Tuple.Create(new Model(
                        model.Caption, paneStates, model.GanttColumns, model.ModalDisplay, model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, model.DatasetManagement, model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, model.NewVersion), FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
        }

        public static Tuple<Model, MsgCmd> handleClearFind(Model model)
        {
            DatasetModelG dataset = datasetOf(model);
            // The enabled and active flags stay; the activity found and the text are cleared.
            var find = new FindState(dataset.Find.IsEnabled, dataset.Find.IsActive, FSharpValueOption<ActivityToFind>.ValueNone, "");
            return noCmd(withDataset(model, dataset.With(find: find)).With(activityToFind: FSharpValueOption<ActivityToFind>.ValueNone));
        }

        // ---------------------------------------------------------------------------------------
        // Report navigation and chart modes

        public static Tuple<Model, MsgCmd> handleGoToReportSectionIdx(Model model, int sectionIdx) =>
            handleGoToReportSection(model, ReportSection.All[sectionIdx]);

        /// <summary>Shows the report screen at the section.</summary>
        public static Tuple<Model, MsgCmd> handleGoToReportSection(Model model, ReportSection section)
        {
            // Only the section changes in the report state, and the screen switches to the report.
            return noCmd(withReport(model, report => report.With(section: section)).With(screen: Screen.Report));
        }

        /// <summary>The charts show the periods from the overview period to this one.</summary>
        public static Tuple<Model, MsgCmd> handleGoToPeriodDetail(Model model, int periodIdx)
        {
            // Setting a period turns off fit-to-extremes, so the chart follows the chosen range
            // until handleGoToExtremeToFit turns it on again.
            return noCmd(withReport(model, report => report.With(detailPeriodIdx: periodIdx, xAxisFitsExtremes: false)));
        }

        /// <summary>The charts show the periods from this one to the detail period.</summary>
        public static Tuple<Model, MsgCmd> handleGoToPeriodOverview(Model model, int periodIdx)
        {
            // Setting a period turns off fit-to-extremes, so the chart follows the chosen range.
            return noCmd(withReport(model, report => report.With(overviewPeriodIdx: periodIdx, xAxisFitsExtremes: false)));
        }

        /// <summary>Shows the cumulative-acceleration details of a period.</summary>
        public static Tuple<Model, MsgCmd> handleGoToPeriodCumAccel(Model model, int periodIdx)
        {
            DatasetModelG dataset = datasetOf(model);
            // The histograms view and the report's index move to the same period, so they stay in
            // step.
            ActivityHistograms.ActivityHistogramsView histograms = ActivityHistograms.setPeriod(dataset.Histograms, periodIdx);
            return noCmd(withDataset(model, dataset.With(histograms: histograms, reportView: dataset.reportView.With(cumAccelPeriodIdx: periodIdx))));
        }

        /// <summary>Fits the charts' x axes to the data's extremes.</summary>
        public static Tuple<Model, MsgCmd> handleGoToExtremeToFit(Model model)
        {
            return noCmd(withReport(model, report => report.With(xAxisFitsExtremes: true)));
        }

        public static Tuple<Model, MsgCmd> handleSetProjectFinishChartSeriesMode(Types.ApplicationContext appCtx, Model model, ChartSeriesMode mode)
        {
            writeCase(appCtx, "project finish chart series mode", mode);
            // Saved and also mirrored on the model. createDatasetModel takes these modes from the
            // model, so they carry over to the next dataset model.
            return noCmd(withReport(model, report => report.With(projectFinishSeriesMode: mode)).With(projectFinishChartSeriesMode: mode));
        }

        public static Tuple<Model, MsgCmd> handleSetProjectFinishChartXAxisMode(Types.ApplicationContext appCtx, Model model, ChartXAxisMode mode)
        {
            writeCase(appCtx, "project finish chart x axis mode", mode);
            // Saved and also mirrored on the model, which createDatasetModel reads.
            return noCmd(withReport(model, report => report.With(projectFinishXAxisMode: mode)).With(projectFinishChartXAxisMode: mode));
        }

        public static Tuple<Model, MsgCmd> handleSetCumAccelChartSeriesMode(Types.ApplicationContext appCtx, Model model, ChartSeriesMode mode)
        {
            writeCase(appCtx, "cum accel chart series mode", mode);
            // Kept only in the report and in the settings; createDatasetModel reads it back with
            // Cumulative as the fallback.
            return noCmd(withReport(model, report => report.With(cumAccelSeriesMode: mode)));
        }

        public static Tuple<Model, MsgCmd> handleSetCumAccelChartXAxisMode(Types.ApplicationContext appCtx, Model model, ChartXAxisMode mode)
        {
            writeCase(appCtx, "cum accel chart x axis mode", mode);
            // Kept only in the report and in the settings; createDatasetModel reads it back with
            // DataDates as the fallback.
            return noCmd(withReport(model, report => report.With(cumAccelXAxisMode: mode)));
        }

        public static Tuple<Model, MsgCmd> handleSetProjectRemDurChartSeriesMode(Types.ApplicationContext appCtx, Model model, ChartSeriesMode mode)
        {
            writeCase(appCtx, "project rem dur chart series mode", mode);
            // Kept only in the report and in the settings; createDatasetModel reads it back with
            // Cumulative as the fallback.
            return noCmd(withReport(model, report => report.With(remDurSeriesMode: mode)));
        }

        public static Tuple<Model, MsgCmd> handleSetProjectRemDurChartXAxisMode(Types.ApplicationContext appCtx, Model model, ChartXAxisMode mode)
        {
            writeCase(appCtx, "project rem dur chart x axis mode", mode);
            // Kept only in the report and in the settings; createDatasetModel reads it back with
            // DataDates as the fallback.
            return noCmd(withReport(model, report => report.With(remDurXAxisMode: mode)));
        }

        public static Tuple<Model, MsgCmd> handleActivityTimeSeriesReordered(Model model, ActivityTimeSeriesReorderedEventArgs args)
        {
            // The call acts on the dataset's histograms object. Nothing is kept from it, and the
            // model is returned as it was.
            ActivityHistograms.reorderTimeSeries(datasetOf(model).Histograms, args);
            return noCmd(model);
        }

        public static Tuple<Model, MsgCmd> handleAddActivityTimeSeries(Model model, ActivityTimeSeries timeSeries)
        {
            // The call acts on the dataset's histograms object; the model is returned as it was.
            ActivityHistograms.addTimeSeries(datasetOf(model).Histograms, timeSeries);
            return noCmd(model);
        }

        public static Tuple<Model, MsgCmd> handleRemoveActivityTimeSeries(Model model, ActivityTimeSeries timeSeries)
        {
            // The call acts on the dataset's histograms object; the model is returned as it was.
            ActivityHistograms.removeTimeSeries(datasetOf(model).Histograms, timeSeries);
            return noCmd(model);
        }

        /// <summary>Clears the timeline report's look-ahead.</summary>
        public static Tuple<Model, MsgCmd> handleClearLookAheadPeriod(Model model)
        {
            // Only the look-ahead is cleared; the text mode stays.
            return noCmd(withReport(model, report => report.With(lookAheadDays: FSharpValueOption<int>.ValueNone)));
        }

        /// <summary>Asks for the timeline report's look-ahead in days; an answer that is not a positive whole number changes nothing.</summary>
        public static Tuple<Model, MsgCmd> handleEditLookAheadPeriod(Types.ApplicationContext appCtx, Services services, Model model)
        {
            DatasetModelG dataset = datasetOf(model);
            // The dialog shows the current days in invariant form, or empty text when there are
            // none.
            string current = dataset.reportView.lookAheadDays.IsSome ? dataset.reportView.lookAheadDays.Value.ToString(CultureInfo.InvariantCulture) : "";
            FSharpValueOption<string> answer = appCtx.Dialogs.askText("Look-ahead period (days):", current);
            // NumberStyles.None takes digits only. Trimming lets surrounding spaces through, so "
            // 14 " gives 14. "+5", "1,000", "-3", values past int range and "0" all leave the
            // model unchanged.
            if (answer.IsNone || !int.TryParse(answer.Value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int days) || days <= 0)
            {
                return noCmd(model);
            }
            return noCmd(withReport(model, report => report.With(lookAheadDays: FSharpValueOption<int>.NewValueSome(days))));
        }

        /// <summary>The timeline report's options back to their defaults: no look-ahead, current texts (kept as the choice).</summary>
        public static Tuple<Model, MsgCmd> handleClearTimelineReportOptions(Types.ApplicationContext appCtx, Model model)
        {
            // The text mode is saved as current. The look-ahead is not a setting, so it is only
            // cleared in the report.
            writeFlag(appCtx, "report cumulative text", false);
            return noCmd(withReport(model, report => report.With(lookAheadDays: FSharpValueOption<int>.ValueNone, isCumulativeText: false)));
        }

        /// <summary>Switches the timeline report's texts between current and cumulative, and keeps the choice.</summary>
        public static Tuple<Model, MsgCmd> handleClickCurCumText(Types.ApplicationContext appCtx, Services services, Model model)
        {
            DatasetModelG dataset = datasetOf(model);
            // The new mode is the opposite of the report's current one, and it is saved before the
            // report changes.
            bool cumulative = !dataset.reportView.isCumulativeText;
            writeFlag(appCtx, "report cumulative text", cumulative);
            return noCmd(withReport(model, report => report.With(isCumulativeText: cumulative)));
        }

        // ---------------------------------------------------------------------------------------
        // Arrows analysis

        public static Tuple<Model, MsgCmd> handleForwardArrowsAnalysisMessage(Model model, ExternalMessage message)
        {
            // The message goes straight to the arrows view model; the model is returned unchanged.
            datasetOf(model).arrows.HandleExternalMessage(message);
            return noCmd(model);
        }

        /// <summary>The look-ahead picked in the forward-arrows view.</summary>
        public static Tuple<Model, MsgCmd> handleForwardArrowsAsyncMessage(Model model, Lookahead lookahead)
        {
            // The view model's look-ahead index is set through the mapping table; the Elmish model
            // is returned unchanged.
            datasetOf(model).arrows.LookaheadIndex = ArrowsAnalysisVM.lookaheadToIndex[lookahead];
            return noCmd(model);
        }

        // ---------------------------------------------------------------------------------------
        // Display options, network view and trees

        public static Tuple<Model, MsgCmd> handleSetLabelsMode(Model model, LabelsMode mode)
        {
            DatasetModelG dataset = datasetOf(model);
            // Set on both the network view and the model. The model's value seeds the network view
            // of the next dataset model.
            return noCmd(withDataset(model, dataset.With(networkView: dataset.networkView.With(labelsMode: mode))).With(labelsMode: mode));
        }

        public static Tuple<Model, MsgCmd> handleSetIsLegendPaneExpanded(Model model, bool isExpanded)
        {
            DatasetModelG dataset = datasetOf(model);
            // Set on both the network view and the model, which seeds the next dataset model.
            return noCmd(withDataset(model, dataset.With(networkView: dataset.networkView.With(isLegendPaneExpanded: isExpanded))).With(isLegendPaneExpanded: isExpanded));
        }

        public static Tuple<Model, MsgCmd> handleSetColorsMode(Model model, ColorsMode mode)
        {
            DatasetModelG dataset = datasetOf(model);
            // Set on both the network view and the model, which seeds the next dataset model.
            return noCmd(withDataset(model, dataset.With(networkView: dataset.networkView.With(colorsMode: mode))).With(colorsMode: mode));
        }

        /// <summary>
        /// Shows or hides the delay callouts of the screen shown (the network's or the Gantt's),
        /// and keeps the choice.
        /// </summary>
        public static Tuple<Model, MsgCmd> handleSetShowDelayAnnotations(Types.ApplicationContext appCtx, Model model, bool show)
        {
            DatasetModelG dataset = datasetOf(model);
            writeFlag(appCtx, "show delay annotations", show);
            // On the Gantt screen, only the Gantt's flag changes and the network's callouts stay
            // as they were; on any other screen, only the network's change. The model's flag is
            // set in both cases.
            if (model.Screen.IsGantt)
            {
                return noCmd(withGantt(model, dataset.ganttView.With(showDelayAnnotations: show)).With(showDelayAnnotations: show));
            }
            AnnotationState annotations = dataset.networkView.annotations;
            // Pages and page index are kept; only the shown flag changes.
            var shown = new AnnotationState(show, annotations.pages, annotations.pageIndex);
            return noCmd(withDataset(model, dataset.With(networkView: dataset.networkView.With(annotations: shown))).With(showDelayAnnotations: show));
        }

        /// <summary>The network's callout pages, shown from the first.</summary>
        public static Tuple<Model, MsgCmd> handleSetAnnotationPages(Model model, AnnotationPage[] pages)
        {
            DatasetModelG dataset = datasetOf(model);
            // New pages always start at index 0, so an old index can never point past them.
            var annotations = new AnnotationState(dataset.networkView.annotations.showDelayAnnotations, pages, 0);
            return noCmd(withDataset(model, dataset.With(networkView: dataset.networkView.With(annotations: annotations))).With(annotationPages: pages));
        }

        /// <summary>Moves the callout pager by step pages, staying within the pages.</summary>
        public static Tuple<Model, MsgCmd> handleMoveAnnotationPage(Model model, int step)
        {
            DatasetModelG dataset = datasetOf(model);
            AnnotationState annotations = dataset.networkView.annotations;
            // The index is clamped to the pages. For example, with 3 pages at index 2, step +1
            // stays at 2, and step -5 from 1 gives 0. With no pages, Min gives -1 and Max brings
            // it back to 0.
            int index = Math.Max(0, Math.Min(annotations.pages.Length - 1, annotations.pageIndex + step));
            var moved = new AnnotationState(annotations.showDelayAnnotations, annotations.pages, index);
            return noCmd(withDataset(model, dataset.With(networkView: dataset.networkView.With(annotations: moved))));
        }

        /// <summary>A click on a network node: Select selects its activity, Open also shows it in the Gantt.</summary>
        public static Tuple<Model, MsgCmd> handleSelectNetworkNode(Model model, int nodeId, NodeClickType clickType)
        {
            Tuple<Model, MsgCmd> selected = handleSelectActivity(model, FSharpValueOption<int>.NewValueSome(nodeId));
            // Open moves to the Gantt from the model that already has the activity selected, and
            // zooms to its bar.
            return clickType.IsOpen
                ? handleGoToGanttActivity(selected.Item1, ActivityFocusBehavior.ZoomToBar, FSharpValueOption<int>.NewValueSome(nodeId))
                : selected;
        }

        /// <summary>Shows the network screen with the activity selected.</summary>
        public static Tuple<Model, MsgCmd> handleGoToNetworkActivity(Model model, int activityId)
        {
            // The screen switches first, then the activity is selected in every view.
            return handleSelectActivity(model.With(screen: Screen.Network), FSharpValueOption<int>.NewValueSome(activityId));
        }

        /// <summary>
        /// Shows the Gantt screen at the activity (selected, and focused as asked); the request
        /// unlocks the Gantt, which would otherwise keep its selection.
        /// </summary>
        public static Tuple<Model, MsgCmd> handleGoToGanttActivity(Model model, ActivityFocusBehavior focusBehavior, FSharpValueOption<int> activityId)
        {
            DatasetModelG dataset = datasetOf(model);
            // The Gantt is unlocked before selecting, so handleSelectActivity moves its row and
            // details to the activity.
            Gantt.GanttViewState gantt = dataset.ganttView.With(focusedActivity: activityId, focusBehavior: focusBehavior, isLocked: false);
            Model focused = withDataset(model, dataset.With(ganttView: FSharpValueOption<Gantt.GanttViewState>.NewValueSome(gantt))).With(screen: Screen.Gantt);
            return handleSelectActivity(focused, activityId);
        }

        /// <summary>
        /// Opens or closes a node of the WBS tree. Its pane, with Expand all and Collapse all, shows on every
        /// screen and is the only tree that sends these; the timeline's open nodes stay as they are.
        /// </summary>
        public static Tuple<Model, MsgCmd> handleSetNodeExpansion(Model model, bool isExpanded, int nodeId)
        {
            // Adding a node that is already open, or removing one that is closed, leaves the set
            // unchanged.
            return setOpenNodes(model, isExpanded ? model.NetworkOpenNodes.Add(nodeId) : model.NetworkOpenNodes.Remove(nodeId));
        }

        /// <summary>
        /// Every id of the tree, so every node opens.
        /// </summary>
        public static Tuple<Model, MsgCmd> handleExpandAll(Model model) => setOpenNodes(model, SetModule.OfSeq(datasetOf(model).Views.WbsRoot.AllIds()));

        public static Tuple<Model, MsgCmd> handleCollapseAll(Model model) => setOpenNodes(model, SetModule.Empty<int>());

        private static Tuple<Model, MsgCmd> setOpenNodes(Model model, FSharpSet<int> open)
        {
            DatasetModelG dataset = datasetOf(model);
            DatasetViews views = dataset.Views;
            // Only the tree is rebuilt, each node opened by the predicate. The model's open nodes
            // are what createDatasetViews uses the next time a dataset model is built.
            var expanded = new DatasetViews(views.WbsRoot.WithExpansion(open.Contains), views.ActivityConstraints, views.Calendars, views.Timeline, views.Activities);
            return noCmd(withDataset(model, dataset.With(views: expanded)).With(networkOpenNodes: open));
        }

        // ---------------------------------------------------------------------------------------
        // Revision history

        public static Tuple<Model, MsgCmd> handleChangeRevisionSortKey(Model model, RevisionEventKind kind, int keyNumber, RevisionSortKey key)
        {
            RevisionSortSlot slot = model.RevisionHistory.Slot(kind, keyNumber);
            // The slot's direction is kept; only the key changes.
            return withRevisionHistory(model, model.RevisionHistory.With(kind, keyNumber, new RevisionSortSlot(key, slot.Direction)));
        }

        public static Tuple<Model, MsgCmd> handleChangeRevisionSortKeyDirection(Model model, RevisionEventKind kind, int keyNumber, SortDirection direction)
        {
            RevisionSortSlot slot = model.RevisionHistory.Slot(kind, keyNumber);
            // The slot's key is kept; only the direction changes.
            return withRevisionHistory(model, model.RevisionHistory.With(kind, keyNumber, new RevisionSortSlot(slot.Key, direction)));
        }

        /// <summary>The revision history's new sort keys, and the timeline's revisions in their order.</summary>
        private static Tuple<Model, MsgCmd> withRevisionHistory(Model model, RevisionHistory history)
        {
            DatasetModelG dataset = datasetOf(model);
            TimelineState timeline = dataset.timeline;
            // The existing nodes are sorted again by the new history. Selection, details and open
            // nodes stay as they were.
            TimelineNode[] nodes = TimelineTree.sort(timeline.nodes, history, dataset.partitionedDataset, new ScheduleElementViews(dataset.Views.Activities));
            // The model keeps the history too, so createDatasetModel sorts the next timeline the
            // same way.
            return noCmd(withDataset(model, dataset.With(timeline: new TimelineState(nodes, timeline.openNodes, timeline.selectedNode, timeline.details))).With(revisionHistory: history));
        }
    }
}
