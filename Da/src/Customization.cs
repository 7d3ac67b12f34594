using System;
using System.Collections.Generic;
using Drarotro.Scheduling;
using UtilFs.Collections;

namespace Customization
{
    /// <summary>
    /// One snapshot as the delay calculation sees it, after the analysis set's customizations:
    /// scheduleInputs are its engine inputs (ids of the unified schedule), hck the calendar version
    /// of each unified calendar, hcr each activity's remaining duration (minutes), hct each
    /// activity's remaining-duration cap set by a customization (int.MaxValue: none) and hdg its
    /// external early starts.
    /// </summary>
    [Serializable]
    public sealed class CustomizedSnapshot
    {
        public CustomizedSnapshot(int snapshotIdx, ScheduleInputs<Types.UnifiedCalendarVersion> scheduleInputs, TypedIndexArray<Types.UnifiedCalendarVersion> hck, TypedIndexArray<int> hcr, TypedIndexArray<int> hct, Dictionary<int, ExternalEarlyStartDate> hdg)
        {
            this.snapshotIdx = snapshotIdx;
            this.scheduleInputs = scheduleInputs;
            this.hck = hck;
            this.hcr = hcr;
            this.hct = hct;
            this.hdg = hdg;
        }

        /// <summary>The snapshot's index in the loaded dataset.</summary>
        public int snapshotIdx { get; }
        public ScheduleInputs<Types.UnifiedCalendarVersion> scheduleInputs { get; }
        public TypedIndexArray<Types.UnifiedCalendarVersion> hck { get; }
        public TypedIndexArray<int> hcr { get; }
        public TypedIndexArray<int> hct { get; }
        public Dictionary<int, ExternalEarlyStartDate> hdg { get; }

        /// <summary>The data date (minutes from the base date).</summary>
        public int dataDate => scheduleInputs.dataDate;
    }

    /// <summary>
    /// What changed between two consecutive snapshots of a partition: grj the one before, grk the
    /// one after, gru the activities whose values a customization set. The activity lists name
    /// unified activity ids: added exist only after, removed only before.
    /// </summary>
    [Serializable]
    public sealed class CustomizedDiff
    {
        public CustomizedDiff(CustomizedSnapshot grj, CustomizedSnapshot grk, HashSet<int> gru, int[] addedActivities, int[] removedActivities)
        {
            this.grj = grj;
            this.grk = grk;
            this.gru = gru;
            this.addedActivities = addedActivities;
            this.removedActivities = removedActivities;
        }

        public CustomizedSnapshot grj { get; }
        public CustomizedSnapshot grk { get; }
        public HashSet<int> gru { get; }
        public int[] addedActivities { get; }
        public int[] removedActivities { get; }
    }
}
