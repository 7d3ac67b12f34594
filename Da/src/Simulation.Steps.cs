using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Drarotro.Scheduling;
using Microsoft.FSharp.Core;
using UtilFs.Collections;

namespace Da
{
    /// <summary>
    /// The simulation of a period: the driver that sets up simulateIntervals's state from the two
    /// snapshots of a diff, and the steps simulateIntervals calls.
    /// </summary>
    public static partial class Simulation
    {
        /// <summary>Keeps the running maximum of the project finish.</summary>
        internal static void updateMaxProjectFinish(FSharpRef<int> maxProjectFinish, ForwardPassOutput forwardPassOutput)
        {
            if (forwardPassOutput.projectFinish > maxProjectFinish.contents)
            {
                maxProjectFinish.contents = forwardPassOutput.projectFinish;
            }
        }

        /// <summary>
        /// The driving paths of a schedule: the existing activities that are not complete and
        /// have no total float (start or finish) left, by id. With late dates at the project
        /// finish these are the chains that drive it.
        /// </summary>
        internal static int[] getDrivingPaths<T>(ScheduleInputs<T> inputs, BackwardPassOutput backwardPassOutput)
        {
            var paths = new List<int>();
            ActivityInputs[] activities = inputs.activities.rawArrayUnsafe;
            for (int a = 0; a < activities.Length; a++)
            {
                if (isOnDrivingPath(activities[a], backwardPassOutput, a))
                {
                    paths.Add(a);
                }
            }
            return paths.ToArray();
        }

        private static bool isOnDrivingPath(ActivityInputs act, BackwardPassOutput backwardPassOutput, int a)
        {
            return (act.exists_activityConstraint & int.MinValue) != 0
                && act.actualFinishR == int.MaxValue
                && (backwardPassOutput.actStartTotalFloats.rawArrayUnsafe[a] <= 0 || backwardPassOutput.actFinishTotalFloats.rawArrayUnsafe[a] <= 0);
        }

        /// <summary>Whether the two schedules have the same driving paths (see getDrivingPaths).</summary>
        internal static bool areDrivingPathsEquivalent<T>(BackwardPassOutput a, BackwardPassOutput b, ScheduleInputs<T> inputs)
        {
            ActivityInputs[] activities = inputs.activities.rawArrayUnsafe;
            for (int i = 0; i < activities.Length; i++)
            {
                if (isOnDrivingPath(activities[i], a, i) != isOnDrivingPath(activities[i], b, i))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The id of driving paths already recorded with the same activities, if any.</summary>
        internal static FSharpValueOption<int> tryGetCachedDrivingPathsId<T>(List<int[]> drivingPaths, int[] paths, ScheduleInputs<T> inputs)
        {
            for (int id = 0; id < drivingPaths.Count; id++)
            {
                if (drivingPaths[id].AsSpan().SequenceEqual(paths))
                {
                    return FSharpValueOption<int>.NewValueSome(id);
                }
            }
            return FSharpValueOption<int>.ValueNone;
        }

        internal static DrivingPathsInterval createDrivingPathsInterval(int pathsId, int firstEvtIdx, int lastEvtIdx)
        {
            return new DrivingPathsInterval(pathsId, firstEvtIdx, lastEvtIdx);
        }

        /// <summary>
        /// At the end of an interval: applies the actual starts and finishes due then (the next
        /// snapshot's, and those made up for removed activities) and, at a reporting boundary (a
        /// day's end while out-of-sequence work goes on, or the period's finish), takes the day's
        /// out-of-sequence progress off the remaining durations. When anything was applied it
        /// reschedules and records an Actuals event with the move of the target finish. An actual
        /// that comes before the schedule had it is an early actual; an activity that finishes with
        /// remaining duration left is out-of-band progress.
        /// </summary>
        internal static void applyActuals(SimulationParameters parameters, Customization.CustomizedDiff diff, List<SimulationEvent> events, int periodFinish, ScheduleInputs<Types.UnifiedCalendarVersion> scheduleInputs, ScheduleCalculationBuffers engineBuffers, ForwardPassOutput forwardPassOutput, Dictionary<int, int> normalFinishesByAct, Dictionary<int, int> actMinRemainingBeforeStall, TypedIndexArray<int> lastFinishMinInPeriodByCalId, Dictionary<int, ActProgressInfo> actProgressInfos, Dictionary<int, int> actDailyTotalWorkingMin, Dictionary<int, int> actDailyOutOfSequenceProgress, FSharpFunc<ForwardPassOutput, int> getTargetFinish, List<int> startingActivities, List<int> finishingActivities, HashSet<ValueTuple<int, int>> startingEarlyActivities, HashSet<ValueTuple<int, int>> finishingEarlyActivities, List<EarlyActual> earlyActuals, List<OutOfBandActivityProgress> outOfBandProgresses, List<OutOfBandDurationConsumptionInstant> outOfBandProgressInstants, List<int[]> drivingPaths, List<DrivingPathsInterval> drivingPathsSequence, List<ValueTuple<int, int, bool>> actOutOfBandProgressRecoveryBuffer, FSharpRef<BackwardPassOutput> backwardPassOutputA, FSharpRef<BackwardPassOutput> backwardPassOutputB, FSharpRef<int> maxProjectFinish, FSharpRef<int> currTargetFinish, FSharpRef<int> currDrivingPaths, FSharpRef<int> currDrivingPathsFirstEvtIdx, int intervalEnd, bool isReportingBoundary)
        {
            ActivityInputs[] activities = scheduleInputs.activities.rawArrayUnsafe;
            var started = new List<int>();
            var finished = new List<int>();
            var progressed = new List<int>();

            foreach (int actInd in startingActivities)
            {
                ActivityInputs act = activities[actInd];
                if (act.actualStartR != int.MaxValue)
                {
                    continue;
                }
                int scheduled = forwardPassOutput.actRemEarlyStarts.rawArrayUnsafe[actInd];
                if (scheduled > intervalEnd)
                {
                    earlyActuals.Add(new EarlyActual(actInd, intervalEnd, false, scheduled));
                }
                act.actualStartR = intervalEnd;
                started.Add(actInd);
            }

            foreach (int actInd in finishingActivities)
            {
                ActivityInputs act = activities[actInd];
                if (act.actualFinishR != int.MaxValue)
                {
                    continue;
                }
                int scheduled = forwardPassOutput.actRemEarlyFinishes.rawArrayUnsafe[actInd];
                if (scheduled > intervalEnd)
                {
                    earlyActuals.Add(new EarlyActual(actInd, intervalEnd, true, scheduled));
                }
                if (act.remainingDuration > 0)
                {
                    outOfBandProgresses.Add(new OutOfBandActivityProgress(actInd, intervalEnd, act.remainingDuration));
                }
                if (act.actualStartR == int.MaxValue)
                {
                    act.actualStartR = intervalEnd;
                }
                act.actualFinishR = intervalEnd;
                act.remainingDuration = 0;
                act.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt = (byte)(act.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt & 223);
                actMinRemainingBeforeStall[actInd] = 0;
                finished.Add(actInd);
            }

            if (isReportingBoundary)
            {
                foreach (KeyValuePair<int, int> progress in actDailyOutOfSequenceProgress)
                {
                    ActivityInputs act = activities[progress.Key];
                    int taken = Math.Min(progress.Value, act.remainingDuration);
                    if (taken > 0 && act.actualFinishR == int.MaxValue)
                    {
                        act.remainingDuration -= taken;
                        outOfBandProgressInstants.Add(new OutOfBandDurationConsumptionInstant(progress.Key, intervalEnd, taken));
                        progressed.Add(progress.Key);
                    }
                }
                actDailyOutOfSequenceProgress.Clear();
                actDailyTotalWorkingMin.Clear();
            }

            markInProgressShifting(activities, actMinRemainingBeforeStall, engineBuffers.actIsShifting);
            if (started.Count == 0 && finished.Count == 0 && progressed.Count == 0)
            {
                return;
            }

            Engine.forwardPass<Types.UnifiedCalendarVersion>(scheduleInputs, engineBuffers, forwardPassOutput, false);
            Engine.backwardPass<Types.UnifiedCalendarVersion>(parameters.lateDatesTarget, scheduleInputs, engineBuffers, Engine.Impulse.NotImpulse, Engine.ImpulseDataModule.empty, forwardPassOutput, backwardPassOutputB.contents);
            updateMaxProjectFinish(maxProjectFinish, forwardPassOutput);
            int targetFinish = getTargetFinish.Invoke(forwardPassOutput);
            if (!areDrivingPathsEquivalent(backwardPassOutputA.contents, backwardPassOutputB.contents, scheduleInputs))
            {
                int[] pathsArr = getDrivingPaths(scheduleInputs, backwardPassOutputB.contents);
                FSharpValueOption<int> cachedPathsId = tryGetCachedDrivingPathsId(drivingPaths, pathsArr, scheduleInputs);
                int pathsId;
                if (cachedPathsId.IsSome)
                {
                    pathsId = cachedPathsId.Item;
                }
                else
                {
                    pathsId = drivingPaths.Count;
                    drivingPaths.Add(pathsArr);
                }
                drivingPathsSequence.Add(createDrivingPathsInterval(currDrivingPaths.contents, currDrivingPathsFirstEvtIdx.contents, events.Count - 1));
                currDrivingPaths.contents = pathsId;
                currDrivingPathsFirstEvtIdx.contents = events.Count;
            }
            events.Add(new SimulationEvent(events.Count, intervalEnd, intervalEnd, targetFinish - currTargetFinish.contents, SimulationEventDetail.NewActuals(started.ToArray(), finished.ToArray(), progressed.ToArray())));

            BackwardPassOutput temp = backwardPassOutputA.contents;
            backwardPassOutputA.contents = backwardPassOutputB.contents;
            backwardPassOutputB.contents = temp;
            currTargetFinish.contents = targetFinish;
        }

        /// <summary>
        /// The engine keeps the shifting flags of activities in progress as the simulation sets
        /// them: one that has no progress left to make in the period (stalling) moves with the data
        /// date, start and finish; one still making progress does not.
        /// </summary>
        private static void markInProgressShifting(ActivityInputs[] activities, Dictionary<int, int> actMinRemainingBeforeStall, TypedIndexArray<Engine.ActShiftingStatus> actIsShifting)
        {
            for (int a = 0; a < activities.Length; a++)
            {
                ActivityInputs act = activities[a];
                if ((act.exists_activityConstraint & int.MinValue) != 0 && act.actualStartR != int.MaxValue && act.actualFinishR == int.MaxValue)
                {
                    bool isStalling = actMinRemainingBeforeStall[a] == 0;
                    actIsShifting.rawArrayUnsafe[a] = new Engine.ActShiftingStatus(isStalling, isStalling, false);
                }
            }
        }

        /// <summary>The target finish the simulation follows without a target activity: the project finish.</summary>
        [Serializable]
        internal sealed class ProjectFinishOf : FSharpFunc<ForwardPassOutput, int>
        {
            [DebuggerNonUserCode]
            internal ProjectFinishOf()
            {
            }

            public override int Invoke(ForwardPassOutput forwardPassOutput)
            {
                return forwardPassOutput.projectFinish;
            }

            internal static readonly ProjectFinishOf Instance = new ProjectFinishOf();
        }

        /// <summary>The target finish the simulation follows for a target activity: its remaining early finish, or its actual finish once finished.</summary>
        [Serializable]
        internal sealed class ActivityFinishOf : FSharpFunc<ForwardPassOutput, int>
        {
            [DebuggerNonUserCode]
            internal ActivityFinishOf(int activity)
            {
                this.activity = activity;
            }

            public override int Invoke(ForwardPassOutput forwardPassOutput)
            {
                return forwardPassOutput.actRemEarlyFinishes.rawArrayUnsafe[activity];
            }

            internal readonly int activity;
        }

        /// <summary>The target finish of the parameters: their target activity's finish, else the project finish.</summary>
        internal static FSharpFunc<ForwardPassOutput, int> targetFinishOf(SimulationParameters parameters) =>
            parameters.targetActivity.IsSome ? new ActivityFinishOf(parameters.targetActivity.Item) : ProjectFinishOf.Instance;
    }
}
