/*
 * Two F# function objects turn an int percent callback into reports on an IProgress of
 * CalculationProgress. AnalyzeNetworkProgress reports the fixed values 1 and 2 with the label
 * "Analyze Network". SimulateProgress reads a shared ref cell on every call, so a count set after
 * construction is still used.
 */
using System;
using System.Diagnostics;

using Microsoft.FSharp.Core;

namespace Da
{
    public static partial class DelayCalculation
    {
        [Serializable]
        internal sealed class AnalyzeNetworkProgress : FSharpFunc<int, Unit>
        {
            [DebuggerNonUserCode]
            internal AnalyzeNetworkProgress(IProgress<DelayCalculation.CalculationProgress> progress)
            {
                this.progress = progress;
            }

            public override Unit Invoke(int percent)
            {
                this.progress.Report(new DelayCalculation.CalculationProgress(1, 2, "Analyze Network", percent));
                // Unit is represented by null in compiled F#, so returning null is the normal unit
                // result.
                return null;
            }

            public IProgress<DelayCalculation.CalculationProgress> progress;
        }

        [Serializable]
        internal sealed class SimulateProgress : FSharpFunc<int, Unit>
        {
            [DebuggerNonUserCode]
            internal SimulateProgress(IProgress<DelayCalculation.CalculationProgress> progress, FSharpRef<int> numStages)
            {
                this.progress = progress;
                this.numStages = numStages;
            }

            public override Unit Invoke(int percent)
            {
                // The ref cell is read at each call, so it passes the latest count, in both of the
                // first two positions.
                this.progress.Report(new DelayCalculation.CalculationProgress(this.numStages.contents, this.numStages.contents, "Simulate", percent));
                return null;
            }

            public IProgress<DelayCalculation.CalculationProgress> progress;

            /// <summary>
            /// Shared by reference with the creator, which can change contents between reports.
            /// </summary>
            public FSharpRef<int> numStages;
        }
    }
}
