/*
 * Central Elmish update of the application: it takes a message and the current immutable model and
 * returns the next model together with a list of commands, which the Elmish runtime runs and whose
 * messages come back into this same function. Most state changes rebuild Model through its full
 * constructor, copying every field except the ones being changed. Messages cover startup
 * licensing, version and URL launches, the dataset management child component (whose model lives
 * in Model.DatasetManagement), calculation results, and many view messages that are delegated to
 * handle functions through ifDatasetExists. Closing runs in order: SendLogsAndSave shows a modal
 * and sends logs, ShutDown sets IsShuttingDown and saves the cache, and CloseApp ends the WPF
 * application.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Elmish;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Da.Arrows.View;

namespace Da;

public static partial class Program
{
    /// <summary>
    /// appCtx supplies the license setup, dialogs, configuration and caching used below, and
    /// services is passed on to calculateSchedule and to some handlers. The result's Item1 is the
    /// next model and Item2 the commands, each a function that receives the dispatch callback; an
    /// empty list means nothing further happens for this message. In the async commands built here,
    /// the argument passed as null is the F# unit value, which .NET code sees as null.
    /// </summary>
    public static Tuple<Model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> update(Types.ApplicationContext appCtx, Services services, Msg msg, Model model)
    {
        // Only ShutDown and CloseApp (which ShutDown sends once the cache is saved) pass this guard
        // while shutting down. Every other message, including late results from async commands,
        // returns the model unchanged with no commands. ShutDown itself is let through, so it can
        // be handled more than once.
        if (model.IsShuttingDown &&
            !(msg.Equals(Msg.ShutDown) || msg.Equals(Msg.CloseApp)))
        {
            // Ignore all messages while shutting down.
            return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
        }

        // Message cases with no payload are matched through their Is properties in a when guard.
        // Cases with a payload are matched by their nested type, which exposes the data as item,
        // item1, item2 and so on, or as named underscore fields. The guards are tested in the
        // order they are written.
        switch (msg)
        {
            // (License screen):
            case Msg _ when msg.IsAppLoaded:
                Msg nextMsg;
                // The result is not applied directly. It is sent as a follow-up message, so Exit
                // or OpenDataset goes through this same update function.
                if (appCtx.SetUp.CheckLicense(appCtx.Dialogs, false, true))
                    nextMsg = Msg.OpenDataset;
                else
                    nextMsg = Msg.Exit;
                // AppLoaded itself changes no state. Example: a failed check yields Exit, whose
                // case below calls Application.Shutdown; a passing check yields OpenDataset, which
                // checks the license again before opening the dataset screen.
                return Tuple.Create(model, Cmd.OfFunc.result(nextMsg));
            // The same license check as on AppLoaded, with the two flags reversed to (true,
            // false). A false result exits through the same Exit case as a failure at startup.
            case Msg _ when msg.IsClickContinue:
                // On success, nothing further is dispatched from here.
                if (appCtx.SetUp.CheckLicense(appCtx.Dialogs, true, false))
                    return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
                return Tuple.Create(model, Cmd.OfFunc.result(Msg.Exit));
            // The telemetry prompt is shown through the dialogs service while this update runs.
            // Its outcome is not written into the model here, and no command follows.
            case Msg _ when msg.IsAskTelemetryPermission:

                appCtx.SetUp.ShowTelemetryPrompt(appCtx.Dialogs);

                return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);

            // (New version is available):
            case Msg.NewVersionDetected detected:

                // Only NewVersion changes; it holds the detected version string.
                return Tuple.Create(new Model(
                            model.Caption, model.PaneStates, model.GanttColumns, model.ModalDisplay, model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, model.DatasetManagement, model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, FSharpValueOption<string>.NewValueSome(
                                detected.item)), FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
            // Opens the product's release notes page in the system's default handler. The model is
            // returned unchanged whether or not the launch succeeds, so NewVersion keeps its
            // value.
            case Msg _ when msg.IsAcceptNewVersionUpdate:
                // The try block covers both the ProcessStartInfo set-up and Process.Start, so a
                // failure at either point ends in the empty catch below.
                try
                {
                    // UseShellExecute must be true on .NET 6 for a URL to open in the default
                    // handler. With false, Process.Start tries to run it as an executable and
                    // throws. Any failure is swallowed and the model is unchanged.
                    var psi = new ProcessStartInfo("https://updates.example/release_notes.php?prod=sda");
                    psi.UseShellExecute = true;
                    Process process = Process.Start(psi);
                    // Process.Start can return null when no new process is started, for example
                    // when the shell hands the URL to an existing process.
                    if (process is not null) process.Dispose();
                }
                catch (Exception) // just don't do it then...
                {
                }

                // No message is dispatched after the launch, so a failed launch leaves no trace in
                // the model or on screen.
                return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
            // m.item is a bool. Example: GoToVersionsWebpage(true) returns a command that
            // dispatches GoToUrl with the download address, and the next pass through update runs
            // the GoToUrl case, which does the launch.
            case Msg.GoToVersionsWebpage m:
                // The download page when a new version is to be fetched, else the versions page;
                // both open as GoToUrl does.
                return Tuple.Create(model, Cmd.OfFunc.result(Msg.NewGoToUrl(m.item
                    ? "https://updates.example/download.php?prod=sda"
                    : "https://updates.example/versions.php?prod=sda")));
            // The URL arrives in the message's _url field and is given to the shell as is. The
            // shell chooses which program opens it.
            case Msg.GoToUrl m:

                string url = m._url;
                try
                {
                    // Same shell-execute launch as above, for an arbitrary URL carried by the
                    // message.
                    var psi = new ProcessStartInfo(url);
                    psi.UseShellExecute = true;
                    Process process = Process.Start(psi);
                    if (process is not null) process.Dispose();
                }
                catch (Exception) // just don't do it then...
                {
                }

                // As with the release notes, a failed launch is silent: no ErrorOccurred is
                // dispatched and the model does not change.
                return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);

            // (License screen):
            case Msg _ when msg.IsOpenDataset:

                // The license is checked again on every dataset open, not only at startup. A
                // failure exits instead of opening the dialog.
                if (!appCtx.SetUp.CheckLicense(appCtx.Dialogs, false, true))
                    return Tuple.Create(model, Cmd.OfFunc.result(Msg.Exit));

                // An already open dataset management screen is left as it is, so a second
                // OpenDataset does not reset its state or reload the dialog.
                if (model.DatasetManagement.IsSome)
                    return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);

                // Starts from a fresh open-project model built from the configuration, then sends
                // LoadDialog as a command so the child handles it after this state is in place.
                return Tuple.Create(new Model(
                            model.Caption, model.PaneStates, model.GanttColumns, model.ModalDisplay, model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, FSharpValueOption<DatasetManagement.OpenProjectModel>.NewValueSome(
                                DatasetManagement.emptyOpenProjectModel(appCtx.Configuration)), model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, model.NewVersion), Cmd.OfFunc.result(Msg.NewDatasetManagement(
                                DatasetManagement.Msg.LoadDialog)));

            // DatasetManagement:
            case Msg.DatasetManagement m:

                // m.item is the child's own message type, DatasetManagement.Msg, which was wrapped
                // by Msg.NewDatasetManagement when it was dispatched.
                var dMgmtMsg = m.item;
                // DatasetManagement is a value option. It is ValueSome while the open-dataset
                // screen is active and ValueNone once that screen has been closed.
                var datasetManagement = model.DatasetManagement;
                // Dataset management messages arriving after that screen has closed are dropped.
                if (datasetManagement.IsNone)
                    return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
                // Value is read only after the IsNone check above has ruled out ValueNone; reading
                // Value on ValueNone throws.
                var dMgmtModel = datasetManagement.Value;
                // External messages are results that dataset management hands up to this level.
                // They are handled here rather than by DatasetManagement.update. Every branch
                // below sets DatasetManagement to ValueNone, which closes that screen.
                if (dMgmtMsg is DatasetManagement.Msg.External dExtMsg)
                {
                    // Queues an empty Render-priority Invoke, itself posted at Background priority
                    // on the current dispatcher. It runs only after this handler returns and
                    // higher-priority work has been processed.
                    var doEvents = Dispatcher.CurrentDispatcher.BeginInvoke(
                        new Action(() => {
                            // Invoke called with an empty delegate at Render priority waits until
                            // that delegate has run on the application's dispatcher. Queued
                            // dispatcher work of higher priority runs before it.
                            System.Windows.Application.Current.Dispatcher.Invoke(delegate {}, DispatcherPriority.Render);
                        }), DispatcherPriority.Background);
                    // dExtMsg.item is an ExternalMsg. Only DatasetLoaded and ErrorOccurred get
                    // their own handling, and every other kind reaches the default branch.
                    switch (dExtMsg.item)
                    {
                        // A dataset has been loaded. In one step the schedule calculation is
                        // started as an async command, the dataset screen is closed, and the
                        // progress modal is shown.
                        case DatasetManagement.ExternalMsg.DatasetLoaded loaded:

                            var storedDataset = loaded._storedDataset;
                            var table = loaded.item3;
                            // _datasetName is used twice: it forms the end of the new window
                            // caption, and it is passed into FinishedCalculatingSchedule as that
                            // message's caption.
                            var caption = loaded._datasetName;
                            // Progress<T> captures the SynchronizationContext where it is created,
                            // so callbacks come back on the UI thread when this runs there. The
                            // lambda closes over this model snapshot, not over later models.
                            var progress = new Progress<DelayCalculation.CalculationProgress>(p => OnDelayCalcProgress(model, p));
                            // On success the result becomes FinishedCalculatingSchedule, carrying
                            // the same stored dataset, table and caption. Any exception from
                            // calculateSchedule becomes ErrorOccurred instead of escaping the
                            // dispatch loop.
                            var cmd = Cmd.OfAsync.either<Unit, Types.Cancellable<Tuple<Da.Arrows.Core.PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, ArrowsAnalysisResults>>, Msg>(
                                FuncConvert.FromFunc<Unit, FSharpAsync<Types.Cancellable<Tuple<Da.Arrows.Core.PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, ArrowsAnalysisResults>>>>(
                                    _ => calculateSchedule(appCtx, services, model, dMgmtModel, storedDataset, table, progress)),
                                null,
                                FuncConvert.FromFunc<Types.Cancellable<Tuple<Da.Arrows.Core.PartitionedDataset, ScheduleCaching.ScheduleInputsOutputsCache, ArrowsAnalysisResults>>, Msg>(
                                    result => Msg.NewFinishedCalculatingSchedule(storedDataset, table, caption, result)),
                                FuncConvert.FromFunc<Exception, Msg>(ex => Msg.NewErrorOccurred(ex)));
                            // The window caption is rebuilt from a fixed prefix plus the dataset
                            // name. The CalculationProgress modal stays up until a later message
                            // replaces ModalDisplay.
                            return Tuple.Create(new Model(
                                        "Belrovel Delay Analyzer " + "0.85.0 [BETA]" + "  ♢  " + caption, model.PaneStates, model.GanttColumns, ModalDisplay.CalculationProgress, model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, FSharpValueOption<DatasetManagement.OpenProjectModel>.ValueNone, model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, model.NewVersion), cmd);

                        case DatasetManagement.ExternalMsg.ErrorOccurred failed:

                            // failed.item is an Exception, because Msg.NewErrorOccurred takes one.
                            // Example: it reaches the top-level ErrorOccurred case, which shows
                            // the short hang message if the exception chain contains the hang
                            // exception and the full text otherwise.
                            var error = failed.item;
                            // Dataset management is closed first, then the error is re-sent as a
                            // top-level ErrorOccurred so it gets the same message-box handling.
                            return Tuple.Create(new Model(
                                        model.Caption, model.PaneStates, model.GanttColumns, model.ModalDisplay, model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, FSharpValueOption<DatasetManagement.OpenProjectModel>.ValueNone, model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, model.NewVersion), Cmd.OfFunc.result(Msg.NewErrorOccurred(error)));

                        default:
                            // Any other external message just closes dataset management without
                            // further commands.
                            return Tuple.Create(new Model(
                                        model.Caption, model.PaneStates, model.GanttColumns, model.ModalDisplay, model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, FSharpValueOption<DatasetManagement.OpenProjectModel>.ValueNone, model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, model.NewVersion), FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
                    }
                }
                else
                {
                    // Non-external messages go through the child update with datasetManagementDispatch
                    // supplied. The child's commands are wrapped by NewDatasetManagement, so their
                    // messages come back through this case.
                    var updateResult = DatasetManagement.update(appCtx, datasetManagementDispatch, dMgmtMsg, dMgmtModel);
                    // Item1 is the child's new model. It replaces the old one inside the
                    // ValueSome, so the dataset screen stays open.
                    var newDMgmtModel = updateResult.Item1;
                    // Item2 holds commands that produce DatasetManagement.Msg values. They cannot
                    // be returned as they are, because this function's commands must produce
                    // top-level Msg.
                    var dMgmtCmd = updateResult.Item2;
                    // Cmd.map wraps every message a child command dispatches in
                    // Msg.NewDatasetManagement. Example: a child command that dispatches X leads
                    // to DatasetManagement(X), which comes back to this case and then to
                    // DatasetManagement.update or to the External branch.
                    return Tuple.Create(new Model(
                                model.Caption, model.PaneStates, model.GanttColumns, model.ModalDisplay, model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, FSharpValueOption<DatasetManagement.OpenProjectModel>.NewValueSome(
                                    newDMgmtModel), model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, model.NewVersion), Cmd.map<DatasetManagement.Msg, Msg>(
                                FuncConvert.FromFunc<DatasetManagement.Msg, Msg>(Msg.NewDatasetManagement), dMgmtCmd));
                }

            // (Calculations):
            case Msg.FinishedCalculatingSchedule _:

                // Completion handling is delegated; the model, not this switch, decides what
                // follows the calculation.
                return finishedCalculatingSchedule(appCtx, msg, model, null);
            // Reanalysis results are handled the same way as calculation results: the whole
            // message and the model go to a separate function, which returns the next model and
            // its commands. Neither of these cases goes through ifDatasetExists.
            case Msg.FinishedReanalyzingSchedule _:

                return finishedReAnalyzingSchedule(appCtx, msg, model, null);

            // (New timeline selection):
            case Msg.SelectTimelineNode m:

                // The payload is copied into a local before the lambda is built, so the deferred
                // handler uses the selection from this message. The same pattern is repeated for
                // each delegated case below.
                var timelineSelection = m.item;

                // Most view messages below are passed through ifDatasetExists with the current
                // model as the fallback. The handler lambda is deferred and only runs if
                // ifDatasetExists invokes it.
                return ifDatasetExists<Msg>(
                    () => handleSelectTimelineNode(model, timelineSelection), model);

            // (New activity selection):
            case Msg.SelectActivity m:

                // The activity chosen in the view is passed to handleSelectActivity, but only when
                // a dataset exists; otherwise ifDatasetExists returns the current model.
                var activityToSelect = m.item;

                return ifDatasetExists<Msg>(
                    () => handleSelectActivity(model, activityToSelect), model);
            // m.item is the text typed for the search. Acting on it is left to handleFindActivity.
            case Msg.FindActivity m:

                var findText = m.item;

                return ifDatasetExists<Msg>(
                    () => handleFindActivity(model, findText), model);

            // (Manage application screens):
            case Msg.SelectScreen m:

                var screen = m.item;
                // Switching screens only changes Screen; modal, selection and dataset state are
                // kept.
                var newModel = new Model(model.Caption, model.PaneStates,
                    model.GanttColumns, model.ModalDisplay, model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, screen, model.ReferenceDatasetAnalysis, model.DatasetManagement, model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, model.NewVersion);
                // SelectScreen does not go through ifDatasetExists, so the screen can be switched
                // even while no dataset is loaded.
                return Tuple.Create(newModel, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);

            // (Project Finish Chart):
            case Msg.GoToReportSectionIdx m:

                // GoToReportSectionIdx carries a section index, and GoToReportSection below
                // carries the section value itself. Each has its own handler.
                var reportSectionIdx = m.item;
                return ifDatasetExists<Msg>(
                    () => handleGoToReportSectionIdx(model, reportSectionIdx), model);
            case Msg.GoToReportSection m:

                var reportSection = m.item;
                return ifDatasetExists<Msg>(
                    () => handleGoToReportSection(model, reportSection), model);
            // The three period messages (detail, overview and cumulative acceleration) each carry
            // a period index and differ only in which handler receives it.
            case Msg.GoToPeriodDetail m:

                var detailPeriodIdx = m.item;
                return ifDatasetExists<Msg>(
                    () => handleGoToPeriodDetail(model, detailPeriodIdx), model);
            case Msg.GoToPeriodOverview m:

                var overviewPeriodIdx = m.item;
                return ifDatasetExists<Msg>(
                    () => handleGoToPeriodOverview(model, overviewPeriodIdx), model);
            case Msg.GoToPeriodCumAccel m:

                var cumAccelPeriodIdx = m.item;
                return ifDatasetExists<Msg>(
                    () => handleGoToPeriodCumAccel(model, cumAccelPeriodIdx), model);
            // This message has no payload, so handleGoToExtremeToFit works from the model alone.
            case Msg _ when msg.IsGoToXAxisExtremeToFit:
                return ifDatasetExists<Msg>(
                    () => handleGoToExtremeToFit(model), model);
            // The six chart series and x-axis mode setters in this group receive appCtx as well as
            // the model. The navigation handlers above receive only the model and their payload.
            case Msg.SetProjectFinishChartSeriesMode m:

                var projectFinishSeriesMode = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetProjectFinishChartSeriesMode(appCtx, model, projectFinishSeriesMode), model);
            case Msg.SetProjectFinishChartXAxisMode m:

                var projectFinishXAxisMode = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetProjectFinishChartXAxisMode(appCtx, model, projectFinishXAxisMode), model);
            case Msg.SetCumAccelChartSeriesMode m:

                var cumAccelSeriesMode = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetCumAccelChartSeriesMode(appCtx, model, cumAccelSeriesMode), model);
            case Msg.SetCumAccelChartXAxisMode m:

                var cumAccelXAxisMode = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetCumAccelChartXAxisMode(appCtx, model, cumAccelXAxisMode), model);
            case Msg.SetProjectRemDurChartSeriesMode m:

                var remDurSeriesMode = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetProjectRemDurChartSeriesMode(appCtx, model, remDurSeriesMode), model);
            case Msg.SetProjectRemDurChartXAxisMode m:

                var remDurXAxisMode = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetProjectRemDurChartXAxisMode(appCtx, model, remDurXAxisMode), model);
            // Activity time series are reordered, added and removed through three separate
            // handlers, each given the model and the message's payload.
            case Msg.ActivityTimeSeriesReordered m:

                var reorderedArgs = m.item;
                return ifDatasetExists<Msg>(
                    () => handleActivityTimeSeriesReordered(model, reorderedArgs), model);
            case Msg.AddActivityTimeSeries m:

                var addedTimeSeries = m.item;
                return ifDatasetExists<Msg>(
                    () => handleAddActivityTimeSeries(model, addedTimeSeries), model);
            case Msg.RemoveActivityTimeSeries m:

                var removedTimeSeries = m.item;
                return ifDatasetExists<Msg>(
                    () => handleRemoveActivityTimeSeries(model, removedTimeSeries), model);

            // (Arrows Analysis view):
            case Msg.ForwardArrowsAnalysisMessage m:

                // Arrows analysis messages are forwarded in two forms, one for plain messages and
                // one for async messages, and each form has its own handler.
                var arrowsMessage = m.item;
                return ifDatasetExists<Msg>(
                    () => handleForwardArrowsAnalysisMessage(model, arrowsMessage), model);
            case Msg.ForwardArrowsAnalysisAsyncMessage m:

                var arrowsAsyncMessage = m.item;
                return ifDatasetExists<Msg>(
                    () => handleForwardArrowsAsyncMessage(model, arrowsAsyncMessage), model);

            // (Dialogs):
            case Msg _ when msg.IsCloseDialog:
                // Closing a dialog only resets ModalDisplay to NoModal.
                return Tuple.Create(new Model(
                            model.Caption, model.PaneStates, model.GanttColumns, ModalDisplay.NoModal, model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, model.DatasetManagement, model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, model.NewVersion), FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
            // Opening the export report dialog needs only the model. The export itself, in the
            // next case, also receives appCtx.
            case Msg _ when msg.IsOpenExportReportDialog:

                return ifDatasetExists<Msg>(
                    () => handleOpenExportReportDialog(model), model);
            case Msg _ when msg.IsExportReport:

                return ifDatasetExists<Msg>(
                    () => handleExportReport(appCtx, model), model);
            // OnReportExportComplete carries reportExportResult, which is passed unchanged to its
            // handler.
            case Msg.OnReportExportComplete m:

                var reportExportResult = m.item;
                return ifDatasetExists<Msg>(
                    () => handleOnReportExportComplete(model, reportExportResult), model);
            // CancelReportExport does not go through ifDatasetExists, and the model, including
            // ModalDisplay, is not changed in this case.
            case Msg _ when msg.IsCancelReportExport:
                model.CurrentCalculation.TryCancelCurrentSession();
                return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);

            // (Gantt View):
            case Msg.GanttSelectRow m:

                var ganttRow = m.item;
                return ifDatasetExists<Msg>(
                    () => handleGanttSelectRow(model, ganttRow), model);
            // Find next and find previous carry no payload; the handlers read the current find
            // state from the model.
            case Msg _ when msg.IsGanttFindNext:

                return ifDatasetExists<Msg>(
                    () => handleGanttFindNext(model), model);
            case Msg _ when msg.IsGanttFindPrevious:

                return ifDatasetExists<Msg>(
                    () => handleGanttFindPrevious(model), model);
            case Msg _ when msg.IsGanttCycleNextSubView:

                return ifDatasetExists<Msg>(
                    () => handleGanttCycleNextSubView(model), model);
            case Msg.GanttChangeSelectedActivitySubView m:

                var subView = m.item;
                return ifDatasetExists<Msg>(
                    () => handleGanttChangeSelectedActivitySubView(model, subView), model);
            // The Gantt lock flag comes from m.item and is passed to handleSetGanttLock with the
            // model.
            case Msg.SetGanttLock m:

                var isLocked = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetGanttLock(model, isLocked), model);
            // From here on the Gantt sort, grouping, filtering and exception-line setters all
            // receive appCtx in addition to the model and the new value.
            case Msg.SetGanttSortField m:

                var sortField = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetGanttSortField(appCtx, model, sortField), model);
            case Msg.SetGanttSortFieldIsAscending m:

                var isAscending = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetGanttSortFieldIsAscending(appCtx, model, isAscending), model);
            case Msg.SetGanttIsGroupedByWbs m:

                var isGroupedByWbs = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetGanttIsGroupedByWbs(appCtx, model, isGroupedByWbs), model);
            case Msg.SetGanttIsFilteringEnabled m:

                var isFilteringEnabled = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetGanttIsFilteringEnabled(appCtx, model, isFilteringEnabled), model);
            case Msg.SetGanttMustAllFiltersMatch m:

                var mustAllFiltersMatch = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetGanttMustAllFiltersMatch(appCtx, model, mustAllFiltersMatch), model);
            // The payload order differs from the handler's parameter order: item1 is the filter
            // and item2 the flag, while handleSetGanttFilterIsActive takes the flag first and the
            // filter second.
            case Msg.SetGanttFilterIsActive m:

                var filterIsActive = m.item2;
                var filter = m.item1;
                return ifDatasetExists<Msg>(
                    () => handleSetGanttFilterIsActive(appCtx, model, filterIsActive, filter), model);
            case Msg.SetGanttShowExceptionLines m:

                var showExceptionLines = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetGanttShowExceptionLines(appCtx, model, showExceptionLines), model);
            // The four active and none-active filter selection messages carry no payload, and each
            // has its own handler.
            case Msg _ when msg.IsGanttActiveFilterSelected:

                return ifDatasetExists<Msg>(
                    () => handleGanttActiveFilterSelected(model), model);
            case Msg _ when msg.IsGanttActiveFilterUnselected:

                return ifDatasetExists<Msg>(
                    () => handleGanttActiveFilterUnselected(model), model);
            case Msg _ when msg.IsGanttNoneActiveFilterSelected:

                return ifDatasetExists<Msg>(
                    () => handleGanttNoneActiveFilterSelected(model), model);
            case Msg _ when msg.IsGanttNoneActiveFilterUnselected:

                return ifDatasetExists<Msg>(
                    () => handleGanttNoneActiveFilterUnselected(model), model);
            case Msg _ when msg.IsExportGantt:

                return ifDatasetExists<Msg>(
                    () => handleExportGantt(appCtx, model), model);
            // OnGanttExportComplete carries ganttExportResult, which is passed unchanged to its
            // handler.
            case Msg.OnGanttExportComplete m:

                var ganttExportResult = m.item;
                return ifDatasetExists<Msg>(
                    () => handleOnGanttExportComplete(model, ganttExportResult), model);
            // Both CancelGanttExport and CancelReportExport call the same TryCancelCurrentSession
            // on CurrentCalculation.
            case Msg _ when msg.IsCancelGanttExport:

                model.CurrentCalculation.TryCancelCurrentSession();
                return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);

            // (General):
            case Msg.SetLabelsMode m:

                var labelsMode = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetLabelsMode(model, labelsMode), model);
            case Msg.SetIsLegendPaneExpanded m:

                var isLegendPaneExpanded = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetIsLegendPaneExpanded(model, isLegendPaneExpanded), model);
            case Msg.SetColorsMode m:

                var colorsMode = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetColorsMode(model, colorsMode), model);
            // handleSetPartitionScheme receives services rather than appCtx, as do
            // EditNearCritical and UpdateAnalysisSettings below.
            case Msg.SetPartitionScheme m:

                var partitionScheme = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetPartitionScheme(services, model, partitionScheme), model);
            case Msg.SetShowDelayAnnotations m:

                var showDelayAnnotations = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetShowDelayAnnotations(appCtx, model, showDelayAnnotations), model);
            // As with the Gantt filter, the order is swapped: item1 is the node id and item2 the
            // flag, but the handler takes the flag first.
            case Msg.SetNodeExpansion m:

                var isExpanded = m.item2;
                var nodeId = m.item1;
                return ifDatasetExists<Msg>(
                    () => handleSetNodeExpansion(model, isExpanded, nodeId), model);
            case Msg _ when msg.IsExpandAll:

                return ifDatasetExists<Msg>(
                    () => handleExpandAll(model), model);
            case Msg _ when msg.IsCollapseAll:

                return ifDatasetExists<Msg>(
                    () => handleCollapseAll(model), model);
            // SetIsFindActive carries two named fields, _isActive and _openSearchAutomatically,
            // and the handler receives them in the reverse order.
            case Msg.SetIsFindActive m:

                var openSearchAutomatically = m._openSearchAutomatically;
                var isFindActive = m._isActive;
                return ifDatasetExists<Msg>(
                    () => handleSetIsFindActive(model, openSearchAutomatically, isFindActive), model);
            // The activity handle is read from item1 and the focus flag from the named field
            // _focusOnActivity.
            case Msg.SetActivityToFind m:

                var activityHandle = m.item1;
                var focusOnActivity = m._focusOnActivity;
                return ifDatasetExists<Msg>(
                    () => handleSetActivityToFind(model, activityHandle, focusOnActivity), model);
            case Msg _ when msg.IsClearFind:

                return ifDatasetExists<Msg>(
                    () => handleClearFind(model), model);
            // Setting the target activity view gives the handler appCtx, services and the model
            // together.
            case Msg.SetTargetActivityView m:

                var viewHandle = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetTargetActivityView(appCtx, services, model, viewHandle), model);
            case Msg _ when msg.IsClearTargetActivityView:

                return ifDatasetExists<Msg>(
                    () => handleClearTargetActivityView(model), model);
            case Msg.EditNearCritical m:

                var nearCriticalThreshold = m.item;
                return ifDatasetExists<Msg>(
                    () => handleEditNearCritical(services, model, nearCriticalThreshold), model);
            // Starting an edit and ending it share handleSetNearCriticalEditing and differ only in
            // the flag: true here, false for Cancel and Submit.
            case Msg _ when msg.IsStartNearCriticalEdit:
                return ifDatasetExists<Msg>(
                    () => handleSetNearCriticalEditing(model, true), model);
            // EditNearCritical has already applied the value, so Submit only ends the edit.
            case Msg _ when msg.IsCancelNearCriticalEdit:
            case Msg _ when msg.IsSubmitNearCriticalEdit:
                return ifDatasetExists<Msg>(
                    () => handleSetNearCriticalEditing(model, false), model);
            case Msg _ when msg.IsClearNearCritical:
                return ifDatasetExists<Msg>(
                    () => handleClearNearCritical(model), model);
            // Opening the settings and applying them go through ifDatasetExists. Closing them in
            // the case below does not.
            case Msg _ when msg.IsOpenAnalysisSettings:
                return ifDatasetExists<Msg>(
                    () => handleOpenAnalysisSettings(model), model);
            case Msg _ when msg.IsUpdateAnalysisSettings:
                return ifDatasetExists<Msg>(
                    () => handleUpdateAnalysisSettings(services, model), model);
            case Msg _ when msg.IsCloseAnalysisSettings:
                // model.With is called with only modalDisplay named, so this close also works when
                // no dataset is loaded.
                return Tuple.Create(model.With(modalDisplay: ModalDisplay.NoModal), FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
            // Clearing the look-ahead period needs only the model. Editing it also receives appCtx
            // and services.
            case Msg _ when msg.IsClearReportLookAhead:

                return ifDatasetExists<Msg>(
                    () => handleClearLookAheadPeriod(model), model);
            case Msg _ when msg.IsEditReportLookAhead:

                return ifDatasetExists<Msg>(
                    () => handleEditLookAheadPeriod(appCtx, services, model), model);
            case Msg _ when msg.IsClearTimelineReportOptions:

                return ifDatasetExists<Msg>(
                    () => handleClearTimelineReportOptions(appCtx, model), model);

            // (Dialog + popup menu):
            case Msg _ when msg.IsExportTimelineExceptions:

                // Exporting timeline exceptions receives appCtx; cancelling it, in the next case,
                // only resets ModalDisplay.
                return ifDatasetExists<Msg>(
                    () => handleExportTimelineExceptions(appCtx, model), model);
            case Msg _ when msg.IsCancelExportTimelineExceptions:
                // Close the dialog.
                return Tuple.Create(new Model(
                            model.Caption, model.PaneStates, model.GanttColumns, ModalDisplay.NoModal, model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, model.DatasetManagement, model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, model.NewVersion), FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
            // (General):
            case Msg _ when msg.IsLogsNotCompressedSuccessfully:
                // Reached when SendLogs returns 0. The modal is closed and no ShutDown is sent, so
                // the app stays open.
                return Tuple.Create(new Model(
                            model.Caption, model.PaneStates, model.GanttColumns, ModalDisplay.NoModal, model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, model.DatasetManagement, model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, model.NewVersion), FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);

            // The cur/cum text click is handed to a handler that receives appCtx, services and the
            // model.
            case Msg _ when msg.IsClickCurCumText:
                return ifDatasetExists<Msg>(
                    () => handleClickCurCumText(appCtx, services, model), model);

            // UpdatePanes does not go through ifDatasetExists, so pane layout can change with no
            // dataset loaded. Its payload has three parts: item1 with the pane states, _setting,
            // and _state.
            case Msg.UpdatePanes m:

                var paneSetting = m._setting;
                var paneState = m._state;
                var paneStates = m.item1;
                return handleUpdatePanes(appCtx, model, paneSetting, paneState, paneStates);
            // Gantt columns are written to the global settings before the new model is returned,
            // and this case is also not gated by ifDatasetExists.
            case Msg.UpdateGanttColumns m:

                var ganttColumns = m.item;
                // Persisted under the fixed global setting key "gantt columns", which must match
                // the key used when the columns are read back.
                Database.tryWriteGlobalSetting(appCtx.Configuration, "gantt columns", Serialization.GanttColumns.serialize(ganttColumns));
                return Tuple.Create(new Model(
                            model.Caption, model.PaneStates, ganttColumns, model.ModalDisplay, model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, model.DatasetManagement, model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, model.NewVersion), FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);

            // (Reanalysis):
            case Msg.ReanalysisCompletedAfterTargetChanged m:

                // Each of the three reanalysis completion messages carries a dataset in item1 and
                // results in item2, and each handler also receives appCtx.
                var targetDataset = m.item1;
                var targetResults = m.item2;
                return ifDatasetExists<Msg>(
                    () => handleReanalysisCompletedAfterTargetChanged(appCtx, model, targetDataset, targetResults), model);
            case Msg.ReanalysisCompletedAfterNearCriticalEdit m:

                var nearCriticalDataset = m.item1;
                var nearCriticalResults = m.item2;
                return ifDatasetExists<Msg>(
                    () => handleReanalysisCompletedAfterNearCriticalEdit(appCtx, model, nearCriticalDataset, nearCriticalResults), model);
            case Msg.ReanalysisCompletedAfterAnalysisSettingsUpdated m:

                var settingsDataset = m.item1;
                var settingsResults = m.item2;
                return ifDatasetExists<Msg>(
                    () => handleReanalysisCompletedAfterAnalysisSettingsUpdated(appCtx, model, settingsDataset, settingsResults), model);

            // (Network view):
            case Msg _ when msg.IsPrevAnnotationPage:
                return ifDatasetExists<Msg>(
                    () => handleMoveAnnotationPage(model, -1), model);
            case Msg _ when msg.IsNextAnnotationPage:
                return ifDatasetExists<Msg>(
                    () => handleMoveAnnotationPage(model, 1), model);
            // item1 is the click type and item2 the node id, but the handler takes the node id
            // before the click type.
            case Msg.SelectNetworkNode m:

                var networkNodeId = m.item2;
                var nodeClickType = m.item1;
                return ifDatasetExists<Msg>(
                    () => handleSelectNetworkNode(model, networkNodeId, nodeClickType), model);
            case Msg.SetAnnotationPages m:

                var annotationPages = m.item;
                return ifDatasetExists<Msg>(
                    () => handleSetAnnotationPages(model, annotationPages), model);
            case Msg.GoToNetworkActivity m:

                var networkActivityId = m.item;
                return ifDatasetExists<Msg>(
                    () => handleGoToNetworkActivity(model, networkActivityId), model);
            // The focus behaviour is read from the field _focusBehvaior and the activity from
            // item1; the handler receives them in that order.
            case Msg.GoToGanttActivity m:

                var focusBehavior = m._focusBehvaior;
                var ganttActivityId = m.item1;
                return ifDatasetExists<Msg>(
                    () => handleGoToGanttActivity(model, focusBehavior, ganttActivityId), model);

            // (Revision history):
            case Msg.ChangeRevisionSortKey m:

                // Both revision sort messages carry an event kind in item1, a key number in
                // _keyNumber and a third value in item3, passed on in that order.
                var sortKeyEventKind = m.item1;
                var sortKeyNumber = m._keyNumber;
                var revisionKey = m.item3;
                return ifDatasetExists<Msg>(
                    () => handleChangeRevisionSortKey(model, sortKeyEventKind, sortKeyNumber, revisionKey), model);
            case Msg.ChangeRevisionSortKeyDirection m:

                var directionEventKind = m.item1;
                var directionKeyNumber = m._keyNumber;
                var revisionKeyDirection = m.item3;
                return ifDatasetExists<Msg>(
                    () => handleChangeRevisionSortKeyDirection(model, directionEventKind, directionKeyNumber, revisionKeyDirection), model);

            // (Save and Close):
            case Msg _ when msg.IsSendLogsAndSave:
                // Shows a "Sending Logs" modal while SendLogs runs asynchronously. A result of 0
                // means the logs were not compressed successfully. Any other value continues with
                // ShutDown.
                return Tuple.Create(new Model(
                            model.Caption, model.PaneStates, model.GanttColumns, ModalDisplay.NewSimpleMessage("Sending Logs"), model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, model.DatasetManagement, model.IsShuttingDown, model.CurrentCalculation, model.RevisionHistory, model.NewVersion), Cmd.OfAsync.perform<Unit, int, Msg>(
                                FuncConvert.FromFunc<Unit, FSharpAsync<int>>(_ => appCtx.SetUp.SendLogs()),
                                null,
                                FuncConvert.FromFunc<int, Msg>(r => r == 0 ? Msg.LogsNotCompressedSuccessfully : Msg.ShutDown)));
            case Msg _ when msg.IsShutDown:
                // IsShuttingDown is set to true here, so the guard at the top applies to every
                // message processed after this one. The cache is saved asynchronously while
                // "Saving" is shown, then CloseApp is dispatched.
                return Tuple.Create(new Model(
                            model.Caption, model.PaneStates, model.GanttColumns, ModalDisplay.NewSimpleMessage("Saving"), model.TimelineOpenNodes, model.PartitionScheme, model.IsLegendPaneExpanded, model.ShowDelayAnnotations, model.SelectedActivity, model.ColorsMode, model.LabelsMode, model.NetworkOpenNodes, model.TargetActivityView, model.IsFindActive, model.ActivityToFind, model.ProjectFinishChartSeriesMode, model.ProjectFinishChartXAxisMode, model.AnnotationPages, model.Screen, model.ReferenceDatasetAnalysis, model.DatasetManagement, true, model.CurrentCalculation, model.RevisionHistory, model.NewVersion), Cmd.OfAsync.perform<Unit, Unit, Msg>(
                                FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ => appCtx.Caching.Save()),
                                null,
                                FuncConvert.FromFunc<Unit, Msg>(_ => Msg.CloseApp)));
            case Msg _ when msg.IsExit:
            case Msg _ when msg.IsCloseApp:
                // Exit (the licence check failed) closes the program as CloseApp does.
                // Application.Shutdown must be called on the UI thread. update runs on the
                // dispatcher, so this call is made there.
                System.Windows.Application.Current.Shutdown();
                // On the Exit and CloseApp path, update still returns normally after asking WPF to
                // shut down, and IsShuttingDown is not set here.
                return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
            case Msg.ErrorOccurred m:
                // m.item is the exception, for example one from the schedule calculation's error
                // branch or one passed up from dataset management.
                var exception = m.item;
                // An exception chain that contains the hang exception gets a fixed short message.
                // Any other exception is shown with its full ToString text, including inner
                // exceptions and the stack trace. The model is unchanged either way.
                if (exceptionChainContainsHangException(exception))
                    System.Windows.MessageBox.Show($"The simulation is hung in one or more periods. Please contact Belrovel.");
                else
                    System.Windows.MessageBox.Show($"{exception}");
                // MessageBox.Show blocks until the user closes the box, so this update returns
                // only after that.
                return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);

            // (Convenience):
            case Msg.CompoundMsg m:

                // Example: a CompoundMsg holding A and B returns a batch of two commands. A is
                // dispatched and then B, and each passes through update with the model as it is at
                // that moment.
                var msgs = m.item;

                // Each contained message becomes its own command in the batch, so each one goes
                // through update separately. The model here is returned untouched. An empty list
                // yields no commands.
                return Tuple.Create(model, Cmd.batch<IEnumerable<FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>, Msg>(
                    msgs.Select<Msg, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>>(
                        i => Cmd.ofMsg(i))));
            // A Msg case with no branch above is ignored here, so a new message needs its own case
            // before it has any effect.
            default:
                // Unmatched messages are no-ops.
                return Tuple.Create(model, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
        }
    }
}
