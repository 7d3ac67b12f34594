/*
 * Handles the dataset screen's messages: each handler takes the current OpenProjectModel and
 * returns a new model with an Elmish command, a list of functions that receive the dispatch
 * function and may send further messages. The handlers here do not edit a model record in place.
 * Each change builds a fresh OpenProjectModel from the positional constructor, copying every field
 * except those that change; the two dataset view objects are updated through their own methods.
 * Long steps run as F# asyncs through OfAsync.either and come back as completion, failure or
 * Notice messages. RDA conversion walks the snapshots one message at a time through
 * ConvertRdaProgress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Drarotro;
using Drarotro.Scheduling;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Elmish.Cmd;

namespace Da
{
    /// <summary>The handlers that update hands its messages to.</summary>
    public static partial class DatasetManagement
    {
        /// <summary>
        /// The empty command. A handler returns it when nothing further is to be dispatched, for
        /// example when a changed file is not in the tree or no dataset is loaded.
        /// </summary>
        private static readonly FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> noCmd = FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty;

        /// <summary>Whether update takes the message while the screen is busy: the ends of what runs.</summary>
        internal static bool isBusyMsg(Msg msg)
        {
            // Every tag listed here finishes, fails or reports on work that is running, which is
            // why update has to accept it while the screen is busy. Any tag not listed gives
            // false, so a new message of that kind needs its own case here.
            switch (msg.Tag)
            {
                case Msg.Tags.LoadDialogCompletedOrCanceled:
                case Msg.Tags.CancelDialog:
                case Msg.Tags.RemoveStoredDatasetCompleted:
                case Msg.Tags.LoadDatasetSucceeded:
                case Msg.Tags.LoadDatasetFailed:
                case Msg.Tags.LoadDatasetFrozenDataSucceeded:
                case Msg.Tags.LoadDatasetFrozenDataFailed:
                case Msg.Tags.ShowUnalignedActivitiesDialog:
                case Msg.Tags.ShowRdaConversionDialog:
                case Msg.Tags.ConvertRdaProgress:
                case Msg.Tags.ConvertRdaCompleted:
                case Msg.Tags.ObfuscateDatasetCompleted:
                case Msg.Tags.ObfuscateDatasetFailed:
                case Msg.Tags.OperationCompleted:
                case Msg.Tags.OperationCompletedOrCanceled:
                case Msg.Tags.OperationFailed:
                case Msg.Tags.Notice:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Copies all 26 constructor arguments from model and replaces only IsBusy and BusyMessage,
        /// which is always Some(busyMessage). The arguments are positional, so their order must
        /// follow the constructor, and a new model field must be added to each copy in this file.
        /// Callers that pass model.IsBusy change only the message text.
        /// </summary>
        private static OpenProjectModel withBusyMessage(OpenProjectModel model, bool isBusy, string busyMessage)
        {
            return new OpenProjectModel(
                model.DatabaseMetadata,
                model.RootNodes,
                model.InactiveIds,
                model.RdaConversionTimes,
                model.ShouldAlignActivities,
                model.StorageErrors,
                model.DataErrors,
                model.IsNameEdited,
                model.AnalysisSetName,
                isBusy,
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
                model.DefaultEncodingIdx);
        }

        /// <summary>
        /// Leaves the model unchanged and returns a command that dispatches one Notice message
        /// straight away, built from the text and its NoticeType.
        /// </summary>
        private static Tuple<OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> withNotice(OpenProjectModel model, string message, NoticeType noticeType)
        {
            return Tuple.Create(model, OfFunc.result(Msg.NewNotice(new Notice(message, noticeType))));
        }

        /// <summary>Loads the tree's included snapshots when they can be loaded, else says why not.</summary>
        internal static Tuple<OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> handleCheckDataset(OpenProjectModel model, Unit unitVar)
        {
            NodeStats stats = model.ValidationResults;
            if (canLoad(model))
            {
                return Tuple.Create(model, OfFunc.result(Msg.LoadDataset));
            }
            // These checks run only when canLoad refused, and they run in this order. A model with
            // no included snapshot gets the first warning even if it also has errors. With
            // errorCount 2 and one included snapshot, the second warning begins "2 of the included
            // files".
            if (stats.includedSnapshotCount == 0)
            {
                return withNotice(model, "Include at least one snapshot.", NoticeType.Warning);
            }
            if (stats.errorCount > 0)
            {
                return withNotice(model, $"{stats.errorCount} of the included files and snapshots cannot be read or loaded: exclude or remove them.", NoticeType.Warning);
            }
            // Reached when canLoad refused, at least one snapshot is included and there are no
            // errors; this text puts that case down to shared data dates.
            return withNotice(model, "Some included snapshots share a data date: include one snapshot per data date.", NoticeType.Warning);
        }

        /// <summary>
        /// The loaded set is stored: it is listed and open from now on, and the load goes on to the
        /// unaligned-activities dialog, the conversion dialog or the program (StoreResultToMsg).
        /// </summary>
        internal static Tuple<OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> handleLoadDatasetFrozenDataSucceeded(Msg msg, OpenProjectModel model, Unit unitVar)
        {
            // The tuple holds the stored set, its name, the loaded dataset and the
            // unaligned-activities map. Only Item1 is read here, and the whole tuple is passed on
            // to StoreResultToMsg below.
            Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset, Dictionary<int, int[]>> stored = ((Msg.LoadDatasetFrozenDataSucceeded)msg).item;
            StoredDataset storedDataset = stored.Item1;
            // Stored sets are matched by Key. A set already listed is replaced where it stands,
            // and a new one goes to the front. With a match at index 3, the order is kept and 3 is
            // selected. With no match, FindIndex gives -1, the set is inserted at 0, and Math.Max
            // turns -1 into 0 so the new first entry is selected.
            int index = Array.FindIndex(model.StoredDatasets, sd => sd.Key == storedDataset.Key);
            StoredDataset[] storedDatasets = index >= 0
                ? replaceArrayElement(index, storedDataset, model.StoredDatasets)
                : insertAt(0, storedDataset, model.StoredDatasets);
            index = Math.Max(index, 0);
            // Both view objects are updated in place before the new model exists, and the new
            // model keeps these same view objects.
            model.StoredDatasetsView.UpdateStoredDatasets(storedDatasets);
            model.RecentDatasetsView.UpdateStoredDatasets(storedDatasets);
            // AnalysisSetName takes the stored set's name and SelectedStoredDatasetIdx takes the
            // index found above; LoadedDataset is not set here.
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
                    storedDataset.Name,
                    model.IsBusy,
                    model.IsLoadPending,
                    model.BusyMessage,
                    model.ValidationResults,
                    storedDatasets,
                    FSharpOption<int>.Some(index),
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
                    model.DefaultEncodingIdx),
                OfFunc.result(StoreResultToMsg.Instance.Invoke(stored)));
        }

        /// <summary>The model with the data errors of the failed load.</summary>
        internal static FSharpAsync<OpenProjectModel> handleLoadDatasetFailure(OpenProjectModel model, ScheduleCaching.LoadFailureInfo info)
        {
            // Invoke(null) passes F# unit, which is represented as null. The work is done by
            // MergeErrorsAsync, built on this model and failure info.
            return new MergeErrorsAsync(model, info).Invoke(null);
        }

        /// <summary>Closes the dialogs about the loaded set, which is dropped.</summary>
        internal static OpenProjectModel closeLoadedDatasetDialogs(OpenProjectModel model)
        {
            // Only LoadedDataset, SnapshotItems and ConversionItems become ValueNone; the busy
            // flag, its message and the stored-set selection stay as they were.
            return new OpenProjectModel(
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
                FSharpValueOption<Controls.SuperListBoxItem[]>.ValueNone,
                FSharpValueOption<Controls.SuperListBoxItem[]>.ValueNone,
                model.XerCatalogVMOpt,
                model.XerCatalogEncodingIdx,
                model.ScheduleMergeVMOpt,
                model.ScheduleMergeEncodingIdx,
                model.LastEncodingIdx,
                model.DefaultEncodingIdx);
        }

        /// <summary>
        /// The conversion was confirmed: its dialog closes and the snapshots with project-dedicated
        /// LOE activities are converted one by one (ConvertRdaProgress).
        /// </summary>
        internal static Tuple<OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> handleConvertRda(OpenProjectModel model, FSharpValueOption<Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset>> loadedDataset, Unit unitVar)
        {
            // Two steps are used. withBusyMessage sets IsBusy and the text, then the copy below
            // puts in the loadedDataset argument and sets ConversionItems to ValueNone, leaving
            // SnapshotItems alone.
            OpenProjectModel converting = withBusyMessage(model, true, "Converting project-dedicated LOE activities...");
            // Index 0 starts the conversion chain at the first entry of dedicatedLoeCounts.
            return Tuple.Create(
                new OpenProjectModel(
                    converting.DatabaseMetadata,
                    converting.RootNodes,
                    converting.InactiveIds,
                    converting.RdaConversionTimes,
                    converting.ShouldAlignActivities,
                    converting.StorageErrors,
                    converting.DataErrors,
                    converting.IsNameEdited,
                    converting.AnalysisSetName,
                    converting.IsBusy,
                    converting.IsLoadPending,
                    converting.BusyMessage,
                    converting.ValidationResults,
                    converting.StoredDatasets,
                    converting.SelectedStoredDatasetIdx,
                    converting.RecentDatasetsView,
                    converting.StoredDatasetsView,
                    loadedDataset,
                    converting.SnapshotItems,
                    FSharpValueOption<Controls.SuperListBoxItem[]>.ValueNone,
                    converting.XerCatalogVMOpt,
                    converting.XerCatalogEncodingIdx,
                    converting.ScheduleMergeVMOpt,
                    converting.ScheduleMergeEncodingIdx,
                    converting.LastEncodingIdx,
                    converting.DefaultEncodingIdx),
                OfFunc.result(Msg.NewConvertRdaProgress(0)));
        }

        /// <summary>
        /// Converts the snapshot at the message's index of dedicatedLoeCounts: the scheduling
        /// engine takes its project-dedicated LOE activities as resource-dependent ones. The
        /// activities themselves keep their type, so that the snapshots converted can be told.
        /// </summary>
        internal static Tuple<OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> handleConvertRdaProgress(Msg msg, OpenProjectModel model, Unit unitVar)
        {
            // Each message converts one snapshot and then dispatches the next index. The work is
            // spread over one update per snapshot, so the busy text moves on between them.
            int next = ((Msg.ConvertRdaProgress)msg).item;
            // With no loaded dataset, the chain stops here with no command and ConvertRdaCompleted
            // is not sent.
            if (model.LoadedDataset.IsNone)
            {
                return Tuple.Create(model, noCmd);
            }
            ScheduleCaching.LoadedDataset loadedDataset = model.LoadedDataset.Value.Item3;
            Tuple<int, int>[] counts = loadedDataset.dedicatedLoeCounts;
            // Past the last entry the chain ends with ConvertRdaCompleted. When dedicatedLoeCounts
            // is empty, this happens on the very first message, with index 0.
            if (next >= counts.Length)
            {
                return Tuple.Create(model, OfFunc.result(Msg.ConvertRdaCompleted));
            }
            // Item1 of an entry is the snapshot index, used for both schedules and scheduleInputs.
            // The inputs are then looked up per activity through ActivityIds, not by the
            // activity's position in Activities.
            int snapshotIdx = counts[next].Item1;
            ScheduleCaching.Schedule schedule = loadedDataset.schedules.rawArrayUnsafe[snapshotIdx];
            ActivityInputs[] inputs = loadedDataset.scheduleInputs.rawArrayUnsafe[snapshotIdx].activities.rawArrayUnsafe;
            Activity[] activities = schedule.Activities.rawArrayUnsafe;
            for (int activityIdx = 0; activityIdx < activities.Length; activityIdx++)
            {
                if (activities[activityIdx].ActivityType == ActivityType.ProjectDedicatedLoe)
                {
                    ActivityInputs input = inputs[schedule.ActivityIds.rawArrayUnsafe[activityIdx]];
                    // Clears the lowest three bits and ORs in the ResourceDependent value, keeping
                    // every higher bit: a field of 21 becomes 16 | ResourceDependent.
                    input.predsOffset_activityType = (input.predsOffset_activityType & ~7) | (int)ActivityType.ResourceDependent;
                }
            }
            // The text counts snapshots done: after index 0 of 3 it reads "(1 of 3 snapshot(s))",
            // and the next message carries index 1.
            return Tuple.Create(
                withBusyMessage(model, true, $"Converting project-dedicated LOE activities ({next + 1} of {counts.Length} snapshot(s))..."),
                OfFunc.result(Msg.NewConvertRdaProgress(next + 1)));
        }

        /// <summary>The id on the screen of the snapshot of a (snapshot index, activity index) pair.</summary>
        internal static int getConvertedSnapshotId(ScheduleCaching.LoadedDataset loadedDataset, ValueTuple<int, int> pair)
        {
            return new SnapshotIdOfPair(loadedDataset).Invoke(pair);
        }

        /// <summary>Stamps (ValueNone: clears) the conversion time of the snapshots, and saves it with the open set.</summary>
        internal static OpenProjectModel setRdaConversionTimes(HashSet<int> snapshotIds, FSharpValueOption<DateTime> time, OpenProjectModel model)
        {
            // The F# map is immutable, so each Add or Remove returns a new map. With ids {4, 7}
            // and Some t, both ids get t, replacing any time already there. With ValueNone, both
            // are removed, and an id that had no time is left as it is.
            FSharpMap<int, DateTime> times = model.RdaConversionTimes;
            foreach (int id in snapshotIds)
            {
                times = time.IsSome ? times.Add(id, time.Value) : times.Remove(id);
            }
            // updateTree rebuilds the model with the new times. The save then runs with that
            // stamped model before it is returned, even when snapshotIds is empty and the times
            // did not change.
            OpenProjectModel stamped = updateTree(model, model.RootNodes, model.InactiveIds, times, model.StorageErrors, model.DataErrors);
            saveDatasetIfNeeded(stamped);
            return stamped;
        }

        /// <summary>Reads the files again; the tree's choices are kept and not saved again.</summary>
        internal static Tuple<OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> handleRefreshFiles(OpenProjectModel model, string[] filePaths, Unit unitVar)
        {
            // IsBusy is passed through unchanged, so only the message text changes.
            return Tuple.Create(
                withBusyMessage(model, model.IsBusy, "Refreshing file(s)..."),
                OfAsync.either(
                    FuncConvert.FromFunc<Unit, FSharpAsync<OpenProjectModel>>(_ => FSharpAsync.AwaitTask(Task.Run(() => refreshFilesNow(model, filePaths)))),
                    null,
                    FuncConvert.FromFunc<OpenProjectModel, Msg>(refreshedModel => Msg.NewOperationCompleted(refreshedModel, false)),
                    FuncConvert.FromFunc<Exception, Msg>(Msg.NewOperationFailed)));
        }

        /// <summary>A file of the tree changed on disk: it is read again, without a busy message.</summary>
        internal static Tuple<OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> handleFileChanged(Msg msg, OpenProjectModel model, Unit unitVar)
        {
            // The path is normalized with fullPath before it is compared with the tree's file
            // paths. A path the tree does not hold gives no command.
            string path = fullPath(((Msg.FileChanged)msg).item);
            if (!getFilePaths(model.RootNodes, SetModule.Empty<int>()).Contains(path))
            {
                return Tuple.Create(model, noCmd);
            }
            // Unlike handleRefreshFiles, this keeps the model's busy state and text. The result
            // comes back as OperationCompletedOrCanceled with Some model rather than
            // OperationCompleted.
            return Tuple.Create(
                model,
                OfAsync.either(
                    FuncConvert.FromFunc<Unit, FSharpAsync<OpenProjectModel>>(_ => FSharpAsync.AwaitTask(Task.Run(() => refreshFilesNow(model, new[] { path })))),
                    null,
                    FuncConvert.FromFunc<OpenProjectModel, Msg>(refreshedModel => Msg.NewOperationCompletedOrCanceled(FSharpOption<OpenProjectModel>.Some(refreshedModel))),
                    FuncConvert.FromFunc<Exception, Msg>(Msg.NewOperationFailed)));
        }

        /// <summary>What ran failed: nothing runs any more, and the user is told.</summary>
        internal static Tuple<OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> handleOperationFailed(Msg msg, OpenProjectModel model, Unit unitVar)
        {
            Exception error = msg is Msg.OperationFailed failed ? failed.item : ((Msg.ObfuscateDatasetFailed)msg).item;
            return Tuple.Create(clearBusy(model), OfFunc.result(Msg.NewNotice(new Notice(error, NoticeType.Error))));
        }

        /// <summary>The picked files are added to the tree; nothing happens when the picker was cancelled.</summary>
        internal static Tuple<OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> handleBrowseForFilesCompleted(Msg msg, OpenProjectModel model, Unit unitVar)
        {
            // An F# None option is null at run time, which is how a cancelled picker shows up
            // here.
            FSharpOption<string[]> files = ((Msg.BrowseForFilesCompleted)msg).item;
            if (files == null)
            {
                return Tuple.Create(model, noCmd);
            }
            (string, PathType)[] paths = files.Value.Select(file => (file, PathType.File)).ToArray();
            // Each picked file is tagged PathType.File before addPaths runs. Success goes through
            // OperationCompletedToMsg. An exception becomes a Notice directly, so
            // handleOperationFailed and its clearBusy are not reached for it.
            return Tuple.Create(
                withBusyMessage(model, model.IsBusy, $"Processing {paths.Length} file(s)..."),
                OfAsync.either(
                    FuncConvert.FromFunc<Unit, FSharpAsync<OpenProjectModel>>(_ => addPaths(model, paths)),
                    null,
                    OperationCompletedToMsg.Instance,
                    FuncConvert.FromFunc<Exception, Msg>(e => Msg.NewNotice(new Notice(e, NoticeType.Error)))));
        }

        internal static FSharpAsync<FSharpOption<string[]>> browseForFiles()
        {
            // Delay means the dialog opens only when the async is run, not when browseForFiles is
            // called. The filter offers XER files first and then all files, and several files can
            // be picked at once.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<FSharpOption<string[]>>>(_ =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Primavera P6 XER files (*.xer)|*.xer|All files (*.*)|*.*",
                    Multiselect = true
                };
                // ShowDialog returns a nullable bool, and only true counts as confirmed; false and
                // null both give None.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(dialog.ShowDialog() == true ? FSharpOption<string[]>.Some(dialog.FileNames) : null);
            }));
        }

        internal static FSharpAsync<FSharpOption<string>> browseForFolder()
        {
            // Works like browseForFiles but with a folder dialog, giving Some folder name only
            // when the dialog returns true.
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<FSharpOption<string>>>(_ =>
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog();
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(dialog.ShowDialog() == true ? FSharpOption<string>.Some(dialog.FolderName) : null);
            }));
        }
    }
}
