using System;

namespace Da
{
    /// <summary>One end of a period: the snapshot's index in the partition and its data date (minutes).</summary>
    [Serializable]
    public readonly struct SnapshotDataDate
    {
        public SnapshotDataDate(int snapshotIdx, int minutes)
        {
            this.snapshotIdx = snapshotIdx;
            this.minutes = minutes;
        }

        public int snapshotIdx { get; }
        public int minutes { get; }
    }

    /// <summary>A period of a partitioned dataset: from one snapshot to the next, and what changed.</summary>
    [Serializable]
    public sealed class DiffedSnapshots
    {
        public DiffedSnapshots(SnapshotDataDate startDate, SnapshotDataDate finishDate, Customization.CustomizedDiff diff)
        {
            this.startDate = startDate;
            this.finishDate = finishDate;
            this.diff = diff;
        }

        public SnapshotDataDate startDate { get; }
        public SnapshotDataDate finishDate { get; }
        public Customization.CustomizedDiff diff { get; }
    }
}
