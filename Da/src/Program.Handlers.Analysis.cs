using System;
using System.Linq;
using Da.Arrows.View;
using Da.Shared;
using Elmish;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Da.Arrows.Core;
using DatasetModelG = Da.Program.DatasetModel<Da.Gantt.GanttViewState>;
using MsgCmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Da.Program.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;
using CalculationResult = Types.Cancellable<System.Tuple<Da.Arrows.Core.PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, Da.Arrows.View.ArrowsAnalysisResults>>;

namespace Da
{
    /// <summary>The analysis's settings and their re-analysis: target activity, near-critical threshold, settings dialog, partition scheme.</summary>
    public static partial class Program
    {
        /// <summary>
        /// The simulation parameters of a target and threshold: the simulation follows the target's
        /// finish (the project finish for none), whose own late dates end at its early finish, the
        /// others' at the project finish; near-critical up to the threshold's 8-hour days.
        /// </summary>
        public static Simulation.SimulationParameters analysisParameters(DatasetModelG dataset, ElementHandle target, double nearCriticalDays)
        {
            Gantt.GanttActivity activity = target.IsProjectFinish ? null : dataset.ganttView.activities.FirstOrDefault(a => a.id == target.Id);
            FSharpValueOption<int> targetActivity = activity == null ? FSharpValueOption<int>.ValueNone : FSharpValueOption<int>.NewValueSome(activity.id);
            return new Simulation.SimulationParameters(targetActivity, (int)Math.Round(nearCriticalDays * 480.0), targetActivity);
        }

        /// <summary>
        /// Calculates the dataset again (as a session of CurrentCalculation) under the progress
        /// dialog; toMsg turns the result into the message that installs it.
        /// </summary>
        private static Tuple<Model, MsgCmd> reanalyze(Model model, Services services, PartitionScheme scheme, Simulation.SimulationParameters parameters, Func<CalculationResult, Msg> toMsg)
        {
            DatasetModelG dataset = datasetOf(model);
            var progress = new Progress<DelayCalculation.CalculationProgress>(p => OnDelayCalcProgress(model, p));
            MsgCmd cmd = Cmd.OfAsync.either<Unit, CalculationResult, Msg>(
                FuncConvert.FromFunc<Unit, FSharpAsync<CalculationResult>>(_ => services.calculate(model.CurrentCalculation, scheme, parameters, dataset.loadedDataset, progress)),
                null,
                FuncConvert.FromFunc(toMsg),
                FuncConvert.FromFunc<Exception, Msg>(ex => Msg.NewErrorOccurred(ex)));
            return Tuple.Create(model.With(modalDisplay: ModalDisplay.CalculationProgress), cmd);
        }

        /// <summary>The message of a completed re-analysis, or CloseDialog (closing the progress) when it was cancelled.</summary>
        private static Func<CalculationResult, Msg> onReanalyzed(Func<PartitionedDataset, ArrowsAnalysisResults, Msg> completed) =>
            result => result is CalculationResult.Completed c ? completed(c.item.Item1, c.item.Item3) : Msg.CloseDialog;

        private static Tuple<Model, MsgCmd> reanalyzeWith(Model model, Services services, AnalysisState analysis, Func<PartitionedDataset, ArrowsAnalysisResults, Msg> completed)
        {
            Model updated = withDataset(model, datasetOf(model).With(analysis: analysis)).With(targetActivityView: analysis.targetActivityView);
            return reanalyze(updated, services, datasetOf(model).partitionedDataset.scheme, analysis.parameters, onReanalyzed(completed));
        }

        /// <summary>Analyses the dataset again towards another target activity.</summary>
        public static Tuple<Model, MsgCmd> handleSetTargetActivityView(Types.ApplicationContext appCtx, Services services, Model model, ElementHandle target)
        {
            DatasetModelG dataset = datasetOf(model);
            AnalysisState analysis = dataset.analysis.With(targetActivityView: target, parameters: analysisParameters(dataset, target, dataset.analysis.nearCritical));
            return reanalyzeWith(model, services, analysis, Msg.NewReanalysisCompletedAfterTargetChanged);
        }

        /// <summary>Back to the project finish as target (which analyses again).</summary>
        public static Tuple<Model, MsgCmd> handleClearTargetActivityView(Model model)
        {
            return Tuple.Create(model, Cmd.OfFunc.result(Msg.NewSetTargetActivityView(ElementHandle.ProjectFinish)));
        }

        /// <summary>Analyses the dataset again with another near-critical threshold (8-hour days); the edit ends.</summary>
        public static Tuple<Model, MsgCmd> handleEditNearCritical(Services services, Model model, double nearCriticalDays)
        {
            DatasetModelG dataset = datasetOf(model);
            AnalysisState analysis = dataset.analysis.With(editingNearCritical: false, nearCritical: nearCriticalDays, parameters: analysisParameters(dataset, dataset.analysis.targetActivityView, nearCriticalDays));
            return reanalyzeWith(model, services, analysis, Msg.NewReanalysisCompletedAfterNearCriticalEdit);
        }

        /// <summary>Starts (true) or ends (false) the edit of the near-critical threshold.</summary>
        public static Tuple<Model, MsgCmd> handleSetNearCriticalEditing(Model model, bool isEditing)
        {
            DatasetModelG dataset = datasetOf(model);
            return noCmd(withDataset(model, dataset.With(analysis: dataset.analysis.With(editingNearCritical: isEditing))));
        }

        /// <summary>Back to the default threshold (which analyses again).</summary>
        public static Tuple<Model, MsgCmd> handleClearNearCritical(Model model)
        {
            return Tuple.Create(model, Cmd.OfFunc.result(Msg.NewEditNearCritical(nearCriticalDays(Simulation.defaultParameters))));
        }

        /// <summary>Opens the analysis settings dialog on the dataset's settings.</summary>
        public static Tuple<Model, MsgCmd> handleOpenAnalysisSettings(Model model)
        {
            DatasetModelG dataset = datasetOf(model);
            var settings = new SimulationSettingsVM(dataset.analysis.nearCritical, dataset.analysis.targetActivityView);
            return noCmd(withDataset(model, dataset.With(analysis: dataset.analysis.With(simulationSettings: settings))).With(modalDisplay: ModalDisplay.AnalysisSettings));
        }

        /// <summary>Applies the settings dialog: analyses the dataset again with its target and threshold.</summary>
        public static Tuple<Model, MsgCmd> handleUpdateAnalysisSettings(Services services, Model model)
        {
            DatasetModelG dataset = datasetOf(model);
            SimulationSettingsVM settings = dataset.analysis.simulationSettings;
            AnalysisState analysis = dataset.analysis.With(targetActivityView: settings.LateDatesTarget, nearCritical: settings.NearCriticalDays,
                parameters: analysisParameters(dataset, settings.LateDatesTarget, settings.NearCriticalDays));
            return reanalyzeWith(model, services, analysis, Msg.NewReanalysisCompletedAfterAnalysisSettingsUpdated);
        }

        /// <summary>Calculates the dataset again over another partition scheme.</summary>
        public static Tuple<Model, MsgCmd> handleSetPartitionScheme(Services services, Model model, PartitionScheme scheme)
        {
            DatasetModelG dataset = datasetOf(model);
            if (dataset.partitionedDataset.scheme.Equals(scheme))
            {
                return noCmd(model);
            }
            return reanalyze(model, services, scheme, dataset.analysis.parameters, result => Msg.NewFinishedReanalyzingSchedule(scheme, result));
        }

        /// <summary>Installs a re-analysis's results: the dataset's views are built again over them.</summary>
        private static Tuple<Model, MsgCmd> installReanalysis(Types.ApplicationContext appCtx, Model model, PartitionedDataset partitioned, ArrowsAnalysisResults arrows)
        {
            DatasetModelG old = datasetOf(model);
            DatasetModelG dataset = createDatasetModel(appCtx, model, old.storedDataset, old.loadedDataset, partitioned, old.cache, arrows, old.analysis);
            return noCmd(withDataset(model, dataset).With(modalDisplay: ModalDisplay.NoModal, annotationPages: dataset.networkView.annotations.pages));
        }

        public static Tuple<Model, MsgCmd> handleReanalysisCompletedAfterTargetChanged(Types.ApplicationContext appCtx, Model model, PartitionedDataset partitioned, ArrowsAnalysisResults arrows) =>
            installReanalysis(appCtx, model, partitioned, arrows);

        public static Tuple<Model, MsgCmd> handleReanalysisCompletedAfterNearCriticalEdit(Types.ApplicationContext appCtx, Model model, PartitionedDataset partitioned, ArrowsAnalysisResults arrows) =>
            installReanalysis(appCtx, model, partitioned, arrows);

        public static Tuple<Model, MsgCmd> handleReanalysisCompletedAfterAnalysisSettingsUpdated(Types.ApplicationContext appCtx, Model model, PartitionedDataset partitioned, ArrowsAnalysisResults arrows) =>
            installReanalysis(appCtx, model, partitioned, arrows);
    }
}
