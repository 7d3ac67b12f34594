/*
 * Bundles the inputs and results of the forward and backward scheduling passes over a virtual
 * network into plain holder classes. VirtualScheduleInputsOutputs gathers the data date, network
 * snapshot, activities, calendars, lags and the two pass output objects, so a single object can be
 * passed on to later steps. Each constructor only stores the references it receives, so the arrays
 * are shared with the caller rather than copied, and a later write through either side is seen by
 * both.
 */
using Drarotro.Scheduling;
using static Drarotro.Scheduling.Calendars;

namespace Da.Arrows
{
    public static partial class Core
    {
        /// <summary>
        /// Backed by a byte, so each status takes one byte; the values rise from not driving,
        /// through driving, to driving on the longest path.
        /// </summary>
        public enum RelDrivingStatusBackwardPass: byte
        {
            NotDriving = 0,
            Driving = 1,
            DrivingLongestPath = 2//during backward pass, means there's no float through the relationship. Note that the opposite is not necessarily true (i.e. drivingFloat = 0 does not mean it was assigned DrivingLongestPath)
        }

        public class VirtualBackwardPassOutputs
        {
            /// <summary>
            /// Keeps the caller's array itself rather than a copy, so flags set later through that
            /// array also appear here.
            /// </summary>
            public VirtualBackwardPassOutputs(UtilFs.Collections.TypedIndexArray<bool> relIsDriving)
            {
                this.relIsDriving = relIsDriving;
            }

            internal UtilFs.Collections.TypedIndexArray<bool> relIsDriving;
        }

        public class VirtualForwardPassOutputs
        {
            /// <summary>
            /// The callers pass the issue, i0 and i1 dates of the virtual activities, which are
            /// their logical early starts, remaining early starts and remaining early finishes.
            /// </summary>
            public VirtualForwardPassOutputs(int projectFinish, UtilFs.Collections.TypedIndexArray<int> actLogicalEarlyStarts, UtilFs.Collections.TypedIndexArray<int> actRemEarlyStarts, UtilFs.Collections.TypedIndexArray<int> actRemEarlyFinishes)
            {
                // The constructor's parameter order differs from the field order below, so match
                // arguments to fields by name and not by position.
                this.projectFinish = projectFinish;
                this.actLogicalEarlyStarts = actLogicalEarlyStarts;
                this.actRemEarlyStarts = actRemEarlyStarts;
                this.actRemEarlyFinishes = actRemEarlyFinishes;
            }

            /// <summary>
            /// projectFinish is one date for the whole network, while the three arrays hold one
            /// date per virtual activity.
            /// </summary>
            internal int projectFinish;
            internal UtilFs.Collections.TypedIndexArray<int> actRemEarlyStarts;
            internal UtilFs.Collections.TypedIndexArray<int> actRemEarlyFinishes;
            internal UtilFs.Collections.TypedIndexArray<int> actLogicalEarlyStarts;
        }

        public class VirtualScheduleInputsOutputs
        {
            /// <summary>
            /// Calendars, lags and the data date travel with both pass outputs, so one object holds
            /// what the passes read and what they produced.
            /// </summary>
            public VirtualScheduleInputsOutputs(int dataDate, Types.VirtualNetworkSnapshot network, VirtualActivities activities, UtilFs.Collections.TypedIndexArray<ProcessedCalendar> calendars, UtilFs.Collections.TypedIndexArray<int> lags, VirtualForwardPassOutputs forwardPassOutputs, VirtualBackwardPassOutputs backwardPassOutputs, bool ignoreRetainedLogicForStartToStart)
            {
                this.dataDate = dataDate;
                this.network = network;
                this.activities = activities;
                this.calendars = calendars;
                this.lags = lags;
                this.forwardPassOutputs = forwardPassOutputs;
                this.backwardPassOutputs = backwardPassOutputs;
                this.ignoreRetainedLogicForStartToStart = ignoreRetainedLogicForStartToStart;
            }

            internal Types.VirtualNetworkSnapshot network;
            internal UtilFs.Collections.TypedIndexArray<int> lags;
            internal bool ignoreRetainedLogicForStartToStart;
            internal VirtualForwardPassOutputs forwardPassOutputs;
            internal int dataDate;
            internal UtilFs.Collections.TypedIndexArray<ProcessedCalendar> calendars;
            internal VirtualBackwardPassOutputs backwardPassOutputs;
            internal VirtualActivities activities;
        };
    }
}
