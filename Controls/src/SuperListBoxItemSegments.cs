/*
 * Builds an insertion batch: the items of all segments go into one flat list, and each segment
 * records its start offset, its count and an idToFollow value.
 */
using System.Collections.Generic;
using System.Windows;

namespace Controls
{
    public class SuperListBoxItemSegments
    {
        internal readonly List<SuperListBoxItem> items;
        internal readonly List<(int fromIndex, int count, int? idToFollow)> segments;

        public SuperListBoxItemSegments()
        {
            this.items = new();
            this.segments = new();
        }

        public void AddSegment(int? idToFollow, IEnumerable<SuperListBoxItem> items)
        {
            int fromIndex = this.items.Count;
            this.items.AddRange(items);
            // Example: AddSegment(5, three items) followed by AddSegment(null, two items) gives
            // segments (0, 3, 5) and (3, 2, null). An empty sequence still adds a segment, with
            // count 0.
            this.segments.Add((fromIndex, this.items.Count - fromIndex, idToFollow));
        }

        public void Clear()
        {
            this.items.Clear();
            this.segments.Clear();
        }
    }
}
