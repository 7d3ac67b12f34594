/*
 * Holds the main window's state as immutable records, plus a closed union for what overlays the
 * window. Each record is updated by its With method, or by its constructor where it has no With.
 * With builds a new instance and copies every field it is not given. A null argument means "keep",
 * so With can never set a reference field to null. Unchanged arrays, sets and views are passed on
 * by reference, so the old and new records share them. Two things sit outside the records: the
 * controllers, held once in a static field and read by every Model, and the progress view model,
 * which is mutated in place by Show and raises PropertyChanged.
 */
using System;
using System.ComponentModel;
using Annotations;
using Controls;
using Da.Arrows.View;
using Da.Report;
using Da.Shared;
using Da.Views;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Da.Arrows.Core;

namespace Da
{
    public static partial class Program
    {
        /// <summary>
        /// What the main window shows over (a union): no dialog, the calculation's progress, a
        /// plain message, the report export dialog, an export under way, or the analysis settings.
        /// </summary>
        [Serializable]
        public abstract class ModalDisplay : IEquatable<ModalDisplay>, System.Collections.IStructuralEquatable
        {
            /// <summary>
            /// Each case's Tag returns one of these numbers. NoModal, CalculationProgress and
            /// AnalysisSettings are all the same Fieldless class, so Tag, or the Is properties
            /// built on it, is the only way to tell those three apart.
            /// </summary>
            public static class Tags
            {
                public const int NoModal = 0;
                public const int CalculationProgress = 1;
                public const int SimpleMessage = 2;
                public const int ExportReportDialog = 3;
                public const int Exporting = 4;
                public const int AnalysisSettings = 5;
            }

            /// <summary>
            /// Only nested classes can reach this private constructor, so the cases declared inside
            /// ModalDisplay are the only subclasses there can be.
            /// </summary>
            private ModalDisplay()
            {
            }

            public abstract int Tag { get; }

            /// <summary>
            /// This case carries nothing but its tag. Equals and GetHashCode see a null payload for
            /// it, so any two Fieldless values with the same tag compare as equal.
            /// </summary>
            [Serializable]
            private sealed class Fieldless : ModalDisplay
            {
                /// <summary>
                /// This is set once by the constructor, and Tag returns it unchanged.
                /// </summary>
                private readonly int tag;

                internal Fieldless(int tag)
                {
                    this.tag = tag;
                }

                public override int Tag => tag;
            }

            /// <summary>
            /// These three cases are single shared instances built when the class is first used.
            /// They are equal by Equals, and also by reference when taken from these properties.
            /// </summary>
            public static ModalDisplay NoModal { get; } = new Fieldless(Tags.NoModal);
            public static ModalDisplay CalculationProgress { get; } = new Fieldless(Tags.CalculationProgress);
            /// <summary>
            /// AnalysisSettings uses tag 5, so it still differs from Exporting (4) even though
            /// neither carries the same kind of payload.
            /// </summary>
            public static ModalDisplay AnalysisSettings { get; } = new Fieldless(Tags.AnalysisSettings);

            [Serializable]
            public sealed class SimpleMessage : ModalDisplay
            {
                /// <summary>
                /// The constructor is internal; outside code builds this case with
                /// NewSimpleMessage, which returns it typed as the base ModalDisplay. No check is
                /// made on item, so a null message is stored as given.
                /// </summary>
                internal SimpleMessage(string item)
                {
                    this.item = item;
                }

                public string item { get; }

                public override int Tag => Tags.SimpleMessage;
            }

            [Serializable]
            public sealed class ExportReportDialog : ModalDisplay
            {
                /// <summary>
                /// The export view model is stored as given. Equality for this case rests on the
                /// ExportVM's own Equals, because payload returns the instance itself.
                /// </summary>
                internal ExportReportDialog(Gantt.ExportVM item)
                {
                    this.item = item;
                }

                public Gantt.ExportVM item { get; }

                public override int Tag => Tags.ExportReportDialog;
            }

            [Serializable]
            public sealed class Exporting : ModalDisplay
            {
                /// <summary>
                /// The path is stored unchecked. Exporting("a") and SimpleMessage("a") hold the
                /// same text, yet they are never equal because their tags differ (4 vs 2).
                /// </summary>
                internal Exporting(string item)
                {
                    this.item = item;
                }

                /// <summary>The file being written.</summary>
                public string item { get; }

                public override int Tag => Tags.Exporting;
            }

            /// <summary>
            /// These factories are the public way to create the cases that carry data; the
            /// data-free cases come from the static properties above.
            /// </summary>
            public static ModalDisplay NewSimpleMessage(string item) => new SimpleMessage(item);
            public static ModalDisplay NewExportReportDialog(Gantt.ExportVM item) => new ExportReportDialog(item);
            public static ModalDisplay NewExporting(string item) => new Exporting(item);

            /// <summary>
            /// Each Is property compares Tag with a constant, so a test costs no type check and
            /// works for the shared Fieldless instances.
            /// </summary>
            public bool IsNoModal => Tag == Tags.NoModal;
            public bool IsCalculationProgress => Tag == Tags.CalculationProgress;
            public bool IsSimpleMessage => Tag == Tags.SimpleMessage;
            public bool IsExportReportDialog => Tag == Tags.ExportReportDialog;
            public bool IsExporting => Tag == Tags.Exporting;
            public bool IsAnalysisSettings => Tag == Tags.AnalysisSettings;

            /// <summary>The text a SimpleMessage or Exporting shows; the export dialog compares by its instance.</summary>
            private object payload => this is SimpleMessage m ? m.item : this is Exporting e ? e.item : this is ExportReportDialog d ? d.item : null;

            /// <summary>
            /// Equality requires the same tag and then Object.Equals on the payloads, so strings
            /// compare by their text. Example:
            /// NewSimpleMessage("Done").Equals(NewSimpleMessage("Done")) is true,
            /// NoModal.Equals(CalculationProgress) is false because the tags are 0 and 1, and a
            /// null argument gives false.
            /// </summary>
            public bool Equals(ModalDisplay obj) => obj != null && Tag == obj.Tag && Equals(payload, obj.payload);

            /// <summary>
            /// The comparer passed in is ignored, so structural comparison gives the same answer as
            /// the plain Equals.
            /// </summary>
            public bool Equals(object obj, System.Collections.IEqualityComparer comp) => obj is ModalDisplay other && Equals(other);

            public override bool Equals(object obj) => obj is ModalDisplay other && Equals(other);

            /// <summary>
            /// This also ignores the comparer and uses the hash below, which keeps it consistent
            /// with the structural Equals above.
            /// </summary>
            public int GetHashCode(System.Collections.IEqualityComparer comp) => GetHashCode();

            /// <summary>
            /// The hash combines Tag with the payload, the same two inputs Equals uses, so equal
            /// values hash alike as long as the payload's own hash agrees with its Equals. A null
            /// payload, as in the Fieldless cases, is accepted by HashCode.Combine.
            /// </summary>
            public override int GetHashCode() => HashCode.Combine(Tag, payload);
        }

        /// <summary>The stage and percent of the running calculation, which the progress dialog shows.</summary>
        public sealed class CalculationProgressVM : INotifyPropertyChanged
        {
            /// <summary>
            /// One event is raised per Show call, with a null property name. Under the
            /// INotifyPropertyChanged convention, a null name tells listeners to re-read every
            /// property.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// The four properties have private setters, so Show is the only thing that changes
            /// them.
            /// </summary>
            public int Stage { get; private set; }
            public int NumStages { get; private set; }
            public string Name { get; private set; } = "";
            public int Percent { get; private set; }

            /// <summary>
            /// Show copies all four values from the calculation's progress report before raising
            /// the event. Listeners therefore never see a stage number paired with a percent from
            /// an earlier report.
            /// </summary>
            public void Show(DelayCalculation.CalculationProgress progress)
            {
                Stage = progress.Stage;
                NumStages = progress.NumStages;
                Name = progress.StageName;
                Percent = progress.Percent;
                // The null-conditional operator skips raising the event when nothing has
                // subscribed.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
            }
        }

        /// <summary>The controllers of the main window's custom controls: one of each for the window's life.</summary>
        public sealed class Controllers
        {
            /// <summary>
            /// GridBox and HistogramsGridBox are two separate instances of the same controller
            /// type, one for each grid.
            /// </summary>
            public SuperGridBoxController GridBox { get; } = new SuperGridBoxController();
            public SuperGridBoxController HistogramsGridBox { get; } = new SuperGridBoxController();
            public ActivityHistogramsTableController ActivityHistogramsTable { get; } = new ActivityHistogramsTableController();
            public GanttController Gantt { get; } = new GanttController();
            public ScheduleDetailsController ScheduleDetails { get; } = new ScheduleDetailsController();
            public SelectedActivityDetailsController SelectedActivityDetails { get; } = new SelectedActivityDetailsController();
            public SelectedWbsNodeDetailsController SelectedWbsNodeDetails { get; } = new SelectedWbsNodeDetailsController();
        }

        /// <summary>The window's controllers, which the model hands to the views.</summary>
        public static readonly Controllers controllers = new Controllers();

        /// <summary>The progress of the running calculation.</summary>
        public static readonly CalculationProgressVM calculationProgress = new CalculationProgressVM();

        /// <summary>
        /// The main window's state. The fields from Caption to NewVersion are the record's; the
        /// controllers are the window's (Program.controllers), the same in every model.
        /// </summary>
        [Serializable]
        public sealed class Model
        {
            /// <summary>
            /// The constructor stores every argument as given, with no null or range checks. It is
            /// the only way to set CurrentCalculation, which With always copies over unchanged.
            /// </summary>
            public Model(string caption, PaneStates paneStates, GanttColumns ganttColumns, ModalDisplay modalDisplay, FSharpSet<int> timelineOpenNodes, PartitionScheme partitionScheme, bool isLegendPaneExpanded, bool showDelayAnnotations, FSharpValueOption<int> selectedActivity, ColorsMode colorsMode, LabelsMode labelsMode, FSharpSet<int> networkOpenNodes, ElementHandle targetActivityView, bool isFindActive, FSharpValueOption<ActivityToFind> activityToFind, ChartSeriesMode projectFinishChartSeriesMode, ChartXAxisMode projectFinishChartXAxisMode, AnnotationPage[] annotationPages, Screen screen, FSharpValueOption<DatasetModel<Gantt.GanttViewState>> referenceDatasetAnalysis, FSharpValueOption<global::Da.DatasetManagement.OpenProjectModel> datasetManagement, bool isShuttingDown, Types.CancellableSession currentCalculation, RevisionHistory revisionHistory, FSharpValueOption<string> newVersion)
            {
                this.Caption = caption;
                this.PaneStates = paneStates;
                this.GanttColumns = ganttColumns;
                this.ModalDisplay = modalDisplay;
                this.TimelineOpenNodes = timelineOpenNodes;
                this.PartitionScheme = partitionScheme;
                this.IsLegendPaneExpanded = isLegendPaneExpanded;
                this.ShowDelayAnnotations = showDelayAnnotations;
                this.SelectedActivity = selectedActivity;
                this.ColorsMode = colorsMode;
                this.LabelsMode = labelsMode;
                this.NetworkOpenNodes = networkOpenNodes;
                this.TargetActivityView = targetActivityView;
                this.IsFindActive = isFindActive;
                this.ActivityToFind = activityToFind;
                this.ProjectFinishChartSeriesMode = projectFinishChartSeriesMode;
                this.ProjectFinishChartXAxisMode = projectFinishChartXAxisMode;
                this.AnnotationPages = annotationPages;
                this.Screen = screen;
                this.ReferenceDatasetAnalysis = referenceDatasetAnalysis;
                this.DatasetManagement = datasetManagement;
                this.IsShuttingDown = isShuttingDown;
                this.CurrentCalculation = currentCalculation;
                this.RevisionHistory = revisionHistory;
                this.NewVersion = newVersion;
            }

            /// <summary>
            /// The properties have getters only, so a Model never changes after it is built; every
            /// change produces a new Model through With or the constructor.
            /// </summary>
            public string Caption { get; }
            public PaneStates PaneStates { get; }
            public GanttColumns GanttColumns { get; }
            /// <summary>
            /// ModalDisplay.NoModal is how a model states that no dialog is shown; With cannot put
            /// null here, because a null argument keeps the current value.
            /// </summary>
            public ModalDisplay ModalDisplay { get; }
            /// <summary>The ids of the open nodes of the timeline tree (carried to the next dataset).</summary>
            public FSharpSet<int> TimelineOpenNodes { get; }
            public PartitionScheme PartitionScheme { get; }
            public bool IsLegendPaneExpanded { get; }
            public bool ShowDelayAnnotations { get; }
            /// <summary>The selected activity (unified id).</summary>
            public FSharpValueOption<int> SelectedActivity { get; }
            public ColorsMode ColorsMode { get; }
            public LabelsMode LabelsMode { get; }
            /// <summary>The ids of the open nodes of the WBS tree.</summary>
            public FSharpSet<int> NetworkOpenNodes { get; }
            public ElementHandle TargetActivityView { get; }
            public bool IsFindActive { get; }
            public FSharpValueOption<ActivityToFind> ActivityToFind { get; }
            public ChartSeriesMode ProjectFinishChartSeriesMode { get; }
            public ChartXAxisMode ProjectFinishChartXAxisMode { get; }
            /// <summary>
            /// The array is shared by reference between a model and every copy made by With, so
            /// writing into it changes all of those models at once.
            /// </summary>
            public AnnotationPage[] AnnotationPages { get; }
            public Screen Screen { get; }
            /// <summary>The loaded and calculated dataset, once there is one.</summary>
            public FSharpValueOption<DatasetModel<Gantt.GanttViewState>> ReferenceDatasetAnalysis { get; }
            /// <summary>The dataset screen while it is open.</summary>
            public FSharpValueOption<global::Da.DatasetManagement.OpenProjectModel> DatasetManagement { get; }
            public bool IsShuttingDown { get; }
            /// <summary>The session of the running calculation or export, which Cancel cancels.</summary>
            public Types.CancellableSession CurrentCalculation { get; }
            public RevisionHistory RevisionHistory { get; }
            /// <summary>The newer version's text, when the version check found one.</summary>
            public FSharpValueOption<string> NewVersion { get; }

            /// <summary>
            /// These properties are not stored in the model. They read the static
            /// Program.controllers, so an old model and a new one return the very same controller
            /// objects.
            /// </summary>
            public SuperGridBoxController GridBox => controllers.GridBox;
            public SuperGridBoxController HistogramsGridBox => controllers.HistogramsGridBox;
            public ActivityHistogramsTableController ActivityHistogramsTable => controllers.ActivityHistogramsTable;
            public GanttController Gantt => controllers.Gantt;
            public SelectedActivityDetailsController SelectedActivityDetails => controllers.SelectedActivityDetails;
            public SelectedWbsNodeDetailsController SelectedWbsNodeDetails => controllers.SelectedWbsNodeDetails;

            /// <summary>A copy with the fields given changed.</summary>
            public Model With(
                string caption = null, PaneStates paneStates = null, GanttColumns ganttColumns = null, ModalDisplay modalDisplay = null,
                FSharpSet<int> timelineOpenNodes = null, PartitionScheme partitionScheme = null, bool? isLegendPaneExpanded = null,
                bool? showDelayAnnotations = null, FSharpValueOption<int>? selectedActivity = null, ColorsMode colorsMode = null,
                LabelsMode labelsMode = null, FSharpSet<int> networkOpenNodes = null, ElementHandle targetActivityView = null,
                bool? isFindActive = null, FSharpValueOption<ActivityToFind>? activityToFind = null,
                ChartSeriesMode projectFinishChartSeriesMode = null, ChartXAxisMode projectFinishChartXAxisMode = null,
                AnnotationPage[] annotationPages = null, Screen screen = null,
                FSharpValueOption<DatasetModel<Gantt.GanttViewState>>? referenceDatasetAnalysis = null,
                FSharpValueOption<global::Da.DatasetManagement.OpenProjectModel>? datasetManagement = null, bool? isShuttingDown = null,
                RevisionHistory revisionHistory = null, FSharpValueOption<string>? newVersion = null)
            {
                // Each null argument keeps the current value. For value types, the nullable
                // wrapper makes a real value such as false or ValueNone count as a change, so
                // m.With(selectedActivity: FSharpValueOption<int>.None) clears the selection.
                // CurrentCalculation is not a parameter and is always copied.
                return new Model(
                    caption ?? Caption, paneStates ?? PaneStates, ganttColumns ?? GanttColumns, modalDisplay ?? ModalDisplay,
                    timelineOpenNodes ?? TimelineOpenNodes, partitionScheme ?? PartitionScheme, isLegendPaneExpanded ?? IsLegendPaneExpanded,
                    showDelayAnnotations ?? ShowDelayAnnotations, selectedActivity ?? SelectedActivity, colorsMode ?? ColorsMode,
                    labelsMode ?? LabelsMode, networkOpenNodes ?? NetworkOpenNodes, targetActivityView ?? TargetActivityView,
                    isFindActive ?? IsFindActive, activityToFind ?? ActivityToFind,
                    projectFinishChartSeriesMode ?? ProjectFinishChartSeriesMode, projectFinishChartXAxisMode ?? ProjectFinishChartXAxisMode,
                    annotationPages ?? AnnotationPages, screen ?? Screen, referenceDatasetAnalysis ?? ReferenceDatasetAnalysis,
                    datasetManagement ?? DatasetManagement, isShuttingDown ?? IsShuttingDown, CurrentCalculation,
                    revisionHistory ?? RevisionHistory, newVersion ?? NewVersion);
            }
        }

        /// <summary>The network view's state: colours, labels, callouts, selected node and legend.</summary>
        [Serializable]
        public sealed class NetworkViewState
        {
            /// <summary>
            /// The constructor stores each argument unchecked; the selected node is a value option,
            /// so ValueNone means no node is selected.
            /// </summary>
            public NetworkViewState(ColorsMode colorsMode, LabelsMode labelsMode, AnnotationState annotations, FSharpValueOption<int> selectedNode, bool isLegendPaneExpanded)
            {
                this.colorsMode = colorsMode;
                this.labelsMode = labelsMode;
                this.annotations = annotations;
                this.selectedNode = selectedNode;
                this.isLegendPaneExpanded = isLegendPaneExpanded;
            }

            public ColorsMode colorsMode { get; }
            public LabelsMode labelsMode { get; }
            public AnnotationState annotations { get; }
            public FSharpValueOption<int> selectedNode { get; }
            public bool isLegendPaneExpanded { get; }

            /// <summary>
            /// The selected node is wrapped in a nullable so that null keeps the current selection
            /// while an explicit ValueNone clears it. Reference fields such as annotations cannot
            /// be set to null through this method.
            /// </summary>
            public NetworkViewState With(ColorsMode colorsMode = null, LabelsMode labelsMode = null, AnnotationState annotations = null, FSharpValueOption<int>? selectedNode = null, bool? isLegendPaneExpanded = null) =>
                new NetworkViewState(colorsMode ?? this.colorsMode, labelsMode ?? this.labelsMode, annotations ?? this.annotations, selectedNode ?? this.selectedNode, isLegendPaneExpanded ?? this.isLegendPaneExpanded);
        }

        /// <summary>
        /// The report screen's state: the section shown, the period of each period chart, the modes
        /// of the three charts, whether the x axis fits the data's extremes, and the timeline report's
        /// options (look-ahead in days, cumulative or current texts).
        /// </summary>
        [Serializable]
        public sealed class ReportViewState
        {
            /// <summary>
            /// The constructor stores the three period indexes without checking them against the
            /// periods that exist, so a caller must keep them in range.
            /// </summary>
            public ReportViewState(ReportSection section, int detailPeriodIdx, int overviewPeriodIdx, int cumAccelPeriodIdx, ChartSeriesMode projectFinishSeriesMode, ChartXAxisMode projectFinishXAxisMode, ChartSeriesMode cumAccelSeriesMode, ChartXAxisMode cumAccelXAxisMode, ChartSeriesMode remDurSeriesMode, ChartXAxisMode remDurXAxisMode, bool xAxisFitsExtremes, FSharpValueOption<int> lookAheadDays, bool isCumulativeText)
            {
                this.section = section;
                this.detailPeriodIdx = detailPeriodIdx;
                this.overviewPeriodIdx = overviewPeriodIdx;
                this.cumAccelPeriodIdx = cumAccelPeriodIdx;
                this.projectFinishSeriesMode = projectFinishSeriesMode;
                this.projectFinishXAxisMode = projectFinishXAxisMode;
                this.cumAccelSeriesMode = cumAccelSeriesMode;
                this.cumAccelXAxisMode = cumAccelXAxisMode;
                this.remDurSeriesMode = remDurSeriesMode;
                this.remDurXAxisMode = remDurXAxisMode;
                this.xAxisFitsExtremes = xAxisFitsExtremes;
                this.lookAheadDays = lookAheadDays;
                this.isCumulativeText = isCumulativeText;
            }

            public ReportSection section { get; }
            public int detailPeriodIdx { get; }
            public int overviewPeriodIdx { get; }
            public int cumAccelPeriodIdx { get; }
            public ChartSeriesMode projectFinishSeriesMode { get; }
            public ChartXAxisMode projectFinishXAxisMode { get; }
            public ChartSeriesMode cumAccelSeriesMode { get; }
            public ChartXAxisMode cumAccelXAxisMode { get; }
            public ChartSeriesMode remDurSeriesMode { get; }
            public ChartXAxisMode remDurXAxisMode { get; }
            public bool xAxisFitsExtremes { get; }
            public FSharpValueOption<int> lookAheadDays { get; }
            public bool isCumulativeText { get; }

            /// <summary>
            /// Every int, bool and value-option parameter is nullable, so only null means "keep".
            /// For example, With(detailPeriodIdx: 0) really moves the detail chart to period 0, and
            /// With(lookAheadDays: FSharpValueOption&lt;int&gt;.None) turns the look-ahead off.
            /// </summary>
            public ReportViewState With(ReportSection section = null, int? detailPeriodIdx = null, int? overviewPeriodIdx = null, int? cumAccelPeriodIdx = null, ChartSeriesMode projectFinishSeriesMode = null, ChartXAxisMode projectFinishXAxisMode = null, ChartSeriesMode cumAccelSeriesMode = null, ChartXAxisMode cumAccelXAxisMode = null, ChartSeriesMode remDurSeriesMode = null, ChartXAxisMode remDurXAxisMode = null, bool? xAxisFitsExtremes = null, FSharpValueOption<int>? lookAheadDays = null, bool? isCumulativeText = null) =>
                new ReportViewState(section ?? this.section, detailPeriodIdx ?? this.detailPeriodIdx, overviewPeriodIdx ?? this.overviewPeriodIdx, cumAccelPeriodIdx ?? this.cumAccelPeriodIdx,
                    projectFinishSeriesMode ?? this.projectFinishSeriesMode, projectFinishXAxisMode ?? this.projectFinishXAxisMode, cumAccelSeriesMode ?? this.cumAccelSeriesMode,
                    cumAccelXAxisMode ?? this.cumAccelXAxisMode, remDurSeriesMode ?? this.remDurSeriesMode, remDurXAxisMode ?? this.remDurXAxisMode,
                    xAxisFitsExtremes ?? this.xAxisFitsExtremes, lookAheadDays ?? this.lookAheadDays, isCumulativeText ?? this.isCumulativeText);
        }

        /// <summary>
        /// The analysis settings of the dataset: the target activity, the near-critical threshold
        /// (8-hour days) and whether it is being edited, the settings dialog, and the simulation
        /// parameters they give.
        /// </summary>
        [Serializable]
        public sealed class AnalysisState
        {
            /// <summary>
            /// The constructor stores the values unchecked; nearCritical is a double with no limit
            /// enforced here.
            /// </summary>
            public AnalysisState(ElementHandle targetActivityView, bool editingNearCritical, double nearCritical, SimulationSettingsVM simulationSettings, Simulation.SimulationParameters parameters)
            {
                this.targetActivityView = targetActivityView;
                this.editingNearCritical = editingNearCritical;
                this.nearCritical = nearCritical;
                this.simulationSettings = simulationSettings;
                this.parameters = parameters;
            }

            public ElementHandle targetActivityView { get; }
            public bool editingNearCritical { get; }
            public double nearCritical { get; }
            public SimulationSettingsVM simulationSettings { get; }
            public Simulation.SimulationParameters parameters { get; }

            /// <summary>
            /// Because nearCritical is a double?, passing 0.0 sets the threshold to zero rather
            /// than keeping the old value. The dialog view model and the parameters are replaced
            /// only when a non-null object is given.
            /// </summary>
            public AnalysisState With(ElementHandle targetActivityView = null, bool? editingNearCritical = null, double? nearCritical = null, SimulationSettingsVM simulationSettings = null, Simulation.SimulationParameters parameters = null) =>
                new AnalysisState(targetActivityView ?? this.targetActivityView, editingNearCritical ?? this.editingNearCritical, nearCritical ?? this.nearCritical, simulationSettings ?? this.simulationSettings, parameters ?? this.parameters);
        }

        /// <summary>The find bar: whether it can be used and is open, the activity found and the text typed.</summary>
        [Serializable]
        public sealed class FindState
        {
            /// <summary>
            /// FindState has no With method, so every change to the find bar builds a new instance
            /// through this constructor with all four values.
            /// </summary>
            public FindState(bool isEnabled, bool isActive, FSharpValueOption<ActivityToFind> activityToFind, string text)
            {
                this.IsEnabled = isEnabled;
                this.IsActive = isActive;
                this.ActivityToFind = activityToFind;
                this.Text = text;
            }

            public bool IsEnabled { get; }
            public bool IsActive { get; }
            public FSharpValueOption<ActivityToFind> ActivityToFind { get; }
            public string Text { get; }
        }

        /// <summary>The timeline screen: its tree, the open nodes, the selected node and its details.</summary>
        [Serializable]
        public sealed class TimelineState
        {
            /// <summary>
            /// TimelineState has no With either; the nodes array is stored by reference, and
            /// openNodes holds indexes into the periods.
            /// </summary>
            public TimelineState(TimelineNode[] nodes, FSharpSet<int> openNodes, FSharpValueOption<TimelineNode> selectedNode, FSharpValueOption<ITimelineNodeDetails> details)
            {
                this.nodes = nodes;
                this.openNodes = openNodes;
                this.selectedNode = selectedNode;
                this.details = details;
            }

            public TimelineNode[] nodes { get; }
            /// <summary>The open periods (indexes).</summary>
            public FSharpSet<int> openNodes { get; }
            public FSharpValueOption<TimelineNode> selectedNode { get; }
            public FSharpValueOption<ITimelineNodeDetails> details { get; }
        }

        /// <summary>
        /// A loaded and calculated dataset with the state of every view over it. TGantt is the
        /// Gantt's state (Gantt.GanttViewState).
        /// </summary>
        [Serializable]
        public sealed class DatasetModel<TGantt>
        {
            /// <summary>
            /// Fourteen parts are stored unchecked. storedDataset, loadedDataset and cache can be
            /// set only here, because With always copies them from the current instance.
            /// </summary>
            public DatasetModel(global::Da.DatasetManagement.StoredDataset storedDataset, ScheduleCaching.LoadedDataset loadedDataset, PartitionedDataset partitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache cache, ArrowsAnalysisResults arrowsResults, ArrowsAnalysisVM arrows, DatasetViews views, NetworkViewState networkView, TGantt ganttView, ReportViewState reportView, AnalysisState analysis, FindState find, ActivityHistograms.ActivityHistogramsView histograms, TimelineState timeline)
            {
                this.storedDataset = storedDataset;
                this.loadedDataset = loadedDataset;
                this.partitionedDataset = partitionedDataset;
                this.cache = cache;
                this.arrowsResults = arrowsResults;
                this.arrows = arrows;
                this.Views = views;
                this.networkView = networkView;
                this.ganttView = ganttView;
                this.reportView = reportView;
                this.analysis = analysis;
                this.Find = find;
                this.Histograms = histograms;
                this.timeline = timeline;
            }

            /// <summary>
            /// These three describe the loaded data itself, so they stay the same across every With
            /// copy of one dataset model.
            /// </summary>
            public global::Da.DatasetManagement.StoredDataset storedDataset { get; }
            public ScheduleCaching.LoadedDataset loadedDataset { get; }
            public PartitionedDataset partitionedDataset { get; }
            public ScheduleCaching.ScheduleInputsOutputsCache cache { get; }
            public ArrowsAnalysisResults arrowsResults { get; }
            /// <summary>The forward-arrows view over arrowsResults.</summary>
            public ArrowsAnalysisVM arrows { get; }
            public DatasetViews Views { get; }
            public NetworkViewState networkView { get; }
            public TGantt ganttView { get; }
            public ReportViewState reportView { get; }
            public AnalysisState analysis { get; }
            public FindState Find { get; }
            public ActivityHistograms.ActivityHistogramsView Histograms { get; }
            public TimelineState timeline { get; }

            /// <summary>
            /// TGantt has no constraint, so a plain null cannot mean "keep" for ganttView; it is
            /// wrapped as a nullable value option instead. When it is given, ganttView.Value.Value
            /// unwraps first the nullable and then the option, with no ValueNone check, so a caller
            /// must pass a ValueSome to replace the Gantt state.
            /// </summary>
            public DatasetModel<TGantt> With(PartitionedDataset partitionedDataset = null, ArrowsAnalysisResults arrowsResults = null, ArrowsAnalysisVM arrows = null, DatasetViews views = null, NetworkViewState networkView = null, FSharpValueOption<TGantt>? ganttView = null, ReportViewState reportView = null, AnalysisState analysis = null, FindState find = null, ActivityHistograms.ActivityHistogramsView histograms = null, TimelineState timeline = null) =>
                new DatasetModel<TGantt>(storedDataset, loadedDataset, partitionedDataset ?? this.partitionedDataset, cache, arrowsResults ?? this.arrowsResults, arrows ?? this.arrows, views ?? Views,
                    networkView ?? this.networkView, ganttView.HasValue ? ganttView.Value.Value : this.ganttView, reportView ?? this.reportView, analysis ?? this.analysis,
                    find ?? this.Find, histograms ?? this.Histograms, timeline ?? this.timeline);
        }
    }
}
