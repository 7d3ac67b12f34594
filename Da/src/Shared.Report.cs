using System;

namespace Da.Shared
{
    /// <summary>How a piece of a header text is drawn: Primary in the normal weight, Secondary muted.</summary>
    public enum TextFragmentEmphasis
    {
        Primary = 0,
        Secondary = 1
    }

    /// <summary>A piece of a header text with its emphasis (e.g. "1 Jan " then "'24").</summary>
    [Serializable]
    public sealed class TextFragment
    {
        public TextFragment(string text, TextFragmentEmphasis emphasis)
        {
            this.text = text;
            this.emphasis = emphasis;
        }

        public string text { get; }
        public TextFragmentEmphasis emphasis { get; }
    }

    /// <summary>
    /// The cumulative-acceleration chart of the report, one point per histogram column (period k's
    /// Start is column 2k, its Half-Step 2k+1, the last Finish 2N). columnDates holds the data date
    /// of each column (minutes from the base date; a Half-Step has its period's finish date). The
    /// other series are in working minutes summed over all activities: the pending acceleration,
    /// and the running totals of new, realized and failed acceleration up to the column.
    /// </summary>
    [Serializable]
    public sealed class CumAccelerationChartData
    {
        public CumAccelerationChartData(DateTime baseDate, int[] columnDates, long[] pendingAccel, long[] newAccel, long[] realizedAccel, long[] failedAccel)
        {
            this.baseDate = baseDate;
            this.columnDates = columnDates;
            this.pendingAccel = pendingAccel;
            this.newAccel = newAccel;
            this.realizedAccel = realizedAccel;
            this.failedAccel = failedAccel;
        }

        public DateTime baseDate { get; }
        public int[] columnDates { get; }
        public long[] pendingAccel { get; }
        public long[] newAccel { get; }
        public long[] realizedAccel { get; }
        public long[] failedAccel { get; }
    }
}
