/*
 * Builds and reads back per-activity time series over 2N+1 histogram columns, N being the number
 * of diffed snapshot periods: column 2k is snapshot k and column 2k+1 is the Half-Step between
 * snapshots k and k+1. columnStatuses and columnACDs evaluate every activity at every column.
 * computeActStatusHistograms and computeReportDataACD feed those values, column by column, into
 * per-activity run-length or sparse buffers, close each buffer with flushRun, and hand the buffers
 * to compressHistograms with the total word count. computeReportDataACD also sums the values
 * across activities into per-column totals, per-period changed and unchanged activity lists,
 * period totals and chart data. On the reading side, CompressedHistograms.LoadHistogram decodes
 * the packed records, and DataRepository keeps decoded lists per activity, builds table and grid
 * cells from them and hands them back when rows are hidden.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Controls;
using Da.Shared;
using Da.Views;
using Drarotro.Scheduling;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using UtilFs.Collections;
using static Drarotro.Scheduling.Calendars;

namespace Da.Report
{
    public static partial class ActivityHistograms
    {
        /// <summary>The most words compressHistograms puts in one array.</summary>
        internal const int maxBufferLength = 1 << 20;

        public partial class CompressedHistograms
        {
            /// <summary>
            /// The arrays are stored by reference, not copied. Each handle in histogramLookup names
            /// an array in buffers, with a start and a length, so the lookup and the buffers must
            /// come from the same packing.
            /// </summary>
            public CompressedHistograms(bool isCumulative, int[][] buffers, TypedIndexArray<CompressedHistogramsHandle> histogramLookup)
            {
                this.isCumulative = isCumulative;
                this.histogramLookup = histogramLookup;
                this.buffers = buffers;
            }

            /// <summary>
            /// Appends the activity's histogram to output, one value per column, reading the
            /// records encodeTimesAndValue wrote: a word with the sign bit set holds times in bits
            /// 16..30 and the value in bits 0..15, any other word is times and the next word the
            /// value. A cumulative series (addRunLengthValue) repeats the value times times; a
            /// sparse one (addSparseValue) has times zeros before the value.
            /// </summary>
            public void LoadHistogram(int actId, List<int> output)
            {
                // actId indexes the lookup directly, so it must be an activity id the histograms
                // were built for.
                CompressedHistogramsHandle handle = this.histogramLookup.rawArrayUnsafe[actId];
                // bufferIdx picks one packed array, and the whole series is read from that array,
                // so a series never spans two arrays.
                int[] buffer = this.buffers[handle.bufferIdx];
                int i = handle.start;
                // end is exclusive, so the second word of a two-word record must still lie before
                // end.
                int end = handle.start + handle.length;
                while (i < end)
                {
                    // i moves past the first word here, and the two-word form moves it once more
                    // below, so each pass of the loop consumes exactly one record.
                    int word = buffer[i++];
                    int times;
                    int value;
                    // A negative word has the sign bit set and is the one-word form. Example: the
                    // word 0x80030007 holds 3 in bits 16..30 and 7 in bits 0..15.
                    if (word < 0)
                    {
                        // On a negative int, >> is arithmetic and shifts in ones. The 0x7FFF mask
                        // drops them along with the sign bit, so 0x80030007 shifts to 0xFFFF8003
                        // and masks to times 3, which limits this form to counts up to 32767.
                        times = (word >> 16) & 0x7FFF;
                        // Only the low 16 bits are kept, so the one-word form only yields values
                        // 0..65535. Any other value must have been written in the two-word form.
                        value = word & 0xFFFF;
                    }
                    else
                    {
                        // A non-negative first word is the count itself, and the whole next word
                        // is the value, so any int value fits in this form.
                        times = word;
                        value = buffer[i++];
                    }
                    // The flag given to the constructor decides how times is read for every record
                    // of every activity in this object.
                    if (this.isCumulative)
                    {
                        // In run-length form the record holds times copies of the value: (3, 7)
                        // appends 7, 7, 7, and a times of 0 appends nothing.
                        for (int k = 0; k < times; k++)
                        {
                            output.Add(value);
                        }
                    }
                    else
                    {
                        // In sparse form times is a gap of zeros before the value: (3, 7) appends
                        // 0, 0, 0, 7 and (0, 7) appends just 7, so each record adds times + 1
                        // entries.
                        for (int k = 0; k < times; k++)
                        {
                            output.Add(0);
                        }
                        output.Add(value);
                    }
                }
            }
        }

        public partial class DataRepository
        {
            /// <summary>The code and name of each activity, by unified id (set by createView).</summary>
            internal Annotations.ActivityViews activityViews;

            /// <summary>
            /// Every buffer, cache and the pool start empty, and the period starts at 0.
            /// activityViews is not set here and must be assigned before GetGridCells or
            /// GetTableCells read codes and names.
            /// </summary>
            public DataRepository(Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule, ReportDataACD reportDataACD, CompressedHistograms histogramsActStatus, ObservableCollection<ActivityTimeSeries> timeSeries)
            {
                this.unifiedSchedule = unifiedSchedule;
                this.timeSeries = timeSeries;
                this.reportDataACD = reportDataACD;
                this.histogramsActStatus = histogramsActStatus;
                // Both cell buffers are reused by every call of their method, so a returned
                // collection is only valid until the next call of the same method.
                this.tableCellBuffer = new List<ActivityHistogramsTableCell>();
                this.tableCellBuffer2 = new List<SuperGridBoxCell>();
                this.emptyDataContextBuffer = new List<SuperListBoxRowDataContext>();
                this.emptyHistogram = new List<int>();
                // This is the pool that returnHistograms sends the per-activity lists back to.
                this.histogramBufferPool = new Stack<List<int>>();
                // There is one cache per series, keyed by activity id, and returnHistograms visits
                // all six with the same id.
                this.loadedHistogramACDCache = new Dictionary<int, List<int>>();
                this.loadedHistogramCumAccelCache = new Dictionary<int, List<int>>();
                this.loadedHistogramActStatusCache = new Dictionary<int, List<int>>();
                this.loadedHistogramRealizedAccelCache = new Dictionary<int, List<int>>();
                this.loadedHistogramFailedAccelCache = new Dictionary<int, List<int>>();
                this.loadedHistogramNewAccelCache = new Dictionary<int, List<int>>();
                // The period chooses the Start, Half-Step and Finish columns that GetGridCells
                // reads.
                this._periodId = 0;
            }

            /// <summary>
            /// timeSeries is held by reference, so this count follows later changes to the
            /// collection.
            /// </summary>
            public int TimeSeriesCount => this.timeSeries.Count;

            /// <summary>
            /// The rows keep the data context they were added with: the grid's cells come from
            /// GetGridCells.
            /// </summary>
            public IReadOnlyCollection<SuperListBoxRowDataContext> GetDataContexts(IReadOnlyCollection<int> rows)
            {
                // rows is never read. The shared list is cleared and returned, so the result is
                // always empty.
                this.emptyDataContextBuffer.Clear();
                return this.emptyDataContextBuffer;
            }

            /// <summary>
            /// The data context's rowId is passed on as an activity id, the same kind of id
            /// OnRowsHidden receives.
            /// </summary>
            public void OnDataContextsHidden(IReadOnlyCollection<SuperListBoxRowDataContext> dataContexts)
            {
                foreach (SuperListBoxRowDataContext dataContext in dataContexts)
                {
                    this.returnHistograms(dataContext.rowId);
                }
            }

            /// <summary>
            /// The grid reports hidden rows by activity id, and each id's loaded lists are handed
            /// to returnHistograms.
            /// </summary>
            public void OnRowsHidden(IReadOnlyCollection<int> actIds)
            {
                foreach (int actId in actIds)
                {
                    this.returnHistograms(actId);
                }
            }

            /// <summary>
            /// The cells of the cumulative-acceleration detail grid at PeriodId (rows are activity
            /// ids): Id, Name, and in working minutes (PeriodTotalsValue, emphasized when not zero)
            /// the pending acceleration at the period's Start, Half-Step and Finish, the change of
            /// ACD over each half, and the new, realized and failed acceleration of each half.
            /// </summary>
            public IReadOnlyCollection<SuperGridBoxCell> GetGridCells(IReadOnlyList<int> rows, IReadOnlyList<int> cols)
            {
                // The buffer is shared across calls, so it is cleared first to drop the previous
                // result.
                this.tableCellBuffer2.Clear();
                // Period k spans columns 2k, 2k+1 and 2k+2, and its Finish column is the next
                // period's Start. Example: PeriodId 3 reads columns 6, 7 and 8.
                int startCol = 2 * this.PeriodId;
                int halfStepCol = startCol + 1;
                int finishCol = startCol + 2;
                // All six series of an activity are loaded for each row before its columns are
                // looked at.
                foreach (int actId in rows)
                {
                    (List<int> status, List<int> acd, List<int> pending, List<int> realized, List<int> failed, List<int> newAccel) = this.loadHistograms(actId);
                    // Cells are produced only for the column ids asked for, in the order given.
                    foreach (int colId in cols)
                    {
                        object content;
                        // Column ids come from the grid's layout and are not consecutive. Pending
                        // is 2, 8 and 14 (Start, Half-Step, Finish); the ACD change is 5 and 11;
                        // new, realized and failed are 15, 6, 7 for the first half and 16, 12, 13
                        // for the second.
                        switch (colId)
                        {
                            case 0: content = this.activityViews.views[actId].code; break;
                            case 1: content = this.activityViews.views[actId].name; break;
                            // Pending acceleration is cumulative, so its value at a column is the
                            // state there. New, realized and failed hold the amount arising at a
                            // column, so each half is read at the column that closes it.
                            case 2: content = totalValue(pending[startCol]); break;
                            // ACD is a level, so a half's change is a difference. Example: ACD
                            // 4800 at Start and 4320 at Half-Step gives -480, which is shown
                            // emphasized.
                            case 5: content = totalValue(acd[halfStepCol] - acd[startCol]); break;
                            case 15: content = totalValue(newAccel[halfStepCol]); break;
                            case 6: content = totalValue(realized[halfStepCol]); break;
                            case 7: content = totalValue(failed[halfStepCol]); break;
                            case 8: content = totalValue(pending[halfStepCol]); break;
                            case 11: content = totalValue(acd[finishCol] - acd[halfStepCol]); break;
                            case 16: content = totalValue(newAccel[finishCol]); break;
                            case 12: content = totalValue(realized[finishCol]); break;
                            case 13: content = totalValue(failed[finishCol]); break;
                            case 14: content = totalValue(pending[finishCol]); break;
                            // Any other id, such as 3, 4, 9 or 10, gets no cell, because continue
                            // skips the Add below.
                            default: continue;
                        }
                        this.tableCellBuffer2.Add(new SuperGridBoxCell(actId, colId, content));
                    }
                }
                return this.tableCellBuffer2;
            }

            /// <summary>
            /// The cells of the activity-histograms table: per row the series at the row's place
            /// among timeSeries; Id and Name of the activity, the series' name, its value at each
            /// histogram column (getHistogramCellValue) and the whole series for the chart.
            /// </summary>
            public IReadOnlyList<ActivityHistogramsTableCell> GetTableCells(IReadOnlyList<ActivityHistogramsTableRow> rows, IReadOnlyList<ActivityHistogramsTableColumn> columns)
            {
                // The buffer is cleared per call, like tableCellBuffer2.
                this.tableCellBuffer.Clear();
                foreach (ActivityHistogramsTableRow row in rows)
                {
                    int actId = row.ActId;
                    // SeriesIndex indexes the whole timeSeries collection, so it must be below
                    // TimeSeriesCount.
                    ActivityTimeSeries series = this.timeSeries[row.SeriesIndex];
                    (List<int> status, List<int> acd, List<int> pending, List<int> realized, List<int> failed, List<int> newAccel) = this.loadHistograms(actId);
                    // selectHistogram picks the list the row's series shows. The same list serves
                    // the Histogram columns and is passed whole to the Chart cell.
                    List<int> histogram = selectHistogram(this, acd, pending, realized, failed, newAccel, series);
                    // The status series runs over all 2N+1 columns, so its last entry is the
                    // status at the last snapshot, and the decoded status list must not be empty.
                    // Its entries are the int codes 0, 1 and 2 written by
                    // computeActStatusHistograms, cast back here.
                    ActivityStatus currentStatus = (ActivityStatus)status[status.Count - 1];
                    foreach (ActivityHistogramsTableColumn column in columns)
                    {
                        switch (column.Kind)
                        {
                            case ActivityHistogramsTableColumnKind.Id:
                                this.tableCellBuffer.Add(new ActivityHistogramsTableCell(row, column, false, false, currentStatus, this.activityViews.views[actId].code, null));
                                break;
                            case ActivityHistogramsTableColumnKind.Name:
                                this.tableCellBuffer.Add(new ActivityHistogramsTableCell(row, column, false, false, currentStatus, this.activityViews.views[actId].name, null));
                                break;
                            case ActivityHistogramsTableColumnKind.Series:
                                this.tableCellBuffer.Add(new ActivityHistogramsTableCell(row, column, false, false, currentStatus, this.getTimeSeriesColumnName(series), null));
                                break;
                            case ActivityHistogramsTableColumnKind.Histogram:
                                // getHistogramCellValue receives the whole status list and the
                                // column's index. It returns the two flags, the status and the
                                // text that fill the cell.
                                Tuple<bool, bool, ActivityStatus, string> value = this.getHistogramCellValue(status, histogram, column.Index);
                                this.tableCellBuffer.Add(new ActivityHistogramsTableCell(row, column, value.Item1, value.Item2, value.Item3, value.Item4, null));
                                break;
                            case ActivityHistogramsTableColumnKind.Chart:
                                // The text is empty, and the chart cell carries the histogram list
                                // as its last argument.
                                this.tableCellBuffer.Add(new ActivityHistogramsTableCell(row, column, false, false, currentStatus, "", histogram));
                                break;
                        }
                    }
                }
                return this.tableCellBuffer;
            }

            /// <summary>
            /// The activity's status, ACD, pending, realized, failed and new acceleration
            /// histograms, decoded on first use and then served from the caches.
            /// </summary>
            private (List<int>, List<int>, List<int>, List<int>, List<int>, List<int>) loadHistograms(int actId)
            {
                // The status series is read from histogramsActStatus, which is held apart from
                // reportDataACD.
                List<int> status = this.getHistogram(this.histogramsActStatus, this.loadedHistogramActStatusCache, actId);
                List<int> acd = this.getHistogram(this.reportDataACD.histogramsACD, this.loadedHistogramACDCache, actId);
                List<int> pending = this.getHistogram(this.reportDataACD.histogramsCumAccel, this.loadedHistogramCumAccelCache, actId);
                List<int> realized = this.getHistogram(this.reportDataACD.histogramsRealizedAccel, this.loadedHistogramRealizedAccelCache, actId);
                List<int> failed = this.getHistogram(this.reportDataACD.histogramsFailedAccel, this.loadedHistogramFailedAccelCache, actId);
                // New acceleration has no packed series in ReportDataACD. getNewAccelHistogram
                // derives it from the status and ACD lists, so those two are loaded first.
                return (status, acd, pending, realized, failed, this.getNewAccelHistogram(actId, status, acd));
            }

            /// <summary>Sends every histogram loaded for the activity back to the pool.</summary>
            internal void returnHistograms(int actId)
            {
                // All six caches are visited with the same id, including the derived
                // new-acceleration cache.
                this.returnHistogram(this.loadedHistogramACDCache, actId);
                this.returnHistogram(this.loadedHistogramCumAccelCache, actId);
                this.returnHistogram(this.loadedHistogramActStatusCache, actId);
                this.returnHistogram(this.loadedHistogramRealizedAccelCache, actId);
                this.returnHistogram(this.loadedHistogramFailedAccelCache, actId);
                this.returnHistogram(this.loadedHistogramNewAccelCache, actId);
            }
        }

        internal sealed partial class MatchTimeSeries
        {
            /// <summary>
            /// Tests with ==; addTimeSeries passes this to SeqModule.Exists to see whether the
            /// series is already shown.
            /// </summary>
            public override bool Invoke(ActivityTimeSeries series)
            {
                return series == this.timeSeries;
            }
        }

        internal sealed partial class MatchTimeSeriesOther
        {
            /// <summary>
            /// Uses the same test as MatchTimeSeries, but removeTimeSeries passes it to
            /// TryFindIndex to get the series' position.
            /// </summary>
            public override bool Invoke(ActivityTimeSeries series)
            {
                return series == this.timeSeries;
            }
        }

        /// <summary>Shows the series below the others, unless it is shown already.</summary>
        public static void addTimeSeries(ActivityHistogramsView view, ActivityTimeSeries timeSeries)
        {
            // The check keeps a series from being shown twice. When the series is already shown,
            // the list is left as it is and the controller is not refreshed.
            if (!SeqModule.Exists(new MatchTimeSeries(timeSeries), view.activeTimeSeries))
            {
                view.activeTimeSeries.Add(timeSeries);
                // Refresh runs only after the active list has changed.
                view.activityHistogramsController.Refresh();
            }
        }

        /// <summary>Stops showing the series, if it is shown.</summary>
        public static void removeTimeSeries(ActivityHistogramsView view, ActivityTimeSeries timeSeries)
        {
            // TryFindIndex gives the first matching position, or None when the series is not
            // shown.
            FSharpOption<int> index = SeqModule.TryFindIndex(new MatchTimeSeriesOther(timeSeries), view.activeTimeSeries);
            // In C#, F# None appears as null.
            if (index != null)
            {
                // Only the first match is removed. addTimeSeries never adds a series that is
                // already present.
                view.activeTimeSeries.RemoveAt(index.Value);
                view.activityHistogramsController.Refresh();
            }
        }

        /// <summary>
        /// Two ReportDataACD values are compared field by field with the given comparer: the four
        /// packed sets, the chart data, both per-period activity lists and the period totals. The
        /// &amp;&amp; chain stops at the first difference.
        /// </summary>
        internal static bool equalsReportDataACD(ReportDataACD @this, ReportDataACD obj, IEqualityComparer comp, Unit unitVar)
        {
            return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, @this.histogramsACD, obj.histogramsACD)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, @this.histogramsCumAccel, obj.histogramsCumAccel)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, @this.histogramsRealizedAccel, obj.histogramsRealizedAccel)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, @this.histogramsFailedAccel, obj.histogramsFailedAccel)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, @this.cumAccelChartData, obj.cumAccelChartData)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, @this.actsWithCumAccelChanges, obj.actsWithCumAccelChanges)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, @this.actsWithUnchangedPendingCumAccel, obj.actsWithUnchangedPendingCumAccel)
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, @this.periodTotals, obj.periodTotals);
        }

        /// <summary>
        /// Buffers are compared through the comparer, and counters and the completion flag with ==.
        /// The &amp;&amp; chain stops at the first difference.
        /// </summary>
        internal static bool equalsHistogramCreationStateWithComparer(HistogramCreationState @this, HistogramCreationState obj, IEqualityComparer comp, Unit unitVar)
        {
            return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, @this.bufACD, obj.bufACD)
                && @this.currCumAccel == obj.currCumAccel
                && @this.currCumAccelInstances == obj.currCumAccelInstances
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, @this.bufCumAccel, obj.bufCumAccel)
                && @this.currIsActivityComplete == obj.currIsActivityComplete
                && @this.instancesSinceLastRealizedAccel == obj.instancesSinceLastRealizedAccel
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, @this.bufRealizedAccel, obj.bufRealizedAccel)
                && @this.instancesSinceLastFailedAccel == obj.instancesSinceLastFailedAccel
                && LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, @this.bufFailedAccel, obj.bufFailedAccel);
        }

        /// <summary>
        /// The buffers are compared with F#'s generic equivalence-relation equality instead of a
        /// passed comparer.
        /// </summary>
        internal static bool equalsHistogramCreationState(HistogramCreationState @this, HistogramCreationState obj, Unit unitVar)
        {
            return @this.currACDInstances == obj.currACDInstances
                && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(@this.bufACD, obj.bufACD)
                && @this.currCumAccel == obj.currCumAccel
                && @this.currCumAccelInstances == obj.currCumAccelInstances
                && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(@this.bufCumAccel, obj.bufCumAccel)
                && @this.currIsActivityComplete == obj.currIsActivityComplete
                && @this.instancesSinceLastRealizedAccel == obj.instancesSinceLastRealizedAccel
                && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(@this.bufRealizedAccel, obj.bufRealizedAccel)
                && @this.instancesSinceLastFailedAccel == obj.instancesSinceLastFailedAccel
                && LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(@this.bufFailedAccel, obj.bufFailedAccel);
        }

        /// <summary>
        /// The activities of period k at its Half-Step: the schedule at the period's start with the
        /// progress its finish reports. An activity in both snapshots that has started by the
        /// finish takes the finish's actual dates and remaining duration; every other activity
        /// (not started yet, or added or removed by the revision) stays as it was at the start.
        /// </summary>
        internal static ActivityInputs[] halfStepActivities(Customization.CustomizedSnapshot start, Customization.CustomizedSnapshot finish)
        {
            // Both arrays are indexed by the same position a, so the two snapshots must share the
            // unified activity layout, and after must be at least as long as before.
            ActivityInputs[] before = start.scheduleInputs.activities.rawArrayUnsafe;
            ActivityInputs[] after = finish.scheduleInputs.activities.rawArrayUnsafe;
            // The result has one entry per activity of the start snapshot.
            var result = new ActivityInputs[before.Length];
            for (int a = 0; a < before.Length; a++)
            {
                ActivityInputs act = before[a];
                // The top bit of exists_activityConstraint (the bit int.MinValue has) is the
                // exists flag in both snapshots, and int.MaxValue as actualStartR means no actual
                // start. Example: an activity not yet started at the start but started by the
                // finish takes the finish's remaining duration and dates.
                bool progressed = (act.exists_activityConstraint & int.MinValue) != 0
                    && (after[a].exists_activityConstraint & int.MinValue) != 0
                    && after[a].actualStartR != int.MaxValue;
                // Id, calendar, links, constraint bits and flags always come from the start. Only
                // the remaining duration and the actual dates can switch to the finish's values.
                result[a] = new ActivityInputs(
                    act.id,
                    act.calendarId,
                    act.predsOffset_activityType,
                    act.succsOffset,
                    act.exists_activityConstraint,
                    progressed ? finish.remainingDurations.rawArrayUnsafe[a] : start.remainingDurations.rawArrayUnsafe[a],
                    progressed ? after[a].actualStartR : act.actualStartR,
                    progressed ? after[a].actualFinishR : act.actualFinishR,
                    act.hasSuspension_hasExternalEarlyStart_isConstrained_wasStartedInFuture_wasFinishedInFuture_stableOnFinishMinutes_isDissolved_isExempt);
            }
            return result;
        }

        /// <summary>
        /// Status comes from the actual dates alone, with int.MaxValue meaning unset. A finish date
        /// takes precedence, so an activity with both dates is Completed.
        /// </summary>
        private static ActivityStatus statusOf(ActivityInputs act)
        {
            return act.actualFinishR != int.MaxValue ? ActivityStatus.Completed
                : act.actualStartR != int.MaxValue ? ActivityStatus.InProgress
                : ActivityStatus.NotStarted;
        }

        /// <summary>
        /// Each activity's status at each histogram column: at a snapshot (column 2k) as the
        /// engine's forward pass of the snapshot has it, at a Half-Step from its actual dates.
        /// </summary>
        internal static ActivityStatus[][] columnStatuses(Da.Arrows.Core.PartitionedDataset dataset, ScheduleCaching.ScheduleInputsOutputsCache scheduleCache)
        {
            // snapshots must hold at least numPeriods + 1 entries, because period k reads
            // snapshots k and k + 1.
            Customization.CustomizedSnapshot[] snapshots = dataset.scheduleData.snapshots.rawArrayUnsafe;
            int numPeriods = dataset.snapshotData.diffedSnapshotsArray.rawArrayUnsafe.Length;
            // N periods give N + 1 snapshot columns and N Half-Steps. Example: 3 periods give 7
            // columns, with snapshots at 0, 2, 4, 6 and Half-Steps at 1, 3, 5.
            var result = new ActivityStatus[2 * numPeriods + 1][];
            for (int k = 0; k <= numPeriods; k++)
            {
                // The engine's status array is cloned, so writes to this result do not reach the
                // cached outputs.
                result[2 * k] = (ActivityStatus[])scheduleCache.getOutputs(snapshots[k].snapshotIdx).forwardPass.actStatuses.rawArrayUnsafe.Clone();
                // The last snapshot has no period after it, so no Half-Step column follows it.
                if (k < numPeriods)
                {
                    ActivityInputs[] halfStep = halfStepActivities(snapshots[k], snapshots[k + 1]);
                    var statuses = new ActivityStatus[halfStep.Length];
                    for (int a = 0; a < halfStep.Length; a++)
                    {
                        statuses[a] = statusOf(halfStep[a]);
                    }
                    result[2 * k + 1] = statuses;
                }
            }
            return result;
        }

        /// <summary>
        /// Each activity's ACD at each histogram column: at a snapshot from its customized values
        /// (computeAtCompleteDurationSnapshot), at a Half-Step from the half-step activities at the
        /// period's finish data date (computeAtCompleteDurationInputs).
        /// </summary>
        internal static int[][] columnACDs(Da.Arrows.Core.PartitionedDataset dataset)
        {
            Customization.CustomizedSnapshot[] snapshots = dataset.scheduleData.snapshots.rawArrayUnsafe;
            TypedIndexArray<ProcessedCalendar> calendars = dataset.scheduleData.unifiedSchedule.calendars.processedCalendars;
            int numPeriods = dataset.snapshotData.diffedSnapshotsArray.rawArrayUnsafe.Length;
            // numActs comes from the unified schedule, and each snapshot's activity array must
            // have at least that many entries.
            int numActs = dataset.scheduleData.unifiedSchedule.counts.activitiesCount;
            var result = new int[2 * numPeriods + 1][];
            for (int k = 0; k <= numPeriods; k++)
            {
                Customization.CustomizedSnapshot snapshot = snapshots[k];
                ActivityInputs[] activities = snapshot.scheduleInputs.activities.rawArrayUnsafe;
                // Actual starts, actual finishes and calendar ids are copied out of the
                // ActivityInputs into separate arrays, rebuilt per snapshot, because
                // computeAtCompleteDurationSnapshot takes them that way.
                var actualStarts = new int[numActs];
                var actualFinishes = new int[numActs];
                var calIds = new int[numActs];
                for (int a = 0; a < numActs; a++)
                {
                    actualStarts[a] = activities[a].actualStartR;
                    actualFinishes[a] = activities[a].actualFinishR;
                    calIds[a] = activities[a].calendarId;
                }
                var acds = new int[numActs];
                for (int a = 0; a < numActs; a++)
                {
                    // Activity a is evaluated at the snapshot's data date with that snapshot's
                    // remaining durations and calendar versions.
                    acds[a] = computeAtCompleteDurationSnapshot(snapshot.dataDate, a, new TypedIndexArray<int>(actualStarts), new TypedIndexArray<int>(actualFinishes), snapshot.remainingDurations, new TypedIndexArray<int>(calIds), snapshot.calendarVersions, calendars);
                }
                result[2 * k] = acds;
                if (k < numPeriods)
                {
                    Customization.CustomizedSnapshot finish = snapshots[k + 1];
                    // The Half-Step uses the finish's data date with the start snapshot's
                    // calendars, so its ACD is the start schedule carrying the progress reported
                    // at the finish.
                    ActivityInputs[] halfStep = halfStepActivities(snapshot, finish);
                    var halfStepAcds = new int[numActs];
                    for (int a = 0; a < numActs; a++)
                    {
                        halfStepAcds[a] = computeAtCompleteDurationInputs(finish.dataDate, halfStep[a], snapshot.scheduleInputs.calendars);
                    }
                    result[2 * k + 1] = halfStepAcds;
                }
            }
            return result;
        }

        /// <summary>Writes the last record of a run (addRunLengthValue leaves it open) and counts its words.</summary>
        private static void flushRun(PooledResizeArray<int> buf, ref int numBufWords, int times, int value)
        {
            // The words of the record are counted as the growth of buf, since encodeTimesAndValue
            // writes one or two words per record.
            int count = buf.Count;
            encodeTimesAndValue(buf, times, value);
            numBufWords += buf.Count - count;
        }

        /// <summary>
        /// Each activity's status (0 NotStarted, 1 InProgress, 2 Completed) at every column,
        /// cumulative. The buffers are packed through the ACD slot of creation states, so that
        /// compressHistograms serves them too.
        /// </summary>
        internal static CompressedHistograms computeActStatusHistograms(Da.Arrows.Core.PartitionedDataset dataset, ScheduleCaching.ScheduleInputsOutputsCache scheduleCache)
        {
            ActivityStatus[][] statuses = columnStatuses(dataset, scheduleCache);
            Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule = dataset.scheduleData.unifiedSchedule;
            int numActs = unifiedSchedule.counts.activitiesCount;
            var states = new HistogramCreationState[numActs];
            int numBufWords = 0;
            for (int a = 0; a < numActs; a++)
            {
                // Each run opens with column 0's status and a count of 1. Columns 1 to 2N either
                // extend that run or start a new one through addRunLengthValue.
                var state = new HistogramCreationStateActStatus((int)statuses[0][a], 1, new PooledResizeArray<int>());
                for (int c = 1; c < statuses.Length; c++)
                {
                    addRunLengthValue(state.buf, ref numBufWords, ref state._currValue, ref state._currInstances, (int)statuses[c][a]);
                }
                // The run still open after the last column is written here. Without it the last
                // run would be lost and the decoded series would be short.
                flushRun(state.buf, ref numBufWords, state.currInstances, state.currValue);
                // Only the ACD slot carries a buffer, and the other buffers are null, so only
                // SelectBufACD may be used with these states.
                states[a] = new HistogramCreationState(0, 0, state.buf, 0, 0, null, false, 0, null, 0, null);
            }
            // true marks the set as run-length, matching addRunLengthValue, and numBufWords is the
            // number of words written across all activities.
            return compressHistograms(unifiedSchedule, states, true, maxBufferLength, numBufWords, SelectBufACD.Instance, ClearBufACD.Instance);
        }

        /// <summary>
        /// The ACD and acceleration histograms of every activity over all 2N+1 columns, with the
        /// per-period lists and totals and the chart. Column 0 has no step before it, so no
        /// acceleration; each later column splits the change of ACD from the column before
        /// (getNextCumAccelFigures). ACD and pending acceleration are cumulative series
        /// (addRunLengthValue), realized and failed sparse ones (addSparseValue) padded with zeros
        /// to the full length. A period's changed activities are those whose pending acceleration
        /// changed or that had new, realized or failed acceleration in it; the unchanged ones keep
        /// a pending acceleration other than zero.
        /// </summary>
        internal static ReportDataACD computeReportDataACD(Da.Arrows.Core.PartitionedDataset dataset, ScheduleCaching.ScheduleInputsOutputsCache scheduleCache)
        {
            int[][] acds = columnACDs(dataset);
            ActivityStatus[][] statuses = columnStatuses(dataset, scheduleCache);
            Types.UnifiedSchedule<ProcessedCalendar> unifiedSchedule = dataset.scheduleData.unifiedSchedule;
            Customization.CustomizedSnapshot[] snapshots = dataset.scheduleData.snapshots.rawArrayUnsafe;
            int numActs = unifiedSchedule.counts.activitiesCount;
            int numPeriods = dataset.snapshotData.diffedSnapshotsArray.rawArrayUnsafe.Length;
            // Example: 4 periods give 9 columns, and period k uses columns 2k, 2k+1 and 2k+2.
            int numCols = 2 * numPeriods + 1;

            var states = new HistogramCreationState[numActs];
            int wordsACD = 0;
            int wordsCumAccel = 0;
            int wordsRealized = 0;
            int wordsFailed = 0;
            // The totals are long because they add per-activity minutes over every activity, and
            // that sum can pass the int range.
            var pendingTotals = new long[numCols];
            var newTotals = new long[numCols];
            var realizedTotals = new long[numCols];
            var failedTotals = new long[numCols];
            // Each period has one changed list and one unchanged list. Activities are visited in
            // id order, so each list is in increasing id order.
            var changed = new List<int>[numPeriods];
            var unchanged = new List<int>[numPeriods];
            for (int k = 0; k < numPeriods; k++)
            {
                changed[k] = new List<int>();
                unchanged[k] = new List<int>();
            }
            // These per-column arrays are reused for every activity. Entry 0 is never written and
            // stays 0, which is column 0's value of no acceleration.
            var pending = new int[numCols];
            var newAccel = new int[numCols];
            var realized = new int[numCols];
            var failed = new int[numCols];
            for (int a = 0; a < numActs; a++)
            {
                // Column 0 starts each run; the sparse series count it as one zero.
                var state = new HistogramCreationState(acds[0][a], 1, new PooledResizeArray<int>(), 0, 1, new PooledResizeArray<int>(), statuses[0][a] == ActivityStatus.Completed, 1, new PooledResizeArray<int>(), 1, new PooledResizeArray<int>());
                // The state opens with the ACD run at column 0's value, pending acceleration at 0
                // with count 1, column 0's completion flag and both sparse gaps at 1. Each later
                // column updates all four buffers.
                for (int c = 1; c < numCols; c++)
                {
                    int acd = acds[c][a];
                    bool isFinished = statuses[c][a] == ActivityStatus.Completed;
                    // This call comes before the ACD run takes acd, so the state still holds the
                    // previous column's ACD and completion flag. The result holds pending, new,
                    // realized and failed acceleration, in that order.
                    Tuple<int, int, int, int> figures = getNextCumAccelFigures(ref state, acd, isFinished);
                    addRunLengthValue(state.bufACD, ref wordsACD, ref state._currACD, ref state._currACDInstances, acd);
                    addRunLengthValue(state.bufCumAccel, ref wordsCumAccel, ref state._currCumAccel, ref state._currCumAccelInstances, figures.Item1);
                    addSparseValue(state.bufRealizedAccel, ref wordsRealized, ref state._instancesSinceLastRealizedAccel, figures.Item3);
                    addSparseValue(state.bufFailedAccel, ref wordsFailed, ref state._instancesSinceLastFailedAccel, figures.Item4);
                    // The flag is set after getNextCumAccelFigures, so the next column is compared
                    // against this one.
                    state.currIsActivityComplete = isFinished;
                    pending[c] = figures.Item1;
                    newAccel[c] = figures.Item2;
                    realized[c] = figures.Item3;
                    failed[c] = figures.Item4;
                }
                // The two cumulative runs are still open after the last column and are written
                // here.
                flushRun(state.bufACD, ref wordsACD, state.currACDInstances, state.currACD);
                flushRun(state.bufCumAccel, ref wordsCumAccel, state.currCumAccelInstances, state.currCumAccel);
                // The zeros since the last sparse value are written as one record with value 0 and
                // times one less than the gap, since the record adds an entry itself. Example: a
                // gap of 3 writes (2, 0), which decodes to 0, 0, 0.
                if (state.instancesSinceLastRealizedAccel > 0)
                {
                    flushRun(state.bufRealizedAccel, ref wordsRealized, state.instancesSinceLastRealizedAccel - 1, 0);
                }
                if (state.instancesSinceLastFailedAccel > 0)
                {
                    flushRun(state.bufFailedAccel, ref wordsFailed, state.instancesSinceLastFailedAccel - 1, 0);
                }
                // The state, with its buffers, is kept for compressHistograms.
                states[a] = state;

                // These are per-column sums across activities, and column 0 only ever adds zeros.
                for (int c = 0; c < numCols; c++)
                {
                    pendingTotals[c] += pending[c];
                    newTotals[c] += newAccel[c];
                    realizedTotals[c] += realized[c];
                    failedTotals[c] += failed[c];
                }
                // An activity has changed in a period if pending moved between any two of its
                // three columns, or if new, realized or failed acceleration arose at its Half-Step
                // or Finish. Example: pending 480, 480, 0 is changed; 480, 480, 480 with nothing
                // else is unchanged; 0, 0, 0 with nothing else is in neither list.
                for (int k = 0; k < numPeriods; k++)
                {
                    int startCol = 2 * k;
                    int halfStepCol = startCol + 1;
                    int finishCol = startCol + 2;
                    if (pending[startCol] != pending[halfStepCol] || pending[halfStepCol] != pending[finishCol]
                        || newAccel[halfStepCol] != 0 || realized[halfStepCol] != 0 || failed[halfStepCol] != 0
                        || newAccel[finishCol] != 0 || realized[finishCol] != 0 || failed[finishCol] != 0)
                    {
                        changed[k].Add(a);
                    }
                    else if (pending[startCol] != 0)
                    {
                        unchanged[k].Add(a);
                    }
                }
            }

            // Period k's totals are pending at Start, then new, realized, failed and pending at
            // the Half-Step, then the same four at the Finish.
            var periodTotals = new CumAccelPeriodTotals[numPeriods];
            for (int k = 0; k < numPeriods; k++)
            {
                int startCol = 2 * k;
                int halfStepCol = startCol + 1;
                int finishCol = startCol + 2;
                periodTotals[k] = new CumAccelPeriodTotals(
                    totalValue(pendingTotals[startCol]),
                    totalValue(newTotals[halfStepCol]),
                    totalValue(realizedTotals[halfStepCol]),
                    totalValue(failedTotals[halfStepCol]),
                    totalValue(pendingTotals[halfStepCol]),
                    totalValue(newTotals[finishCol]),
                    totalValue(realizedTotals[finishCol]),
                    totalValue(failedTotals[finishCol]),
                    totalValue(pendingTotals[finishCol]));
            }

            var columnDates = new int[numCols];
            var cumNew = new long[numCols];
            var cumRealized = new long[numCols];
            var cumFailed = new long[numCols];
            for (int c = 0; c < numCols; c++)
            {
                // (c+1)/2 maps snapshot column 2k to snapshot k, and Half-Step 2k+1 to snapshot
                // k+1, the finish whose data date the Half-Step ACD used. Example: columns 4, 5
                // and 6 map to snapshots 2, 3 and 3.
                columnDates[c] = snapshots[(c + 1) / 2].dataDate;
                // New, realized and failed are turned into running sums. Pending is already
                // cumulative, so its totals go to the chart unchanged.
                cumNew[c] = (c > 0 ? cumNew[c - 1] : 0) + newTotals[c];
                cumRealized[c] = (c > 0 ? cumRealized[c - 1] : 0) + realizedTotals[c];
                cumFailed[c] = (c > 0 ? cumFailed[c - 1] : 0) + failedTotals[c];
            }
            var chartData = new CumAccelerationChartData(dataset.scheduleData.baseDate, columnDates, pendingTotals, cumNew, cumRealized, cumFailed);

            // All four sets are packed from the same states array, each through its own selector.
            // ACD and pending are marked cumulative, and realized and failed are sparse.
            return new ReportDataACD(
                compressHistograms(unifiedSchedule, states, true, maxBufferLength, wordsACD, SelectBufACD.Instance, ClearBufACD.Instance),
                compressHistograms(unifiedSchedule, states, true, maxBufferLength, wordsCumAccel, SelectBufCumAccel.Instance, ClearBufCumAccel.Instance),
                compressHistograms(unifiedSchedule, states, false, maxBufferLength, wordsRealized, SelectBufRealizedAccel.Instance, ClearBufRealizedAccel.Instance),
                compressHistograms(unifiedSchedule, states, false, maxBufferLength, wordsFailed, SelectBufFailedAccel.Instance, ClearBufFailedAccel.Instance),
                chartData,
                new TypedIndexArray<List<int>>(changed),
                new TypedIndexArray<List<int>>(unchanged),
                new TypedIndexArray<CumAccelPeriodTotals>(periodTotals));
        }

        /// <summary>A period total or detail grid value, emphasized when it is not zero.</summary>
        private static PeriodTotalsValue totalValue(long minutes)
        {
            // The value stays in minutes as given, including negative values such as an ACD that
            // shrank, and the flag marks non-zero values for emphasis.
            return new PeriodTotalsValue(minutes, minutes != 0);
        }
    }
}
