namespace Controls
{
    /// <summary>
    /// An extent along one axis, from Start up to Finish: rows in Y, a grid's viewport in X.
    /// </summary>
    public readonly struct CoordinateInterval
    {
        public readonly double Start;
        public readonly double Finish;

        public CoordinateInterval(double start, double finish)
        {
            this.Start = start;
            this.Finish = finish;
        }

        public bool IsEmpty => this.Finish <= this.Start;
        public double Length => this.Finish - this.Start;

        public bool Intersects(CoordinateInterval other)
        {
            return !this.IsEmpty && !other.IsEmpty && other.Finish > this.Start && this.Finish > other.Start;
        }
    }
}
