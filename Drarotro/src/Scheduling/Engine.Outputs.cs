using System;
using UtilFs.Collections;

namespace Drarotro.Scheduling
{
    /// <summary>
    /// A late date with a tie-break: a stable instant is the minute itself, an unstable one lies an
    /// instant before it (finishing exactly on the minute is already late). Ordered by minute, and
    /// on the same minute the unstable one first.
    /// </summary>
    [Serializable]
    public readonly struct InstantWithStability : IComparable<InstantWithStability>, IComparable
    {
        public readonly int instant;
        public readonly bool isStable;

        public InstantWithStability(int instant, bool isStable)
        {
            this.instant = instant;
            this.isStable = isStable;
        }

        /// <summary>A stable instant at a minute that is a real date (not int.MaxValue).</summary>
        public static InstantWithStability CreateNoMaxValueStable(int instant) => new InstantWithStability(instant, true);

        public int CompareTo(InstantWithStability other)
        {
            int c = instant.CompareTo(other.instant);
            return c != 0 ? c : isStable.CompareTo(other.isStable);
        }

        public int CompareTo(object obj) => CompareTo((InstantWithStability)obj);
    }

    /// <summary>
    /// Criticality that counts even an instant of float: bit 1 set when the start has none
    /// (late start not after early start), bit 2 when the finish has none.
    /// </summary>
    [Serializable]
    public readonly struct WeakCriticality
    {
        public readonly byte data;

        public WeakCriticality(byte data)
        {
            this.data = data;
        }
    }

    /// <summary>
    /// What the forward pass gives, per activity (by index) and per relationship (by its index in the
    /// predecessor list). Dates are minutes from the base date; an activity that does not exist has
    /// int.MaxValue dates, a relationship that does not count has int.MinValue as driving date.
    /// </summary>
    [Serializable]
    public sealed class ForwardPassOutput
    {
        public ForwardPassOutput(int projectFinish, TypedIndexArray<int> actRemEarlyStarts, TypedIndexArray<int> actRemEarlyFinishes, TypedIndexArray<int> actLogicalEarlyStarts, TypedIndexArray<int> relDrivingDates, TypedIndexArray<ActivityStatus> actStatuses)
        {
            this.projectFinish = projectFinish;
            this.actRemEarlyStarts = actRemEarlyStarts;
            this.actRemEarlyFinishes = actRemEarlyFinishes;
            this.actLogicalEarlyStarts = actLogicalEarlyStarts;
            this.relDrivingDates = relDrivingDates;
            this.actStatuses = actStatuses;
        }

        /// <summary>Empty outputs for a schedule of these counts, for the forward pass to fill.</summary>
        public ForwardPassOutput(int numActivities, int numRelationships)
            : this(0, new TypedIndexArray<int>(new int[numActivities]), new TypedIndexArray<int>(new int[numActivities]), new TypedIndexArray<int>(new int[numActivities]),
                new TypedIndexArray<int>(new int[numRelationships]), new TypedIndexArray<ActivityStatus>(new ActivityStatus[numActivities]))
        {
        }

        /// <summary>The latest remaining early finish (actual finish for completed activities).</summary>
        public int projectFinish { get; set; }

        /// <summary>Remaining early starts; a completed activity has its actual finish.</summary>
        public TypedIndexArray<int> actRemEarlyStarts { get; }

        public TypedIndexArray<int> actRemEarlyFinishes { get; }

        /// <summary>
        /// The start that logic alone allows: the latest of the FS/SS relationships, start constraints
        /// and external early start, not held at the data date; without any, the actual start (at most
        /// the data date) or else the remaining early start.
        /// </summary>
        public TypedIndexArray<int> actLogicalEarlyStarts { get; }

        /// <summary>The date a relationship drives its successor's start (FS, SS) or finish (FF, SF) to.</summary>
        public TypedIndexArray<int> relDrivingDates { get; }

        public TypedIndexArray<ActivityStatus> actStatuses { get; }
    }

    /// <summary>
    /// What the backward pass gives. Floats are in working minutes of the activity's calendar.
    /// </summary>
    [Serializable]
    public sealed class BackwardPassOutput
    {
        public BackwardPassOutput(TypedIndexArray<int> actRemLateStarts, TypedIndexArray<InstantWithStability> actRemLateFinishes, TypedIndexArray<int> actStartTotalFloats, TypedIndexArray<int> actFinishTotalFloats, TypedIndexArray<WeakCriticality> actWeakCriticality, TypedIndexArray<bool> relIsDriving)
        {
            this.actRemLateStarts = actRemLateStarts;
            this.actRemLateFinishes = actRemLateFinishes;
            this.actStartTotalFloats = actStartTotalFloats;
            this.actFinishTotalFloats = actFinishTotalFloats;
            this.actWeakCriticality = actWeakCriticality;
            this.relIsDriving = relIsDriving;
        }

        /// <summary>Empty outputs for a schedule of these counts, for the backward pass to fill.</summary>
        public BackwardPassOutput(int numActivities, int numRelationships)
            : this(new TypedIndexArray<int>(new int[numActivities]), new TypedIndexArray<InstantWithStability>(new InstantWithStability[numActivities]), new TypedIndexArray<int>(new int[numActivities]),
                new TypedIndexArray<int>(new int[numActivities]), new TypedIndexArray<WeakCriticality>(new WeakCriticality[numActivities]), new TypedIndexArray<bool>(new bool[numRelationships]))
        {
        }

        public TypedIndexArray<int> actRemLateStarts { get; }

        public TypedIndexArray<InstantWithStability> actRemLateFinishes { get; }

        public TypedIndexArray<int> actStartTotalFloats { get; }

        public TypedIndexArray<int> actFinishTotalFloats { get; }

        public TypedIndexArray<WeakCriticality> actWeakCriticality { get; }

        /// <summary>
        /// Per relationship: it counts for its successor and leaves it no free float (it sets the
        /// successor's early start, or early finish for FF and SF).
        /// </summary>
        public TypedIndexArray<bool> relIsDriving { get; }
    }

    [Serializable]
    public sealed class ScheduleCalculationOutputs
    {
        public ScheduleCalculationOutputs(ForwardPassOutput forwardPass, BackwardPassOutput backwardPass)
        {
            this.forwardPass = forwardPass;
            this.backwardPass = backwardPass;
        }

        public ForwardPassOutput forwardPass { get; }

        public BackwardPassOutput backwardPass { get; }
    }

    /// <summary>
    /// The engine's working arrays, sized for one network and reused from run to run. A backward pass
    /// reads what the forward pass before it left here. actIsShifting is what the early-start impulse
    /// pass found shifting (the simulation's actIsShifting); for activities in progress the passes keep
    /// the flags found there, so the simulation marks those itself.
    /// </summary>
    public sealed class ScheduleCalculationBuffers
    {
        public ScheduleCalculationBuffers(int numActivities, int numRelationships)
        {
            actIsShifting = new TypedIndexArray<Engine.ActShiftingStatus>(new Engine.ActShiftingStatus[numActivities]);
            earlyStarts = new Engine.Moment[numActivities];
            earlyFinishes = new Engine.Moment[numActivities];
            earlyStartsReal = new Engine.Moment[numActivities];
            earlyFinishesReal = new Engine.Moment[numActivities];
            lateFinishes = new Engine.Moment[numActivities];
            alapLimits = new Engine.Moment[numActivities];
            startShifting = new bool[numActivities];
            finishShifting = new bool[numActivities];
            moved = new bool[numActivities];
            relBoundsReal = new Engine.Moment[numRelationships];
            relBounds = new Engine.Moment[numRelationships];
            relApplied = new bool[numRelationships];
        }

        public TypedIndexArray<Engine.ActShiftingStatus> actIsShifting { get; }

        // Working time on the activity's calendar.
        internal readonly Engine.Moment[] earlyStarts;
        internal readonly Engine.Moment[] earlyFinishes;
        internal readonly Engine.Moment[] lateFinishes;
        internal readonly Engine.Moment[] alapLimits;
        // Real time.
        internal readonly Engine.Moment[] earlyStartsReal;
        internal readonly Engine.Moment[] earlyFinishesReal;
        internal readonly bool[] startShifting;
        internal readonly bool[] finishShifting;
        internal readonly bool[] moved;
        // Per relationship: the driving date in real time, and in working time of the successor.
        internal readonly Engine.Moment[] relBoundsReal;
        internal readonly Engine.Moment[] relBounds;
        // Whether the relationship binds its successor in the last forward pass.
        internal readonly bool[] relApplied;
        internal Engine.Moment projectFinish;
    }
}
