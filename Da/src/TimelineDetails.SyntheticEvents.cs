/*
 * Turns three kinds of synthetic schedule event into details for a timeline node: a calendar
 * reassignment, an improperly changed actual finish and a changed forecast remaining duration.
 * Each builder casts the event to the case it expects, looks up the activity view, and returns a
 * details object with callout geometry. That geometry is empty when no activity geometry lookup is
 * supplied. The calendar builder also produces a flat tree of list items comparing the old and new
 * calendars' standard week and dated exceptions. It uses a diff buffer and index lists that live
 * outside these methods. The duration builder converts minute values to hours and work days using
 * the activity calendar's hours per day.
 */
using System;
using System.Collections.Generic;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Controls;
using Da.Shared;
using static Da.Arrows.Core;
using Annotations;
using Trees;
using Customization;

namespace Da
{
    public static partial class TimelineDetails
    {
        /// <summary>
        /// Builds a tree with a root, a Standard Week header holding one row per weekday, and an
        /// Exceptions header holding Removed, Added, Updated and Unchanged groups. matchValue must
        /// be the calendar-reassigned case, or the cast throws InvalidCastException. Headers whose
        /// counts are known only after their children are built start as null placeholders and are
        /// replaced in place later.
        /// </summary>
        internal static ITimelineNodeDetails createCalendarReassignedDetails(ScheduleElementViews views, PartitionedDataset partitioned, Guid annotationSetId, NetworkRenderInputs rendering, CustomizedDiff diff, double calloutBarScalar, FSharpValueOption<Dictionary<int, ActivityGeometry>> activityGeometryLookup, int calloutId, AnnotatedSyntheticEvent matchValue, Unit unitVar)
        {
            var ev = ((AnnotatedSyntheticEvent.AnnotatedCalendarReassigned)matchValue).item.@event;
            // The event holds indices into the before and after calendar version arrays. Each
            // version then points at a processed calendar, whose source calendar carries the
            // shifts and exceptions compared below.
            Types.UnifiedCalendarVersion oldCalendarVersion = diff.before.calendarVersions.rawArrayUnsafe[ev.oldCalendar];
            Types.UnifiedCalendarVersion newCalendarVersion = diff.after.calendarVersions.rawArrayUnsafe[ev.newCalendar];

            Drarotro.Calendar oldCalendar = partitioned.scheduleData.unifiedSchedule.calendars.processedCalendars.rawArrayUnsafe[oldCalendarVersion.calendarIdx].SourceCalendar;
            Drarotro.Calendar newCalendar = partitioned.scheduleData.unifiedSchedule.calendars.processedCalendars.rawArrayUnsafe[newCalendarVersion.calendarIdx].SourceCalendar;

            var items = new List<SuperListBoxItem>();
            int wdExceptionsAddedCount = 0;
            int wdExceptionsRemovedCount = 0;
            int wdExceptionsRevisedCount = 0;

            var rootActivity = new NetworkRevisionDetailActivityDataContext(views.activities.GetActivityView(FSharpValueOption<int>.NewValueSome(ev.activity)), IconMode.DefaultIcons, Drarotro.RelationshipType.FinishToStart);
            var data = new CalendarAssigmentRevisedRootNodeDataContext(rootActivity, oldCalendarVersion.calendarName, newCalendarVersion.calendarName);
            // Each item's id is its own index in the list, so children refer to their parent by
            // position; read items.Count before every Add.
            int rootItemIdx = items.Count;
            // The root has no parent; every header below points back to rootItemIdx.
            items.Add(new SuperListBoxItem(rootItemIdx, data, null, 0, false, false, false, false, false));
            int standardWeekItemIdx = items.Count;
            // Placeholder with no data and no parent, overwritten after the loop once the count of
            // changed weekdays is known.
            items.Add(new SuperListBoxItem(standardWeekItemIdx, null, null, 0, false, false, false, false, false));

            // Index 0 to 6 is used alike for StandardShifts and AbbreviatedDayNames, so each row's
            // label matches its shifts. With the .NET day order this begins at Sunday, the same
            // base that (int)DayOfWeek gives in the exception loops.
            for (int dayOfWeek = 0; dayOfWeek < 7; dayOfWeek++)
            {
                Drarotro.WorkShift[] oldShifts = oldCalendar.StandardShifts[dayOfWeek];
                Drarotro.WorkShift[] newShifts = newCalendar.StandardShifts[dayOfWeek];
                // Labels come from the current culture, so they vary with the user's locale.
                string dayName = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[dayOfWeek];
                createItemsForCalendarDay(true, oldShifts, FSharpValueOption<string>.ValueNone, newShifts, FSharpValueOption<string>.ValueNone, dayName, 20d, standardWeekItemIdx, 40d, items);
                // A weekday counts as changed when calendarDiffBuf is non-empty right after the
                // call above. The tests below then sort it by which side has no shifts.
                if (calendarDiffBuf.Count > 0)
                {
                    // Example: old shifts present and new none counts as removed; old none and new
                    // some counts as added; shifts on both sides count as revised.
                    if (newShifts.Length == 0)
                        wdExceptionsRemovedCount = wdExceptionsRemovedCount + 1;
                    else if (oldShifts.Length == 0)
                        wdExceptionsAddedCount = wdExceptionsAddedCount + 1;
                    else
                        wdExceptionsRevisedCount = wdExceptionsRevisedCount + 1;
                }
            }

            // Example: 1 added, 0 removed and 2 revised give 3, so the text reads "3 week days
            // edited".
            int wdDiffsCount = wdExceptionsAddedCount + wdExceptionsRemovedCount + wdExceptionsRevisedCount;
            string text =
                wdDiffsCount == 0 ? "no changes"
                : wdDiffsCount == 1 ? "one week day edited"
                : $"{wdDiffsCount} week days edited";

            // The header is marked as changed only when at least one weekday differs, and its
            // single label carries the summary text.
            var standardWeekLabel = new CalendarDiffLabeledShiftsDataContext("Standard Week", false, 89d, wdDiffsCount > 0, SeqModule.Singleton(new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, text)), false, 20d, true);
            // Replaces the placeholder in place, keeping its index so the children already linked
            // to standardWeekItemIdx stay attached.
            items[standardWeekItemIdx] = new SuperListBoxItem(standardWeekItemIdx, standardWeekLabel, rootItemIdx, 3, false, false, false, wdDiffsCount == 0, false);

            // handle exceptions

            removedExceptionIdxs.Clear();
            // These lists are cleared so indices from an earlier call don't mix into this
            // comparison.
            addedExceptionIdxs.Clear();
            retainedExceptionIdxPairs.Clear();
            unchangedExceptionAfterIdxs.Clear();

            Drarotro.CalendarException[] oldExceptions = oldCalendar.Exceptions;
            Drarotro.CalendarException[] newExceptions = newCalendar.Exceptions;

            // Walks both exception arrays in step by date, like a merge. It pairs the right
            // entries only if each array is sorted ascending by Date.
            int oldExceptionIdx = 0;
            int newExceptionIdx = 0;
            while (oldExceptionIdx < oldExceptions.Length || newExceptionIdx < newExceptions.Length)
            {
                // An exhausted side reads as DateTime.MaxValue, so every entry left on the other
                // side falls into removed or added until both ends are reached.
                DateTime oldDate = oldExceptionIdx < oldExceptions.Length ? oldExceptions[oldExceptionIdx].Date : DateTime.MaxValue;
                DateTime newDate = newExceptionIdx < newExceptions.Length ? newExceptions[newExceptionIdx].Date : DateTime.MaxValue;

                if (DateTime.Compare(oldDate, newDate) < 0)
                {
                    removedExceptionIdxs.Add(oldExceptionIdx);
                    oldExceptionIdx = oldExceptionIdx + 1;
                }
                else if (DateTime.Compare(newDate, oldDate) < 0)
                {
                    addedExceptionIdxs.Add(newExceptionIdx);
                    newExceptionIdx = newExceptionIdx + 1;
                }
                else
                {
                    // Same date on both sides means the exception was kept, and its shifts are
                    // compared later. Example: old dates d1, d3 and new d3, d4 give removed old 0,
                    // then the pair (1, 0), then added new 1.
                    retainedExceptionIdxPairs.Add((oldExceptionIdx, newExceptionIdx));
                    oldExceptionIdx = oldExceptionIdx + 1;
                    newExceptionIdx = newExceptionIdx + 1;
                }
            }

            int exceptionsHeaderItemIdx = items.Count;
            // Placeholder for the Exceptions header, filled in at the end once the removed, added
            // and updated totals are known.
            items.Add(new SuperListBoxItem(exceptionsHeaderItemIdx, null, null, 0, false, false, false, false, false));

            CalendarDiffShiftLabel removedDayLabel =
                removedExceptionIdxs.Count == 0
                    ? new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, "none")
                    : new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, $"{removedExceptionIdxs.Count} exceptions removed");

            var removedDatacontext = new CalendarDiffLabeledShiftsDataContext("Removed", false, 62d, removedExceptionIdxs.Count > 0, SeqModule.Singleton(removedDayLabel), false, 40d, removedExceptionIdxs.Count > 0);
            int removedParentIdx = items.Count;
            // The Removed group hangs under the Exceptions header whether or not it has children,
            // so the tree always shows all four groups.
            items.Add(new SuperListBoxItem(removedParentIdx, removedDatacontext, exceptionsHeaderItemIdx, 3, false, false, false, removedExceptionIdxs.Count == 0, false));

            foreach (int removedIdx in removedExceptionIdxs)
            {
                Drarotro.CalendarException removedException = oldExceptions[removedIdx];
                string dateString = removedException.Date.ToString("ddd, d-MMM-yy");
                // The old exception's shifts are set beside the new calendar's standard shifts for
                // the same weekday, tagged "(std.)".
                createItemsForCalendarDay(true, removedException.Shifts, FSharpValueOption<string>.ValueNone, newCalendar.StandardShifts[(int)removedException.Date.DayOfWeek], FSharpValueOption<string>.NewValueSome("(std.)"), dateString, 88d, removedParentIdx, 60d, items);
            }

            CalendarDiffShiftLabel addedDayLabel =
                addedExceptionIdxs.Count == 0
                    ? new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, "none")
                    : new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, $"{addedExceptionIdxs.Count} exceptions added");

            var addedDaysDisplayData = new CalendarDiffLabeledShiftsDataContext("Added", false, 62d, addedExceptionIdxs.Count > 0, SeqModule.Singleton(addedDayLabel), false, 40d, addedExceptionIdxs.Count > 0);
            int addedParentIdx = items.Count;
            items.Add(new SuperListBoxItem(addedParentIdx, addedDaysDisplayData, exceptionsHeaderItemIdx, 3, false, false, false, addedExceptionIdxs.Count == 0, false));

            foreach (int addedIdx in addedExceptionIdxs)
            {
                Drarotro.CalendarException addedException = newExceptions[addedIdx];
                string dateString = addedException.Date.ToString("ddd, d-MMM-yy");
                // The mirror of the removed case: the old calendar's standard shifts for that
                // weekday, tagged "(std.)", are set beside the added exception's shifts.
                createItemsForCalendarDay(true, oldCalendar.StandardShifts[(int)addedException.Date.DayOfWeek], FSharpValueOption<string>.NewValueSome("(std.)"), addedException.Shifts, FSharpValueOption<string>.ValueNone, dateString, 88d, addedParentIdx, 60d, items);
            }

            int updatedCount = 0;
            int unchangedCount = 0;
            int retainedExceptionsUpdatedParentIdx = items.Count;
            // Placeholder for the Updated group, because updatedCount is known only after every
            // kept pair has been compared.
            items.Add(new SuperListBoxItem(retainedExceptionsUpdatedParentIdx, null, null, 0, false, false, false, false, false));

            foreach (var (oldIdx, newIdx) in retainedExceptionIdxPairs)
            {
                // Cleared for each pair so diffShifts starts from an empty buffer and the Count
                // test reflects only this pair.
                calendarDiffBuf.Clear();
                Drarotro.WorkShift[] oldShifts = oldExceptions[oldIdx].Shifts;
                Drarotro.WorkShift[] newShifts = newExceptions[newIdx].Shifts;

                diffShifts(oldShifts, newShifts, calendarDiffBuf);

                // An empty diff means identical shifts. Only the new index is kept, because
                // unchanged rows show the same shifts on both sides.
                if (calendarDiffBuf.Count == 0)
                {
                    unchangedCount = unchangedCount + 1;
                    unchangedExceptionAfterIdxs.Add(newIdx);
                }
                else
                {
                    updatedCount = updatedCount + 1;
                    // A changed pair gets a row under Updated, labelled with the old exception's
                    // date; a pair's two dates are equal.
                    createItemsForCalendarDay(false, oldShifts, FSharpValueOption<string>.ValueNone, newShifts, FSharpValueOption<string>.ValueNone, oldExceptions[oldIdx].Date.ToString("ddd, d-MMM-yy"), 88d, retainedExceptionsUpdatedParentIdx, 60d, items);
                }
            }

            CalendarDiffShiftLabel updatedText =
                updatedCount == 0
                    ? new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, "none")
                    : new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, $"{updatedCount} exceptions updated");

            var updatedDatacontext = new CalendarDiffLabeledShiftsDataContext("Updated", false, 62d, updatedCount > 0, SeqModule.Singleton(updatedText), false, 40d, updatedCount > 0);
            // Replaces the placeholder at the same index, keeping the Updated rows already linked
            // to retainedExceptionsUpdatedParentIdx attached.
            items[retainedExceptionsUpdatedParentIdx] = new SuperListBoxItem(retainedExceptionsUpdatedParentIdx, updatedDatacontext, exceptionsHeaderItemIdx, 3, false, false, false, updatedCount == 0, false);

            CalendarDiffShiftLabel unchangedText =
                unchangedCount == 0
                    ? new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, "none")
                    : new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, $"{unchangedCount} exceptions unchanged");

            // Unlike the other groups, the Unchanged header is never marked as changed. Its eighth
            // constructor flag is always true, where other headers set it only when they have
            // nothing changed.
            var unchangedDatacontext = new CalendarDiffLabeledShiftsDataContext("Unchanged", false, 62d, false, SeqModule.Singleton(unchangedText), false, 40d, unchangedCount > 0);
            int unchangedParentIdx = items.Count;
            items.Add(new SuperListBoxItem(unchangedParentIdx, unchangedDatacontext, exceptionsHeaderItemIdx, 3, false, false, false, true, false));

            // Emptied before the unchanged rows so no diff from the last updated pair stays in the
            // buffer.
            calendarDiffBuf.Clear();
            foreach (int newIdx in unchangedExceptionAfterIdxs)
            {
                Drarotro.CalendarException unchangedException = newExceptions[newIdx];
                // The same shift array is passed as both old and new, so each row shows the
                // exception unchanged.
                createItemsForCalendarDay(false, unchangedException.Shifts, FSharpValueOption<string>.ValueNone, unchangedException.Shifts, FSharpValueOption<string>.ValueNone, unchangedException.Date.ToString("ddd, d-MMM-yy"), 88d, unchangedParentIdx, 60d, items);
            }

            // Unchanged exceptions are left out of the edited total. Example: 1 removed, 0 added
            // and 2 updated give "3 exceptions edited".
            int editedExceptionCount = removedExceptionIdxs.Count + addedExceptionIdxs.Count + updatedCount;
            string exceptionsChangedSummary =
                editedExceptionCount == 0 ? "no changes"
                : editedExceptionCount == 1 ? "one exception edited"
                : $"{editedExceptionCount} exceptions edited";
            var exceptionsDatacontext = new CalendarDiffLabeledShiftsDataContext("Exceptions", false, 89d, editedExceptionCount > 0, SeqModule.Singleton(new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, exceptionsChangedSummary)), false, 20d, editedExceptionCount > 0);
            // The finished Exceptions header attaches to the root, next to the Standard Week
            // header.
            items[exceptionsHeaderItemIdx] = new SuperListBoxItem(exceptionsHeaderItemIdx, exceptionsDatacontext, rootItemIdx, 3, false, false, false, editedExceptionCount == 0, false);

            string calloutText = string.Concat("Assigned Calendar: ", data.eei, " → ", data.eej);

            // Geometry is looked up only when the lookup is present. The activity must then be in
            // the dictionary, or the indexer throws KeyNotFoundException.
            GeometryCalloutData callout =
                activityGeometryLookup.IsSome
                    ? getSimpleActivityCalloutData(rendering, annotationSetId, calloutId, activityGeometryLookup.Item[ev.activity].bar, calloutBarScalar, rootActivity.edu, calloutText)
                    : GeometryCalloutDataModule.empty;

            // The weekday counts and the exception counts go out separately next to the item list.
            // The added and removed exception totals are read from the index lists.
            return new CalendarAssignmentRevisedDetails(data.eeh, data.eei, data.eej, wdExceptionsAddedCount, wdExceptionsRemovedCount, wdExceptionsRevisedCount, addedExceptionIdxs.Count, removedExceptionIdxs.Count, updatedCount, items, callout);
        }

        /// <summary>
        /// Builds details for an actual finish that changed improperly; matchValue must be that
        /// event case, or the cast throws. The beforeDate and afterDate arguments are passed into
        /// the description together with the values derived from the event.
        /// </summary>
        internal static ITimelineNodeDetails createActualFinishChangedDetails(ScheduleElementViews views, Guid annotationSetId, NetworkRenderInputs rendering, DateTime baseDate, DateTime beforeDate, DateTime afterDate, double calloutBarScalar, FSharpValueOption<Dictionary<int, ActivityGeometry>> activityGeometryLookup, int calloutId, AnnotatedSyntheticEvent matchValue, Unit unitVar)
        {
            var ev = ((AnnotatedSyntheticEvent.AnnotatedActualFinishImproperlyChanged)matchValue).item.@event;
            var activityData = new NetworkRevisionDetailActivityDataContext(views.activities.GetActivityView(FSharpValueOption<int>.NewValueSome(ev.activity)), IconMode.DefaultIcons, Drarotro.RelationshipType.FinishToStart);

            // The event holds minute offsets from baseDate; an absent offset becomes null and is
            // shown as "N/A".
            DateTime? beforeValue = ev.before.IsSome ? baseDate.AddMinutes(ev.before.Value) : (DateTime?)null;
            // Example: an offset of 90 gives baseDate plus 1 h 30 min.
            DateTime? afterValue = ev.after.IsSome ? baseDate.AddMinutes(ev.after.Value) : (DateTime?)null;
            var description = new ActualDateImproperlyChangedDescription(false, beforeValue, afterValue, beforeDate, afterDate);

            // DateTime.ToString() without a format uses the current culture, so the callout text
            // varies with the locale.
            string before = description.beforeDate.HasValue ? description.beforeDate.Value.ToString() : "N/A";
            string after = description.afterDate.HasValue ? description.afterDate.Value.ToString() : "N/A";
            string calloutText = string.Concat("Actual Finish: ", before, " → ", after);

            GeometryCalloutData callout =
                activityGeometryLookup.IsSome
                    ? getSimpleActivityCalloutData(rendering, annotationSetId, calloutId, activityGeometryLookup.Item[ev.activity].bar, calloutBarScalar, activityData.edu, calloutText)
                    : GeometryCalloutDataModule.empty;

            return new ActualFinishRevisedDetails(activityData, description.beforeDate, description.afterDate, description, callout);
        }

        /// <summary>
        /// Builds details for a changed forecast remaining duration. Every duration in the event is
        /// in minutes and is reported both in hours and in work days of the activity's own
        /// calendar.
        /// </summary>
        internal static ITimelineNodeDetails createForecastDurationChangedDetails(ScheduleElementViews views, Guid annotationSetId, NetworkRenderInputs rendering, Drarotro.Scheduling.ScheduleInputs<Types.UnifiedCalendarVersion> inputs, int periodNum, CustomizedDiff diff, DateTime beforeDate, DateTime afterDate, double calloutBarScalar, FSharpValueOption<Dictionary<int, ActivityGeometry>> activityGeometryLookup, int calloutId, AnnotatedSyntheticEvent matchValue, Unit unitVar)
        {
            var ev = ((AnnotatedSyntheticEvent.AnnotatedForecastDurationChanged)matchValue).item.@event;
            int activityId = ev.activity;

            // The activity's calendar id picks the calendar whose conversion factors fix how many
            // minutes make a work day. Example: 8 hours per day gives 480.
            Drarotro.TimeConversionFactors conversionFactors = inputs.calendars.rawArrayUnsafe[inputs.activities.rawArrayUnsafe[activityId].calendarId].SourceCalendar.ConversionFactors;
            double minutesPerDay = conversionFactors.HoursPerDay * 60d;

            int baseRemainingDuration = diff.before.remainingDurations.rawArrayUnsafe[activityId];
            // doneDuration, the work the simulation credited, is the base value less the expected
            // (old) one. Example: base 2400 and old 960 give 1440 minutes, 3 wd at 8 hours per day.
            int doneDuration = baseRemainingDuration - ev.expected;

            var activityData = new NetworkRevisionDetailActivityDataContext(views.activities.GetActivityView(FSharpValueOption<int>.NewValueSome(activityId)), IconMode.DefaultIcons, Drarotro.RelationshipType.FinishToStart);

            // Example with 480 minutes per day: expected 960 gives 16 h and 2 wd; reported 1000
            // gives about 16.7 h and about 2.08 wd.
            double oldHours = ev.expected / 60d;
            double oldDays = ev.expected / minutesPerDay;
            double newHours = ev.reported / 60d;
            double newDays = ev.reported / minutesPerDay;

            // The "0.#" format keeps at most one decimal, so 2.083 shows as 2.1 and 2.0 shows as
            // 2.
            string calloutText = $"Rem. Duration: {oldDays.ToString("0.#")} wd ({oldHours.ToString("0.#")} h) → {newDays.ToString("0.#")} wd ({newHours.ToString("0.#")} h)";

            HashSet<int> customized = diff.customizedActivities;
            var beforeCaps = diff.before.remainingDurationCaps;
            var afterCaps = diff.after.remainingDurationCaps;
            // int.MaxValue marks an activity with no cap. Only a customized activity is judged by
            // its before cap; any other was not affected by customization.
            bool wasAffectedByCustomization =
                customized.Contains(activityId)
                    && beforeCaps.rawArrayUnsafe[activityId] < int.MaxValue;
            // The two flags never hold together. The capped-total-float flag is set only when
            // customization did not apply and the after cap is below int.MaxValue.
            bool totalFloatWasCapped = !wasAffectedByCustomization && afterCaps.rawArrayUnsafe[activityId] < int.MaxValue;

            // As in the other builders, the callout is empty without a geometry lookup, and an
            // activity missing from a present lookup throws.
            GeometryCalloutData callout =
                activityGeometryLookup.IsSome
                    ? getSimpleActivityCalloutData(rendering, annotationSetId, calloutId, activityGeometryLookup.Item[activityId].bar, calloutBarScalar, activityData.edu, calloutText)
                    : GeometryCalloutDataModule.empty;

            // Each duration is passed twice, in hours and then in work days: the base, the old
            // (expected), the new (reported), the revision and the done amount.
            return new RemainingDurationRevisedDetails(wasAffectedByCustomization, totalFloatWasCapped, periodNum,
                beforeDate,
                afterDate,
                baseRemainingDuration / 60d,
                baseRemainingDuration / minutesPerDay,
                oldHours,
                oldDays,
                newHours,
                newDays,
                ev.revision / 60d,
                ev.revision / minutesPerDay,
                doneDuration / 60d,
                doneDuration / minutesPerDay,
                activityData,
                callout);
        }
    }
}
