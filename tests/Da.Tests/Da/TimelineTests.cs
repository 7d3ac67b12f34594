using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Input;
using Controls;
using Da.Shared;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;
using static Da.Arrows.Core;
using Model = Da.Program.Model;
using Msg = Da.Program.Msg;

namespace Da.Tests.Da
{
    /// <summary>
    /// The timeline of calculated test datasets and the details of its nodes. rev-*.xer: two
    /// snapshots (data dates 8 Jan 13:00 and 15 Jan 08:00) of Start (done, its actual finish moved
    /// from 12:00 to 17:00 on 8 Jan), Design (not started, 40 h revised to 56 h, external early
    /// start 9 Jan), Build (moved from the 5-day 8-hour calendar to the 6-day one, its external
    /// early start from 22 to 24 Jan) and Finish. The 5-day calendar's Friday loses its afternoon,
    /// Saturday gets a morning, the 19 Jan holiday goes, 12 Jan becomes a half day and 26 Jan a holiday.
    /// </summary>
    [Collection("Program.controllers")]
    public sealed class TimelineTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "da-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Types.ApplicationContext appCtx;
        private readonly CultureInfo culture = CultureInfo.CurrentCulture;

        public TimelineTests()
        {
            Directory.CreateDirectory(folder);
            appCtx = LoadDatasetTests.context(folder);
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        }

        public void Dispose()
        {
            CultureInfo.CurrentCulture = culture;
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        private ScheduleCaching.LoadedDataset load(string[] files)
        {
            Encoding encoding = Types.encodings.First(e => e.Encoding.CodePage == 1252).Encoding;
            var snapshots = files.Select((f, i) => new ScheduleCaching.SnapshotToLoad(i, LoadDatasetTests.dataFile(f), "101", encoding)).ToArray();
            return DelayCalculation.loadDataset(appCtx, CancellationToken.None, snapshots).ResultValue;
        }

        /// <summary>The window's view model of the installed dataset, as MainWindow.xaml binds it; what it sends goes to sent.</summary>
        private static (Elmish.WPF.ViewModel<Model, Msg>, dynamic) window(Model model, List<Msg> sent)
        {
            var window = new Elmish.WPF.ViewModel<Model, Msg>(model, FuncConvert.FromAction<Msg>(sent.Add), Program.bindings());
            return (window, ((dynamic)window).DatasetAnalysis);
        }

        private (TimelineNode[], TimelineDetailsInputs) calculate(params string[] files)
        {
            ScheduleCaching.LoadedDataset loaded = load(files);
            PartitionedDataset partitioned = ((Types.Cancellable<Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults>>.Completed)ProgramTests.calculate(loaded)).item.Item1;
            Annotations.ScheduleElementViews views = Annotations.ScheduleElementViewsModule.create(loaded);
            // Activity i is drawn as a bar at (100, 20 * i), 50 wide and 10 high.
            var geometry = Enumerable.Range(0, 4).ToDictionary(i => i, i => new Trees.ActivityGeometry(new Trees.BarGeometry(100, 20 * i, 50, 10)));
            var inputs = new TimelineDetailsInputs(partitioned, views, Guid.Empty, new NetworkRenderInputs(10, -30), 1,
                FSharpValueOption<ScheduleStructure.VisualStructure>.NewValueSome(new ScheduleStructure.VisualStructure(new ScheduleStructure.ActivityLayout(geometry))), 7);
            return (TimelineTree.create(partitioned, views), inputs);
        }

        private (TimelineNode[], TimelineDetailsInputs) calculateRev() => calculate("rev-2024-01-08.xer", "rev-2024-01-15.xer");

        private static T details<T>(TimelineDetailsInputs inputs, TimelineNode node)
        {
            FSharpValueOption<ITimelineNodeDetails> result = TimelineDetails.createTimelineNodeDetails(inputs, node);
            return Assert.IsType<T>(result.Value);
        }

        private static TimelineNode revision(TimelineNode period, int kindTag)
        {
            return period.cfe.Single(g => ((TimelineNodeType.ScheduleRevisionGroup)g.nodeType).item.kind.Tag == kindTag).cfe.Single();
        }

        private static string row(SuperListBoxItem item)
        {
            var context = (CalendarDiffLabeledShiftsDataContext)item.DataContext;
            return context.label + ": " + string.Join(" ", context.labels.Select(l => (l.type == CalendarDiffShiftLabelType.Added ? "+" : l.type == CalendarDiffShiftLabelType.Removed ? "-" : "") + l.text));
        }

        [Fact]
        public void TheTimelineHoldsTheRevisionsTheSnapshotsDifferBy()
        {
            TimelineNode[] rev = calculateRev().Item1;
            Assert.Equal(new[] { "Calendar definition revised (1)", "Calendar assignment revised (1)", "Actual finish revised (1)", "Remaining duration revised (1)", "External early start revised (1)" }, rev.Single().cfe.Select(g => g.label));
            Assert.Equal(new[] { "Standard 5 Day", "A1020 Build", "A1000 Start", "A1010 Design", "A1020 Build" }, rev.Single().cfe.Select(g => g.cfe.Single().label));
            // Progress as reported revises nothing: slip-*.xer only progress, demo-*.xer add
            // Review in the first period and a holiday in the second.
            (TimelineNode[] slip, TimelineDetailsInputs slipInputs) = calculate("slip-2024-01-08.xer", "slip-2024-01-15.xer", "slip-2024-01-22.xer");
            Assert.All(slip, period => Assert.Empty(period.cfe));
            // The slip periods move the finish by 4 days and by 1 (real time), the larger first.
            Assert.Equal(new[] { (0, 4 * 1440, 0), (1, 1440, 0) }, TimelineAggregation.TimelineAggregationModule.periodImpacts(slipInputs.partitioned, slip).Select(p => (p.Item1, p.Item2.targetFinishDelay, p.Item2.numRevisions)));
            TimelineNode[] demo = calculate("demo-2024-01-08.xer", "demo-2024-01-15.xer", "demo-2024-01-22.xer").Item1;
            Assert.Equal(new[] { new[] { 0 }, new[] { 2 } }, demo.Select(p => p.cfe.Select(g => ((TimelineNodeType.ScheduleRevisionGroup)g.nodeType).item.kind.Tag).ToArray()));
        }

        [Fact]
        public void TheTimelineHoldsTheWbsNameExternalAndOptionRevisions()
        {
            // wbs-*.xer: Start renamed Kick-off, Design moved from DES to BLD and its lag from
            // activity 31 of project 301 raised to 8 h, DES renamed, TST added, the lag calendar
            // changed from the predecessor's to the successor's.
            TimelineNode period = calculate("wbs-2024-01-08.xer", "wbs-2024-01-15.xer").Item1.Single();
            Assert.Equal(new[] { "WBS assignment revised (1)", "Activity name revised (1)", "External predecessor modified (1)", "WBS node added or removed (1)", "WBS node name revised (1)", "Scheduling option changed (1)" }, period.cfe.Select(g => g.label));
            Assert.Equal(new[] { "A1010 Design", "A1000 Kick-off", "A1010 Design", "WBS.TST Testing (added)", "WBS.DES: Design → Design phase", "Lag calendar: PredecessorCalendar → SuccessorCalendar" }, period.cfe.Select(g => g.cfe.Single().label));
        }

        [Fact]
        public void ARevisionGroupSumsItsStructureChanges()
        {
            (TimelineNode[] demo, TimelineDetailsInputs inputs) = calculate("demo-2024-01-08.xer", "demo-2024-01-15.xer", "demo-2024-01-22.xer");
            var network = details<NetworkRevisedGroupDetails>(inputs, demo[0].cfe.Single());
            // Review and its two relationships (SS from Design, FS to Build) were added.
            Assert.Equal((1, 1, 0, 2, 0, 1), (network.periodNum, network.numAddedActs, network.numRemovedActs, network.numAddedRels, network.numRemovedRels, network.numRevisions));
            Assert.False(TimelineDetails.createTimelineNodeDetails(inputs, demo[0]).IsSome);
        }

        [Fact]
        public void SelectingACalendarEditShowsTheWeekAndExceptionDiffsAndItsActivities()
        {
            (TimelineNode[] timeline, TimelineDetailsInputs inputs) = calculateRev();
            var calendar = details<CalendarDefinitionRevisedDetails>(inputs, revision(timeline[0], ScheduleRevisionKind.Tags.CalendarDefinitionRevised));

            Assert.Equal(("Standard 5 Day", 1, 0, 1), (calendar.calendarName, calendar.numWeekDaysAdded, calendar.numWeekDaysRemoved, calendar.numWeekDaysModified));
            Assert.Equal((1, 1, 1), (calendar.numExceptionsAdded, calendar.numExceptionsRemoved, calendar.numExceptionsModified));
            // Start, Design and Finish stay on it; Build moved to the 6-day calendar.
            Assert.Equal(new[] { 0, 1, 3 }, calendar.activityItems.Select(i => i.Id));
            List<SuperListBoxItem> items = calendar.calendarItems;
            Assert.Equal("Standard Week: 2 week days edited", row(items[1]));
            Assert.Equal("Fri: 08:00-12:00 -13:00-17:00", row(items[7]));
            Assert.Equal("Sat: +08:00-12:00", row(items[8]));
            Assert.Equal("Exceptions: 3 exceptions edited", row(items[9]));
            // The removed holiday falls back to the new Friday; the added one replaces the old.
            Assert.Equal(("Removed: 1 exceptions removed", "Fri, 19-Jan-24: +08:00-12:00 (std.)"), (row(items[10]), row(items[11])));
            Assert.Equal("Fri, 26-Jan-24: non-working -08:00-12:00 -13:00-17:00 -(std.)", row(items[13]));
            Assert.Equal(("Updated: 1 exceptions updated", "Fri, 12-Jan-24: +08:00-12:00"), (row(items[14]), row(items[15])));
            Assert.Equal(new int?[] { 9, 10 }, new[] { items[10].ParentId, items[11].ParentId });
        }

        [Fact]
        public void SelectingARemainingDurationRevisionShowsHoursAndWorkingDays()
        {
            (TimelineNode[] timeline, TimelineDetailsInputs inputs) = calculateRev();
            var duration = details<RemainingDurationRevisedDetails>(inputs, revision(timeline[0], ScheduleRevisionKind.Tags.RemainingDurationRevised));

            Assert.Equal((new DateTime(2024, 1, 8, 13, 0, 0), new DateTime(2024, 1, 15, 8, 0, 0), 1), (duration.beforeDate, duration.afterDate, duration.periodNum));
            // 8 hours a day: 40 h are 5 working days, 56 h 7; nothing was done in the period.
            Assert.Equal((40, 5, 40, 5, 56, 7), (duration.baseHours, duration.baseDays, duration.oldHours, duration.oldDays, duration.newHours, duration.newDays));
            Assert.Equal((16, 2, 0, 0), (duration.revisionHours, duration.revisionDays, duration.doneHours, duration.doneDays));
            Assert.Equal("A1010: Design", duration.activity.edu);
            Assert.Equal((7, 150, 25, 160, -5, "Rem. Duration: 5 wd (40 h) → 7 wd (56 h)"), (duration.callout.calloutId, duration.callout.anchorX, duration.callout.anchorY, duration.callout.boxX, duration.callout.boxY, duration.callout.text));
        }

        [Fact]
        public void SelectingAnActualFinishRevisionShowsBothFinishes()
        {
            (TimelineNode[] timeline, TimelineDetailsInputs inputs) = calculateRev();
            var finish = details<ActualFinishRevisedDetails>(inputs, revision(timeline[0], ScheduleRevisionKind.Tags.ActualFinishRevised));

            Assert.Equal((new DateTime(2024, 1, 8, 12, 0, 0), new DateTime(2024, 1, 8, 17, 0, 0)), (finish.before.Value, finish.after.Value));
            Assert.Equal("Actual Finish: 01/08/2024 12:00:00 → 01/08/2024 17:00:00", finish.callout.text);
        }

        [Fact]
        public void SelectingAnExternalEarlyStartRevisionListsTheContributorsLatestFirst()
        {
            (TimelineNode[] timeline, TimelineDetailsInputs inputs) = calculateRev();
            var ees = details<ExternalEarlyStartRevisedDetails>(inputs, revision(timeline[0], ScheduleRevisionKind.Tags.ExternalEarlyStartRevised));

            Assert.Equal((new DateTime(2024, 1, 22, 8, 0, 0), new DateTime(2024, 1, 24, 8, 0, 0)), (ees.before.Value, ees.after.Value));
            var contributors = ees.contributorItems.Select(i => (i.TemplateId, ((ExternalEarlyStartContributorDataContext)i.DataContext).activity.view.code, ((ExternalEarlyStartContributorDataContext)i.DataContext).afterText));
            Assert.Equal(new[] { (0, "A1020", "Wed 24-Jan-24 08:00"), (1, "A1010", "Tue 9-Jan-24 08:00") }, contributors);
        }

        [Fact]
        public void TheWindowsTimelineIsATreeWhoseRevisionsShowTheirDetails()
        {
            Model rev = ProgramTests.install(appCtx, "rev-2024-01-08.xer", "rev-2024-01-15.xer");
            var sent = new List<Msg>();
            (Elmish.WPF.ViewModel<Model, Msg> main, dynamic pane) = window(rev, sent);
            // The tree's items and their children (cfe): the period, its groups, their revisions.
            TimelineNode period = ((TimelineNode[])pane.TimelineNodes).Single();
            Assert.Equal("Remaining duration revised (1)", period.cfe[3].label);
            ((ICommand)pane.SelectTimelineNode).Execute(period.cfe[3].cfe[0]);
            Model selected = Program.handleSelectTimelineNode(rev, ((Msg.SelectTimelineNode)sent.Single()).item).Item1;
            Assert.Same(period.cfe[3].cfe[0], selected.ReferenceDatasetAnalysis.Value.timeline.selectedNode.Value);
            main.UpdateModel(selected);
            Assert.IsType<RemainingDurationRevisedDetails>((object)pane.TimelineNodeDetails);
        }

        [Fact]
        public void ARevisionSortKeyOfTheWindowReordersTheRevisionsUnderEachGroup()
        {
            // accel-*.xer: the remaining durations of A1010 Dig and A1020 Pour are revised in period 1.
            Model accel = ProgramTests.install(appCtx, "accel-2024-01-08.xer", "accel-2024-01-15.xer");
            var sent = new List<Msg>();
            (Elmish.WPF.ViewModel<Model, Msg> main, dynamic pane) = window(accel, sent);
            string[] revisions() => ((TimelineNode[])pane.TimelineNodes).Single().cfe.Single().cfe.Select(r => r.label).ToArray();
            Assert.Equal(new[] { "A1010 Dig", "A1020 Pour" }, revisions());
            // The activity revisions' first key: activity ID, descending.
            dynamic activityFirst = ((IEnumerable<object>)pane.RevisionSortKeys).First();
            activityFirst.KeyIndex = 0;
            activityFirst.DirectionIndex = 1;
            var key = (Msg.ChangeRevisionSortKey)sent[0];
            var direction = (Msg.ChangeRevisionSortKeyDirection)sent[1];
            Model keyed = Program.handleChangeRevisionSortKey(accel, key.item1, key._keyNumber, key.item3).Item1;
            main.UpdateModel(Program.handleChangeRevisionSortKeyDirection(keyed, direction.item1, direction._keyNumber, direction.item3).Item1);
            Assert.Equal((0, 1), ((int)activityFirst.KeyIndex, (int)activityFirst.DirectionIndex));
            Assert.Equal(new[] { "A1020 Pour", "A1010 Dig" }, revisions());
            // The relationship revisions' keys leave them as they are.
            main.UpdateModel(Program.handleChangeRevisionSortKey(accel, RevisionEventKind.RelationshipRevisions, 0, RevisionSortKey.ActivityName).Item1);
            Assert.Equal(new[] { "A1010 Dig", "A1020 Pour" }, revisions());
        }
    }
}
