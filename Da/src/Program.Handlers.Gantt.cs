/*
 * Gantt handlers: each builds a new GanttViewState with a With copy and passes it to withGantt,
 * which shows it on the Gantt controller and stores it in the loaded dataset. The sort, grouping,
 * filter and exception-line handlers first save the choice as a global setting. They use the same
 * keys that createGanttViewState reads when a dataset model is built, so the choice outlasts a
 * recalculation. Find walks the shown rows with wrap-around and selects through
 * handleGanttSelectRow. Every handler reads the dataset with datasetOf, so a dataset must be
 * loaded.
 */
using System;
using System.Linq;
using Da.Shared;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using DatasetModelG = Da.Program.DatasetModel<Da.Gantt.GanttViewState>;
using MsgCmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Da.Program.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;

namespace Da
{
    /// <summary>The Gantt's jobs: selection, find, sub-views, lock, sort, grouping, filters and exception lines.</summary>
    public static partial class Program
    {
        /// <summary>The model with the Gantt's new state, which the Gantt's controller shows.</summary>
        private static Model withGantt(Model model, Gantt.GanttViewState gantt)
        {
            // The controller is updated before the model is. It gets the dataset's base date
            // because the Gantt's dates are minute offsets from it, as writeGanttWorkbook also
            // shows.
            controllers.Gantt.Show(gantt, datasetOf(model).partitionedDataset.scheduleData.baseDate);
            return withDataset(model, datasetOf(model).With(ganttView: FSharpValueOption<Gantt.GanttViewState>.NewValueSome(gantt)));
        }

        /// <summary>Selects a row of the Gantt, which selects its activity in the other views.</summary>
        public static Tuple<Model, MsgCmd> handleGanttSelectRow(Model model, FSharpValueOption<int> row)
        {
            // ValueNone clears the row. The selected activity is then read from the new state, so
            // it always matches the row just set.
            Gantt.GanttViewState gantt = datasetOf(model).ganttView.With(selectedRow: row);
            Model selected = withGantt(model, gantt);
            FSharpValueOption<Gantt.GanttActivity> activity = gantt.selectedActivity;
            if (activity.IsNone)
            {
                // With no row, or a row without an activity, only the model's selected activity is
                // cleared. The details pane is not updated and keeps what it showed.
                return noCmd(selected.With(selectedActivity: FSharpValueOption<int>.ValueNone));
            }
            // A new details manager over the dataset's cache and the details controller shows the
            // activity for the current sub-view, with no simulation pointer.
            new Gantt.SelectedActivityDetailsManager(datasetOf(model).cache, controllers.SelectedActivityDetails).Update(datasetOf(model).partitionedDataset, FSharpValueOption<Simulation.SimulationPtr>.ValueNone, activity.Value, gantt.subView);
            // The model keeps the activity's unified id, not the row index. Rows change with
            // sorting and filtering, but ids do not.
            return noCmd(selected.With(selectedActivity: FSharpValueOption<int>.NewValueSome(activity.Value.id)));
        }

        /// <summary>
        /// Selects the next (step 1) or previous (-1) row, from the selected one and round the end,
        /// whose activity's ID or name holds the find bar's text; none: nothing changes.
        /// </summary>
        private static Tuple<Model, MsgCmd> ganttFind(Model model, int step)
        {
            DatasetModelG dataset = datasetOf(model);
            Gantt.GanttViewState gantt = dataset.ganttView;
            string text = dataset.Find.Text;
            int count = gantt.rows.Length;
            // Empty text is refused because IndexOf with an empty string matches every row. No
            // rows is refused because the wrap below takes modulo count.
            if (text.Length == 0 || count == 0)
            {
                return noCmd(model);
            }
            // With no selection, the search starts one step outside the rows, so the first
            // candidate is row 0 going forward or the last row going back.
            int from = gantt.selectedRow.IsSome ? gantt.selectedRow.Value : (step > 0 ? -1 : count);
            // k from 1 to count visits every row once, ending at the selected row. For example,
            // with 5 rows, row 3 selected and step 1, the order is 4, 0, 1, 2, 3.
            for (int k = 1; k <= count; k++)
            {
                // The second modulo makes negative positions wrap. For example, from 0 with step
                // -1 and count 5: (-1 % 5 + 5) % 5 = 4.
                int row = ((from + step * k) % count + count) % count;
                // rows holds indexes into activities in display order, so row is a display
                // position.
                Gantt.GanttActivity activity = gantt.activities[gantt.rows[row]];
                // ID and name are both matched as ordinal substrings, ignoring case.
                if (activity.code.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0 || activity.name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The match is selected through the row handler, so the details pane and the
                    // model's selected activity follow it.
                    return handleGanttSelectRow(model, FSharpValueOption<int>.NewValueSome(row));
                }
            }
            // No row matches, so the selection stays where it was.
            return noCmd(model);
        }

        public static Tuple<Model, MsgCmd> handleGanttFindNext(Model model) => ganttFind(model, 1);

        public static Tuple<Model, MsgCmd> handleGanttFindPrevious(Model model) => ganttFind(model, -1);

        /// <summary>Shows the selected activity's next pane, after the last the first.</summary>
        public static Tuple<Model, MsgCmd> handleGanttCycleNextSubView(Model model)
        {
            GanttSubView subView = datasetOf(model).ganttView.subView;
            // Tag + 1 indexes All and wraps at its length. This relies on All listing the cases in
            // tag order.
            return handleGanttChangeSelectedActivitySubView(model, GanttSubView.All[(subView.Tag + 1) % GanttSubView.All.Length]);
        }

        public static Tuple<Model, MsgCmd> handleGanttChangeSelectedActivitySubView(Model model, GanttSubView subView)
        {
            // Only the sub-view field changes; withGantt shows the new state.
            return noCmd(withGantt(model, datasetOf(model).ganttView.With(subView: subView)));
        }

        /// <summary>Locks the Gantt: while locked it keeps its selection when the other views select.</summary>
        public static Tuple<Model, MsgCmd> handleSetGanttLock(Model model, bool isLocked)
        {
            // handleSelectActivity reads this flag, and handleGoToGanttActivity clears it.
            return noCmd(withGantt(model, datasetOf(model).ganttView.With(isLocked: isLocked)));
        }

        public static Tuple<Model, MsgCmd> handleSetGanttSortField(Types.ApplicationContext appCtx, Model model, ActivitySortField sortField)
        {
            // The setting is written before the model changes. createGanttViewState reads it back,
            // falling back to RemainingEarlyStart.
            writeCase(appCtx, "gantt sort field", sortField);
            return noCmd(withGantt(model, datasetOf(model).ganttView.With(sortField: sortField)));
        }

        public static Tuple<Model, MsgCmd> handleSetGanttSortFieldIsAscending(Types.ApplicationContext appCtx, Model model, bool isAscending)
        {
            // Read back by createGanttViewState, with ascending as the fallback.
            writeFlag(appCtx, "gantt sort ascending", isAscending);
            return noCmd(withGantt(model, datasetOf(model).ganttView.With(sortIsAscending: isAscending)));
        }

        public static Tuple<Model, MsgCmd> handleSetGanttIsGroupedByWbs(Types.ApplicationContext appCtx, Model model, bool isGroupedByWbs)
        {
            // Read back by createGanttViewState, with ungrouped as the fallback.
            writeFlag(appCtx, "gantt grouped by wbs", isGroupedByWbs);
            return noCmd(withGantt(model, datasetOf(model).ganttView.With(isGroupedByWbs: isGroupedByWbs)));
        }

        public static Tuple<Model, MsgCmd> handleSetGanttIsFilteringEnabled(Types.ApplicationContext appCtx, Model model, bool isFilteringEnabled)
        {
            // Read back by createGanttViewState, with filtering off as the fallback.
            writeFlag(appCtx, "gantt filtering enabled", isFilteringEnabled);
            return noCmd(withGantt(model, datasetOf(model).ganttView.With(isFilteringEnabled: isFilteringEnabled)));
        }

        public static Tuple<Model, MsgCmd> handleSetGanttMustAllFiltersMatch(Types.ApplicationContext appCtx, Model model, bool mustAllFiltersMatch)
        {
            // Read back by createGanttViewState, with false as the fallback.
            writeFlag(appCtx, "gantt all filters match", mustAllFiltersMatch);
            return noCmd(withGantt(model, datasetOf(model).ganttView.With(mustAllFiltersMatch: mustAllFiltersMatch)));
        }

        /// <summary>Makes a filter active or not; the active filters keep the order they were added in.</summary>
        public static Tuple<Model, MsgCmd> handleSetGanttFilterIsActive(Types.ApplicationContext appCtx, Model model, bool isActive, GanttFilter filter)
        {
            // The filter is removed first, so it can never appear twice. Turning it on again moves
            // it to the end of the list.
            GanttFilter[] active = datasetOf(model).ganttView.activeFilters.Where(f => !f.Equals(filter)).ToArray();
            if (isActive)
            {
                active = active.Append(filter).ToArray();
            }
            // The whole active list is saved as one setting, which createGanttViewState reads back
            // with no filters as the fallback.
            Database.tryWriteGlobalSetting(appCtx.Configuration, "gantt active filters", Serialization.Filters.serialize(active));
            return noCmd(withGantt(model, datasetOf(model).ganttView.With(activeFilters: active)));
        }

        public static Tuple<Model, MsgCmd> handleSetGanttShowExceptionLines(Types.ApplicationContext appCtx, Model model, bool showExceptionLines)
        {
            // Read back by createGanttViewState, with no exception lines as the fallback.
            writeFlag(appCtx, "gantt exception lines", showExceptionLines);
            return noCmd(withGantt(model, datasetOf(model).ganttView.With(showExceptionLines: showExceptionLines)));
        }

        // The filter dialog's two lists: whether an active filter and whether an inactive one is
        // picked, which enable its Remove and Add buttons.

        public static Tuple<Model, MsgCmd> handleGanttActiveFilterSelected(Model model) =>
            noCmd(withGantt(model, datasetOf(model).ganttView.With(isActiveFilterSelected: true)));

        /// <summary>
        /// Only the flag changes; the filter lists themselves stay as they are.
        /// </summary>
        public static Tuple<Model, MsgCmd> handleGanttActiveFilterUnselected(Model model) =>
            noCmd(withGantt(model, datasetOf(model).ganttView.With(isActiveFilterSelected: false)));

        public static Tuple<Model, MsgCmd> handleGanttNoneActiveFilterSelected(Model model) =>
            noCmd(withGantt(model, datasetOf(model).ganttView.With(isNoneActiveFilterSelected: true)));

        /// <summary>
        /// Only the flag changes; the filter lists themselves stay as they are.
        /// </summary>
        public static Tuple<Model, MsgCmd> handleGanttNoneActiveFilterUnselected(Model model) =>
            noCmd(withGantt(model, datasetOf(model).ganttView.With(isNoneActiveFilterSelected: false)));
    }
}
