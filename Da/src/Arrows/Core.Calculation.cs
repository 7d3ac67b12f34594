/*
 * Cuts a customized dataset into periods and prepares the forward-arrows analysis.
 * partitionDataset picks the bounding snapshots and diffs each consecutive pair.
 * createVirtualInputsAndOutputsChain then walks the picked snapshots in order, handing each one
 * the previous snapshot's result. createArrowsAnalysisResults reads a simulated dataset's period
 * starts plus its last snapshot and lists each snapshot's driving virtual relationships. Snapshot
 * indexes into the dataset (chosen, snapshotIdx) differ from positions within the partition (k,
 * p).
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Da.Arrows.View;
using Drarotro.Scheduling;
using Microsoft.FSharp.Core;
using UtilFs.Collections;
using static Drarotro.Scheduling.Calendars;

namespace Da.Arrows
{
    public static partial class Core
    {
        /// <summary>
        /// The snapshots of the dataset that bound its periods under the scheme (indexes into the
        /// dataset, in data-date order), and the periods between each two that follow each other.
        /// </summary>
        public static Tuple<ScheduleData, SnapshotData> partitionDataset(ScheduleCaching.CustomizedDataset dataset, PartitionScheme scheme)
        {
            // Each entry here is a snapshot of the whole dataset, in data-date order; chosen
            // collects indexes into this array.
            Customization.CustomizedSnapshot[] all = dataset.snapshots.rawArrayUnsafe;
            var chosen = new List<int>();
            for (int s = 0; s < all.Length; s++)
            {
                // A snapshot is kept when it is the first, the last, or the last one in its month
                // (the next snapshot falls in a later month). The s == all.Length - 1 test comes
                // before all[s + 1], so the last snapshot never reads past the end. For example,
                // snapshots on days 5, 12 and 20 of one month and day 3 of the next give chosen =
                // 0, 2, 3 under Monthly.
                if (scheme.IsEverySnapshot || s == 0 || s == all.Length - 1 || monthOf(dataset.dataset.baseDate, all[s + 1].dataDate) != monthOf(dataset.dataset.baseDate, all[s].dataDate))
                {
                    chosen.Add(s);
                }
            }
            var snapshots = new Customization.CustomizedSnapshot[chosen.Count];
            for (int k = 0; k < chosen.Count; k++)
            {
                snapshots[k] = all[chosen[k]];
            }
            // An empty dataset gives no chosen snapshots, and Math.Max keeps the period count at 0
            // rather than -1.
            var periods = new DiffedSnapshots[Math.Max(0, chosen.Count - 1)];
            for (int p = 0; p < periods.Length; p++)
            {
                // The customized activities are looked up by dataset index (chosen[p]), not by
                // partition position. The period's set is the union of both bounding snapshots.
                var customized = new HashSet<int>(dataset.customizedActivities.rawArrayUnsafe[chosen[p]]);
                customized.UnionWith(dataset.customizedActivities.rawArrayUnsafe[chosen[p + 1]]);
                periods[p] = new DiffedSnapshots(
                    new SnapshotDataDate(p, snapshots[p].dataDate),
                    new SnapshotDataDate(p + 1, snapshots[p + 1].dataDate),
                    diffSnapshots(snapshots[p], snapshots[p + 1], customized));
            }
            return Tuple.Create(
                new ScheduleData(dataset.dataset.baseDate, dataset.dataset.unifiedSchedule, new TypedIndexArray<Customization.CustomizedSnapshot>(snapshots)),
                new SnapshotData(new TypedIndexArray<DiffedSnapshots>(periods)));
        }

        private static int monthOf(DateTime baseDate, int minutes)
        {
            DateTime date = baseDate.AddMinutes(minutes);
            // Counting months as Year * 12 + Month gives consecutive months consecutive numbers,
            // including across a year end, so equal values mean the same calendar month.
            return date.Year * 12 + date.Month;
        }

        /// <summary>What changed between two snapshots: the activities added and removed.</summary>
        public static Customization.CustomizedDiff diffSnapshots(Customization.CustomizedSnapshot before, Customization.CustomizedSnapshot after, HashSet<int> customized)
        {
            ActivityInputs[] activitiesBefore = before.scheduleInputs.activities.rawArrayUnsafe;
            ActivityInputs[] activitiesAfter = after.scheduleInputs.activities.rawArrayUnsafe;
            var added = new List<int>();
            var removed = new List<int>();
            // Activity a means the same activity in both snapshots, so after must have at least as
            // many activities as before.
            for (int a = 0; a < activitiesBefore.Length; a++)
            {
                // The existence flag is the sign bit of the packed field, which is the bit
                // int.MinValue sets.
                bool existsBefore = (activitiesBefore[a].exists_activityConstraint & int.MinValue) != 0;
                bool existsAfter = (activitiesAfter[a].exists_activityConstraint & int.MinValue) != 0;
                if (existsBefore && !existsAfter)
                {
                    removed.Add(a);
                }
                else if (existsAfter && !existsBefore)
                {
                    added.Add(a);
                }
            }
            return new Customization.CustomizedDiff(before, after, customized, added.ToArray(), removed.ToArray());
        }

        /// <summary>
        /// The virtual inputs and outputs of each snapshot of a partition, each built on the one
        /// before it (the lags that run across a data date carry on from it). reportPercent gets the
        /// share done.
        /// </summary>
        public static VirtualScheduleInputsOutputs[] createVirtualInputsAndOutputsChain(ScheduleData scheduleData, ScheduleCaching.ScheduleInputsOutputsCache cache, CancellationToken token, FSharpFunc<int, Unit> reportPercent)
        {
            Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule = scheduleData.unifiedSchedule;
            Customization.CustomizedSnapshot[] snapshots = scheduleData.snapshots.rawArrayUnsafe;
            var result = new VirtualScheduleInputsOutputs[snapshots.Length];
            // The first snapshot gets ValueNone. Each later one gets the data date, inputs and
            // result of the snapshot before it.
            var prev = FSharpValueOption<Tuple<int, ScheduleInputs<Types.UnifiedCalendarVersion>, VirtualScheduleInputsOutputs>>.ValueNone;
            for (int k = 0; k < snapshots.Length; k++)
            {
                // Cancellation is checked before each snapshot, so a cancel never lands inside one
                // snapshot's calculation.
                token.ThrowIfCancellationRequested();
                ScheduleInputs<Types.UnifiedCalendarVersion> inputs = snapshots[k].scheduleInputs;
                // Outputs are cached under the dataset's snapshot index, not under the position k
                // within the partition.
                ScheduleCalculationOutputs outputs = cache.getOutputs(snapshots[k].snapshotIdx);
                result[k] = createVirtualInputsAndOutputs<ProcessedCalendar, Types.UnifiedCalendarVersion, Types.UnifiedCalendarVersion>(unifiedSchedule, unifiedSchedule.virtualNetwork, inputs, outputs, prev);
                prev = FSharpValueOption<Tuple<int, ScheduleInputs<Types.UnifiedCalendarVersion>, VirtualScheduleInputsOutputs>>.NewValueSome(Tuple.Create(inputs.dataDate, inputs, result[k]));
                // Integer division: with 3 snapshots this reports 33, 66, then 100. An empty
                // partition reports nothing.
                reportPercent.Invoke((k + 1) * 100 / snapshots.Length);
            }
            return result;
        }

        /// <summary>The forward-arrows analysis: the driving virtual relationships of each snapshot.</summary>
        public static ArrowsAnalysisResults createArrowsAnalysisResults(SimulatedDataset simulatedDataset)
        {
            PeriodVirtualScheduleInputsOutputs[] periods = simulatedDataset.periodVirtualInputsOutputs.rawArrayUnsafe;
            // There is one snapshot per period start plus the last one, so n periods give n + 1
            // snapshots, matching ScheduleData's snapshot order.
            var snapshots = new VirtualScheduleInputsOutputs[periods.Length + 1];
            for (int p = 0; p < periods.Length; p++)
            {
                snapshots[p] = periods[p].atPeriodStart;
            }
            snapshots[periods.Length] = simulatedDataset.lastVirtualInputsOutputs;
            var driving = new int[snapshots.Length][];
            for (int k = 0; k < snapshots.Length; k++)
            {
                // A snapshot whose relIsDriving is false, true, true yields driving indexes 1 and
                // 2.
                bool[] relIsDriving = snapshots[k].backwardPassOutputs.relIsDriving.rawArrayUnsafe;
                var indexes = new List<int>();
                for (int v = 0; v < relIsDriving.Length; v++)
                {
                    if (relIsDriving[v])
                    {
                        indexes.Add(v);
                    }
                }
                driving[k] = indexes.ToArray();
            }
            return new ArrowsAnalysisResults(simulatedDataset, new TypedIndexArray<VirtualScheduleInputsOutputs>(snapshots), new TypedIndexArray<int[]>(driving));
        }
    }
}
