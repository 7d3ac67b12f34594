using System;
using System.Collections.Generic;
using Drarotro.Scheduling;
using UtilFs.Collections;

public static partial class ScheduleCaching
{
    /// <summary>
    /// A loaded dataset with the analysis set's customizations applied: snapshots holds each
    /// snapshot as the delay calculation sees it, customizedActivities the activities of each whose
    /// values a customization set.
    /// </summary>
    [Serializable]
    public sealed class CustomizedDataset
    {
        public CustomizedDataset(LoadedDataset dataset, TypedIndexArray<Customization.CustomizedSnapshot> snapshots, TypedIndexArray<HashSet<int>> customizedActivities)
        {
            this.dataset = dataset;
            this.snapshots = snapshots;
            this.customizedActivities = customizedActivities;
        }

        public LoadedDataset dataset { get; }
        public TypedIndexArray<Customization.CustomizedSnapshot> snapshots { get; }
        public TypedIndexArray<HashSet<int>> customizedActivities { get; }
    }

    /// <summary>
    /// The dataset as the delay calculation sees it when no customization applies: each snapshot's
    /// inputs as loaded, with no remaining-duration caps.
    /// </summary>
    public static CustomizedDataset withoutCustomizations(LoadedDataset dataset)
    {
        int count = dataset.scheduleInputs.rawArrayUnsafe.Length;
        var snapshots = new Customization.CustomizedSnapshot[count];
        var customized = new HashSet<int>[count];
        for (int s = 0; s < count; s++)
        {
            ScheduleInputs<Types.UnifiedCalendarVersion> inputs = dataset.scheduleInputs.rawArrayUnsafe[s];
            ActivityInputs[] activities = inputs.activities.rawArrayUnsafe;
            var remaining = new int[activities.Length];
            var caps = new int[activities.Length];
            for (int a = 0; a < activities.Length; a++)
            {
                remaining[a] = activities[a].remainingDuration;
                caps[a] = int.MaxValue;
            }
            snapshots[s] = new Customization.CustomizedSnapshot(s, inputs, inputs.calendarVersions, new TypedIndexArray<int>(remaining), new TypedIndexArray<int>(caps), inputs.activityExternalEarlyStarts);
            customized[s] = new HashSet<int>();
        }
        return new CustomizedDataset(dataset, new TypedIndexArray<Customization.CustomizedSnapshot>(snapshots), new TypedIndexArray<HashSet<int>>(customized));
    }
}
