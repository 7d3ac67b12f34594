/*
 * Checks that ScheduleInputs.CopyTo makes every public property of the destination equal to the
 * source's, while the destination keeps or builds its own collections and activity objects. Make
 * derives every value from k, so a source built with 3 and a destination built with 0 differ in
 * each field before the copy.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Drarotro;
using Drarotro.Scheduling;
using Microsoft.FSharp.Core;
using UtilFs.Collections;
using Xunit;
using static Drarotro.Scheduling.Calendars;

namespace Da.Tests
{
    public class ScheduleInputsTests
    {
        // Two activities, one relationship, one WBS node; every value depends on k.
        private static ScheduleInputs<int> Make(int k)
        {
            TypedIndexArray<T> A<T>(params T[] xs) => new TypedIndexArray<T>(xs);
            // GetUninitializedObject creates the calendar without running a constructor, since the
            // test only needs a reference to compare.
            var calendar = (ProcessedCalendar)RuntimeHelpers.GetUninitializedObject(typeof(ProcessedCalendar));
            // The parity of k sets the flags, the forward pass mode and whether the optional
            // calendar is present, so k = 3 and k = 0 give opposite values for each.
            return new ScheduleInputs<int>(k,
                A(new ActivityInputs(k, k, k, k, k, k, k, k, (byte)k), new ActivityInputs(k + 1, k, k, k, k, k, k, k, (byte)k)),
                A(k * 0.5, k * 0.25), A(k, k), A(k, k), A(new ActivityConstraint((ActivityConstraintType)(k % 6), k), default),
                new Dictionary<int, ValueTuple<int, int>> { [k] = (k, k) }, new Dictionary<int, ExternalEarlyStartDate>(),
                A(calendar), A(k), A(new RelationshipInputs(k, k)), new[] { new RelationshipInputs(k, k) }, A(k), A(k), A(k % 2 == 1), A(k),
                k, k % 2 == 1, k % 2 == 1, k % 2 == 1, k % 2 == 1, k, new[] { k }, new List<int> { k }, k,
                k % 2 == 1 ? ForwardPassMode.WithImpulse : ForwardPassMode.Normal, (LagCalendarMode)(k % 4), k % 2 == 1 ? calendar : null,
                FSharpValueOption<int>.NewValueSome(k));
        }

        [Fact]
        public void CopyTo_copies_every_field_into_the_destinations_own_collections()
        {
            var source = Make(3);
            var destination = Make(0);
            // A null slot checks that CopyTo creates a new activity where the destination has
            // none.
            destination.activities.rawArrayUnsafe[1] = null;
            // This reference is kept so that, after the copy, the test can confirm that an
            // existing destination activity was filled in place.
            var ownActivity = destination.activities.rawArrayUnsafe[0];

            source.CopyTo(destination);

            foreach (var property in typeof(ScheduleInputs<int>).GetProperties())
            {
                object from = property.GetValue(source), to = property.GetValue(destination);
                // Assert.Equal compares collections element by element, and the NotSame check
                // below catches shared references.
                Assert.Equal(from, to);
                // Only the topological order and the immutable values are shared.
                if (!property.PropertyType.IsValueType && property.Name != "topoSortedActivityIds" && property.Name != "calendar24hr" && property.Name != "currentForwardPassMode")
                    Assert.NotSame(from, to);
            }
            Assert.Same(ownActivity, destination.activities.rawArrayUnsafe[0]);
            Assert.NotSame(source.activities.rawArrayUnsafe[1], destination.activities.rawArrayUnsafe[1]);

            // A simulation progresses the copy; the source must not change.
            destination.activities.rawArrayUnsafe[1].remainingDuration = 99;
            // The source was built with k = 3, so it still reads 3 only if the activity object was
            // not shared.
            Assert.Equal(3, source.activities.rawArrayUnsafe[1].remainingDuration);
        }
    }
}
