using System;
using System.Collections.Generic;
using System.Linq;
using Da.Shared;
using Da.Views;
using Microsoft.FSharp.Core;
using Xunit;
using Msg = Da.Program.Msg;
using Model = Da.Program.Model;

namespace Da.Tests.Da
{
    /// <summary>
    /// The Gantt screen on the slip-*.xer dataset as ProgramTests installs it. As of the last
    /// snapshot (data date 22 Jan 08:00) Start (done) remains at 8 Jan 08:00, Design (done) at
    /// 16 Jan 17:00, Build from 22 Jan 08:00 to 24 Jan 17:00, and the Finish milestone at 24 Jan 17:00.
    /// </summary>
    [Collection("Program.controllers")]
    public sealed class GanttTests : IDisposable
    {
        private readonly ProgramTests program = new ProgramTests();

        public void Dispose() => program.Dispose();

        private Model model => program.model;

        private int idOf(string code) => model.ReferenceDatasetAnalysis.Value.ganttView.activities.First(a => a.code == code).id;

        private static GanttRow row(string code) => Program.controllers.Gantt.Rows.Single(r => r.activity.code == code);

        [Fact]
        public void EachRowHasItsBarOnTheDatasetsScaleAndZoomToBarZoomsToTheSelectedBar()
        {
            // The dataset's first start is at the left edge, its last finish where a milestone's bar still shows.
            double width = GanttController.ChartWidth - GanttController.MinBarWidth;
            Assert.Equal(0, row("A1000").barLeft);
            Assert.Equal(width, row("A1020").barLeft + row("A1020").barWidth, 6);
            Assert.Equal(width, row("A1030").barLeft, 6);
            Assert.Equal(GanttController.MinBarWidth, row("A1030").barWidth);
            Assert.Equal(new DateTime(2024, 1, 24, 17, 0, 0), row("A1020").finish);
            double buildLeft = row("A1020").barLeft;
            // Filtered rows keep the dataset's scale.
            Program.handleSetGanttFilterIsActive(program.appCtx, Program.handleSetGanttIsFilteringEnabled(program.appCtx, model, true).Item1, true, GanttFilter.Critical);
            Assert.Equal(new[] { "A1020", "A1030" }, Program.controllers.Gantt.Rows.Select(r => r.activity.code));
            Assert.Equal(buildLeft, row("A1020").barLeft);

            // ZoomToBar: the bar fills the middle half of the chart, while its activity is selected.
            Model zoomed = Program.handleGoToGanttActivity(model, ActivityFocusBehavior.ZoomToBar, FSharpValueOption<int>.NewValueSome(idOf("A1020"))).Item1;
            Assert.Equal(width / 4, row("A1020").barLeft, 6);
            Assert.Equal(width / 2, row("A1020").barWidth, 6);
            Assert.Equal(new DateTime(2024, 1, 21, 3, 30, 0), Program.controllers.Gantt.ChartStart);
            Program.handleGanttSelectRow(zoomed, FSharpValueOption<int>.NewValueSome(0));
            Assert.Equal(buildLeft, row("A1020").barLeft);
        }

        [Fact]
        public void ALockedGanttsDetailsStayWithItsRow()
        {
            Model locked = Program.handleSetGanttLock(Program.handleGanttSelectRow(model, FSharpValueOption<int>.NewValueSome(2)).Item1, true).Item1;
            Model other = Program.handleSelectActivity(locked, FSharpValueOption<int>.NewValueSome(idOf("A1010"))).Item1;
            Assert.Equal("Build", Program.controllers.SelectedActivityDetails.Info.name);
            // The other views select the activity, the locked Gantt keeps its row.
            Assert.Equal(("A1020", idOf("A1010")), (other.ReferenceDatasetAnalysis.Value.ganttView.selectedActivity.Value.code, other.SelectedActivity.Value));
            Program.handleSelectActivity(Program.handleSetGanttLock(locked, false).Item1, FSharpValueOption<int>.NewValueSome(idOf("A1010")));
            Assert.Equal("Design", Program.controllers.SelectedActivityDetails.Info.name);
        }

        [Fact]
        public void TheSubViewsCycleThroughDetailsAndTrends()
        {
            Model trends = Program.handleGanttCycleNextSubView(model).Item1;
            Assert.Same(GanttSubView.Trends, trends.ReferenceDatasetAnalysis.Value.ganttView.subView);
            Assert.Same(GanttSubView.Details, Program.handleGanttCycleNextSubView(trends).Item1.ReferenceDatasetAnalysis.Value.ganttView.subView);
        }

        [Fact]
        public void TheWindowShowsTheSchedulesDetails()
        {
            dynamic window = new Elmish.WPF.ViewModel<Model, Msg>(model, FuncConvert.FromAction<Msg>(_ => { }), Program.bindings());
            ScheduleInfoValues info = window.ScheduleDetails.Info;
            Assert.Equal(new DateTime(2024, 1, 22, 8, 0, 0), info.dataDate);
            Assert.Equal(new DateTime(2024, 1, 24, 17, 0, 0), info.projectFinish);
            Assert.Equal(4, info.activitiesCount);
            // Build and Finish.
            Assert.Equal(2, info.criticalCount);
        }
    }
}
