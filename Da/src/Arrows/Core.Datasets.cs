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
        /// The simulated dataset, an F# record: fsf the customized dataset, fsg its partition scheme,
        /// fsh the simulation's parameters, fsi the unified schedule and fsj its virtual network; fsk
        /// the simulation of each period, fsl the virtual inputs and outputs at each period's start
        /// and fsm those at the last snapshot; fsn whether each period was simulated (its data date
        /// moved on); fso how long the calculation took.
        /// </summary>
        [Serializable]
        public sealed class SimulatedDataset
        {
            public SimulatedDataset(ScheduleCaching.CustomizedDataset fsf, PartitionScheme fsg, Simulation.SimulationParameters fsh, Types.UnifiedSchedule<ProcessedCalendar> fsi, Types.VirtualNetworkSnapshot fsj, TypedIndexArray<Simulation.DiffSimulation> fsk, TypedIndexArray<PeriodVirtualScheduleInputsOutputs> fsl, VirtualScheduleInputsOutputs fsm, TypedIndexArray<bool> fsn, TimeSpan fso)
            {
                this.fsf = fsf;
                this.fsg = fsg;
                this.fsh = fsh;
                this.fsi = fsi;
                this.fsj = fsj;
                this.fsk = fsk;
                this.fsl = fsl;
                this.fsm = fsm;
                this.fsn = fsn;
                this.fso = fso;
            }

            public ScheduleCaching.CustomizedDataset fsf { get; }
            public PartitionScheme fsg { get; }
            public Simulation.SimulationParameters fsh { get; }
            public Types.UnifiedSchedule<ProcessedCalendar> fsi { get; }
            public Types.VirtualNetworkSnapshot fsj { get; }
            public TypedIndexArray<Simulation.DiffSimulation> fsk { get; }
            public TypedIndexArray<PeriodVirtualScheduleInputsOutputs> fsl { get; }
            public VirtualScheduleInputsOutputs fsm { get; }
            public TypedIndexArray<bool> fsn { get; }
            public TimeSpan fso { get; }

            public int GetHashCode(IEqualityComparer comp)
            {
                return fod(comp, this, null);
            }

            public override int GetHashCode()
            {
                return GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }
        }
    }
}
