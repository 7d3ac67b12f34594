using System;
using System.Collections;
using Drarotro.Scheduling;
using Microsoft.FSharp.Core;

namespace Da
{
    /// <summary>
    /// The types of the progress simulation between two snapshots. Dates are minutes from the
    /// dataset's base date; activity ids are those of the unified schedule.
    /// </summary>
    public static partial class Simulation
    {
        /// <summary>
        /// lateDatesTarget: the activity at whose early finish the late dates end (ValueNone: the
        /// project finish, where the other activities' late dates end in any case);
        /// nearCriticalFloat: the total float (working minutes) up to which an activity counts as
        /// near-critical; targetActivity: the activity whose finish the simulation follows as
        /// target finish (ValueNone: the project finish).
        /// </summary>
        [Serializable]
        public sealed class SimulationParameters
        {
            public SimulationParameters(FSharpValueOption<int> lateDatesTarget, int nearCriticalFloat, FSharpValueOption<int> targetActivity)
            {
                this.lateDatesTarget = lateDatesTarget;
                this.nearCriticalFloat = nearCriticalFloat;
                this.targetActivity = targetActivity;
            }

            public FSharpValueOption<int> lateDatesTarget { get; }
            public int nearCriticalFloat { get; }
            public FSharpValueOption<int> targetActivity { get; }

            public int GetHashCode(IEqualityComparer comp)
            {
                return HashCode.Combine(lateDatesTarget.IsSome ? lateDatesTarget.Item : int.MinValue, nearCriticalFloat, targetActivity.IsSome ? targetActivity.Item : int.MinValue);
            }
        }

        /// <summary>Late dates at the project finish; near-critical up to five 8-hour days of float; the project finish as target.</summary>
        public static readonly SimulationParameters defaultParameters = new SimulationParameters(FSharpValueOption<int>.ValueNone, 5 * 8 * 60, FSharpValueOption<int>.ValueNone);

        public enum IntervalStatus
        {
            Postponing = 0,
            Stalling = 1,
            Executing = 2,
            ExecutingOutOfSequence = 3
        }

        public enum Criticality
        {
            Critical = 0,
            NearCritical = 1,
            NonCritical = 2
        }

        /// <summary>
        /// An activity that the target finish jumped for at the start of an interval: notStarted
        /// when it had not started, notCriticalInFuture when it was not weakly critical after the jump.
        /// </summary>
        [Serializable]
        public readonly struct FinishJump
        {
            public FinishJump(int act, bool notStarted, bool notCriticalInFuture)
            {
                this.act = act;
                this.notStarted = notStarted;
                this.notCriticalInFuture = notCriticalInFuture;
            }

            public int act { get; }
            public bool notStarted { get; }
            public bool notCriticalInFuture { get; }
        }

        /// <summary>
        /// An activity that the target finish jumped for at the end of an interval: postponing when
        /// it had not started.
        /// </summary>
        [Serializable]
        public readonly struct StartJump
        {
            public StartJump(int act, bool postponing, bool notCriticalInFuture)
            {
                this.act = act;
                this.postponing = postponing;
                this.notCriticalInFuture = notCriticalInFuture;
            }

            public int act { get; }
            public bool postponing { get; }
            public bool notCriticalInFuture { get; }
        }

        /// <summary>What an activity did during an interval, and how critical it was then.</summary>
        [Serializable]
        public readonly struct ActivityInterval
        {
            public ActivityInterval(int act, IntervalStatus status, Criticality criticality)
            {
                this.act = act;
                this.status = status;
                this.criticality = criticality;
            }

            public int act { get; }
            public IntervalStatus status { get; }
            public Criticality criticality { get; }
        }

        /// <summary>
        /// What an event of the simulation is: finish jumps (at an interval start), start jumps (at
        /// an interval end), an interval, or actual dates and progress reported at an instant.
        /// </summary>
        [Serializable]
        public abstract class SimulationEventDetail
        {
            public static class Tags
            {
                public const int FinishJumps = 0;
                public const int StartJumps = 1;
                public const int Interval = 2;
                public const int Actuals = 3;
            }

            private SimulationEventDetail()
            {
            }

            public abstract int Tag { get; }

            public bool IsFinishJumps => Tag == Tags.FinishJumps;
            public bool IsStartJumps => Tag == Tags.StartJumps;
            public bool IsInterval => Tag == Tags.Interval;
            public bool IsActuals => Tag == Tags.Actuals;

            public static SimulationEventDetail NewFinishJumps(FinishJump[] item) => new FinishJumps(item);
            public static SimulationEventDetail NewStartJumps(StartJump[] item) => new StartJumps(item);
            public static SimulationEventDetail NewInterval(ActivityInterval[] item) => new Interval(item);
            public static SimulationEventDetail NewActuals(int[] started, int[] finished, int[] progressed) => new Actuals(started, finished, progressed);

            [Serializable]
            public sealed class FinishJumps : SimulationEventDetail
            {
                internal FinishJumps(FinishJump[] item)
                {
                    this.item = item;
                }

                public FinishJump[] item { get; }
                public override int Tag => Tags.FinishJumps;
            }

            [Serializable]
            public sealed class StartJumps : SimulationEventDetail
            {
                internal StartJumps(StartJump[] item)
                {
                    this.item = item;
                }

                public StartJump[] item { get; }
                public override int Tag => Tags.StartJumps;
            }

            [Serializable]
            public sealed class Interval : SimulationEventDetail
            {
                internal Interval(ActivityInterval[] item)
                {
                    this.item = item;
                }

                public ActivityInterval[] item { get; }
                public override int Tag => Tags.Interval;
            }

            /// <summary>
            /// Actual starts and finishes that the next snapshot reports (or that the simulation
            /// makes up for removed activities), and out-of-sequence progress, applied at the
            /// event's instant.
            /// </summary>
            [Serializable]
            public sealed class Actuals : SimulationEventDetail
            {
                internal Actuals(int[] started, int[] finished, int[] progressed)
                {
                    this.started = started;
                    this.finished = finished;
                    this.progressed = progressed;
                }

                public int[] started { get; }
                public int[] finished { get; }
                public int[] progressed { get; }
                public override int Tag => Tags.Actuals;
            }
        }

        /// <summary>
        /// One event of a period's simulation: eventIdx is its index in the period's events, start and
        /// finish its instants, targetFinishDelta how far the target finish moved (later is
        /// positive), in minutes.
        /// </summary>
        [Serializable]
        public sealed class SimulationEvent
        {
            public SimulationEvent(int eventIdx, int start, int finish, int targetFinishDelta, SimulationEventDetail detail)
            {
                this.eventIdx = eventIdx;
                this.start = start;
                this.finish = finish;
                this.targetFinishDelta = targetFinishDelta;
                this.detail = detail;
            }

            public int eventIdx { get; }
            public int start { get; }
            public int finish { get; }
            public int targetFinishDelta { get; }
            public SimulationEventDetail detail { get; }
        }

        /// <summary>The activities that used up remaining duration from start to finish.</summary>
        [Serializable]
        public sealed class DurationConsumptionInterval
        {
            public DurationConsumptionInterval(int start, int finish, int[] acts)
            {
                this.start = start;
                this.finish = finish;
                this.acts = acts;
            }

            public int start { get; }
            public int finish { get; }
            public int[] acts { get; }
        }

        /// <summary>
        /// An actual start (or finish) that came before the simulated schedule had it:
        /// scheduledMinute is the remaining early start (finish) it had then.
        /// </summary>
        [Serializable]
        public readonly struct EarlyActual
        {
            public EarlyActual(int act, int minute, bool isFinish, int scheduledMinute)
            {
                this.act = act;
                this.minute = minute;
                this.isFinish = isFinish;
                this.scheduledMinute = scheduledMinute;
            }

            public int act { get; }
            public int minute { get; }
            public bool isFinish { get; }
            public int scheduledMinute { get; }
        }

        /// <summary>An activity that finished with remainingDuration working minutes not simulated.</summary>
        [Serializable]
        public readonly struct OutOfBandActivityProgress
        {
            public OutOfBandActivityProgress(int act, int minute, int remainingDuration)
            {
                this.act = act;
                this.minute = minute;
                this.remainingDuration = remainingDuration;
            }

            public int act { get; }
            public int minute { get; }
            public int remainingDuration { get; }
        }

        /// <summary>
        /// Out-of-sequence progress of an activity, reported at the end of a day: the working minutes
        /// it did that day while it could not run in sequence, taken off its remaining duration.
        /// </summary>
        [Serializable]
        public readonly struct OutOfBandDurationConsumptionInstant
        {
            public OutOfBandDurationConsumptionInstant(int act, int minute, int workingMinutes)
            {
                this.act = act;
                this.minute = minute;
                this.workingMinutes = workingMinutes;
            }

            public int act { get; }
            public int minute { get; }
            public int workingMinutes { get; }
        }

        /// <summary>The driving paths pathsId held from event firstEvtIdx to event lastEvtIdx.</summary>
        [Serializable]
        public readonly struct DrivingPathsInterval
        {
            public DrivingPathsInterval(int pathsId, int firstEvtIdx, int lastEvtIdx)
            {
                this.pathsId = pathsId;
                this.firstEvtIdx = firstEvtIdx;
                this.lastEvtIdx = lastEvtIdx;
            }

            public int pathsId { get; }
            public int firstEvtIdx { get; }
            public int lastEvtIdx { get; }
        }

        /// <summary>
        /// The values of the activity-progress table that simulateIntervals and applyActuals take
        /// (actProgressInfos); no step reads or writes one.
        /// </summary>
        [Serializable]
        public readonly struct ActProgressInfo
        {
        }

        /// <summary>
        /// An activity's actual start at a minute. The minute is stored in minuteAndFlag with the
        /// flag in its sign bit (readers mask it with int.MaxValue): the flag tells an actual date
        /// that lay outside the period and was brought into it.
        /// </summary>
        [Serializable]
        public readonly struct ActivityStartedEvent
        {
            public ActivityStartedEvent(int act, int minute, bool outsidePeriod)
            {
                this.act = act;
                minuteAndFlag = outsidePeriod ? minute | int.MinValue : minute;
            }

            public readonly int act;
            public readonly int minuteAndFlag;

            public int minute => minuteAndFlag & int.MaxValue;
            public bool outsidePeriod => minuteAndFlag < 0;
        }

        /// <summary>An activity's actual finish at a minute; as ActivityStartedEvent.</summary>
        [Serializable]
        public readonly struct ActivityFinishedEvent
        {
            public ActivityFinishedEvent(int act, int minute, bool outsidePeriod)
            {
                this.act = act;
                minuteAndFlag = outsidePeriod ? minute | int.MinValue : minute;
            }

            public readonly int act;
            public readonly int minuteAndFlag;

            public int minute => minuteAndFlag & int.MaxValue;
            public bool outsidePeriod => minuteAndFlag < 0;
        }

        /// <summary>Thrown when an interval of the simulation cannot move forward.</summary>
        [Serializable]
        public sealed class HungSimulation : Exception
        {
            public HungSimulation() : base("The simulation cannot move forward.")
            {
            }
        }

        /// <summary>
        /// The simulation of one period (between two snapshots): its events, in order, with the
        /// driving paths (activity ids) they ran under, the intervals of duration consumption, the
        /// actuals that came early, progress not simulated, and the actual dates made up for removed
        /// activities. The target finish went from initialTargetFinish to finalTargetFinish, which
        /// is initialTargetFinish plus the events' deltas.
        /// </summary>
        [Serializable]
        public sealed class DiffSimulation
        {
            public DiffSimulation(int periodStart, int periodFinish, int initialTargetFinish, int finalTargetFinish, SimulationEvent[] events, int[][] drivingPaths, DrivingPathsInterval[] drivingPathsSequence, DurationConsumptionInterval[] consumptionIntervals, EarlyActual[] earlyActuals, OutOfBandActivityProgress[] outOfBandProgresses, OutOfBandDurationConsumptionInstant[] outOfBandProgressInstants, ActivityStartedEvent[] syntheticActualStarts, ActivityFinishedEvent[] syntheticActualFinishes, ScheduleInputs<Types.UnifiedCalendarVersion> finalInputs)
            {
                this.periodStart = periodStart;
                this.periodFinish = periodFinish;
                this.initialTargetFinish = initialTargetFinish;
                this.finalTargetFinish = finalTargetFinish;
                this.events = events;
                this.drivingPaths = drivingPaths;
                this.drivingPathsSequence = drivingPathsSequence;
                this.consumptionIntervals = consumptionIntervals;
                this.earlyActuals = earlyActuals;
                this.outOfBandProgresses = outOfBandProgresses;
                this.outOfBandProgressInstants = outOfBandProgressInstants;
                this.syntheticActualStarts = syntheticActualStarts;
                this.syntheticActualFinishes = syntheticActualFinishes;
                this.finalInputs = finalInputs;
            }

            public int periodStart { get; }
            public int periodFinish { get; }
            public int initialTargetFinish { get; }
            public int finalTargetFinish { get; }
            public SimulationEvent[] events { get; }
            public int[][] drivingPaths { get; }
            public DrivingPathsInterval[] drivingPathsSequence { get; }
            public DurationConsumptionInterval[] consumptionIntervals { get; }
            public EarlyActual[] earlyActuals { get; }
            public OutOfBandActivityProgress[] outOfBandProgresses { get; }
            public OutOfBandDurationConsumptionInstant[] outOfBandProgressInstants { get; }
            public ActivityStartedEvent[] syntheticActualStarts { get; }
            public ActivityFinishedEvent[] syntheticActualFinishes { get; }
            /// <summary>The schedule as the simulation left it at the period's finish.</summary>
            public ScheduleInputs<Types.UnifiedCalendarVersion> finalInputs { get; }
        }

        /// <summary>Points at an event of a simulated dataset: period, then event in that period.</summary>
        [Serializable]
        public readonly struct SimulationPtr : IEquatable<SimulationPtr>
        {
            public SimulationPtr(int periodIdx, int eventIdx)
            {
                this.periodIdx = periodIdx;
                this.eventIdx = eventIdx;
            }

            public int periodIdx { get; }
            public int eventIdx { get; }

            public bool Equals(SimulationPtr other) => periodIdx == other.periodIdx && eventIdx == other.eventIdx;

            public override bool Equals(object obj) => obj is SimulationPtr other && Equals(other);

            public override int GetHashCode() => HashCode.Combine(periodIdx, eventIdx);
        }
    }
}
