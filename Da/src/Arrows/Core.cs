/*
 * Static helpers for a scheduling model that classify progress arrow kinds, hash a simulated
 * dataset field by field through a supplied comparer, and turn a constraint date into a virtual
 * activity on the 24-hour calendar. The methods share no state and need no call order, and each
 * works only from its arguments. The virtual-activity builder can reuse actual-start data from an
 * earlier schedule version passed in as an optional tuple. Without one, it falls back to a
 * caller-supplied dummy activity and the current data date.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Drarotro.Scheduling;

namespace Da.Arrows
{
  public static partial class Core
  {
    /// <summary>
    /// Maps the actual, remaining and plain arrow kinds onto one of two categories, Start or Dur.
    /// Any other value throws, so a new arrow type needs a case here.
    /// </summary>
    public static ProgressArrowCategory getArrowCategory(ProgressArrowType arrowType)
    {
      ProgressArrowCategory progressArrowCategory;
      switch (arrowType)
      {
        case ProgressArrowType.ActualStart:
        case ProgressArrowType.RemStart:
        case ProgressArrowType.Start:
          progressArrowCategory = ProgressArrowCategory.Start;
          break;
        case ProgressArrowType.ActualDur:
        case ProgressArrowType.RemDur:
        case ProgressArrowType.Dur:
          progressArrowCategory = ProgressArrowCategory.Dur;
          break;
        default:
          throw new Exception("impossible");
      }

      return progressArrowCategory;
    }

    internal static int hashSimulatedDataset(IEqualityComparer comp, SimulatedDataset @this, Unit unitVar)
    {
      // Fields are folded in a fixed order. Each step adds the field's hash to the running hash
      // shifted left by 6 and the running hash shifted right by 2, plus a constant, so reordering
      // these lines changes every result.
      int hash = 0;
      hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TimeSpan>(comp, @this.calculationTime) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<UtilFs.Collections.TypedIndexArray<bool>>(comp, @this.simulated) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<VirtualScheduleInputsOutputs>(comp, @this.lastVirtualInputsOutputs) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<UtilFs.Collections.TypedIndexArray<PeriodVirtualScheduleInputsOutputs>>(comp, @this.periodVirtualInputsOutputs) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<UtilFs.Collections.TypedIndexArray<Simulation.DiffSimulation>>(comp, @this.simulations) + ((hash << 6) + (hash >> 2)));
      // These four fields hash through their own GetHashCode overload that takes the comparer, not
      // through the generic helper.
      hash = -1640531527 + (@this.virtualNetwork.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (@this.unifiedSchedule.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (@this.parameters.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (@this.scheme.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
      hash = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<ScheduleCaching.CustomizedDataset>(comp, @this.customizedDataset) + ((hash << 6) + (hash >> 2)));
      return hash;
    }

    /// <summary>
    /// Returns the new activity, int.MinValue, i0Date and the unchanged constraint date, in that
    /// order.
    /// </summary>
    internal static Tuple<ActivityInputs, int, int, int> createDatedVirtualActivity<TInputsExt, TOutputsExt, TInputsExt2, TCode>(Types.UnifiedSchedule<TInputsExt> unifiedSchedule, ScheduleInputs<TOutputsExt> inputs, FSharpValueOption<Tuple<int, ScheduleInputs<TInputsExt2>, VirtualScheduleInputsOutputs>> prev, ActivityInputs dummy, int actVirtualId, int constraintDate, TCode virtActCode)
    {
      ActivityInputs activityInputs = null;
      int refDataDate = 0;
      // When prev has a value, reuse the virtual activity at actVirtualId from the earlier
      // version, along with that version's data date.
      if (prev.IsSome)
      {
        Tuple<int, ScheduleInputs<TInputsExt2>, VirtualScheduleInputsOutputs> value = prev.Value;
        VirtualScheduleInputsOutputs prevOutputs = value.Item3;
        ScheduleInputs<TInputsExt2> prevInputs = value.Item2;
        VirtualActivities activities = prevOutputs.activities;
        activityInputs = activities.activities[actVirtualId];
        refDataDate = prevInputs.dataDate;
      }
      else
      {
        activityInputs = dummy;
        refDataDate = inputs.dataDate;
      }

      // The dates split on whether the constraint date is at or before the data date. Example:
      // data date 100, constraint 90 and actualStartR 95 give 90 for both virtActualStart and
      // i0Date. With no actual start and no earlier version, min(90, int.MaxValue) is also 90.
      int virtActualStart = 0;
      int i0Date = 0;
      int actualStartRVirt;
      if (constraintDate <= inputs.dataDate)
      {
        // int.MaxValue marks "no actual start".
        if (activityInputs.actualStartR < int.MaxValue)
        {
          actualStartRVirt = activityInputs.actualStartR;
          int actualStartVirt;
          // Takes the earlier of the constraint date and the actual start, so a past constraint
          // never starts after the recorded start.
          if (constraintDate < actualStartRVirt)
          {
            actualStartVirt = constraintDate;
          }
          else
          {
            actualStartVirt = actualStartRVirt;
          }

          virtActualStart = actualStartVirt;
          i0Date = actualStartVirt;
        }
        else
        {
          int prevRunStart;
          // The earlier version's data date counts as a start only if it is before the current
          // one. With no earlier version, refDataDate equals the data date, so the result is
          // int.MaxValue.
          if (refDataDate < inputs.dataDate)
          {
            prevRunStart = refDataDate;
          }
          else
          {
            prevRunStart = int.MaxValue;
          }

          actualStartRVirt = prevRunStart;
          int actualStartVirt;
          if (constraintDate < actualStartRVirt)
          {
            actualStartVirt = constraintDate;
          }
          else
          {
            actualStartVirt = actualStartRVirt;
          }

          virtActualStart = actualStartVirt;
          i0Date = actualStartVirt;
        }
      }
      else
      {
        // For a future constraint, the actual start is carried over unchanged, but i0Date stays at
        // the data date.
        if (activityInputs.actualStartR < int.MaxValue)
        {
          virtActualStart = activityInputs.actualStartR;
          i0Date = inputs.dataDate;
        }
        else
        {
          int prevRunStart;
          if (refDataDate < inputs.dataDate)
          {
            prevRunStart = refDataDate;
          }
          else
          {
            prevRunStart = int.MaxValue;
          }

          virtActualStart = prevRunStart;
          i0Date = inputs.dataDate;
        }
      }

      // A future constraint date is replaced by int.MaxValue in the activity. The real date still
      // goes back to the caller as the last tuple item.
      int constraintDateVirt;
      if (constraintDate <= inputs.dataDate)
      {
        constraintDateVirt = constraintDate;
      }
      else
      {
        constraintDateVirt = int.MaxValue;
      }

      int virtActId = -1, calendar24HourId = unifiedSchedule.calendars.calendar24HourId;
      int predsOffset = 0, succsOffset = 0, existsActivityConstraint = 0;
      int remainingDuration;
      // Remaining duration covers the gap from the data date to the constraint. For example, data
      // date 100 and constraint 130 give 30, while a past or same-day constraint leaves 0.
      if (constraintDate <= inputs.dataDate)
      {
        remainingDuration = 0;
      }
      else
      {
        remainingDuration = constraintDate - inputs.dataDate;
      }

      // A fresh activity is built with id -1, zero predecessor and successor offsets and a zero
      // final byte. The activity picked above only supplied actualStartR.
      activityInputs = new ActivityInputs(virtActId, calendar24HourId, predsOffset, succsOffset, existsActivityConstraint, remainingDuration, virtActualStart, constraintDateVirt, (byte)0);
      // Sets the sign bit of the constraint field and keeps any bits the constructor already
      // placed there.
      activityInputs.exists_activityConstraint |= int.MinValue;
      return new Tuple<ActivityInputs, int, int, int>(activityInputs, int.MinValue, i0Date, constraintDate);
    }

  }
}
