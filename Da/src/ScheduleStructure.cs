using System;
using System.Collections.Generic;

namespace ScheduleStructure
{
    /// <summary>The laid-out activities of a drawing: gwb the geometry of each drawn activity, by unified id.</summary>
    [Serializable]
    public sealed class ActivityLayout
    {
        public ActivityLayout(Dictionary<int, Trees.ActivityGeometry> gwb)
        {
            this.gwb = gwb;
        }

        public Dictionary<int, Trees.ActivityGeometry> gwb { get; }
    }

    /// <summary>A drawn schedule structure: gty its activity layout.</summary>
    [Serializable]
    public sealed class VisualStructure
    {
        public VisualStructure(ActivityLayout gty)
        {
            this.gty = gty;
        }

        public ActivityLayout gty { get; }
    }
}
