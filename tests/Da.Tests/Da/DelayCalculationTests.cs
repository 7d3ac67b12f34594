using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.FSharp.Core;
using Xunit;
using static Da.Arrows.Core;

namespace Da.Tests.Da
{
    /// <summary>
    /// Three weekly snapshots (tests/Da.Tests/Data/slip-*.xer) on a 5-day 8-hour calendar: Start is
    /// done on Mon 8 Jan 08:00, then Design (40 h), Build (40 h) and the Finish milestone, FS each.
    /// On 15 Jan Design has 16 h left (it did 24 h of its 40), on 22 Jan it finished on 16 Jan 17:00
    /// and Build, started 17 Jan 08:00, has 24 h left (it did 16 h of the 24 it could). Minutes
    /// count from 8 Jan 00:00.
    /// </summary>
    public sealed class DelayCalculationTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "da-tests-" + Guid.NewGuid().ToString("N"));
        private readonly Types.ApplicationContext appCtx;

        public DelayCalculationTests()
        {
            Directory.CreateDirectory(folder);
            appCtx = LoadDatasetTests.context(folder);
        }

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        private static int at(int day, int hour) => (day - 8) * 1440 + hour * 60;

        private ScheduleCaching.LoadedDataset loadSlip() => load("slip-2024-01-08.xer", "slip-2024-01-15.xer", "slip-2024-01-22.xer");

        private ScheduleCaching.LoadedDataset load(params string[] files)
        {
            Encoding encoding = Types.encodings.First(e => e.Encoding.CodePage == 1252).Encoding;
            var snapshots = files
                .Select((f, i) => new ScheduleCaching.SnapshotToLoad(i, LoadDatasetTests.dataFile(f), "101", encoding)).ToArray();
            FSharpResult<ScheduleCaching.LoadedDataset, ScheduleCaching.LoadFailureInfo> result = DelayCalculation.loadDataset(appCtx, CancellationToken.None, snapshots);
            Assert.True(result.IsOk);
            return result.ResultValue;
        }

        private sealed class RecordedProgress : IProgress<DelayCalculation.CalculationProgress>
        {
            internal readonly List<DelayCalculation.CalculationProgress> reports = new List<DelayCalculation.CalculationProgress>();
            internal Action onReport = () => { };

            public void Report(DelayCalculation.CalculationProgress value)
            {
                reports.Add(value);
                onReport();
            }
        }

        /// <summary>The calculation as the program runs it (Services.calculate), which must complete.</summary>
        private static Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults> calculate(ScheduleCaching.LoadedDataset dataset, Simulation.SimulationParameters parameters, RecordedProgress progress)
        {
            Types.Cancellable<Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults>> result =
                Microsoft.FSharp.Control.FSharpAsync.RunSynchronously(Services.create().calculate(new Types.CancellableSession(), PartitionScheme.EverySnapshot, parameters, dataset, progress), FSharpOption<int>.None, FSharpOption<CancellationToken>.None);

            Assert.True(result.IsCompleted);
            return ((Types.Cancellable<Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults>>.Completed)result).item;
        }

        /// <summary>The periods as the program calculates them; the default parameters unless given.</summary>
        private static Simulation.DiffSimulation[] simulate(ScheduleCaching.LoadedDataset dataset, RecordedProgress progress, Simulation.SimulationParameters parameters = null) =>
            calculate(dataset, parameters ?? Simulation.defaultParameters, progress).Item1.simulatedDataset.simulations.rawArrayUnsafe;

        [Fact]
        public void SlippingProgressMovesTheTargetFinishByTheHandCalculatedAmounts()
        {
            var progress = new RecordedProgress();
            ScheduleCaching.LoadedDataset dataset = loadSlip();
            Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults> result = calculate(dataset, Simulation.defaultParameters, progress);
            Simulation.DiffSimulation[] periods = result.Item1.simulatedDataset.simulations.rawArrayUnsafe;
            // Period 1: Fri 19 Jan 17:00 as scheduled on 8 Jan; Design stalls from Wed 10 Jan 17:00
            // with 16 h left, two working days that end up as Tue 23 Jan 17:00.
            Assert.Equal(at(19, 17), periods[0].initialTargetFinish);
            Assert.Equal(at(23, 17), periods[0].finalTargetFinish);
            Assert.Equal(at(23, 17) - at(19, 17), periods[0].events.Sum(e => e.targetFinishDelta));
            Assert.All(periods[0].events.Where(e => e.start < at(10, 17)), e => Assert.Equal(0, e.targetFinishDelta));
            // The first four hours of stalling (Thu 08:00-12:00) move Build's finish from Fri 19 Jan
            // 17:00 to Mon 22 Jan 12:00.
            Simulation.SimulationEvent firstStall = periods[0].events.First(e => e.targetFinishDelta != 0);
            Assert.Equal(at(22, 12) - at(19, 17), periods[0].events.Where(e => e.finish <= at(11, 12)).Sum(e => e.targetFinishDelta));
            Assert.Contains(new Simulation.ActivityInterval(1, Simulation.IntervalStatus.Stalling, Simulation.Criticality.Critical), ((Simulation.SimulationEventDetail.Interval)firstStall.detail).item);
            // Period 2: Build does 16 h of the 24 it could from Wed 17 Jan: one day later.
            Assert.Equal(at(24, 17) - at(23, 17), periods[1].events.Sum(e => e.targetFinishDelta));
            Assert.Equal(at(24, 17), periods[1].finalTargetFinish);
            // The data date moves the stalled finish only in working time: no moving interval starts
            // at night or at a block's end (as one did at 17:00, running on over the night).
            Assert.All(periods.SelectMany(p => p.events).Where(e => e.targetFinishDelta != 0), e => Assert.True(e.start / 1440 % 7 < 5 && (e.start % 1440 is >= 8 * 60 and < 12 * 60 or >= 13 * 60 and < 17 * 60), e.start.ToString()));
            DelayCalculation.CalculationProgress last = progress.reports.Last();
            Assert.Equal((2, 2, "Simulate", 100), (last.Stage, last.NumStages, last.StageName, last.Percent));

            // The driving paths and driving virtual relationships name the chain. Activities by
            // unified id: Start 0, Design 1, Build 2, Finish 3.
            Assert.Equal(new[] { 1, 2, 3 }, periods[0].drivingPaths[periods[0].drivingPathsSequence[0].pathsId]);
            Types.VirtualNetworkSnapshot network = dataset.unifiedSchedule.virtualNetwork;
            var drivingLinks = result.Item3.drivingVirtualRelationships.rawArrayUnsafe[0].Select(v => (network.relationships.rawArrayUnsafe[v].predecessor, network.relationships.rawArrayUnsafe[v].successor));
            Assert.Equal(new[] { (0, 1), (1, 2), (2, 3) }, drivingLinks);
            // On 22 Jan Start and Design are done: only Build still drives Finish.
            Assert.Equal(new[] { (2, 3) }, result.Item3.drivingVirtualRelationships.rawArrayUnsafe[2].Select(v => (network.relationships.rawArrayUnsafe[v].predecessor, network.relationships.rawArrayUnsafe[v].successor)));
        }

        /// <summary>
        /// stall-*.xer: the slip network on a 07:00-11:00, 12:00-16:00 calendar, with data dates at
        /// midnight. Design starts Mon 8 Jan 07:00 and stalls on Fri 12 Jan with 8 h left; on 15 Jan
        /// it is in progress, finishes that day, and Build, started 16 Jan 07:00, stalls on Fri 19 Jan.
        /// The stalled activity holds the finish in every interval that moves it, those that begin
        /// as work resumes after the 11:00 break too, and nothing runs out of sequence (nor at night).
        /// </summary>
        [Fact]
        public void EachIntervalsDelayGoesToTheStalledActivityThatHoldsTheFinish()
        {
            Simulation.DiffSimulation[] periods = simulate(load("stall-2024-01-08.xer", "stall-2024-01-15.xer", "stall-2024-01-22.xer"), new RecordedProgress());

            // Period 1: 8 h stalled move Build's finish from Fri 19 to Mon 22 Jan; period 2: 8 h more.
            foreach ((int period, int stalled, int delay) in new[] { (0, 1, 3 * 1440), (1, 2, 1440) })
            {
                var intervals = periods[period].events.Where(e => e.detail.IsInterval).Select(e => (e.targetFinishDelta, activities: ((Simulation.SimulationEventDetail.Interval)e.detail).item)).ToArray();
                Assert.Equal(delay, intervals.Sum(i => i.targetFinishDelta));
                Assert.All(intervals.Where(i => i.targetFinishDelta != 0), i => Assert.Equal(new[] { new Simulation.ActivityInterval(stalled, Simulation.IntervalStatus.Stalling, Simulation.Criticality.Critical) }, i.activities));
                Assert.DoesNotContain(intervals.SelectMany(i => i.activities), a => a.status == Simulation.IntervalStatus.ExecutingOutOfSequence);
            }
        }

        /// <summary>
        /// accel-*.xer (see ActivityHistogramsTests): Dig (id 0) and Pour, unrelated, on an 08:00-12:00,
        /// 13:00-17:00 calendar. Dig is the target and the late dates end at its finish, as the
        /// analysis settings set them, so what drives it is critical when its finish jumps: over the
        /// weekend as it postpones from Mon 8 Jan 08:00, over the night as it runs out of work on Mon
        /// 15 Jan at 17:00. Each moving event names what moved it, and they add up to the target's move.
        /// </summary>
        [Fact]
        public void WithTheLateDatesAtTheTargetActivityEachOfItsMovesNamesWhatMovedIt()
        {
            var parameters = new Simulation.SimulationParameters(FSharpValueOption<int>.NewValueSome(0), 2 * 480, FSharpValueOption<int>.NewValueSome(0));
            Simulation.DiffSimulation[] periods = simulate(load("accel-2024-01-08.xer", "accel-2024-01-15.xer", "accel-2024-01-22.xer"), new RecordedProgress(), parameters);

            Assert.Equal((at(12, 17), at(16, 17)), (periods[0].initialTargetFinish, periods[0].finalTargetFinish));
            Assert.Equal((at(15, 17), at(16, 12)), (periods[1].initialTargetFinish, periods[1].finalTargetFinish));
            Assert.All(periods, p => Assert.Equal(p.finalTargetFinish - p.initialTargetFinish, p.events.Sum(e => e.targetFinishDelta)));
            Assert.All(periods.SelectMany(p => p.events).Where(e => e.targetFinishDelta != 0), e => Assert.Contains(0, e.detail switch
            {
                Simulation.SimulationEventDetail.FinishJumps f => f.item.Select(j => j.act),
                Simulation.SimulationEventDetail.StartJumps j => j.item.Select(j => j.act),
                Simulation.SimulationEventDetail.Interval i => i.item.Select(a => a.act),
                _ => Enumerable.Empty<int>()
            }));
        }

        [Fact]
        public void NegativeFloatIsCritical()
        {
            // Finish has to finish on Thu 18 Jan 17:00, a day before the chain reaches it: the chain has -1 day of float.
            string[] files = new[] { "slip-2024-01-08.xer", "slip-2024-01-15.xer" }.Select(f =>
            {
                string path = Path.Combine(folder, f);
                File.WriteAllText(path, File.ReadAllText(LoadDatasetTests.dataFile(f)).Replace("A1030\tFinish\t0\t0\t\t\t\t", "A1030\tFinish\t0\t0\t\t\tCS_MANDFIN\t2024-01-18 17:00"));
                return path;
            }).ToArray();
            Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults> result = calculate(load(files), Simulation.defaultParameters, new RecordedProgress());

            var intervals = result.Item1.simulatedDataset.simulations.rawArrayUnsafe[0].events.Select(e => e.detail).OfType<Simulation.SimulationEventDetail.Interval>().SelectMany(i => i.item).Where(i => i.act == 1);
            Assert.All(intervals.Where(i => i.status != Simulation.IntervalStatus.ExecutingOutOfSequence), i => Assert.Equal(Simulation.Criticality.Critical, i.criticality));
        }

        [Fact]
        public void CancellingTheSessionEndsTheCalculationAsCancelled()
        {
            var session = new Types.CancellableSession();
            var progress = new RecordedProgress();
            progress.onReport = () => session.TryCancelCurrentSession();
            Types.Cancellable<Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults>> result =
                Microsoft.FSharp.Control.FSharpAsync.RunSynchronously(Services.create().calculate(session, PartitionScheme.EverySnapshot, Simulation.defaultParameters, loadSlip(), progress), FSharpOption<int>.None, FSharpOption<CancellationToken>.None);

            Assert.True(result.IsCancelled);
            Assert.False(session.TryCancelCurrentSession());
        }

        [Fact]
        public void APeriodThatCannotAdvanceThrowsHungSimulation()
        {
            ScheduleCaching.CustomizedDataset dataset = ScheduleCaching.withoutCustomizations(loadSlip());
            Customization.CustomizedSnapshot snapshot = dataset.snapshots.rawArrayUnsafe[1];
            Customization.CustomizedDiff sameDate = diffSnapshots(snapshot, snapshot, new HashSet<int>());

            Assert.Throws<Simulation.HungSimulation>(() => Simulation.simulatePeriod(CancellationToken.None, FuncConvert.FromAction<double>(_ => { }), Simulation.defaultParameters, sameDate, 0));
        }
    }
}
