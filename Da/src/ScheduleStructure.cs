using System;
using System.Collections.Generic;

namespace ScheduleStructure
{
    /// <summary>The laid-out activities of a drawing: activityGeometries the geometry of each drawn activity, by unified id.</summary>
    [Serializable]
    public sealed class ActivityLayout
    {
        public ActivityLayout(Dictionary<int, Trees.ActivityGeometry> activityGeometries)
        {
            this.activityGeometries = activityGeometries;
        }

        public Dictionary<int, Trees.ActivityGeometry> activityGeometries { get; }
    }

    /// <summary>A drawn schedule structure: the layout of its activities.</summary>
    [Serializable]
    public sealed class VisualStructure
    {
        public VisualStructure(ActivityLayout activityLayout)
        {
            this.activityLayout = activityLayout;
        }

        public ActivityLayout activityLayout { get; }
    }
}
