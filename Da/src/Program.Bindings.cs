/*
 * Builds the Elmish.WPF binding lists that connect the names MainWindow.xaml binds to with the
 * model and with messages. bindings() works over the Model and nests two sub-models through
 * subModelOpt: the dataset screen's bindings, and datasetBindings, which works over a (model,
 * dataset) pair while the model holds a reference dataset. One-way bindings only read state.
 * Two-way and command bindings turn what the view sends into a Msg, and the index pickers map an
 * index through an All array, sending NoOp for -1. The nested lists (WBS nodes, Gantt columns,
 * revision sort keys) pair the parent with each item and give each item a key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Annotations;
using Controls;
using Da.Arrows.View;
using Da.Shared;
using Da.Views;
using Elmish.WPF;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using WbsTrees;
using static Da.Arrows.Core;
using DatasetModelG = Da.Program.DatasetModel<Da.Gantt.GanttViewState>;
using ModelAndDataset = System.Tuple<Da.Program.Model, Da.Program.DatasetModel<Da.Gantt.GanttViewState>>;
using RevisionSortPlace = System.Tuple<Da.Shared.RevisionEventKind, int>;

namespace Da
{
    /// <summary>
    /// The main window's bindings: the window's own (layout, dialogs, about, controllers), the
    /// dataset screen's while it is open, and the loaded dataset's (the closures of
    /// Program.AnalysisClosures.cs and Program.ViewClosures.cs) once there is one. The names are those MainWindow.xaml binds to.
    /// </summary>
    public static partial class Program
    {
        /// <summary>The network view's colour modes, in the order of its picker.</summary>
        public static readonly ColorsMode[] colorModes = ColorsMode.All;

        /// <summary>The callout page shown when there is none.</summary>
        public static readonly AnnotationPage emptyAnnotationPage = new AnnotationPage("", new string[0]);

        internal sealed partial class SetMastersFinishReasonsFunc
        {
            /// <summary>
            /// No message of this version sets the masters' finish reasons, so the command sends
            /// NoOp.
            /// </summary>
            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                // The pair is never read, so the message this command yields does not depend on
                // the model's state or on which dataset is loaded; the same NoOp comes back for
                // every call.
                return Msg.NoOp;
            }
        }

        internal sealed partial class SuperGridBoxSelector
        {
            /// <summary>The main grid box, as GridBoxSelector gives it.</summary>
            public override SuperGridBoxController Invoke(Model m)
            {
                // Only GridBox is read from the model, so a binding built on this selector follows
                // that one value and nothing else the model holds.
                return m.GridBox;
            }
        }

        /// <summary>
        /// Wraps a C# delegate as an F# function, the type that the Elmish.WPF and FSharp.Core
        /// calls in this file take. The type arguments are inferred from the delegate, which is why
        /// every lambda passed to Fn declares its parameter type, e.g. (ModelAndDataset x) =&gt;
        /// ...; without that declaration C# has nothing to infer T from and the call does not
        /// compile.
        /// </summary>
        private static FSharpFunc<T, TResult> Fn<T, TResult>(Func<T, TResult> f) => FuncConvert.FromFunc(f);

        /// <summary>
        /// The two-argument form gives a curried F# function, T1 first and then T2, the shape the
        /// two-way setters and the command-with-parameter bindings here take: the view's value or
        /// command parameter comes first and the model second. Every such lambda in this file is
        /// therefore written (value, model), e.g. (bool locked, ModelAndDataset x) =&gt;
        /// Msg.NewSetGanttLock(locked); swapping the parameters would change the binding's type.
        /// </summary>
        private static FSharpFunc<T1, FSharpFunc<T2, TResult>> Fn<T1, T2, TResult>(Func<T1, T2, TResult> f) => FuncConvert.FromFunc(f);

        /// <summary>
        /// The bindings of a node of the WBS tree (and, through Children, of every node below it):
        /// opening or closing a node sends SetNodeExpansion.
        /// </summary>
        public static FSharpList<Binding<Tuple<T, WbsNodeView>, Msg>> wbsNodeBindings<T>() =>
            ListModule.OfArray(new[]
            {
                Binding.oneWay<Tuple<T, WbsNodeView>, int, Msg>(Fn((Tuple<T, WbsNodeView> x) => x.Item2.Id)).Invoke("Id"),
                Binding.oneWay<Tuple<T, WbsNodeView>, string, Msg>(Fn((Tuple<T, WbsNodeView> x) => x.Item2.Name)).Invoke("Name"),
                Binding.oneWay<Tuple<T, WbsNodeView>, string, Msg>(Fn((Tuple<T, WbsNodeView> x) => LegendColors.Of(x.Item2.Id))).Invoke("Color"),
                Binding.oneWay<Tuple<T, WbsNodeView>, int, Msg>(Fn((Tuple<T, WbsNodeView> x) => x.Item2.ActivityIds.Length)).Invoke("ActivityCount"),
                Binding.twoWay<Tuple<T, WbsNodeView>, bool, Msg>(
                    Fn((Tuple<T, WbsNodeView> x) => x.Item2.IsExpanded),
                    Fn((bool isExpanded, Tuple<T, WbsNodeView> x) => Msg.NewSetNodeExpansion(x.Item2.Id, isExpanded))).Invoke("IsExpanded"),
                Binding.subModelSeq<Tuple<T, WbsNodeView>, WbsNodeView[], WbsNodeView, int, Msg>(
                    Fn((Tuple<T, WbsNodeView> x) => x.Item2.Children),
                    WbsNodeId.Instance,
                    Fn((Unit _) => wbsNodeBindings<Tuple<T, WbsNodeView>>())).Invoke("Children"),
            });

        /// <summary>
        /// The bindings of a column of the Gantt table: a new width sends the table's columns with
        /// that one's width changed.
        /// </summary>
        public static FSharpList<Binding<Tuple<Model, GanttColumn>, Msg>> ganttColumnBindings() =>
            ListModule.OfArray(new[]
            {
                Binding.oneWay<Tuple<Model, GanttColumn>, string, Msg>(Fn((Tuple<Model, GanttColumn> x) => x.Item2.Name)).Invoke("Name"),
                Binding.twoWay<Tuple<Model, GanttColumn>, double, Msg>(
                    Fn((Tuple<Model, GanttColumn> x) => x.Item2.Width),
                    Fn((double width, Tuple<Model, GanttColumn> x) => Msg.NewUpdateGanttColumns(new GanttColumns(Array.ConvertAll(x.Item1.GanttColumns.Columns,
                        c => c.Name == x.Item2.Name ? new GanttColumn(c.Name, width) : c))))).Invoke("Width"),
            });

        /// <summary>Each sort key of the revision history: its event kind and key number (0 primary, 1 secondary).</summary>
        private static readonly RevisionSortPlace[] revisionSortPlaces =
            RevisionEventKind.All.SelectMany(kind => Enumerable.Range(0, RevisionHistory.KeysPerKind).Select(number => Tuple.Create(kind, number))).ToArray();

        /// <summary>
        /// Item1.Item1 is the Model of the (model, dataset) pair, so the sort slots are read from
        /// the model's RevisionHistory and not from the dataset; the place gives the event kind and
        /// the key number. For a place (kind, 1) this is that kind's secondary slot, whose Key and
        /// Direction the KeyIndex and DirectionIndex bindings turn into indexes of
        /// RevisionSortKey.All and SortDirection.All.
        /// </summary>
        private static RevisionSortSlot revisionSortSlot(Tuple<ModelAndDataset, RevisionSortPlace> x) => x.Item1.Item1.RevisionHistory.Slot(x.Item2.Item1, x.Item2.Item2);

        /// <summary>The bindings of one sort key of the revision history: its key and direction, each picked by its index in All.</summary>
        private static FSharpList<Binding<Tuple<ModelAndDataset, RevisionSortPlace>, Msg>> revisionSortBindings() =>
            ListModule.OfArray(new[]
            {
                Binding.oneWay<Tuple<ModelAndDataset, RevisionSortPlace>, string, Msg>(Fn((Tuple<ModelAndDataset, RevisionSortPlace> x) => $"{x.Item2.Item1} key {x.Item2.Item2 + 1}")).Invoke("Label"),
                Binding.twoWay<Tuple<ModelAndDataset, RevisionSortPlace>, int, Msg>(
                    Fn((Tuple<ModelAndDataset, RevisionSortPlace> x) => Array.IndexOf(RevisionSortKey.All, revisionSortSlot(x).Key)),
                    Fn((int idx, Tuple<ModelAndDataset, RevisionSortPlace> x) => idx < 0 ? Msg.NoOp : Msg.NewChangeRevisionSortKey(x.Item2.Item1, x.Item2.Item2, RevisionSortKey.All[idx]))).Invoke("KeyIndex"),
                Binding.twoWay<Tuple<ModelAndDataset, RevisionSortPlace>, int, Msg>(
                    Fn((Tuple<ModelAndDataset, RevisionSortPlace> x) => Array.IndexOf(SortDirection.All, revisionSortSlot(x).Direction)),
                    Fn((int idx, Tuple<ModelAndDataset, RevisionSortPlace> x) => idx < 0 ? Msg.NoOp : Msg.NewChangeRevisionSortKeyDirection(x.Item2.Item1, x.Item2.Item2, SortDirection.All[idx]))).Invoke("DirectionIndex"),
            });

        /// <summary>
        /// Returns the binding still waiting for its name, so each use ends with .Invoke(name), the
        /// same shape as the Binding calls around it. The message comes from exec applied to the
        /// (model, dataset) pair current when the command runs, not when the list is built.
        /// </summary>
        private static FSharpFunc<string, Binding<ModelAndDataset, Msg>> datasetCmd(FSharpFunc<ModelAndDataset, Msg> exec) => Binding.cmd<ModelAndDataset, Msg>(exec);

        /// <summary>
        /// An index of the report's state, two-way: the view's -1 (nothing selected, as a list
        /// gives while its items change) sends nothing.
        /// </summary>
        private static FSharpFunc<string, Binding<ModelAndDataset, Msg>> reportIndex(Func<ReportViewState, int> get, Func<int, Msg> set) =>
            Binding.twoWay<ModelAndDataset, int, Msg>(Fn((ModelAndDataset x) => get(x.Item2.reportView)), Fn((int idx, ModelAndDataset x) => idx < 0 ? Msg.NoOp : set(idx)));

        /// <summary>A chart mode of the report as its index among all the modes.</summary>
        private static FSharpFunc<string, Binding<ModelAndDataset, Msg>> reportMode<T>(T[] all, Func<ReportViewState, T> get, Func<T, Msg> set) =>
            reportIndex(report => Array.IndexOf(all, get(report)), idx => set(all[idx]));

        /// <summary>A command on the series its parameter names (the series or its name).</summary>
        private static FSharpFunc<string, Binding<ModelAndDataset, Msg>> seriesCmd(Func<ActivityTimeSeries, ModelAndDataset, Msg> send) =>
            Binding.cmdParam<ModelAndDataset, Msg>(Fn((object series, ModelAndDataset x) => Enum.TryParse(series?.ToString(), out ActivityTimeSeries s) ? send(s, x) : Msg.NoOp));

        /// <summary>Moving a shown series up one place: the series above it moves down.</summary>
        private static Msg moveSeriesUp(ActivityTimeSeries series, ModelAndDataset x)
        {
            // IndexOf gives the series' place among the active ones, with 0 at the top, or -1 when
            // the series is not among them.
            int idx = x.Item2.Histograms.activeTimeSeries.IndexOf(series);
            // Only an index above 0 can move: the top series (0) and a series that is not shown
            // (-1) both send NoOp. With A, B and C shown and C moved up, idx is 2 and the event
            // carries (2, 1), so C takes place 1 and B, the one above it, moves down to place 2.
            return idx > 0 ? Msg.NewActivityTimeSeriesReordered(new ActivityTimeSeriesReorderedEventArgs(idx, idx - 1)) : Msg.NoOp;
        }

        /// <summary>The dataset's periods: each index with its number and dates, as the report labels a period.</summary>
        private static KeyValuePair<int, string>[] reportPeriods(PartitionedDataset dataset) =>
            ArrayModule.MapIndexed(new Report.ActivityHistograms.PeriodLabelFunc(dataset.scheduleData.baseDate), dataset.snapshotData.diffedSnapshotsArray.rawArrayUnsafe)
                .Select((label, idx) => new KeyValuePair<int, string>(idx, "Period " + (idx + 1) + ": " + string.Concat(label.Select(fragment => fragment.text))))
                .ToArray();

        /// <summary>
        /// The network's nodes, one for each activity as the Gantt has it (from the last snapshot
        /// that holds it): its text as the labels mode asks, and its colour as the colours mode
        /// asks, that of the entry of the mode's legend list that holds it: its WBS node, its
        /// calendar, its constraint, or the year its start or finish falls in (none, no colour).
        /// </summary>
        private static NetworkNodeView[] networkNodes(DatasetModelG dataset)
        {
            // The view state, the views and the loaded dataset are read once here and captured by
            // the local functions below, so the text and colour of every node come from the same
            // dataset model.
            NetworkViewState view = dataset.networkView;
            DatasetViews views = dataset.Views;
            // The loaded dataset holds the schedules and their inputs, indexed alike, and the base
            // date that the year colours count minutes from.
            ScheduleCaching.LoadedDataset loaded = dataset.loadedDataset;
            // Maps an activity id to its calendar id; it is filled before any node is coloured
            // because the calendar mode looks up each activity in it.
            var calendars = new Dictionary<int, int>();
            // The schedules are walked from the last back to the first, and TryAdd keeps the first
            // value added for an id, so each activity gets the calendar of the latest schedule
            // that holds it. If activity 7 is in schedules 0 and 2, schedule 2 is seen first and
            // its calendar is kept; schedule 0's later TryAdd leaves the entry as it is.
            for (int scheduleIdx = loaded.schedules.rawArrayUnsafe.Length - 1; scheduleIdx >= 0; scheduleIdx--)
            {
                // Only the ids a schedule lists are added, so an activity that no schedule lists
                // gets no entry, and the calendar case below reads an entry for every Gantt
                // activity with the dictionary's indexer, which throws KeyNotFoundException for a
                // missing key.
                foreach (int id in loaded.schedules.rawArrayUnsafe[scheduleIdx].ActivityIds.rawArrayUnsafe)
                {
                    // The inputs are read at the same index as the schedule whose ids are walked,
                    // and their activities array is indexed by activity id rather than by the id's
                    // position in ActivityIds.
                    calendars.TryAdd(id, loaded.scheduleInputs.rawArrayUnsafe[scheduleIdx].activities.rawArrayUnsafe[id].calendarId);
                }
            }
            // A date's colour is that of the first year view whose range holds it. The range is
            // half-open, start included and finish not, so a date equal to one year's finish falls
            // in the next year view and takes its colour; a date outside every year view gets
            // LegendColors.None.
            string yearColor(int minutes)
            {
                // Minutes are an offset from the loaded dataset's base date, the same way the
                // Gantt turns a remaining early start or finish into a date.
                DateTime date = loaded.baseDate.AddMinutes(minutes);
                // Array.Find gives null when no year view matches, and the ?. and ?? turn that
                // into LegendColors.None instead of throwing.
                return Array.Find(views.Timeline.yearViews, year => year.start <= date && date < year.finish)?.color ?? LegendColors.None;
            }
            string color(Gantt.GanttActivity activity)
            {
                // The switch is on the tag of the colours mode, so each case stands for one kind
                // of mode, whatever data a mode carries.
                switch (view.colorsMode.Tag)
                {
                    case ColorsMode.Tags.WbsColors:
                        // LegendColors.Of on the WBS node id is the same call the WBS tree's Color
                        // binding makes with the node's Id, so a network node and its node in the
                        // tree get the same colour.
                        return LegendColors.Of(activity.wbsNode);
                    case ColorsMode.Tags.CalendarColors:
                        // The calendar id from the dictionary above keys into the views'
                        // calendars; the colour is that of the activity's calendar in the latest
                        // schedule that holds the activity.
                        return views.Calendars[calendars[activity.id]].color;
                    case ColorsMode.Tags.ConstraintColors:
                        // The first constraint entry whose activity id matches gives the colour;
                        // an activity with no constraint entry gets LegendColors.None, and an
                        // activity with several entries takes the first one's colour.
                        return Array.Find(views.ActivityConstraints, constraint => constraint.activityId == activity.id)?.color ?? LegendColors.None;
                    case ColorsMode.Tags.StartDateColors:
                        // Start-date colours use the remaining early start, the date the
                        // activity's Gantt row starts from.
                        return yearColor(activity.remainingEarlyStart);
                    default:
                        // Every mode not named above colours by the year of the remaining early
                        // finish, the date the activity's Gantt row finishes on.
                        return yearColor(activity.remainingEarlyFinish);
                }
            }
            // One node for each activity of ganttView.activities, in that array's order and not
            // that of the Gantt's rows, so sorting, filtering or grouping the Gantt leaves the
            // nodes as they are. The label is the activity code in the IDs mode, the name in the
            // names mode and empty in every other mode; the name is passed to the node as well,
            // whatever the label.
            return dataset.ganttView.activities.Select(activity => new NetworkNodeView(activity.id, activity.name,
                view.labelsMode.IsActivityIds ? activity.code : view.labelsMode.IsActivityNames ? activity.name : "", color(activity))).ToArray();
        }

        /// <summary>The bindings of the loaded dataset, over (model, dataset).</summary>
        public static FSharpList<Binding<ModelAndDataset, Msg>> datasetBindings() =>
            ListModule.OfArray(new[]
            {
                Binding.oneWay<ModelAndDataset, string, Msg>(Fn((ModelAndDataset x) => x.Item1.Screen.ToString())).Invoke("ScreenName"),
                // Gantt
                Binding.twoWay<ModelAndDataset, int, Msg>(
                    Fn((ModelAndDataset x) => x.Item2.ganttView.selectedRow.IsSome ? x.Item2.ganttView.selectedRow.Value : -1),
                    Fn((int row, ModelAndDataset x) => Msg.NewGanttSelectRow(row < 0 ? FSharpValueOption<int>.ValueNone : FSharpValueOption<int>.NewValueSome(row)))).Invoke("GanttSelectedRow"),
                Binding.twoWay<ModelAndDataset, bool, Msg>(Fn((ModelAndDataset x) => x.Item2.ganttView.isLocked), Fn((bool locked, ModelAndDataset x) => Msg.NewSetGanttLock(locked))).Invoke("IsGanttLocked"),
                Binding.twoWay<ModelAndDataset, bool, Msg>(Fn((ModelAndDataset x) => x.Item2.ganttView.showExceptionLines), Fn((bool show, ModelAndDataset x) => Msg.NewSetGanttShowExceptionLines(show))).Invoke("ShowExceptionLines"),
                Binding.twoWay<ModelAndDataset, int, Msg>(
                    Fn((ModelAndDataset x) => Array.IndexOf(Startup.Gantt.ActivitySortFieldTable, x.Item2.ganttView.sortField)),
                    Fn((int idx, ModelAndDataset x) => idx < 0 ? Msg.NoOp : Msg.NewSetGanttSortField(Startup.Gantt.ActivitySortFieldTable[idx]))).Invoke("GanttSortFieldIndex"),
                Binding.twoWay<ModelAndDataset, bool, Msg>(Fn((ModelAndDataset x) => x.Item2.ganttView.sortIsAscending), Fn((bool ascending, ModelAndDataset x) => Msg.NewSetGanttSortFieldIsAscending(ascending))).Invoke("GanttSortIsAscending"),
                Binding.twoWay<ModelAndDataset, bool, Msg>(Fn((ModelAndDataset x) => x.Item2.ganttView.isGroupedByWbs), Fn((bool grouped, ModelAndDataset x) => Msg.NewSetGanttIsGroupedByWbs(grouped))).Invoke("IsGanttGroupedByWbs"),
                Binding.twoWay<ModelAndDataset, bool, Msg>(Fn((ModelAndDataset x) => x.Item2.ganttView.isFilteringEnabled), Fn((bool enabled, ModelAndDataset x) => Msg.NewSetGanttIsFilteringEnabled(enabled))).Invoke("IsGanttFilteringEnabled"),
                Binding.twoWay<ModelAndDataset, bool, Msg>(Fn((ModelAndDataset x) => x.Item2.ganttView.mustAllFiltersMatch), Fn((bool all, ModelAndDataset x) => Msg.NewSetGanttMustAllFiltersMatch(all))).Invoke("GanttMustAllFiltersMatch"),
                // The filter lists: the active filters and the others (none active). Each list keeps
                // which filter is picked and sets it one-way to source; the model keeps only whether
                // one is, which enables the list's Remove or Add button.
                Binding.oneWay<ModelAndDataset, GanttFilter[], Msg>(Fn((ModelAndDataset x) => x.Item2.ganttView.activeFilters)).Invoke("GanttActiveFilters"),
                Binding.oneWay<ModelAndDataset, GanttFilter[], Msg>(Fn((ModelAndDataset x) => Array.FindAll(GanttFilter.All, f => Array.IndexOf(x.Item2.ganttView.activeFilters, f) < 0))).Invoke("GanttNoneActiveFilters"),
                Binding.twoWayOpt<ModelAndDataset, GanttFilter, Msg>(
                    Fn((ModelAndDataset x) => FSharpValueOption<GanttFilter>.ValueNone),
                    Fn((FSharpValueOption<GanttFilter> picked, ModelAndDataset x) => picked.IsSome ? Msg.GanttActiveFilterSelected : Msg.GanttActiveFilterUnselected)).Invoke("SelectedGanttActiveFilter"),
                Binding.twoWayOpt<ModelAndDataset, GanttFilter, Msg>(
                    Fn((ModelAndDataset x) => FSharpValueOption<GanttFilter>.ValueNone),
                    Fn((FSharpValueOption<GanttFilter> picked, ModelAndDataset x) => picked.IsSome ? Msg.GanttNoneActiveFilterSelected : Msg.GanttNoneActiveFilterUnselected)).Invoke("SelectedGanttNoneActiveFilter"),
                Binding.oneWay<ModelAndDataset, bool, Msg>(Fn((ModelAndDataset x) => x.Item2.ganttView.isActiveFilterSelected)).Invoke("IsGanttActiveFilterSelected"),
                Binding.oneWay<ModelAndDataset, bool, Msg>(Fn((ModelAndDataset x) => x.Item2.ganttView.isNoneActiveFilterSelected)).Invoke("IsGanttNoneActiveFilterSelected"),
                Binding.cmdParam<ModelAndDataset, Msg>(Fn((object filter, ModelAndDataset x) => filter is GanttFilter f ? Msg.NewSetGanttFilterIsActive(f, true) : Msg.NoOp)).Invoke("AddGanttFilter"),
                Binding.cmdParam<ModelAndDataset, Msg>(Fn((object filter, ModelAndDataset x) => filter is GanttFilter f ? Msg.NewSetGanttFilterIsActive(f, false) : Msg.NoOp)).Invoke("RemoveGanttFilter"),
                // The selected activity's pane shown, and the selection of a row's activity in every view.
                Binding.twoWay<ModelAndDataset, int, Msg>(
                    Fn((ModelAndDataset x) => Array.IndexOf(GanttSubView.All, x.Item2.ganttView.subView)),
                    Fn((int idx, ModelAndDataset x) => idx < 0 ? Msg.NoOp : Msg.NewGanttChangeSelectedActivitySubView(GanttSubView.All[idx]))).Invoke("GanttSubViewIndex"),
                Binding.cmdParamIf<ModelAndDataset, Msg>(Fn((object id, ModelAndDataset x) => id is int activity
                    ? FSharpValueOption<Msg>.NewValueSome(Msg.NewSelectActivity(FSharpValueOption<int>.NewValueSome(activity)))
                    : FSharpValueOption<Msg>.ValueNone)).Invoke("SelectActivity"),
                // Network view
                Binding.twoWay<ModelAndDataset, int, Msg>(Fn((ModelAndDataset x) => Array.IndexOf(colorModes, x.Item2.networkView.colorsMode)), SetColorsModeFunc.Instance).Invoke("ColorsModeIndex"),
                Binding.oneWay<ModelAndDataset, bool, Msg>(IsWbsColorsFunc.Instance).Invoke("IsWbsColors"),
                Binding.oneWay<ModelAndDataset, bool, Msg>(IsCalendarColorsFunc.Instance).Invoke("IsCalendarColors"),
                Binding.oneWay<ModelAndDataset, bool, Msg>(IsConstraintColorsFunc.Instance).Invoke("IsConstraintColors"),
                Binding.oneWay<ModelAndDataset, bool, Msg>(IsDateColorsFunc.Instance).Invoke("IsDateColors"),
                Binding.twoWay<ModelAndDataset, int, Msg>(
                    Fn((ModelAndDataset x) => Array.IndexOf(LabelsMode.All, x.Item2.networkView.labelsMode)),
                    Fn((int idx, ModelAndDataset x) => idx < 0 ? Msg.NoOp : Msg.NewSetLabelsMode(LabelsMode.All[idx]))).Invoke("LabelsModeIndex"),
                // Built again only when what the nodes show may change: the activities, the labels
                // mode or the colours mode. The calendars, constraints and years of the views and the
                // loaded dataset that a node's colour also reads are replaced only together with the
                // activities (createDatasetModel; a WBS expansion keeps them).
                Binding.oneWayLazy<ModelAndDataset, DatasetModelG, NetworkNodeView[], Msg>(Fn((ModelAndDataset x) => x.Item2),
                    Fn((DatasetModelG a, DatasetModelG b) => a.ganttView.activities == b.ganttView.activities && a.networkView.labelsMode == b.networkView.labelsMode && a.networkView.colorsMode == b.networkView.colorsMode),
                    Fn<DatasetModelG, NetworkNodeView[]>(networkNodes)).Invoke("NetworkNodes"),
                Binding.twoWay<ModelAndDataset, bool, Msg>(Fn((ModelAndDataset x) => x.Item2.networkView.isLegendPaneExpanded), Fn((bool expanded, ModelAndDataset x) => Msg.NewSetIsLegendPaneExpanded(expanded))).Invoke("IsLegendPaneExpanded"),
                Binding.cmdParamIf<ModelAndDataset, Msg>(NetworkNodeClickedFunc.Instance).Invoke("NetworkNodeClicked"),
                Binding.cmdParamIf<ModelAndDataset, Msg>(GanttActivityRequestedFunc.Instance).Invoke("GanttActivityRequested"),
                Binding.cmdParam<ModelAndDataset, Msg>(Fn((object id, ModelAndDataset x) => id is int activityId ? Msg.NewGoToNetworkActivity(activityId) : Msg.NoOp)).Invoke("GoToNetworkActivity"),
                Binding.twoWay<ModelAndDataset, bool, Msg>(ShowDelayAnnotationsFunc.Instance, SetShowDelayAnnotationsFunc.Instance).Invoke("ShowDelayAnnotations"),
                datasetCmd(ToggleDelayAnnotationsFunc.Instance).Invoke("ToggleDelayAnnotations"),
                Binding.twoWayOpt<ModelAndDataset, AnnotationPage[], Msg>(GetAnnotationPagesFunc.Instance, SetAnnotationPagesFunc.Instance).Invoke("AnnotationPages"),
                Binding.oneWay<ModelAndDataset, int, Msg>(GetAnnotationPageIndexFunc.Instance).Invoke("AnnotationPageIndex"),
                Binding.oneWay<ModelAndDataset, int, Msg>(GetAnnotationPageNumberFunc.Instance).Invoke("AnnotationPageNumber"),
                Binding.oneWay<ModelAndDataset, AnnotationPage, Msg>(GetCurrentAnnotationPageFunc.Instance).Invoke("CurrentAnnotationPage"),
                datasetCmd(PrevAnnotationPageFunc.Instance).Invoke("PrevAnnotationPage"),
                datasetCmd(NextAnnotationPageFunc.Instance).Invoke("NextAnnotationPage"),
                // Report and forward arrows
                datasetCmd(ToggleAllArrowsFunc.Instance).Invoke("ToggleAllArrows"),
                datasetCmd(ToggleRightArrowsFunc.Instance).Invoke("ToggleRightArrows"),
                datasetCmd(NewScenarioArrowsFunc.Instance).Invoke("NewScenarioArrows"),
                Binding.oneWay<ModelAndDataset, string[], Msg>(Fn((ModelAndDataset x) => ArrowsAnalysisVM.LookaheadTexts.ToArray())).Invoke("ArrowsLookaheads"),
                Binding.twoWay<ModelAndDataset, int, Msg>(Fn((ModelAndDataset x) => x.Item2.arrows.LookaheadIndex),
                    Fn((int idx, ModelAndDataset x) => idx < 0 ? Msg.NoOp : Msg.NewForwardArrowsAnalysisAsyncMessage(ArrowsAnalysisVM.indexToLookahead[idx]))).Invoke("ArrowsLookaheadIndex"),
                Binding.oneWay<ModelAndDataset, string[], Msg>(Fn((ModelAndDataset x) => x.Item2.arrows.PeriodTexts(x.Item2.loadedDataset.baseDate))).Invoke("ArrowsPeriods"),
                Binding.twoWay<ModelAndDataset, int, Msg>(Fn((ModelAndDataset x) => x.Item2.arrows.PeriodIdx),
                    Fn((int idx, ModelAndDataset x) => idx < 0 ? Msg.NoOp : Msg.NewForwardArrowsAnalysisMessage(ExternalMessage.NewSelectPeriod(idx)))).Invoke("ArrowsPeriodIdx"),
                Binding.oneWay<ModelAndDataset, string[], Msg>(Fn((ModelAndDataset x) => x.Item2.arrows.ListedArrows(x.Item2.Views.Activities.views))).Invoke("Arrows"),
                Binding.oneWay<ModelAndDataset, Da.Report.ActivityHistograms.CumAccelPeriodTotals, Msg>(CumAccelPeriodTotalsSelector.Instance).Invoke("CumAccelPeriodTotals"),
                Binding.oneWay<ModelAndDataset, int, Msg>(PeriodCountSelector.Instance).Invoke("PeriodCount"),
                reportIndex(report => Array.IndexOf(ReportSection.All, report.section), Msg.NewGoToReportSectionIdx).Invoke("ReportSectionIndex"),
                Binding.cmdParam<ModelAndDataset, Msg>(Fn((object name, ModelAndDataset x) =>
                    Array.Find(ReportSection.All, s => s.ToString() == name as string) is ReportSection s ? Msg.NewGoToReportSection(s) : Msg.NoOp)).Invoke("GoToReportSection"),
                Binding.oneWay<ModelAndDataset, KeyValuePair<int, string>[], Msg>(Fn((ModelAndDataset x) => reportPeriods(x.Item2.partitionedDataset))).Invoke("ReportPeriods"),
                reportIndex(report => report.detailPeriodIdx, Msg.NewGoToPeriodDetail).Invoke("DetailPeriodIndex"),
                reportIndex(report => report.overviewPeriodIdx, Msg.NewGoToPeriodOverview).Invoke("OverviewPeriodIndex"),
                Binding.cmdParam<ModelAndDataset, Msg>(Fn((object idx, ModelAndDataset x) => idx is int i ? Msg.NewGoToPeriodCumAccel(i) : Msg.NoOp)).Invoke("GoToPeriodCumAccel"),
                Binding.oneWay<ModelAndDataset, string[][], Msg>(Fn((ModelAndDataset x) => projectFinishChart(x.Item2))).Invoke("ProjectFinishChart"),
                Binding.oneWay<ModelAndDataset, string[][], Msg>(Fn((ModelAndDataset x) => cumAccelChart(x.Item2))).Invoke("CumAccelChart"),
                Binding.oneWay<ModelAndDataset, string[][], Msg>(Fn((ModelAndDataset x) => projectRemDurChart(x.Item2))).Invoke("ProjectRemDurChart"),
                reportMode(ChartSeriesMode.All, report => report.projectFinishSeriesMode, Msg.NewSetProjectFinishChartSeriesMode).Invoke("ProjectFinishChartSeriesModeIndex"),
                reportMode(ChartXAxisMode.All, report => report.projectFinishXAxisMode, Msg.NewSetProjectFinishChartXAxisMode).Invoke("ProjectFinishChartXAxisModeIndex"),
                reportMode(ChartSeriesMode.All, report => report.cumAccelSeriesMode, Msg.NewSetCumAccelChartSeriesMode).Invoke("CumAccelChartSeriesModeIndex"),
                reportMode(ChartXAxisMode.All, report => report.cumAccelXAxisMode, Msg.NewSetCumAccelChartXAxisMode).Invoke("CumAccelChartXAxisModeIndex"),
                reportMode(ChartSeriesMode.All, report => report.remDurSeriesMode, Msg.NewSetProjectRemDurChartSeriesMode).Invoke("ProjectRemDurChartSeriesModeIndex"),
                reportMode(ChartXAxisMode.All, report => report.remDurXAxisMode, Msg.NewSetProjectRemDurChartXAxisMode).Invoke("ProjectRemDurChartXAxisModeIndex"),
                Binding.oneWay<ModelAndDataset, ObservableCollection<ActivityTimeSeries>, Msg>(Fn((ModelAndDataset x) => x.Item2.Histograms.activeTimeSeries)).Invoke("ActiveTimeSeries"),
                seriesCmd((series, x) => Msg.NewAddActivityTimeSeries(series)).Invoke("AddActivityTimeSeries"),
                seriesCmd((series, x) => Msg.NewRemoveActivityTimeSeries(series)).Invoke("RemoveActivityTimeSeries"),
                seriesCmd(moveSeriesUp).Invoke("ActivityTimeSeriesReordered"),
                Binding.oneWay<ModelAndDataset, string, Msg>(Fn((ModelAndDataset x) => x.Item2.reportView.lookAheadDays.IsSome ? x.Item2.reportView.lookAheadDays.Value + " days look-ahead" : "No look-ahead")).Invoke("ReportLookAhead"),
                Binding.oneWay<ModelAndDataset, string, Msg>(Fn((ModelAndDataset x) => x.Item2.reportView.isCumulativeText ? "Cumulative" : "Current")).Invoke("ReportTextMode"),
                // Analysis
                Binding.twoWay<ModelAndDataset, ElementHandle, Msg>(GetTargetActivityViewFunc.Instance, SetTargetActivityViewFunc.Instance).Invoke("TargetActivityView"),
                Binding.oneWay<ModelAndDataset, bool, Msg>(GetNearCriticalEditingFunc.Instance).Invoke("IsEditingNearCritical"),
                Binding.twoWay<ModelAndDataset, double, Msg>(GetNearCriticalFunc.Instance, EditNearCriticalFunc.Instance).Invoke("NearCritical"),
                datasetCmd(StartNearCriticalEditFunc.Instance).Invoke("StartNearCriticalEdit"),
                datasetCmd(CancelNearCriticalEditFunc.Instance).Invoke("CancelNearCriticalEdit"),
                datasetCmd(SubmitNearCriticalEditFunc.Instance).Invoke("SubmitNearCriticalEdit"),
                datasetCmd(ClearNearCriticalFunc.Instance).Invoke("ClearNearCritical"),
                Binding.oneWay<ModelAndDataset, SimulationSettingsVM, Msg>(GetSimulationSettingsFunc.Instance).Invoke("SimulationSettings"),
                datasetCmd(OpenAnalysisSettingsFunc.Instance).Invoke("OpenAnalysisSettings"),
                datasetCmd(UpdateAnalysisSettingsFunc.Instance).Invoke("UpdateAnalysisSettings"),
                datasetCmd(CloseAnalysisSettingsMsg.Instance).Invoke("CloseAnalysisSettings"),
                Binding.twoWay<ModelAndDataset, bool, Msg>(
                    Fn((ModelAndDataset x) => x.Item2.partitionedDataset.scheme.IsMonthly),
                    Fn((bool monthly, ModelAndDataset x) => Msg.NewSetPartitionScheme(monthly ? PartitionScheme.Monthly : PartitionScheme.EverySnapshot))).Invoke("IsMonthlyPartitionScheme"),
                // Reference lists
                Binding.subModelSeq<ModelAndDataset, WbsNodeView[], WbsNodeView, int, Msg>(WbsRootNodes.Instance, WbsNodeId.Instance, WbsNodeBindingsFactory.Instance).Invoke("WbsRootNodes"),
                Binding.oneWay<ModelAndDataset, ActivityConstraintView[], Msg>(ActivityConstraintsSelector.Instance).Invoke("ActivityConstraints"),
                Binding.oneWay<ModelAndDataset, CalendarView[], Msg>(CalendarsSelector.Instance).Invoke("Calendars"),
                Binding.oneWay<ModelAndDataset, TimeRangeView[], Msg>(YearViewsSelector.Instance).Invoke("YearViews"),
                Binding.oneWay<ModelAndDataset, ActivityViews, Msg>(ActivitiesSelector.Instance).Invoke("Activities"),
                // Find
                Binding.oneWay<ModelAndDataset, bool, Msg>(IsFindEnabledSelector.Instance).Invoke("IsFindEnabled"),
                Binding.twoWay<ModelAndDataset, bool, Msg>(IsFindActiveSelector.Instance, SetIsFindActiveMsg.Instance).Invoke("IsFindActive"),
                Binding.oneWay<ModelAndDataset, bool, Msg>(HasActivityToFindSelector.Instance).Invoke("HasActivityToFind"),
                datasetCmd(ToggleFindMsg.Instance).Invoke("ToggleFind"),
                Binding.twoWayOpt<ModelAndDataset, ElementHandle, Msg>(ActivityToFindHandleSelector.Instance, SetActivityToFindMsg.Instance).Invoke("ActivityToFind"),
                datasetCmd(GoToActivityToFindMsg.Instance).Invoke("GoToActivityToFind"),
                Binding.twoWay<ModelAndDataset, string, Msg>(Fn((ModelAndDataset x) => x.Item2.Find.Text), Fn((string text, ModelAndDataset x) => Msg.NewFindActivity(text ?? ""))).Invoke("FindText"),
                // Links and clipboard
                Binding.cmdParam<ModelAndDataset, Msg>(CopyToClipboardMsg.Instance).Invoke("CopyToClipboard"),
                Binding.cmdParam<ModelAndDataset, Msg>(GoToUrlMsg.Instance).Invoke("GoToUrl"),
                Binding.oneWay<ModelAndDataset, string[], Msg>(Fn((ModelAndDataset x) => x.Item2.loadedDataset.snapshotsToLoad.rawArrayUnsafe.Select(snapshot => snapshot.filePath).ToArray())).Invoke("SnapshotFiles"),
                // Timeline
                Binding.oneWay<ModelAndDataset, TimelineNode[], Msg>(Fn((ModelAndDataset x) => x.Item2.timeline.nodes)).Invoke("TimelineNodes"),
                Binding.cmdParam<ModelAndDataset, Msg>(Fn((object node, ModelAndDataset x) => Msg.NewSelectTimelineNode(node is TimelineNode n ? FSharpValueOption<TimelineNode>.NewValueSome(n) : FSharpValueOption<TimelineNode>.ValueNone))).Invoke("SelectTimelineNode"),
                Binding.oneWay<ModelAndDataset, object, Msg>(Fn((ModelAndDataset x) => x.Item2.timeline.details.IsSome ? (object)x.Item2.timeline.details.Value : null)).Invoke("TimelineNodeDetails"),
                Binding.subModelSeq<ModelAndDataset, RevisionSortPlace[], RevisionSortPlace, int, Msg>(
                    Fn((ModelAndDataset x) => revisionSortPlaces),
                    Fn((RevisionSortPlace place) => place.Item1.Tag * RevisionHistory.KeysPerKind + place.Item2),
                    Fn((Unit _) => revisionSortBindings())).Invoke("RevisionSortKeys"),
            });

        /// <summary>
        /// The message is fixed when the list is built and the model is ignored, so each command
        /// made here sends that one Msg whatever the model holds at the time; for example the
        /// ExpandAll binding always sends Msg.ExpandAll and leaves it to the update to decide what
        /// applies.
        /// </summary>
        private static FSharpFunc<string, Binding<Model, Msg>> modelCmd(Msg msg) => Binding.cmd<Model, Msg>(Fn((Model _) => msg));

        /// <summary>The main window's bindings.</summary>
        public static FSharpList<Binding<Model, Msg>> bindings() =>
            ListModule.OfArray(new[]
            {
                Binding.oneWay<Model, string, Msg>(Fn((Model m) => m.Caption)).Invoke("Caption"),
                Binding.cmdParam<Model, Msg>(Fn((object name, Model m) =>
                    Array.Find(Screen.All, s => s.ToString() == name as string) is Screen s ? Msg.NewSelectScreen(s) : Msg.NoOp)).Invoke("SelectScreen"),
                modelCmd(Msg.OpenDataset).Invoke("OpenDataset"),
                modelCmd(Msg.SendLogsAndSave).Invoke("SendLogsAndSave"),
                modelCmd(Msg.ShutDown).Invoke("SaveAndClose"),
                modelCmd(Msg.ClickContinue).Invoke("ClickContinue"),
                modelCmd(Msg.AskTelemetryPermission).Invoke("AskTelemetryPermission"),
                modelCmd(Msg.AcceptNewVersionUpdate).Invoke("AcceptNewVersionUpdate"),
                // About and new version
                Binding.oneWay<Model, string, Msg>(VersionText.Instance).Invoke("VersionText"),
                Binding.cmdParam<Model, Msg>(AboutGoToUrlMsg.Instance).Invoke("AboutGoToUrl"),
                Binding.cmd<Model, Msg>(DownloadNewVersionMsg.Instance).Invoke("DownloadNewVersion"),
                Binding.oneWay<Model, bool, Msg>(HasNewDownloadSelector.Instance).Invoke("HasNewDownload"),
                Binding.oneWay<Model, string, Msg>(NewDownloadUrlSelector.Instance).Invoke("NewDownloadUrl"),
                Binding.cmd<Model, Msg>(ShowVersionsWebpageMsg.Instance).Invoke("ShowVersionsWebpage"),
                Binding.cmdParam<Model, Msg>(AboutCopyToClipboardMsg.Instance).Invoke("AboutCopyToClipboard"),
                // Layout
                Binding.twoWay<Model, ScreenPaneState, Msg>(ArrowsBottomPaneSelector.Instance, SetArrowsBottomPaneMsg.Instance).Invoke("ArrowsBottomPane"),
                Binding.twoWay<Model, ScreenPaneState, Msg>(TimelinePaneSelector.Instance, SetTimelinePaneMsg.Instance).Invoke("TimelinePane"),
                Binding.twoWay<Model, ScreenPaneState, Msg>(TimelineDetailsPaneSelector.Instance, SetTimelineDetailsPaneMsg.Instance).Invoke("TimelineDetailsPane"),
                Binding.twoWay<Model, ScreenPaneState, Msg>(BottomPaneSelector.Instance, SetBottomPaneMsg.Instance).Invoke("BottomPane"),
                Binding.twoWay<Model, ScreenPaneState, Msg>(GanttPaneSelector.Instance, SetGanttPaneMsg.Instance).Invoke("GanttPane"),
                // Controllers
                Binding.oneWay<Model, ActivityHistogramsTableController, Msg>(ActivityHistogramsTableSelector.Instance).Invoke("ActivityHistogramsTable"),
                Binding.oneWay<Model, SuperGridBoxController, Msg>(HistogramsGridBoxSelector.Instance).Invoke("HistogramsGridBox"),
                Binding.oneWay<Model, GanttController, Msg>(GanttSelector.Instance).Invoke("Gantt"),
                Binding.oneWay<Model, SelectedActivityDetailsController, Msg>(SelectedActivityDetailsSelector.Instance).Invoke("SelectedActivityDetails"),
                Binding.oneWay<Model, ScheduleDetailsController, Msg>(Fn((Model _) => controllers.ScheduleDetails)).Invoke("ScheduleDetails"),
                // Dialogs
                Binding.oneWay<Model, bool, Msg>(Fn((Model m) => m.ModalDisplay.IsCalculationProgress)).Invoke("IsCalculating"),
                Binding.oneWay<Model, CalculationProgressVM, Msg>(Fn((Model _) => calculationProgress)).Invoke("CalculationProgress"),
                Binding.oneWay<Model, string, Msg>(Fn((Model m) => m.ModalDisplay is ModalDisplay.SimpleMessage s ? s.item : m.ModalDisplay is ModalDisplay.Exporting e ? "Exporting " + e.item : "")).Invoke("ModalMessage"),
                Binding.oneWay<Model, bool, Msg>(Fn((Model m) => m.ModalDisplay.IsSimpleMessage || m.ModalDisplay.IsExporting)).Invoke("HasModalMessage"),
                Binding.oneWay<Model, bool, Msg>(Fn((Model m) => m.ModalDisplay.IsExporting)).Invoke("IsExporting"),
                Binding.oneWay<Model, bool, Msg>(Fn((Model m) => m.ModalDisplay.IsExportReportDialog)).Invoke("IsExportReportDialogOpen"),
                Binding.oneWay<Model, Gantt.ExportVM, Msg>(Fn((Model m) => m.ModalDisplay is ModalDisplay.ExportReportDialog d ? d.item : null)).Invoke("ExportReportDialog"),
                Binding.oneWay<Model, bool, Msg>(Fn((Model m) => m.ModalDisplay.IsAnalysisSettings)).Invoke("IsAnalysisSettingsOpen"),
                modelCmd(Msg.CloseDialog).Invoke("CloseDialog"),
                modelCmd(Msg.OpenExportReportDialog).Invoke("OpenExportReportDialog"),
                modelCmd(Msg.ExportReport).Invoke("ExportReport"),
                modelCmd(Msg.CancelReportExport).Invoke("CancelReportExport"),
                modelCmd(Msg.ExportGantt).Invoke("ExportGantt"),
                modelCmd(Msg.CancelGanttExport).Invoke("CancelGanttExport"),
                modelCmd(Msg.ExportTimelineExceptions).Invoke("ExportTimelineExceptions"),
                modelCmd(Msg.CancelExportTimelineExceptions).Invoke("CancelExportTimelineExceptions"),
                // Commands of the dataset's views
                modelCmd(Msg.GanttFindNext).Invoke("GanttFindNext"),
                modelCmd(Msg.GanttFindPrevious).Invoke("GanttFindPrevious"),
                modelCmd(Msg.GanttCycleNextSubView).Invoke("GanttCycleNextSubView"),
                Binding.subModelSeq<Model, GanttColumn[], GanttColumn, string, Msg>(
                    Fn((Model m) => m.GanttColumns.Columns), Fn((GanttColumn c) => c.Name), Fn((Unit _) => ganttColumnBindings())).Invoke("GanttColumns"),
                modelCmd(Msg.ExpandAll).Invoke("ExpandAll"),
                modelCmd(Msg.CollapseAll).Invoke("CollapseAll"),
                modelCmd(Msg.ClearFind).Invoke("ClearFind"),
                modelCmd(Msg.ClearTargetActivityView).Invoke("ClearTargetActivityView"),
                modelCmd(Msg.EditReportLookAhead).Invoke("EditReportLookAhead"),
                modelCmd(Msg.ClearReportLookAhead).Invoke("ClearReportLookAhead"),
                modelCmd(Msg.ClearTimelineReportOptions).Invoke("ClearTimelineReportOptions"),
                modelCmd(Msg.ClickCurCumText).Invoke("ClickCurCumText"),
                modelCmd(Msg.GoToXAxisExtremeToFit).Invoke("GoToXAxisExtremeToFit"),
                // Screens
                Binding.oneWay<Model, bool, Msg>(Fn((Model m) => m.DatasetManagement.IsSome)).Invoke("IsDatasetScreenOpen"),
                Binding.oneWay<Model, bool, Msg>(Fn((Model m) => m.ReferenceDatasetAnalysis.IsSome)).Invoke("HasDataset"),
                Binding.subModelOpt<Model, DatasetManagement.OpenProjectModel, DatasetManagement.Msg, Msg>(
                    Fn((Model m) => m.DatasetManagement),
                    Fn<DatasetManagement.Msg, Msg>(Msg.NewDatasetManagement),
                    Fn((Unit _) => DatasetManagement.bindings<Model>())).Invoke("DatasetManagement"),
                Binding.subModelOpt<Model, DatasetModelG, Msg>(
                    Fn((Model m) => m.ReferenceDatasetAnalysis),
                    Fn((Unit _) => datasetBindings())).Invoke("DatasetAnalysis"),
            });
    }
}
