using System;

namespace Trees
{
    /// <summary>Where a bar is drawn, in the drawing's units.</summary>
    [Serializable]
    public readonly struct BarGeometry
    {
        public BarGeometry(double left, double top, double width, double height)
        {
            this.left = left;
            this.top = top;
            this.width = width;
            this.height = height;
        }

        public double left { get; }
        public double top { get; }
        public double width { get; }
        public double height { get; }
    }

    /// <summary>The drawn geometry of an activity: where its bar is drawn.</summary>
    [Serializable]
    public sealed class ActivityGeometry
    {
        public ActivityGeometry(BarGeometry bar)
        {
            this.bar = bar;
        }

        public BarGeometry bar { get; }
    }
}
