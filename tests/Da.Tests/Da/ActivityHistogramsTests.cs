/*
 * Builds the activity histogram report from three snapshots and checks its table rows, its period
 * totals, its detail grid and its histogram encoding. xUnit creates a new instance for each test,
 * so the constructor runs once per test. It loads the snapshots into a store in a temporary
 * folder, runs the calculation synchronously with each snapshot starting a period, and creates the
 * view over the shared table controller. Each test then reads that view or drives it further.
 * initActivityHistograms has to run before the table holds rows, and Dispose clears the SQLite
 * pools before deleting the folder so that no pooled connection still holds the store's files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Controls;
using Da.Report;
using Da.Views;
using Microsoft.FSharp.Core;
using UtilFs.Collections;
using Xunit;
using static Da.Arrows.Core;

namespace Da.Tests.Da
{
    /// <summary>
    /// Three weekly snapshots (tests/Da.Tests/Data/accel-*.xer, 5-day 8-hour calendar, minutes of
    /// work): Dig (id 0) and Pour (id 1), 2400 each on 8 Jan. On 15 Jan Dig, started Wed 10 Jan, has
    /// 480 left (ACD 1440 + 480 = 1920: 480 pending, new in the progress half), and Pour, not
    /// started, was cut to 1920 (480 pending, new in the revision half). On 22 Jan Dig finished Tue
    /// 16 Jan 12:00 (ACD 2160: of its 480, 240 realized and 240 failed) and Pour, started 15 Jan,
    /// has 960 left (ACD 2400 + 960 = 3360: its 480 failed).
    /// </summary>
    public sealed class ActivityHistogramsTests : IDisposable
    {
        /// <summary>
        /// A unique folder for each instance (a GUID in "N" form has no hyphens), so tests running
        /// in parallel never share a store.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "da-tests-" + Guid.NewGuid().ToString("N"));
        private readonly ActivityHistograms.ActivityHistogramsView view;
        /// <summary>
        /// The view writes its columns and rows into this controller, and the tests read them back
        /// from it.
        /// </summary>
        private readonly ActivityHistogramsTableController table = new ActivityHistogramsTableController();

        public ActivityHistogramsTests()
        {
            Directory.CreateDirectory(folder);
            var appCtx = LoadDatasetTests.context(folder);
            // Windows-1252 from the program's own list of encodings; First throws if that code
            // page is not in the list.
            Encoding encoding = Types.encodings.First(e => e.Encoding.CodePage == 1252).Encoding;
            // The index i becomes each snapshot's number, so the three files are 0, 1 and 2 in the
            // order given here.
            var snapshots = new[] { "accel-2024-01-08.xer", "accel-2024-01-15.xer", "accel-2024-01-22.xer" }
                .Select((f, i) => new ScheduleCaching.SnapshotToLoad(i, LoadDatasetTests.dataFile(f), "101", encoding)).ToArray();
            // A failed load fails the constructor, and with it every test in the class.
            FSharpResult<ScheduleCaching.LoadedDataset, ScheduleCaching.LoadFailureInfo> loaded = DelayCalculation.loadDataset(appCtx, CancellationToken.None, snapshots);
            Assert.True(loaded.IsOk);
            // The cast to Completed throws if the calculation ends in any other case; three
            // snapshots partitioned at every snapshot give the two periods asserted below.
            var calculated = (Types.Cancellable<Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults>>.Completed)Microsoft.FSharp.Control.FSharpAsync.RunSynchronously(
                Services.create().calculate(new Types.CancellableSession(), PartitionScheme.EverySnapshot, Simulation.defaultParameters, loaded.ResultValue, new Progress<DelayCalculation.CalculationProgress>()), null, null);
            view = ActivityHistograms.createView(table, new SuperGridBoxController(), calculated.item.Item1, calculated.item.Item2);
        }

        public void Dispose()
        {
            // Pooled SQLite connections are cleared first, so the store's file is no longer open
            // when the folder is deleted.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The text of each cell in a row except the chart cell, in column order: Id, Name, Series
        /// and then the five period figures.
        /// </summary>
        private string[] seriesTexts(int row)
        {
            return table.Rows[row].Cells.Where(c => c.Column.Kind != ActivityHistogramsTableColumnKind.Chart).Select(c => c.Text).ToArray();
        }

        [Fact]
        public void CreateViewGivesEachActivitysFiguresPerColumn()
        {
            ActivityHistograms.initActivityHistograms(view);

            // Columns: Id, Name, Series, Period 1 Start, Half-Step, Period 2 Start, Half-Step, Period 2 Finish, Chart.
            Assert.Equal(9, table.Columns.Count);
            Assert.Equal("Period 2 Finish", table.Columns[7].Header);
            // Ten rows, five series for each activity; Dig's five series come first.
            Assert.Equal(10, table.Rows.Length);
            // Days of 1440 minutes.
            Assert.Equal(new[] { "A1010", "Dig", "ACD", "1.7", "1.3", "1.3", "1.5", "1.5" }, seriesTexts(0));
            // Pending 480 minutes gives 480 / 1440 = 0.33, shown as 0.3.
            Assert.Equal(new[] { "A1010", "Dig", "Pending Accel.", "0.0", "0.3", "0.3", "0.0", "0.0" }, seriesTexts(1));
            Assert.Equal(new[] { "A1010", "Dig", "New Accel.", "0.0", "0.3", "0.0", "0.0", "0.0" }, seriesTexts(2));
            // Realized and failed are 240 each: 240 / 1440 = 0.17, shown as 0.2.
            Assert.Equal(new[] { "A1010", "Dig", "Realized Accel.", "0.0", "0.0", "0.0", "0.2", "0.0" }, seriesTexts(3));
            Assert.Equal(new[] { "A1010", "Dig", "Failed Accel.", "0.0", "0.0", "0.0", "0.2", "0.0" }, seriesTexts(4));
            // The Chart column shows each series in days.
            Assert.Equal("1.7 1.3 1.3 1.5 1.5", table.Rows[0].Cells.Last().ChartText);
            // Dig is in progress on 15 Jan and complete from its Half-Step on; its ACD repeats.
            ActivityHistogramsTableCell[] acd = table.Rows[0].Cells;
            Assert.Equal(new[] { Drarotro.Scheduling.ActivityStatus.NotStarted, Drarotro.Scheduling.ActivityStatus.InProgress, Drarotro.Scheduling.ActivityStatus.InProgress, Drarotro.Scheduling.ActivityStatus.Completed, Drarotro.Scheduling.ActivityStatus.Completed },
                acd.Where(c => c.Column.Kind == ActivityHistogramsTableColumnKind.Histogram).Select(c => c.Status));
            // The cell at index 7 is Period 2 Finish, which repeats the 2160 of index 6 (Period 2
            // Half-Step); index 6 differs from the 1920 of index 5.
            Assert.True(acd[7].IsSameAsPrevious);
            Assert.False(acd[6].IsSameAsPrevious);

            ActivityHistograms.CumAccelPeriodTotals first = view.cumAccelDetailPeriodTotals;
            // The first period's totals: 480 new in the progress half gives a half-step total of
            // 480, and 480 more in the revision half gives 960 at its finish.
            Assert.Equal(new long[] { 0, 480, 0, 0, 480, 480, 0, 0, 960 },
                new[] { first.periodStartTotalAccel, first.newAccelProgress, first.realizedAccelProgress, first.failedAccelProgress, first.halfStepTotalAccel, first.newAccelRevision, first.realizedAccelRevision, first.failedAccelRevision, first.periodFinishTotalAccel }.Select(v => v.value));
            // Three snapshots bound two periods.
            Assert.Equal(2, view.numPeriods);
            Assert.Equal(2, view.cumAccelDetailPeriodNumRows);
            // Cumulative new accel for each histogram point: 0, then 480, then 960, which holds
            // through the second period because nothing new arises there.
            Assert.Equal(new long[] { 0, 480, 960, 960, 960 }, view.reportDataACD.cumAccelChartData.newAccel);
        }

        [Fact]
        public void TheDetailGridShowsTheChosenPeriod()
        {
            // setPeriod sets the repository's period and then has the grid (WPF) pull its cells.
            view.repository.PeriodId = 1;
            // Grid column indices; the cells of each row are compared in this order.
            var cols = new[] { 0, 2, 5, 15, 6, 7, 8, 11, 16, 12, 13, 14 };
            // Activities whose accel changed in the second period (index 1); rows 0 and 1 are Dig
            // and Pour.
            IReadOnlyCollection<SuperGridBoxCell> cells = view.repository.GetGridCells(view.reportDataACD.actsWithCumAccelChanges.rawArrayUnsafe[1], cols);

            Assert.Equal(new object[] { "A1010", 480L, 240L, 0L, 240L, 240L, 0L, 0L, 0L, 0L, 0L, 0L }, cells.Where(c => c.rowId == 0).Select(c => c.content is ActivityHistograms.PeriodTotalsValue v ? (object)v.value : c.content));
            Assert.Equal(new object[] { "A1020", 480L, 1440L, 0L, 0L, 480L, 0L, 0L, 0L, 0L, 0L, 0L }, cells.Where(c => c.rowId == 1).Select(c => c.content is ActivityHistograms.PeriodTotalsValue v ? (object)v.value : c.content));
            ActivityHistograms.CumAccelPeriodTotals second = view.reportDataACD.periodTotals.rawArrayUnsafe[1];
            // The second period starts with 960 pending (480 each for Dig and Pour); 240 is
            // realized (Dig), 720 fails (Dig 240 + Pour 480) and 0 is left at its finish.
            Assert.Equal((960L, 240L, 720L, 0L), (second.periodStartTotalAccel.value, second.realizedAccelProgress.value, second.failedAccelProgress.value, second.periodFinishTotalAccel.value));
            // Nothing stays pending unchanged through the second period, since all 960 is either
            // realized or failed.
            Assert.Empty(view.reportDataACD.actsWithUnchangedPendingCumAccel.rawArrayUnsafe[1]);
        }

        [Fact]
        public void AHistogramDecodesToItsFullLength()
        {
            var loaded = new List<int>();
            // Pour's realized accel decodes to one value for each of the five histogram points,
            // all zero.
            view.reportDataACD.histogramsRealizedAccel.LoadHistogram(1, loaded);
            Assert.Equal(new[] { 0, 0, 0, 0, 0 }, loaded);

            // Records past the packed range take two words: 40000 times 7, then 3 zeros and 70000.
            var buf = new PooledResizeArray<int>();
            // 40000 is past the packed range, so this record takes two words.
            ActivityHistograms.encodeTimesAndValue(buf, 40000, 7);
            ActivityHistograms.encodeTimesAndValue(buf, 3, 70000);
            int[] words = buf.buf.Take(buf.Count).ToArray();
            // The word count is cast to short, so a handle cannot cover more than 32767 words.
            var handle = new ActivityHistograms.CompressedHistogramsHandle(0, 0, (short)words.Length);
            // Both decoders read the same words; the cumulative flag alone decides how a record is
            // expanded.
            var cumulative = new ActivityHistograms.CompressedHistograms(true, new[] { words }, new TypedIndexArray<ActivityHistograms.CompressedHistogramsHandle>(new[] { handle }));
            var sparse = new ActivityHistograms.CompressedHistograms(false, new[] { words }, new TypedIndexArray<ActivityHistograms.CompressedHistogramsHandle>(new[] { handle }));
            loaded.Clear();
            cumulative.LoadHistogram(0, loaded);
            // Cumulative: a record (n, v) repeats v n times, giving 40000 sevens and then three of
            // 70000.
            Assert.Equal(Enumerable.Repeat(7, 40000).Concat(Enumerable.Repeat(70000, 3)), loaded);
            loaded.Clear();
            sparse.LoadHistogram(0, loaded);
            // Not cumulative: a record (n, v) gives n zeros and then v, giving 40000 zeros, 7,
            // three zeros and 70000.
            Assert.Equal(Enumerable.Repeat(0, 40000).Concat(new[] { 7, 0, 0, 0, 70000 }), loaded);
        }
    }
}
