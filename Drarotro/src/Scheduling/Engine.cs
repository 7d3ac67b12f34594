using System;
using Microsoft.FSharp.Core;
using UtilFs.Collections;
using static Drarotro.Scheduling.Calendars;

namespace Drarotro.Scheduling
{
    /// <summary>
    /// The critical path engine (an F# module). All dates are minutes from the base date.
    ///
    /// Network layout it reads from ScheduleInputs: activities are indexed 0..n-1 and
    /// topoSortedActivityIds lists them predecessors first. Activity a's predecessor relationships are
    /// predecessorRelationships[predsOffset(a) .. predsOffset(a+1)-1] (the last activity's run to the
    /// end), predsOffset being predsOffset_activityType &gt;&gt; 3; lags, remLags and the per-relationship
    /// outputs share that index. A relationship counts when it exists and is not ignored, and its
    /// predecessor exists.
    ///
    /// Each activity is scheduled in working time of its own calendar; a relationship's lag is
    /// measured on the calendar that lagCalendarMode picks. A relationship from an actual date with a
    /// positive lag runs its remaining lag (remLags) from that date, or from the period's start data
    /// date if later. In progress, remaining work starts at the data date (or the resume date), after
    /// FS predecessors and with FF/SF on its finish (retained logic), or ignoring its predecessors with
    /// useProgressOverride; ignoreRetainedLogicForStartToStart measures SS/SF lags of a started
    /// predecessor from its actual start.
    ///
    /// Impulses: to find where the schedule jumps as the data date moves, instants carry an
    /// infinitesimal offset (see Moment). EarlyStart schedules an instant after the data date, with
    /// activities that are due to start not started yet; FinishPrecedence schedules at the data date
    /// seen from before it, so work ending at the data date ends there even if the data date is at a
    /// break. Activities flagged stableOnFinishMinutes (32) always see the data date from before it.
    /// </summary>
    public static class Engine
    {
        /// <summary>Which instant at the data date a pass schedules (an F# union without fields).</summary>
        public sealed class Impulse
        {
            public static class Tags
            {
                public const int NotImpulse = 0;
                public const int EarlyStart = 1;
                public const int FinishPrecedence = 2;
            }

            private Impulse(int tag)
            {
                Tag = tag;
            }

            public int Tag { get; }

            public static Impulse NotImpulse { get; } = new Impulse(Tags.NotImpulse);
            public static Impulse EarlyStart { get; } = new Impulse(Tags.EarlyStart);
            public static Impulse FinishPrecedence { get; } = new Impulse(Tags.FinishPrecedence);

            public bool IsNotImpulse => Tag == Tags.NotImpulse;
            public bool IsEarlyStart => Tag == Tags.EarlyStart;
            public bool IsFinishPrecedence => Tag == Tags.FinishPrecedence;
        }

        /// <summary>
        /// What an impulse pass finds about the time ahead, in real minutes from the data date
        /// (int.MaxValue: none): until a shifting activity's start or finish reaches a break of its
        /// calendar (where it jumps), and until a shifting activity may start to move another one or
        /// the project finish.
        /// </summary>
        public sealed class ImpulseData
        {
            public ImpulseData(int minUntilNextPotentialIsShiftingChange, int minUntilNextStartJump, int minUntilNextFinishJump)
            {
                this.minUntilNextPotentialIsShiftingChange = minUntilNextPotentialIsShiftingChange;
                this.minUntilNextStartJump = minUntilNextStartJump;
                this.minUntilNextFinishJump = minUntilNextFinishJump;
            }

            public int minUntilNextPotentialIsShiftingChange;
            public int minUntilNextStartJump;
            public int minUntilNextFinishJump;
        }

        public static class ImpulseDataModule
        {
            /// <summary>Nothing ahead; passes without an impulse leave it as it is.</summary>
            public static ImpulseData empty { get; } = new ImpulseData(int.MaxValue, int.MaxValue, int.MaxValue);
        }

        /// <summary>
        /// Whether an activity's start (payload bit 4) and finish (bit 2) move along with the data date,
        /// and whether its start is held at the data date itself (bit 1).
        /// </summary>
        [Serializable]
        public readonly struct ActShiftingStatus
        {
            public readonly byte payload;

            public ActShiftingStatus(bool isStartShifting, bool isFinishShifting, bool isHeldAtDataDate)
            {
                payload = (byte)((isStartShifting ? 4 : 0) | (isFinishShifting ? 2 : 0) | (isHeldAtDataDate ? 1 : 0));
            }
        }

        /// <summary>
        /// An instant t + e·ε (e is -1, 0 or 1) in real or working time; ordered by t, then e.
        /// </summary>
        internal readonly struct Moment : IComparable<Moment>
        {
            public readonly int t;
            public readonly sbyte e;

            public Moment(int t, sbyte e)
            {
                this.t = t;
                this.e = e;
            }

            public static readonly Moment Earliest = new Moment(int.MinValue, 0);
            public static readonly Moment Latest = new Moment(int.MaxValue, 0);

            public int CompareTo(Moment other)
            {
                int c = t.CompareTo(other.t);
                return c != 0 ? c : e.CompareTo(other.e);
            }

            public Moment Add(int minutes) => new Moment(t + minutes, e);

            public static Moment Max(Moment a, Moment b) => a.CompareTo(b) >= 0 ? a : b;
            public static Moment Min(Moment a, Moment b) => a.CompareTo(b) <= 0 ? a : b;
        }

        /// <summary>
        /// Remaining early dates, statuses, logical starts, driving dates and the project finish, at
        /// the data date. With skipAlap, ALAP activities keep their early dates.
        /// </summary>
        public static void forwardPass<T>(ScheduleInputs<T> inputs, ScheduleCalculationBuffers buffers, ForwardPassOutput output, bool skipAlap)
        {
            inputs.currentForwardPassMode = ForwardPassMode.Normal;
            runForwardPass(Impulse.NotImpulse, inputs, buffers, output, skipAlap);
        }

        /// <summary>
        /// The forward pass at the instant the impulse picks. It also finds which activities shift
        /// (an EarlyStart pass keeps that in buffers.actIsShifting, and gives an activity held at the
        /// data date that date as its remaining early start) and fills impulseData, using the
        /// previous late finishes to see when a shifting activity's float runs out.
        /// </summary>
        public static void forwardPassWithImpulse<T>(Impulse impulse, ImpulseData impulseData, ScheduleInputs<T> inputs, ScheduleCalculationBuffers buffers, ForwardPassOutput output, TypedIndexArray<InstantWithStability> prevLateFinishes)
        {
            inputs.currentForwardPassMode = ForwardPassMode.WithImpulse;
            runForwardPass(impulse, inputs, buffers, output, false);
            fillImpulseData(impulseData, inputs, buffers, prevLateFinishes);
        }

        /// <summary>forwardPassWithImpulse, then backwardPass.</summary>
        public static void scheduleWithImpulse<T>(Impulse impulse, ImpulseData impulseData, FSharpValueOption<int> lateDatesTarget, ScheduleInputs<T> inputs, ScheduleCalculationBuffers buffers, ForwardPassOutput forwardOutput, BackwardPassOutput backwardOutput, TypedIndexArray<InstantWithStability> prevLateFinishes)
        {
            forwardPassWithImpulse(impulse, impulseData, inputs, buffers, forwardOutput, prevLateFinishes);
            backwardPass(lateDatesTarget, inputs, buffers, impulse, impulseData, forwardOutput, backwardOutput);
        }

        /// <summary>
        /// Late dates, floats, weak criticality and driving relationships for the forward pass just
        /// run on these buffers. Late dates end at the project finish, and those of the activity
        /// lateDatesTarget, when given, at its own early finish, so that what drives it is critical.
        /// After an impulse pass it also lowers impulseData.minUntilNextPotentialIsShiftingChange to
        /// when a shifting activity's float runs out.
        /// </summary>
        public static void backwardPass<T>(FSharpValueOption<int> lateDatesTarget, ScheduleInputs<T> inputs, ScheduleCalculationBuffers buffers, Impulse impulse, ImpulseData impulseData, ForwardPassOutput forwardOutput, BackwardPassOutput output)
        {
            ActivityInputs[] acts = inputs.activities.rawArrayUnsafe;
            RelationshipInputs[] rels = inputs.predecessorRelationships.rawArrayUnsafe;
            ProcessedCalendar[] cals = inputs.calendars.rawArrayUnsafe;
            int[] topo = inputs.topoSortedActivityIds;

            for (int a = 0; a < acts.Length; a++)
            {
                ActivityInputs act = acts[a];
                if (exists(act))
                {
                    bool endsAtOwnFinish = statusOf(act) == ActivityStatus.Completed || (lateDatesTarget.IsSome && lateDatesTarget.Item == a);
                    buffers.lateFinishes[a] = endsAtOwnFinish ? buffers.earlyFinishes[a] : toWorking(cals[act.calendarId], buffers.projectFinish);
                }
                output.actRemLateStarts.rawArrayUnsafe[a] = int.MaxValue;
                output.actRemLateFinishes.rawArrayUnsafe[a] = new InstantWithStability(int.MaxValue, true);
                output.actStartTotalFloats.rawArrayUnsafe[a] = int.MaxValue;
                output.actFinishTotalFloats.rawArrayUnsafe[a] = int.MaxValue;
                output.actWeakCriticality.rawArrayUnsafe[a] = new WeakCriticality(0);
            }
            Array.Clear(output.relIsDriving.rawArrayUnsafe);

            for (int i = topo.Length - 1; i >= 0; i--)
            {
                int s = topo[i];
                ActivityInputs act = acts[s];
                if (!exists(act))
                {
                    continue;
                }
                ProcessedCalendar cal = cals[act.calendarId];
                ActivityStatus status = statusOf(act);
                Moment lf = buffers.lateFinishes[s];
                if (status != ActivityStatus.Completed)
                {
                    ActivityConstraint constraint = inputs.activityConstraints.rawArrayUnsafe[s];
                    if (constraint.type == ActivityConstraintType.MF)
                    {
                        lf = Moment.Min(lf, toWorking(cal, new Moment(constraint.date, 0)));
                    }
                    else if (constraint.type == ActivityConstraintType.MS && status == ActivityStatus.NotStarted)
                    {
                        lf = Moment.Min(lf, toWorking(cal, new Moment(constraint.date, 0)).Add(act.remainingDuration));
                    }
                }
                buffers.lateFinishes[s] = lf;
                Moment ls = lf.Add(-act.remainingDuration);
                Moment es = buffers.earlyStarts[s];
                Moment ef = buffers.earlyFinishes[s];
                Moment lfReal = finishToReal(cal, lf);
                output.actRemLateStarts.rawArrayUnsafe[s] = startToReal(cal, ls).t;
                output.actRemLateFinishes.rawArrayUnsafe[s] = new InstantWithStability(lfReal.t, lfReal.e >= 0);
                output.actStartTotalFloats.rawArrayUnsafe[s] = ls.t - es.t;
                output.actFinishTotalFloats.rawArrayUnsafe[s] = lf.t - ef.t;
                if (status != ActivityStatus.Completed)
                {
                    output.actWeakCriticality.rawArrayUnsafe[s] = new WeakCriticality((byte)((ls.CompareTo(es) <= 0 ? 1 : 0) | (lf.CompareTo(ef) <= 0 ? 2 : 0)));
                }
                if (!impulse.IsNotImpulse && buffers.finishShifting[s])
                {
                    int untilFloatRunsOut = lfReal.t - buffers.earlyFinishesReal[s].t;
                    if (untilFloatRunsOut > 0 && untilFloatRunsOut < impulseData.minUntilNextPotentialIsShiftingChange)
                    {
                        impulseData.minUntilNextPotentialIsShiftingChange = untilFloatRunsOut;
                    }
                }

                int last = predsEnd(acts, s, rels.Length);
                for (int r = predsStart(act); r < last; r++)
                {
                    if (!buffers.relApplied[r])
                    {
                        continue;
                    }
                    RelationshipType type = typeOf(rels[r]);
                    bool toStart = drivesStart(type);
                    output.relIsDriving.rawArrayUnsafe[r] = buffers.relBounds[r].t >= (toStart ? es.t : ef.t);
                    int p = rels[r].relatedId;
                    ActivityInputs pred = acts[p];
                    if (pred.actualFinishR < int.MaxValue || (!fromFinish(type) && pred.actualStartR < int.MaxValue && inputs.ignoreRetainedLogicForStartToStart))
                    {
                        // Its dates, or the one this relationship is measured from, are actual.
                        continue;
                    }
                    Moment target = toStart ? startToReal(cal, ls) : lfReal;
                    buffers.lateFinishes[p] = Moment.Min(buffers.lateFinishes[p], predecessorRequirement(inputs, r, p, s, type, target));
                }
            }
        }

        private static void runForwardPass<T>(Impulse impulse, ScheduleInputs<T> inputs, ScheduleCalculationBuffers b, ForwardPassOutput o, bool skipAlap)
        {
            ActivityInputs[] acts = inputs.activities.rawArrayUnsafe;
            RelationshipInputs[] rels = inputs.predecessorRelationships.rawArrayUnsafe;
            ProcessedCalendar[] cals = inputs.calendars.rawArrayUnsafe;
            int[] topo = inputs.topoSortedActivityIds;
            int dataDate = inputs.dataDate;
            bool trackShifting = !impulse.IsNotImpulse;

            for (int a = 0; a < acts.Length; a++)
            {
                o.actRemEarlyStarts.rawArrayUnsafe[a] = int.MaxValue;
                o.actRemEarlyFinishes.rawArrayUnsafe[a] = int.MaxValue;
                o.actLogicalEarlyStarts.rawArrayUnsafe[a] = int.MaxValue;
                o.actStatuses.rawArrayUnsafe[a] = statusOf(acts[a]);
                b.startShifting[a] = false;
                b.finishShifting[a] = false;
            }
            Array.Fill(o.relDrivingDates.rawArrayUnsafe, int.MinValue);
            Array.Clear(b.relApplied);

            Moment projectFinish = Moment.Earliest;
            foreach (int a in topo)
            {
                ActivityInputs act = acts[a];
                if (!exists(act))
                {
                    continue;
                }
                ProcessedCalendar cal = cals[act.calendarId];
                ActivityStatus status = statusOf(act);
                ActivityConstraint constraint = inputs.activityConstraints.rawArrayUnsafe[a];
                Moment startMax = Moment.Earliest;
                Moment finishMax = Moment.Earliest;
                Moment logical = Moment.Earliest;
                int last = predsEnd(acts, a, rels.Length);
                for (int r = predsStart(act); r < last; r++)
                {
                    RelationshipInputs rel = rels[r];
                    if (!isActive(rel) || !exists(acts[rel.relatedId]))
                    {
                        continue;
                    }
                    RelationshipType type = typeOf(rel);
                    Moment boundReal = relationshipBound(inputs, b, r, rel.relatedId, a, type);
                    Moment bound = toWorking(cal, boundReal);
                    b.relBoundsReal[r] = boundReal;
                    b.relBounds[r] = bound;
                    o.relDrivingDates.rawArrayUnsafe[r] = boundReal.t;
                    bool toStart = drivesStart(type);
                    if (toStart)
                    {
                        logical = Moment.Max(logical, bound);
                    }
                    if (applies(status, type, inputs.useProgressOverride))
                    {
                        b.relApplied[r] = true;
                        if (toStart)
                        {
                            startMax = Moment.Max(startMax, bound);
                        }
                        else
                        {
                            finishMax = Moment.Max(finishMax, bound);
                        }
                    }
                }
                if (constraint.type == ActivityConstraintType.SOOA || constraint.type == ActivityConstraintType.MS)
                {
                    logical = Moment.Max(logical, toWorking(cal, new Moment(constraint.date, 0)));
                }
                ExternalEarlyStartDate externalEarlyStart = null;
                bool hasExternalEarlyStart = inputs.areExternalRelationshipsActive && inputs.activityExternalEarlyStarts.TryGetValue(a, out externalEarlyStart);
                if (hasExternalEarlyStart)
                {
                    logical = Moment.Max(logical, toWorking(cal, new Moment(externalEarlyStart.Date, 0)));
                }

                if (status == ActivityStatus.Completed)
                {
                    Moment actualFinish = new Moment(act.actualFinishR, 0);
                    b.earlyStarts[a] = b.earlyFinishes[a] = toWorking(cal, actualFinish);
                    b.earlyStartsReal[a] = b.earlyFinishesReal[a] = actualFinish;
                    o.actRemEarlyStarts.rawArrayUnsafe[a] = o.actRemEarlyFinishes.rawArrayUnsafe[a] = act.actualFinishR;
                    o.actLogicalEarlyStarts.rawArrayUnsafe[a] = logical.t != int.MinValue ? startToReal(cal, logical).t : Math.Min(act.actualStartR, dataDate);
                    projectFinish = Moment.Max(projectFinish, actualFinish);
                    continue;
                }

                bool stableOnFinishMinutes = (act.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt & 32) != 0;
                sbyte floorOffset = (sbyte)(stableOnFinishMinutes || impulse.IsFinishPrecedence ? -1 : impulse.IsEarlyStart && status == ActivityStatus.NotStarted ? 1 : 0);
                Moment floor = toWorking(cal, new Moment(dataDate, floorOffset));
                startMax = Moment.Max(startMax, floor);
                if (status == ActivityStatus.NotStarted)
                {
                    if (constraint.type == ActivityConstraintType.SOOA)
                    {
                        startMax = Moment.Max(startMax, toWorking(cal, new Moment(constraint.date, 0)));
                    }
                    if (hasExternalEarlyStart)
                    {
                        startMax = Moment.Max(startMax, toWorking(cal, new Moment(externalEarlyStart.Date, 0)));
                    }
                }
                else if (inputs.activitySuspendResumeDates.TryGetValue(a, out (int, int) suspendResume) && suspendResume.Item2 != int.MinValue)
                {
                    startMax = Moment.Max(startMax, toWorking(cal, new Moment(suspendResume.Item2, 0)));
                }
                if (constraint.type == ActivityConstraintType.FOOA)
                {
                    finishMax = Moment.Max(finishMax, toWorking(cal, new Moment(constraint.date, 0)));
                }

                Moment es = startMax;
                Moment ef = es.Add(act.remainingDuration);
                bool finishDriven = false;
                if (constraint.type == ActivityConstraintType.MS && status == ActivityStatus.NotStarted)
                {
                    // Mandatory: the date wins over logic, not over the data date.
                    es = Moment.Max(floor, toWorking(cal, new Moment(constraint.date, 0)));
                    ef = es.Add(act.remainingDuration);
                }
                else if (constraint.type == ActivityConstraintType.MF)
                {
                    ef = Moment.Max(floor.Add(act.remainingDuration), toWorking(cal, new Moment(constraint.date, 0)));
                    es = ef.Add(-act.remainingDuration);
                    finishDriven = true;
                }
                else if (finishMax.CompareTo(ef) > 0)
                {
                    // A finish held later by FF, SF or FOOA pulls the start along.
                    ef = finishMax;
                    es = ef.Add(-act.remainingDuration);
                    finishDriven = true;
                }
                setEarlyDates(a, act, cal, es, ef, dataDate, b, o);
                o.actLogicalEarlyStarts.rawArrayUnsafe[a] = logical.t != int.MinValue ? startToReal(cal, logical).t
                    : status == ActivityStatus.InProgress ? Math.Min(act.actualStartR, dataDate) : b.earlyStartsReal[a].t;
                projectFinish = Moment.Max(projectFinish, b.earlyFinishesReal[a]);

                if (trackShifting)
                {
                    findShifting(impulse, inputs, b, a, act, status, floor, finishDriven);
                }
                if (impulse.IsEarlyStart && !finishDriven && es.CompareTo(floor) == 0)
                {
                    // Held at the data date: it starts there, in non-working time too.
                    o.actRemEarlyStarts.rawArrayUnsafe[a] = dataDate;
                }
            }
            b.projectFinish = projectFinish.t == int.MinValue ? new Moment(dataDate, 0) : projectFinish;
            o.projectFinish = b.projectFinish.t;

            if (!skipAlap && inputs.topoSortedAlapActivityIds.Count > 0)
            {
                scheduleAlap(inputs, b, o);
            }
        }

        /// <summary>
        /// Whether the activity's start and finish move with the data date: not started and held at
        /// the data date, in progress and marked so (seeded from actIsShifting), or set by a
        /// relationship from a shifting date. An EarlyStart pass records it in actIsShifting.
        /// </summary>
        private static void findShifting<T>(Impulse impulse, ScheduleInputs<T> inputs, ScheduleCalculationBuffers b, int a, ActivityInputs act, ActivityStatus status, Moment floor, bool finishDriven)
        {
            ActivityInputs[] acts = inputs.activities.rawArrayUnsafe;
            RelationshipInputs[] rels = inputs.predecessorRelationships.rawArrayUnsafe;
            Moment es = b.earlyStarts[a];
            Moment ef = b.earlyFinishes[a];
            bool isHeld = !finishDriven && es.CompareTo(floor) == 0;
            bool startShifting;
            bool finishShifting = false;
            if (status == ActivityStatus.NotStarted)
            {
                startShifting = isHeld;
            }
            else
            {
                byte seed = b.actIsShifting.rawArrayUnsafe[a].payload;
                startShifting = (seed & 4) != 0;
                finishShifting = (seed & 2) != 0;
            }
            bool byShiftingFinishBound = false;
            int last = predsEnd(acts, a, rels.Length);
            for (int r = predsStart(act); r < last; r++)
            {
                if (!b.relApplied[r])
                {
                    continue;
                }
                RelationshipType type = typeOf(rels[r]);
                int p = rels[r].relatedId;
                if (!(fromFinish(type) ? b.finishShifting[p] : b.startShifting[p]))
                {
                    continue;
                }
                if (drivesStart(type))
                {
                    startShifting |= !finishDriven && b.relBounds[r].CompareTo(es) == 0;
                }
                else
                {
                    byShiftingFinishBound |= b.relBounds[r].CompareTo(ef) == 0;
                }
            }
            if (finishDriven)
            {
                startShifting |= byShiftingFinishBound;
                finishShifting |= byShiftingFinishBound;
            }
            else
            {
                finishShifting |= startShifting || byShiftingFinishBound;
            }
            b.startShifting[a] = startShifting;
            b.finishShifting[a] = finishShifting;
            if (impulse.IsEarlyStart)
            {
                b.actIsShifting.rawArrayUnsafe[a] = new ActShiftingStatus(startShifting, finishShifting, isHeld);
            }
        }

        private static void fillImpulseData<T>(ImpulseData impulseData, ScheduleInputs<T> inputs, ScheduleCalculationBuffers b, TypedIndexArray<InstantWithStability> prevLateFinishes)
        {
            ActivityInputs[] acts = inputs.activities.rawArrayUnsafe;
            RelationshipInputs[] rels = inputs.predecessorRelationships.rawArrayUnsafe;
            ProcessedCalendar[] cals = inputs.calendars.rawArrayUnsafe;
            int untilStartJump = int.MaxValue;
            int untilFinishJump = int.MaxValue;
            int untilShiftingChange = int.MaxValue;
            for (int a = 0; a < acts.Length; a++)
            {
                ActivityInputs act = acts[a];
                if (!exists(act) || statusOf(act) == ActivityStatus.Completed)
                {
                    continue;
                }
                ProcessedCalendar cal = cals[act.calendarId];
                if (b.startShifting[a])
                {
                    untilStartJump = minPositive(untilStartJump, untilBreak(cal, inputs.dataDate, b.earlyStartsReal[a].t));
                }
                if (b.finishShifting[a])
                {
                    untilFinishJump = minPositive(untilFinishJump, untilBreak(cal, inputs.dataDate, b.earlyFinishesReal[a].t));
                    int previousLateFinish = prevLateFinishes.rawArrayUnsafe[a].instant;
                    if (previousLateFinish != int.MaxValue)
                    {
                        untilShiftingChange = minPositive(untilShiftingChange, previousLateFinish - b.earlyFinishesReal[a].t);
                    }
                }
                // A shifting date that does not drive yet will once it has caught up.
                int last = predsEnd(acts, a, rels.Length);
                for (int r = predsStart(act); r < last; r++)
                {
                    if (!b.relApplied[r])
                    {
                        continue;
                    }
                    RelationshipType type = typeOf(rels[r]);
                    int p = rels[r].relatedId;
                    if (fromFinish(type) ? b.finishShifting[p] : b.startShifting[p])
                    {
                        Moment target = drivesStart(type) ? b.earlyStartsReal[a] : b.earlyFinishesReal[a];
                        untilShiftingChange = minPositive(untilShiftingChange, target.t - b.relBoundsReal[r].t);
                    }
                }
            }
            impulseData.minUntilNextStartJump = untilStartJump;
            impulseData.minUntilNextFinishJump = untilFinishJump;
            impulseData.minUntilNextPotentialIsShiftingChange = untilShiftingChange;
        }

        /// <summary>
        /// Moves each ALAP activity that has not started as late as it can go without moving a
        /// successor's early dates or the project finish, successors first, then renews the driving
        /// dates of the relationships that leave the moved ones.
        /// </summary>
        private static void scheduleAlap<T>(ScheduleInputs<T> inputs, ScheduleCalculationBuffers b, ForwardPassOutput o)
        {
            ActivityInputs[] acts = inputs.activities.rawArrayUnsafe;
            RelationshipInputs[] rels = inputs.predecessorRelationships.rawArrayUnsafe;
            ProcessedCalendar[] cals = inputs.calendars.rawArrayUnsafe;
            int[] topo = inputs.topoSortedActivityIds;
            Array.Fill(b.alapLimits, Moment.Latest);
            Array.Clear(b.moved);
            for (int i = topo.Length - 1; i >= 0; i--)
            {
                int s = topo[i];
                ActivityInputs act = acts[s];
                if (!exists(act))
                {
                    continue;
                }
                if (isAlap(inputs, s))
                {
                    ProcessedCalendar cal = cals[act.calendarId];
                    Moment limit = Moment.Min(b.alapLimits[s], toWorking(cal, b.projectFinish));
                    if (limit.CompareTo(b.earlyFinishes[s]) > 0)
                    {
                        setEarlyDates(s, act, cal, limit.Add(-act.remainingDuration), limit, inputs.dataDate, b, o);
                        b.moved[s] = true;
                    }
                }
                int last = predsEnd(acts, s, rels.Length);
                for (int r = predsStart(act); r < last; r++)
                {
                    int p = rels[r].relatedId;
                    if (b.relApplied[r] && isAlap(inputs, p))
                    {
                        RelationshipType type = typeOf(rels[r]);
                        Moment target = drivesStart(type) ? b.earlyStartsReal[s] : b.earlyFinishesReal[s];
                        b.alapLimits[p] = Moment.Min(b.alapLimits[p], predecessorRequirement(inputs, r, p, s, type, target));
                    }
                }
            }
            for (int s = 0; s < acts.Length; s++)
            {
                ActivityInputs act = acts[s];
                if (!exists(act))
                {
                    continue;
                }
                int last = predsEnd(acts, s, rels.Length);
                for (int r = predsStart(act); r < last; r++)
                {
                    RelationshipInputs rel = rels[r];
                    if (isActive(rel) && b.moved[rel.relatedId])
                    {
                        Moment boundReal = relationshipBound(inputs, b, r, rel.relatedId, s, typeOf(rel));
                        b.relBoundsReal[r] = boundReal;
                        b.relBounds[r] = toWorking(cals[act.calendarId], boundReal);
                        o.relDrivingDates.rawArrayUnsafe[r] = boundReal.t;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the early dates in working time and writes them in real time: a start is the first
        /// working minute, a finish the end of the last one; without remaining work both are the start
        /// (the finish for a finish milestone). Nothing remaining lies before the data date.
        /// </summary>
        private static void setEarlyDates(int a, ActivityInputs act, ProcessedCalendar cal, Moment es, Moment ef, int dataDate, ScheduleCalculationBuffers b, ForwardPassOutput o)
        {
            Moment esReal;
            Moment efReal;
            if (act.remainingDuration == 0)
            {
                bool isFinishMilestone = (ActivityType)(act.predsOffset_activityType & 7) == ActivityType.FinishMilestone;
                esReal = efReal = isFinishMilestone ? finishToReal(cal, ef) : startToReal(cal, es);
            }
            else
            {
                esReal = startToReal(cal, es);
                efReal = finishToReal(cal, ef);
            }
            if (esReal.t < dataDate)
            {
                esReal = new Moment(dataDate, 0);
            }
            if (efReal.t < dataDate)
            {
                efReal = new Moment(dataDate, 0);
            }
            b.earlyStarts[a] = es;
            b.earlyFinishes[a] = ef;
            b.earlyStartsReal[a] = esReal;
            b.earlyFinishesReal[a] = efReal;
            o.actRemEarlyStarts.rawArrayUnsafe[a] = esReal.t;
            o.actRemEarlyFinishes.rawArrayUnsafe[a] = efReal.t;
        }

        /// <summary>
        /// The real date relationship r drives its successor to: the predecessor's finish (FS, FF) or
        /// start (SS, SF), plus the lag on the lag calendar, the end of the lag taken as a finish.
        /// </summary>
        private static Moment relationshipBound<T>(ScheduleInputs<T> inputs, ScheduleCalculationBuffers b, int r, int p, int s, RelationshipType type)
        {
            ActivityInputs pred = inputs.activities.rawArrayUnsafe[p];
            bool isFromFinish = fromFinish(type);
            bool hasActual = isFromFinish ? pred.actualFinishR < int.MaxValue : pred.actualStartR < int.MaxValue;
            Moment reference = isFromFinish ? b.earlyFinishesReal[p]
                : hasActual && inputs.ignoreRetainedLogicForStartToStart ? new Moment(Math.Min(pred.actualStartR, inputs.dataDate), 0)
                : b.earlyStartsReal[p];
            int lag = inputs.lags.rawArrayUnsafe[r];
            if (lag > 0 && hasActual)
            {
                reference = Moment.Max(reference, new Moment(inputs.periodStartDataDate, 0));
                lag = inputs.remLags.rawArrayUnsafe[r];
            }
            if (lag == 0)
            {
                return reference;
            }
            ProcessedCalendar lagCalendar = lagCalendarOf(inputs, p, s);
            return finishToReal(lagCalendar, toWorking(lagCalendar, reference).Add(lag));
        }

        /// <summary>
        /// The latest finish, in the predecessor's working time, that relationship r allows it given
        /// the real date target of the successor (its start for FS and SS, its finish for FF and SF).
        /// </summary>
        private static Moment predecessorRequirement<T>(ScheduleInputs<T> inputs, int r, int p, int s, RelationshipType type, Moment target)
        {
            ActivityInputs pred = inputs.activities.rawArrayUnsafe[p];
            bool isFromFinish = fromFinish(type);
            bool hasActual = isFromFinish ? pred.actualFinishR < int.MaxValue : pred.actualStartR < int.MaxValue;
            int lag = inputs.lags.rawArrayUnsafe[r];
            if (lag > 0 && hasActual)
            {
                lag = inputs.remLags.rawArrayUnsafe[r];
            }
            Moment requirement = target;
            if (lag != 0)
            {
                ProcessedCalendar lagCalendar = lagCalendarOf(inputs, p, s);
                Moment shifted = toWorking(lagCalendar, target).Add(-lag);
                requirement = isFromFinish ? finishToReal(lagCalendar, shifted) : startToReal(lagCalendar, shifted);
            }
            Moment inPredecessorTime = toWorking(inputs.calendars.rawArrayUnsafe[pred.calendarId], requirement);
            return isFromFinish ? inPredecessorTime : inPredecessorTime.Add(pred.remainingDuration);
        }

        private static ProcessedCalendar lagCalendarOf<T>(ScheduleInputs<T> inputs, int p, int s)
        {
            switch (inputs.lagCalendarMode)
            {
                case LagCalendarMode.PredecessorCalendar:
                    return inputs.calendars.rawArrayUnsafe[inputs.activities.rawArrayUnsafe[p].calendarId];
                case LagCalendarMode.SuccessorCalendar:
                    return inputs.calendars.rawArrayUnsafe[inputs.activities.rawArrayUnsafe[s].calendarId];
                case LagCalendarMode.Calendar24Hour:
                    return inputs.calendar24hr;
                default:
                    return inputs.calendars.rawArrayUnsafe[inputs.projectDefaultCalendarId.Value];
            }
        }

        /// <summary>
        /// Real to working time. The infinitesimal offset survives only where the calendar works on
        /// that side of the instant; elsewhere it falls into non-working time.
        /// </summary>
        private static Moment toWorking(ProcessedCalendar cal, Moment real)
        {
            int working = cal.ToWorkingTime(real.t);
            sbyte e = 0;
            // The minute after (before) the instant is working when it adds one working minute.
            if (real.e > 0 && (long)cal.ToWorkingTime(real.t + 1) - working == 1)
            {
                e = 1;
            }
            else if (real.e < 0 && working - (long)cal.ToWorkingTime(real.t - 1) == 1)
            {
                e = -1;
            }
            return new Moment(working, e);
        }

        /// <summary>A start: the working minute's beginning, or the end of the one before for an instant before it.</summary>
        private static Moment startToReal(ProcessedCalendar cal, Moment working) =>
            working.e < 0 ? new Moment(cal.ToRealTimeFinishForPotentialNegative(working.t), -1) : new Moment(cal.ToRealTimeStartForPotentialNegative(working.t), working.e);

        /// <summary>A finish: the end of the last working minute, or the next one's beginning for an instant after it.</summary>
        private static Moment finishToReal(ProcessedCalendar cal, Moment working) =>
            working.e > 0 ? new Moment(cal.ToRealTimeStartForPotentialNegative(working.t), 1) : new Moment(cal.ToRealTimeFinishForPotentialNegative(working.t), working.e);

        /// <summary>
        /// Real minutes from the data date until a date that moves along with it reaches a break of
        /// its calendar (0: it is at one); while the data date is not in working time, until work resumes.
        /// </summary>
        private static int untilBreak(ProcessedCalendar cal, int dataDate, int date)
        {
            int distance = cal.GetRealTimeDistanceToNextNonworkingPeriodUnsafe(date);
            int wait = cal.ToRealTimeStart(cal.ToWorkingTime(dataDate)) - dataDate;
            return distance > 0 && wait > 0 ? wait : distance;
        }

        private static int minPositive(int current, int candidate) => candidate > 0 && candidate < current ? candidate : current;

        private static bool exists(ActivityInputs act) => (act.exists_activityConstraint & int.MinValue) != 0;

        private static ActivityStatus statusOf(ActivityInputs act) =>
            act.actualFinishR < int.MaxValue ? ActivityStatus.Completed : act.actualStartR < int.MaxValue ? ActivityStatus.InProgress : ActivityStatus.NotStarted;

        private static bool isAlap<T>(ScheduleInputs<T> inputs, int a)
        {
            ActivityInputs act = inputs.activities.rawArrayUnsafe[a];
            return exists(act) && act.actualStartR == int.MaxValue && inputs.activityConstraints.rawArrayUnsafe[a].type == ActivityConstraintType.ALAP;
        }

        private static bool isActive(RelationshipInputs rel) => (rel.exists_ignored_hasLag_unused_isFinal_relType_id & -1073741824) == int.MinValue;

        private static RelationshipType typeOf(RelationshipInputs rel) => (RelationshipType)((rel.exists_ignored_hasLag_unused_isFinal_relType_id >> 25) & 3);

        /// <summary>FS and FF run from the predecessor's finish, SS and SF from its start.</summary>
        private static bool fromFinish(RelationshipType type) => ((int)type & 1) == 0;

        /// <summary>FS and SS hold the successor's start, FF and SF its finish.</summary>
        private static bool drivesStart(RelationshipType type) => type == RelationshipType.FinishToStart || type == RelationshipType.StartStart;

        /// <summary>
        /// Whether a relationship binds its successor: always before it starts; in progress, under
        /// retained logic, all but SS (its start is past); with progress override, none.
        /// </summary>
        private static bool applies(ActivityStatus successorStatus, RelationshipType type, bool useProgressOverride) =>
            successorStatus == ActivityStatus.NotStarted
            || (successorStatus == ActivityStatus.InProgress && !useProgressOverride && type != RelationshipType.StartStart);

        private static int predsStart(ActivityInputs act) => act.predsOffset_activityType >> 3;

        private static int predsEnd(ActivityInputs[] acts, int a, int numRelationships) =>
            a + 1 < acts.Length ? acts[a + 1].predsOffset_activityType >> 3 : numRelationships;
    }
}
