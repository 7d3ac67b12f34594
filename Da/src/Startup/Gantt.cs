/*
 * Holds static state: an ordered table of activity sort fields, a queue of critical-interval
 * lists, an object set and a counter.
 */
using System;
using System.Collections.Generic;
using Da.Shared;

namespace Da.Startup {

    static class Gantt {
        internal static readonly ActivitySortField[] ActivitySortFieldTable =
            new ActivitySortField[] {
                ActivitySortField.ActivityId
                ,ActivitySortField.TopoOrdinal
                ,ActivitySortField.RemainingEarlyStart
                ,ActivitySortField.RemainingEarlyFinish
            };

        internal static readonly Queue<List<CriticalInterval>> queue = new();
        /// <summary>
        /// Entries are compared by reference, so distinct objects that compare equal by value are
        /// all kept.
        /// </summary>
        internal static readonly HashSet<Object> set = new(ReferenceEqualityComparer.Instance);
        internal static int counter = 0;
    }

}
