/*
 * Turns one schedule calculation's inputs and its forward and backward pass results into the
 * inputs of a virtual network. Each virtual activity stands for a real activity, a relationship's
 * lag, an activity constraint, an external early start or a resume date, and gets three dates that
 * fill the virtual forward pass. Lag activities can also use an earlier run's virtual activities,
 * lags and data dates, so lag progress recorded then is carried forward. A second loop sets a
 * driving flag for each virtual relationship. The result has the same type that prev carries as
 * its third item, so one run's output can be passed into the next.
 */
using System;
using Elmish;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Drarotro;
using Drarotro.Scheduling;
using static Drarotro.Scheduling.Calendars;
using UtilFs;
using UtilFs.Collections;

namespace Da.Arrows;

public static partial class Core
{
    /// <summary>
    /// Builds one virtual activity per entry of the virtual network, plus per-entry issue, i0 and
    /// i1 dates, then flags which virtual relationships drive. When prev holds a value, it carries
    /// the previous run's date, inputs and virtual outputs, and its virtual activity array is
    /// indexed by the same virtActIdx as this run's, so both runs must list virtual activities in the same
    /// order.
    /// </summary>
    public static VirtualScheduleInputsOutputs createVirtualInputsAndOutputs<TInputsExt, TOutputsExt, TInputsExt2>(
        Types.UnifiedSchedule<TInputsExt> unifiedSchedule
    , Types.VirtualNetworkSnapshot virtualNetworkSnapshot
    , ScheduleInputs<TOutputsExt> inputs
    , ScheduleCalculationOutputs outputs
    , FSharpValueOption<Tuple<int, ScheduleInputs<TInputsExt2>, VirtualScheduleInputsOutputs>> prev
    )
    {
        var virtualNetwork = unifiedSchedule.virtualNetwork;
        // The virtual activities and the issue, i0 and i1 arrays are sized by activityCount, but
        // the loop below runs over the descriptor array's length, so the two counts must match.
        var virtActs = new ActivityInputs[virtualNetwork.activityCount];
        var virtActIssues = new TypedIndexArray<int>(new int[virtualNetwork.activityCount]);
        var virtActI0s = new TypedIndexArray<int>(new int[virtualNetwork.activityCount]);
        var virtActI1s = new TypedIndexArray<int>(new int[virtualNetwork.activityCount]);
        // Fallback inputs with id -1 and no actual start or finish, because int.MaxValue means "no
        // actual" throughout this method. As a result, any previous-run date computed from this
        // fallback stays int.MaxValue.
        var defaultActInput = new ActivityInputs(-1, 0, 0, 0, 0, 0, int.MaxValue, int.MaxValue, 0);
        // Clears the sign bit, which marks lag virtual activities. A later run reading this entry
        // at the check on the previous run's activity then treats it as having no recorded lag.
        defaultActInput.exists_activityConstraint = defaultActInput.exists_activityConstraint & int.MaxValue;
        var actInps = inputs.activities;
        var logEStarts = outputs.forwardPass.actLogicalEarlyStarts;
        var remEStarts = outputs.forwardPass.actRemEarlyStarts;
        var remEFinishes = outputs.forwardPass.actRemEarlyFinishes;
        var virtualActivities = virtualNetwork.activities;

        // virtActIdx is the position in both this run's and the previous run's virtual activity
        // arrays, so the two runs must list their entries in the same order.
        for (var virtActIdx = 0; virtActIdx < virtualActivities.rawArrayUnsafe.Length; virtActIdx++)
        {
            var virtActDesc = virtualActivities.rawArrayUnsafe[virtActIdx];
            Tuple<ActivityInputs, int, int, int> virtActWithDates;

            // The top byte of kindAndSource selects the kind of virtual activity: 0 real activity, 1
            // relationship lag, 2 activity constraint, 3 external early start, 4 resume date. The
            // low 24 bits hold the index into the matching source array.
            switch (virtActDesc.kindAndSource >> 24)
            {
                case 0:
                {
                    // The low 24 bits give the activity's index in the inputs, which is also used
                    // directly into the forward pass arrays.
                    var activityIndex = virtActDesc.kindAndSource & 16777215;
                    var actInp = actInps.rawArrayUnsafe[activityIndex];

                    // The real activity's inputs are copied field by field into a new record. Its
                    // issue, i0 and i1 dates are its logical early start, remaining early start
                    // and remaining early finish.
                    virtActWithDates = new Tuple<ActivityInputs, int, int, int>(new ActivityInputs(actInp.id, actInp.calendarId, actInp.predsOffset_activityType, actInp.succsOffset, actInp.exists_activityConstraint, actInp.remainingDuration, actInp.actualStartR, actInp.actualFinishR, actInp.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt), logEStarts.rawArrayUnsafe[activityIndex], remEStarts.rawArrayUnsafe[activityIndex], remEFinishes.rawArrayUnsafe[activityIndex]);
                    break;
                }
                case 1:
                {
                    // relIndex indexes the predecessor relationships, lags, remLags, the forward
                    // pass driving dates and the network's relationship array alike, so all of
                    // these must share one order.
                    var relIndex = virtActDesc.kindAndSource & 16777215;
                    var pred = inputs.predecessorRelationships.rawArrayUnsafe[relIndex];
                    var relatedAct = inputs.activities.rawArrayUnsafe[pred.relatedId];
                    var lag = inputs.lags.rawArrayUnsafe[relIndex];
                    var remLag = inputs.remLags.rawArrayUnsafe[relIndex];
                    var relDrivingDates = outputs.forwardPass.relDrivingDates;
                    int prevLag;
                    int prevRemLag;
                    ActivityInputs prevVirtAct;
                    int refDataDate;
                    int prevRunDate;

                    // With a previous run, its values are used only when that run's
                    // virtual activity at the same position carries the lag marker bit. Without a
                    // previous run, the current lag counts as unchanged and the current data date
                    // becomes the reference.
                    if (prev.IsSome)
                    {
                        var tuple = prev.Value;
                        var prevOutputs = tuple.Item3;
                        var prevDataDate = tuple.Item1;
                        var prevInputs = tuple.Item2;
                        // This reads the previous run's virtual activity at the same position, not
                        // the one for the same relationship, so the two runs must keep positions
                        // aligned.
                        var activity = prevOutputs.activities.activities[virtActIdx];

                        if ((activity.exists_activityConstraint & int.MinValue) != 0)
                        {
                            prevLag = prevInputs.lags.rawArrayUnsafe[relIndex];
                            prevRemLag = prevInputs.remLags.rawArrayUnsafe[relIndex];
                            prevVirtAct = activity;
                            refDataDate = prevInputs.dataDate;
                            prevRunDate = prevDataDate;
                        }
                        else
                        {
                            // A zero prevLag can never equal a lag that reaches the calculation
                            // below, since a zero lag is filtered out first. The checks for an
                            // unchanged lag therefore fail, and prevRemLag of zero also skips the
                            // branch for a lag that finished since the last run.
                            prevLag = 0;
                            prevRemLag = 0;
                            prevVirtAct = defaultActInput;
                            refDataDate = prevInputs.dataDate;
                            prevRunDate = prevDataDate;
                        }
                    }
                    else
                    {
                        // With no previous run, prevLag equals lag, so the checks for an unchanged
                        // lag pass. However, prevVirtAct is the fallback, so its actual dates are
                        // int.MaxValue and every branch that needs a previous actual start or
                        // finish is skipped.
                        prevLag = lag;
                        prevRemLag = remLag;
                        prevVirtAct = defaultActInput;
                        refDataDate = inputs.dataDate;
                        // A zero run date means the maximum with refFinish in the negative-lag
                        // branches simply yields refFinish.
                        prevRunDate = 0;
                    }

                    // This continues only when the two highest bits of the packed relationship
                    // word are exactly the sign bit alone and the lag is non-zero. Otherwise the
                    // slot gets the fallback inputs and int.MinValue for all three dates.
                    if ((pred.exists_ignored_hasLag_unused_isFinal_relType_id & -1073741824) != int.MinValue || lag == 0)
                    {
                        virtActWithDates = new Tuple<ActivityInputs, int, int, int>(defaultActInput, int.MinValue, int.MinValue, int.MinValue);
                    }
                    else
                    {
                        Tuple<int, ProcessedCalendar> lagCalendarInfo;

                        switch (inputs.lagCalendarMode)
                        {
                            case LagCalendarMode.PredecessorCalendar:
                                lagCalendarInfo = new Tuple<int, ProcessedCalendar>(relatedAct.calendarId, inputs.calendars.rawArrayUnsafe[relatedAct.calendarId]);
                                break;
                            case LagCalendarMode.SuccessorCalendar:
                                var successorIndex = unifiedSchedule.network.relationships.rawArrayUnsafe[relIndex].successor;
                                var successorCalendarId = inputs.activities.rawArrayUnsafe[successorIndex].calendarId;
                                lagCalendarInfo = new Tuple<int, ProcessedCalendar>(successorCalendarId, inputs.calendars.rawArrayUnsafe[successorCalendarId]);
                                break;
                            case LagCalendarMode.Calendar24Hour:
                                lagCalendarInfo = new Tuple<int, ProcessedCalendar>(unifiedSchedule.calendars.calendar24HourId, inputs.calendar24hr);
                                break;
                            case LagCalendarMode.ProjectDefaultCalendar:
                                // This mode reads the project default calendar id directly, so
                                // inputs must carry one when it is selected.
                                var projectCalendarId = inputs.projectDefaultCalendarId.Value;
                                lagCalendarInfo = new Tuple<int, ProcessedCalendar>(projectCalendarId, inputs.calendars.rawArrayUnsafe[projectCalendarId]);
                                break;
                            default:
                                throw new Exception("impossible");
                        }

                        var relatedCalendarId = lagCalendarInfo.Item1;
                        var lagCalendar = lagCalendarInfo.Item2;
                        // Bits 25 and 26 of the packed word give the relationship type. Even type
                        // values are treated as finish-based, so the related activity's actual
                        // finish is checked, and odd values use its actual start.
                        var relType = (RelationshipType)(pred.exists_ignored_hasLag_unused_isFinal_relType_id >> 25 & 3);
                        var isFinishRel = ((int)relType & 1) == 0;
                        bool hasActual;
                        int actual;

                        if (isFinishRel)
                        {
                            hasActual = relatedAct.actualFinishR < int.MaxValue;
                            actual = relatedAct.actualFinishR;
                        }
                        else
                        {
                            hasActual = relatedAct.actualStartR < int.MaxValue;
                            actual = relatedAct.actualStartR;
                        }

                        // An actual start that lies after the data date is pulled back to the data
                        // date. For example, with a data date of 500, an actual start of 620 gives
                        // 500 and one of 400 gives 400. With no actual start the result stays
                        // int.MaxValue.
                        var relatedActualStart = relatedAct.actualStartR < int.MaxValue
                            ? (inputs.dataDate < relatedAct.actualStartR ? inputs.dataDate : relatedAct.actualStartR)
                            : int.MaxValue;
                        // The previous virtual activity's actual dates are clamped the same way,
                        // but against that run's data date. With the fallback they stay
                        // int.MaxValue.
                        var prevActualStart = prevVirtAct.actualStartR < int.MaxValue
                            ? (refDataDate < prevVirtAct.actualStartR ? refDataDate : prevVirtAct.actualStartR)
                            : int.MaxValue;
                        var prevActualFinish = prevVirtAct.actualFinishR < int.MaxValue
                            ? (refDataDate < prevVirtAct.actualFinishR ? refDataDate : prevVirtAct.actualFinishR)
                            : int.MaxValue;

                        int earlyStart;
                        int earlyFinish;
                        int remainingLag;
                        int issueDate;
                        int i0Date;
                        int i1Date;
                        bool isDissolved;
                        bool isExempt;

                        // Positive lags are handled here. The else branch handles negative lags
                        // only, since zero was already excluded.
                        if (lag > 0)
                        {
                            int refDate;

                            // The reference date is the related activity's remaining early finish
                            // for finish-based types. A start-based type with an actual start uses
                            // the clamped actual start, but only when retained logic is ignored.
                            // Otherwise it uses the remaining early start. Note that
                            // relatedAct.id, not relIndex, indexes the forward pass arrays.
                            if (isFinishRel)
                            {
                                refDate = outputs.forwardPass.actRemEarlyFinishes.rawArrayUnsafe[relatedAct.id];
                            }
                            else if (relatedAct.actualStartR < int.MaxValue && inputs.ignoreRetainedLogicForStartToStart)
                            {
                                refDate = relatedActualStart;
                            }
                            else
                            {
                                refDate = outputs.forwardPass.actRemEarlyStarts.rawArrayUnsafe[relatedAct.id];
                            }

                            int calcDate;

                            // The related side has no actual yet, so the lag has not begun. Early
                            // start and finish stay unset, the full remaining lag is kept, and the
                            // calculation date is the reference date moved to a working start.
                            if (!hasActual)
                            {
                                earlyStart = int.MaxValue;
                                earlyFinish = int.MaxValue;
                                remainingLag = remLag;
                                calcDate = lagCalendar.ToRealTimeStart(lagCalendar.ToWorkingTime(refDate));
                            }
                            else if (remLag > 0)
                            {
                                if (prevActualStart < int.MaxValue && lag == prevLag)
                                {
                                    earlyStart = prevActualStart;
                                }
                                else if (lagCalendar.GetWorkingMinutesBetween(actual, inputs.dataDate) > 0)
                                {
                                    earlyStart = lagCalendar.ToRealTimeStart(lagCalendar.ToWorkingTime(actual));
                                }
                                else
                                {
                                    earlyStart = int.MaxValue;
                                }

                                earlyFinish = int.MaxValue;
                                remainingLag = remLag;
                                // The calculation date is the later of the data date and the
                                // reference date, moved to a working start. For example, a data
                                // date of 500 and a reference date of 450 use 500.
                                calcDate = lagCalendar.ToRealTimeStart(lagCalendar.ToWorkingTime(inputs.dataDate < refDate ? refDate : inputs.dataDate));
                            }
                            else if (prevRemLag > 0)
                            {
                                var refDataDateWt = lagCalendar.ToWorkingTime(refDataDate);
                                var refDateWt = lagCalendar.ToWorkingTime(refDate);
                                // Working time resumes at the later of the previous data date and
                                // the reference date. The previous remaining lag is added from
                                // that point.
                                var startWt = refDataDateWt < refDateWt ? refDateWt : refDataDateWt;

                                if (lag == prevLag)
                                {
                                    if (prevActualStart < int.MaxValue)
                                    {
                                        var lagFinish = lagCalendar.ToRealTimeFinish(startWt + prevRemLag);
                                        // The finish is at least the previous start. For example,
                                        // a previous start of 300, a computed lag finish of 280
                                        // and a data date of 260 give a finish of 300, which is
                                        // then capped to 260.
                                        var finish = prevActualStart < lagFinish ? lagFinish : prevActualStart;
                                        earlyStart = prevActualStart;
                                        earlyFinish = finish < inputs.dataDate ? finish : inputs.dataDate;
                                    }
                                    else
                                    {
                                        var start = lagCalendar.ToRealTimeStart(startWt);
                                        var finish = lagCalendar.ToRealTimeFinish(startWt + prevRemLag);
                                        earlyStart = inputs.dataDate < start ? inputs.dataDate : start;
                                        earlyFinish = inputs.dataDate < finish ? inputs.dataDate : finish;
                                    }

                                    remainingLag = 0;
                                    calcDate = refDate;
                                }
                                else
                                {
                                    // The lag value changed, so the lag is rebuilt from the
                                    // related actual date plus the full current lag. Both dates
                                    // are capped at the data date, and the calculation date is no
                                    // earlier than the new start.
                                    var actualWt = lagCalendar.ToWorkingTime(actual);
                                    var start = lagCalendar.ToRealTimeStart(actualWt);
                                    var finish = lagCalendar.ToRealTimeFinish(actualWt + lag);
                                    earlyStart = inputs.dataDate < start ? inputs.dataDate : start;
                                    earlyFinish = inputs.dataDate < finish ? inputs.dataDate : finish;
                                    remainingLag = 0;
                                    calcDate = refDate < earlyStart ? earlyStart : refDate;
                                }
                            }
                            else if (lag == prevLag && prevActualFinish < int.MaxValue)
                            {
                                earlyStart = prevActualStart;
                                earlyFinish = prevActualFinish;
                                remainingLag = 0;
                                calcDate = refDate;
                            }
                            else
                            {
                                var actualWt = lagCalendar.ToWorkingTime(actual);
                                var start = lagCalendar.ToRealTimeStart(actualWt);
                                var finish = lagCalendar.ToRealTimeFinish(actualWt + lag);
                                earlyStart = inputs.dataDate < start ? inputs.dataDate : start;
                                earlyFinish = inputs.dataDate < finish ? inputs.dataDate : finish;
                                remainingLag = 0;
                                calcDate = refDate < earlyStart ? earlyStart : refDate;
                            }

                            var projectFinish = outputs.forwardPass.projectFinish;
                            var relDrivingDate = relDrivingDates.rawArrayUnsafe[relIndex];
                            var cappedDrivingDate = projectFinish < relDrivingDate ? projectFinish : relDrivingDate;
                            // The driving date is capped at the project finish and then raised to
                            // at least the calculation date. For example, with a project finish of
                            // 1000, a relationship driving date of 1200 and a calculation date of
                            // 900, the driving date becomes 1000.
                            var drivingDate = calcDate < cappedDrivingDate ? cappedDrivingDate : calcDate;

                            // An unset early finish stays int.MaxValue. Only a real finish is
                            // capped at the project finish.
                            if (earlyFinish != int.MaxValue)
                            {
                                earlyFinish = projectFinish < earlyFinish ? projectFinish : earlyFinish;
                            }

                            issueDate = refDate;
                            i0Date = calcDate;
                            i1Date = drivingDate;
                            isDissolved = false;
                            isExempt = false;
                        }
                        else
                        {
                            int refDate;

                            if (isFinishRel)
                            {
                                refDate = outputs.forwardPass.actRemEarlyFinishes.rawArrayUnsafe[relatedAct.id];
                            }
                            else if (relatedAct.actualStartR < int.MaxValue)
                            {
                                // For a start-based type with an actual start, the reference date
                                // is the later of the clamped actual start and the logical early
                                // start.
                                var logicalStart = outputs.forwardPass.actLogicalEarlyStarts.rawArrayUnsafe[relatedAct.id];
                                refDate = relatedActualStart < logicalStart ? logicalStart : relatedActualStart;
                            }
                            else
                            {
                                refDate = outputs.forwardPass.actRemEarlyStarts.rawArrayUnsafe[relatedAct.id];
                            }

                            var refWt = lagCalendar.ToWorkingTime(refDate);
                            // Adding the negative lag in working time moves the start before the
                            // reference date. For example, a reference working time of 100 and a
                            // lag of -30 put the start at working time 70.
                            var lagStart = lagCalendar.ToRealTimeStartForPotentialNegative(refWt + lag);

                            if (!hasActual)
                            {
                                var refFinish = lagCalendar.ToRealTimeFinishForPotentialNegative(refWt);
                                // The lag's finish is the reference date as a working finish, but
                                // no earlier than the previous run's date.
                                var lagFinish = prevRunDate < refFinish ? refFinish : prevRunDate;

                                if (lagStart < inputs.dataDate || lagFinish == inputs.dataDate)
                                {
                                    // A start that has already passed, or a finish that falls
                                    // exactly on the data date, is recorded, floored at 0.
                                    // Otherwise no start is set yet.
                                    earlyStart = 0 < lagStart ? lagStart : 0;
                                }
                                else
                                {
                                    earlyStart = int.MaxValue;
                                }

                                earlyFinish = lagFinish <= inputs.dataDate ? lagFinish : int.MaxValue;

                                // Once the finish has been reached there is nothing left. If only
                                // the start has passed, the remainder is the working time from the
                                // data date to the reference date. Otherwise the whole span is
                                // remaining.
                                if (lagFinish <= inputs.dataDate)
                                {
                                    remainingLag = 0;
                                    i0Date = earlyStart;
                                }
                                else if (lagStart < inputs.dataDate)
                                {
                                    var dataDateWt = lagCalendar.ToWorkingTime(inputs.dataDate);
                                    remainingLag = refWt - dataDateWt;
                                    i0Date = lagCalendar.ToRealTimeStart(dataDateWt);
                                }
                                else
                                {
                                    // Since the lag is negative here, negating it gives a positive
                                    // remainder. For example, a lag of -30 leaves 30.
                                    remainingLag = -lag;
                                    i0Date = lagStart;
                                }

                                i1Date = refDate < lagFinish ? lagFinish : refDate;
                                isDissolved = false;
                                isExempt = true;
                            }
                            else if (inputs.dataDate < refDate)
                            {
                                earlyStart = int.MaxValue;
                                earlyFinish = int.MaxValue;
                                remainingLag = 0;
                                i0Date = refDate;
                                i1Date = refDate;
                                isDissolved = true;
                                isExempt = false;
                            }
                            else if (prevActualFinish < int.MaxValue)
                            {
                                earlyStart = prevActualStart;
                                earlyFinish = prevActualFinish;
                                remainingLag = 0;
                                i0Date = refDate;
                                i1Date = refDate;
                                isDissolved = false;
                                isExempt = true;
                            }
                            else if ((prevVirtAct.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt & 64) != 0)
                            {
                                earlyStart = refDate;
                                earlyFinish = refDate;
                                remainingLag = 0;
                                i0Date = refDate;
                                i1Date = refDate;
                                isDissolved = false;
                                isExempt = false;
                            }
                            else
                            {
                                var refFinish = lagCalendar.ToRealTimeFinishForPotentialNegative(refWt);
                                var lagFinish = prevRunDate < refFinish ? refFinish : prevRunDate;
                                earlyStart = 0 < lagStart ? lagStart : 0;
                                earlyFinish = lagFinish;
                                remainingLag = 0;
                                i0Date = refDate;
                                i1Date = refDate < lagFinish ? lagFinish : refDate;
                                isDissolved = false;
                                isExempt = true;
                            }

                            issueDate = int.MinValue;
                        }

                        // The virtual lag activity uses the lag calendar, holds the remaining lag
                        // as its remaining duration, and stores the computed early start and
                        // finish in the actual start and finish fields.
                        var virtAct = new ActivityInputs(-1, relatedCalendarId, 0, 0, 0, remainingLag, earlyStart, earlyFinish, 0);
                        // Setting the sign bit marks this entry as a lag activity. A later run
                        // relies on this at the check on the previous run's activity before
                        // reusing its lag values.
                        virtAct.exists_activityConstraint = virtAct.exists_activityConstraint | int.MinValue;
                        var flags = virtAct.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt;
                        // The dissolved flag is bit 64 and the exempt flag is bit 128. Each is set
                        // or cleared without touching the other bits of the byte.
                        virtAct.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt = (byte)(isDissolved ? flags | 64 : flags & 191);
                        flags = virtAct.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt;
                        virtAct.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt = (byte)(isExempt ? flags | 128 : flags & 127);
                        virtActWithDates = new Tuple<ActivityInputs, int, int, int>(virtAct, issueDate, i0Date, i1Date);
                    }
                    break;
                }
                case 2:
                {
                    var activityIndex = virtActDesc.kindAndSource & 16777215;
                    var activity = inputs.activities.rawArrayUnsafe[activityIndex];
                    // The label names the source activity index. It is passed along with the date
                    // below.
                    var msg = PrintfModule.PrintFormatToStringThen<string>(new PrintfFormat<string, Unit, string, string, int>("vAct for constraint on act %P()", new object[] { activityIndex }, null));
                    // The low three bits minus one give the constraint kind, and the bits above
                    // them, without the sign bit, give the date. For example, the value (1000 <<
                    // 3) | 2 yields kind 1 and date 1000.
                    var constraintKind = (activity.exists_activityConstraint & 7) - 1;
                    var constraintDate = (activity.exists_activityConstraint & int.MaxValue) >> 3;
                    int date;

                    // For kinds 0 and 1 on a started activity, the constraint date is pulled back
                    // to the data date. For example, a constraint date of 1000 with a data date of
                    // 800 gives 800.
                    if ((constraintKind == 0 || constraintKind == 1) && activity.actualStartR < int.MaxValue)
                    {
                        date = constraintDate < inputs.dataDate ? constraintDate : inputs.dataDate;
                    }
                    else
                    {
                        date = constraintDate;
                    }

                    // The chosen date, the previous run, the fallback inputs, this position and
                    // the label go to createDatedVirtualActivity, whose tuple fills the four
                    // arrays like the other kinds.
                    virtActWithDates = createDatedVirtualActivity<TInputsExt, TOutputsExt, TInputsExt2, string>(unifiedSchedule, inputs, prev, defaultActInput, virtActIdx, date, msg);
                    break;
                }
                case 3:
                {
                    var activityIndex = virtActDesc.kindAndSource & 16777215;
                    var option = UtilFs.General.tryFindValue<int, ExternalEarlyStartDate>(inputs.activityExternalEarlyStarts, activityIndex);
                    int date;

                    if (option.IsNone)
                    {
                        // With no external early start stored for the activity, the date falls
                        // back to 0. The driving check in the second loop uses the same fallback.
                        date = 0;
                    }
                    else
                    {
                        date = option.Item.Date;
                    }

                    virtActWithDates = createDatedVirtualActivity<TInputsExt, TOutputsExt, TInputsExt2, string>(unifiedSchedule, inputs, prev, defaultActInput, virtActIdx, date, PrintfModule.PrintFormatToStringThen<string>(new PrintfFormat<string, Unit, string, string, int>("vAct for external early start on act %P()", new object[] { activityIndex }, null)));
                    break;
                }
                case 4:
                {
                    var activityIndex = virtActDesc.kindAndSource & 16777215;
                    var option = UtilFs.General.tryFindValue<int, ValueTuple<int, int>>(inputs.activitySuspendResumeDates, activityIndex);
                    int date;

                    // The second item of the suspend and resume pair is the resume date. A missing
                    // pair, or one whose resume date is int.MinValue, gives date 0.
                    if (option.IsSome && option.Item.Item2 != int.MinValue)
                    {
                        date = option.Item.Item2;
                    }
                    else
                    {
                        date = 0;
                    }

                    virtActWithDates = createDatedVirtualActivity<TInputsExt, TOutputsExt, TInputsExt2, string>(unifiedSchedule, inputs, prev, defaultActInput, virtActIdx, date, PrintfModule.PrintFormatToStringThen<string>(new PrintfFormat<string, Unit, string, string, int>("vAct for resume date on act %P()", new object[] { activityIndex }, null)));
                    break;
                }
                default:
                    throw new Exception("impossible");
            }

            // All four parallel arrays are written at virtActIdx, so virtual activity positions line up
            // with the issue, i0 and i1 arrays.
            virtActs[virtActIdx] = virtActWithDates.Item1;
            virtActIssues.rawArrayUnsafe[virtActIdx] = virtActWithDates.Item2;
            virtActI0s.rawArrayUnsafe[virtActIdx] = virtActWithDates.Item3;
            virtActI1s.rawArrayUnsafe[virtActIdx] = virtActWithDates.Item4;
        }

        // The virtual forward pass reuses the real project finish together with the three date
        // arrays filled above.
        var virtualForwardPass = new VirtualForwardPassOutputs(outputs.forwardPass.projectFinish, virtActIssues, virtActI0s, virtActI1s);
        // One driving flag is kept per virtual relationship, sized by relationshipCount, while the
        // loop runs over the relationship array's length.
        var driving = new TypedIndexArray<bool>(new bool[virtualNetwork.relationshipCount]);
        var rels = virtualNetwork.relationships;

        for (var virtRelIdx = 0; virtRelIdx < rels.rawArrayUnsafe.Length; virtRelIdx++)
        {
            var rel = rels.rawArrayUnsafe[virtRelIdx];

            // A non-negative sourceRelationship maps the virtual relationship onto a real one, and its driving
            // flag comes from the backward pass. Otherwise the source is a constraint, external
            // start or resume virtual activity, and the flag is worked out here.
            if (rel.sourceRelationship >= 0)
            {
                driving.rawArrayUnsafe[virtRelIdx] = outputs.backwardPass.relIsDriving.rawArrayUnsafe[rel.sourceRelationship];
            }
            else
            {
                // The successor's low 24 bits are read as the real activity index. The
                // predecessor's kind chooses which date is compared.
                var sourceDesc = virtualNetwork.activities.rawArrayUnsafe[rel.successor];
                var sourceIndex = sourceDesc.kindAndSource & 16777215;
                var activity = inputs.activities.rawArrayUnsafe[sourceIndex];
                var processedCalendar = inputs.calendars.rawArrayUnsafe[activity.calendarId];
                var targetDesc = virtualNetwork.activities.rawArrayUnsafe[rel.predecessor];
                bool isDriving;

                // Subtracting 2 maps kinds 2, 3 and 4 to constraint, external early start and
                // resume. A real-activity or lag kind here throws.
                switch ((targetDesc.kindAndSource >> 24) - 2)
                {
                    case 0:
                    {
                        // The constraint date is decoded the same way as for the constraint
                        // virtual activity above, but without the clamp to the data date.
                        var constraintDate = (activity.exists_activityConstraint & int.MaxValue) >> 3;

                        // relationshipType values below 2 are checked against the activity's start, and others
                        // against its finish. The relationship drives when the date leaves no
                        // working minutes before that start or finish, actual if present, else the
                        // early date.
                        if ((int)rel.relationshipType < 2)
                        {
                            if (activity.actualStartR < int.MaxValue)
                            {
                                isDriving = processedCalendar.GetWorkingMinutesBetween(constraintDate, activity.actualStartR) <= 0;
                            }
                            else
                            {
                                isDriving = processedCalendar.GetWorkingMinutesBetween(constraintDate, outputs.forwardPass.actRemEarlyStarts.rawArrayUnsafe[activity.id]) <= 0;
                            }
                        }
                        else if (activity.actualFinishR < int.MaxValue)
                        {
                            isDriving = processedCalendar.GetWorkingMinutesBetween(constraintDate, activity.actualFinishR) <= 0;
                        }
                        else
                        {
                            isDriving = processedCalendar.GetWorkingMinutesBetween(constraintDate, outputs.forwardPass.actRemEarlyFinishes.rawArrayUnsafe[activity.id]) <= 0;
                        }
                        break;
                    }
                    case 1:
                    {
                        // The same 0 fallback as in case 3 above keeps the driving test consistent
                        // with the date the virtual activity received.
                        var option = UtilFs.General.tryFindValue<int, ExternalEarlyStartDate>(inputs.activityExternalEarlyStarts, sourceIndex);
                        var date = option.IsNone ? 0 : option.Item.Date;

                        if (activity.actualStartR < int.MaxValue)
                        {
                            isDriving = processedCalendar.GetWorkingMinutesBetween(date, activity.actualStartR) <= 0;
                        }
                        else
                        {
                            isDriving = processedCalendar.GetWorkingMinutesBetween(date, outputs.forwardPass.actRemEarlyStarts.rawArrayUnsafe[activity.id]) <= 0;
                        }
                        break;
                    }
                    case 2:
                    {
                        var option = UtilFs.General.tryFindValue<int, ValueTuple<int, int>>(inputs.activitySuspendResumeDates, sourceIndex);
                        // The same resume-date fallback as in case 4 above applies.
                        var date = option.IsSome && option.Item.Item2 != int.MinValue ? option.Item.Item2 : 0;

                        // The relationship drives when no working minutes separate the resume date
                        // from the actual start or, failing that, from the remaining early start.
                        if (activity.actualStartR < int.MaxValue)
                        {
                            isDriving = processedCalendar.GetWorkingMinutesBetween(date, activity.actualStartR) <= 0;
                        }
                        else
                        {
                            isDriving = processedCalendar.GetWorkingMinutesBetween(date, outputs.forwardPass.actRemEarlyStarts.rawArrayUnsafe[activity.id]) <= 0;
                        }
                        break;
                    }
                    default:
                        throw new Exception("impossible");
                }

                driving.rawArrayUnsafe[virtRelIdx] = isDriving;
            }
        }

        var virtualBackwardPass = new VirtualBackwardPassOutputs(driving);

        // The returned record carries this run's data date, which becomes the previous-run input
        // on the next call.
        return new VirtualScheduleInputsOutputs(
            inputs.dataDate,
            virtualNetworkSnapshot,
            new VirtualActivities(virtActs),
            TIArray.copy(inputs.calendars),
            TIArray.copy(inputs.lags),
            virtualForwardPass,
            virtualBackwardPass,
            inputs.ignoreRetainedLogicForStartToStart);
    }
}
