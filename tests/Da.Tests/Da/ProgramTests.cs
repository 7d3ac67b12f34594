/*
 * Tests drive the main window's update handlers and its Elmish.WPF bindings against datasets
 * loaded from xer files, calculated through Services.calculate and installed by
 * Program.finishedCalculatingSchedule. Each test instance gets its own temporary folder and an
 * application context whose save dialog redirects file names into that folder and whose text
 * prompt returns the answer field; Dispose releases SQLite pools and deletes the folder. Handlers
 * are called directly and their returned model passed on. Returned commands are executed by run,
 * which collects what they dispatch. Binding tests let setters and commands push messages into a
 * list, then hand those messages to the matching handler, so both halves of each round trip are
 * checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Input;
using Da.Shared;
using Da.Views;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using OfficeOpenXml;
using Xunit;
using static Da.Arrows.Core;
using Msg = Da.Program.Msg;
using Model = Da.Program.Model;
using MsgCmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Da.Program.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;
using Calculated = System.Tuple<Da.Arrows.Core.PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, Da.Arrows.View.ArrowsAnalysisResults>;

namespace Da.Tests.Da
{
    /// <summary>
    /// The handlers of the main window on the slip-*.xer dataset (see DelayCalculationTests):
    /// A1000 Start (done), A1010 Design, A1020 Build, A1030 Finish, FS each; calculated and
    /// installed as finishedCalculatingSchedule installs it. The test classes that install a
    /// dataset into Program.controllers share one collection, so they run one after another.
    /// </summary>
    [Collection("Program.controllers")]
    public sealed class ProgramTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits with no dashes, so each test instance writes settings
        /// and exports into a folder no other instance uses.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "da-program-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Internal so other test classes can reuse it; handlers given this context persist
        /// settings into its Configuration, which later reads through Database or Program.init see.
        /// </summary>
        internal readonly Types.ApplicationContext appCtx;
        /// <summary>
        /// Read each time the text prompt is shown, not when the context is built, so a test sets
        /// it just before a handler that prompts: "14" yields a 14-day look-ahead, "two" leaves the
        /// model as it was.
        /// </summary>
        private string answer = "";
        /// <summary>
        /// The slip dataset with all three weekly snapshots installed, rebuilt for every test
        /// because xUnit constructs a fresh instance per test.
        /// </summary>
        internal readonly Model model;

        public ProgramTests()
        {
            Directory.CreateDirectory(folder);
            // The save dialog keeps only the file name of the path it is offered and puts it in
            // folder, so exports such as "slip gantt.xlsx" land where the test can open them; the
            // text prompt answers with answer.
            appCtx = LoadDatasetTests.context(folder, new Types.Dialogs(_ => { }, _ => true,
                (title, path) => FSharpValueOption<string>.NewValueSome(Path.Combine(folder, Path.GetFileName(path))),
                (prompt, text) => FSharpValueOption<string>.NewValueSome(answer)));
            // With the default count of 3 this loads slip-2024-01-08.xer, slip-2024-01-15.xer and
            // slip-2024-01-22.xer, giving two periods.
            model = install("slip");
        }

        /// <summary>The model once the dataset of the first count snapshots of prefix-2024-01-08/15/22.xer is calculated.</summary>
        internal Model install(string prefix, int count = 3) =>
            install(appCtx, new[] { "-2024-01-08.xer", "-2024-01-15.xer", "-2024-01-22.xer" }.Take(count).Select(f => prefix + f).ToArray());

        /// <summary>The calculation of the dataset as the program runs it (Services.calculate).</summary>
        internal static Types.Cancellable<Calculated> calculate(ScheduleCaching.LoadedDataset loaded) =>
            FSharpAsync.RunSynchronously(Services.create().calculate(new Types.CancellableSession(), PartitionScheme.EverySnapshot, Simulation.defaultParameters, loaded, new Progress<DelayCalculation.CalculationProgress>()), null, null);

        /// <summary>The model once the files' snapshots are loaded, calculated and installed as finishedCalculatingSchedule installs them.</summary>
        internal static Model install(Types.ApplicationContext appCtx, params string[] files)
        {
            // First throws if Types.encodings has no entry for code page 1252, so every test
            // depends on that entry.
            Encoding encoding = Types.encodings.First(e => e.Encoding.CodePage == 1252).Encoding;
            // The index i keeps the snapshots in the order of files, so the first file given is
            // the first snapshot of the dataset.
            var snapshots = files.Select((f, i) => new ScheduleCaching.SnapshotToLoad(i, LoadDatasetTests.dataFile(f), "101", encoding)).ToArray();
            // CancellationToken.None means the load cannot be cut short; ResultValue takes the
            // successful result of the load.
            ScheduleCaching.LoadedDataset loaded = DelayCalculation.loadDataset(appCtx, CancellationToken.None, snapshots).ResultValue;
            // The dataset name is the text before the first dash, e.g. "slip-2024-01-08.xer" gives
            // "slip"; export file names such as "slip gantt.xlsx" and "demo timeline
            // exceptions.xlsx" are built from it.
            string name = files[0].Substring(0, files[0].IndexOf('-'));
            // A fresh Guid keeps each installed dataset distinct; both count tuples hold the
            // number of files twice and a zero.
            var stored = new DatasetManagement.StoredDataset(Guid.NewGuid(), 1, "", 0, name, DateTime.Now, DateTime.Now, Tuple.Create(files.Length, files.Length, 0), Tuple.Create(files.Length, files.Length, 0));
            // Built as the calculation would send it when done, carrying the result of calculate
            // so the install runs on a real analysis.
            Msg finished = Msg.NewFinishedCalculatingSchedule(stored, loaded, name, calculate(loaded));
            // The starting model shows the CalculationProgress modal as it would while
            // calculating, so tests can check that installing clears it; the commands are dropped
            // and only the model kept.
            return Program.finishedCalculatingSchedule(appCtx, finished, Program.init(appCtx).Item1.With(modalDisplay: Program.ModalDisplay.CalculationProgress), null).Item1;
        }

        /// <summary>
        /// ClearAllPools closes pooled SQLite connections, which would otherwise hold the database
        /// files open and make the recursive delete fail.
        /// </summary>
        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        /// <summary>The messages the commands dispatch, waiting for count of them.</summary>
        private static List<Msg> run(MsgCmd cmd, int count = 1)
        {
            // Locked on every add because subscriptions may dispatch from other threads while the
            // test thread waits.
            var msgs = new List<Msg>();
            // Set once count messages have arrived; it is never reset, so later messages are still
            // added but no longer wait for.
            var done = new ManualResetEventSlim();
            // Checking the count inside the lock makes the signal fire exactly when the count-th
            // message is stored, e.g. with count 2 the second dispatch sets it.
            var dispatch = FuncConvert.FromAction<Msg>(m => { lock (msgs) { msgs.Add(m); if (msgs.Count >= count) done.Set(); } });
            // A command is an F# list of subscriptions, each taking the dispatch function;
            // invoking one starts its work, which may dispatch synchronously or later.
            foreach (FSharpFunc<FSharpFunc<Msg, Unit>, Unit> sub in cmd)
            {
                sub.Invoke(dispatch);
            }
            // A one-minute limit turns a command that never dispatches enough into a failed
            // assertion rather than a hung test; the list is returned as it stands, so callers
            // using Single also assert that no extra message arrived first.
            Assert.True(done.Wait(TimeSpan.FromMinutes(1)));
            return msgs;
        }

        /// <summary>
        /// Value assumes a dataset is installed; tests reach it only after install or a handler
        /// that keeps the dataset.
        /// </summary>
        private static Program.DatasetModel<Gantt.GanttViewState> dataset(Model m) => m.ReferenceDatasetAnalysis.Value;

        /// <summary>
        /// rows holds indices into activities in display order, so the codes follow the current
        /// sort, filter and grouping, e.g. rows [2, 0] give the third activity's code, then the
        /// first's.
        /// </summary>
        private static string[] ganttCodes(Model m) => dataset(m).ganttView.rows.Select(i => dataset(m).ganttView.activities[i].code).ToArray();

        /// <summary>
        /// First throws when no activity has that code, which fails the test at once.
        /// </summary>
        private static int idOf(Model m, string code) => dataset(m).ganttView.activities.First(a => a.code == code).id;

        /// <summary>The window's view model of the loaded dataset, as MainWindow.xaml binds it; what it sends goes to sent.</summary>
        internal static dynamic datasetPane(Model m, List<Msg> sent) =>
            ((dynamic)new Elmish.WPF.ViewModel<Model, Msg>(m, FuncConvert.FromAction<Msg>(sent.Add), Program.bindings())).DatasetAnalysis;

        /// <summary>
        /// init reads pane layouts from the global settings and its command dispatches messages
        /// asynchronously, AppLoaded among them.
        /// </summary>
        [Fact]
        public void InitReadsTheSavedLayoutAndSendsAppLoaded()
        {
            // Written before init so init parses it: "0;321.5" becomes a collapsed pane of size
            // 321.5.
            Database.tryWriteGlobalSetting(appCtx.Configuration, "gantt pane state", "0;321.5");
            Tuple<Model, MsgCmd> start = Program.init(appCtx);
            Assert.Equal(new ScreenPaneState(false, 321.5), start.Item1.PaneStates.GanttPane);
            // A pane with no saved setting falls back to its default.
            Assert.Equal(ScreenPaneState.Default, start.Item1.PaneStates.BottomPane);
            // Waits for two messages since init's command dispatches more than AppLoaded.
            Assert.Contains(Msg.AppLoaded, run(start.Item2, 2));
        }

        [Fact]
        public void FinishedCalculationInstallsTheDatasetAndACancelledOneReopensTheDatasetScreen()
        {
            // Installing replaces the CalculationProgress modal it started from.
            Assert.True(model.ModalDisplay.IsNoModal);
            Assert.Equal(new[] { "A1000", "A1010", "A1020", "A1030" }, ganttCodes(model));
            // Program.controllers is static and shared, which is why the tests that install
            // datasets run one after another in one collection.
            Assert.Equal(ganttCodes(model), Program.controllers.Gantt.Rows.Select(r => r.activity.code));
            // Period 1 moved the target finish 4 calendar days (19 to 23 Jan).
            Assert.StartsWith("Period 1: +4.0 days", model.AnnotationPages[0].title);
            // Three snapshots give two periods, one between each pair of consecutive snapshots.
            Assert.Equal(2, dataset(model).Histograms.numPeriods);

            // The cancelled message reuses the stored and loaded dataset so only the cancelled
            // result differs from a normal finish.
            Msg cancelled = Msg.NewFinishedCalculatingSchedule(dataset(model).storedDataset, dataset(model).loadedDataset, "slip", Types.Cancellable<Calculated>.Cancelled);
            Tuple<Model, MsgCmd> result = Program.finishedCalculatingSchedule(appCtx, cancelled, Program.init(appCtx).Item1, null);
            Assert.True(result.Item1.ReferenceDatasetAnalysis.IsNone);
            // A cancelled calculation installs nothing and its command sends only OpenDataset,
            // returning to the dataset screen.
            Assert.Equal(new[] { Msg.OpenDataset }, run(result.Item2));
        }

        [Fact]
        public void FindSelectsTheActivityInEveryViewAndTheGanttFindsTheNextMatch()
        {
            // Matching is by case-insensitive text here: "build" finds A1020, whose handle text
            // joins code and name with " - ".
            Model found = Program.handleFindActivity(model, "build").Item1;
            ElementHandle handle = found.ActivityToFind.Value.Handle;
            Assert.Equal("A1020 - Build", handle.Text);
            // Passing true makes the found activity the selected one across views, so the Gantt
            // row and the shared details pane follow it.
            Model selected = Program.handleSetActivityToFind(found, FSharpValueOption<ElementHandle>.NewValueSome(handle), true).Item1;
            Assert.Equal(idOf(model, "A1020"), selected.SelectedActivity.Value);
            // Rows are zero-based: Build is the third row, index 2.
            Assert.Equal(2, dataset(selected).ganttView.selectedRow.Value);
            Assert.Equal("Build", Program.controllers.SelectedActivityDetails.Info.name);

            // "n" is in Design and Finish: from Build on to Finish, then round to Design.
            Model finish = Program.handleGanttFindNext(Program.handleFindActivity(selected, "n").Item1).Item1;
            Assert.Equal("A1030", dataset(finish).ganttView.selectedActivity.Value.code);
            Assert.Equal("A1010", dataset(Program.handleGanttFindNext(finish).Item1).ganttView.selectedActivity.Value.code);
            // Going back from Finish skips Build, whose name has no "n", and lands on Design.
            Assert.Equal("A1010", dataset(Program.handleGanttFindPrevious(finish).Item1).ganttView.selectedActivity.Value.code);
        }

        [Fact]
        public void TheReportsSectionChartModesAndPeriodsAreSetFromTheWindow()
        {
            // Section index 4 maps to ForwardArrows and switches to the report screen.
            Model report = Program.handleGoToReportSectionIdx(model, 4).Item1;
            Assert.True(report.Screen.IsReport);
            Assert.Same(ReportSection.ForwardArrows, dataset(report).reportView.section);
            var sent = new List<Msg>();
            datasetPane(model, sent).ProjectRemDurChartXAxisModeIndex = 1;
            // An index of -1, as a cleared picker sets it, sends NoOp instead of a period message.
            datasetPane(model, sent).DetailPeriodIndex = -1;
            Assert.Same(ChartXAxisMode.PeriodNumbers, ((Msg.SetProjectRemDurChartXAxisMode)sent[0]).item);
            Assert.Same(Msg.NoOp, sent[1]);
            Model mode = Program.handleSetProjectRemDurChartXAxisMode(appCtx, model, ChartXAxisMode.PeriodNumbers).Item1;
            // The binding reads the mode back from the model as its picker index, the inverse of
            // the setter.
            Assert.Equal(1, (int)datasetPane(mode, sent).ProjectRemDurChartXAxisModeIndex);
            // The handler persists the mode under its name, so the next start uses it.
            Assert.Equal("PeriodNumbers", Database.tryReadGlobalSetting(appCtx.Configuration, "project rem dur chart x axis mode").Value);
            // The second period runs from the second snapshot's date to the third's.
            Assert.Equal("Period 2: 15 Jan '24 to 22 Jan '24", (string)datasetPane(model, sent).ReportPeriods[1].Value);
        }

        [Fact]
        public void TheActivityHistogramsSeriesAreMovedRemovedAndAddedFromTheWindow()
        {
            // Each handler is applied to model and its result dropped; the assertions read
            // Program.controllers, which the handlers update.
            var sent = new List<Msg>();
            ((System.Windows.Input.ICommand)datasetPane(model, sent).ActivityTimeSeriesReordered).Execute(ActivityTimeSeries.PendingAccel);
            Program.handleActivityTimeSeriesReordered(model, ((Msg.ActivityTimeSeriesReordered)sent.Last()).item);
            ((System.Windows.Input.ICommand)datasetPane(model, sent).RemoveActivityTimeSeries).Execute(ActivityTimeSeries.NewAccel);
            Program.handleRemoveActivityTimeSeries(model, ((Msg.RemoveActivityTimeSeries)sent.Last()).item);
            ((System.Windows.Input.ICommand)datasetPane(model, sent).AddActivityTimeSeries).Execute("NewAccel");
            Program.handleAddActivityTimeSeries(model, ((Msg.AddActivityTimeSeries)sent.Last()).item);

            // Each of the four activities has its five series, Pending first.
            ActivityHistogramsTableRowView[] rows = Program.controllers.ActivityHistogramsTable.Rows;
            // Four activities with five series each give 20 rows.
            Assert.Equal(20, rows.Length);
            Assert.Equal(new[] { "Pending Accel.", "ACD", "Realized Accel.", "Failed Accel.", "New Accel." }, rows.Take(5).Select(r => r.Cells[2].Text));
        }

        [Fact]
        public void GanttSortsAndFilters()
        {
            // Sort field and direction are set by two handlers, each persisting its choice through
            // appCtx.
            Model sorted = Program.handleSetGanttSortFieldIsAscending(appCtx, Program.handleSetGanttSortField(appCtx, model, ActivitySortField.RemainingEarlyFinish).Item1, false).Item1;
            // Build and the Finish milestone finish together: ties go by activity ID.
            Assert.Equal(new[] { "A1020", "A1030", "A1010", "A1000" }, ganttCodes(sorted));
            // Filtering must be enabled before a filter takes effect; the kept rows stay in the
            // descending sort order.
            Model filtered = Program.handleSetGanttFilterIsActive(appCtx, Program.handleSetGanttIsFilteringEnabled(appCtx, sorted, true).Item1, true, GanttFilter.Completed).Item1;
            Assert.Equal(new[] { "A1010", "A1000" }, ganttCodes(filtered));
            // The settings give the next dataset the same Gantt.
            Gantt.GanttViewState again = Program.createGanttViewState(appCtx, dataset(model).loadedDataset, dataset(model).cache, true, Simulation.defaultParameters);
            Assert.Equal(new[] { GanttFilter.Completed }, again.activeFilters);
            Assert.Same(ActivitySortField.RemainingEarlyFinish, again.sortField);
        }

        [Fact]
        public void GanttGroupsByWbsNodeBeforeItsSort()
        {
            // Two snapshots of the wbs dataset suffice: it has only Kick-off and Design.
            Model wbs = install("wbs", 2);
            Model descending = Program.handleSetGanttSortFieldIsAscending(appCtx, Program.handleSetGanttSortField(appCtx, wbs, ActivitySortField.ActivityId).Item1, false).Item1;
            Assert.Equal(new[] { "A1010", "A1000" }, ganttCodes(descending));
            // Kick-off is in Design phase, Design in Build: the WBS order wins over the sort.
            Assert.Equal(new[] { "A1000", "A1010" }, ganttCodes(Program.handleSetGanttIsGroupedByWbs(appCtx, descending, true).Item1));
            // Grouping is persisted like the sort and read back for the next dataset.
            Assert.True(Program.createGanttViewState(appCtx, dataset(wbs).loadedDataset, dataset(wbs).cache, true, Simulation.defaultParameters).isGroupedByWbs);
        }

        [Fact]
        public void GanttFiltersMatchAnyOrAll()
        {
            Model enabled = Program.handleSetGanttIsFilteringEnabled(appCtx, model, true).Item1;
            // Two filters are made active one after another; by default a row shown by either
            // filter is kept.
            Model both = Program.handleSetGanttFilterIsActive(appCtx, Program.handleSetGanttFilterIsActive(appCtx, enabled, true, GanttFilter.Critical).Item1, true, GanttFilter.Milestones).Item1;
            // Start is a done milestone, Build is critical, Finish is both.
            Assert.Equal(new[] { "A1000", "A1020", "A1030" }, ganttCodes(both));
            // Requiring all filters keeps only rows matching both, here Finish alone.
            Assert.Equal(new[] { "A1030" }, ganttCodes(Program.handleSetGanttMustAllFiltersMatch(appCtx, both, true).Item1));
            Assert.True(Program.createGanttViewState(appCtx, dataset(model).loadedDataset, dataset(model).cache, true, Simulation.defaultParameters).mustAllFiltersMatch);
        }

        [Fact]
        public void TheGanttsControlsOfTheWindowSendTheirMessages()
        {
            var sent = new List<Msg>();
            dynamic window = new Elmish.WPF.ViewModel<Model, Msg>(model, FuncConvert.FromAction<Msg>(sent.Add), Program.bindings());
            dynamic gantt = window.DatasetAnalysis;
            // The sort field the Gantt starts with shows as picker index 2.
            Assert.Equal(2, (int)gantt.GanttSortFieldIndex);
            gantt.GanttSortFieldIndex = 1;
            Assert.Same(ActivitySortField.TopoOrdinal, ((Msg.SetGanttSortField)sent.Last()).item);
            gantt.GanttSubViewIndex = 1;
            Assert.Same(GanttSubView.Trends, ((Msg.GanttChangeSelectedActivitySubView)sent.Last()).item);
            ((System.Windows.Input.ICommand)gantt.SelectActivity).Execute(idOf(model, "A1020"));
            Assert.Equal(idOf(model, "A1020"), ((Msg.SelectActivity)sent.Last()).item.Value);
            // Setting one column's width as text sends the whole column list, so the message
            // carries all five widths with the third now 150.
            window.GanttColumns[2].Width = "150";
            Assert.Equal(new[] { 90.0, 220.0, 150.0, 110.0, 70.0 }, ((Msg.UpdateGanttColumns)sent.Last()).item.Columns.Select(c => c.Width));

            // Picking an other filter enables Add, which makes the picked one active.
            gantt.SelectedGanttNoneActiveFilter = GanttFilter.Completed;
            Assert.Same(Msg.GanttNoneActiveFilterSelected, sent.Last());
            // The flag binding reads the model, so the handled model must be installed before it
            // shows true.
            window.UpdateModel(Program.handleGanttNoneActiveFilterSelected(model).Item1);
            Assert.True((bool)gantt.IsGanttNoneActiveFilterSelected);
            ((System.Windows.Input.ICommand)gantt.AddGanttFilter).Execute(GanttFilter.Completed);
            var add = (Msg.SetGanttFilterIsActive)sent.Last();
            // item1 is the filter and item2 whether it becomes active.
            Assert.True(add.item2 && add.item1.IsCompleted);
            // Clearing the selection of the active-filter list sends its own message, not a filter
            // change.
            gantt.SelectedGanttActiveFilter = null;
            Assert.Same(Msg.GanttActiveFilterUnselected, sent.Last());
        }

        [Fact]
        public void TheCalloutPageStaysWithinThePagesAndExpansionReachesTheWbsTree()
        {
            // Asking to move five pages past the current one stops at the last page, index Length
            // - 1.
            Assert.Equal(model.AnnotationPages.Length - 1, dataset(Program.handleMoveAnnotationPage(model, 5).Item1).networkView.annotations.pageIndex);

            // the WBS pane shows on every screen: its expansion reaches the WBS tree, not the timeline
            Model wbs = Program.handleSetNodeExpansion(model.With(screen: Screen.Timeline), true, 0).Item1;
            Assert.True(dataset(wbs).Views.WbsRoot.IsExpanded);
            Assert.Empty(wbs.TimelineOpenNodes);
            // CollapseAll applies to the same WBS tree that the expansion reached.
            Assert.False(dataset(Program.handleCollapseAll(wbs).Item1).Views.WbsRoot.IsExpanded);
        }

        [Fact]
        public void TheWbsTreeHoldsTheLastSnapshotsWbsUnderTheGanttsNodeIds()
        {
            Model wbs = install("wbs", 2);
            WbsTrees.WbsNodeView root = dataset(wbs).Views.WbsRoot;
            // The WBS children come from the last snapshot; Testing has no activities yet, so its
            // list is empty.
            Assert.Equal(new[] { "Design phase", "Build", "Testing" }, root.Children.Select(c => c.Name));
            Assert.Empty(root.Children[2].ActivityIds);
            // Single requires exactly one WBS node per activity's wbsNode id, and that node must
            // list only that activity.
            Assert.All(dataset(wbs).ganttView.activities, a => Assert.Equal(new[] { a.id }, root.Children.Single(c => c.Id == a.wbsNode).ActivityIds));
        }

        [Fact]
        public void ADatasetOfOneSnapshotInstallsWithNoPeriod()
        {
            Model one = install("slip", 1);
            // With one snapshot there is no period, so the per-period totals are never built and
            // stay null.
            Assert.Equal(0, dataset(one).Histograms.numPeriods);
            Assert.Null(dataset(one).Histograms.cumAccelDetailPeriodTotals);
        }

        [Fact]
        public void NearCriticalTargetAndSchemeChangesAnalyseAgain()
        {
            // The window's box sets its text, which reaches update as days.
            var sent = new List<Msg>();
            // The box's text "2" becomes EditNearCritical; the handler shows the calculation modal
            // and returns a command that reanalyses.
            datasetPane(model, sent).NearCritical = "2";
            Tuple<Model, MsgCmd> edit = Program.handleEditNearCritical(Services.create(), model, ((Msg.EditNearCritical)sent.Single()).item);
            Assert.True(edit.Item1.ModalDisplay.IsCalculationProgress);
            var done = (Msg.ReanalysisCompletedAfterNearCriticalEdit)run(edit.Item2).Single();
            Model edited = Program.handleReanalysisCompletedAfterNearCriticalEdit(appCtx, edit.Item1, done.item1, done.item2).Item1;
            Assert.True(edited.ModalDisplay.IsNoModal);
            // Two days become 960, 2 × 480, in the same minute units as the 1440-minute days
            // below.
            Assert.Equal(960, dataset(edited).analysis.parameters.nearCriticalFloat);
            Assert.Equal(960, dataset(edited).ganttView.nearCriticalFloat);

            // Design as target: its finish (Fri 12 Jan 17:00 as scheduled) slips 4 days to Tue 16 Jan
            // 17:00 in the first week and holds in the second, when the project slips a day more.
            int design = idOf(model, "A1010");
            // The new target is stored at once; the reanalysis result arrives as a message from
            // the returned command.
            Tuple<Model, MsgCmd> target = Program.handleSetTargetActivityView(appCtx, Services.create(), edited, new ElementHandle(design, "Design"));
            Assert.Equal(design, dataset(target.Item1).analysis.parameters.lateDatesTarget.Value);
            PartitionedDataset retargeted = ((Msg.ReanalysisCompletedAfterTargetChanged)run(target.Item2).Single()).item1;
            // Sums the target finish deltas of each period's events, one total per period.
            Func<PartitionedDataset, int[]> deltas = d => d.simulatedDataset.simulations.rawArrayUnsafe.Select(p => p.events.Sum(e => e.targetFinishDelta)).ToArray();
            // 4 × 1440 + 17 × 60 = 6780 minutes, which is Fri 12 Jan 17:00 counted from Mon 8 Jan
            // 00:00.
            Assert.Equal(4 * 1440 + 17 * 60, retargeted.simulatedDataset.simulations.rawArrayUnsafe[0].initialTargetFinish);
            Assert.Equal(new[] { 4 * 1440, 0 }, deltas(retargeted));
            // The unchanged model still holds the project-finish analysis, with the extra day's
            // slip in the second period.
            Assert.Equal(new[] { 4 * 1440, 1440 }, deltas(dataset(model).partitionedDataset));

            Tuple<Model, MsgCmd> scheme = Program.handleSetPartitionScheme(Services.create(), model, PartitionScheme.Monthly);
            // run returns the single reanalysis message, which finishedReAnalyzingSchedule
            // installs in place of the partitioned dataset.
            Model monthly = Program.finishedReAnalyzingSchedule(appCtx, run(scheme.Item2).Single(), scheme.Item1, null).Item1;
            Assert.Same(PartitionScheme.Monthly, monthly.PartitionScheme);
            Assert.Same(PartitionScheme.Monthly, dataset(monthly).partitionedDataset.scheme);
        }

        [Fact]
        public void TheAnalysisSettingsDialogAnalysesAgainWithItsTargetAndThreshold()
        {
            int calls = 0;
            // Wraps the normal calculation to count calls, so the test can check that applying the
            // dialog reanalyses exactly once.
            var services = new Services((session, scheme, parameters, loaded, progress) => { calls++; return Services.create().calculate(session, scheme, parameters, loaded, progress); });
            Model opened = Program.handleOpenAnalysisSettings(model).Item1;
            // The dialog's settings object is changed in place, as its bound controls would; the
            // update handler reads it from the model.
            SimulationSettingsVM settings = dataset(opened).analysis.simulationSettings;
            // As the dialog's choice over the activities and its threshold box set them.
            settings.LateDatesTarget = Program.handleOf(dataset(model).Views.Activities.views[idOf(model, "A1010")]);
            // 2.0 days gives the same 960 as the near-critical text box.
            settings.NearCriticalDays = 2.0;
            Tuple<Model, MsgCmd> apply = Program.handleUpdateAnalysisSettings(services, opened);
            var done = (Msg.ReanalysisCompletedAfterAnalysisSettingsUpdated)run(apply.Item2).Single();
            Model applied = Program.handleReanalysisCompletedAfterAnalysisSettingsUpdated(appCtx, apply.Item1, done.item1, done.item2).Item1;
            Assert.Equal(1, calls);
            Assert.True(applied.ModalDisplay.IsNoModal);
            Assert.Equal("A1010 - Design", applied.TargetActivityView.Text);
            Assert.Equal(960, dataset(applied).analysis.parameters.nearCriticalFloat);
            // Design slips 4 days in the first week and holds in the second.
            Assert.Equal(new[] { 4 * 1440, 0 }, dataset(applied).partitionedDataset.simulatedDataset.simulations.rawArrayUnsafe.Select(p => p.events.Sum(e => e.targetFinishDelta)));
        }

        [Fact]
        public void TheNetworkNodesSelectTheirActivityAndShowItInTheGantt()
        {
            var sent = new List<Msg>();
            Model network = model.With(screen: Screen.Network);
            dynamic pane = datasetPane(network, sent);
            int build = idOf(model, "A1020");
            ((ICommand)pane.NetworkNodeClicked).Execute(new NodeClickParameters(NodeClickType.Select, build));
            ((ICommand)pane.GanttActivityRequested).Execute(FSharpValueOption<int>.NewValueSome(build));
            var click = (Msg.SelectNetworkNode)sent[0];
            Model selected = Program.handleSelectNetworkNode(network, click.item2, click.item1).Item1;
            Assert.True(selected.Screen.IsNetwork);
            Assert.Equal(build, dataset(selected).networkView.selectedNode.Value);
            var request = (Msg.GoToGanttActivity)sent[1];
            // The Gantt is locked first to show that going to an activity unlocks it and selects
            // its row.
            Model gantt = Program.handleGoToGanttActivity(Program.handleSetGanttLock(selected, true).Item1, request._focusBehvaior, request.item1).Item1;
            Assert.True(gantt.Screen.IsGantt);
            Assert.False(dataset(gantt).ganttView.isLocked);
            Assert.Equal(2, dataset(gantt).ganttView.selectedRow.Value);
        }

        [Fact]
        public void TheNetworkKeepsItsLegendPaneAndTheFindBarGoesToTheNetwork()
        {
            var sent = new List<Msg>();
            dynamic pane = datasetPane(model.With(screen: Screen.Gantt), sent);
            // Set on the Gantt screen, yet the flag lands in the network view's state.
            pane.IsLegendPaneExpanded = true;
            ((ICommand)pane.GoToNetworkActivity).Execute(idOf(model, "A1010"));
            Model legend = Program.handleSetIsLegendPaneExpanded(model, ((Msg.SetIsLegendPaneExpanded)sent[0]).item).Item1;
            Assert.True(dataset(legend).networkView.isLegendPaneExpanded);
            // Going to a network activity switches to the network screen and selects that node.
            Model network = Program.handleGoToNetworkActivity(legend.With(screen: Screen.Gantt), ((Msg.GoToNetworkActivity)sent[1]).item).Item1;
            Assert.True(network.Screen.IsNetwork);
            Assert.Equal(idOf(model, "A1010"), dataset(network).networkView.selectedNode.Value);
        }

        [Fact]
        public void ClosingOrClearingFindForgetsTheActivityFound()
        {
            var sent = new List<Msg>();
            // Find is opened first; the arguments are open-search-automatically, then active.
            Model found = Program.handleFindActivity(Program.handleSetIsFindActive(model, false, true).Item1, "build").Item1;
            dynamic pane = datasetPane(found, sent);
            Assert.True(pane.HasActivityToFind);
            ((ICommand)pane.ToggleFind).Execute(null);
            // Find is open, so the toggle sends a message to close it.
            var toggle = (Msg.SetIsFindActive)sent.Single();
            Model closed = Program.handleSetIsFindActive(found, toggle._openSearchAutomatically, toggle._isActive).Item1;
            Assert.False(dataset(closed).Find.IsActive);
            // Closing find also clears the activity found at the model level.
            Assert.True(closed.ActivityToFind.IsNone);
            Model cleared = Program.handleClearFind(found).Item1;
            Assert.True(dataset(cleared).Find.ActivityToFind.IsNone);
            Assert.Equal("", dataset(cleared).Find.Text);
        }

        [Fact]
        public void TheLookAheadAndCumulativeTextsAreSetAndReset()
        {
            // The look-ahead prompt reads answer, so "14" sets 14 days.
            answer = "14";
            Model ahead = Program.handleEditLookAheadPeriod(appCtx, Services.create(), model).Item1;
            Assert.Equal("14 days look-ahead", datasetPane(ahead, new List<Msg>()).ReportLookAhead);
            answer = "two";
            // Text that is not a number leaves the model unchanged, the very same instance.
            Assert.Same(ahead, Program.handleEditLookAheadPeriod(appCtx, Services.create(), ahead).Item1);
            Model cumulative = Program.handleClickCurCumText(appCtx, Services.create(), ahead).Item1;
            Assert.True(dataset(cumulative).reportView.isCumulativeText);
            Model cleared = Program.handleClearTimelineReportOptions(appCtx, cumulative).Item1;
            dynamic clearedPane = datasetPane(cleared, new List<Msg>());
            Assert.Equal("No look-ahead", clearedPane.ReportLookAhead);
            Assert.Equal("Current", clearedPane.ReportTextMode);
            // Clearing the report options also writes the reset cumulative flag to the settings.
            Assert.Equal("false", Database.tryReadGlobalSetting(appCtx.Configuration, "report cumulative text").Value);
        }

        [Fact]
        public void TheThreeExportsWriteTheDatasetsValues()
        {
            Model opened = Program.handleOpenExportReportDialog(model).Item1;
            var dialog = (Program.ModalDisplay.ExportReportDialog)opened.ModalDisplay;
            // The dialog's path is set in place on the dialog object held by the model.
            dialog.item.Path = Path.Combine(folder, "report.xlsx");
            Tuple<Model, MsgCmd> report = Program.handleExportReport(appCtx, opened);
            var reported = (Msg.OnReportExportComplete)run(report.Item2).Single();
            // Completing the report export closes its modal.
            Assert.True(Program.handleOnReportExportComplete(report.Item1, reported.item).Item1.ModalDisplay.IsNoModal);
            Tuple<Model, MsgCmd> gantt = Program.handleExportGantt(appCtx, model);
            Assert.IsType<Msg.OnGanttExportComplete>(run(gantt.Item2).Single());
            Model demo = install("demo");
            // Exporting timeline exceptions needs a timeline with exceptions, hence the demo
            // dataset; its command ends by closing the dialog.
            Assert.Same(Msg.CloseDialog, run(Program.handleExportTimelineExceptions(appCtx, demo).Item2).Single());

            using (var package = new ExcelPackage(new FileInfo(Path.Combine(folder, "report.xlsx"))))
            {
                ExcelWorksheet periods = package.Workbook.Worksheets["Periods"];
                // EPPlus cells are 1-based; row 2 is the first period under the header row, with
                // the old and new target finish and a 4.0-day slip.
                Assert.Equal(new DateTime(2024, 1, 19, 17, 0, 0), periods.Cells[2, 4].GetValue<DateTime>());
                Assert.Equal(new DateTime(2024, 1, 23, 17, 0, 0), periods.Cells[2, 5].GetValue<DateTime>());
                Assert.Equal(4.0, periods.Cells[2, 6].GetValue<double>());
                Assert.Equal(new DateTime(2024, 1, 22, 8, 0, 0), package.Workbook.Worksheets["Project Finish"].Cells[4, 2].GetValue<DateTime>());
            }
            using (var package = new ExcelPackage(new FileInfo(Path.Combine(folder, "slip gantt.xlsx"))))
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets["Gantt"];
                // Rows 2 to 5 hold the four codes under the header, in the Gantt's display order.
                Assert.Equal(ganttCodes(model), Enumerable.Range(2, 4).Select(r => sheet.Cells[r, 1].GetValue<string>()));
                // Row 4 is the third activity, Build, whose name is in column 2.
                Assert.Equal("Build", sheet.Cells[4, 2].GetValue<string>());
            }
            using (var package = new ExcelPackage(new FileInfo(Path.Combine(folder, "demo timeline exceptions.xlsx"))))
            {
                ExcelWorksheet sheet = package.Workbook.Worksheets["Timeline Exceptions"];
                TimelineNode[] periods = dataset(demo).timeline.nodes;
                // One row per leaf entry of every group of every timeline node, plus the header
                // row.
                Assert.Equal(periods.Sum(p => p.cfe.Sum(g => g.cfe.Length)) + 1, sheet.Dimension.End.Row);
                // The first data row carries the labels of the first node, its first group and
                // that group's first entry.
                Assert.Equal((periods[0].label, periods[0].cfe[0].label, periods[0].cfe[0].cfe[0].label),
                    (sheet.Cells[2, 1].GetValue<string>(), sheet.Cells[2, 2].GetValue<string>(), sheet.Cells[2, 3].GetValue<string>()));
            }
        }

        [Fact]
        public void ThePanesSetInTheWindowAreTheLayoutReadAtStart()
        {
            var sent = new List<Msg>();
            dynamic window = new Elmish.WPF.ViewModel<Model, Msg>(model, FuncConvert.FromAction<Msg>(sent.Add), Program.bindings());
            window.ArrowsBottomPane = new ScreenPaneState(false, 1);
            window.GanttPane = new ScreenPaneState(true, 2);
            window.TimelinePane = new ScreenPaneState(true, 3);
            window.TimelineDetailsPane = new ScreenPaneState(false, 4);
            window.BottomPane = new ScreenPaneState(true, 5);
            // Each pane setter sent one UpdatePanes; the cast in foreach relies on sent holding
            // nothing else.
            foreach (Msg.UpdatePanes panes in sent)
            {
                // The returned models are dropped: only the settings the handler writes matter
                // here.
                Program.handleUpdatePanes(appCtx, model, panes._setting, panes._state, panes.item1);
            }
            // A new init reads the saved layouts back.
            PaneStates read = Program.init(appCtx).Item1.PaneStates;
            Assert.Equal(new[] { 1.0, 2, 3, 4, 5 }, new[] { read.ArrowsBottomPane, read.GanttPane, read.TimelinePane, read.TimelineDetailsPane, read.BottomPane }.Select(p => p.Size));
            Assert.False(read.ArrowsBottomPane.IsExpanded || read.TimelineDetailsPane.IsExpanded);
        }

        [Fact]
        public void TheArrowsPaneListsTheDrivingArrowsOfThePeriodWithinTheLookAhead()
        {
            Model report = Program.handleGoToReportSection(install("demo"), ReportSection.ForwardArrows).Item1;
            var sent = new List<Msg>();
            var window = new Elmish.WPF.ViewModel<Model, Msg>(report, FuncConvert.FromAction<Msg>(sent.Add), Program.bindings());
            dynamic pane = ((dynamic)window).DatasetAnalysis;
            // Hands the last message to its handler, asynchronous or not, drops the returned model
            // and refreshes the window with report, so the arrow list shown comes from state the
            // handlers change outside the returned model.
            string[] after(Action act)
            {
                act();
                if (sent.Last() is Msg.ForwardArrowsAnalysisAsyncMessage ahead)
                    Program.handleForwardArrowsAsyncMessage(report, ahead.item);
                else
                    Program.handleForwardArrowsAnalysisMessage(report, ((Msg.ForwardArrowsAnalysisMessage)sent.Last()).item);
                window.UpdateModel(report);
                return (string[])pane.Arrows;
            }
            // One period per snapshot date, at the start of its working day.
            Assert.Equal(new[] { "Mon 8-Jan-24 08:00", "Mon 15-Jan-24 08:00", "Mon 22-Jan-24 08:00" }, (string[])pane.ArrowsPeriods);
            string design = "A1000 → A1010 (FinishToStart)", build = "A1010 → A1020 (FinishToStart)", constraint = "constraint of A1030 → A1030 (FinishFinish)";
            // Two weeks from 8 Jan: the Finish milestone (held to 9 Feb by its constraint) is after them, its arrow leaves to the right.
            Assert.Equal(new[] { design, build, constraint }, (string[])pane.Arrows);
            // Hiding right arrows drops the constraint arrow, whose Finish milestone lies beyond
            // the two-week look-ahead.
            Assert.Equal(new[] { design, build }, after(() => ((ICommand)pane.ToggleRightArrows).Execute(null)));
            object lookaheads = pane.ArrowsLookaheads;
            // Look-ahead index 3 reaches far enough to include the constraint again.
            Assert.Equal(new[] { design, build, constraint }, after(() => pane.ArrowsLookaheadIndex = 3));
            Assert.Equal(new[] { design, build }, after(() => ((ICommand)pane.ToggleAllArrows).Execute(null)));
            // The picker's texts stay the same list, so it keeps its pick.
            Assert.Same(lookaheads, pane.ArrowsLookaheads);
            // Period index 2, the last snapshot, has no driving arrows in range.
            Assert.Empty(after(() => pane.ArrowsPeriodIdx = 2));
            // The new-scenario choice shows only the constraint arrow.
            Assert.Equal(new[] { constraint }, after(() => ((ICommand)pane.NewScenarioArrows).Execute(null)));
        }

        [Fact]
        public void TheLicenceCheckRefusesAtStartAndAfterContinueAndSaysSo()
        {
            // AppLoaded and ClickContinue ask this check; through the licence stand-in it refuses, so update sends Exit.
            var shown = new List<string>();
            // The first dialog function records every message shown, so the test can read the
            // texts the licence check gives.
            Types.ApplicationContext ctx = LoadDatasetTests.context(folder, new Types.Dialogs(shown.Add, _ => true,
                (title, path) => FSharpValueOption<string>.ValueNone, (prompt, text) => FSharpValueOption<string>.ValueNone));
            Assert.False(ctx.SetUp.CheckLicense(ctx.Dialogs, false, true));
            // The flags swap between the check at start and the one after Continue, each giving
            // its own message.
            Assert.False(ctx.SetUp.CheckLicense(ctx.Dialogs, true, false));
            Assert.Equal(new[] { "No licence was found for this computer. The program will close.", "The licence is still missing. The program will close." }, shown);
        }

        [Fact]
        public void SaveAndCloseWithNoLogsGoesOnToTheSave()
        {
            // Allowed to send, but nothing wrote the log folder: 1, which SendLogsAndSave follows with ShutDown (the save).
            appCtx.SetUp.ShowTelemetryPrompt(appCtx.Dialogs);
            // Returns 1 even though nothing was sent, so the save still follows.
            Assert.Equal(1, FSharpAsync.RunSynchronously(appCtx.SetUp.SendLogs(), null, null));
        }

        [Fact]
        public void TheTelemetryAnswerDecidesWhetherTheLogsAreUploaded()
        {
            Directory.CreateDirectory(appCtx.SetUp.LogFolder);
            // A log file exists, so whether it is uploaded depends only on the telemetry answer.
            File.WriteAllText(Path.Combine(appCtx.SetUp.LogFolder, "run.log"), "started");
            string outbox = Path.Combine(folder, "outbox");
            // A context built without dialogs of this test's own; its telemetry prompt refuses.
            Types.ApplicationContext refusing = LoadDatasetTests.context(folder);
            refusing.SetUp.ShowTelemetryPrompt(refusing.Dialogs);
            Assert.Equal(1, FSharpAsync.RunSynchronously(refusing.SetUp.SendLogs(), null, null));
            // Refusing leaves no outbox at all.
            Assert.False(Directory.Exists(outbox));
            appCtx.SetUp.ShowTelemetryPrompt(appCtx.Dialogs);
            Assert.Equal(1, FSharpAsync.RunSynchronously(appCtx.SetUp.SendLogs(), null, null));
            // Accepting uploads the one log file into the outbox.
            Assert.Single(Directory.GetFiles(outbox));
        }

        [Fact]
        public void TheHangIsFoundInsideOtherExceptions()
        {
            // The hang exception is found two levels down, as the inner exception of an exception
            // wrapped in an AggregateException.
            Assert.True(Program.exceptionChainContainsHangException(new AggregateException(new InvalidOperationException("x", new Simulation.HungSimulation()))));
            Assert.False(Program.exceptionChainContainsHangException(new AggregateException(new InvalidOperationException("x"))));
        }
    }
}
