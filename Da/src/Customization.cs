using System;
using System.Collections.Generic;
using Drarotro.Scheduling;
using UtilFs.Collections;

namespace Customization
{
    /// <summary>
    /// One snapshot as the delay calculation sees it, after the analysis set's customizations:
    /// scheduleInputs are its engine inputs (ids of the unified schedule), calendarVersions the calendar version
    /// of each unified calendar, remainingDurations each activity's remaining duration (minutes), remainingDurationCaps each
    /// activity's remaining-duration cap set by a customization (int.MaxValue: none) and externalEarlyStarts its
    /// external early starts.
    /// </summary>
    [Serializable]
    public sealed class CustomizedSnapshot
    {
        public CustomizedSnapshot(int snapshotIdx, ScheduleInputs<Types.UnifiedCalendarVersion> scheduleInputs, TypedIndexArray<Types.UnifiedCalendarVersion> calendarVersions, TypedIndexArray<int> remainingDurations, TypedIndexArray<int> remainingDurationCaps, Dictionary<int, ExternalEarlyStartDate> externalEarlyStarts)
        {
            this.snapshotIdx = snapshotIdx;
            this.scheduleInputs = scheduleInputs;
            this.calendarVersions = calendarVersions;
            this.remainingDurations = remainingDurations;
            this.remainingDurationCaps = remainingDurationCaps;
            this.externalEarlyStarts = externalEarlyStarts;
        }

        /// <summary>The snapshot's index in the loaded dataset.</summary>
        public int snapshotIdx { get; }
        public ScheduleInputs<Types.UnifiedCalendarVersion> scheduleInputs { get; }
        public TypedIndexArray<Types.UnifiedCalendarVersion> calendarVersions { get; }
        public TypedIndexArray<int> remainingDurations { get; }
        public TypedIndexArray<int> remainingDurationCaps { get; }
        public Dictionary<int, ExternalEarlyStartDate> externalEarlyStarts { get; }

        /// <summary>The data date (minutes from the base date).</summary>
        public int dataDate => scheduleInputs.dataDate;
    }

    /// <summary>
    /// What changed between two consecutive snapshots of a partition: before and after are the two
    /// snapshots, customizedActivities the activities whose values a customization set. The activity
    /// lists name unified activity ids: added exist only after, removed only before.
    /// </summary>
    [Serializable]
    public sealed class CustomizedDiff
    {
        public CustomizedDiff(CustomizedSnapshot before, CustomizedSnapshot after, HashSet<int> customizedActivities, int[] addedActivities, int[] removedActivities)
        {
            this.before = before;
            this.after = after;
            this.customizedActivities = customizedActivities;
            this.addedActivities = addedActivities;
            this.removedActivities = removedActivities;
        }

        public CustomizedSnapshot before { get; }
        public CustomizedSnapshot after { get; }
        public HashSet<int> customizedActivities { get; }
        public int[] addedActivities { get; }
        public int[] removedActivities { get; }
    }
}
