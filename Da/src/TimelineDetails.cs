/*
 * Builds the detail objects shown for two kinds of timeline node. For a group of schedule
 * revisions, it picks a details type by revision kind; for network revisions it sums a four-count
 * tuple over the node's children. For a calendar edit, it builds a tree of list items comparing
 * the old and new calendar versions. It first collects the affected activities and compares the
 * seven standard week days. It then merges the date-ordered exception lists into removed, added
 * and retained exceptions, and splits the retained ones into updated and unchanged. Header items
 * are added as placeholders and overwritten once their counts are known, and the static index
 * lists and calendarDiffBuf are shared state that the calendar method clears before it fills them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Controls;
using static Da.Arrows.Core;
using Da.Shared;
using Microsoft.FSharp.Core;
using Drarotro;
using Drarotro.Scheduling;
using static Types;
using UtilFs.Collections;

namespace Da
{
    public static partial class TimelineDetails
    {
        /// <summary>
        /// Builds the summary for a group of schedule revisions, picking the details type by
        /// props.kind.Tag. matchValue must be a ScheduleRevisionGroup, or the cast throws.
        /// </summary>
        internal static ITimelineNodeDetails createScheduleRevisionGroupDetails(TimelineNode node, int periodNum, Customization.CustomizedDiff diff, TimelineNodeType matchValue, Unit unitVar)
        {
            ScheduleRevisionGroupProps props = ((TimelineNodeType.ScheduleRevisionGroup)matchValue).item;
            // NetworkRevised shares its branch with default, so any tag not listed here also yields
            // network-revised details.
            switch (props.kind.Tag)
            {
                case ScheduleRevisionKind.Tags.NetworkRevised:
                default:
                {
                    // Each child in node.cfe becomes a four-int tuple, and the tuples are folded
                    // pairwise with sumNetworkRevisedCounts. Seq.reduce throws on an empty
                    // sequence, so the node needs at least one child. Item1 to Item4 of the total
                    // become the four counts after periodNum.
                    var counts = Microsoft.FSharp.Collections.SeqModule.Reduce(FuncConvert.FromFunc<(int, int, int, int), (int, int, int, int), (int, int, int, int)>((left, right) => sumNetworkRevisedCounts(left, right)), Microsoft.FSharp.Collections.SeqModule.Map(FSharpFunc<TimelineNode, (int, int, int, int)>.FromConverter((child) => networkRevisedCounts(child)), node.cfe));
                    // Unlike the inversion branch below, this branch also passes
                    // props.numRevisions.
                    return new NetworkRevisedGroupDetails(periodNum, counts.Item1, counts.Item2, counts.Item3, counts.Item4, props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.NetworkRevisedWithInversion:
                {
                    // Follows the same map-then-reduce pattern as the network-revised branch,
                    // using the inversion-specific count and sum functions; it too needs at least
                    // one child in node.cfe.
                    var counts = Microsoft.FSharp.Collections.SeqModule.Reduce(FuncConvert.FromFunc<(int, int, int, int), (int, int, int, int), (int, int, int, int)>((left, right) => sumNetworkRevisedWithInversionCounts(left, right)), Microsoft.FSharp.Collections.SeqModule.Map(FSharpFunc<TimelineNode, (int, int, int, int)>.FromConverter((child) => networkRevisedWithInversionCounts(child)), node.cfe));
                    return new NetworkRevisedWithInversionGroupDetails(periodNum, counts.Item1, counts.Item2, counts.Item3, counts.Item4);
                }

                case ScheduleRevisionKind.Tags.CalendarDefinitionRevised:
                {
                    return new CalendarDefinitionRevisedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.CalendarAssignmentRevised:
                {
                    return new CalendarAssignmentRevisedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.ActivityTypeRevised:
                {
                    return new ActivityTypeRevisedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.ConstraintRevised:
                {
                    return new ConstraintRevisedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.ActualStartRevised:
                {
                    return new ActualStartRevisedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.ActualFinishRevised:
                {
                    return new ActualFinishRevisedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.RemainingDurationRevised:
                {
                    return new RemainingDurationRevisedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.SuspendResumeRevised:
                {
                    return new SuspendResumeRevisedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.WbsAssignmentRevised:
                {
                    return new WbsAssignmentRevisedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.ActivityNameRevised:
                {
                    return new ActivityNameRevisedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.ExternalEarlyStartRevised:
                {
                    // This is the only kind that passes data beyond the revision count: it also
                    // passes the external early starts from the after side of the diff.
                    return new ExternalEarlyStartRevisedGroupDetails(props.numRevisions, diff.after.externalEarlyStarts);
                }

                case ScheduleRevisionKind.Tags.ExternalPredecessorModified:
                {
                    return new ExternalPredecessorModifiedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.LagRevised:
                {
                    return new LagRevisedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.WbsNodeAddedOrRemoved:
                {
                    return new WbsNodeAddedOrRemovedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.WbsNodeNameRevised:
                {
                    return new WbsNodeNameRevisedGroupDetails(props.numRevisions);
                }

                case ScheduleRevisionKind.Tags.SchedulingOptionChanged:
                {
                    return new SchedulingOptionChangedGroupDetails(props.numRevisions);
                }
            }
        }

        internal static ITimelineNodeDetails createCalendarEditedDetails(Annotations.ScheduleElementViews views, PartitionedDataset partitioned, ScheduleInputs<UnifiedCalendarVersion> inputs, AnnotatedSyntheticEvent matchValue, Unit unitVar)
        {
            // The cast throws unless matchValue is an AnnotatedCalendarEdited.
            var calendarEdit = ((AnnotatedSyntheticEvent.AnnotatedCalendarEdited)matchValue).item;
            // calendarIdx is the edited calendar's index. It is matched against each activity's calendarId
            // and used to index the calendar array.
            int calendarIdx = calendarEdit.@event.calendar;
            var activityItems = new List<SuperListBoxItem>();
            var activities = inputs.activities;

            // Scans every activity by raw index, so each item's id below is the activity's
            // position in rawArrayUnsafe.
            for (int i = 0; i < activities.rawArrayUnsafe.Length; i = i + 1)
            {
                ActivityInputs activity = activities.rawArrayUnsafe[i];
                // An activity is listed only if exists_activityConstraint has its top bit set (the
                // mask int.MinValue) and its calendarId is the edited calendar. If nothing
                // matches, activityItems stays empty and a count of zero is returned.
                if ((activity.exists_activityConstraint & int.MinValue) != 0 && activity.calendarId == calendarIdx)
                {
                    // Every listed activity row uses the same icon mode and relationship type;
                    // only the activity view, looked up by index i, differs.
                    var activityDataContext = new NetworkRevisionDetailActivityDataContext(views.activities.GetActivityView(FSharpValueOption<int>.NewValueSome(i)), IconMode.SolidBackground, RelationshipType.FinishToStart);
                    var item = new SuperListBoxItem(i, activityDataContext, null, 0, false, false, false, false, false);
                    activityItems.Add(item);
                }
            }
            // Indexed by the calendar index. This supplies the name shown in the top item and the
            // name returned in the details.
            UnifiedCalendar unifiedCalendar = partitioned.scheduleData.unifiedSchedule.calendars.unifiedCalendars.rawArrayUnsafe[calendarIdx];
            // oldVersion and newVersion select the old and new calendar versions. Each version's calendarIdx then
            // selects the calendar that holds the shifts.
            UnifiedCalendarVersion oldVersion = partitioned.scheduleData.unifiedSchedule.calendars.versions.rawArrayUnsafe[calendarEdit.@event.oldVersion];
            UnifiedCalendarVersion newVersion = partitioned.scheduleData.unifiedSchedule.calendars.versions.rawArrayUnsafe[calendarEdit.@event.newVersion];
            // SourceCalendar supplies both the StandardShifts per week day and the Exceptions
            // array that are compared below.
            Drarotro.Calendar oldCalendar = partitioned.scheduleData.unifiedSchedule.calendars.processedCalendars.rawArrayUnsafe[oldVersion.calendarIdx].SourceCalendar;
            Drarotro.Calendar newCalendar = partitioned.scheduleData.unifiedSchedule.calendars.processedCalendars.rawArrayUnsafe[newVersion.calendarIdx].SourceCalendar;
            var calendarItems = new List<SuperListBoxItem>();
            int workWeekAddedCount = 0;
            int workWeekRemovedCount = 0;
            int workWeekModifiedCount = 0;
            // Each item's id is taken as calendarItems.Count just before it is added, so an id
            // always equals the item's position in the list. The overwrites at those positions
            // further down depend on this.
            int calendarNameItemIdx = calendarItems.Count;
            calendarItems.Add(new SuperListBoxItem(calendarNameItemIdx, unifiedCalendar.name, null, 0, false, false, false, false, false));
            int standardWeekItemIdx = calendarItems.Count;
            // Placeholder for the standard-week header. Its label needs the edited-day count,
            // which is only known after the loop, so it is replaced at the same index below.
            calendarItems.Add(new SuperListBoxItem(standardWeekItemIdx, null, null, 0, false, false, false, false, false));
            {
                // The seven standard days use indexes 0 to 6. The exception code below indexes
                // StandardShifts with DayOfWeek cast to int, where Sunday is 0, so the two must
                // share that order.
                for (int i = 0; i < 7; i = i + 1)
                {
                    WorkShift[] oldDayShifts = oldCalendar.StandardShifts[i];
                    WorkShift[] newDayShifts = newCalendar.StandardShifts[i];
                    // The day name comes from the current culture, so the row text follows the
                    // user's locale, while the index order stays Sunday-first.
                    string dayName = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames[i];
                    createItemsForCalendarDay(true, oldDayShifts, FSharpValueOption<string>.ValueNone, newDayShifts, FSharpValueOption<string>.ValueNone, dayName, 20, standardWeekItemIdx, 40, calendarItems);
                    // A day counts as edited when calendarDiffBuf is non-empty after the call
                    // above. It is then classed as removed if the new day has no shifts, added if
                    // the old day had none, and modified otherwise. For example, a day with shifts
                    // only in the new calendar adds one to workWeekAddedCount.
                    if (calendarDiffBuf.Count > 0)
                    {
                        if (newDayShifts.Length == 0)
                        {
                            workWeekRemovedCount = workWeekRemovedCount + 1;
                        }
                        else if(oldDayShifts.Length == 0)
                        {
                            workWeekAddedCount = workWeekAddedCount + 1;
                        }
                        else
                        {
                            workWeekModifiedCount = workWeekModifiedCount + 1;
                        }
                    }
                }
            }
            int editedDayCount = workWeekAddedCount + workWeekRemovedCount + workWeekModifiedCount;
            string label;
            // The summary text is "no changes" for 0, "one week day edited" for 1, and for 3
            // edited days it reads "3 week days edited".
            if (editedDayCount == 0)
            {
                label = "no changes";
            }
            else if(editedDayCount==1)
            {
                label = "one week day edited";
            }
            else
            {
                label = $"{editedDayCount} week days edited";
            }
            var standardWeekLabel = new CalendarDiffLabeledShiftsDataContext("Standard Week", false, 89, editedDayCount > 0, Microsoft.FSharp.Collections.SeqModule.Singleton(new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, label)), false, 20, true);
            // Replaces the placeholder and links it under the calendar-name item by that item's
            // index. The eighth argument is true exactly when no day changed.
            calendarItems[standardWeekItemIdx] = new SuperListBoxItem(standardWeekItemIdx, standardWeekLabel, new int?(calendarNameItemIdx), 3, false, false, false, editedDayCount == 0, false);
            // These lists are static and reused across calls, so they are emptied before anything
            // is added. Their counts are also read for the returned details at the end of this
            // method.
            removedExceptionIdxs.Clear();
            addedExceptionIdxs.Clear();
            retainedExceptionIdxPairs.Clear();
            unchangedExceptionAfterIdxs.Clear();
            CalendarException[] oldExceptions = oldCalendar.Exceptions;
            CalendarException[] newExceptions = newCalendar.Exceptions;
            int oldIdx = 0;
            int newIdx = 0;
            // Two-pointer merge by exception date, which assumes both exception arrays are in
            // ascending date order. A side that runs out reports DateTime.MaxValue, so the other
            // side drains. For example, old dates [d1, d5] and new dates [d5, d9] give d1 as
            // removed (old 0), the pair (1, 0) as retained, and d9 as added (new 1).
            while (oldIdx < oldExceptions.Length || newIdx < newExceptions.Length)
            {
                DateTime oldDate = oldIdx < oldExceptions.Length ? (oldExceptions[oldIdx].Date) : System.DateTime.MaxValue;
                DateTime newDate = newIdx < newExceptions.Length ? (newExceptions[newIdx].Date) : System.DateTime.MaxValue;
                if (System.DateTime.Compare(oldDate, newDate) < 0)
                {
                    removedExceptionIdxs.Add(oldIdx);
                    oldIdx = oldIdx + 1;
                }
                else
                {
                    if (System.DateTime.Compare(newDate, oldDate) < 0)
                    {
                        addedExceptionIdxs.Add(newIdx);
                        newIdx = newIdx + 1;
                    }
                    else
                    {
                        // Equal dates pair the old and new exception. Whether their shifts
                        // actually differ is decided later, in the retained loop.
                        retainedExceptionIdxPairs.Add((oldIdx, newIdx));
                        oldIdx = oldIdx + 1;
                        newIdx = newIdx + 1;
                    }
                }
            }
            int standardExceptionHeaderItemIdx = calendarItems.Count;
            // Placeholder for the Exceptions header, filled in last, once removed, added and
            // updated counts are all known. The removed, added, updated and unchanged headers hang
            // under it.
            calendarItems.Add(new SuperListBoxItem(standardExceptionHeaderItemIdx, null, null, 0, false, false, false, false, false));
            string removedLabel;
            if (removedExceptionIdxs.Count == 0)
            {
                removedLabel = "none";
            }
            else
            {
                removedLabel = $"{removedExceptionIdxs.Count} exceptions removed";
            }
            var removedExceptionsLabel = new CalendarDiffLabeledShiftsDataContext("Removed", false, 62, removedExceptionIdxs.Count > 0, Microsoft.FSharp.Collections.SeqModule.Singleton(new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, removedLabel)), false, 40, removedExceptionIdxs.Count > 0);
            int removedExceptionHeaderItemIdx = calendarItems.Count;
            // Unlike the standard-week and exceptions headers, this one is created complete,
            // because the removed count is already final after the merge.
            calendarItems.Add(new SuperListBoxItem(removedExceptionHeaderItemIdx, removedExceptionsLabel, new int?(standardExceptionHeaderItemIdx), 3, false, false, false, removedExceptionIdxs.Count == 0, false));
            foreach (int oldExceptionIdx in removedExceptionIdxs)
            {
                CalendarException removedException = oldExceptions[oldExceptionIdx];
                // The date text shows an abbreviated day name, the day without padding, an
                // abbreviated month and a two-digit year.
                string dateText = removedException.Date.ToString("ddd, d-MMM-yy");
                // A removed exception date falls back to the new calendar's standard shifts for
                // that weekday. Those shifts are shown as the new side and tagged "(std.)".
                WorkShift[] standardShifts = newCalendar.StandardShifts[(int)(removedException.Date.DayOfWeek)];
                createItemsForCalendarDay(true, removedException.Shifts, FSharpValueOption<string>.ValueNone, standardShifts, FSharpValueOption<string>.NewValueSome("(std.)"), dateText, 88, removedExceptionHeaderItemIdx, 60, calendarItems);
            }
            string addedLabel;
            if (addedExceptionIdxs.Count == 0)
            {
                addedLabel = "none";
            }
            else
            {
                addedLabel = $"{addedExceptionIdxs.Count} exceptions added";
            }
            var addedExceptionsLabel = new CalendarDiffLabeledShiftsDataContext("Added", false, 62, addedExceptionIdxs.Count > 0, Microsoft.FSharp.Collections.SeqModule.Singleton(new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, addedLabel)), false, 40, addedExceptionIdxs.Count > 0);
            int addedExceptionHeaderItemIdx = calendarItems.Count;
            calendarItems.Add(new SuperListBoxItem(addedExceptionHeaderItemIdx, addedExceptionsLabel, new int?(standardExceptionHeaderItemIdx), 3, false, false, false, addedExceptionIdxs.Count == 0, false));
            foreach (int addedExceptionIdx in addedExceptionIdxs)
            {
                CalendarException addedException = newExceptions[addedExceptionIdx];
                string dateText = addedException.Date.ToString("ddd, d-MMM-yy");
                // Mirrors the removed case: the old side is the old calendar's standard shifts for
                // that weekday, tagged "(std.)", and the new side is the added exception's shifts.
                WorkShift[] standardShifts = oldCalendar.StandardShifts[(int)(addedException.Date.DayOfWeek)];
                createItemsForCalendarDay(true, standardShifts, FSharpValueOption<string>.NewValueSome("(std.)"), addedException.Shifts, FSharpValueOption<string>.ValueNone, dateText, 88, addedExceptionHeaderItemIdx, 60, calendarItems);
            }
            int calendarExceptionModifiedCount = 0;
            int calendarExceptionUnchangedCount = 0;
            int modifiedExceptionHeaderItemIdx = calendarItems.Count;
            // Placeholder for the Updated header. It is added before its child rows so it sits
            // above them, and it is replaced once the updated count is known.
            calendarItems.Add(new SuperListBoxItem(modifiedExceptionHeaderItemIdx, null, null, 0, false, false, false, false, false));
            foreach ((int retainedOldIdx, int retainedNewIdx) in retainedExceptionIdxPairs)
            {
                // diffShifts is handed the shared buffer to fill, so the buffer is cleared first.
                // This keeps each pair's result from mixing with the one before it.
                calendarDiffBuf.Clear();
                WorkShift[] oldShifts = oldExceptions[retainedOldIdx].Shifts;
                WorkShift[] newShifts = newExceptions[retainedNewIdx].Shifts;
                diffShifts(oldShifts, newShifts, calendarDiffBuf);
                if (calendarDiffBuf.Count == 0)
                {
                    calendarExceptionUnchangedCount = calendarExceptionUnchangedCount + 1;
                    // Unchanged exceptions are stored by their index in the new calendar, and the
                    // unchanged rows below read their shifts and dates from newExceptions.
                    unchangedExceptionAfterIdxs.Add(retainedNewIdx);
                }
                else
                {
                    calendarExceptionModifiedCount = calendarExceptionModifiedCount + 1;
                    string dateText = oldExceptions[retainedOldIdx].Date.ToString("ddd, d-MMM-yy");
                    // Updated rows pass false as the first argument, as the unchanged rows do,
                    // while the standard-day, removed and added rows pass true.
                    createItemsForCalendarDay(false, oldShifts, FSharpValueOption<string>.ValueNone, newShifts, FSharpValueOption<string>.ValueNone, dateText, 88, modifiedExceptionHeaderItemIdx, 60, calendarItems);
                }
            }
            string modifiedLabel;

            if (calendarExceptionModifiedCount == 0)
            {
                modifiedLabel = "none";
            }
            else
            {
                modifiedLabel = $"{calendarExceptionModifiedCount} exceptions updated";
            }
            var modifiedExceptionsLabel = new CalendarDiffLabeledShiftsDataContext("Updated", false, 62, calendarExceptionModifiedCount > 0, Microsoft.FSharp.Collections.SeqModule.Singleton(new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, modifiedLabel)), false, 40, calendarExceptionModifiedCount > 0);
            // Overwrites the placeholder at the same position, which keeps the updated rows added
            // after it as its children.
            calendarItems[modifiedExceptionHeaderItemIdx] = new SuperListBoxItem(modifiedExceptionHeaderItemIdx, modifiedExceptionsLabel, new int?(standardExceptionHeaderItemIdx), 3, false, false, false, calendarExceptionModifiedCount == 0, false);
            string unchangedLabel;

            if (calendarExceptionUnchangedCount == 0)
            {
                unchangedLabel = "none";
            }
            else
            {
                unchangedLabel = $"{calendarExceptionUnchangedCount} exceptions unchanged";
            }
            var unchangedExceptionsLabel = new CalendarDiffLabeledShiftsDataContext("Unchanged", false, 62, false, Microsoft.FSharp.Collections.SeqModule.Singleton(new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, unchangedLabel)), false, 40, calendarExceptionUnchangedCount > 0);
            int unchangedExceptionHeaderItemIdx = calendarItems.Count;
            // The Unchanged header is added after all updated rows, so this section comes last.
            // Its eighth argument is always true, and its fourth argument is false regardless of
            // count.
            calendarItems.Add(new SuperListBoxItem(unchangedExceptionHeaderItemIdx, unchangedExceptionsLabel, new int?(standardExceptionHeaderItemIdx), 3, false, false, false, true, false));
            // Clears the diff left by the last retained pair before the unchanged days are listed.
            calendarDiffBuf.Clear();
            foreach (int unchangedIdx in unchangedExceptionAfterIdxs)
            {
                WorkShift[] shifts = newExceptions[unchangedIdx].Shifts;
                string dateText = newExceptions[unchangedIdx].Date.ToString("ddd, d-MMM-yy");
                // The same shifts array is passed as both old and new, so each unchanged exception
                // is listed against itself.
                createItemsForCalendarDay(false, shifts, FSharpValueOption<string>.ValueNone, shifts, FSharpValueOption<string>.ValueNone, dateText, 88, unchangedExceptionHeaderItemIdx, 60, calendarItems);
            }
            // Unchanged exceptions are left out of the edited total. For example, 2 removed, 1
            // added and 0 updated give 3, and the label reads "3 exceptions edited".
            int editedExceptionCount = removedExceptionIdxs.Count + addedExceptionIdxs.Count + calendarExceptionModifiedCount;
            string exceptionsLabel;

            if (editedExceptionCount == 0)
            {
                exceptionsLabel = "no changes";
            }
            else if(editedExceptionCount == 1)
            {
                exceptionsLabel = "one exception edited";
            }
            else
            {
                exceptionsLabel = $"{editedExceptionCount} exceptions edited";
            }
            var exceptionsHeaderLabel = new CalendarDiffLabeledShiftsDataContext("Exceptions", false, 89, editedExceptionCount > 0, Microsoft.FSharp.Collections.SeqModule.Singleton(new CalendarDiffShiftLabel(CalendarDiffShiftLabelType.NoChange, exceptionsLabel)), false, 20, editedExceptionCount>0);
            // Fills the Exceptions header placeholder and links it under the calendar-name item,
            // next to the standard-week header.
            calendarItems[standardExceptionHeaderItemIdx] = new SuperListBoxItem(standardExceptionHeaderItemIdx, exceptionsHeaderLabel, new int?(calendarNameItemIdx), 3, false, false, false, editedExceptionCount == 0, false);
            // The returned counts come from the shared lists before any later call clears them.
            // The activity count equals the length of the activity item list passed with it.
            return new CalendarDefinitionRevisedDetails(unifiedCalendar.name, workWeekAddedCount, workWeekRemovedCount, workWeekModifiedCount, addedExceptionIdxs.Count, removedExceptionIdxs.Count, calendarExceptionModifiedCount, calendarItems, activityItems.Count, activityItems);
        }
    }
}
