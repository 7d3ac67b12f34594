using System;
using System.Collections.Generic;
using System.Linq;
using Drarotro;
using Drarotro.Scheduling;
using Microsoft.FSharp.Core;
using UtilFs.Collections;
using Xunit;
using static Drarotro.Scheduling.Calendars;

namespace Da.Tests
{
    public class EngineTests
    {
        // Mon-Fri 8-16, minutes from Monday 8 Jan 2024 00:00. Working time w: Mon 8:00 = 0,
        // Tue 8:00 = 480, Wed 8:00 = 960, Thu 8:00 = 1440, Fri 8:00 = 1920, next Mon 8:00 = 2400.
        private const int Day = 1440;
        private const int None = int.MaxValue;
        private static int At(int day, int hour) => day * Day + hour * 60;

        private static readonly ProcessedCalendar Weekdays = MakeCalendar(TimeSpan.FromHours(8), TimeSpan.FromHours(16), false);
        private static readonly ProcessedCalendar AllHours = MakeCalendar(TimeSpan.Zero, TimeSpan.FromHours(24), true);

        private static ProcessedCalendar MakeCalendar(TimeSpan start, TimeSpan finish, bool weekends)
        {
            var day = new[] { new WorkShift(start, finish) };
            var none = new WorkShift[0];
            var week = new[] { weekends ? day : none, day, day, day, day, day, weekends ? day : none };
            return new ProcessedCalendar(new Calendar(week, new CalendarException[0], new TimeConversionFactors(8)), new DateTime(2024, 1, 8));
        }

        private sealed record Act(int rd, int actualStart = None, int actualFinish = None, ActivityConstraintType constraint = ActivityConstraintType.ASAP, int constraintDate = 0, params (int pred, RelationshipType type, int lag)[] preds);

        /// <summary>All on the weekday calendar, in index order (which is a topological order).</summary>
        private static ScheduleInputs<int> Network(int dataDate, params Act[] acts)
        {
            var activities = new List<ActivityInputs>();
            var rels = new List<RelationshipInputs>();
            var lags = new List<int>();
            foreach (var a in acts)
            {
                activities.Add(new ActivityInputs(activities.Count, 0, rels.Count << 3, 0, int.MinValue, a.rd, a.actualStart, a.actualFinish, 0));
                foreach (var (pred, type, lag) in a.preds)
                {
                    rels.Add(new RelationshipInputs(pred, int.MinValue | ((int)type << 25) | rels.Count));
                    lags.Add(lag);
                }
            }
            int n = acts.Length;
            return new ScheduleInputs<int>(dataDate, new TypedIndexArray<ActivityInputs>(activities.ToArray()), new TypedIndexArray<double>(new double[n]), new TypedIndexArray<int>(new int[n]), new TypedIndexArray<int>(new int[n]),
                new TypedIndexArray<ActivityConstraint>(acts.Select(a => new ActivityConstraint(a.constraint, a.constraintDate)).ToArray()), new Dictionary<int, ValueTuple<int, int>>(), new Dictionary<int, ExternalEarlyStartDate>(),
                new TypedIndexArray<ProcessedCalendar>(new[] { Weekdays }), new TypedIndexArray<int>(new int[1]), new TypedIndexArray<RelationshipInputs>(rels.ToArray()), rels.ToArray(),
                new TypedIndexArray<int>(lags.ToArray()), new TypedIndexArray<int>(lags.ToArray()), new TypedIndexArray<bool>(new bool[0]), new TypedIndexArray<int>(new int[0]),
                dataDate, true, false, false, false, 0, Enumerable.Range(0, n).ToArray(), new List<int>(), 0, ForwardPassMode.Normal,
                LagCalendarMode.PredecessorCalendar, AllHours, FSharpValueOption<int>.None);
        }

        private static ForwardPassOutput NewForward(int n, int m) => new ForwardPassOutput(n, m);

        private static BackwardPassOutput NewBackward(int n, int m) => new BackwardPassOutput(n, m);

        private static (ScheduleCalculationBuffers, ForwardPassOutput, BackwardPassOutput) Schedule(ScheduleInputs<int> inputs)
        {
            int n = inputs.activities.rawArrayUnsafe.Length, m = inputs.predecessorRelationships.rawArrayUnsafe.Length;
            var buffers = new ScheduleCalculationBuffers(n, m);
            var forward = NewForward(n, m);
            var backward = NewBackward(n, m);
            Engine.forwardPass(inputs, buffers, forward, false);
            Engine.backwardPass(FSharpValueOption<int>.None, inputs, buffers, Engine.Impulse.NotImpulse, Engine.ImpulseDataModule.empty, forward, backward);
            return (buffers, forward, backward);
        }

        [Fact]
        public void Progressed_network_with_lags_a_constraint_and_a_weekend()
        {
            // Data date Tue 8:00. A0 done Mon 8-12; A1 started Mon 13:00 with 2 days left; A2 SS+4h
            // from A1; A3 FS from A0 and FF+1d from A1; A4 FS from A2, start on or after Fri 8:00;
            // A5 FS from A3 and A4, half a day, pushed over the weekend.
            var inputs = Network(At(1, 8),
                new Act(0, At(0, 8), At(0, 12)),
                new Act(960, At(0, 13), preds: (0, RelationshipType.FinishToStart, 0)),
                new Act(960, preds: (1, RelationshipType.StartStart, 240)),
                new Act(480, preds: new[] { (0, RelationshipType.FinishToStart, 0), (1, RelationshipType.FinishFinish, 480) }),
                new Act(480, constraint: ActivityConstraintType.SOOA, constraintDate: At(4, 8), preds: (2, RelationshipType.FinishToStart, 0)),
                new Act(240, preds: new[] { (3, RelationshipType.FinishToStart, 0), (4, RelationshipType.FinishToStart, 0) }));
            var (_, fwd, bwd) = Schedule(inputs);

            Assert.Equal(new[] { ActivityStatus.Completed, ActivityStatus.InProgress, ActivityStatus.NotStarted, ActivityStatus.NotStarted, ActivityStatus.NotStarted, ActivityStatus.NotStarted }, fwd.actStatuses.rawArrayUnsafe);
            // A1 resumes at the data date; A3 is held by its finish (Wed 16:00 + 1 day) and starts a day before.
            Assert.Equal(new[] { At(0, 12), At(1, 8), At(1, 12), At(3, 8), At(4, 8), At(7, 8) }, fwd.actRemEarlyStarts.rawArrayUnsafe);
            Assert.Equal(new[] { At(0, 12), At(2, 16), At(3, 12), At(3, 16), At(4, 16), At(7, 12) }, fwd.actRemEarlyFinishes.rawArrayUnsafe);
            Assert.Equal(new[] { At(0, 8), At(0, 12), At(1, 12), At(0, 12), At(4, 8), At(7, 8) }, fwd.actLogicalEarlyStarts.rawArrayUnsafe);
            Assert.Equal(new[] { At(0, 12), At(1, 12), At(0, 12), At(3, 16), At(3, 12), At(3, 16), At(4, 16) }, fwd.relDrivingDates.rawArrayUnsafe);
            Assert.Equal(At(7, 12), fwd.projectFinish);

            // The constraint on A4 leaves A1 and A2 half a day of float.
            Assert.Equal(new[] { At(1, 12), At(2, 8), At(4, 8), At(4, 8), At(7, 8) }, bwd.actRemLateStarts.rawArrayUnsafe.Skip(1));
            Assert.Equal(new[] { At(3, 12), At(3, 16), At(4, 16), At(4, 16), At(7, 12) }, bwd.actRemLateFinishes.rawArrayUnsafe.Skip(1).Select(x => x.instant));
            Assert.Equal(new[] { 240, 240, 480, 0, 0 }, bwd.actStartTotalFloats.rawArrayUnsafe.Skip(1));
            Assert.Equal(new[] { 240, 240, 480, 0, 0 }, bwd.actFinishTotalFloats.rawArrayUnsafe.Skip(1));
            Assert.Equal(new byte[] { 0, 0, 0, 0, 3, 3 }, bwd.actWeakCriticality.rawArrayUnsafe.Select(x => x.data));
            Assert.Equal(new[] { false, true, false, true, false, false, true }, bwd.relIsDriving.rawArrayUnsafe);
        }

        [Fact]
        public void Progress_override_lag_calendar_and_alap_change_the_dates()
        {
            // A1 is in progress out of sequence: retained logic holds its rest until A0 finishes.
            var retained = Network(At(1, 8), new Act(960), new Act(480, At(0, 8), preds: (0, RelationshipType.FinishToStart, 0)));
            Assert.Equal(At(3, 8), Schedule(retained).Item2.actRemEarlyStarts.rawArrayUnsafe[1]);
            retained.useProgressOverride = true;
            Assert.Equal(At(1, 8), Schedule(retained).Item2.actRemEarlyStarts.rawArrayUnsafe[1]);

            // A 16-hour FS lag from Mon 16:00: two working days on the weekday calendar, Tue 8:00 on 24 hours.
            var lagged = Network(At(0, 8), new Act(480), new Act(480, preds: (0, RelationshipType.FinishToStart, 960)));
            Assert.Equal(At(2, 16), Schedule(lagged).Item2.relDrivingDates.rawArrayUnsafe[0]);
            lagged.lagCalendarMode = LagCalendarMode.Calendar24Hour;
            Assert.Equal(At(1, 8), Schedule(lagged).Item2.relDrivingDates.rawArrayUnsafe[0]);

            // ALAP A1 goes as late as its successor A2 (held by A0's 2 days) allows.
            var alap = Network(At(0, 8), new Act(960), new Act(240, constraint: ActivityConstraintType.ALAP), new Act(240, preds: new[] { (1, RelationshipType.FinishToStart, 0), (0, RelationshipType.FinishToStart, 0) }));
            alap.topoSortedAlapActivityIds.Add(1);
            var (_, fwd, bwd) = Schedule(alap);
            Assert.Equal(new[] { At(1, 12), At(1, 16) }, new[] { fwd.actRemEarlyStarts.rawArrayUnsafe[1], fwd.actRemEarlyFinishes.rawArrayUnsafe[1] });
            Assert.Equal(At(1, 16), fwd.relDrivingDates.rawArrayUnsafe[0]);
            Assert.True(bwd.relIsDriving.rawArrayUnsafe[0]);
        }

        [Fact]
        public void Impulse_step_finds_the_finish_jump_and_what_comes_next()
        {
            // Data date Mon 8:00. B0 (a day) then B1 (a day) end exactly at Tue 16:00; B2 (half a day)
            // has a day and a half of float.
            var inputs = Network(At(0, 8), new Act(480), new Act(480, preds: (0, RelationshipType.FinishToStart, 0)), new Act(240));
            var (buffers, fwd, a) = Schedule(inputs);
            Assert.Equal(At(1, 16), fwd.projectFinish);
            var remStartsCopy = (int[])fwd.actRemEarlyStarts.rawArrayUnsafe.Clone();

            // As Simulation.simulateIntervals does: the early-start impulse into B, with A's late finishes.
            var impulseData = new Engine.ImpulseData(int.MaxValue, int.MaxValue, int.MaxValue);
            var b = NewBackward(3, 1);
            Engine.scheduleWithImpulse(Engine.Impulse.EarlyStart, impulseData, FSharpValueOption<int>.None, inputs, buffers, fwd, b, a.actRemLateFinishes);

            // Not starting B0 at once pushes the finish over the night: a finish jump caused by B0, not by B2.
            Assert.Equal(At(2, 8), fwd.projectFinish);
            Assert.Equal(At(0, 8), remStartsCopy[0]);
            Assert.True(a.actStartTotalFloats.rawArrayUnsafe[0] <= 0 && (b.actWeakCriticality.rawArrayUnsafe[0].data & 1) == 1);
            Assert.Equal(0, b.actWeakCriticality.rawArrayUnsafe[2].data);
            // Next: B2's finish reaches 16:00 in 4 h, B0's start reaches the break in 8 h, B2's float runs out in 28 h.
            Assert.Equal((240, 480, 1680), (impulseData.minUntilNextFinishJump, impulseData.minUntilNextStartJump, impulseData.minUntilNextPotentialIsShiftingChange));
            Assert.Equal(new byte[] { 7, 6, 7 }, buffers.actIsShifting.rawArrayUnsafe.Select(s => s.payload));

            // At the start jump (Mon 16:00, B0 still not started), finish precedence keeps B0's start at
            // 16:00; the plain pass moves it over the night. Finishing exactly at a late finish is not late.
            inputs.dataDate = At(0, 16);
            Engine.forwardPassWithImpulse(Engine.Impulse.FinishPrecedence, impulseData, inputs, buffers, fwd, b.actRemLateFinishes);
            Assert.Equal(At(0, 16), fwd.actRemEarlyStarts.rawArrayUnsafe[0]);
            Engine.forwardPass(inputs, buffers, fwd, false);
            Assert.Equal(At(1, 8), fwd.actRemEarlyStarts.rawArrayUnsafe[0]);
            var lateFinish = a.actRemLateFinishes.rawArrayUnsafe[1];
            Assert.False(LanguagePrimitives.HashCompare.GenericGreaterThanIntrinsic(InstantWithStability.CreateNoMaxValueStable(lateFinish.instant), lateFinish));
        }
    }
}
