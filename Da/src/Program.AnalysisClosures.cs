/*
 * Holds the F# closure objects that connect the UI to the analysis views: network colours, delay
 * annotations, forward-arrow report toggles, annotation pages, the near-critical threshold and the
 * analysis settings. Every closure takes a tuple of the application Model and the current
 * DatasetModel. The two-argument closures also take an input value first and derive from
 * OptimizedClosures.FSharpFunc, so F# can call them with both arguments in one step. Each closure
 * either reads one value out of the dataset's networkView, ganttView, reportView or analysis
 * state, or builds a Msg. Msg.NoOp or an empty option is the result when the screen, report
 * section or modal state does not fit. The classes have no instance fields, so the static Instance
 * of each is a single stateless object that is reused for every call.
 */
using System;
using Microsoft.FSharp.Core;
using Annotations;
using Da.Shared;

namespace Da
{
    public static partial class Program
    {
        /// <summary>
        /// Turns a selected position into a colour-mode message; the position is an index into
        /// colorModes, and -1 stands for no selection.
        /// </summary>
        [Serializable]
        internal sealed class SetColorsModeFunc : OptimizedClosures.FSharpFunc<int, Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal SetColorsModeFunc()
            {
            }

            /// <summary>
            /// With idx 0 this returns SetColorsMode(colorModes[0]), and with -1 it returns NoOp.
            /// Any other value goes straight into colorModes, so the caller must keep it inside
            /// that collection's range. The model/dataset tuple plays no part in the result.
            /// </summary>
            public override Msg Invoke(int idx, Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                return idx == -1 ? Msg.NoOp : Msg.NewSetColorsMode(colorModes[idx]);
            }

            /// <summary>
            /// There is one shared instance; it has no fields, so reusing it across calls cannot
            /// carry data from one call to the next.
            /// </summary>
            internal static readonly SetColorsModeFunc Instance = new SetColorsModeFunc();
        }

        /// <summary>
        /// Projects the model/dataset tuple onto its dataset part, for callers that only need the
        /// DatasetModel.
        /// </summary>
        [Serializable]
        internal sealed class SelectDatasetFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, DatasetModel<Gantt.GanttViewState>>
        {
            internal SelectDatasetFunc()
            {
            }

            /// <summary>
            /// This returns the tuple's second element as it is; Item1 is read into a local but
            /// does not change the result.
            /// </summary>
            public override DatasetModel<Gantt.GanttViewState> Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                return state;
            }

            internal static readonly SelectDatasetFunc Instance = new SelectDatasetFunc();
        }

        /// <summary>
        /// Converts an untyped network click payload into an optional SelectNetworkNode message.
        /// ValueNone means the click produces no message.
        /// </summary>
        [Serializable]
        internal sealed class NetworkNodeClickedFunc : OptimizedClosures.FSharpFunc<object, Tuple<Model, DatasetModel<Gantt.GanttViewState>>, FSharpValueOption<Msg>>
        {
            internal NetworkNodeClickedFunc()
            {
            }

            /// <summary>
            /// The payload arrives as object, so its type is tested at run time instead of being
            /// fixed by the signature.
            /// </summary>
            public override FSharpValueOption<Msg> Invoke(object param, Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                // Both conditions must hold. A payload of any other type, or any click made while
                // a modal is displayed, falls through to ValueNone, so a click cannot change the
                // selected node behind an open dialog.
                if (param is NodeClickParameters nodeClickParameters && model.ModalDisplay.Equals(ModalDisplay.NoModal))
                {
                    // The click type and node id are copied unchanged from the payload into the
                    // message.
                    return FSharpValueOption<Msg>.NewValueSome(Msg.NewSelectNetworkNode(nodeClickParameters.clickType, nodeClickParameters.nodeId));
                }
                return FSharpValueOption<Msg>.ValueNone;
            }

            internal static readonly NetworkNodeClickedFunc Instance = new NetworkNodeClickedFunc();
        }

        /// <summary>
        /// An identity mapping on activity ids, passed to ValueOption.Map by
        /// GanttActivityRequestedFunc; for id 17 it returns 17.
        /// </summary>
        [Serializable]
        internal sealed class MapActivityIdFunc : FSharpFunc<int, int>
        {
            internal MapActivityIdFunc()
            {
            }

            public override int Invoke(int id)
            {
                return id;
            }

            internal static readonly MapActivityIdFunc Instance = new MapActivityIdFunc();
        }

        /// <summary>
        /// Converts an untyped request to jump to a Gantt activity into an optional
        /// GoToGanttActivity message. The result is a reference FSharpOption, whose None is
        /// represented by null.
        /// </summary>
        [Serializable]
        internal sealed class GanttActivityRequestedFunc : OptimizedClosures.FSharpFunc<object, Tuple<Model, DatasetModel<Gantt.GanttViewState>>, FSharpOption<Msg>>
        {
            internal GanttActivityRequestedFunc()
            {
            }

            public override FSharpOption<Msg> Invoke(object param, Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;

                // The type test accepts any boxed FSharpValueOption<int>, so a boxed ValueNone
                // also passes. When no modal is shown, that yields GoToGanttActivity carrying
                // ValueNone instead of no message.
                if (param is FSharpValueOption<int> && model.ModalDisplay.Equals(ModalDisplay.NoModal))
                {
                    var activityId = (FSharpValueOption<int>)param;
                    // For a boxed ValueSome 42 this produces GoToGanttActivity(ValueSome 42,
                    // ZoomToBar); the identity map leaves the id as it is.
                    return FSharpOption<Msg>.Some(Msg.NewGoToGanttActivity(ValueOption.Map<int, int>(MapActivityIdFunc.Instance, activityId), ActivityFocusBehavior.ZoomToBar));
                }
                // Returning null here is the F# None for FSharpOption<Msg>. It covers a payload of
                // another type and any request made while a modal is displayed.
                return null;
            }

            internal static readonly GanttActivityRequestedFunc Instance = new GanttActivityRequestedFunc();
        }

        /// <summary>
        /// True only when the network view's colour mode is WbsColors.
        /// </summary>
        [Serializable]
        internal sealed class IsWbsColorsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, bool>
        {
            internal IsWbsColorsFunc()
            {
            }

            public override bool Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                return state.networkView.colorsMode.Equals(ColorsMode.WbsColors);
            }

            internal static readonly IsWbsColorsFunc Instance = new IsWbsColorsFunc();
        }

        /// <summary>
        /// True only when the network view's colour mode is CalendarColors.
        /// </summary>
        [Serializable]
        internal sealed class IsCalendarColorsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, bool>
        {
            internal IsCalendarColorsFunc()
            {
            }

            public override bool Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                return state.networkView.colorsMode.Equals(ColorsMode.CalendarColors);
            }

            internal static readonly IsCalendarColorsFunc Instance = new IsCalendarColorsFunc();
        }

        /// <summary>
        /// True only when the network view's colour mode is ConstraintColors.
        /// </summary>
        [Serializable]
        internal sealed class IsConstraintColorsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, bool>
        {
            internal IsConstraintColorsFunc()
            {
            }

            public override bool Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                return state.networkView.colorsMode.Equals(ColorsMode.ConstraintColors);
            }

            internal static readonly IsConstraintColorsFunc Instance = new IsConstraintColorsFunc();
        }

        /// <summary>
        /// Treats two colour modes as one group: it is true for StartDateColors or FinishDateColors
        /// and false for every other mode.
        /// </summary>
        [Serializable]
        internal sealed class IsDateColorsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, bool>
        {
            internal IsDateColorsFunc()
            {
            }

            public override bool Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                // The start-date case returns early; otherwise the result is simply whether the
                // mode is FinishDateColors.
                if (state.networkView.colorsMode.Equals(ColorsMode.StartDateColors))
                {
                    return true;
                }

                return state.networkView.colorsMode.Equals(ColorsMode.FinishDateColors);
            }

            internal static readonly IsDateColorsFunc Instance = new IsDateColorsFunc();
        }

        /// <summary>
        /// Reads the delay-annotation flag of the screen being shown. Each screen keeps its own
        /// flag in a different place, so the two screens can differ.
        /// </summary>
        [Serializable]
        internal sealed class ShowDelayAnnotationsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, bool>
        {
            internal ShowDelayAnnotationsFunc()
            {
            }

            public override bool Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                // The Network screen keeps the flag inside the network view's annotation state.
                if (model.Screen.Equals(Da.Shared.Screen.Network))
                {
                    return state.networkView.annotations.showDelayAnnotations;
                }
                // The Gantt screen keeps the flag directly on the Gantt view state.
                if (model.Screen.Equals(Da.Shared.Screen.Gantt))
                {
                    return state.ganttView.showDelayAnnotations;
                }
                // Any other screen reports false, whatever either stored flag holds.
                return false;
            }

            internal static readonly ShowDelayAnnotationsFunc Instance = new ShowDelayAnnotationsFunc();
        }

        /// <summary>
        /// Builds a message that sets the delay-annotation flag to a given value. It is limited to
        /// the same two screens that ShowDelayAnnotationsFunc reads.
        /// </summary>
        [Serializable]
        internal sealed class SetShowDelayAnnotationsFunc : OptimizedClosures.FSharpFunc<bool, Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal SetShowDelayAnnotationsFunc()
            {
            }

            /// <summary>
            /// The message carries only the bool and not the screen, so the same
            /// SetShowDelayAnnotations(show) is produced on both Network and Gantt.
            /// </summary>
            public override Msg Invoke(bool show, Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                // On any screen other than Network or Gantt the request becomes NoOp, matching the
                // false that ShowDelayAnnotationsFunc reports there.
                if (!model.Screen.Equals(Da.Shared.Screen.Network) && !model.Screen.Equals(Da.Shared.Screen.Gantt))
                {
                    return Msg.NoOp;
                }

                return Msg.NewSetShowDelayAnnotations(show);
            }

            internal static readonly SetShowDelayAnnotationsFunc Instance = new SetShowDelayAnnotationsFunc();
        }

        /// <summary>
        /// Flips the delay-annotation flag without the caller supplying a value, so a single
        /// command can both show and hide the annotations.
        /// </summary>
        [Serializable]
        internal sealed class ToggleDelayAnnotationsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal ToggleDelayAnnotationsFunc()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                // The cases are the Network and Gantt screens, whose flags are read in
                // ShowDelayAnnotationsFunc; each branch sends the opposite of that screen's
                // current flag.
                switch (model.Screen.Tag)
                {
                    // For example, on Network with the annotation flag false this returns
                    // SetShowDelayAnnotations(true).
                    case Screen.Tags.Network:
                        if (!state.networkView.annotations.showDelayAnnotations)
                        {
                            return Msg.NewSetShowDelayAnnotations(item: true);
                        }

                        return Msg.NewSetShowDelayAnnotations(item: false);
                    // On Gantt with the flag true this returns SetShowDelayAnnotations(false);
                    // only the Gantt view's own flag is consulted here.
                    case Screen.Tags.Gantt:
                        if (!state.ganttView.showDelayAnnotations)
                        {
                            return Msg.NewSetShowDelayAnnotations(item: true);
                        }
                        return Msg.NewSetShowDelayAnnotations(item: false);
                    // Screens with no delay-annotation flag produce NoOp, as they do in
                    // SetShowDelayAnnotationsFunc.
                    default:
                        return Msg.NoOp;
                }
            }

            internal static readonly ToggleDelayAnnotationsFunc Instance = new ToggleDelayAnnotationsFunc();
        }

        /// <summary>
        /// Forwards the ToggleAllArrows command into the forward-arrows analysis as an external
        /// message, under the guard described below.
        /// </summary>
        [Serializable]
        internal sealed class ToggleAllArrowsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal ToggleAllArrowsFunc()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                // Arrow toggles are passed on only when the report screen is shown, on
                // its ForwardArrows section; everywhere else they become NoOp.
                if (model.Screen.IsReport && state.reportView.section == ReportSection.ForwardArrows)
                {
                    return Msg.NewForwardArrowsAnalysisMessage(Arrows.View.ExternalMessage.ToggleAllArrows);
                }

                return Msg.NoOp;
            }

            internal static readonly ToggleAllArrowsFunc Instance = new ToggleAllArrowsFunc();
        }

        /// <summary>
        /// Forwards ToggleRightArrows into the forward-arrows analysis, with the same report-screen
        /// and ForwardArrows-section guard as ToggleAllArrowsFunc.
        /// </summary>
        [Serializable]
        internal sealed class ToggleRightArrowsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal ToggleRightArrowsFunc()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                // The check is the same as in ToggleAllArrowsFunc; changing the guard in only one
                // of these closures would let the commands behave differently.
                if (model.Screen.IsReport && state.reportView.section == ReportSection.ForwardArrows)
                {
                    return Msg.NewForwardArrowsAnalysisMessage(Arrows.View.ExternalMessage.ToggleRightArrows);
                }

                return Msg.NoOp;
            }

            internal static readonly ToggleRightArrowsFunc Instance = new ToggleRightArrowsFunc();
        }

        /// <summary>
        /// Forwards the NewScenario command into the forward-arrows analysis, under the same guard
        /// as the two arrow toggles.
        /// </summary>
        [Serializable]
        internal sealed class NewScenarioArrowsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal NewScenarioArrowsFunc()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                // Outside the ForwardArrows report section this command becomes NoOp, like the
                // other forward-arrows commands.
                if (model.Screen.IsReport && state.reportView.section == ReportSection.ForwardArrows)
                {
                    return Msg.NewForwardArrowsAnalysisMessage(Arrows.View.ExternalMessage.NewScenario);
                }

                return Msg.NoOp;
            }

            internal static readonly NewScenarioArrowsFunc Instance = new NewScenarioArrowsFunc();
        }

        /// <summary>
        /// Exposes the network view's annotation pages as an optional value, the shape that
        /// SetAnnotationPagesFunc accepts back.
        /// </summary>
        [Serializable]
        internal sealed class GetAnnotationPagesFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, FSharpValueOption<AnnotationPage[]>>
        {
            internal GetAnnotationPagesFunc()
            {
            }

            public override FSharpValueOption<AnnotationPage[]> Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                // The result is always ValueSome, even when the pages array is empty, so a read
                // followed by a write through SetAnnotationPagesFunc always produces a
                // SetAnnotationPages message.
                return FSharpValueOption<AnnotationPage[]>.NewValueSome(state.networkView.annotations.pages);
            }

            internal static readonly GetAnnotationPagesFunc Instance = new GetAnnotationPagesFunc();
        }

        /// <summary>
        /// The write side of GetAnnotationPagesFunc: it turns an optional page array into a
        /// SetAnnotationPages message.
        /// </summary>
        [Serializable]
        internal sealed class SetAnnotationPagesFunc : OptimizedClosures.FSharpFunc<FSharpValueOption<AnnotationPage[]>, Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal SetAnnotationPagesFunc()
            {
            }

            public override Msg Invoke(FSharpValueOption<AnnotationPage[]> pages, Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                // ValueNone becomes NoOp, so existing pages are not cleared by an empty value.
                if (pages.IsSome)
                {
                    return Msg.NewSetAnnotationPages(pages.Value);
                }

                return Msg.NoOp;
            }

            internal static readonly SetAnnotationPagesFunc Instance = new SetAnnotationPagesFunc();
        }

        /// <summary>
        /// Returns the stored zero-based page index without any bounds check.
        /// </summary>
        [Serializable]
        internal sealed class GetAnnotationPageIndexFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, int>
        {
            internal GetAnnotationPageIndexFunc()
            {
            }

            public override int Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                return state.networkView.annotations.pageIndex;
            }

            internal static readonly GetAnnotationPageIndexFunc Instance = new GetAnnotationPageIndexFunc();
        }

        /// <summary>
        /// Converts the zero-based index into a one-based page number for display: index 0 gives 1
        /// and index 4 gives 5. There is no clamping, so a stored index of -1 would give 0.
        /// </summary>
        [Serializable]
        internal sealed class GetAnnotationPageNumberFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, int>
        {
            internal GetAnnotationPageNumberFunc()
            {
            }

            public override int Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                return state.networkView.annotations.pageIndex + 1;
            }

            internal static readonly GetAnnotationPageNumberFunc Instance = new GetAnnotationPageNumberFunc();
        }

        /// <summary>
        /// Returns the page at the stored index, or emptyAnnotationPage when the index is outside
        /// the array. Callers therefore always get a page, even when there are no pages.
        /// </summary>
        [Serializable]
        internal sealed class GetCurrentAnnotationPageFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, AnnotationPage>
        {
            internal GetCurrentAnnotationPageFunc()
            {
            }

            public override AnnotationPage Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                AnnotationState annotations = state.networkView.annotations;

                int index = annotations.pageIndex;
                var pages = annotations.pages;
                // With 3 pages, index 2 returns pages[2], while index 3 or -1 falls through to the
                // empty page. With an empty array every index falls through.
                if (0 <= index && index < pages.Length)
                {
                    var page = pages[index];
                    return page;
                }

                return emptyAnnotationPage;
            }

            internal static readonly GetCurrentAnnotationPageFunc Instance = new GetCurrentAnnotationPageFunc();
        }

        /// <summary>
        /// Always returns PrevAnnotationPage, whatever the current index. Nothing in this closure
        /// stops a step before the first page.
        /// </summary>
        [Serializable]
        internal sealed class PrevAnnotationPageFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal PrevAnnotationPageFunc()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                return Msg.PrevAnnotationPage;
            }

            internal static readonly PrevAnnotationPageFunc Instance = new PrevAnnotationPageFunc();
        }

        /// <summary>
        /// Always returns NextAnnotationPage, whatever the current index. Nothing in this closure
        /// stops a step past the last page.
        /// </summary>
        [Serializable]
        internal sealed class NextAnnotationPageFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal NextAnnotationPageFunc()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                return Msg.NextAnnotationPage;
            }

            internal static readonly NextAnnotationPageFunc Instance = new NextAnnotationPageFunc();
        }

        /// <summary>
        /// Reads the element handle stored as the analysis target-activity view.
        /// </summary>
        [Serializable]
        internal sealed class GetTargetActivityViewFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, ElementHandle>
        {
            internal GetTargetActivityViewFunc()
            {
            }

            public override ElementHandle Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                return state.analysis.targetActivityView;
            }

            internal static readonly GetTargetActivityViewFunc Instance = new GetTargetActivityViewFunc();
        }

        /// <summary>
        /// Wraps a given element handle in SetTargetActivityView. It is the write side of
        /// GetTargetActivityViewFunc and is applied on every screen without checks.
        /// </summary>
        [Serializable]
        internal sealed class SetTargetActivityViewFunc : OptimizedClosures.FSharpFunc<ElementHandle, Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal SetTargetActivityViewFunc()
            {
            }

            public override Msg Invoke(ElementHandle handle, Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                return Msg.NewSetTargetActivityView(handle);
            }

            internal static readonly SetTargetActivityViewFunc Instance = new SetTargetActivityViewFunc();
        }

        /// <summary>
        /// Reads the analysis flag that says whether the near-critical value is being edited.
        /// </summary>
        [Serializable]
        internal sealed class GetNearCriticalEditingFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, bool>
        {
            internal GetNearCriticalEditingFunc()
            {
            }

            public override bool Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                return state.analysis.editingNearCritical;
            }

            internal static readonly GetNearCriticalEditingFunc Instance = new GetNearCriticalEditingFunc();
        }

        /// <summary>
        /// Reads the stored near-critical value, a double.
        /// </summary>
        [Serializable]
        internal sealed class GetNearCriticalFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, double>
        {
            internal GetNearCriticalFunc()
            {
            }

            public override double Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                return state.analysis.nearCritical;
            }

            internal static readonly GetNearCriticalFunc Instance = new GetNearCriticalFunc();
        }

        /// <summary>
        /// Wraps the value that is being typed into EditNearCritical.
        /// </summary>
        [Serializable]
        internal sealed class EditNearCriticalFunc : OptimizedClosures.FSharpFunc<double, Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal EditNearCriticalFunc()
            {
            }

            /// <summary>
            /// The value is passed through unchanged. No range or sign check is made here, so 2.5
            /// becomes EditNearCritical(2.5) and a negative number is passed on as it is.
            /// </summary>
            public override Msg Invoke(double nearCriticalDays, Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                return Msg.NewEditNearCritical(nearCriticalDays);
            }

            internal static readonly EditNearCriticalFunc Instance = new EditNearCriticalFunc();
        }

        /// <summary>
        /// Returns StartNearCriticalEdit regardless of state; it does not check whether an edit is
        /// already in progress.
        /// </summary>
        [Serializable]
        internal sealed class StartNearCriticalEditFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal StartNearCriticalEditFunc()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                return Msg.StartNearCriticalEdit;
            }

            internal static readonly StartNearCriticalEditFunc Instance = new StartNearCriticalEditFunc();
        }

        /// <summary>
        /// Returns CancelNearCriticalEdit regardless of state or of any value edited so far.
        /// </summary>
        [Serializable]
        internal sealed class CancelNearCriticalEditFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal CancelNearCriticalEditFunc()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                return Msg.CancelNearCriticalEdit;
            }

            internal static readonly CancelNearCriticalEditFunc Instance = new CancelNearCriticalEditFunc();
        }

        /// <summary>
        /// Returns SubmitNearCriticalEdit. The value being submitted is not carried in this
        /// message.
        /// </summary>
        [Serializable]
        internal sealed class SubmitNearCriticalEditFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal SubmitNearCriticalEditFunc()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                return Msg.SubmitNearCriticalEdit;
            }

            internal static readonly SubmitNearCriticalEditFunc Instance = new SubmitNearCriticalEditFunc();
        }

        /// <summary>
        /// Returns ClearNearCritical, which carries no value, regardless of state.
        /// </summary>
        [Serializable]
        internal sealed class ClearNearCriticalFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal ClearNearCriticalFunc()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                return Msg.ClearNearCritical;
            }

            internal static readonly ClearNearCriticalFunc Instance = new ClearNearCriticalFunc();
        }

        /// <summary>
        /// Reads the simulation settings view model held in the analysis state.
        /// </summary>
        [Serializable]
        internal sealed class GetSimulationSettingsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, SimulationSettingsVM>
        {
            internal GetSimulationSettingsFunc()
            {
            }

            public override SimulationSettingsVM Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                Model model = modelAndDataset.Item1;
                DatasetModel<Gantt.GanttViewState> state = modelAndDataset.Item2;
                return state.analysis.simulationSettings;
            }

            internal static readonly GetSimulationSettingsFunc Instance = new GetSimulationSettingsFunc();
        }

        /// <summary>
        /// Returns OpenAnalysisSettings regardless of screen or modal state.
        /// </summary>
        [Serializable]
        internal sealed class OpenAnalysisSettingsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal OpenAnalysisSettingsFunc()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                return Msg.OpenAnalysisSettings;
            }

            internal static readonly OpenAnalysisSettingsFunc Instance = new OpenAnalysisSettingsFunc();
        }

        /// <summary>
        /// Returns UpdateAnalysisSettings. The message carries no settings values.
        /// </summary>
        [Serializable]
        internal sealed class UpdateAnalysisSettingsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            internal UpdateAnalysisSettingsFunc()
            {
            }

            public override Msg Invoke(Tuple<Model, DatasetModel<Gantt.GanttViewState>> modelAndDataset)
            {
                return Msg.UpdateAnalysisSettings;
            }

            internal static readonly UpdateAnalysisSettingsFunc Instance = new UpdateAnalysisSettingsFunc();
        }

        [Serializable]
        internal sealed partial class SetMastersFinishReasonsFunc : FSharpFunc<Tuple<Model, DatasetModel<Gantt.GanttViewState>>, Msg>
        {
            /// <summary>
            /// Like the other closures, it takes the model/dataset tuple and returns a Msg, and it
            /// has an internal parameterless constructor.
            /// </summary>
            internal SetMastersFinishReasonsFunc()
            {
            }
        }
    }
}
