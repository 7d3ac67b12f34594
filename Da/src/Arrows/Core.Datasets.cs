using System;
using System.Collections;
using Drarotro.Scheduling;
using Microsoft.FSharp.Core;
using UtilFs.Collections;
using static Drarotro.Scheduling.Calendars;

namespace Da.Arrows
{
    public static partial class Core
    {
        public enum ProgressArrowType
        {
            ActualStart = 0,
            RemStart = 1,
            Start = 2,
            ActualDur = 3,
            RemDur = 4,
            Dur = 5
        }

        public enum ProgressArrowCategory
        {
            Start = 0,
            Dur = 1
        }

        /// <summary>
        /// How far ahead of a data date the forward-arrows analysis looks for activities forecast
        /// to start (a union whose cases have no fields).
        /// </summary>
        [Serializable]
        public sealed class Lookahead : IEquatable<Lookahead>
        {
            public static class Tags
            {
                public const int OneWeek = 0;
                public const int TwoWeeks = 1;
                public const int FourWeeks = 2;
                public const int ThirteenWeeks = 3;
            }

            private Lookahead(int tag)
            {
                Tag = tag;
            }

            public int Tag { get; }

            public static Lookahead OneWeek { get; } = new Lookahead(Tags.OneWeek);
            public static Lookahead TwoWeeks { get; } = new Lookahead(Tags.TwoWeeks);
            public static Lookahead FourWeeks { get; } = new Lookahead(Tags.FourWeeks);
            public static Lookahead ThirteenWeeks { get; } = new Lookahead(Tags.ThirteenWeeks);

            public bool IsOneWeek => Tag == Tags.OneWeek;
            public bool IsTwoWeeks => Tag == Tags.TwoWeeks;
            public bool IsFourWeeks => Tag == Tags.FourWeeks;
            public bool IsThirteenWeeks => Tag == Tags.ThirteenWeeks;

            /// <summary>The look-ahead in minutes of real time.</summary>
            public int minutes => Tag switch
            {
                Tags.OneWeek => 7 * 1440,
                Tags.TwoWeeks => 14 * 1440,
                Tags.FourWeeks => 28 * 1440,
                _ => 91 * 1440
            };

            public bool Equals(Lookahead obj) => obj != null && Tag == obj.Tag;

            public override bool Equals(object obj) => obj is Lookahead other && Equals(other);

            public override int GetHashCode() => Tag;
        }

        /// <summary>
        /// Which snapshots of a dataset bound the periods: EverySnapshot takes them all, Monthly the
        /// last of each calendar month (and the first snapshot).
        /// </summary>
        [Serializable]
        public sealed class PartitionScheme : IEquatable<PartitionScheme>
        {
            public static class Tags
            {
                public const int EverySnapshot = 0;
                public const int Monthly = 1;
            }

            private PartitionScheme(int tag)
            {
                Tag = tag;
            }

            public int Tag { get; }

            public static PartitionScheme EverySnapshot { get; } = new PartitionScheme(Tags.EverySnapshot);
            public static PartitionScheme Monthly { get; } = new PartitionScheme(Tags.Monthly);

            public bool IsEverySnapshot => Tag == Tags.EverySnapshot;
            public bool IsMonthly => Tag == Tags.Monthly;

            public bool Equals(PartitionScheme obj) => obj != null && Tag == obj.Tag;

            public override bool Equals(object obj) => obj is PartitionScheme other && Equals(other);

            public int GetHashCode(IEqualityComparer comp) => Tag;

            public override int GetHashCode() => Tag;
        }

        /// <summary>
        /// The schedules of a partition under the ids of one unified schedule: baseDate is where
        /// minutes count from, snapshots the customized snapshots of the partition in data-date order.
        /// </summary>
        [Serializable]
        public sealed class ScheduleData
        {
            public ScheduleData(DateTime baseDate, Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule, TypedIndexArray<Customization.CustomizedSnapshot> snapshots)
            {
                this.baseDate = baseDate;
                this.unifiedSchedule = unifiedSchedule;
                this.snapshots = snapshots;
            }

            public DateTime baseDate { get; }
            public Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule { get; }
            public TypedIndexArray<Customization.CustomizedSnapshot> snapshots { get; }
        }

        /// <summary>The periods of a partition: each pair of consecutive snapshots with their diff.</summary>
        [Serializable]
        public sealed class SnapshotData
        {
            public SnapshotData(TypedIndexArray<DiffedSnapshots> diffedSnapshotsArray)
            {
                this.diffedSnapshotsArray = diffedSnapshotsArray;
            }

            public TypedIndexArray<DiffedSnapshots> diffedSnapshotsArray { get; }
        }

        /// <summary>
        /// A loaded dataset cut into periods by a partition scheme, with the simulation of its periods.
        /// </summary>
        [Serializable]
        public sealed class PartitionedDataset
        {
            public PartitionedDataset(PartitionScheme scheme, ScheduleData scheduleData, SnapshotData snapshotData, SimulatedDataset simulatedDataset)
            {
                this.scheme = scheme;
                this.scheduleData = scheduleData;
                this.snapshotData = snapshotData;
                this.simulatedDataset = simulatedDataset;
            }

            public PartitionScheme scheme { get; }
            public ScheduleData scheduleData { get; }
            public SnapshotData snapshotData { get; }
            public SimulatedDataset simulatedDataset { get; }
        }

        /// <summary>The virtual activities of a snapshot, by virtual activity index.</summary>
        [Serializable]
        public sealed class VirtualActivities
        {
            public VirtualActivities(ActivityInputs[] activities)
            {
                this.activities = activities;
            }

            public readonly ActivityInputs[] activities;
        }

        /// <summary>The virtual inputs and outputs at the start of a period (its first snapshot).</summary>
        [Serializable]
        public sealed class PeriodVirtualScheduleInputsOutputs
        {
            public PeriodVirtualScheduleInputsOutputs(int periodIdx, VirtualScheduleInputsOutputs atPeriodStart)
            {
                this.periodIdx = periodIdx;
                this.atPeriodStart = atPeriodStart;
            }

            public int periodIdx { get; }
            public VirtualScheduleInputsOutputs atPeriodStart { get; }
        }

        /// <summary>
        /// The simulated dataset (an F# record): the simulation of each period, the virtual inputs
        /// and outputs at each period's start and at the last snapshot (lastVirtualInputsOutputs),
        /// whether each period was simulated (its data date moved on), and how long the
        /// calculation took.
        /// </summary>
        [Serializable]
        public sealed class SimulatedDataset
        {
            public SimulatedDataset(ScheduleCaching.CustomizedDataset customizedDataset, PartitionScheme scheme, Simulation.SimulationParameters parameters, Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule, Types.VirtualNetworkSnapshot virtualNetwork, TypedIndexArray<Simulation.DiffSimulation> simulations, TypedIndexArray<PeriodVirtualScheduleInputsOutputs> periodVirtualInputsOutputs, VirtualScheduleInputsOutputs lastVirtualInputsOutputs, TypedIndexArray<bool> simulated, TimeSpan calculationTime)
            {
                this.customizedDataset = customizedDataset;
                this.scheme = scheme;
                this.parameters = parameters;
                this.unifiedSchedule = unifiedSchedule;
                this.virtualNetwork = virtualNetwork;
                this.simulations = simulations;
                this.periodVirtualInputsOutputs = periodVirtualInputsOutputs;
                this.lastVirtualInputsOutputs = lastVirtualInputsOutputs;
                this.simulated = simulated;
                this.calculationTime = calculationTime;
            }

            public ScheduleCaching.CustomizedDataset customizedDataset { get; }
            public PartitionScheme scheme { get; }
            public Simulation.SimulationParameters parameters { get; }
            public Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule { get; }
            public Types.VirtualNetworkSnapshot virtualNetwork { get; }
            public TypedIndexArray<Simulation.DiffSimulation> simulations { get; }
            public TypedIndexArray<PeriodVirtualScheduleInputsOutputs> periodVirtualInputsOutputs { get; }
            public VirtualScheduleInputsOutputs lastVirtualInputsOutputs { get; }
            public TypedIndexArray<bool> simulated { get; }
            public TimeSpan calculationTime { get; }

            public int GetHashCode(IEqualityComparer comp)
            {
                return hashSimulatedDataset(comp, this, null);
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }
        }
    }
}
