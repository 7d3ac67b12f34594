/*
 * Steps a schedule simulation through one reporting period, one interval at a time, until the
 * interval end reaches periodFinish. Each pass runs an early-start impulse schedule to find finish
 * jumps and sorts activities by their state at the interval start. It then ends the interval at
 * the earliest of ten candidate event minutes, uses up working minutes, reschedules, records an
 * interval event, settles finish jumps and the start jumps they cause, and hands the resulting
 * actuals to applyActuals. Two backward-pass outputs are kept in FSharpRef slots A and B. Each new
 * pass writes into B, B is compared with A for driving-path changes, and then the two are swapped
 * so that A holds the schedule in force.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.FSharp.Core;
using UtilFs.Collections;
using Drarotro.Scheduling;

namespace Da
{
    public static partial class Simulation
    {
        /// <summary>
        /// Returns normally once an interval ends at or after periodFinish. It throws
        /// HungSimulation when an interval cannot advance, and it rethrows cancellation from the
        /// token. Every FSharpRef argument and collection is state owned by the caller that
        /// outlives the call, so numSamples, currTargetFinish, the driving-path cursors and both
        /// backward outputs continue from one call to the next. Each event gets events.Count as its
        /// index, so an event's index equals its position in events.
        /// </summary>
        internal static void simulateIntervals(CancellationToken token, FSharpFunc<double, Unit> reportFraction, SimulationParameters parameters, Customization.CustomizedDiff diff, List<SimulationEvent> events, int periodStart, int periodFinish, double periodInvLength, int baseDateDayOffset, int periodReportingUnit, ScheduleInputs<Types.UnifiedCalendarVersion> scheduleInputs, ScheduleCalculationBuffers engineBuffers, ForwardPassOutput forwardPassOutput, int[] activitiesToRemove, List<ActivityStartedEvent> syntheticActualStarts, List<ActivityFinishedEvent> syntheticActualFinishes, Queue<ActivityStartedEvent> upcomingActualStarts, Queue<ActivityFinishedEvent> upcomingActualFinishes, Dictionary<int, int> normalFinishesByAct, Dictionary<int, int> actMinRemainingBeforeStall, TypedIndexArray<int> workingMinInIntervalByCalId, TypedIndexArray<int> lastFinishMinInPeriodByCalId, Dictionary<int, ActProgressInfo> actProgressInfos, Dictionary<int, int> actDailyTotalWorkingMin, Dictionary<int, int> actDailyOutOfSequenceProgress, TypedIndexArray<bool> actWasEligibleForFinishImpulse, TypedIndexArray<bool> actIsBeingPushed, TypedIndexArray<Engine.ActShiftingStatus> actIsShifting, HashSet<int> pseudoShiftingALAPActs, Engine.ImpulseData impulseData, FSharpFunc<ForwardPassOutput, int> getTargetFinish, int[] actRemStartsCopy, List<int> normallyExecutingActivities, List<int> outOfSequenceExecutingActivities, List<int> postponingActivities, List<int> stallingActivities, HashSet<int> activeActivities, List<int> startingActivities, List<int> finishingActivities, HashSet<ValueTuple<int, int>> startingEarlyActivities, HashSet<ValueTuple<int, int>> finishingEarlyActivities, List<int> executingActivitiesWithFinishJump, HashSet<int> activitiesIgnoringStartJump, List<StartJump> startJumps, List<FinishJump> finishJumps, List<ActivityInterval> activityIntervals, List<EarlyActual> earlyActuals, List<OutOfBandActivityProgress> outOfBandProgresses, List<DurationConsumptionInterval> consumptionIntervals, List<OutOfBandDurationConsumptionInstant> outOfBandProgressInstants, List<int[]> drivingPaths, List<DrivingPathsInterval> drivingPathsSequence, List<ValueTuple<int, int, bool>> actOutOfBandProgressRecoveryBuffer, FSharpRef<BackwardPassOutput> backwardPassOutputA, FSharpRef<BackwardPassOutput> backwardPassOutputB, FSharpRef<int> maxProjectFinish, FSharpRef<int> currTargetFinish, FSharpRef<int> nextFutureRemStart, FSharpRef<bool> isCriticalShiftingActivity, FSharpRef<int> currDrivingPaths, FSharpRef<int> currDrivingPathsFirstEvtIdx, FSharpRef<int> numSamples, FSharpRef<int> nextReportingMin, int intervalStart)
        {
            while (true)
            {
                // numSamples counts iterations across calls because it is shared through a ref.
                // The cancellation check near the end of the loop reads it.
                numSamples.contents++;

                // The early starts are snapshotted before the impulse run overwrites
                // forwardPassOutput. The finish-jump search then uses this snapshot to see which
                // activities were due to start at intervalStart under the previous schedule.
                Array.Copy(forwardPassOutput.actRemEarlyStarts.rawArrayUnsafe, actRemStartsCopy, actRemStartsCopy.Length);

                // The impulse run writes into forwardPassOutput and into B, and it reads late
                // finishes from A, the schedule in force.
                Engine.scheduleWithImpulse<Types.UnifiedCalendarVersion>(Engine.Impulse.EarlyStart, impulseData, parameters.lateDatesTarget, scheduleInputs, engineBuffers, forwardPassOutput, backwardPassOutputB.contents, backwardPassOutputA.contents.actRemLateFinishes);
                updateMaxProjectFinish(maxProjectFinish, forwardPassOutput);
                var targetFinish = getTargetFinish.Invoke(forwardPassOutput);

                // A is the schedule before the impulse and B is the schedule after it. Any
                // difference in driving paths opens a new run in drivingPathsSequence.
                var drivingPathsChanged = !areDrivingPathsEquivalent(backwardPassOutputA.contents, backwardPassOutputB.contents, scheduleInputs);
                if (drivingPathsChanged)
                {
                    var pathsArr = getDrivingPaths(scheduleInputs, backwardPassOutputB.contents);
                    int pathsId;
                    // A stored path set that is equal to the new one is reused by its id, so each
                    // distinct set is added to drivingPaths only once and the new id is its list
                    // position.
                    var cachedPathsId = tryGetCachedDrivingPathsId(drivingPaths, pathsArr, scheduleInputs);
                    if (cachedPathsId.IsSome)
                    {
                        pathsId = cachedPathsId.Item;
                    }
                    else
                    {
                        pathsId = drivingPaths.Count;
                        drivingPaths.Add(pathsArr);
                    }

                    // The current run is closed at the last event already recorded, and the new
                    // run begins with the next event to be added, whose index is events.Count.
                    drivingPathsSequence.Add(createDrivingPathsInterval(currDrivingPaths.contents, currDrivingPathsFirstEvtIdx.contents, events.Count - 1));

                    currDrivingPaths.contents = pathsId;
                    currDrivingPathsFirstEvtIdx.contents = events.Count;
                }

                // Finish jumps are searched for only when the impulse pushed the target finish
                // later; an equal or earlier target produces no jump event.
                if (targetFinish > currTargetFinish.contents)
                {
                    finishJumps.Clear();
                    var statuses = forwardPassOutput.actStatuses;
                    var acts = scheduleInputs.activities;
                    for (var i = 0; i < actRemStartsCopy.Length; i++)
                    {
                        var act = acts.rawArrayUnsafe[i];
                        // The int.MinValue mask tests the sign bit of exists_activityConstraint,
                        // and the classification loop below also skips activities without that
                        // bit. A candidate must also have been due at intervalStart in the
                        // snapshot and be flagged in actWasEligibleForFinishImpulse.
                        if (actRemStartsCopy[i] == intervalStart && actWasEligibleForFinishImpulse.rawArrayUnsafe[i] && (act.exists_activityConstraint & int.MinValue) != 0)
                        {
                            switch (statuses.rawArrayUnsafe[i])
                            {
                                case ActivityStatus.NotStarted:
                                {
                                    // Present criticality comes from A's total floats, and future
                                    // criticality comes from B's weak-criticality bits: bit 1 for
                                    // start and bit 2 for finish.
                                    bool isStartCritical = backwardPassOutputA.contents.actStartTotalFloats.rawArrayUnsafe[i] <= 0;
                                    bool isFinishCritical = backwardPassOutputA.contents.actFinishTotalFloats.rawArrayUnsafe[i] <= 0;
                                    if (isStartCritical || isFinishCritical)
                                    {
                                        var weakCrit = backwardPassOutputB.contents.actWeakCriticality.rawArrayUnsafe[i];
                                        bool isCritFuture;
                                        // Trace: a start-critical activity with bit 1 set
                                        // qualifies at once; a start-critical activity without bit
                                        // 1 that is not finish-critical falls to false; a
                                        // finish-critical activity qualifies only if bit 2 is set.
                                        if (isStartCritical && (weakCrit.data & 1) == 1)
                                        {
                                            isCritFuture = true;
                                        }
                                        else if (isFinishCritical)
                                        {
                                            isCritFuture = (weakCrit.data & 2) == 2;
                                        }
                                        else
                                        {
                                            isCritFuture = false;
                                        }

                                        if (isCritFuture)
                                        {
                                            // The third argument is !isCritFuture, so it is false
                                            // for every entry added here.
                                            finishJumps.Add(new FinishJump(i, true, !isCritFuture));
                                        }
                                    }
                                    break;
                                }
                                case ActivityStatus.InProgress:
                                {
                                    // An in-progress activity qualifies only after its stall
                                    // minutes are used up and while its finish float in A is zero
                                    // or less.
                                    if (actMinRemainingBeforeStall[i] == 0 && backwardPassOutputA.contents.actFinishTotalFloats.rawArrayUnsafe[i] <= 0)
                                    {
                                        var weakCrit = backwardPassOutputB.contents.actWeakCriticality.rawArrayUnsafe[i];
                                        bool isCritFuture = (weakCrit.data & 2) == 2;
                                        if (isCritFuture)
                                        {
                                            finishJumps.Add(new FinishJump(i, false, !isCritFuture));
                                        }
                                    }
                                    break;
                                }
                            }
                        }
                    }

                    if (finishJumps.Count > 0)
                    {
                        // The jump is a zero-length event at intervalStart, and its delta is the
                        // growth of the target finish caused by the impulse.
                        events.Add(new SimulationEvent(events.Count, intervalStart, intervalStart, targetFinish - currTargetFinish.contents, SimulationEventDetail.NewFinishJumps(finishJumps.ToArray())));
                    }
                }
                else if (drivingPathsChanged)
                {
                    // When the paths changed but the target did not grow, an empty jump event
                    // takes the index the new driving-path run starts at. If the target grew but
                    // no jumps were found, no event is added here, and the run begins with the
                    // next recorded event.
                    events.Add(new SimulationEvent(events.Count, intervalStart, intervalStart, 0, SimulationEventDetail.NewFinishJumps(Array.Empty<FinishJump>())));
                }

                // After this swap, A holds the impulse schedule and the old A becomes the scratch
                // buffer B for the next pass.
                var backwardPassOutputTempRef = backwardPassOutputA.contents;
                backwardPassOutputA.contents = backwardPassOutputB.contents;
                backwardPassOutputB.contents = backwardPassOutputTempRef;
                currTargetFinish.contents = targetFinish;

                normallyExecutingActivities.Clear();
                outOfSequenceExecutingActivities.Clear();
                postponingActivities.Clear();
                stallingActivities.Clear();
                activeActivities.Clear();
                // int.MaxValue means no future start yet, so the minimum taken below has a neutral
                // starting value.
                nextFutureRemStart.contents = int.MaxValue;

                var activities = scheduleInputs.activities;
                var lastActInd = forwardPassOutput.actRemEarlyStarts.rawArrayUnsafe.Length - 1;
                for (var actInd = 0; actInd <= lastActInd; actInd++)
                {
                    var act = activities.rawArrayUnsafe[actInd];
                    if ((act.exists_activityConstraint & int.MinValue) == 0)
                    {
                        continue;
                    }

                    var actEarlyStart = forwardPassOutput.actRemEarlyStarts.rawArrayUnsafe[actInd];
                    // An activity due exactly now is postponing if it is unstarted, and stalling
                    // or executing if it is started but unfinished, depending on its stall
                    // minutes. A finished activity is not listed. An activity whose early start is
                    // before intervalStart is not classified at all.
                    if (actEarlyStart == intervalStart)
                    {
                        // A pushed activity joins no list except out-of-sequence, and only when it
                        // is started, unfinished and still has stall minutes.
                        if (actIsBeingPushed.rawArrayUnsafe[actInd])
                        {
                            if (act.actualStartR < int.MaxValue && act.actualFinishR >= int.MaxValue && actMinRemainingBeforeStall[actInd] > 0)
                            {
                                outOfSequenceExecutingActivities.Add(actInd);
                            }
                        }
                        else if (act.actualStartR >= int.MaxValue)
                        {
                            // An actualStartR of int.MaxValue or more is read as no actual start,
                            // and the same sentinel is used for actualFinishR.
                            postponingActivities.Add(actInd);
                            activeActivities.Add(actInd);
                        }
                        else if (act.actualFinishR >= int.MaxValue)
                        {
                            // A started activity with no stall minutes left is stalling even
                            // though it is due now.
                            if (actMinRemainingBeforeStall[actInd] == 0)
                            {
                                stallingActivities.Add(actInd);
                            }
                            else
                            {
                                normallyExecutingActivities.Add(actInd);
                            }
                            activeActivities.Add(actInd);
                        }
                    }
                    else if (actEarlyStart > intervalStart)
                    {
                        // An activity whose early start is still ahead but which is already
                        // started and has stall minutes is progressing out of sequence.
                        if (act.actualStartR < int.MaxValue && act.actualFinishR >= int.MaxValue && actMinRemainingBeforeStall[actInd] > 0)
                        {
                            outOfSequenceExecutingActivities.Add(actInd);
                        }

                        var shiftingStatus = actIsShifting.rawArrayUnsafe[actInd];
                        // Mask 6 tests payload bits 2 and 4. Only activities with both bits clear,
                        // or those in pseudoShiftingALAPActs, feed nextFutureRemStart. For
                        // example, qualifying early starts of 1200 and 1500 leave 1200.
                        if ((shiftingStatus.payload & 6) == 0 || pseudoShiftingALAPActs.Contains(actInd))
                        {
                            nextFutureRemStart.contents = (nextFutureRemStart.contents < actEarlyStart) ? nextFutureRemStart.contents : actEarlyStart;
                        }
                    }
                }

                // Each offset becomes an absolute minute, and int.MaxValue is kept as no event
                // instead of being added, which would wrap. For example, intervalStart 1000 with
                // an offset of 60 gives 1060.
                int postponingStartJumpTime = (impulseData.minUntilNextPotentialIsShiftingChange == int.MaxValue) ? int.MaxValue : (intervalStart + impulseData.minUntilNextPotentialIsShiftingChange);
                int nextStartJumpTime = (impulseData.minUntilNextStartJump == int.MaxValue) ? int.MaxValue : (intervalStart + impulseData.minUntilNextStartJump);
                int nextFinishJumpTime = (impulseData.minUntilNextFinishJump == int.MaxValue) ? int.MaxValue : (intervalStart + impulseData.minUntilNextFinishJump);

                // Only the head of each queue is looked at, so each queue is read as the earliest
                // pending synthetic actual.
                int nextSyntheticActualStart = (upcomingActualStarts.Count > 0) ? upcomingActualStarts.Peek().minute : int.MaxValue;
                int nextSyntheticActualFinish = (upcomingActualFinishes.Count > 0) ? upcomingActualFinishes.Peek().minute : int.MaxValue;

                // DefaultIfEmpty turns an empty list into int.MaxValue instead of making Min
                // throw. Example: stall minutes of 90 and 200 in the normal list and 150 in the
                // out-of-sequence list give 90, so rawWillFinish is 1090 when intervalStart is
                // 1000.
                var minRemainingNormal = normallyExecutingActivities.Select(a => actMinRemainingBeforeStall[a]).DefaultIfEmpty(int.MaxValue).Min();
                var minRemainingOutOfSequence = outOfSequenceExecutingActivities.Select(a => actMinRemainingBeforeStall[a]).DefaultIfEmpty(int.MaxValue).Min();
                var minRemainingBeforeStall = (minRemainingNormal < minRemainingOutOfSequence) ? minRemainingNormal : minRemainingOutOfSequence;
                int rawWillFinish = (minRemainingBeforeStall == int.MaxValue) ? int.MaxValue : (intervalStart + minRemainingBeforeStall);

                isCriticalShiftingActivity.contents = false;
                var startTotalFloats = backwardPassOutputA.contents.actStartTotalFloats;
                var finishTotalFloats = backwardPassOutputA.contents.actFinishTotalFloats;
                var searching = true;
                // The search stops at the first match, so the flag only says that at least one
                // such activity exists.
                for (var actInd = 0; actInd < actIsShifting.rawArrayUnsafe.Length && searching; actInd++)
                {
                    var act = scheduleInputs.activities.rawArrayUnsafe[actInd];
                    // An activity is critical if it is unfinished with a finish float of zero or
                    // less, or unstarted with a start float of zero or less, using A's floats.
                    var isCritical = (finishTotalFloats.rawArrayUnsafe[actInd] <= 0 && act.actualFinishR >= int.MaxValue)
                        || (startTotalFloats.rawArrayUnsafe[actInd] <= 0 && act.actualStartR >= int.MaxValue);
                    if (isCritical)
                    {
                        var shiftingStatus = actIsShifting.rawArrayUnsafe[actInd];
                        if ((shiftingStatus.payload & 6) != 0 && !pseudoShiftingALAPActs.Contains(actInd))
                        {
                            isCriticalShiftingActivity.contents = true;
                            searching = false;
                        }
                    }
                }

                int postponingEndJumpTime;
                // While a critical activity is shifting, float exhaustion among postponing and
                // stalling activities does not end the interval.
                if (isCriticalShiftingActivity.contents)
                {
                    postponingEndJumpTime = int.MaxValue;
                }
                else
                {
                    // stallingInterval becomes the smallest reduced float over the postponing
                    // activities, which use the smaller of their start and finish floats, and over
                    // the stalling activities.
                    var stallingInterval = int.MaxValue;
                    foreach (var actInd in postponingActivities)
                    {
                        var startFloat = backwardPassOutputA.contents.actStartTotalFloats.rawArrayUnsafe[actInd];
                        var finishFloat = backwardPassOutputA.contents.actFinishTotalFloats.rawArrayUnsafe[actInd];
                        var floatStall = (startFloat < finishFloat) ? startFloat : finishFloat;
                        // Float above nearCriticalFloat is reduced by nearCriticalFloat, and float at or
                        // below nearCriticalFloat is used as it is. For example, with nearCriticalFloat
                        // 480, a float of 600 becomes 120 and a float of 300 stays 300.
                        var floatStallFut = (floatStall > parameters.nearCriticalFloat) ? (floatStall - parameters.nearCriticalFloat) : floatStall;
                        stallingInterval = (stallingInterval < floatStallFut) ? stallingInterval : floatStallFut;
                    }

                    // Stalling activities have already started, so only their finish float counts.
                    foreach (var actInd in stallingActivities)
                    {
                        var floatStall = backwardPassOutputA.contents.actFinishTotalFloats.rawArrayUnsafe[actInd];
                        var floatStallFut = (floatStall > parameters.nearCriticalFloat) ? (floatStall - parameters.nearCriticalFloat) : floatStall;
                        stallingInterval = (stallingInterval < floatStallFut) ? stallingInterval : floatStallFut;
                    }

                    var postponingIntervalEnd = intervalStart + stallingInterval;
                    // A negative sum is read as no event. This happens when no activity lowered
                    // stallingInterval and int.MaxValue plus intervalStart wraps around.
                    postponingEndJumpTime = (postponingIntervalEnd < 0) ? int.MaxValue : postponingIntervalEnd;
                }

                int syntheticReportingTime;
                if (outOfSequenceExecutingActivities.Count > 0 || actDailyOutOfSequenceProgress.Count > 0)
                {
                    // The next midnight in a frame shifted by baseDateDayOffset. Example:
                    // intervalStart 1000 and offset 480 give (1480 / 1440 + 1) * 1440 - 480 =
                    // 2400. Because integer division is followed by + 1, the result is always
                    // strictly after intervalStart, even when intervalStart falls exactly on a
                    // boundary.
                    syntheticReportingTime = ((intervalStart + baseDateDayOffset) / 1440 + 1) * 1440 - baseDateDayOffset;
                }
                else
                {
                    syntheticReportingTime = int.MaxValue;
                }

                // The interval ends at the earliest candidate. For example, candidates of 1060,
                // 1090, 2400 and periodFinish 5000, with all others int.MaxValue, end the interval
                // at 1060.
                var proposedIntervalEnd = UtilFs.General.min10(postponingStartJumpTime, nextStartJumpTime, nextFinishJumpTime, nextSyntheticActualStart, nextSyntheticActualFinish, rawWillFinish, periodFinish, postponingEndJumpTime, nextFutureRemStart.contents, syntheticReportingTime);
                // An end at or before the start would repeat the same interval forever, so it is
                // reported as a hang instead.
                if (proposedIntervalEnd <= intervalStart)
                {
                    throw new HungSimulation();
                }

                // jumpEnd starts as the next start-jump time, so the finish-jump branches also run
                // when the interval ends exactly on a start-jump time. It becomes
                // proposedIntervalEnd when an executing activity runs out of work at the interval
                // end.
                var jumpEnd = nextStartJumpTime;
                executingActivitiesWithFinishJump.Clear();
                if (normallyExecutingActivities.Count > 0 || outOfSequenceExecutingActivities.Count > 0)
                {
                    for (var calId = 0; calId < scheduleInputs.calendars.rawArrayUnsafe.Length; calId++)
                    {
                        // Working minutes are computed once per calendar for the whole interval
                        // and shared by every activity on that calendar.
                        workingMinInIntervalByCalId.rawArrayUnsafe[calId] = scheduleInputs.calendars.rawArrayUnsafe[calId].GetWorkingMinutesBetween(intervalStart, proposedIntervalEnd);
                    }

                    foreach (var actInd in normallyExecutingActivities)
                    {
                        var act = scheduleInputs.activities.rawArrayUnsafe[actInd];
                        var nWorkMinProgrSpan = workingMinInIntervalByCalId.rawArrayUnsafe[act.calendarId];
                        var actMinRemainingBeforeStallAct = actMinRemainingBeforeStall[actInd];
                        // Progress is capped by the stall minutes left. Example: 300 working
                        // minutes against 200 stall minutes gives a decrement of 200, leaves 0
                        // stall minutes, and takes 200 off remainingDuration.
                        var decrement = (nWorkMinProgrSpan < actMinRemainingBeforeStallAct) ? nWorkMinProgrSpan : actMinRemainingBeforeStallAct;
                        actMinRemainingBeforeStall[actInd] = actMinRemainingBeforeStallAct - decrement;
                        var remWork = act.remainingDuration - decrement;
                        act.remainingDuration = remWork;
                        // An activity becomes a finish-jump candidate when its remaining duration
                        // reaches zero and its calendar reports a distance of zero or less from
                        // the interval end to the next non-working period.
                        if (remWork == 0 && scheduleInputs.calendars.rawArrayUnsafe[act.calendarId].GetRealTimeDistanceToNextNonworkingPeriodUnsafe(proposedIntervalEnd) <= 0)
                        {
                            executingActivitiesWithFinishJump.Add(actInd);
                            jumpEnd = proposedIntervalEnd;
                        }

                        // The daily total adds the full working minutes of the span, not the
                        // capped decrement. In the example above it grows by 300.
                        var lookupRes = UtilFs.General.tryFindValue<int, int>(actDailyTotalWorkingMin, actInd);
                        if (lookupRes.IsSome)
                        {
                            actDailyTotalWorkingMin[actInd] = lookupRes.Item + nWorkMinProgrSpan;
                        }
                        else
                        {
                            actDailyTotalWorkingMin.Add(actInd, nWorkMinProgrSpan);
                        }
                    }

                    foreach (var actInd in outOfSequenceExecutingActivities)
                    {
                        // Out-of-sequence activities use up stall minutes but leave remainingDuration as it is.
                        // Their progress is tracked on its own in actDailyOutOfSequenceProgress.
                        var act = scheduleInputs.activities.rawArrayUnsafe[actInd];
                        var nWorkMinProgrSpan = workingMinInIntervalByCalId.rawArrayUnsafe[act.calendarId];
                        var actMinRemainingBeforeStallAct = actMinRemainingBeforeStall[actInd];
                        var decrement = (nWorkMinProgrSpan < actMinRemainingBeforeStallAct) ? nWorkMinProgrSpan : actMinRemainingBeforeStallAct;
                        actMinRemainingBeforeStall[actInd] = actMinRemainingBeforeStallAct - decrement;

                        var lookupRes = UtilFs.General.tryFindValue<int, int>(actDailyTotalWorkingMin, actInd);
                        if (lookupRes.IsSome)
                        {
                            actDailyTotalWorkingMin[actInd] = lookupRes.Item + nWorkMinProgrSpan;
                        }
                        else
                        {
                            actDailyTotalWorkingMin.Add(actInd, nWorkMinProgrSpan);
                        }

                        // Only the capped decrement counts as out-of-sequence progress. A
                        // non-empty actDailyOutOfSequenceProgress keeps day-boundary stops active
                        // in later intervals.
                        var progressRes = UtilFs.General.tryFindValue<int, int>(actDailyOutOfSequenceProgress, actInd);
                        if (progressRes.IsSome)
                        {
                            actDailyOutOfSequenceProgress[actInd] = progressRes.Item + decrement;
                        }
                        else
                        {
                            actDailyOutOfSequenceProgress.Add(actInd, decrement);
                        }
                    }
                }

                // dataDate moves to the interval end before rescheduling, so the passes below plan
                // from that minute.
                scheduleInputs.dataDate = proposedIntervalEnd;
                startingActivities.Clear();
                finishingActivities.Clear();
                // Entries are taken only while the head is exactly at the interval end. Since the
                // end is at most the head minute, all entries for this minute are taken as long as
                // the queue is ordered by minute.
                while (upcomingActualStarts.Count > 0 && upcomingActualStarts.Peek().minute == proposedIntervalEnd)
                {
                    startingActivities.Add(upcomingActualStarts.Dequeue().act);
                }
                while (upcomingActualFinishes.Count > 0 && upcomingActualFinishes.Peek().minute == proposedIntervalEnd)
                {
                    finishingActivities.Add(upcomingActualFinishes.Dequeue().act);
                }

                if (proposedIntervalEnd == jumpEnd)
                {
                    foreach (var actInd in executingActivitiesWithFinishJump)
                    {
                        var shiftingStatus = actIsShifting.rawArrayUnsafe[actInd];
                        // The first two flags are set to true, and the third keeps bit 1 of the
                        // previous payload.
                        actIsShifting.rawArrayUnsafe[actInd] = new Engine.ActShiftingStatus(true, true, (shiftingStatus.payload & 1) != 0);
                    }

                    // The FinishPrecedence impulse runs with A's late finishes, while the
                    // activities that just ran out of work carry their new shifting status.
                    Engine.forwardPassWithImpulse<Types.UnifiedCalendarVersion>(Engine.Impulse.FinishPrecedence, impulseData, scheduleInputs, engineBuffers, forwardPassOutput, backwardPassOutputA.contents.actRemLateFinishes);
                    foreach (var actInd in finishingActivities)
                    {
                        // Flag bit 32 is set only on active finishing activities whose early
                        // finish lands on the interval end; the finish-jump block after the
                        // interval event clears it again.
                        if (activeActivities.Contains(actInd) && forwardPassOutput.actRemEarlyFinishes.rawArrayUnsafe[actInd] == proposedIntervalEnd)
                        {
                            var act = scheduleInputs.activities.rawArrayUnsafe[actInd];
                            act.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt = (byte)(act.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt | 32);
                        }
                    }
                    // The backward pass writes B, leaving A as the schedule that was in force
                    // during the interval.
                    Engine.backwardPass<Types.UnifiedCalendarVersion>(parameters.lateDatesTarget, scheduleInputs, engineBuffers, Engine.Impulse.FinishPrecedence, impulseData, forwardPassOutput, backwardPassOutputB.contents);
                }
                else
                {
                    // Without a jump at this end, plain passes with an empty impulse refresh
                    // forwardPassOutput and B.
                    Engine.forwardPass<Types.UnifiedCalendarVersion>(scheduleInputs, engineBuffers, forwardPassOutput, false);
                    Engine.backwardPass<Types.UnifiedCalendarVersion>(parameters.lateDatesTarget, scheduleInputs, engineBuffers, Engine.Impulse.NotImpulse, Engine.ImpulseDataModule.empty, forwardPassOutput, backwardPassOutputB.contents);
                }

                updateMaxProjectFinish(maxProjectFinish, forwardPassOutput);
                var newTargetFinish = getTargetFinish.Invoke(forwardPassOutput);
                // The delta is measured from the target reached after the start impulse, not from
                // the target at the previous interval.
                var targetFinishDelta = newTargetFinish - currTargetFinish.contents;

                // Interval entries are listed in this order: postponing, stalling, executing, then
                // out-of-sequence.
                activityIntervals.Clear();
                foreach (var actInd in postponingActivities)
                {
                    var startFloat = backwardPassOutputA.contents.actStartTotalFloats.rawArrayUnsafe[actInd];
                    var finishFloat = backwardPassOutputA.contents.actFinishTotalFloats.rawArrayUnsafe[actInd];
                    var minFloat = (startFloat < finishFloat) ? startFloat : finishFloat;
                    // Zero or negative float is Critical, float up to nearCriticalFloat is
                    // NearCritical, and anything above is NonCritical. These are read from A, the
                    // schedule in force during the interval.
                    var criticality = (minFloat <= 0) ? Criticality.Critical : ((minFloat <= parameters.nearCriticalFloat) ? Criticality.NearCritical : Criticality.NonCritical);
                    activityIntervals.Add(new ActivityInterval(actInd, IntervalStatus.Postponing, criticality));
                }

                foreach (var actInd in stallingActivities)
                {
                    // A stalling activity is graded on its finish float alone, with the same
                    // thresholds as the postponing case.
                    var floatStall = backwardPassOutputA.contents.actFinishTotalFloats.rawArrayUnsafe[actInd];
                    var criticality = (floatStall <= 0) ? Criticality.Critical : ((floatStall <= parameters.nearCriticalFloat) ? Criticality.NearCritical : Criticality.NonCritical);
                    activityIntervals.Add(new ActivityInterval(actInd, IntervalStatus.Stalling, criticality));
                }

                foreach (var actInd in normallyExecutingActivities)
                {
                    var startFloat = backwardPassOutputA.contents.actStartTotalFloats.rawArrayUnsafe[actInd];
                    var finishFloat = backwardPassOutputA.contents.actFinishTotalFloats.rawArrayUnsafe[actInd];
                    var minFloat = (startFloat < finishFloat) ? startFloat : finishFloat;
                    var criticality = (minFloat <= 0) ? Criticality.Critical : ((minFloat <= parameters.nearCriticalFloat) ? Criticality.NearCritical : Criticality.NonCritical);
                    activityIntervals.Add(new ActivityInterval(actInd, IntervalStatus.Executing, criticality));
                }

                foreach (var actInd in outOfSequenceExecutingActivities)
                {
                    // Out-of-sequence progress is always recorded as NonCritical, with no float
                    // checked.
                    activityIntervals.Add(new ActivityInterval(actInd, IntervalStatus.ExecutingOutOfSequence, Criticality.NonCritical));
                }

                // The interval event spans from intervalStart to the chosen end and carries the
                // change in target finish over the interval.
                var evt = new SimulationEvent(events.Count, intervalStart, proposedIntervalEnd, targetFinishDelta, SimulationEventDetail.NewInterval(activityIntervals.ToArray()));
                events.Add(evt);
                // If the reschedule changed the driving paths, the new run begins with this
                // interval event and the old run ends just before it.
                if (!areDrivingPathsEquivalent(backwardPassOutputA.contents, backwardPassOutputB.contents, scheduleInputs))
                {
                    var pathsArr = getDrivingPaths(scheduleInputs, backwardPassOutputB.contents);
                    int pathsId;
                    var cachedPathsId = tryGetCachedDrivingPathsId(drivingPaths, pathsArr, scheduleInputs);
                    if (cachedPathsId.IsSome)
                    {
                        pathsId = cachedPathsId.Item;
                    }
                    else
                    {
                        pathsId = drivingPaths.Count;
                        drivingPaths.Add(pathsArr);
                    }

                    drivingPathsSequence.Add(createDrivingPathsInterval(currDrivingPaths.contents, currDrivingPathsFirstEvtIdx.contents, evt.eventIdx - 1));
                    currDrivingPaths.contents = pathsId;
                    currDrivingPathsFirstEvtIdx.contents = evt.eventIdx;
                }

                // After this swap, A is the schedule after the interval and B is scratch again.
                backwardPassOutputTempRef = backwardPassOutputA.contents;
                backwardPassOutputA.contents = backwardPassOutputB.contents;
                backwardPassOutputB.contents = backwardPassOutputTempRef;
                currTargetFinish.contents = newTargetFinish;

                // Each listed activity gets a synthetic actual start or finish when its unfilled
                // date lands on the interval end, and it joins the starting or finishing list
                // passed to applyActuals.
                for (var i = 0; i < activitiesToRemove.Length; i++)
                {
                    var actInd = activitiesToRemove[i];
                    var act = scheduleInputs.activities.rawArrayUnsafe[actInd];
                    if (act.actualStartR >= int.MaxValue && forwardPassOutput.actRemEarlyStarts.rawArrayUnsafe[actInd] == proposedIntervalEnd)
                    {
                        startingActivities.Add(actInd);
                        syntheticActualStarts.Add(new ActivityStartedEvent(actInd, proposedIntervalEnd, false));
                    }

                    if (act.actualFinishR >= int.MaxValue && forwardPassOutput.actRemEarlyFinishes.rawArrayUnsafe[actInd] == proposedIntervalEnd)
                    {
                        finishingActivities.Add(actInd);
                        syntheticActualFinishes.Add(new ActivityFinishedEvent(actInd, proposedIntervalEnd, false));
                    }
                }

                // A finish jump settles its activities: actual finish set to the interval end, an
                // actual start filled in when missing, remainingDuration set to zero, and bit 32 cleared. It then
                // reschedules so that any start jump it causes can be measured.
                if (proposedIntervalEnd == jumpEnd)
                {
                    // Activities settled here are excluded from the start-jump check for executing
                    // activities further down.
                    activitiesIgnoringStartJump.Clear();
                    foreach (var actInd in finishingActivities)
                    {
                        if (activeActivities.Contains(actInd) && forwardPassOutput.actRemEarlyFinishes.rawArrayUnsafe[actInd] == proposedIntervalEnd)
                        {
                            activitiesIgnoringStartJump.Add(actInd);
                            var act = scheduleInputs.activities.rawArrayUnsafe[actInd];
                            // A missing actual start is filled with the finish minute, so a
                            // settled activity never has a finish without a start.
                            if (act.actualStartR >= int.MaxValue)
                            {
                                act.actualStartR = proposedIntervalEnd;
                            }
                            act.actualFinishR = proposedIntervalEnd;
                            act.remainingDuration = 0;
                            act.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt = (byte)(act.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt & 223);
                        }
                    }

                    // Plain passes after settling show how the new actual finishes move the
                    // schedule, and the result is compared with A below.
                    Engine.forwardPass<Types.UnifiedCalendarVersion>(scheduleInputs, engineBuffers, forwardPassOutput, false);
                    Engine.backwardPass<Types.UnifiedCalendarVersion>(parameters.lateDatesTarget, scheduleInputs, engineBuffers, Engine.Impulse.NotImpulse, Engine.ImpulseDataModule.empty, forwardPassOutput, backwardPassOutputB.contents);

                    updateMaxProjectFinish(maxProjectFinish, forwardPassOutput);
                    var finishJumpSimulationTargetFinish = getTargetFinish.Invoke(forwardPassOutput);
                    var drivingPathsChangedAfterFinishJump = !areDrivingPathsEquivalent(backwardPassOutputA.contents, backwardPassOutputB.contents, scheduleInputs);
                    if (drivingPathsChangedAfterFinishJump)
                    {
                        var pathsArr = getDrivingPaths(scheduleInputs, backwardPassOutputB.contents);
                        int pathsId;
                        var cachedPathsId = tryGetCachedDrivingPathsId(drivingPaths, pathsArr, scheduleInputs);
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

                    // As with finish jumps, start jumps are collected only when the target finish
                    // grew.
                    if (finishJumpSimulationTargetFinish > currTargetFinish.contents)
                    {
                        startJumps.Clear();
                        // Postponing activities use the same present-float and weak-criticality
                        // test as not-started finish-jump candidates.
                        foreach (var actInd in postponingActivities)
                        {
                            bool isStartCritical = backwardPassOutputA.contents.actStartTotalFloats.rawArrayUnsafe[actInd] <= 0;
                            bool isFinishCritical = backwardPassOutputA.contents.actFinishTotalFloats.rawArrayUnsafe[actInd] <= 0;
                            if (isStartCritical || isFinishCritical)
                            {
                                var weakCrit = backwardPassOutputB.contents.actWeakCriticality.rawArrayUnsafe[actInd];
                                bool isCritFuture;
                                if (isStartCritical && (weakCrit.data & 1) == 1)
                                {
                                    isCritFuture = true;
                                }
                                else if (isFinishCritical)
                                {
                                    isCritFuture = (weakCrit.data & 2) == 2;
                                }
                                else
                                {
                                    isCritFuture = false;
                                }

                                if (isCritFuture)
                                {
                                    startJumps.Add(new StartJump(actInd, true, !isCritFuture));
                                }
                            }
                        }

                        foreach (var actInd in stallingActivities)
                        {
                            var act = scheduleInputs.activities.rawArrayUnsafe[actInd];
                            // A stalling activity qualifies if it is unfinished with a finish
                            // float of zero or less, or if it finished later than its late finish
                            // in A, compared as InstantWithStability. It must then also have
                            // weak-criticality bit 2 set in B.
                            bool isFinishCritical = act.actualFinishR >= int.MaxValue && backwardPassOutputA.contents.actFinishTotalFloats.rawArrayUnsafe[actInd] <= 0;
                            bool isFinishedLate = act.actualFinishR < int.MaxValue
                                && LanguagePrimitives.HashCompare.GenericGreaterThanIntrinsic<InstantWithStability>(InstantWithStability.CreateNoMaxValueStable(act.actualFinishR), backwardPassOutputA.contents.actRemLateFinishes.rawArrayUnsafe[actInd]);
                            if (isFinishCritical || isFinishedLate)
                            {
                                var weakCrit = backwardPassOutputB.contents.actWeakCriticality.rawArrayUnsafe[actInd];
                                if ((weakCrit.data & 2) == 2)
                                {
                                    startJumps.Add(new StartJump(actInd, false, false));
                                }
                            }
                        }

                        foreach (var actInd in executingActivitiesWithFinishJump)
                        {
                            var act = scheduleInputs.activities.rawArrayUnsafe[actInd];
                            // Executing activities that ran out of work qualify only if they were
                            // not settled above and their finish float in A is zero or less.
                            if (act.remainingDuration == 0 && backwardPassOutputA.contents.actFinishTotalFloats.rawArrayUnsafe[actInd] <= 0 && !activitiesIgnoringStartJump.Contains(actInd))
                            {
                                var weakCrit = backwardPassOutputB.contents.actWeakCriticality.rawArrayUnsafe[actInd];
                                bool isCritFuture = (weakCrit.data & 2) == 2;
                                if (isCritFuture)
                                {
                                    startJumps.Add(new StartJump(actInd, false, !isCritFuture));
                                }
                            }
                        }

                        if (startJumps.Count > 0)
                        {
                            // The start-jump event has zero length at the interval end, and its
                            // delta is the extra growth caused by settling the finishes.
                            events.Add(new SimulationEvent(events.Count, proposedIntervalEnd, proposedIntervalEnd, finishJumpSimulationTargetFinish - currTargetFinish.contents, SimulationEventDetail.NewStartJumps(startJumps.ToArray())));
                        }
                    }
                    else if (drivingPathsChangedAfterFinishJump)
                    {
                        // As with finish jumps, an empty event gives the new driving-path run a
                        // starting event.
                        events.Add(new SimulationEvent(events.Count, proposedIntervalEnd, proposedIntervalEnd, 0, SimulationEventDetail.NewStartJumps(Array.Empty<StartJump>())));
                    }

                    // This third swap leaves A holding the schedule after the settled finishes.
                    backwardPassOutputTempRef = backwardPassOutputA.contents;
                    backwardPassOutputA.contents = backwardPassOutputB.contents;
                    backwardPassOutputB.contents = backwardPassOutputTempRef;
                    currTargetFinish.contents = finishJumpSimulationTargetFinish;
                }

                // A reporting boundary is either the synthetic day boundary or the end of the
                // period.
                var isReportingBoundary = proposedIntervalEnd == syntheticReportingTime || proposedIntervalEnd == periodFinish;
                // applyActuals receives the interval end, the boundary flag, and the starting and
                // finishing lists built above, together with the shared buffers and refs.
                applyActuals(parameters, diff, events, periodFinish, scheduleInputs, engineBuffers, forwardPassOutput, normalFinishesByAct, actMinRemainingBeforeStall, lastFinishMinInPeriodByCalId, actProgressInfos, actDailyTotalWorkingMin, actDailyOutOfSequenceProgress, getTargetFinish, startingActivities, finishingActivities, startingEarlyActivities, finishingEarlyActivities, earlyActuals, outOfBandProgresses, outOfBandProgressInstants, drivingPaths, drivingPathsSequence, actOutOfBandProgressRecoveryBuffer, backwardPassOutputA, backwardPassOutputB, maxProjectFinish, currTargetFinish, currDrivingPaths, currDrivingPathsFirstEvtIdx, proposedIntervalEnd, isReportingBoundary);

                if (normallyExecutingActivities.Count > 0)
                {
                    // Only normally executing activities are recorded as consuming duration;
                    // out-of-sequence progress is kept apart.
                    consumptionIntervals.Add(new DurationConsumptionInterval(intervalStart, proposedIntervalEnd, normallyExecutingActivities.ToArray()));
                }

                if (proposedIntervalEnd >= nextReportingMin.contents)
                {
                    // Progress is reported once per iteration even if several units were passed.
                    // Example: with unit 1440, next 2880 and end 5000, one report is made and next
                    // becomes 5760. periodReportingUnit must be positive for the inner loop to
                    // end.
                    reportFraction.Invoke((proposedIntervalEnd - periodStart) * periodInvLength);
                    while (proposedIntervalEnd >= nextReportingMin.contents)
                    {
                        nextReportingMin.contents = nextReportingMin.contents + periodReportingUnit;
                    }
                }

                // The loop ends once the interval reaches the period finish; the work for this
                // last interval has already been applied.
                if (proposedIntervalEnd >= periodFinish)
                {
                    break;
                }

                // With mask 7, cancellation is checked on every eighth iteration, counted across
                // calls because numSamples is shared.
                if ((numSamples.contents & 7) == 0)
                {
                    token.ThrowIfCancellationRequested();
                }

                // The next interval starts where this one ended.
                intervalStart = proposedIntervalEnd;
            }
        }
    }
}
