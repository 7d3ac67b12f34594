/*
 * Simulates one diff period on a mutable copy of the earlier snapshot. It first works out how much
 * work each activity may do in the period and which actual start and finish dates from the later
 * snapshot fall in it. It then schedules the period's start, applies the actual dates that land on
 * that start, and hands all the state to simulateIntervals. The lists, dictionaries and FSharpRef
 * cells are shared by reference with applyActuals and simulateIntervals, so their updates are what
 * the final DiffSimulation is built from. notSimulated builds the empty result, and cloneInputs
 * makes the copy.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Drarotro.Scheduling;
using Microsoft.FSharp.Core;
using UtilFs.Collections;
using static Drarotro.Scheduling.Calendars;

namespace Da
{
    public static partial class Simulation
    {
        /// <summary>
        /// Simulates the period of a diff: the schedule before (before) is advanced from its data date
        /// to the data date after (after). An activity in progress does the work the snapshot after
        /// shows it did (its remaining duration before less after) and then stalls; one that the
        /// snapshot after shows finished may do all its remaining work; one that has not started by
        /// then does none. The actual starts and finishes of the snapshot after are applied at their
        /// dates (those before the period at its start, those after it at its finish). Activities
        /// that the snapshot after no longer has run as scheduled, with actual dates made up for
        /// them. reportFraction gets the fraction of the period done. Throws HungSimulation when the
        /// period cannot advance (as when it has no length) and OperationCanceledException when the
        /// token is cancelled.
        /// </summary>
        public static DiffSimulation simulatePeriod(CancellationToken token, FSharpFunc<double, Unit> reportFraction, SimulationParameters parameters, Customization.CustomizedDiff diff, int baseDateDayOffset)
        {
            // Checking before anything is allocated lets a cancelled token stop the work without
            // cost.
            token.ThrowIfCancellationRequested();
            ScheduleInputs<Types.UnifiedCalendarVersion> before = diff.before.scheduleInputs;
            ScheduleInputs<Types.UnifiedCalendarVersion> after = diff.after.scheduleInputs;
            // The simulation writes actual dates and remaining durations into this copy, and the
            // copy is what the result returns, so diff.before stays as it was.
            ScheduleInputs<Types.UnifiedCalendarVersion> inputs = cloneInputs(before);
            int periodStart = before.dataDate;
            int periodFinish = after.dataDate;
            ActivityInputs[] activities = inputs.activities.rawArrayUnsafe;
            ActivityInputs[] activitiesAfter = after.activities.rawArrayUnsafe;
            int activityCount = activities.Length;
            int relationshipCount = inputs.predecessorRelationships.rawArrayUnsafe.Length;
            int calendarCount = inputs.calendars.rawArrayUnsafe.Length;

            var engineBuffers = new ScheduleCalculationBuffers(activityCount, relationshipCount);
            var forwardPassOutput = new ForwardPassOutput(activityCount, relationshipCount);
            // Both backward-pass outputs sit in refs so that applyActuals can swap them after each
            // reschedule; A always holds the last accepted pass and is what driving paths are
            // compared against.
            var backwardPassOutputA = new FSharpRef<BackwardPassOutput>(new BackwardPassOutput(activityCount, relationshipCount));
            var backwardPassOutputB = new FSharpRef<BackwardPassOutput>(new BackwardPassOutput(activityCount, relationshipCount));
            // The target function is chosen once: the target activity's remaining early finish if
            // the parameters name one, else the project finish.
            FSharpFunc<ForwardPassOutput, int> getTargetFinish = targetFinishOf(parameters);

            // What each activity may do in the period, and the actual dates due in it.
            var actMinRemainingBeforeStall = new Dictionary<int, int>();
            var actProgressInfos = new Dictionary<int, ActProgressInfo>();
            var actualStarts = new List<ActivityStartedEvent>();
            var actualFinishes = new List<ActivityFinishedEvent>();
            // A set makes the per-activity lookup in the loop below a single hash test.
            var removed = new HashSet<int>(diff.removedActivities);
            var activitiesToRemove = new List<int>();
            var actWasEligibleForFinishImpulse = newArray<bool>(activityCount);
            // Every activity gets an entry of 0 before any check, so markInProgressShifting and
            // later lookups by index always find a key.
            for (int a = 0; a < activityCount; a++)
            {
                actMinRemainingBeforeStall.Add(a, 0);
                ActivityInputs act = activities[a];
                // Activities that do not exist or were already finished before the period keep 0
                // and get no events.
                if (!exists(act) || act.actualFinishR != int.MaxValue)
                {
                    continue;
                }
                if (removed.Contains(a))
                {
                    activitiesToRemove.Add(a);
                    // A removed activity may do all of its remaining duration; it is also listed
                    // so that simulateIntervals can handle its removal.
                    actMinRemainingBeforeStall[a] = act.remainingDuration;
                    continue;
                }
                actWasEligibleForFinishImpulse.rawArrayUnsafe[a] = true;
                ActivityInputs actAfter = activitiesAfter[a];
                // An activity that the later snapshot lacks or shows unstarted keeps 0: it does no
                // work and gets no actual dates.
                if (!exists(actAfter) || actAfter.actualStartR == int.MaxValue)
                {
                    continue;
                }
                int remainingAfter = actAfter.actualFinishR != int.MaxValue ? 0 : actAfter.remainingDuration;
                // For example, remaining 10 before and 4 after gives 6; finished after gives 10;
                // remaining 12 after gives 0 through Max, so the activity stalls at once.
                int workDone = Math.Max(0, act.remainingDuration - remainingAfter);
                actMinRemainingBeforeStall[a] = workDone;
                // An actual start is queued only for an activity that had not started before the
                // period.
                if (act.actualStartR == int.MaxValue)
                {
                    // The date is clamped into the period, and the flag records whether it had to
                    // be moved. For example, with a period of 1000 to 2000, a start at 800 becomes
                    // 1000 with the flag true, and a start at 1500 stays with the flag false.
                    actualStarts.Add(new ActivityStartedEvent(a, clamp(actAfter.actualStartR, periodStart, periodFinish), actAfter.actualStartR < periodStart || actAfter.actualStartR > periodFinish));
                }
                if (actAfter.actualFinishR != int.MaxValue)
                {
                    actualFinishes.Add(new ActivityFinishedEvent(a, clamp(actAfter.actualFinishR, periodStart, periodFinish), actAfter.actualFinishR < periodStart || actAfter.actualFinishR > periodFinish));
                }
            }
            // List.Sort is not stable: ties keep activity order through the id.
            actualStarts.Sort((x, y) => x.minute != y.minute ? x.minute.CompareTo(y.minute) : x.act.CompareTo(y.act));
            actualFinishes.Sort((x, y) => x.minute != y.minute ? x.minute.CompareTo(y.minute) : x.act.CompareTo(y.act));
            // The queues are consumed front first as the simulation reaches each minute, so they
            // rely on the sort above.
            var upcomingActualStarts = new Queue<ActivityStartedEvent>(actualStarts);
            var upcomingActualFinishes = new Queue<ActivityFinishedEvent>(actualFinishes);

            // The schedule at the period's start.
            markInProgressShifting(activities, actMinRemainingBeforeStall, engineBuffers.actIsShifting);
            // The forward pass runs only after the shifting flags are set, so stalled in-progress
            // work already moves with the data date.
            Engine.forwardPass<Types.UnifiedCalendarVersion>(inputs, engineBuffers, forwardPassOutput, false);
            Engine.backwardPass<Types.UnifiedCalendarVersion>(parameters.lateDatesTarget, inputs, engineBuffers, Engine.Impulse.NotImpulse, Engine.ImpulseDataModule.empty, forwardPassOutput, backwardPassOutputA.contents);
            // The initial target finish is kept for the result and also seeds currTargetFinish,
            // against which each Actuals event's change is measured.
            int initialTargetFinish = getTargetFinish.Invoke(forwardPassOutput);
            // updateMaxProjectFinish only ever raises this value.
            var maxProjectFinish = new FSharpRef<int>(forwardPassOutput.projectFinish);
            var currTargetFinish = new FSharpRef<int>(initialTargetFinish);
            // Driving paths id 0 is the start schedule's, which is why currDrivingPaths and its
            // first event index both begin at 0.
            var drivingPaths = new List<int[]> { getDrivingPaths(inputs, backwardPassOutputA.contents) };
            var drivingPathsSequence = new List<DrivingPathsInterval>();
            var currDrivingPaths = new FSharpRef<int>(0);
            var currDrivingPathsFirstEvtIdx = new FSharpRef<int>(0);

            var actIsBeingPushed = newArray<bool>(activityCount);
            for (int a = 0; a < activityCount; a++)
            {
                // In progress, with logic holding its remaining work after the data date (after the
                // first working minute from it, where the data date is not working time).
                ActivityInputs act = activities[a];
                // The activity's own calendar rounds the period start to its first working minute
                // before the comparison.
                ProcessedCalendar calendar = inputs.calendars.rawArrayUnsafe[act.calendarId];
                // An activity that is missing, unstarted or finished is never marked as being
                // pushed.
                actIsBeingPushed.rawArrayUnsafe[a] = exists(act) && act.actualStartR != int.MaxValue && act.actualFinishR == int.MaxValue && forwardPassOutput.actRemEarlyStarts.rawArrayUnsafe[a] > calendar.ToRealTimeStart(calendar.ToWorkingTime(periodStart));
            }

            var events = new List<SimulationEvent>();
            var syntheticActualStarts = new List<ActivityStartedEvent>();
            var syntheticActualFinishes = new List<ActivityFinishedEvent>();
            var normalFinishesByAct = new Dictionary<int, int>();
            // Indexed by calendar id, so it is sized by the calendar count.
            var lastFinishMinInPeriodByCalId = newArray<int>(calendarCount);
            var actDailyTotalWorkingMin = new Dictionary<int, int>();
            var actDailyOutOfSequenceProgress = new Dictionary<int, int>();
            var startingActivities = new List<int>();
            var finishingActivities = new List<int>();
            var startingEarlyActivities = new HashSet<ValueTuple<int, int>>();
            var finishingEarlyActivities = new HashSet<ValueTuple<int, int>>();
            var earlyActuals = new List<EarlyActual>();
            var outOfBandProgresses = new List<OutOfBandActivityProgress>();
            var outOfBandProgressInstants = new List<OutOfBandDurationConsumptionInstant>();
            var consumptionIntervals = new List<DurationConsumptionInterval>();
            var recoveryBuffer = new List<ValueTuple<int, int, bool>>();

            // Actual dates at the period's start (reported late) are applied before it runs.
            while (upcomingActualStarts.Count > 0 && upcomingActualStarts.Peek().minute == periodStart)
            {
                // Dates earlier than the period were clamped to periodStart, so they are dequeued
                // here too.
                startingActivities.Add(upcomingActualStarts.Dequeue().act);
            }
            while (upcomingActualFinishes.Count > 0 && upcomingActualFinishes.Peek().minute == periodStart)
            {
                finishingActivities.Add(upcomingActualFinishes.Dequeue().act);
            }
            // Passing false means the day's out-of-sequence progress is not taken yet; if nothing
            // starts or finishes, applyActuals returns without rescheduling or adding an event.
            applyActuals(parameters, diff, events, periodFinish, inputs, engineBuffers, forwardPassOutput, normalFinishesByAct, actMinRemainingBeforeStall, lastFinishMinInPeriodByCalId, actProgressInfos, actDailyTotalWorkingMin, actDailyOutOfSequenceProgress, getTargetFinish, startingActivities, finishingActivities, startingEarlyActivities, finishingEarlyActivities, earlyActuals, outOfBandProgresses, outOfBandProgressInstants, drivingPaths, drivingPathsSequence, recoveryBuffer, backwardPassOutputA, backwardPassOutputB, maxProjectFinish, currTargetFinish, currDrivingPaths, currDrivingPathsFirstEvtIdx, periodStart, false);
            // The same lists are passed on to simulateIntervals as its scratch space, so they must
            // start empty.
            startingActivities.Clear();
            finishingActivities.Clear();

            int periodLength = periodFinish - periodStart;
            // For example, a length of 250 gives a unit of 2; a length of 50 gives 0, which Max
            // raises to 1.
            int reportingUnit = Math.Max(1, periodLength / 100);
            // A zero-length period gets a step of 0.0 instead of a division by zero. The fresh
            // collections and refs are working state that only simulateIntervals uses, and the
            // first progress report falls one reporting unit after the start.
            simulateIntervals(token, reportFraction, parameters, diff, events, periodStart, periodFinish, periodLength > 0 ? 1.0 / periodLength : 0.0, baseDateDayOffset, reportingUnit, inputs, engineBuffers, forwardPassOutput, activitiesToRemove.ToArray(), syntheticActualStarts, syntheticActualFinishes, upcomingActualStarts, upcomingActualFinishes, normalFinishesByAct, actMinRemainingBeforeStall, newArray<int>(calendarCount), lastFinishMinInPeriodByCalId, actProgressInfos, actDailyTotalWorkingMin, actDailyOutOfSequenceProgress, actWasEligibleForFinishImpulse, actIsBeingPushed, engineBuffers.actIsShifting, new HashSet<int>(inputs.topoSortedAlapActivityIds), new Engine.ImpulseData(int.MaxValue, int.MaxValue, int.MaxValue), getTargetFinish, new int[activityCount],
                new List<int>(), new List<int>(), new List<int>(), new List<int>(), new HashSet<int>(), startingActivities, finishingActivities, startingEarlyActivities, finishingEarlyActivities, new List<int>(), new HashSet<int>(),
                new List<StartJump>(), new List<FinishJump>(), new List<ActivityInterval>(), earlyActuals, outOfBandProgresses, consumptionIntervals, outOfBandProgressInstants, drivingPaths, drivingPathsSequence, recoveryBuffer,
                backwardPassOutputA, backwardPassOutputB, maxProjectFinish, currTargetFinish, new FSharpRef<int>(int.MaxValue), new FSharpRef<bool>(false), currDrivingPaths, currDrivingPathsFirstEvtIdx, new FSharpRef<int>(0), new FSharpRef<int>(periodStart + reportingUnit), periodStart);

            // This closes the last driving-paths interval at the last event; with no events its
            // last index is -1.
            drivingPathsSequence.Add(createDrivingPathsInterval(currDrivingPaths.contents, currDrivingPathsFirstEvtIdx.contents, events.Count - 1));
            // The returned inputs are the clone, carrying every change the simulation made.
            return new DiffSimulation(periodStart, periodFinish, initialTargetFinish, currTargetFinish.contents, events.ToArray(), drivingPaths.ToArray(), drivingPathsSequence.ToArray(), consumptionIntervals.ToArray(), earlyActuals.ToArray(), outOfBandProgresses.ToArray(), outOfBandProgressInstants.ToArray(), syntheticActualStarts.ToArray(), syntheticActualFinishes.ToArray(), inputs);
        }

        /// <summary>A period without a simulation (its data date does not move on): no events.</summary>
        public static DiffSimulation notSimulated(Customization.CustomizedDiff diff, int targetFinish)
        {
            // Both target finishes are the same value, so the reported change is zero; the earlier
            // snapshot's inputs are returned without copying.
            return new DiffSimulation(diff.before.dataDate, diff.after.dataDate, targetFinish, targetFinish, Array.Empty<SimulationEvent>(), Array.Empty<int[]>(), Array.Empty<DrivingPathsInterval>(), Array.Empty<DurationConsumptionInterval>(), Array.Empty<EarlyActual>(), Array.Empty<OutOfBandActivityProgress>(), Array.Empty<OutOfBandDurationConsumptionInstant>(), Array.Empty<ActivityStartedEvent>(), Array.Empty<ActivityFinishedEvent>(), diff.before.scheduleInputs);
        }

        /// <summary>A copy of the inputs that the simulation can change without touching the snapshot's.</summary>
        internal static ScheduleInputs<T> cloneInputs<T>(ScheduleInputs<T> inputs)
        {
            int activityCount = inputs.activities.rawArrayUnsafe.Length;
            int relationshipCount = inputs.predecessorRelationships.rawArrayUnsafe.Length;
            // The arrays are sized to match the source so that CopyTo has room to fill them.
            var copy = new ScheduleInputs<T>(
                inputs.dataDate,
                newArray<ActivityInputs>(activityCount),
                newArray<double>(activityCount),
                newArray<int>(activityCount),
                newArray<int>(activityCount),
                newArray<ActivityConstraint>(activityCount),
                new Dictionary<int, ValueTuple<int, int>>(),
                new Dictionary<int, ExternalEarlyStartDate>(),
                newArray<ProcessedCalendar>(inputs.calendars.rawArrayUnsafe.Length),
                newArray<T>(inputs.calendarVersions.rawArrayUnsafe.Length),
                newArray<RelationshipInputs>(relationshipCount),
                new RelationshipInputs[inputs.successorRelationships.Length],
                newArray<int>(relationshipCount),
                newArray<int>(relationshipCount),
                newArray<bool>(inputs.wbsNodeExists.rawArrayUnsafe.Length),
                newArray<int>(inputs.wbsNodeNames.rawArrayUnsafe.Length),
                0, false, false, false, false, 0,
                inputs.topoSortedActivityIds,
                new List<int>(),
                0,
                inputs.currentForwardPassMode,
                inputs.lagCalendarMode,
                inputs.calendar24hr,
                inputs.projectDefaultCalendarId);
            inputs.CopyTo(copy);
            return copy;
        }

        /// <summary>
        /// The existence flag is the sign bit of a packed int, and masking with int.MinValue
        /// isolates it.
        /// </summary>
        private static bool exists(ActivityInputs act) => (act.exists_activityConstraint & int.MinValue) != 0;

        /// <summary>
        /// For example, clamp(5, 10, 20) gives 10, clamp(25, 10, 20) gives 20 and clamp(15, 10, 20)
        /// gives 15.
        /// </summary>
        private static int clamp(int minute, int min, int max) => minute < min ? min : minute > max ? max : minute;

        /// <summary>
        /// The new array holds default values (false, 0 or null) until it is written.
        /// </summary>
        private static TypedIndexArray<T> newArray<T>(int length) => new TypedIndexArray<T>(new T[length]);
    }
}
