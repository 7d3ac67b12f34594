/*
 * Declares the field state of four nested classes inside the static Gantt class: an ICommand for
 * browsing an export path, and details managers for the whole schedule, a selected activity and a
 * selected WBS node. Each manager holds an inputs/outputs cache, its own controller, its current
 * info values, and optional slots for a partitioned dataset and a simulation pointer.
 */
using System;
using System.Windows.Input;
using static Da.Arrows.Core;
using Da.Shared;
using Da.Views;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static ScheduleCaching;

namespace Da {

    public static partial class Gantt {

        #region BrowseExportPathCommand

        [Serializable]
        public partial class BrowseExportPathCommand : ICommand {
            internal ExportVM vm;
            /// <summary>
            /// The F# event object keeps EventHandler subscriptions, and its Trigger method calls
            /// them with a sender and EventArgs.
            /// </summary>
            internal FSharpEvent<EventHandler, EventArgs> canExecuteChangedEvent;
        }

        #endregion BrowseExportPathCommand

        #region ScheduleDetailsManager

        [Serializable]
        public partial class ScheduleDetailsManager {
            internal ScheduleInputsOutputsCache inputsOutputsCache;

            internal ScheduleDetailsController controller;
            internal ScheduleInfoValues currentInfo;
            internal ScheduleInfoTrends  currentTrends;
            /// <summary>
            /// A value option is a struct that defaults to ValueNone, so until these fields are
            /// assigned the manager has neither a dataset nor a simulation pointer, and no null
            /// check is needed.
            /// </summary>
            internal FSharpValueOption<PartitionedDataset> partitionedDataset;
            internal FSharpValueOption<Simulation.SimulationPtr> simEventPtr;
        }

        #endregion ScheduleDetailsManager

        #region SelectedActivityDetailsManager

        [Serializable]
        public partial class SelectedActivityDetailsManager {
            internal ScheduleInputsOutputsCache inputsOutputsCache;

            internal SelectedActivityDetailsController controller;
            internal SelectedActivityInfoValues currentInfo;
            internal SelectedActivityInfoTrends currentTrends;
            internal FSharpValueOption<PartitionedDataset> partitionedDataset;
            internal FSharpValueOption<Simulation.SimulationPtr> simEventPtr;
        }

        #endregion SelectedActivityDetailsManager

        #region SelectedWbsNodeDetailsManager

        [Serializable]
        public partial class SelectedWbsNodeDetailsManager {
            internal ScheduleInputsOutputsCache inputsOutputsCache;
            internal SelectedWbsNodeDetailsController controller;
            /// <summary>
            /// Unlike the schedule and activity managers, this manager stores only current values
            /// and has no trends field.
            /// </summary>
            internal SelectedWbsNodeInfoValues currentInfo;
            internal FSharpValueOption<PartitionedDataset> partitionedDataset;
            internal FSharpValueOption<Simulation.SimulationPtr> simEventPtr;
        }

        #endregion SelectedWbsNodeDetailsManager
    }
}
