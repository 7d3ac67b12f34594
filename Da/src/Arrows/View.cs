using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using Microsoft.FSharp.Core;
using UtilFs.Collections;
using static Da.Arrows.Core;

namespace Da.Arrows.View
{
    /// <summary>
    /// What the program hands to the forward-arrows analysis (a union: SelectPeriod carries the
    /// index of the period to show, the other cases have no fields).
    /// </summary>
    [Serializable]
    public sealed class ExternalMessage : IEquatable<ExternalMessage>
    {
        public static class Tags
        {
            public const int ToggleAllArrows = 0;
            public const int ToggleRightArrows = 1;
            public const int NewScenario = 2;
            public const int SelectPeriod = 3;
        }

        private ExternalMessage(int tag, int periodIdx = 0)
        {
            Tag = tag;
            this.periodIdx = periodIdx;
        }

        public int Tag { get; }
        public int periodIdx { get; }

        public static ExternalMessage NewSelectPeriod(int periodIdx) => new ExternalMessage(Tags.SelectPeriod, periodIdx);

        public static ExternalMessage ToggleAllArrows { get; } = new ExternalMessage(Tags.ToggleAllArrows);
        public static ExternalMessage ToggleRightArrows { get; } = new ExternalMessage(Tags.ToggleRightArrows);
        public static ExternalMessage NewScenario { get; } = new ExternalMessage(Tags.NewScenario);

        public bool IsToggleAllArrows => Tag == Tags.ToggleAllArrows;
        public bool IsToggleRightArrows => Tag == Tags.ToggleRightArrows;
        public bool IsNewScenario => Tag == Tags.NewScenario;
        public bool IsSelectPeriod => Tag == Tags.SelectPeriod;

        public bool Equals(ExternalMessage obj) => obj != null && Tag == obj.Tag && periodIdx == obj.periodIdx;

        public override bool Equals(object obj) => obj is ExternalMessage other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(Tag, periodIdx);
    }

    /// <summary>
    /// The forward-arrows analysis of a simulated dataset: the virtual inputs and outputs of each
    /// snapshot of the partition (the periods' first snapshots, then the last), and for each the
    /// indexes of the virtual relationships that drive.
    /// </summary>
    [Serializable]
    public sealed class ArrowsAnalysisResults
    {
        public ArrowsAnalysisResults(SimulatedDataset simulatedDataset, TypedIndexArray<VirtualScheduleInputsOutputs> snapshots, TypedIndexArray<int[]> drivingVirtualRelationships)
        {
            this.simulatedDataset = simulatedDataset;
            this.snapshots = snapshots;
            this.drivingVirtualRelationships = drivingVirtualRelationships;
        }

        public SimulatedDataset simulatedDataset { get; }
        public TypedIndexArray<VirtualScheduleInputsOutputs> snapshots { get; }
        public TypedIndexArray<int[]> drivingVirtualRelationships { get; }
    }

    /// <summary>
    /// Fills the look-ahead tables: each case with its position in the list, under its text and
    /// its index.
    /// </summary>
    [Serializable]
    internal sealed class RegisterLookahead : OptimizedClosures.FSharpFunc<int, Lookahead, Unit>
    {
        public List<Lookahead> lookaheads;
        public Dictionary<Lookahead, string> lookaheadToString;
        public Dictionary<Lookahead, int> lookaheadToIndex;

        internal RegisterLookahead(List<Lookahead> lookaheads, Dictionary<Lookahead, string> lookaheadToString, Dictionary<Lookahead, int> lookaheadToIndex)
        {
            this.lookaheads = lookaheads;
            this.lookaheadToString = lookaheadToString;
            this.lookaheadToIndex = lookaheadToIndex;
        }

        public override Unit Invoke(int index, Lookahead lookahead)
        {
            lookaheads.Add(lookahead);
            lookaheadToString.Add(lookahead, lookaheadText(lookahead));
            lookaheadToIndex.Add(lookahead, index);
            return null;
        }

        private static string lookaheadText(Lookahead lookahead)
        {
            int weeks = lookahead.minutes / (7 * 1440);
            return weeks == 1 ? "1 week" : $"{weeks} weeks";
        }
    }

    /// <summary>
    /// The forward-arrows view's state over an analysis: the look-ahead chosen, the period shown
    /// and which arrows show. The look-ahead tables (filled once by Startup.Arrows.View) give each
    /// look-ahead's text and position in the picker.
    /// </summary>
    public sealed class ArrowsAnalysisVM
    {
        internal static Dictionary<Lookahead, string> lookaheadToString;
        internal static Dictionary<Lookahead, int> lookaheadToIndex;
        internal static Lookahead[] indexToLookahead;
        /// <summary>11, 12, 13 as the tables above are stored; 13 when all are.</summary>
        internal static int initStage;

        static ArrowsAnalysisVM()
        {
            // The tables are built by Startup.Arrows.View's static constructor, which reading its
            // field runs (once).
            _ = Startup.Arrows.View.init;
        }

        public ArrowsAnalysisVM(ArrowsAnalysisResults results)
        {
            Results = results;
            Lookahead = Lookahead.TwoWeeks;
            ShowAllArrows = true;
            ShowRightArrows = true;
        }

        public ArrowsAnalysisResults Results { get; }
        public Lookahead Lookahead { get; private set; }
        public int PeriodIdx { get; private set; }
        public bool ShowAllArrows { get; private set; }
        public bool ShowRightArrows { get; private set; }
        /// <summary>How many scenarios were started on this analysis.</summary>
        public int Scenario { get; private set; }

        public static IReadOnlyList<string> LookaheadTexts
        {
            get
            {
                var texts = new List<string>();
                foreach (Lookahead lookahead in indexToLookahead)
                {
                    texts.Add(lookaheadToString[lookahead]);
                }
                return texts;
            }
        }

        public int LookaheadIndex
        {
            get => lookaheadToIndex[Lookahead];
            set => Lookahead = indexToLookahead[value];
        }

        public void SelectPeriod(int periodIdx)
        {
            PeriodIdx = periodIdx;
        }

        /// <summary>The data date of each snapshot of the analysis (the periods' starts, then the last), as the period picker lists them.</summary>
        public string[] PeriodTexts(DateTime baseDate) =>
            Results.snapshots.rawArrayUnsafe.Select(snapshot => Helpers.getNiceDateTimeString(baseDate.AddMinutes(snapshot.dataDate))).ToArray();

        /// <summary>What the virtual activities of kinds 2, 3 and 4 stand for (kind 0 is an activity, 1 a lag).</summary>
        private static readonly string[] datedKinds = { "constraint", "external early start", "resume date" };

        /// <summary>
        /// The arrows listed for the period shown, as "predecessor → successor (type)": the driving
        /// relationships of its snapshot whose successor is forecast to start within the look-ahead
        /// from the data date; with ShowRightArrows also those that leave it to the right (the
        /// predecessor starts within it, the successor after it); with ShowAllArrows also the
        /// arrows of constraints, external early starts and resume dates, not only those of the
        /// schedule's relationships. activities: the views of the dataset's activities by id.
        /// </summary>
        public string[] ListedArrows(ActivityView[] activities)
        {
            VirtualScheduleInputsOutputs snapshot = Results.snapshots.rawArrayUnsafe[PeriodIdx];
            int[] starts = snapshot.forwardPassOutputs.actRemEarlyStarts.rawArrayUnsafe;
            int end = snapshot.dataDate + Lookahead.minutes;
            bool within(int virtualActivity) => starts[virtualActivity] >= snapshot.dataDate && starts[virtualActivity] < end;
            string name(int virtualActivity)
            {
                int kind = snapshot.network.activities.rawArrayUnsafe[virtualActivity].kindAndSource >> 24;
                int index = snapshot.network.activities.rawArrayUnsafe[virtualActivity].kindAndSource & 16777215;
                return kind == 0 ? activities[index].code : kind == 1 ? "lag" : $"{datedKinds[kind - 2]} of {activities[index].code}";
            }
            var listed = new List<string>();
            foreach (int v in Results.drivingVirtualRelationships.rawArrayUnsafe[PeriodIdx])
            {
                Types.VirtualRelationship arrow = snapshot.network.relationships.rawArrayUnsafe[v];
                if ((arrow.sourceRelationship >= 0 || ShowAllArrows) && (within(arrow.successor) || ShowRightArrows && within(arrow.predecessor) && starts[arrow.successor] >= end))
                {
                    listed.Add($"{name(arrow.predecessor)} → {name(arrow.successor)} ({arrow.relationshipType})");
                }
            }
            return listed.ToArray();
        }

        public void HandleExternalMessage(ExternalMessage msg)
        {
            switch (msg.Tag)
            {
                case ExternalMessage.Tags.ToggleAllArrows:
                    ShowAllArrows = !ShowAllArrows;
                    break;
                case ExternalMessage.Tags.ToggleRightArrows:
                    ShowRightArrows = !ShowRightArrows;
                    break;
                case ExternalMessage.Tags.SelectPeriod:
                    SelectPeriod(msg.periodIdx);
                    break;
                default:
                    Scenario++;
                    ShowAllArrows = true;
                    ShowRightArrows = true;
                    break;
            }
        }
    }
}
