/*
 * Runs the Elmish update step for the analysis-set dialog. It takes the current immutable
 * OpenProjectModel and a Msg, and returns a rebuilt model together with a list of commands. While
 * the model is busy, messages that isBusyMsg rejects are dropped. Slow work is started as a
 * command: loading or opening stored sets, adding dropped or browsed paths, refreshing files,
 * loading snapshots, removing a set, and waiting for saves before closing. That work comes back as
 * a completion message such as OperationCompleted, LoadDialogCompletedOrCanceled or
 * LoadDatasetSucceeded, or as a Notice when it throws. Static debouncers, the nextNodeId counter
 * and the two dataset view objects carried in the model are changed in place, so returning an
 * older model does not undo those changes. A load requested while other work runs is remembered in
 * IsLoadPending and started once OperationCompleted clears the busy state.
 */
using Elmish;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Da {
    public static partial class DatasetManagement {
        /// <summary>
        /// Gets the next model from the app context, the dispatch function, the message and the
        /// current model. The model's own fields are never reassigned; every change builds a new
        /// OpenProjectModel that copies each untouched field in constructor order. Returning
        /// ListModule.Empty means no command. dispatch is read only by the close handlers wired to
        /// the two dialog view models. Some inputs throw instead of returning: DropFiles with a
        /// null array, ConvertRda or ConvertRdaCompleted with no loaded set, an encoding change
        /// while both dialogs are open, and any External message.
        /// </summary>
        public static Tuple<OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> update(Types.ApplicationContext appCtx, FSharpFunc<Msg, Unit> dispatch, Msg msg, OpenProjectModel model) {
            // While IsBusy is set, every message isBusyMsg does not accept is dropped: the same
            // model comes back with no command, so a click made during a load or save is lost
            // rather than queued. LoadDialog is tested only after this gate, so it too is ignored
            // while busy unless isBusyMsg lets it through.
            if (model.IsBusy && !isBusyMsg(msg)) {
                return Tuple.Create(model, ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>());
            }
            else if (msg.IsLoadDialog) {
                // Opening the dialog restarts the static node id counter at 0 and calls ClearIdle
                // on both save debouncers before the stored sets are loaded. These are static
                // members of the class, not model fields, so the reset holds for every later call
                // of update whatever model is passed in.
                nextNodeId = 0;
                saveStoredDatasetDebouncer.ClearIdle();
                saveDatasetDebouncer.ClearIdle();

                // Only the busy message changes in this step. IsBusy keeps its current value, so
                // the isBusyMsg gate at the top is not switched on by showing "Loading analysis
                // sets...".
                var model_ = new OpenProjectModel(
                    model.DatabaseMetadata,
                    model.RootNodes,
                    model.InactiveIds,
                    model.RdaConversionTimes,
                    model.ShouldAlignActivities,
                    model.StorageErrors,
                    model.DataErrors,
                    model.IsNameEdited,
                    model.AnalysisSetName,
                    model.IsBusy,
                    model.IsLoadPending,
                    FSharpOption<string>.Some("Loading analysis sets..."),
                    model.ValidationResults,
                    model.StoredDatasets,
                    model.SelectedStoredDatasetIdx,
                    model.RecentDatasetsView,
                    model.StoredDatasetsView,
                    model.LoadedDataset,
                    model.SnapshotItems,
                    model.ConversionItems,
                    model.XerCatalogVMOpt,
                    model.XerCatalogEncodingIdx,
                    model.ScheduleMergeVMOpt,
                    model.ScheduleMergeEncodingIdx,
                    model.LastEncodingIdx,
                    model.DefaultEncodingIdx
                );
                // tryLoadStoredDatasets receives the model from before the busy message was set. A
                // thrown exception is turned into LoadDialogCompletedOrCanceled with None, so success, an empty
                // result and a failure all reach the same handler.
                return Tuple.Create(
                    model_,
                    Elmish.Cmd.OfAsync.either(
                        FuncConvert.FromFunc<Unit, FSharpAsync<FSharpOption<OpenProjectModel>>>(_ => tryLoadStoredDatasets(appCtx, model)),
                        null,
                        FuncConvert.FromFunc<FSharpOption<OpenProjectModel>, Msg>(Msg.NewLoadDialogCompletedOrCanceled),
                        FuncConvert.FromFunc<Exception, Msg>(e => Msg.NewLoadDialogCompletedOrCanceled(FSharpOption<OpenProjectModel>.None))
                    )
                );
            }
            else {
                // Every message other than LoadDialog is handled by its union tag. Each case casts
                // msg to the concrete case type to read its payload, and that cast matches the tag
                // just tested.
                switch (msg.Tag) {
                    case Msg.Tags.LoadDialogCompletedOrCanceled:
                        // A finished load of stored sets, a failed one (arriving as None) and a
                        // failed save before closing all end up in handleLoadDatasets, which
                        // receives the message and the current model.
                        return handleLoadDatasets(msg, model, null);

                    case Msg.Tags.CancelDialog: {
                        // Closing the whole dialog first asks any open catalog export view model
                        // to close, then any open schedule merge view model. A false from TryClose
                        // ends the request with the model unchanged and no command, so the dialog
                        // stays open. When no view model is held, that step counts as ready.
                        var xerCatalogVMOpt = model.XerCatalogVMOpt;
                        var xerCatalogVMOptReady = xerCatalogVMOpt.IsNone ? true : xerCatalogVMOpt.Item.TryClose();
                        if (!xerCatalogVMOptReady) {
                            return Tuple.Create(model, ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>());
                        }

                        var scheduleMergeVMOpt = model.ScheduleMergeVMOpt;
                        var scheduleMergeVMOptReady = scheduleMergeVMOpt.IsNone ? true : scheduleMergeVMOpt.Item.TryClose();
                        if (!scheduleMergeVMOptReady) {
                            return Tuple.Create(model, ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>());
                        }

                        // Pending loads and pending stored-set opens are cancelled outright, but
                        // saves are not cancelled. The Processing tasks of the two save debouncers
                        // are captured here so that the work already running can finish before the
                        // dialog goes away.
                        loadDatasetsDebouncer.Cancel();
                        openStoredDatasetDebouncer.Cancel();
                        var saveStoredDatasetDebouncerProcessingTask = saveStoredDatasetDebouncer.Processing;
                        var saveDatasetDebouncerProcessingTask = saveDatasetDebouncer.Processing;
                        // With both saves already complete, CloseDialog is sent at once as an
                        // External message for the code outside this function to act on. The model
                        // is returned unchanged.
                        if (saveStoredDatasetDebouncerProcessingTask.IsCompleted && saveDatasetDebouncerProcessingTask.IsCompleted) {
                            return Tuple.Create(model, Elmish.Cmd.OfFunc.result(Msg.NewExternal(ExternalMsg.CloseDialog)));
                        }
                        else {
                            // Awaits the two captured tasks one after the other, the stored-set
                            // save first. If that one throws, the second is never awaited and the
                            // failure path of the command below runs.
                            async Task awaitProcessing() {
                                await saveStoredDatasetDebouncerProcessingTask;
                                await saveDatasetDebouncerProcessingTask;
                            }
                            // IsBusy is set to true while the saves finish. The gate at the top
                            // then drops every message isBusyMsg rejects until CloseDialog or the
                            // failure message arrives.
                            var model_ = new OpenProjectModel(
                                model.DatabaseMetadata,
                                model.RootNodes,
                                model.InactiveIds,
                                model.RdaConversionTimes,
                                model.ShouldAlignActivities,
                                model.StorageErrors,
                                model.DataErrors,
                                model.IsNameEdited,
                                model.AnalysisSetName,
                                true,
                                model.IsLoadPending,
                                FSharpOption<string>.Some("Saving analysis sets..."),
                                model.ValidationResults,
                                model.StoredDatasets,
                                model.SelectedStoredDatasetIdx,
                                model.RecentDatasetsView,
                                model.StoredDatasetsView,
                                model.LoadedDataset,
                                model.SnapshotItems,
                                model.ConversionItems,
                                model.XerCatalogVMOpt,
                                model.XerCatalogEncodingIdx,
                                model.ScheduleMergeVMOpt,
                                model.ScheduleMergeEncodingIdx,
                                model.LastEncodingIdx,
                                model.DefaultEncodingIdx
                            );
                            // A failed save leads to LoadDialogCompletedOrCanceled with None instead of
                            // CloseDialog, so the dialog stays open.
                            return Tuple.Create(
                                model_,
                                Elmish.Cmd.OfAsync.either(
                                    FuncConvert.FromFunc<Unit, FSharpAsync<Unit>>(_ => FSharpAsync.AwaitTask(awaitProcessing())),
                                    null,
                                    FuncConvert.FromFunc<Unit, Msg>(_ => Msg.NewExternal(ExternalMsg.CloseDialog)),
                                    FuncConvert.FromFunc<Exception, Msg>(e => Msg.NewLoadDialogCompletedOrCanceled(FSharpOption<OpenProjectModel>.None))
                                )
                            );
                        }
                    }

                    // The model stays as it is while the file picker runs. The chosen paths, or
                    // None when nothing is chosen, come back as BrowseForFilesCompleted. An
                    // exception from the picker is shown as an error Notice.
                    case Msg.Tags.BrowseForFiles:
                        return Tuple.Create(
                            model,
                            Elmish.Cmd.OfAsync.either(
                                FuncConvert.FromFunc<Unit, FSharpAsync<FSharpOption<string[]>>>(_ => browseForFiles()),
                                null,
                                FuncConvert.FromFunc<FSharpOption<string[]>, Msg>(Msg.NewBrowseForFilesCompleted),
                                FuncConvert.FromFunc<Exception, Msg>(e => Msg.NewNotice(new Notice(e, NoticeType.Error)))
                            )
                        );

                    // This case mirrors the file case above with a single folder path. The result
                    // arrives as BrowseForFolderCompleted, and a thrown exception becomes an error
                    // Notice.
                    case Msg.Tags.BrowseForFolder:
                        return Tuple.Create(
                            model,
                            Elmish.Cmd.OfAsync.either(
                                FuncConvert.FromFunc<Unit, FSharpAsync<FSharpOption<string>>>(_ => browseForFolder()),
                                null,
                                FuncConvert.FromFunc<FSharpOption<string>, Msg>(Msg.NewBrowseForFolderCompleted),
                                FuncConvert.FromFunc<Exception, Msg>(e => Msg.NewNotice(new Notice(e, NoticeType.Error)))
                            )
                        );

                    case Msg.Tags.BrowseForFilesCompleted:
                        return handleBrowseForFilesCompleted(msg, model, null);

                    case Msg.Tags.BrowseForFolderCompleted: {
                        // The payload is an F# option, and compiled F# represents None as null.
                        // The null test below is therefore the "no folder chosen" case, which
                        // returns the model unchanged with no command.
                        var retPath = ((Msg.BrowseForFolderCompleted)msg).item;
                        if (retPath != null) {
                            var folderPath = retPath.Value;
                            // The chosen folder becomes a one-element path list marked
                            // PathType.Unknown. This is the same shape DropFiles builds, so both
                            // cases share addPaths.
                            var paths = new (string, PathType)[] { (folderPath, PathType.Unknown) };
                            // The returned model shows "Processing folder...", but addPaths is
                            // given the model from before that message. OperationCompleted later
                            // replaces the whole model with whatever addPaths returns. Its true
                            // flag makes saveDatasetIfNeeded run on that result.
                            return Tuple.Create(new OpenProjectModel(
                                model.DatabaseMetadata,
                                model.RootNodes,
                                model.InactiveIds,
                                model.RdaConversionTimes,
                                model.ShouldAlignActivities,
                                model.StorageErrors,
                                model.DataErrors,
                                model.IsNameEdited,
                                model.AnalysisSetName,
                                model.IsBusy,
                                model.IsLoadPending,
                                FSharpOption<string>.Some("Processing folder..."),
                                model.ValidationResults,
                                model.StoredDatasets,
                                model.SelectedStoredDatasetIdx,
                                model.RecentDatasetsView,
                                model.StoredDatasetsView,
                                model.LoadedDataset,
                                model.SnapshotItems,
                                model.ConversionItems,
                                model.XerCatalogVMOpt,
                                model.XerCatalogEncodingIdx,
                                model.ScheduleMergeVMOpt,
                                model.ScheduleMergeEncodingIdx,
                                model.LastEncodingIdx,
                                model.DefaultEncodingIdx
                            ),
                            Elmish.Cmd.OfAsync.either(
                                FuncConvert.FromFunc<Unit, FSharpAsync<OpenProjectModel>>(_ => addPaths(model, paths)),
                                null,
                                FuncConvert.FromFunc<OpenProjectModel, Msg>(newModel => Msg.NewOperationCompleted(newModel, true)),
                                FuncConvert.FromFunc<Exception, Msg>(e => Msg.NewNotice(new Notice(e, NoticeType.Error)))
                            ));
                        }
                        else {
                            return Tuple.Create(model, ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>());
                        }
                    }

                    case Msg.Tags.DropFiles: {
                        var array = ((Msg.DropFiles)msg).item;
                        // A null payload throws out of update instead of producing a command or a
                        // notice. An empty array is accepted: it gives zero paths and the message
                        // "Processing 0 file(s)/folder(s)...".
                        if (array is null) {
                            throw new ArgumentNullException(nameof(array));
                        }
                        // Each dropped path is paired with PathType.Unknown, in the order dropped.
                        // As in the folder case, addPaths gets the model from before the busy
                        // message was set.
                        var paths = new (string, PathType)[array.Length];
                        for (var i = 0; i < paths.Length; i++) {
                            paths[i] = (array[i], PathType.Unknown);
                        }
                        var addPathsCmd = Elmish.Cmd.OfAsync.either(
                            FuncConvert.FromFunc<Unit, FSharpAsync<OpenProjectModel>>(_ => addPaths(model, paths)),
                            null,
                            FuncConvert.FromFunc<OpenProjectModel, Msg>(newModel => Msg.NewOperationCompleted(newModel, true)),
                            FuncConvert.FromFunc<Exception, Msg>(e => Msg.NewNotice(new Notice(e, NoticeType.Error)))
                        );
                        // Example: dropping three items gives "Processing 3 file(s)/folder(s)...".
                        // The count is of the items dropped, not of the files later found inside
                        // dropped folders. IsBusy is left unchanged.
                        var busyMessage = $"Processing {paths.Length} file(s)/folder(s)...";
                        return Tuple.Create(new OpenProjectModel(
                            model.DatabaseMetadata,
                            model.RootNodes,
                            model.InactiveIds,
                            model.RdaConversionTimes,
                            model.ShouldAlignActivities,
                            model.StorageErrors,
                            model.DataErrors,
                            model.IsNameEdited,
                            model.AnalysisSetName,
                            model.IsBusy,
                            model.IsLoadPending,
                            FSharpOption<string>.Some(busyMessage),
                            model.ValidationResults,
                            model.StoredDatasets,
                            model.SelectedStoredDatasetIdx,
                            model.RecentDatasetsView,
                            model.StoredDatasetsView,
                            model.LoadedDataset,
                            model.SnapshotItems,
                            model.ConversionItems,
                            model.XerCatalogVMOpt,
                            model.XerCatalogEncodingIdx,
                            model.ScheduleMergeVMOpt,
                            model.ScheduleMergeEncodingIdx,
                            model.LastEncodingIdx,
                            model.DefaultEncodingIdx
                        ),
                        addPathsCmd
                        );
                    }

                    case Msg.Tags.RemoveNode: {
                        // Node and snapshot edits run synchronously. The new model is built first,
                        // saveDatasetIfNeeded is called with it, and it is returned with no
                        // command. The three cases below follow the same order, so a save always
                        // sees the model that update returns.
                        var removeNode_model = removeNode(((Msg.RemoveNode)msg).item, model);
                        saveDatasetIfNeeded(removeNode_model);
                        return Tuple.Create(
                            removeNode_model,
                            ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                        );
                    }
                    case Msg.Tags.SetNodeIsActive: {
                        var setNodeIsActive_tup = (Msg.SetNodeIsActive)msg;
                        // item1 and item2 of the tuple payload are passed in that order to
                        // setNodeIsActive, followed by the current model.
                        var setNodeIsActive_model = setNodeIsActive(setNodeIsActive_tup.item1, setNodeIsActive_tup.item2, model);
                        saveDatasetIfNeeded(setNodeIsActive_model);
                        return Tuple.Create(
                            setNodeIsActive_model,
                            ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                        );
                    }
                    case Msg.Tags.SetSnapshotIsActive: {
                        var setSnapshotIsActive_tup = (Msg.SetSnapshotIsActive)msg;
                        var setSnapshotIsActive_model = setSnapshotIsActive(setSnapshotIsActive_tup.item1, setSnapshotIsActive_tup.item2, model);
                        saveDatasetIfNeeded(setSnapshotIsActive_model);
                        return Tuple.Create(
                            setSnapshotIsActive_model,
                            ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                        );
                    }
                    case Msg.Tags.SetAllSnapshotsAreActive: {
                        // The single boolean payload is passed to setAllSnapshotsAreActive. As
                        // above, the result is handed to saveDatasetIfNeeded before it is
                        // returned.
                        var snapshotsAreActive = ((Msg.SetAllSnapshotsAreActive)msg).item;
                        var setAllSnapshotsAreActive_model = setAllSnapshotsAreActive(snapshotsAreActive, model);
                        saveDatasetIfNeeded(setAllSnapshotsAreActive_model);
                        return Tuple.Create(
                            setAllSnapshotsAreActive_model,
                            ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                        );
                    }
                    case Msg.Tags.NewDataset:
                        // A stored-set open still waiting in its debouncer is cancelled first,
                        // before the model is cleared.
                        openStoredDatasetDebouncer.Cancel();
                        // Before clearDataset runs, the name is emptied, IsNameEdited goes back to
                        // false, the busy message is cleared and LastEncodingIdx is reset to
                        // DefaultEncodingIdx. The remaining fields, the stored-set selection
                        // included, are passed through to clearDataset unchanged.
                        return Tuple.Create(
                            clearDataset(new OpenProjectModel(
                                model.DatabaseMetadata,
                                model.RootNodes,
                                model.InactiveIds,
                                model.RdaConversionTimes,
                                model.ShouldAlignActivities,
                                model.StorageErrors,
                                model.DataErrors,
                                false,
                                "",
                                model.IsBusy,
                                model.IsLoadPending,
                                null,
                                model.ValidationResults,
                                model.StoredDatasets,
                                model.SelectedStoredDatasetIdx,
                                model.RecentDatasetsView,
                                model.StoredDatasetsView,
                                model.LoadedDataset,
                                model.SnapshotItems,
                                model.ConversionItems,
                                model.XerCatalogVMOpt,
                                model.XerCatalogEncodingIdx,
                                model.ScheduleMergeVMOpt,
                                model.ScheduleMergeEncodingIdx,
                                model.DefaultEncodingIdx,
                                model.DefaultEncodingIdx
                            )),
                            ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                        );
                    // FindIndex throws when no stored set has this id. The name and selected index
                    // are set now, before the open finishes, and IsLoadPending is reset. An
                    // exception from the open arrives as LoadDialogCompletedOrCanceled with None.
                    case Msg.Tags.OpenStoredDataset: {
                        var id = ((Msg.OpenStoredDataset)msg)._id;
                        // FindIndex searches the model's StoredDatasets array for the first entry
                        // with this Id. From here on, this case and tryOpenStoredDataset work with
                        // that position, not with the id.
                        var index = ArrayModule.FindIndex(FuncConvert.FromFunc<StoredDataset, bool>(sd => sd.Id == id), model.StoredDatasets);
                        // tryOpenStoredDataset receives the model from before this step, which
                        // still holds the old selection and name, together with the position found
                        // above.
                        var openCmd = Elmish.Cmd.OfAsync.either(
                            FuncConvert.FromFunc<Unit, FSharpAsync<FSharpOption<OpenProjectModel>>>(_ => tryOpenStoredDataset(model, index)),
                            null,
                            FuncConvert.FromFunc<FSharpOption<OpenProjectModel>, Msg>(Msg.NewLoadDialogCompletedOrCanceled),
                            FuncConvert.FromFunc<Exception, Msg>(e => Msg.NewLoadDialogCompletedOrCanceled(FSharpOption<OpenProjectModel>.None))
                        );
                        var busyMessage = FSharpOption<string>.Some("Opening dataset...");
                        var selectedStoredDatasetIdx = FSharpOption<int>.Some(index);
                        // The new name and selection appear at once while the open runs, with
                        // "Opening dataset..." as the message. IsBusy is left as it was.
                        var model_ = new OpenProjectModel(
                            model.DatabaseMetadata,
                            model.RootNodes,
                            model.InactiveIds,
                            model.RdaConversionTimes,
                            model.ShouldAlignActivities,
                            model.StorageErrors,
                            model.DataErrors,
                            model.IsNameEdited,
                            model.StoredDatasets[index].Name,
                            model.IsBusy,
                            false,
                            busyMessage,
                            model.ValidationResults,
                            model.StoredDatasets,
                            selectedStoredDatasetIdx,
                            model.RecentDatasetsView,
                            model.StoredDatasetsView,
                            model.LoadedDataset,
                            model.SnapshotItems,
                            model.ConversionItems,
                            model.XerCatalogVMOpt,
                            model.XerCatalogEncodingIdx,
                            model.ScheduleMergeVMOpt,
                            model.ScheduleMergeEncodingIdx,
                            model.LastEncodingIdx,
                            model.DefaultEncodingIdx
                        );
                        return Tuple.Create(
                            model_,
                            openCmd
                        );
                    }
                    case Msg.Tags.BeginFirstBatch:
                        // BeginFirstBatch acts only when a stored set is selected. If a busy
                        // message is showing, other work is still running, so the load is only
                        // noted in IsLoadPending. If no message is showing, LoadDataset is
                        // dispatched straight away.
                        if (model.SelectedStoredDatasetIdx != null) {
                            if (model.BusyMessage != null) {
                                // Example: after DropFiles shows its message, BeginFirstBatch sets
                                // IsLoadPending here. When the OperationCompleted for addPaths
                                // arrives carrying a busy message, it sees this flag on the
                                // current model and sends LoadDataset.
                                return Tuple.Create(
                                    new OpenProjectModel(
                                        model.DatabaseMetadata,
                                        model.RootNodes,
                                        model.InactiveIds,
                                        model.RdaConversionTimes,
                                        model.ShouldAlignActivities,
                                        model.StorageErrors,
                                        model.DataErrors,
                                        model.IsNameEdited,
                                        model.AnalysisSetName,
                                        model.IsBusy,
                                        true,
                                        model.BusyMessage,
                                        model.ValidationResults,
                                        model.StoredDatasets,
                                        model.SelectedStoredDatasetIdx,
                                        model.RecentDatasetsView,
                                        model.StoredDatasetsView,
                                        model.LoadedDataset,
                                        model.SnapshotItems,
                                        model.ConversionItems,
                                        model.XerCatalogVMOpt,
                                        model.XerCatalogEncodingIdx,
                                        model.ScheduleMergeVMOpt,
                                        model.ScheduleMergeEncodingIdx,
                                        model.LastEncodingIdx,
                                        model.DefaultEncodingIdx
                                    ),
                                    ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                                );
                            }
                            else {
                                return Tuple.Create(
                                    model,
                                    Elmish.Cmd.OfFunc.result(Msg.LoadDataset)
                                );
                            }
                        }
                        else {
                            // No stored set is selected, so there is nothing to load and the
                            // message is ignored.
                            return Tuple.Create(
                                model,
                                ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }

                    case Msg.Tags.RemoveStoredDataset: {
                        var index = ((Msg.RemoveStoredDataset)msg).item;
                        // The index comes straight from the message and is used on StoredDatasets
                        // without a bounds check. The name shown in the question is read from that
                        // entry.
                        var storedDataset = model.StoredDatasets[index];
                        var question = $"Are you sure you want to remove the '{storedDataset.Name}' analysis set, including all settings and customizations?";
                        // The confirmation is a modal MessageBox shown inside update, so the
                        // update loop waits until the user answers.
                        var answer = MessageBox.Show(question, "Remove Analysis Set", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
                        if (answer == MessageBoxResult.OK) {
                            // On OK, IsBusy becomes true and "Removing dataset..." is shown.
                            // removeStoredDataset runs with the current model and index, and its
                            // int result becomes the index carried by
                            // RemoveStoredDatasetCompleted. A thrown exception becomes an error
                            // Notice, whose case ends the busy state.
                            return Tuple.Create(
                                new OpenProjectModel(
                                    model.DatabaseMetadata,
                                    model.RootNodes,
                                    model.InactiveIds,
                                    model.RdaConversionTimes,
                                    model.ShouldAlignActivities,
                                    model.StorageErrors,
                                    model.DataErrors,
                                    model.IsNameEdited,
                                    model.AnalysisSetName,
                                    true,
                                    model.IsLoadPending,
                                    FSharpOption<string>.Some("Removing dataset..."),
                                    model.ValidationResults,
                                    model.StoredDatasets,
                                    model.SelectedStoredDatasetIdx,
                                    model.RecentDatasetsView,
                                    model.StoredDatasetsView,
                                    model.LoadedDataset,
                                    model.SnapshotItems,
                                    model.ConversionItems,
                                    model.XerCatalogVMOpt,
                                    model.XerCatalogEncodingIdx,
                                    model.ScheduleMergeVMOpt,
                                    model.ScheduleMergeEncodingIdx,
                                    model.LastEncodingIdx,
                                    model.DefaultEncodingIdx
                                ),
                                Elmish.Cmd.OfAsync.either(
                                    FuncConvert.FromFunc<Unit, FSharpAsync<int>>(_ => removeStoredDataset(appCtx, model, index)),
                                    null,
                                    FuncConvert.FromFunc<int, Msg>(Msg.NewRemoveStoredDatasetCompleted),
                                    FuncConvert.FromFunc<Exception, Msg>(e => Msg.NewNotice(new Notice(e, NoticeType.Error)))
                                )
                            );
                        }
                        else {
                            // On Cancel, or any answer other than OK, the model is returned
                            // unchanged with no command.
                            return Tuple.Create(
                                model,
                                ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }
                    }

                    case Msg.Tags.RemoveStoredDatasetCompleted: {
                        var index = ((Msg.RemoveStoredDatasetCompleted)msg).item;
                        // The index is applied to the current StoredDatasets. The entry at that
                        // position supplies the Key removed from the recent list, and removeAt
                        // builds the shortened array.
                        var storedDataset = model.StoredDatasets[index];
                        var storedDatasets = removeAt(index, model.StoredDatasets);
                        // Both view objects are updated in place. Every model built here passes on
                        // the same view references, so these updates are seen through all of them,
                        // not only the returned model.
                        model.StoredDatasetsView.UpdateStoredDatasets(storedDatasets);
                        model.RecentDatasetsView.Remove(storedDataset.Key);
                        // The busy state ends here: IsBusy is false and the message is cleared.
                        // The selection is set to None, since a kept index could now point at a
                        // different set. Example: removing index 1 from [A, B, C] leaves [A, C],
                        // where old index 2 has become 1.
                        return Tuple.Create(
                            new OpenProjectModel(
                                model.DatabaseMetadata,
                                model.RootNodes,
                                model.InactiveIds,
                                model.RdaConversionTimes,
                                model.ShouldAlignActivities,
                                model.StorageErrors,
                                model.DataErrors,
                                model.IsNameEdited,
                                model.AnalysisSetName,
                                false,
                                model.IsLoadPending,
                                null,
                                model.ValidationResults,
                                storedDatasets,
                                null,
                                model.RecentDatasetsView,
                                model.StoredDatasetsView,
                                model.LoadedDataset,
                                model.SnapshotItems,
                                model.ConversionItems,
                                model.XerCatalogVMOpt,
                                model.XerCatalogEncodingIdx,
                                model.ScheduleMergeVMOpt,
                                model.ScheduleMergeEncodingIdx,
                                model.LastEncodingIdx,
                                model.DefaultEncodingIdx
                            ),
                            ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                        );
                    }

                    case Msg.Tags.UpdateAnalysisSetName: {
                        var name = ((Msg.UpdateAnalysisSetName)msg).item;
                        // With a stored set selected, the rename is applied to that set and saved.
                        // Without one, only the typed name and the IsNameEdited flag are kept in
                        // the model.
                        var selectedIdxOpt = model.SelectedStoredDatasetIdx;
                        if (selectedIdxOpt != null) {
                            var selectedIdx = selectedIdxOpt.Value;
                            var current = model.StoredDatasets[selectedIdx];
                            // StoredDataset is rebuilt with every field copied except Name. The
                            // save goes through saveStoredDatasetDebouncer with the set's Id as
                            // the second argument, and the save function receives the debouncer's
                            // CancellationToken.
                            var renamed = new StoredDataset(current.Key, current.Id, current.Settings, current.EncodingIdx, name, current.Created, current.LastLoad, current.Snapshots, current.Files);
                            saveStoredDatasetDebouncer.TryExecute(new Func<CancellationToken, Task<Unit>>(ct => saveStoredDataset(renamed, ct)), renamed.Id);
                            // The array is copied before the slot is replaced, so the previous
                            // model's StoredDatasets still holds the old entry. Both views are
                            // then given the new array and the renamed set.
                            var storedDatasets = ArrayModule.Copy(model.StoredDatasets);
                            storedDatasets[selectedIdx] = renamed;
                            model.StoredDatasetsView.UpdateStoredDatasets(storedDatasets);
                            model.RecentDatasetsView.UpdateDataContext(renamed.Key, renamed);
                            return Tuple.Create(
                                new OpenProjectModel(
                                    model.DatabaseMetadata,
                                    model.RootNodes,
                                    model.InactiveIds,
                                    model.RdaConversionTimes,
                                    model.ShouldAlignActivities,
                                    model.StorageErrors,
                                    model.DataErrors,
                                    model.IsNameEdited,
                                    name,
                                    model.IsBusy,
                                    model.IsLoadPending,
                                    model.BusyMessage,
                                    model.ValidationResults,
                                    storedDatasets,
                                    model.SelectedStoredDatasetIdx,
                                    model.RecentDatasetsView,
                                    model.StoredDatasetsView,
                                    model.LoadedDataset,
                                    model.SnapshotItems,
                                    model.ConversionItems,
                                    model.XerCatalogVMOpt,
                                    model.XerCatalogEncodingIdx,
                                    model.ScheduleMergeVMOpt,
                                    model.ScheduleMergeEncodingIdx,
                                    model.LastEncodingIdx,
                                    model.DefaultEncodingIdx
                                ),
                                ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }
                        else {
                            // With no selection, IsNameEdited becomes true and the name lives only
                            // in AnalysisSetName. Nothing is saved.
                            return Tuple.Create(
                                new OpenProjectModel(
                                    model.DatabaseMetadata,
                                    model.RootNodes,
                                    model.InactiveIds,
                                    model.RdaConversionTimes,
                                    model.ShouldAlignActivities,
                                    model.StorageErrors,
                                    model.DataErrors,
                                    true,
                                    name,
                                    model.IsBusy,
                                    model.IsLoadPending,
                                    model.BusyMessage,
                                    model.ValidationResults,
                                    model.StoredDatasets,
                                    model.SelectedStoredDatasetIdx,
                                    model.RecentDatasetsView,
                                    model.StoredDatasetsView,
                                    model.LoadedDataset,
                                    model.SnapshotItems,
                                    model.ConversionItems,
                                    model.XerCatalogVMOpt,
                                    model.XerCatalogEncodingIdx,
                                    model.ScheduleMergeVMOpt,
                                    model.ScheduleMergeEncodingIdx,
                                    model.LastEncodingIdx,
                                    model.DefaultEncodingIdx
                                ),
                                ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }
                    }

                    case Msg.Tags.UpdateAnalysisSetEncodingIdx: {
                        var encodingIdx = ((Msg.UpdateAnalysisSetEncodingIdx)msg).item;
                        // An encoding change goes to whichever dialog is open. Both dialogs open
                        // at once is treated as impossible and throws.
                        var xerCatalogVMOpt = model.XerCatalogVMOpt;
                        var scheduleMergeVMOpt = model.ScheduleMergeVMOpt;
                        if (xerCatalogVMOpt.IsSome) {
                            if (scheduleMergeVMOpt.IsSome) {
                                throw new Exception("impossible");
                            }
                            var xerCatalogVM = xerCatalogVMOpt.Item;
                            // The catalog view model's EncodingIdx is set directly. The code page
                            // of the chosen entry in Types.encodings is then written as a global
                            // setting under XerCatalogEncodingCodePageSetting, and an index
                            // outside that table throws here. The model keeps the index in
                            // XerCatalogEncodingIdx, which the next catalog dialog starts from.
                            xerCatalogVM.EncodingIdx = encodingIdx;
                            Database.tryWriteGlobalSetting(model.DatabaseMetadata, XerCatalogEncodingCodePageSetting, Types.encodings[encodingIdx].Encoding.CodePage.ToString());
                            return Tuple.Create(
                                new OpenProjectModel(
                                    model.DatabaseMetadata,
                                    model.RootNodes,
                                    model.InactiveIds,
                                    model.RdaConversionTimes,
                                    model.ShouldAlignActivities,
                                    model.StorageErrors,
                                    model.DataErrors,
                                    model.IsNameEdited,
                                    model.AnalysisSetName,
                                    model.IsBusy,
                                    model.IsLoadPending,
                                    model.BusyMessage,
                                    model.ValidationResults,
                                    model.StoredDatasets,
                                    model.SelectedStoredDatasetIdx,
                                    model.RecentDatasetsView,
                                    model.StoredDatasetsView,
                                    model.LoadedDataset,
                                    model.SnapshotItems,
                                    model.ConversionItems,
                                    model.XerCatalogVMOpt,
                                    encodingIdx,
                                    model.ScheduleMergeVMOpt,
                                    model.ScheduleMergeEncodingIdx,
                                    model.LastEncodingIdx,
                                    model.DefaultEncodingIdx
                                ),
                                ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }
                        else if (scheduleMergeVMOpt.IsSome) {
                            var scheduleMergeVM = scheduleMergeVMOpt.Item;
                            // This is the merge dialog's counterpart of the branch above. It
                            // writes ScheduleMergeEncodingCodePageSetting and stores the index in
                            // ScheduleMergeEncodingIdx.
                            scheduleMergeVM.EncodingIdx = encodingIdx;
                            Database.tryWriteGlobalSetting(model.DatabaseMetadata, ScheduleMergeEncodingCodePageSetting, Types.encodings[encodingIdx].Encoding.CodePage.ToString());
                            return Tuple.Create(
                                new OpenProjectModel(
                                    model.DatabaseMetadata,
                                    model.RootNodes,
                                    model.InactiveIds,
                                    model.RdaConversionTimes,
                                    model.ShouldAlignActivities,
                                    model.StorageErrors,
                                    model.DataErrors,
                                    model.IsNameEdited,
                                    model.AnalysisSetName,
                                    model.IsBusy,
                                    model.IsLoadPending,
                                    model.BusyMessage,
                                    model.ValidationResults,
                                    model.StoredDatasets,
                                    model.SelectedStoredDatasetIdx,
                                    model.RecentDatasetsView,
                                    model.StoredDatasetsView,
                                    model.LoadedDataset,
                                    model.SnapshotItems,
                                    model.ConversionItems,
                                    model.XerCatalogVMOpt,
                                    model.XerCatalogEncodingIdx,
                                    model.ScheduleMergeVMOpt,
                                    encodingIdx,
                                    model.LastEncodingIdx,
                                    model.DefaultEncodingIdx
                                ),
                                ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }
                        else {
                            OpenProjectModel updatedModel;
                            // With neither dialog open, the encoding belongs to the dataset. A
                            // selected stored set gets the new EncodingIdx and is saved through
                            // the same debouncer a rename uses. With no selection, the model goes
                            // into the refresh unchanged.
                            var selectedIdxOpt = model.SelectedStoredDatasetIdx;
                            if (selectedIdxOpt != null) {
                                var selectedIdx = selectedIdxOpt.Value;
                                var current = model.StoredDatasets[selectedIdx];
                                var reencoded = new StoredDataset(current.Key, current.Id, current.Settings, encodingIdx, current.Name, current.Created, current.LastLoad, current.Snapshots, current.Files);
                                saveStoredDatasetDebouncer.TryExecute(new Func<CancellationToken, Task<Unit>>(ct => saveStoredDataset(reencoded, ct)), reencoded.Id);
                                // As with a rename, the array is copied before the slot is
                                // replaced, so the previous model keeps its entry. The views are
                                // then updated in place.
                                var storedDatasets = ArrayModule.Copy(model.StoredDatasets);
                                storedDatasets[selectedIdx] = reencoded;
                                model.StoredDatasetsView.UpdateStoredDatasets(storedDatasets);
                                model.RecentDatasetsView.UpdateDataContext(reencoded.Key, reencoded);
                                updatedModel = new OpenProjectModel(
                                    model.DatabaseMetadata,
                                    model.RootNodes,
                                    model.InactiveIds,
                                    model.RdaConversionTimes,
                                    model.ShouldAlignActivities,
                                    model.StorageErrors,
                                    model.DataErrors,
                                    model.IsNameEdited,
                                    model.AnalysisSetName,
                                    model.IsBusy,
                                    model.IsLoadPending,
                                    model.BusyMessage,
                                    model.ValidationResults,
                                    storedDatasets,
                                    model.SelectedStoredDatasetIdx,
                                    model.RecentDatasetsView,
                                    model.StoredDatasetsView,
                                    model.LoadedDataset,
                                    model.SnapshotItems,
                                    model.ConversionItems,
                                    model.XerCatalogVMOpt,
                                    model.XerCatalogEncodingIdx,
                                    model.ScheduleMergeVMOpt,
                                    model.ScheduleMergeEncodingIdx,
                                    model.LastEncodingIdx,
                                    model.DefaultEncodingIdx
                                );
                            }
                            else {
                                updatedModel = model;
                            }
                            // LastEncodingIdx takes the new index and "Refreshing file(s)..." is
                            // shown, but IsBusy does not change. Unlike addPaths above,
                            // refreshAllFiles is given this model, new message and index included.
                            // Its OperationCompleted carries false, so the dataset files are not
                            // saved afterwards.
                            var refreshingModel = new OpenProjectModel(
                                updatedModel.DatabaseMetadata,
                                updatedModel.RootNodes,
                                updatedModel.InactiveIds,
                                updatedModel.RdaConversionTimes,
                                updatedModel.ShouldAlignActivities,
                                updatedModel.StorageErrors,
                                updatedModel.DataErrors,
                                updatedModel.IsNameEdited,
                                updatedModel.AnalysisSetName,
                                updatedModel.IsBusy,
                                updatedModel.IsLoadPending,
                                FSharpOption<string>.Some("Refreshing file(s)..."),
                                updatedModel.ValidationResults,
                                updatedModel.StoredDatasets,
                                updatedModel.SelectedStoredDatasetIdx,
                                updatedModel.RecentDatasetsView,
                                updatedModel.StoredDatasetsView,
                                updatedModel.LoadedDataset,
                                updatedModel.SnapshotItems,
                                updatedModel.ConversionItems,
                                updatedModel.XerCatalogVMOpt,
                                updatedModel.XerCatalogEncodingIdx,
                                updatedModel.ScheduleMergeVMOpt,
                                updatedModel.ScheduleMergeEncodingIdx,
                                encodingIdx,
                                updatedModel.DefaultEncodingIdx
                            );
                            return Tuple.Create(
                                refreshingModel,
                                Elmish.Cmd.OfAsync.either(
                                    FuncConvert.FromFunc<Unit, FSharpAsync<OpenProjectModel>>(_ => refreshAllFiles(refreshingModel)),
                                    null,
                                    FuncConvert.FromFunc<OpenProjectModel, Msg>(newModel => Msg.NewOperationCompleted(newModel, false)),
                                    FuncConvert.FromFunc<Exception, Msg>(e => Msg.NewNotice(new Notice(e, NoticeType.Error)))
                                )
                            );
                        }
                    }

                    case Msg.Tags.CheckDataset:
                        // handleCheckDataset receives only the model; the message carries nothing
                        // read here.
                        return handleCheckDataset(model, null);

                    case Msg.Tags.LoadDataset: {
                        // getSnapshotsToLoad picks the snapshots from the current model, and
                        // ScheduleCaching.loadDataset loads them. An Ok result goes to
                        // LoadDatasetSucceeded, an Error to LoadDatasetFailed, and a thrown
                        // exception to an error Notice.
                        var snapshotsToLoad = getSnapshotsToLoad(model);
                        var loadCmd = Helpers.Cmd.OfTaskResult(
                            FuncConvert.FromFunc<Unit, Task<FSharpResult<ScheduleCaching.LoadedDataset, ScheduleCaching.LoadFailureInfo>>>(_ => ScheduleCaching.loadDataset(appCtx, snapshotsToLoad)),
                            FuncConvert.FromFunc<ScheduleCaching.LoadedDataset, Msg>(Msg.NewLoadDatasetSucceeded),
                            FuncConvert.FromFunc<ScheduleCaching.LoadFailureInfo, Msg>(Msg.NewLoadDatasetFailed),
                            FuncConvert.FromFunc<Exception, Msg>(e => Msg.NewNotice(new Notice(e, NoticeType.Error)))
                        );
                        // Example: five snapshots give "Loading 5 snapshot(s)...". IsBusy is set
                        // to true and stays true through LoadDatasetSucceeded, which returns the
                        // model unchanged.
                        var busyMessage = $"Loading {snapshotsToLoad.Length} snapshot(s)...";
                        return Tuple.Create(new OpenProjectModel(
                            model.DatabaseMetadata,
                            model.RootNodes,
                            model.InactiveIds,
                            model.RdaConversionTimes,
                            model.ShouldAlignActivities,
                            model.StorageErrors,
                            model.DataErrors,
                            model.IsNameEdited,
                            model.AnalysisSetName,
                            true,
                            model.IsLoadPending,
                            FSharpOption<string>.Some(busyMessage),
                            model.ValidationResults,
                            model.StoredDatasets,
                            model.SelectedStoredDatasetIdx,
                            model.RecentDatasetsView,
                            model.StoredDatasetsView,
                            model.LoadedDataset,
                            model.SnapshotItems,
                            model.ConversionItems,
                            model.XerCatalogVMOpt,
                            model.XerCatalogEncodingIdx,
                            model.ScheduleMergeVMOpt,
                            model.ScheduleMergeEncodingIdx,
                            model.LastEncodingIdx,
                            model.DefaultEncodingIdx
                        ),
                        loadCmd
                        );
                    }

                    case Msg.Tags.LoadDatasetSucceeded: {
                        var loadedDataset = ((Msg.LoadDatasetSucceeded)msg).item;
                        // The loaded data is passed to loadDatasetFrozenData with the still-busy
                        // model, and its four-part result becomes LoadDatasetFrozenDataSucceeded.
                        // A thrown exception is discarded and reported only as
                        // LoadDatasetFrozenDataFailed, which shows a fixed message.
                        return Tuple.Create(
                            model,
                            Elmish.Cmd.OfAsync.either(
                                FuncConvert.FromFunc<Unit, FSharpAsync<Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset, Dictionary<int, int[]>>>>(_ => loadDatasetFrozenData(appCtx, model, loadedDataset)),
                                null,
                                FuncConvert.FromFunc<Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset, Dictionary<int, int[]>>, Msg>(Msg.NewLoadDatasetFrozenDataSucceeded),
                                FuncConvert.FromFunc<Exception, Msg>(e => Msg.LoadDatasetFrozenDataFailed)
                            )
                        );
                    }
                    case Msg.Tags.LoadDatasetFailed: {
                        var info = ((Msg.LoadDatasetFailed)msg).item;
                        // IsBusy is cleared at once, but the busy message stays.
                        // handleLoadDatasetFailure is given the model from before this change,
                        // along with the failure info.
                        var loadDatasetFailed_model = new OpenProjectModel(
                            model.DatabaseMetadata,
                            model.RootNodes,
                            model.InactiveIds,
                            model.RdaConversionTimes,
                            model.ShouldAlignActivities,
                            model.StorageErrors,
                            model.DataErrors,
                            model.IsNameEdited,
                            model.AnalysisSetName,
                            false,
                            model.IsLoadPending,
                            model.BusyMessage,
                            model.ValidationResults,
                            model.StoredDatasets,
                            model.SelectedStoredDatasetIdx,
                            model.RecentDatasetsView,
                            model.StoredDatasetsView,
                            model.LoadedDataset,
                            model.SnapshotItems,
                            model.ConversionItems,
                            model.XerCatalogVMOpt,
                            model.XerCatalogEncodingIdx,
                            model.ScheduleMergeVMOpt,
                            model.ScheduleMergeEncodingIdx,
                            model.LastEncodingIdx,
                            model.DefaultEncodingIdx
                        );
                        // The result of the failure handling arrives as OperationCompleted with
                        // false, so nothing is saved. If that handling throws, the user sees a
                        // fixed notice instead of the exception text.
                        var loadDatasetFailed_cmd = Elmish.Cmd.OfAsync.either(
                            FuncConvert.FromFunc<Unit, FSharpAsync<OpenProjectModel>>(_ => handleLoadDatasetFailure(model, info)),
                            null,
                            FuncConvert.FromFunc<OpenProjectModel, Msg>(newModel => Msg.NewOperationCompleted(newModel, false)),
                            FuncConvert.FromFunc<Exception, Msg>(e => Msg.NewNotice(new Notice("Unable to load saved dataset.", NoticeType.Error)))
                        );
                        return Tuple.Create(loadDatasetFailed_model, loadDatasetFailed_cmd);
                    }
                    case Msg.Tags.LoadDatasetFrozenDataSucceeded:
                        return handleLoadDatasetFrozenDataSucceeded(msg, model, null);

                    case Msg.Tags.SetShouldAlignActivities: {
                        // Only ShouldAlignActivities changes. There is no command and no save.
                        var shouldAlignActivities_ = ((Msg.SetShouldAlignActivities)msg)._shouldAlign;
                        return Tuple.Create(new OpenProjectModel(
                            model.DatabaseMetadata,
                            model.RootNodes,
                            model.InactiveIds,
                            model.RdaConversionTimes,
                            shouldAlignActivities_,
                            model.StorageErrors,
                            model.DataErrors,
                            model.IsNameEdited,
                            model.AnalysisSetName,
                            model.IsBusy,
                            model.IsLoadPending,
                            model.BusyMessage,
                            model.ValidationResults,
                            model.StoredDatasets,
                            model.SelectedStoredDatasetIdx,
                            model.RecentDatasetsView,
                            model.StoredDatasetsView,
                            model.LoadedDataset,
                            model.SnapshotItems,
                            model.ConversionItems,
                            model.XerCatalogVMOpt,
                            model.XerCatalogEncodingIdx,
                            model.ScheduleMergeVMOpt,
                            model.ScheduleMergeEncodingIdx,
                            model.LastEncodingIdx,
                            model.DefaultEncodingIdx
                        ),
                        ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                        );
                    }

                    // This clears the loaded dataset and its snapshot items, and IsBusy and the busy
                    // message. Conversion items are left as they were. The user is told.
                    case Msg.Tags.LoadDatasetFrozenDataFailed:
                        // The notice is sent as a message rather than shown here, so the Notice
                        // case below displays it and then calls clearBusy.
                        return Tuple.Create(new OpenProjectModel(
                            model.DatabaseMetadata,
                            model.RootNodes,
                            model.InactiveIds,
                            model.RdaConversionTimes,
                            model.ShouldAlignActivities,
                            model.StorageErrors,
                            model.DataErrors,
                            model.IsNameEdited,
                            model.AnalysisSetName,
                            false,
                            model.IsLoadPending,
                            null,
                            model.ValidationResults,
                            model.StoredDatasets,
                            model.SelectedStoredDatasetIdx,
                            model.RecentDatasetsView,
                            model.StoredDatasetsView,
                            FSharpValueOption<Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset>>.ValueNone,
                            FSharpValueOption<Controls.SuperListBoxItem[]>.ValueNone,
                            model.ConversionItems,
                            model.XerCatalogVMOpt,
                            model.XerCatalogEncodingIdx,
                            model.ScheduleMergeVMOpt,
                            model.ScheduleMergeEncodingIdx,
                            model.LastEncodingIdx,
                            model.DefaultEncodingIdx
                        ),
                        Elmish.Cmd.OfFunc.result(Msg.NewNotice(new Notice("Unable to store the loaded analysis set.", NoticeType.Error)))
                        );

                    case Msg.Tags.ConvertRda: {
                        var loadedDatasetOpt = model.LoadedDataset;
                        // Conversion needs a loaded dataset, and the whole option is handed on to
                        // handleConvertRda. Without a loaded dataset this case throws.
                        if (loadedDatasetOpt.IsSome) {
                            return handleConvertRda(model, loadedDatasetOpt, null);
                        }
                        throw new Exception("impossible");
                    }

                    case Msg.Tags.ConvertRdaProgress:
                        // Progress reports pass the message itself to handleConvertRdaProgress.
                        return handleConvertRdaProgress(msg, model, null);

                    case Msg.Tags.ConvertRdaCancelled:
                        // Cancelling a conversion drops the loaded dataset and the conversion
                        // items but keeps SnapshotItems and the busy state. This is the reverse of
                        // the frozen-data failure above, which drops the snapshot items and keeps
                        // the conversion items.
                        return Tuple.Create(new OpenProjectModel(
                            model.DatabaseMetadata,
                            model.RootNodes,
                            model.InactiveIds,
                            model.RdaConversionTimes,
                            model.ShouldAlignActivities,
                            model.StorageErrors,
                            model.DataErrors,
                            model.IsNameEdited,
                            model.AnalysisSetName,
                            model.IsBusy,
                            model.IsLoadPending,
                            model.BusyMessage,
                            model.ValidationResults,
                            model.StoredDatasets,
                            model.SelectedStoredDatasetIdx,
                            model.RecentDatasetsView,
                            model.StoredDatasetsView,
                            FSharpValueOption<Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset>>.ValueNone,
                            model.SnapshotItems,
                            FSharpValueOption<Controls.SuperListBoxItem[]>.ValueNone,
                            model.XerCatalogVMOpt,
                            model.XerCatalogEncodingIdx,
                            model.ScheduleMergeVMOpt,
                            model.ScheduleMergeEncodingIdx,
                            model.LastEncodingIdx,
                            model.DefaultEncodingIdx
                        ),
                        ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                        );

                    case Msg.Tags.ConvertRdaCompleted: {
                        var loadedDatasetOpt = model.LoadedDataset;
                        if (loadedDatasetOpt.IsSome) {
                            var loaded = loadedDatasetOpt.Item;
                            var loadedDataset = loaded.Item3;
                            // Each entry of DedicatedLoeActivities is mapped to a snapshot id by
                            // getConvertedSnapshotId, and the HashSet keeps each id once. Example:
                            // entries that map to 7, 7 and 9 give the set {7, 9}.
                            var convertedSnapshotIds = new HashSet<int>(loadedDataset.DedicatedLoeActivities.Select(pair => getConvertedSnapshotId(loadedDataset, pair)));
                            // Every snapshot in that set gets the same conversion time, from a
                            // single read of DateTime.UtcNow. The loaded tuple's three parts are
                            // then sent out as an External DatasetLoaded message.
                            return Tuple.Create(
                                setRdaConversionTimes(convertedSnapshotIds, FSharpValueOption<DateTime>.NewValueSome(DateTime.UtcNow), model),
                                Elmish.Cmd.OfFunc.result(Msg.NewExternal(ExternalMsg.NewDatasetLoaded(loaded.Item1, loaded.Item2, loaded.Item3)))
                            );
                        }
                        throw new Exception("impossible");
                    }

                    // A close request closes this dialog only (false) or the whole screen (true).
                    // The dialog starts from the remembered catalog encoding index.
                    case Msg.Tags.OpenSetUpXerCatalogExportDialog: {
                        // Each open builds a fresh view model. Its CloseRequested event is wired
                        // to a closer that holds dispatch, so the view model can send messages
                        // back into this loop.
                        var xerCatalog_vm = new XerCatalog.ExportXerCatalogVM(model.XerCatalogEncodingIdx);
                        xerCatalog_vm.CloseRequested += new Action<bool>(new ExportXerCatalogDialogCloser(dispatch).Invoke);
                        return Tuple.Create(
                            new OpenProjectModel(
                                model.DatabaseMetadata,
                                model.RootNodes,
                                model.InactiveIds,
                                model.RdaConversionTimes,
                                model.ShouldAlignActivities,
                                model.StorageErrors,
                                model.DataErrors,
                                model.IsNameEdited,
                                model.AnalysisSetName,
                                model.IsBusy,
                                model.IsLoadPending,
                                model.BusyMessage,
                                model.ValidationResults,
                                model.StoredDatasets,
                                model.SelectedStoredDatasetIdx,
                                model.RecentDatasetsView,
                                model.StoredDatasetsView,
                                model.LoadedDataset,
                                model.SnapshotItems,
                                model.ConversionItems,
                                FSharpValueOption<XerCatalog.ExportXerCatalogVM>.NewValueSome(xerCatalog_vm),
                                model.XerCatalogEncodingIdx,
                                model.ScheduleMergeVMOpt,
                                model.ScheduleMergeEncodingIdx,
                                model.LastEncodingIdx,
                                model.DefaultEncodingIdx
                            ),
                          ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                        );
                    }
                    case Msg.Tags.CloseSetUpXerCatalogExportDialog: {
                        var xerCatalogVMOpt_ = model.XerCatalogVMOpt;
                        // Closing only this dialog asks the view model through TryExit, not
                        // through TryClose as CancelDialog does. A false keeps the view model in
                        // the model and the dialog open. With no view model held, the close goes
                        // ahead.
                        var xerCatalogVMOptReady_ = xerCatalogVMOpt_.IsNone ? true : xerCatalogVMOpt_.Item.TryExit();
                        if (xerCatalogVMOptReady_) {
                            var closeSetUpXerCatalogExportDialog_model = new OpenProjectModel(
                                model.DatabaseMetadata,
                                model.RootNodes,
                                model.InactiveIds,
                                model.RdaConversionTimes,
                                model.ShouldAlignActivities,
                                model.StorageErrors,
                                model.DataErrors,
                                model.IsNameEdited,
                                model.AnalysisSetName,
                                model.IsBusy,
                                model.IsLoadPending,
                                model.BusyMessage,
                                model.ValidationResults,
                                model.StoredDatasets,
                                model.SelectedStoredDatasetIdx,
                                model.RecentDatasetsView,
                                model.StoredDatasetsView,
                                model.LoadedDataset,
                                model.SnapshotItems,
                                model.ConversionItems,
                                FSharpValueOption<XerCatalog.ExportXerCatalogVM>.ValueNone,
                                model.XerCatalogEncodingIdx,
                                model.ScheduleMergeVMOpt,
                                model.ScheduleMergeEncodingIdx,
                                model.LastEncodingIdx,
                                model.DefaultEncodingIdx
                            );
                            return Tuple.Create(
                                closeSetUpXerCatalogExportDialog_model,
                                ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }
                        else {
                            return Tuple.Create(
                                model,
                                ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }
                    }

                    // This uses the same wiring as the catalog dialog, and the dialog starts from
                    // the remembered merge encoding index.
                    case Msg.Tags.OpenScheduleMergeDialog: {
                        var scheduleMerge_VM = new ScheduleMergeVM(model.ScheduleMergeEncodingIdx);
                        // As with the catalog dialog, the new view model's close event is handled
                        // by a closer that holds dispatch.
                        scheduleMerge_VM.CloseRequested += new Action<bool>(new ScheduleMergeDialogCloser(dispatch).Invoke);
                        return Tuple.Create(
                            new OpenProjectModel(
                              model.DatabaseMetadata,
                              model.RootNodes,
                              model.InactiveIds,
                              model.RdaConversionTimes,
                              model.ShouldAlignActivities,
                              model.StorageErrors,
                              model.DataErrors,
                              model.IsNameEdited,
                              model.AnalysisSetName,
                              model.IsBusy,
                              model.IsLoadPending,
                              model.BusyMessage,
                              model.ValidationResults,
                              model.StoredDatasets,
                              model.SelectedStoredDatasetIdx,
                              model.RecentDatasetsView,
                              model.StoredDatasetsView,
                              model.LoadedDataset,
                              model.SnapshotItems,
                              model.ConversionItems,
                              model.XerCatalogVMOpt,
                              model.XerCatalogEncodingIdx,
                              FSharpValueOption<ScheduleMergeVM>.NewValueSome(scheduleMerge_VM),
                              model.ScheduleMergeEncodingIdx,
                              model.LastEncodingIdx,
                              model.DefaultEncodingIdx
                          ),
                          ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                        );
                    }
                    case Msg.Tags.CloseScheduleMergeDialog: {
                        var scheduleMergeVMOpt_ = model.ScheduleMergeVMOpt;
                        // This is the same check as the catalog close: TryExit on the merge view
                        // model, and only a true result clears ScheduleMergeVMOpt.
                        var scheduleMergeVMOptReady_ = scheduleMergeVMOpt_.IsNone ? true : scheduleMergeVMOpt_.Item.TryExit();
                        if (scheduleMergeVMOptReady_) {
                            return Tuple.Create(
                                new OpenProjectModel(
                                    model.DatabaseMetadata,
                                    model.RootNodes,
                                    model.InactiveIds,
                                    model.RdaConversionTimes,
                                    model.ShouldAlignActivities,
                                    model.StorageErrors,
                                    model.DataErrors,
                                    model.IsNameEdited,
                                    model.AnalysisSetName,
                                    model.IsBusy,
                                    model.IsLoadPending,
                                    model.BusyMessage,
                                    model.ValidationResults,
                                    model.StoredDatasets,
                                    model.SelectedStoredDatasetIdx,
                                    model.RecentDatasetsView,
                                    model.StoredDatasetsView,
                                    model.LoadedDataset,
                                    model.SnapshotItems,
                                    model.ConversionItems,
                                    model.XerCatalogVMOpt,
                                    model.XerCatalogEncodingIdx,
                                    FSharpValueOption<ScheduleMergeVM>.ValueNone,
                                    model.ScheduleMergeEncodingIdx,
                                    model.LastEncodingIdx,
                                    model.DefaultEncodingIdx
                                ),
                                ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }
                        else {
                            return Tuple.Create(
                                model,
                                ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }
                    }

                    case Msg.Tags.RefreshFiles: {
                        // Refreshing needs at least one active file path. With none, nothing
                        // happens and no busy message is set.
                        var refreshFiles_filePaths = getActiveFilePaths(model);
                        if (refreshFiles_filePaths.Length > 0) {
                            return handleRefreshFiles(model, refreshFiles_filePaths, null);
                        }
                        else {
                            return Tuple.Create(
                                model,
                                ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }
                    }

                    case Msg.Tags.FileChanged:
                        // handleFileChanged receives the message itself, with its payload, and the
                        // current model.
                        return handleFileChanged(msg, model, null);

                    case Msg.Tags.OperationCompleted: {
                        var operationCompleted = (Msg.OperationCompleted)msg;
                        // The model carried by the message replaces the current one. When its flag
                        // is true, as it is after addPaths, saveDatasetIfNeeded runs on that new
                        // model before the busy check. refreshAllFiles and
                        // handleLoadDatasetFailure send false, so nothing is saved after them.
                        var operationCompleted_model = operationCompleted._model;
                        var operationCompleted_saveDatasetFiles = operationCompleted._saveDatasetFiles;
                        if (operationCompleted_saveDatasetFiles) {
                            saveDatasetIfNeeded(operationCompleted_model);
                        }

                        // A null busy message means nothing was shown, so the returned model is
                        // kept as it is, including its IsBusy value. Otherwise the busy flag and
                        // the message are cleared together, and a load asked for meanwhile (set on
                        // the current model, not on the one the operation built) starts now.
                        if (operationCompleted_model.BusyMessage is null) {
                            return Tuple.Create(
                                operationCompleted_model,
                                ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }
                        else {
                            // Example: IsLoadPending true on the current model and false on the
                            // returned one still sends LoadDataset. The rebuilt model has
                            // IsLoadPending false, so the same request does not start a second
                            // load.
                            return Tuple.Create(
                                new OpenProjectModel(
                                    operationCompleted_model.DatabaseMetadata,
                                    operationCompleted_model.RootNodes,
                                    operationCompleted_model.InactiveIds,
                                    operationCompleted_model.RdaConversionTimes,
                                    operationCompleted_model.ShouldAlignActivities,
                                    operationCompleted_model.StorageErrors,
                                    operationCompleted_model.DataErrors,
                                    operationCompleted_model.IsNameEdited,
                                    operationCompleted_model.AnalysisSetName,
                                    false,
                                    false,
                                    null,
                                    operationCompleted_model.ValidationResults,
                                    operationCompleted_model.StoredDatasets,
                                    operationCompleted_model.SelectedStoredDatasetIdx,
                                    operationCompleted_model.RecentDatasetsView,
                                    operationCompleted_model.StoredDatasetsView,
                                    operationCompleted_model.LoadedDataset,
                                    operationCompleted_model.SnapshotItems,
                                    operationCompleted_model.ConversionItems,
                                    operationCompleted_model.XerCatalogVMOpt,
                                    operationCompleted_model.XerCatalogEncodingIdx,
                                    operationCompleted_model.ScheduleMergeVMOpt,
                                    operationCompleted_model.ScheduleMergeEncodingIdx,
                                    operationCompleted_model.LastEncodingIdx,
                                    operationCompleted_model.DefaultEncodingIdx
                                ),
                                model.IsLoadPending || operationCompleted_model.IsLoadPending
                                    ? Elmish.Cmd.OfFunc.result(Msg.LoadDataset)
                                    : ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                            );
                        }
                    }

                    case Msg.Tags.OperationFailed:
                        // handleOperationFailed receives the message and the model. The failure
                        // message further down goes to the same handler.
                        return handleOperationFailed(msg, model, null);

                    case Msg.Tags.External:
                        // Any External message that reaches this function throws. Such messages
                        // are only produced here as commands, for code outside this update.
                        throw new Exception("should never handled by this update function");

                    // The dialogs about the loaded set: its unaligned activities, then its
                    // project-dedicated LOE activities.
                    case Msg.Tags.ShowUnalignedActivitiesDialog:
                        return showUnalignedActivitiesDialog(msg, model, null);

                    case Msg.Tags.ConfirmUnalignedActivities:
                        // confirmUnalignedActivities is given the model and its loaded-dataset
                        // option. Cancelling instead just closes the loaded-set dialogs and
                        // returns no command.
                        return confirmUnalignedActivities(model, model.LoadedDataset, null);

                    case Msg.Tags.CancelUnalignedActivities:
                        return Tuple.Create(closeLoadedDatasetDialogs(model), ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>());

                    case Msg.Tags.ShowRdaConversionDialog:
                        return showRdaConversionDialog(msg, model, null);

                    // With no included files, the message is ignored.
                    case Msg.Tags.ObfuscateDataset: {
                        var obfuscateDataset_files = getActiveFilePaths(model);
                        if (obfuscateDataset_files.Length > 0) {
                            return obfuscateDataset(appCtx, model, obfuscateDataset_files, null);
                        }
                        return Tuple.Create(model, ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>());
                    }

                    case Msg.Tags.ObfuscateDatasetCompleted:
                        return obfuscateDatasetCompleted(msg, model, null);

                    case Msg.Tags.ObfuscateDatasetFailed:
                        return handleOperationFailed(msg, model, null);

                    case Msg.Tags.OperationCompletedOrCanceled:
                        return operationCompletedOrCanceled(msg, model, null);

                    // A notice is shown, and whatever showed as running has ended.
                    case Msg.Tags.Notice: {
                        var notice = ((Msg.Notice)msg).item;
                        // Errors get the error icon and every other notice type gets the warning
                        // icon. The box is modal, so update waits until the user closes it before
                        // clearBusy runs.
                        MessageBox.Show(notice.Message, "Analysis Sets", MessageBoxButton.OK, notice.NoticeType == NoticeType.Error ? MessageBoxImage.Error : MessageBoxImage.Warning);
                        return Tuple.Create(clearBusy(model), ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>());
                    }

                    // Any unhandled tags leave the model unchanged here.
                    default:
                        return Tuple.Create(
                            model,
                            ListModule.Empty<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>()
                        );
                }
            }
        }
    }
}
