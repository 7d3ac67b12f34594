/*
 * Builds two read-only SIMD vectors of lane offsets once, in the static constructor: one counting
 * up from zero across the lanes of Vector<int>, the other counting down from zero, each kept with
 * the array it was loaded from.
 */
using System.Diagnostics;
using System.Numerics;
using Microsoft.FSharp.Collections;

namespace Drarotro.Scheduling.Internal
{
    internal static class CalendarVectors
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly Vector<int> AscendingIndices;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly int[] AscendingBuffer;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly Vector<int> DescendingIndices;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly int[] DescendingBuffer;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static int InitState;

        static CalendarVectors()
        {
            int n;
            // Vector<int>.Count follows the machine's SIMD width, so the buffer holds exactly one
            // vector's lanes; with 8 lanes it becomes 0, 1, ..., 7.
            CalendarVectors.AscendingBuffer = ArrayModule.ZeroCreate<int>(Vector<int>.Count);
            for (n = 0; n < CalendarVectors.AscendingBuffer.Length; n++)
            {
                CalendarVectors.AscendingBuffer[n] = n;
            }
            CalendarVectors.AscendingIndices = new Vector<int>(CalendarVectors.AscendingBuffer);
            CalendarVectors.DescendingBuffer = ArrayModule.ZeroCreate<int>(Vector<int>.Count);
            for (n = 0; n < CalendarVectors.DescendingBuffer.Length; n++)
            {
                // Negated lane numbers: with 8 lanes the buffer is 0, -1, ..., -7, so adding a
                // value v to this vector gives v minus each lane's index.
                CalendarVectors.DescendingBuffer[n] = -n;
            }
            CalendarVectors.DescendingIndices = new Vector<int>(CalendarVectors.DescendingBuffer);
        }
    }
}
