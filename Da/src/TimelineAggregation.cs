using System;
using System.Collections.Generic;
using Da;
using static Da.Arrows.Core;

namespace TimelineAggregation
{
    /// <summary>
    /// What a period did to the project: how many minutes its simulation moved the target finish by
    /// (targetFinishDelay), and how many revisions its snapshots differ by (numRevisions).
    /// </summary>
    [Serializable]
    public sealed class Impacts
    {
        public Impacts(int targetFinishDelay, int numRevisions)
        {
            this.targetFinishDelay = targetFinishDelay;
            this.numRevisions = numRevisions;
        }

        public int targetFinishDelay { get; }
        public int numRevisions { get; }
    }

    public static class TimelineAggregationModule
    {
        /// <summary>
        /// (period index, impacts) of each period of the timeline, largest delay first (ties in
        /// period order).
        /// </summary>
        public static (int, Impacts)[] periodImpacts(PartitionedDataset partitioned, TimelineNode[] timeline)
        {
            Simulation.DiffSimulation[] simulations = partitioned.simulatedDataset.simulations.rawArrayUnsafe;
            var impacts = new List<(int, Impacts)>();
            foreach (TimelineNode period in timeline)
            {
                Simulation.DiffSimulation simulation = simulations[period.periodIdx];
                int numRevisions = 0;
                foreach (TimelineNode group in period.cfe)
                {
                    numRevisions += group.cfe.Length;
                }
                impacts.Add((period.periodIdx, new Impacts(simulation.finalTargetFinish - simulation.initialTargetFinish, numRevisions)));
            }
            var sorted = impacts.ToArray();
            // Largest first: the comparer orders by targetFinishDelay ascending, so compare y with x. Array.Sort is
            // not stable, so the period index breaks ties.
            Array.Sort(sorted, (x, y) =>
            {
                int byImpact = TimelineDetails.ImpactsComparer.Invoke(y, x);
                return byImpact != 0 ? byImpact : x.Item1.CompareTo(y.Item1);
            });
            return sorted;
        }
    }
}
