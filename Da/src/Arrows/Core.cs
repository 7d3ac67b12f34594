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
        // Only the three start kinds and three duration kinds are mapped; any other value throws.
        default:
          throw new Exception("impossible");
      }

      return progressArrowCategory;
    }

    internal static int fod(IEqualityComparer comp, SimulatedDataset @this, Unit unitVar)

    {
      int num = 0;
      // Each field is mixed into the running value, so reordering these lines changes every hash.
      num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<TimeSpan>(comp, @this.fso) + ((num << 6) + (num >> 2)));
      num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<UtilFs.Collections.TypedIndexArray<bool>>(comp, @this.fsn) + ((num << 6) + (num >> 2)));
      num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<VirtualScheduleInputsOutputs>(comp, @this.fsm) + ((num << 6) + (num >> 2)));
      num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<UtilFs.Collections.TypedIndexArray<PeriodVirtualScheduleInputsOutputs>>(comp, @this.fsl) + ((num << 6) + (num >> 2)));
      num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<UtilFs.Collections.TypedIndexArray<Simulation.DiffSimulation>>(comp, @this.fsk) + ((num << 6) + (num >> 2)));
      num = -1640531527 + (@this.fsj.GetHashCode(comp) + ((num << 6) + (num >> 2)));
      num = -1640531527 + (@this.fsi.GetHashCode(comp) + ((num << 6) + (num >> 2)));
      num = -1640531527 + (@this.fsh.GetHashCode(comp) + ((num << 6) + (num >> 2)));
      num = -1640531527 + (@this.fsg.GetHashCode(comp) + ((num << 6) + (num >> 2)));
      num = -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<ScheduleCaching.CustomizedDataset>(comp, @this.fsf) + ((num << 6) + (num >> 2)));
      return num;
    }

    internal static Tuple<ActivityInputs, int, int, int> foh<a, b, c, d>(Types.UnifiedSchedule<a> unifiedSchedule, ScheduleInputs<b> inputs, FSharpValueOption<Tuple<int, ScheduleInputs<c>, VirtualScheduleInputsOutputs>> prev, ActivityInputs dummy, int actVirtualId, int constraintDate, d virtActCode)
    {
      ActivityInputs activityInputs = null;
      int num = 0;
      // Tag 1 is the ValueSome case: reuse the virtual activity at actVirtualId from the earlier
      // version, along with that version's data date.
      if (prev.Tag == 1)
      {
        Tuple<int, ScheduleInputs<c>, VirtualScheduleInputsOutputs> value = prev.Value;
        VirtualScheduleInputsOutputs item = value.Item3;
        ScheduleInputs<c> item2 = value.Item2;
        VirtualActivities activities = item.activities;
        activityInputs = activities.activities[actVirtualId];
        num = item2.dataDate;
      }
      else
      {
        activityInputs = dummy;
        num = inputs.dataDate;
      }

      int num2 = 0;
      int num3 = 0;
      int actualStartRVirt;
      // A constraint on or before the data date has already passed, so the virtual start is the
      // earlier of the constraint and the actual start, and both start values match. Example:
      // constraint 100, data date 120, actual start 110 gives 100.
      if (constraintDate <= inputs.dataDate)
      {
        // 2147483647 (int.MaxValue) marks "no actual start".
        if (activityInputs.actualStartR < 2147483647)
        {
          actualStartRVirt = activityInputs.actualStartR;
          int actualStartVirt;
          if (constraintDate < actualStartRVirt)
          {
            actualStartVirt = constraintDate;
          }
          else
          {
            actualStartVirt = actualStartRVirt;
          }

          int num4 = actualStartVirt;
          num2 = num4;
          num3 = num4;
        }
        else
        {
          int num5;
          // The earlier version's data date counts as a start only if it is before the current
          // one. With no earlier version, num equals the data date, so the result is 2147483647.
          if (num < inputs.dataDate)
          {
            num5 = num;
          }
          else
          {
            num5 = 2147483647;
          }

          actualStartRVirt = num5;
          int actualStartVirt;
          if (constraintDate < actualStartRVirt)
          {
            actualStartVirt = constraintDate;
          }
          else
          {
            actualStartVirt = actualStartRVirt;
          }

          int num4 = actualStartVirt;
          num2 = num4;
          num3 = num4;
        }
      }
      else
      {
        // A constraint after the data date leaves the activity in progress, with the remaining
        // part starting at the data date.
        if (activityInputs.actualStartR < 2147483647)
        {
          num2 = activityInputs.actualStartR;
          num3 = inputs.dataDate;
        }
        else
        {
          int num6;
          if (num < inputs.dataDate)
          {
            num6 = num;
          }
          else
          {
            num6 = 2147483647;
          }

          num2 = num6;
          num3 = inputs.dataDate;
        }
      }

      int constraintDateVirt;
      if (constraintDate <= inputs.dataDate)
      {
        constraintDateVirt = constraintDate;
      }
      else
      {
        constraintDateVirt = 2147483647;
      }

      int num7 = -1, gzp = unifiedSchedule.calendars.calendar24HourId;
      int num8 = 0, num9 = 0, flags = 0;
      int num10;
      if (constraintDate <= inputs.dataDate)
      {
        num10 = 0;
      }
      else
      {
        // The remaining span to the constraint, e.g. constraint 150, data date 120 gives 30.
        num10 = constraintDate - inputs.dataDate;
      }

      activityInputs = new ActivityInputs(num7, gzp, num8, num9, flags, num10, num2, constraintDateVirt, (byte)0);
      // Sets the sign bit while keeping the other flag bits.
      activityInputs.exists_activityConstraint |= int.MinValue;
      return new Tuple<ActivityInputs, int, int, int>(activityInputs, int.MinValue, num3, constraintDate);
    }

  }
}
