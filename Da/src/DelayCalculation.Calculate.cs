/*
 * Turns a loaded dataset into a partitioned, simulated one with its arrows analysis, and reports
 * progress in two stages. The dataset is stripped of customizations and split by the scheme into
 * schedule and snapshot data. The schedule data is chained into virtual inputs and outputs through
 * a cache seeded from the dataset's schedule inputs. Each period is then simulated or marked not
 * simulated, the results are gathered into a SimulatedDataset, and the arrows analysis runs last
 * on it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Da.Arrows.View;
using Drarotro.Scheduling;
using Microsoft.FSharp.Core;
using UtilFs.Collections;
using static Da.Arrows.Core;
using static Drarotro.Scheduling.Calendars;

namespace Da
{
    public static partial class DelayCalculation
    {
        /// <summary>
        /// Partitions the dataset by the scheme and calculates it in two stages: Analyze Network
        /// (each snapshot scheduled, and its virtual network built on the one before) and Simulate
        /// (each period whose data date moves on, then the arrows analysis). Throws
        /// OperationCanceledException when the token is cancelled.
        /// </summary>
        public static Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, ArrowsAnalysisResults> calculate(CancellationToken token, PartitionScheme scheme, Simulation.SimulationParameters parameters, ScheduleCaching.LoadedDataset dataset, IProgress<CalculationProgress> progress)
        {
            // The elapsed time stored in the SimulatedDataset is read before the arrows analysis,
            // so it covers partitioning, network analysis and simulation only.
            var stopwatch = Stopwatch.StartNew();
            // The stage count is a ref cell handed to SimulateProgress, so both read the same
            // cell.
            var numStages = new FSharpRef<int>(2);
            var analyzeNetwork = new AnalyzeNetworkProgress(progress);
            analyzeNetwork.Invoke(0);
            token.ThrowIfCancellationRequested();

            ScheduleCaching.CustomizedDataset customized = ScheduleCaching.withoutCustomizations(dataset);
            var cache = new ScheduleCaching.ScheduleInputsOutputsCache(dataset.scheduleInputs);
            Tuple<ScheduleData, SnapshotData> partition = partitionDataset(customized, scheme);
            ScheduleData scheduleData = partition.Item1;
            SnapshotData snapshotData = partition.Item2;
            VirtualScheduleInputsOutputs[] virtualInputsOutputs = createVirtualInputsAndOutputsChain(scheduleData, cache, token, analyzeNetwork);

            var simulate = new SimulateProgress(progress, numStages);
            simulate.Invoke(0);
            DiffedSnapshots[] periods = snapshotData.diffedSnapshotsArray.rawArrayUnsafe;
            var simulations = new Simulation.DiffSimulation[periods.Length];
            var periodVirtualInputsOutputs = new PeriodVirtualScheduleInputsOutputs[periods.Length];
            var simulated = new bool[periods.Length];
            // Minutes past midnight of the base date, e.g. 07:30 gives 450; the simulation takes
            // it as an offset.
            int baseDateDayOffset = (int)dataset.baseDate.TimeOfDay.TotalMinutes;
            for (int p = 0; p < periods.Length; p++)
            {
                token.ThrowIfCancellationRequested();
                Customization.CustomizedDiff diff = periods[p].diff;
                // A period is simulated only when its data date moves forward; an equal or earlier
                // data date gets a not-simulated result, whose target finish comes from the
                // forward pass cached for the period's earlier snapshot.
                simulated[p] = diff.after.dataDate > diff.before.dataDate;
                simulations[p] = simulated[p]
                    ? Simulation.simulatePeriod(token, new PeriodProgress(simulate, p, periods.Length), parameters, diff, baseDateDayOffset)
                    : Simulation.notSimulated(diff, Simulation.targetFinishOf(parameters).Invoke(cache.getOutputs(diff.before.snapshotIdx).forwardPass));
                // Period p takes the p-th entry of the virtual chain, so the chain needs at least
                // one entry per period; its last entry also becomes the dataset's final one below.
                periodVirtualInputsOutputs[p] = new PeriodVirtualScheduleInputsOutputs(p, virtualInputsOutputs[p]);
                // Integer percent of periods done: with 4 periods, finishing p = 0 reports 25 and
                // p = 3 reports 100.
                simulate.Invoke((p + 1) * 100 / periods.Length);
            }

            Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule = dataset.unifiedSchedule;
            var simulatedDataset = new SimulatedDataset(
                customized,
                scheme,
                parameters,
                unifiedSchedule,
                unifiedSchedule.virtualNetwork,
                new TypedIndexArray<Simulation.DiffSimulation>(simulations),
                new TypedIndexArray<PeriodVirtualScheduleInputsOutputs>(periodVirtualInputsOutputs),
                virtualInputsOutputs[virtualInputsOutputs.Length - 1],
                new TypedIndexArray<bool>(simulated),
                stopwatch.Elapsed);
            // Runs only once the SimulatedDataset is complete, and 100 is reported only after it.
            ArrowsAnalysisResults arrows = createArrowsAnalysisResults(simulatedDataset);
            simulate.Invoke(100);
            return Tuple.Create(new PartitionedDataset(scheme, scheduleData, snapshotData, simulatedDataset), cache, arrows);
        }

        /// <summary>A period's fraction done, reported as the percent of all periods done.</summary>
        [Serializable]
        internal sealed class PeriodProgress : FSharpFunc<double, Unit>
        {
            [DebuggerNonUserCode]
            internal PeriodProgress(FSharpFunc<int, Unit> reportPercent, int periodIdx, int numPeriods)
            {
                this.reportPercent = reportPercent;
                this.periodIdx = periodIdx;
                this.numPeriods = numPeriods;
            }

            public override Unit Invoke(double fraction)
            {
                // Fractions above 1 are clamped so a period never reports into the next one's
                // share; e.g. period 1 of 4 at fraction 0.5 gives (1 + 0.5) * 100 / 4 = 37.5, cast
                // down to 37.
                return reportPercent.Invoke((int)((periodIdx + Math.Min(1.0, fraction)) * 100 / numPeriods));
            }

            public FSharpFunc<int, Unit> reportPercent;
            public int periodIdx;
            public int numPeriods;
        }
    }
}
