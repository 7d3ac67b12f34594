/*
 * Supplies small, stateless function objects that connect a WPF view to the application model, as
 * getters, setters and message factories of the shapes Elmish.WPF bindings take. Most read from a
 * pair of the top-level Model and the open dataset's DatasetModel, while the About and pane ones
 * read the Model alone. Getters pull a single value out of the model, such as WBS nodes,
 * calendars, find state, histogram totals, pane states or UI controllers. Setters and commands
 * turn a view value into a Msg for the update loop, and some of them first check that no modal is
 * open. Each class keeps one shared static Instance, and none of them holds state between calls.
 */
using System;
using System.Diagnostics;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Microsoft.FSharp.Core.OptimizedClosures;
using Elmish.WPF;

namespace Da
{
    using Da.Shared;
    using Views;
    using Controls;
    using Annotations;
    using static Gantt;
    using WbsTrees;
    using static Types;

    public static partial class Program
    {
        internal sealed partial class CloseAnalysisSettingsMsg : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, Msg>
        {
            /// <summary>
            /// Ignores the model pair entirely and always yields the same message, so whenever this
            /// command fires it requests closing the analysis settings.
            /// </summary>
            public override Msg Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                return Program.Msg.CloseAnalysisSettings;
            }

            /// <summary>
            /// One shared instance is enough because the closure has no fields, so callers reuse it
            /// instead of allocating per binding.
            /// </summary>
            internal static readonly CloseAnalysisSettingsMsg Instance = new CloseAnalysisSettingsMsg();
        }

        /// <summary>
        /// Lets instances be serialized with whatever holds them; the class has no instance fields,
        /// so there is nothing beyond the type to persist.
        /// </summary>
        [Serializable]
        internal sealed class WbsRootNodes : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, WbsNodeView[]>
        {
            /// <summary>
            /// Marks the empty constructor as non-user code, so the debugger steps over it rather
            /// than into it.
            /// </summary>
            [DebuggerNonUserCode]
            internal WbsRootNodes()
            {
            }

            public override WbsNodeView[] Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                // Only the dataset half of the pair matters here; the top-level Model in Item1 is
                // not read.
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                // Wraps the single WBS root in a one-element array, so a consumer that expects a
                // collection of top-level nodes gets exactly one, the root, and reaches the rest
                // of the tree through that node.
                return new WbsNodeView[]
                {
                  dataset.Views.WbsRoot
                };
            }

            internal static readonly WbsRootNodes Instance = new WbsRootNodes();
        }

        [Serializable]
        internal sealed class WbsNodeId : FSharpFunc<WbsNodeView, int>
        {
            [DebuggerNonUserCode]
            internal WbsNodeId()
            {
            }

            /// <summary>
            /// Projects a node to its Id, giving each tree item an integer identity separate from
            /// the node object itself.
            /// </summary>
            public override int Invoke(WbsNodeView node)
            {
                return node.Id;
            }

            internal static readonly WbsNodeId Instance = new WbsNodeId();
        }

        [Serializable]
        internal sealed class WbsNodeBindingsFactory : FSharpFunc<Unit, FSharpList<Binding<Tuple<Tuple<Model, DatasetModel<GanttViewState>>, WbsNodeView>, Msg>>>
        {
            [DebuggerNonUserCode]
            internal WbsNodeBindingsFactory()
            {
            }

            /// <summary>
            /// The Unit argument carries no data; the call only specialises wbsNodeBindings to the
            /// pair type, so each node's bindings see both the outer model pair and the node
            /// itself.
            /// </summary>
            public override FSharpList<Binding<Tuple<Tuple<Model, DatasetModel<GanttViewState>>, WbsNodeView>, Msg>> Invoke(Unit a)
            {
                return wbsNodeBindings<Tuple<Model, DatasetModel<GanttViewState>>>();
            }

            internal static readonly WbsNodeBindingsFactory Instance = new WbsNodeBindingsFactory();
        }

        [Serializable]
        internal sealed class ActivityConstraintsSelector : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, ActivityConstraintView[]>
        {
            [DebuggerNonUserCode]
            internal ActivityConstraintsSelector()
            {
            }

            public override ActivityConstraintView[] Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                // Returns the dataset's constraint array as stored, so the view shows whatever
                // array the dataset currently holds.
                return dataset.Views.ActivityConstraints;
            }

            internal static readonly ActivityConstraintsSelector Instance = new ActivityConstraintsSelector();
        }

        [Serializable]
        internal sealed class CalendarsSelector : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, CalendarView[]>
        {
            [DebuggerNonUserCode]
            internal CalendarsSelector()
            {
            }

            public override CalendarView[] Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                return dataset.Views.Calendars;
            }

            internal static readonly CalendarsSelector Instance = new CalendarsSelector();
        }

        [Serializable]
        internal sealed class YearViewsSelector : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, TimeRangeView[]>
        {
            [DebuggerNonUserCode]
            internal YearViewsSelector()
            {
            }

            public override TimeRangeView[] Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                // Reads the year entries from the dataset's timeline views, one level deeper than
                // the other selectors, which read straight off Views.
                return dataset.Views.Timeline.yearViews;
            }

            internal static readonly YearViewsSelector Instance = new YearViewsSelector();
        }

        [Serializable]
        internal sealed class ActivitiesSelector : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, ActivityViews>
        {
            [DebuggerNonUserCode]
            internal ActivitiesSelector()
            {
            }

            public override ActivityViews Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                // Hands over the whole ActivityViews value rather than an array, leaving any
                // further projection to whatever consumes it.
                return dataset.Views.Activities;
            }

            internal static readonly ActivitiesSelector Instance = new ActivitiesSelector();
        }

        [Serializable]
        internal sealed class IsFindEnabledSelector : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, bool>
        {
            [DebuggerNonUserCode]
            internal IsFindEnabledSelector()
            {
            }

            public override bool Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                // Reports whether find can be used at all, which is separate from whether it is
                // currently active (see the next selector).
                return dataset.Find.IsEnabled;
            }

            internal static readonly IsFindEnabledSelector Instance = new IsFindEnabledSelector();
        }

        [Serializable]
        internal sealed class IsFindActiveSelector : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, bool>
        {
            [DebuggerNonUserCode]
            internal IsFindActiveSelector()
            {
            }

            public override bool Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                // Reports the current on/off state of find as stored in the dataset's Find state.
                return dataset.Find.IsActive;
            }

            internal static readonly IsFindActiveSelector Instance = new IsFindActiveSelector();
        }

        [Serializable]
        internal sealed class SetIsFindActiveMsg : FSharpFunc<bool, Tuple<Model, DatasetModel<GanttViewState>>, Msg>
        {
            [DebuggerNonUserCode]
            internal SetIsFindActiveMsg()
            {
            }

            /// <summary>
            /// Setter form: the view supplies the new bool and the model pair is ignored. Its
            /// second argument is false, whereas ToggleFindMsg sends true, so the two paths stay
            /// distinguishable to the handler.
            /// </summary>
            public override Msg Invoke(bool isActive, Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                return Msg.NewSetIsFindActive(isActive, false);
            }

            internal static readonly SetIsFindActiveMsg Instance = new SetIsFindActiveMsg();
        }

        [Serializable]
        internal sealed class HasActivityToFindSelector : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, bool>
        {
            [DebuggerNonUserCode]
            internal HasActivityToFindSelector()
            {
            }

            public override bool Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                // Requires find to be active before looking at the target; with IsActive false
                // this returns false even when ActivityToFind still holds a value.
                if (dataset.Find.IsActive) {
                    // With find active, the answer is simply whether a target exists: ValueSome
                    // gives true and ValueNone gives false.
                    FSharpValueOption<ActivityToFind> activityToFind = dataset.Find.ActivityToFind;
                    return activityToFind.IsSome;
                }

                else {
                    return false;
                }
            }

            internal static readonly HasActivityToFindSelector Instance = new HasActivityToFindSelector();
        }

        [Serializable]
        internal sealed class ToggleFindMsg : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, Msg>
        {
            [DebuggerNonUserCode]
            internal ToggleFindMsg()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                // The toggle is allowed only when no modal is shown; the check uses F# structural
                // equality through GenericEqualityComparer, not reference equality.
                ModalDisplay modal = model.ModalDisplay;
                ModalDisplay noModal = Program.ModalDisplay.NoModal;
                // Example: with no modal and Find.IsActive true, this yields
                // SetIsFindActive(false, true). With any modal open it yields NoOp, and find is
                // left as it was.
                if (modal.Equals(noModal, LanguagePrimitives.GenericEqualityComparer)) {
                    return Msg.NewSetIsFindActive(!dataset.Find.IsActive, true);
                }

                else {
                    return Msg.NoOp;
                }
            }

            internal static readonly ToggleFindMsg Instance = new ToggleFindMsg();
        }

        [Serializable]
        internal sealed class ActivityToFindHandle : FSharpFunc<ActivityToFind, ElementHandle>
        {
            [DebuggerNonUserCode]
            internal ActivityToFindHandle()
            {
            }

            public override ElementHandle Invoke(ActivityToFind activityToFind)
            {
                // Used as the mapping function below, so it runs only when a target is present.
                return activityToFind.Handle;
            }

            internal static readonly ActivityToFindHandle Instance = new ActivityToFindHandle();
        }

        [Serializable]
        internal sealed class ActivityToFindHandleSelector : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, FSharpValueOption<ElementHandle>>
        {
            [DebuggerNonUserCode]
            internal ActivityToFindHandleSelector()
            {
            }

            public override FSharpValueOption<ElementHandle> Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                // ValueOption.Map keeps ValueNone as ValueNone and turns ValueSome target into
                // ValueSome target.Handle, so the view gets either the target's handle or no
                // handle.
                return ValueOption.Map<ActivityToFind, ElementHandle>(ActivityToFindHandle.Instance, dataset.Find.ActivityToFind);
            }

            internal static readonly ActivityToFindHandleSelector Instance = new ActivityToFindHandleSelector();
        }

        [Serializable]
        internal sealed class SetActivityToFindMsg : FSharpFunc<FSharpValueOption<ElementHandle>, Tuple<Model, DatasetModel<GanttViewState>>, Msg>
        {
            [DebuggerNonUserCode]
            internal SetActivityToFindMsg()
            {
            }

            /// <summary>
            /// Forwards the handle exactly as given, including ValueNone, which leaves the handler
            /// to decide what an absent handle means, and always passes true as the second
            /// argument.
            /// </summary>
            public override Msg Invoke(FSharpValueOption<ElementHandle> handle, Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                return Msg.NewSetActivityToFind(handle, true);
            }

            internal static readonly SetActivityToFindMsg Instance = new SetActivityToFindMsg();
        }

        [Serializable]
        internal sealed class GoToActivityToFindMsg : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, Msg>
        {
            [DebuggerNonUserCode]
            internal GoToActivityToFindMsg()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                // Two guards must both pass: a target must exist and no modal may be shown.
                // Failing either one gives NoOp.
                FSharpValueOption<ActivityToFind> activityToFind = dataset.Find.ActivityToFind;
                if (activityToFind.IsSome) {
                    ModalDisplay modal = model.ModalDisplay;
                    ModalDisplay noModal = Program.ModalDisplay.NoModal;
                    // Uses the same structural NoModal comparison as ToggleFindMsg, so find
                    // commands are ignored in the same way while a modal is up.
                    if (modal.Equals(noModal, LanguagePrimitives.GenericEqualityComparer)) {
                        ActivityToFind found = activityToFind.Item;
                        // Re-sends the current target's handle through the same message the setter
                        // uses, so the handler runs again for an unchanged target and the view can
                        // move to it.
                        return Msg.NewSetActivityToFind(FSharpValueOption<ElementHandle>.NewValueSome(found.Handle), true);
                    }

                    else {
                        // Target present but a modal is open, so nothing happens.
                        return Msg.NoOp;
                    }
                }

                else {
                    // No target to go to, so nothing happens.
                    return Msg.NoOp;
                }
            }

            internal static readonly GoToActivityToFindMsg Instance = new GoToActivityToFindMsg();
        }

        [Serializable]
        internal sealed class ScreenSelector : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, Screen>
        {
            [DebuggerNonUserCode]
            internal ScreenSelector()
            {
            }

            public override Screen Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                // Unlike most selectors here, this one reads from the top-level Model in Item1 and
                // ignores the dataset.
                Model m = modelAndDataset.Item1;
                return m.Screen;
            }

            internal static readonly ScreenSelector Instance = new ScreenSelector();
        }

        [Serializable]
        internal sealed class CopyToClipboardMsg : FSharpFunc<object, Tuple<Model, DatasetModel<GanttViewState>>, Msg>
        {
            [DebuggerNonUserCode]
            internal CopyToClipboardMsg()
            {
            }

            /// <summary>
            /// The view passes an untyped object, so the value is type-tested before use.
            /// </summary>
            public override Msg Invoke(object text, Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                // The is-pattern fails for null and for any non-string, so those inputs copy
                // nothing and do not throw.
                if (text is string textToCopy) {
                    // The clipboard write happens right here while the message is built, not later
                    // in the update loop, and WPF's Clipboard has to be called from an STA thread.
                    System.Windows.Clipboard.SetText(textToCopy);
                }

                // Always NoOp, whether or not anything was copied, because the clipboard write is
                // the whole effect and the model does not change.
                return Msg.NoOp;
            }

            internal static readonly CopyToClipboardMsg Instance = new CopyToClipboardMsg();
        }

        [Serializable]
        internal sealed class GoToUrlMsg : FSharpFunc<object, Tuple<Model, DatasetModel<GanttViewState>>, Msg>
        {
            [DebuggerNonUserCode]
            internal GoToUrlMsg()
            {
            }

            public override Msg Invoke(object url, Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                // Only a non-null string becomes a GoToUrl message; anything else, null included,
                // turns into NoOp.
                if (url is string urlText) {
                    return Msg.NewGoToUrl(urlText);
                }

                else {
                    return Msg.NoOp;
                }
            }

            internal static readonly GoToUrlMsg Instance = new GoToUrlMsg();
        }

        [Serializable]
        internal sealed class CumAccelPeriodTotalsSelector : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, Da.Report.ActivityHistograms.CumAccelPeriodTotals>
        {
            [DebuggerNonUserCode]
            internal CumAccelPeriodTotalsSelector()
            {
            }

            public override Da.Report.ActivityHistograms.CumAccelPeriodTotals Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                // Reads the cumulative per-period totals straight from the dataset's histogram
                // data, without copying.
                return dataset.Histograms.cumAccelDetailPeriodTotals;
            }

            internal static readonly CumAccelPeriodTotalsSelector Instance = new CumAccelPeriodTotalsSelector();
        }

        [Serializable]
        internal sealed class PeriodCountSelector : FSharpFunc<Tuple<Model, DatasetModel<GanttViewState>>, int>
        {
            [DebuggerNonUserCode]
            internal PeriodCountSelector()
            {
            }

            public override int Invoke(Tuple<Model, DatasetModel<GanttViewState>> modelAndDataset)
            {
                DatasetModel<GanttViewState> dataset = modelAndDataset.Item2;
                // Period count from the same histogram data, typically read alongside the totals
                // above.
                return dataset.Histograms.numPeriods;
            }

            internal static readonly PeriodCountSelector Instance = new PeriodCountSelector();
        }

        [Serializable]
        internal sealed class VersionText : FSharpFunc<Model, string>
        {
            [DebuggerNonUserCode]
            internal VersionText()
            {
            }

            /// <summary>
            /// Ignores the model and returns a fixed literal, so the displayed text changes only
            /// when this string is edited.
            /// </summary>
            public override string Invoke(Model model)
            {
                return "0.85.0 [BETA]";
            }

            internal static readonly VersionText Instance = new VersionText();
        }

        [Serializable]
        internal sealed class AboutGoToUrlMsg : FSharpFunc<object, Model, Msg>
        {
            [DebuggerNonUserCode]
            internal AboutGoToUrlMsg()
            {
            }

            /// <summary>
            /// Same string test as GoToUrlMsg, but this form takes the bare Model instead of the
            /// model and dataset pair.
            /// </summary>
            public override Msg Invoke(object url, Model model)
            {
                if (url is string urlText) {
                    return Msg.NewGoToUrl(urlText);
                }

                else {
                    return Msg.NoOp;
                }
            }

            internal static readonly AboutGoToUrlMsg Instance = new AboutGoToUrlMsg();
        }

        [Serializable]
        internal sealed class DownloadNewVersionMsg : FSharpFunc<Model, Msg>
        {
            [DebuggerNonUserCode]
            internal DownloadNewVersionMsg()
            {
            }

            public override Msg Invoke(Model model)
            {
                // Sends the same message as ShowVersionsWebpageMsg but with true instead of false,
                // so the handler can tell the download request apart from a plain visit.
                return Msg.NewGoToVersionsWebpage(true);
            }

            internal static readonly DownloadNewVersionMsg Instance = new DownloadNewVersionMsg();
        }

        [Serializable]
        internal sealed class HasNewDownloadSelector : FSharpFunc<Model, bool>
        {
            [DebuggerNonUserCode]
            internal HasNewDownloadSelector()
            {
            }

            public override bool Invoke(Model m)
            {
                // True exactly when the model holds a new-version value; the string's contents are
                // not checked.
                FSharpValueOption<string> download = m.NewVersion;
                return download.IsSome;
            }

            internal static readonly HasNewDownloadSelector Instance = new HasNewDownloadSelector();
        }

        [Serializable]
        internal sealed class NewDownloadUrlSelector : FSharpFunc<Model, string>
        {
            [DebuggerNonUserCode]
            internal NewDownloadUrlSelector()
            {
            }

            public override string Invoke(Model m)
            {
                FSharpValueOption<string> download = m.NewVersion;
                // ValueSome gives back the stored string. ValueNone gives an empty string, so this
                // getter returns a string literal and not null when no new version is known.
                if (download.IsSome) {
                    string newDownloadUrl = download.Value;
                    return newDownloadUrl;
                }

                else {
                    return "";
                }
            }

            internal static readonly NewDownloadUrlSelector Instance = new NewDownloadUrlSelector();
        }

        [Serializable]
        internal sealed class ShowVersionsWebpageMsg : FSharpFunc<Model, Msg>
        {
            [DebuggerNonUserCode]
            internal ShowVersionsWebpageMsg()
            {
            }

            public override Msg Invoke(Model model)
            {
                // The plain-visit form of the versions message, with false as its flag.
                return Msg.NewGoToVersionsWebpage(false);
            }

            internal static readonly ShowVersionsWebpageMsg Instance = new ShowVersionsWebpageMsg();
        }

        [Serializable]
        internal sealed class AboutCopyToClipboardMsg : FSharpFunc<object, Model, Msg>
        {
            [DebuggerNonUserCode]
            internal AboutCopyToClipboardMsg()
            {
            }

            /// <summary>
            /// The bare-Model twin of CopyToClipboardMsg: same string test, same immediate
            /// clipboard write, and always NoOp.
            /// </summary>
            public override Msg Invoke(object text, Model model)
            {
                if (text is string textToCopy) {
                    System.Windows.Clipboard.SetText(textToCopy);
                }

                return Msg.NoOp;
            }

            internal static readonly AboutCopyToClipboardMsg Instance = new AboutCopyToClipboardMsg();
        }

        [Serializable]
        internal sealed class ArrowsBottomPaneSelector : FSharpFunc<Model, ScreenPaneState>
        {
            [DebuggerNonUserCode]
            internal ArrowsBottomPaneSelector()
            {
            }

            public override ScreenPaneState Invoke(Model m)
            {
                // Reads one pane's state from the model's PaneStates record.
                return m.PaneStates.ArrowsBottomPane;
            }

            internal static readonly ArrowsBottomPaneSelector Instance = new ArrowsBottomPaneSelector();
        }

        [Serializable]
        internal sealed class SetArrowsBottomPaneMsg : FSharpFunc<ScreenPaneState, Model, Msg>
        {
            [DebuggerNonUserCode]
            internal SetArrowsBottomPaneMsg()
            {
            }

            /// <summary>
            /// PaneStates is rebuilt, not mutated. The constructor's positional order is
            /// ArrowsBottomPane, GanttPane, SidePane, TimelinePane, TimelineDetailsPane,
            /// BottomPane, and the new state goes in the first slot.
            /// </summary>
            public override Msg Invoke(ScreenPaneState state, Model m)
            {
                PaneStates panes = m.PaneStates;
                // The UpdatePanes message carries the full new record, a text label naming the
                // changed pane, and the new state by itself.
                return Msg.NewUpdatePanes(new PaneStates(state, panes.GanttPane, panes.SidePane, panes.TimelinePane, panes.TimelineDetailsPane, panes.BottomPane), "arrows bottom pane state", state);
            }

            internal static readonly SetArrowsBottomPaneMsg Instance = new SetArrowsBottomPaneMsg();
        }

        [Serializable]
        internal sealed class TimelinePaneSelector : FSharpFunc<Model, ScreenPaneState>
        {
            [DebuggerNonUserCode]
            internal TimelinePaneSelector()
            {
            }

            public override ScreenPaneState Invoke(Model m)
            {
                return m.PaneStates.TimelinePane;
            }

            internal static readonly TimelinePaneSelector Instance = new TimelinePaneSelector();
        }

        [Serializable]
        internal sealed class SetTimelinePaneMsg : FSharpFunc<ScreenPaneState, Model, Msg>
        {
            [DebuggerNonUserCode]
            internal SetTimelinePaneMsg()
            {
            }

            /// <summary>
            /// Copies five panes and puts the new state in the fourth slot, TimelinePane. Swapping
            /// argument positions here would silently change the wrong pane.
            /// </summary>
            public override Msg Invoke(ScreenPaneState state, Model m)
            {
                PaneStates panes = m.PaneStates;
                // Example: if the view sets the timeline pane to S, only that slot becomes S and
                // the other five keep their current values.
                return Msg.NewUpdatePanes(new PaneStates(panes.ArrowsBottomPane, panes.GanttPane, panes.SidePane, state, panes.TimelineDetailsPane, panes.BottomPane), "timeline pane state", state);
            }

            internal static readonly SetTimelinePaneMsg Instance = new SetTimelinePaneMsg();
        }

        [Serializable]
        internal sealed class TimelineDetailsPaneSelector : FSharpFunc<Model, ScreenPaneState>
        {
            [DebuggerNonUserCode]
            internal TimelineDetailsPaneSelector()
            {
            }

            public override ScreenPaneState Invoke(Model m)
            {
                return m.PaneStates.TimelineDetailsPane;
            }

            internal static readonly TimelineDetailsPaneSelector Instance = new TimelineDetailsPaneSelector();
        }

        [Serializable]
        internal sealed class SetTimelineDetailsPaneMsg : FSharpFunc<ScreenPaneState, Model, Msg>
        {
            [DebuggerNonUserCode]
            internal SetTimelineDetailsPaneMsg()
            {
            }

            /// <summary>
            /// Same rebuild pattern, with the new state in the fifth slot, TimelineDetailsPane.
            /// </summary>
            public override Msg Invoke(ScreenPaneState state, Model m)
            {
                PaneStates panes = m.PaneStates;
                return Msg.NewUpdatePanes(new PaneStates(panes.ArrowsBottomPane, panes.GanttPane, panes.SidePane, panes.TimelinePane, state, panes.BottomPane), "timeline details pane state", state);
            }

            internal static readonly SetTimelineDetailsPaneMsg Instance = new SetTimelineDetailsPaneMsg();
        }

        [Serializable]
        internal sealed class BottomPaneSelector : FSharpFunc<Model, ScreenPaneState>
        {
            [DebuggerNonUserCode]
            internal BottomPaneSelector()
            {
            }

            public override ScreenPaneState Invoke(Model m)
            {
                return m.PaneStates.BottomPane;
            }

            internal static readonly BottomPaneSelector Instance = new BottomPaneSelector();
        }

        [Serializable]
        internal sealed class SetBottomPaneMsg : FSharpFunc<ScreenPaneState, Model, Msg>
        {
            [DebuggerNonUserCode]
            internal SetBottomPaneMsg()
            {
            }

            /// <summary>
            /// Same rebuild pattern, with the new state in the sixth and last slot, BottomPane.
            /// </summary>
            public override Msg Invoke(ScreenPaneState state, Model m)
            {
                PaneStates panes = m.PaneStates;
                return Msg.NewUpdatePanes(new PaneStates(panes.ArrowsBottomPane, panes.GanttPane, panes.SidePane, panes.TimelinePane, panes.TimelineDetailsPane, state), "bottom pane state", state);
            }

            internal static readonly SetBottomPaneMsg Instance = new SetBottomPaneMsg();
        }

        [Serializable]
        internal sealed class GanttPaneSelector : FSharpFunc<Model, ScreenPaneState>
        {
            [DebuggerNonUserCode]
            internal GanttPaneSelector()
            {
            }

            public override ScreenPaneState Invoke(Model m)
            {
                return m.PaneStates.GanttPane;
            }

            internal static readonly GanttPaneSelector Instance = new GanttPaneSelector();
        }

        [Serializable]
        internal sealed class SetGanttPaneMsg : FSharpFunc<ScreenPaneState, Model, Msg>
        {
            [DebuggerNonUserCode]
            internal SetGanttPaneMsg()
            {
            }

            /// <summary>
            /// Same rebuild pattern, with the new state in the second slot, GanttPane. The label
            /// passed with it is "gantt pane state".
            /// </summary>
            public override Msg Invoke(ScreenPaneState state, Model m)
            {
                PaneStates panes = m.PaneStates;
                return Msg.NewUpdatePanes(new PaneStates(panes.ArrowsBottomPane, state, panes.SidePane, panes.TimelinePane, panes.TimelineDetailsPane, panes.BottomPane), "gantt pane state", state);
            }

            internal static readonly SetGanttPaneMsg Instance = new SetGanttPaneMsg();
        }

        [Serializable]
        internal sealed class GridBoxSelector : FSharpFunc<Model, SuperGridBoxController>
        {
            [DebuggerNonUserCode]
            internal GridBoxSelector()
            {
            }

            public override SuperGridBoxController Invoke(Model m)
            {
                // Returns the controller object held by the model; its state is whatever the model
                // currently references.
                return m.GridBox;
            }

            internal static readonly GridBoxSelector Instance = new GridBoxSelector();
        }

        [Serializable]
        internal sealed class ActivityHistogramsTableSelector : FSharpFunc<Model, ActivityHistogramsTableController>
        {
            [DebuggerNonUserCode]
            internal ActivityHistogramsTableSelector()
            {
            }

            public override ActivityHistogramsTableController Invoke(Model m)
            {
                // Returns the histogram table controller held by the model.
                return m.ActivityHistogramsTable;
            }

            internal static readonly ActivityHistogramsTableSelector Instance = new ActivityHistogramsTableSelector();
        }

        [Serializable]
        internal sealed class HistogramsGridBoxSelector : FSharpFunc<Model, SuperGridBoxController>
        {
            [DebuggerNonUserCode]
            internal HistogramsGridBoxSelector()
            {
            }

            public override SuperGridBoxController Invoke(Model m)
            {
                // A second grid box controller, distinct from GridBox, that the model keeps for
                // the histograms view.
                return m.HistogramsGridBox;
            }

            internal static readonly HistogramsGridBoxSelector Instance = new HistogramsGridBoxSelector();
        }

        [Serializable]
        internal sealed class GanttSelector : FSharpFunc<Model, GanttController>
        {
            [DebuggerNonUserCode]
            internal GanttSelector()
            {
            }

            public override GanttController Invoke(Model m)
            {
                // Returns the Gantt controller held by the model.
                return m.Gantt;
            }

            internal static readonly GanttSelector Instance = new GanttSelector();
        }

        [Serializable]
        internal sealed class SelectedActivityDetailsSelector : FSharpFunc<Model, SelectedActivityDetailsController>
        {
            [DebuggerNonUserCode]
            internal SelectedActivityDetailsSelector()
            {
            }

            public override SelectedActivityDetailsController Invoke(Model m)
            {
                // Returns the controller for the selected activity's details.
                return m.SelectedActivityDetails;
            }

            internal static readonly SelectedActivityDetailsSelector Instance = new SelectedActivityDetailsSelector();
        }

        [Serializable]
        internal sealed class SelectedWbsNodeDetailsSelector : FSharpFunc<Model, SelectedWbsNodeDetailsController>
        {
            [DebuggerNonUserCode]
            internal SelectedWbsNodeDetailsSelector()
            {
            }

            public override SelectedWbsNodeDetailsController Invoke(Model m)
            {
                // Returns the controller for the selected WBS node's details.
                return m.SelectedWbsNodeDetails;
            }

            internal static readonly SelectedWbsNodeDetailsSelector Instance = new SelectedWbsNodeDetailsSelector();
        }

        [Serializable]
        internal sealed partial class SuperGridBoxSelector : FSharpFunc<Model, SuperGridBoxController>
        {
            /// <summary>
            /// Parameterless constructor, skipped by the debugger when stepping. Like the others,
            /// this type maps a Model to a SuperGridBoxController.
            /// </summary>
            [DebuggerNonUserCode]
            internal SuperGridBoxSelector()
            {
            }
        }
    }
}
