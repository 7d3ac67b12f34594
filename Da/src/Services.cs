using System;
using Da.Arrows.View;
using Microsoft.FSharp.Control;
using static Da.Arrows.Core;

namespace Da
{
    /// <summary>
    /// The work the main window hands to the background: the delay calculation of a loaded dataset,
    /// run cancellably as a session of the given one.
    /// </summary>
    public sealed class Services
    {
        public Services(Func<Types.CancellableSession, PartitionScheme, Simulation.SimulationParameters, ScheduleCaching.LoadedDataset, IProgress<DelayCalculation.CalculationProgress>, FSharpAsync<Types.Cancellable<Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, ArrowsAnalysisResults>>>> calculate)
        {
            this.calculate = calculate;
        }

        public Func<Types.CancellableSession, PartitionScheme, Simulation.SimulationParameters, ScheduleCaching.LoadedDataset, IProgress<DelayCalculation.CalculationProgress>, FSharpAsync<Types.Cancellable<Tuple<PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, ArrowsAnalysisResults>>>> calculate { get; }

        /// <summary>The program's services: DelayCalculation.calculate on a thread-pool thread.</summary>
        public static Services create()
        {
            return new Services((session, scheme, parameters, dataset, progress) =>
                Types.runCancellable(session, token => DelayCalculation.calculate(token, scheme, parameters, dataset, progress)));
        }
    }
}
