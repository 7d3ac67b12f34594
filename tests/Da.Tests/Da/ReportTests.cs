/*
 * Checks the chart tables and period totals that the window's dataset pane binds for the report
 * screen. Each test installs a three-snapshot dataset through ProgramTests.install, then reads a
 * table from the dynamic bindings through report(). Each table is a string array whose first row
 * is the header. The tests pass the model through the program's handlers for series mode, axis
 * mode and period navigation, then read the table again from the new model. Each test instance
 * works in its own temporary folder, which is deleted on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Da.Report;
using Da.Shared;
using Da.Views;
using Microsoft.FSharp.Core;
using Xunit;
using static Da.Arrows.Core;
using Msg = Da.Program.Msg;
using Model = Da.Program.Model;

namespace Da.Tests.Da
{
    /// <summary>
    /// The report screen as the window binds it, on the slip-*.xer dataset (see
    /// DelayCalculationTests: the project finishes on 19, 23 and 24 Jan, 17:00, at the data dates
    /// 8, 15 and 22 Jan, 08:00) and the accel-*.xer one (see ActivityHistogramsTests).
    /// The program's controllers are shared with ProgramTests, so the two do not run at once.
    /// </summary>
    [Collection("Program.controllers")]
    public sealed class ReportTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each test's dataset files apart from every other test's.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "da-report-" + Guid.NewGuid().ToString("N"));
        private readonly Types.ApplicationContext appCtx;

        public ReportTests()
        {
            Directory.CreateDirectory(folder);
            appCtx = LoadDatasetTests.context(folder);
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep the database files open, and then the recursive
            // delete that follows would fail.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        /// <summary>The model once prefix-2024-01-08/15/22.xer are loaded, calculated and installed as the program does.</summary>
        private Model install(string prefix) => ProgramTests.install(appCtx, prefix + "-2024-01-08.xer", prefix + "-2024-01-15.xer", prefix + "-2024-01-22.xer");

        /// <summary>The dataset's bindings of the window over the model.</summary>
        private static dynamic report(Model m) => ProgramTests.datasetPane(m, new List<Msg>());

        /// <summary>
        /// Skips the header row and takes one cell from each data row, so the three slip snapshots
        /// give three values.
        /// </summary>
        private static string[] column(string[][] chart, int index) => chart.Skip(1).Select(r => r[index]).ToArray();

        [Fact]
        public void TheProjectFinishChartShowsEachSnapshotsFinishOrHowFarItMovedEachPeriod()
        {
            Model slip = install("slip");
            Assert.Equal(new[] { new[] { "Data date", "Project finish" }, new[] { "8 Jan 2024", "19 Jan 2024" }, new[] { "15 Jan 2024", "23 Jan 2024" }, new[] { "22 Jan 2024", "24 Jan 2024" } },
                (string[][])report(slip).ProjectFinishChart);
            // Each handler returns a tuple whose Item1 is the new model, and the chart changes
            // only when that model is bound again.
            Model perPeriod = Program.handleSetProjectFinishChartSeriesMode(appCtx, slip, ChartSeriesMode.PerPeriod).Item1;
            Model numbered = Program.handleSetProjectFinishChartXAxisMode(appCtx, perPeriod, ChartXAxisMode.PeriodNumbers).Item1;
            // Each period's value is the change in finish between consecutive data dates: 19 to 23
            // Jan gives 4.0 and 23 to 24 Jan gives 1.0.
            Assert.Equal(new[] { new[] { "Period", "Finish moved (days)" }, new[] { "1", "4.0" }, new[] { "2", "1.0" } }, (string[][])report(numbered).ProjectFinishChart);
        }

        [Fact]
        public void TheRemainingDurationChartShowsTheDaysFromEachDataDateToTheProjectFinish()
        {
            Model slip = install("slip");
            // The days are real time to one decimal: 8 Jan 08:00 to 19 Jan 17:00 is 11 days 9
            // hours, or 11.375, which shows as 11.4.
            Assert.Equal(new[] { "11.4", "8.4", "2.4" }, column((string[][])report(slip).ProjectRemDurChart, 1));
            Model perPeriod = Program.handleSetProjectRemDurChartSeriesMode(appCtx, slip, ChartSeriesMode.PerPeriod).Item1;
            Model numbered = Program.handleSetProjectRemDurChartXAxisMode(appCtx, perPeriod, ChartXAxisMode.PeriodNumbers).Item1;
            // Per period, each value is the difference of consecutive remaining durations: 8.4 −
            // 11.4 = −3.0 and 2.4 − 8.4 = −6.0.
            Assert.Equal(new[] { new[] { "1", "-3.0" }, new[] { "2", "-6.0" } }, ((string[][])report(numbered).ProjectRemDurChart).Skip(1));
        }

        [Fact]
        public void TheCumulativeAccelerationChartShowsTheTotalsAtEachColumnOrTheirChangeEachPeriod()
        {
            Model accel = install("accel");
            // Start, Half-Step of period 1, its Finish (15 Jan), then period 2's (22 Jan).
            Assert.Equal(new[] { "Data date", "Pending", "New", "Realized", "Failed" }, ((string[][])report(accel).CumAccelChart)[0]);
            Assert.Equal(new[] { "8 Jan 2024", "15 Jan 2024", "15 Jan 2024", "22 Jan 2024", "22 Jan 2024" }, column((string[][])report(accel).CumAccelChart, 0));
            Assert.Equal(new[] { "0.0", "0.3", "0.7", "0.0", "0.0" }, column((string[][])report(accel).CumAccelChart, 1));
            Assert.Equal(new[] { "0.0", "0.0", "0.0", "0.5", "0.5" }, column((string[][])report(accel).CumAccelChart, 4));
            Model perPeriod = Program.handleSetCumAccelChartSeriesMode(appCtx, accel, ChartSeriesMode.PerPeriod).Item1;
            Model numbered = Program.handleSetCumAccelChartXAxisMode(appCtx, perPeriod, ChartXAxisMode.PeriodNumbers).Item1;
            // Each period's row compares the period finish columns: pending goes 0.0 → 0.7 → 0.0,
            // which gives 0.7 and then −0.7, and failed goes 0.0 → 0.5.
            Assert.Equal(new[] { new[] { "1", "0.7", "0.7", "0.0", "0.0" }, new[] { "2", "-0.7", "0.0", "0.2", "0.5" } }, ((string[][])report(numbered).CumAccelChart).Skip(1));
        }

        [Fact]
        public void TheOverviewAndDetailPeriodsBoundTheChartsAndFitShowsThemWhole()
        {
            Model slip = install("slip");
            Assert.Equal(3, column((string[][])report(slip).ProjectRemDurChart, 0).Length);
            // Detail on period 0 limits the charts to that period's two data dates.
            Model first = Program.handleGoToPeriodDetail(slip, 0).Item1;
            Assert.Equal(new[] { "8 Jan 2024", "15 Jan 2024" }, column((string[][])report(first).ProjectFinishChart, 0));
            // Period 1 is set as both detail and overview, so the charts cover 15 to 22 Jan.
            Model second = Program.handleGoToPeriodOverview(Program.handleGoToPeriodDetail(first, 1).Item1, 1).Item1;
            Assert.Equal(new[] { "15 Jan 2024", "22 Jan 2024" }, column((string[][])report(second).ProjectRemDurChart, 0));
            Model perPeriod = Program.handleSetCumAccelChartSeriesMode(appCtx, Program.handleSetCumAccelChartXAxisMode(appCtx, second, ChartXAxisMode.PeriodNumbers).Item1, ChartSeriesMode.PerPeriod).Item1;
            // With only period 1 in view, the single per-period row keeps its number in the
            // dataset, 2, rather than starting again at 1.
            Assert.Equal(new[] { "2" }, column((string[][])report(perPeriod).CumAccelChart, 0));
            // Fit goes back to all three data dates.
            Assert.Equal(3, column((string[][])report(Program.handleGoToExtremeToFit(second).Item1).ProjectFinishChart, 0).Length);
        }

        [Fact]
        public void ThePeriodsAccelerationTotalsShowDays()
        {
            Model accel = install("accel");
            // Period 1: Dig's 480 minutes new in the progress half, Pour's in the revision half.
            var totals = (ActivityHistograms.CumAccelPeriodTotals)report(accel).CumAccelPeriodTotals;
            // The values are in days: 480 minutes is 0.33 day, shown as 0.3, and both halves
            // together, 960 minutes, give 0.7.
            Assert.Equal(("0.3", "0.7"), (totals.newAccelProgress.DisplayValue, totals.periodFinishTotalAccel.DisplayValue));
        }
    }
}
