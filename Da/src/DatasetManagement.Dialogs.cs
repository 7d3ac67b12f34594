/*
 * Update handlers for the dataset-opening screen, in Elmish form: each one takes the current
 * OpenProjectModel and returns a new model plus a list of commands for the runtime to dispatch.
 * Loading can pass through two review dialogs in turn. showUnalignedActivitiesDialog parks the
 * loaded dataset in LoadedDataset and fills SnapshotItems. confirmUnalignedActivities then clears
 * those rows and sends either ShowRdaConversionDialog, which fills ConversionItems the same way,
 * or the external DatasetLoaded message. A separate pair of handlers starts a background job over
 * selected files under a progress message, then reports failed files, opens the output folder and
 * clears the busy state; operationCompletedOrCanceled adopts a model handed back by another
 * operation and resumes a pending load.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Controls;

namespace Da {
  public static partial class DatasetManagement
  {
    /// <summary>
    /// Builds the rows of the unaligned-activities dialog: one header row per affected project, up
    /// to ten activity rows under it, and a remainder row when more exist. Each row's first
    /// argument is items.Count, so every item's index equals its position in the final array.
    /// </summary>
    internal static Tuple<DatasetManagement.OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<DatasetManagement.Msg, Unit>, Unit>>> showUnalignedActivitiesDialog(DatasetManagement.Msg msg, DatasetManagement.OpenProjectModel model, Unit unitVar) {
      // The cast throws InvalidCastException for any other Msg case, so only
      // ShowUnalignedActivitiesDialog messages may be routed here.
      var dialogMsg = (DatasetManagement.Msg.ShowUnalignedActivitiesDialog)msg;
      var unalignedActivities = dialogMsg._unalignedActivities;
      var storedDataset = dialogMsg._storedDataset;
      var dataset = dialogMsg._dataset;
      var datasetName = dialogMsg._datasetName;
      var items = new List<SuperListBoxItem>();
      // Each key is a project index used for both projectInfos and schedules, and each value holds
      // indices into that project's schedule activity array.
      foreach (KeyValuePair<int, int[]> kvp in unalignedActivities) {
        var unalignedCount = kvp.Value.Length;

        // A project whose index array is empty gets no header row at all.
        if (unalignedCount == 0) continue;

        var projectInfo = dataset.projectInfos.rawArrayUnsafe[kvp.Key];
        // The fourth argument, templateId, is the row kind: 0 is the project header, 1 an
        // activity row, 2 the "more not shown" count; the other rows in this file follow the same
        // scheme.
        items.Add(new SuperListBoxItem(items.Count, new {L=unalignedCount,P=projectInfo.projectCode,N=projectInfo.projectName}, null, 0, false, false, false, false, false));

        var schedule = dataset.schedules.rawArrayUnsafe[kvp.Key];
        var i = 0;
        var activitiesShown = 0;
        var stringBuilder = new System.Text.StringBuilder();
        // At most 10 activities are listed per project; with 14 unaligned indices, the first 10
        // get rows and a remainder row carrying 4 follows. i and activitiesShown always advance
        // together here.
        while (i < kvp.Value.Length && activitiesShown < 10) {
          var index = kvp.Value[i];
          var activity = schedule.Activities.rawArrayUnsafe[index];
          // The same builder is reused for every activity, so it must be emptied before each one
          // or text from the previous row would leak in.
          stringBuilder.Clear();
          var actualStart = activity.ActualStart;
          // Only values that fall off the hour are listed: a start or finish whose Minute is
          // nonzero, and a remaining duration that is not a whole multiple of 60.
          if (actualStart.IsSome) {
            var startDateTime = actualStart.Value;
            if (startDateTime.Minute != 0) {
              stringBuilder.Append("act. start = ").Append(startDateTime.ToString());
            }
          }

          var actualFinish = activity.ActualFinish;
          if (actualFinish.IsSome) {
            var finishDateTime = actualFinish.Value;
            if (finishDateTime.Minute != 0) {
              // A separator is added only when earlier text exists, so the joined text never
              // starts with a comma.
              if (stringBuilder.Length > 0) stringBuilder.Append(", ");
              stringBuilder.Append("act. finish = ").Append(finishDateTime.ToString());
            }
          }

          // RemainingDuration is treated as minutes and shown as hours: a value of 90 gives 90 %
          // 60 = 30, so the entry is added, and 90 / 60.0 prints as 1.50 hrs, using the current
          // culture's number format.
          if (activity.RemainingDuration % 60 != 0) {
            if (stringBuilder.Length > 0) stringBuilder.Append(", ");
            stringBuilder.Append("rem. dur. = ").Append((activity.RemainingDuration / 60.0).ToString("N2")).Append(" hrs");
          }

          // AD holds the joined detail text, such as act. start = ..., rem. dur. = 1.50 hrs. It is
          // empty when none of the three checks matched.
          items.Add(new SuperListBoxItem(items.Count, new {C=activity.Code,N=activity.Name,AD=stringBuilder.ToString()}, null, 1, false, false, false, false, false));

          i = i + 1;
          activitiesShown = activitiesShown + 1;
        } // while

        // The remainder row's payload is a bare int, the number of unaligned activities not listed
        // for this project.
        if (activitiesShown < unalignedCount) {
          items.Add(new SuperListBoxItem(items.Count, unalignedCount - activitiesShown, null, 2, false, false, false, false, false));
        }
      } // for each unaligned activity collection

      // Loading stops and the progress message is cleared, and the dataset is parked in
      // LoadedDataset until the user confirms the dialog.
      return new Tuple<DatasetManagement.OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<DatasetManagement.Msg, Unit>, Unit>>>(
          new DatasetManagement.OpenProjectModel(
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
              FSharpValueOption<Tuple<DatasetManagement.StoredDataset, string, ScheduleCaching.LoadedDataset>>.NewValueSome(new Tuple<DatasetManagement.StoredDataset, string, ScheduleCaching.LoadedDataset>(storedDataset, datasetName, dataset)),
              FSharpValueOption<SuperListBoxItem[]>.NewValueSome(items.ToArray()),
              model.ConversionItems,
              model.XerCatalogVMOpt,
              model.XerCatalogEncodingIdx,
              model.ScheduleMergeVMOpt,
              model.ScheduleMergeEncodingIdx,
              model.LastEncodingIdx,
              model.DefaultEncodingIdx),
          FSharpList<FSharpFunc<FSharpFunc<DatasetManagement.Msg, Unit>, Unit>>.Empty);
    }

    /// <summary>
    /// Runs when the user accepts the unaligned-activities dialog. .Value is read without a check,
    /// so loadedDataset must hold a value; the handler that shows the dialog is what stores it.
    /// </summary>
    internal static Tuple<DatasetManagement.OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<DatasetManagement.Msg, Unit>, Unit>>> confirmUnalignedActivities(DatasetManagement.OpenProjectModel model, FSharpValueOption<Tuple<DatasetManagement.StoredDataset, string, ScheduleCaching.LoadedDataset>> loadedDataset, Unit unitVar) {
      var storedDataset = loadedDataset.Value.Item1;
      var dataset = loadedDataset.Value.Item3;
      // When any project has entries in dedicatedLoeCounts, the same stored dataset, name and
      // dataset are passed on to the RDA conversion dialog. Otherwise loading finishes by sending
      // DatasetLoaded as an external message.
      var msg = (dataset.dedicatedLoeCounts.Length > 0) ? DatasetManagement.Msg.NewShowRdaConversionDialog(storedDataset, loadedDataset.Value.Item2, dataset) : DatasetManagement.Msg.NewExternal(DatasetManagement.ExternalMsg.NewDatasetLoaded(storedDataset, loadedDataset.Value.Item2, dataset));
      // Only SnapshotItems is cleared, which closes the dialog. LoadedDataset stays set, and the
      // chosen message is dispatched through Cmd.OfFunc.result.
      return new Tuple<DatasetManagement.OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<DatasetManagement.Msg, Unit>, Unit>>>(
          new DatasetManagement.OpenProjectModel(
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
              FSharpValueOption<SuperListBoxItem[]>.ValueNone,
              model.ConversionItems,
              model.XerCatalogVMOpt,
              model.XerCatalogEncodingIdx,
              model.ScheduleMergeVMOpt,
              model.ScheduleMergeEncodingIdx,
              model.LastEncodingIdx,
              model.DefaultEncodingIdx),
          Elmish.Cmd.OfFunc.result<DatasetManagement.Msg>(msg));
    }

    /// <summary>
    /// Builds the RDA conversion dialog rows using the same header, activity and remainder scheme
    /// as the unaligned dialog. Each project listed in dedicatedLoeCounts gets one group.
    /// </summary>
    internal static Tuple<DatasetManagement.OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<DatasetManagement.Msg, Unit>, Unit>>> showRdaConversionDialog(DatasetManagement.Msg msg, DatasetManagement.OpenProjectModel model, Unit unitVar){
      var dialogMsg = (DatasetManagement.Msg.ShowRdaConversionDialog)msg;
      var storedDataset = dialogMsg._storedDataset;
      var dataset = dialogMsg._dataset;
      var datasetName = dialogMsg._datasetName;
      var items = new List<SuperListBoxItem>();
      // Each entry pairs a project index with the count of affected activities reported for that
      // project.
      foreach (var dedicatedLoeCount in dataset.dedicatedLoeCounts) {
        var projId = dedicatedLoeCount.Item1;
        var affectedCount = dedicatedLoeCount.Item2;
        var projectInfo = dataset.projectInfos.rawArrayUnsafe[projId];
        items.Add(new SuperListBoxItem(items.Count, new {L=affectedCount,P=projectInfo.projectCode,N=projectInfo.projectName}, null, 0, false, false, false, false, false));

        var schedule = dataset.schedules.rawArrayUnsafe[projId];
        var i = 0;
        var activitiesShown = 0;
        // No index list is given here, so the whole activity array is scanned and only
        // ProjectDedicatedLoe activities are listed. The scan stops after 10 matches or at the end
        // of the array.
        while (i < schedule.Activities.rawArrayUnsafe.Length && activitiesShown < 10) {
          var activity = schedule.Activities.rawArrayUnsafe[i];
          var activityType = activity.ActivityType;
          if (activityType == Drarotro.ActivityType.ProjectDedicatedLoe) {
            items.Add(new SuperListBoxItem(items.Count, new {C=activity.Code,N=activity.Name}, null, 1, false, false, false, false, false));
            activitiesShown = activitiesShown + 1;
          }

          i = i + 1;
        } // while

        // The remainder uses the reported count, not the number the scan found. A count of 25 with
        // 10 rows shown adds a row carrying 15.
        if (activitiesShown < affectedCount) {
          items.Add(new SuperListBoxItem(items.Count, affectedCount - activitiesShown, null, 2, false, false, false, false, false));
        }
      } // for each affected project

      // Busy state and progress message are cleared and the dataset is parked again in
      // LoadedDataset. The rows go into ConversionItems, and SnapshotItems is carried over.
      return new Tuple<DatasetManagement.OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<DatasetManagement.Msg, Unit>, Unit>>>(
          new DatasetManagement.OpenProjectModel(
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
              FSharpValueOption<Tuple<DatasetManagement.StoredDataset, string, ScheduleCaching.LoadedDataset>>.NewValueSome(new Tuple<DatasetManagement.StoredDataset, string, ScheduleCaching.LoadedDataset>(storedDataset, datasetName, dataset)),
              model.SnapshotItems,
              FSharpValueOption<SuperListBoxItem[]>.NewValueSome(items.ToArray()),
              model.XerCatalogVMOpt,
              model.XerCatalogEncodingIdx,
              model.ScheduleMergeVMOpt,
              model.ScheduleMergeEncodingIdx,
              model.LastEncodingIdx,
              model.DefaultEncodingIdx),
          FSharpList<FSharpFunc<FSharpFunc<DatasetManagement.Msg, Unit>, Unit>>.Empty);
    }

    /// <summary>
    /// Task.Run moves the file job onto a thread-pool thread so the UI thread stays free. Its pair
    /// result is read later as the output folder path and the number of files that failed.
    /// </summary>
    internal static System.Threading.Tasks.Task<Tuple<string, int>> runObfuscation(string[] files, string outputDir, Unit unitVar0){
      return System.Threading.Tasks.Task.Run(() => Da.DatasetObfuscation.obfuscate(files, outputDir));
    }

    /// <summary>
    /// Starts the background file job for the selected files and shows a progress message. If the
    /// output folder cannot be prepared, it tells the user and returns the model unchanged with no
    /// command.
    /// </summary>
    internal static Tuple<DatasetManagement.OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<DatasetManagement.Msg, Unit>, Unit>>> obfuscateDataset(Types.ApplicationContext appCtx, DatasetManagement.OpenProjectModel model, string[] files, Unit unitVar){
  Tuple<Da.DatasetManagement.OpenProjectModel, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Da.DatasetManagement.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>> result;
  try
    {
      // The output folder is created beside the first selected file, and every file's output goes
      // to that single folder wherever the other files live.
      var outputDir_parent = System.IO.Path.GetDirectoryName(files[0]);
      var outputDir_name = "SDA Obfuscated Files";
      var outputDir = System.IO.Path.Combine(outputDir_parent, outputDir_name);
      // CreateDirectory does nothing if the folder already exists. Any exception from building the
      // path or creating the folder is handled by the catch below.
      System.IO.Directory.CreateDirectory(outputDir);
      // Cmd.OfAsync.either wraps the task in a command. A result becomes the completed message
      // carrying the folder and the failed-file count, and a thrown exception becomes the failed
      // message. The null argument is the unit input passed to the task function.
      var obfuscateCmd = Elmish.Cmd.OfAsync.either<Unit, Tuple<string, int>, DatasetManagement.Msg>(
        FSharpFunc<Unit, FSharpAsync<Tuple<string, int>>>.FromConverter(_ => FSharpAsync.AwaitTask(DatasetManagement.runObfuscation(files, outputDir, null))),
        null,
        FSharpFunc<Tuple<string, int>, DatasetManagement.Msg>.FromConverter(obfuscationResult => DatasetManagement.Msg.NewObfuscateDatasetCompleted(obfuscationResult.Item1, obfuscationResult.Item2)),
        FSharpFunc<Exception, DatasetManagement.Msg>.FromConverter(ex => DatasetManagement.Msg.NewObfuscateDatasetFailed(ex)));
      // The progress text includes the number of files and the full output path.
      var obfuscatingMsg = $"Obfuscating {files.Length} file(s) to folder \"{outputDir}\"...";
      // Only BusyMessage changes in the model; IsBusy keeps its current value. The job starts only
      // when the Elmish runtime executes the returned command, after this update has returned.
      result = new Tuple<DatasetManagement.OpenProjectModel, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<DatasetManagement.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(
          new DatasetManagement.OpenProjectModel(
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
              Microsoft.FSharp.Core.FSharpOption<string>.Some(obfuscatingMsg),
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
              model.DefaultEncodingIdx),
          obfuscateCmd);
    }
  catch (Exception)
    {
      // The user sees the failure as a message, and no progress text is shown because the model
      // comes back unchanged.
      appCtx.Dialogs.showMessage("Could not access or create the obfuscation output folder in the parent folder of .xer file \"" + files[0] + "\".");
      result = new Tuple<DatasetManagement.OpenProjectModel, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<DatasetManagement.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(model, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<DatasetManagement.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty);
    }

  return result;
}

    /// <summary>
    /// Handles the completed message from the background job: it warns about failed files, opens
    /// the output folder and clears the busy state.
    /// </summary>
    internal static Tuple<Da.DatasetManagement.OpenProjectModel, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Da.DatasetManagement.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>> obfuscateDatasetCompleted(DatasetManagement.Msg msg, DatasetManagement.OpenProjectModel model, Microsoft.FSharp.Core.Unit unitVar){
  var completedMsg = (DatasetManagement.Msg.ObfuscateDatasetCompleted)msg;
  var outputDir = completedMsg._outputDir;
  var filesWithError = completedMsg._filesWithError;

  // The warning appears only when at least one file failed. It is modal, so the folder opens only
  // after the user dismisses it.
  if (filesWithError > 0) {
    MessageBox.Show($"{filesWithError} of the files could not be obfuscated; see obfuscation-log.txt in the output folder for details");
  }

  try
    {
      // The folder path is wrapped in quotes so a path containing spaces reaches explorer.exe as
      // one argument.
      var startInfo = new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + outputDir + "\"");
      startInfo.UseShellExecute = true;
      // Process.Start can return null when the shell hands the request to an existing process, so
      // disposal is guarded. The empty catch means a failure to open the folder has no effect on
      // the returned model.
      System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo);
      if (process != null) {
        process.Dispose();
      }
    }
  catch (Exception)
    {
    }

  // IsBusy is set to false and BusyMessage to null; every other field is carried over.
  return new Tuple<Da.DatasetManagement.OpenProjectModel, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Da.DatasetManagement.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(
      new DatasetManagement.OpenProjectModel(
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
          model.LoadedDataset,
          model.SnapshotItems,
          model.ConversionItems,
          model.XerCatalogVMOpt,
          model.XerCatalogEncodingIdx,
          model.ScheduleMergeVMOpt,
          model.ScheduleMergeEncodingIdx,
          model.LastEncodingIdx,
          model.DefaultEncodingIdx),
      Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Da.DatasetManagement.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>.Empty);
}

    internal static Tuple<DatasetManagement.OpenProjectModel, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<DatasetManagement.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>> operationCompletedOrCanceled(DatasetManagement.Msg msg, DatasetManagement.OpenProjectModel model, Microsoft.FSharp.Core.Unit unitVar){
      // The message carries an optional replacement model. F# represents None as null, so a None
      // payload fails the type pattern, falls to default and keeps the current model.
      var openProjectModelOpt = ((DatasetManagement.Msg.OperationCompletedOrCanceled)msg).item;
      switch (openProjectModelOpt) {
        case Microsoft.FSharp.Core.FSharpOption<DatasetManagement.OpenProjectModel> openProjectModelSome:
          var openProjectModel = openProjectModelSome.Value;
          // A replacement model without a progress message is adopted exactly as given, with no
          // command.
          if (openProjectModel.BusyMessage is not null) {
            // The replacement model clears IsBusy and the progress message, and also resets
            // IsLoadPending to false; that reset is what stops the LoadDataset
            // message sent below from being queued again when the next operation completes.
            var modelWithoutProgress = new DatasetManagement.OpenProjectModel(
                openProjectModel.DatabaseMetadata,
                openProjectModel.RootNodes,
                openProjectModel.InactiveIds,
                openProjectModel.RdaConversionTimes,
                openProjectModel.ShouldAlignActivities,
                openProjectModel.StorageErrors,
                openProjectModel.DataErrors,
                openProjectModel.IsNameEdited,
                openProjectModel.AnalysisSetName,
                false,
                false,
                null,
                openProjectModel.ValidationResults,
                openProjectModel.StoredDatasets,
                openProjectModel.SelectedStoredDatasetIdx,
                openProjectModel.RecentDatasetsView,
                openProjectModel.StoredDatasetsView,
                openProjectModel.LoadedDataset,
                openProjectModel.SnapshotItems,
                openProjectModel.ConversionItems,
                openProjectModel.XerCatalogVMOpt,
                openProjectModel.XerCatalogEncodingIdx,
                openProjectModel.ScheduleMergeVMOpt,
                openProjectModel.ScheduleMergeEncodingIdx,
                openProjectModel.LastEncodingIdx,
                openProjectModel.DefaultEncodingIdx);
            // A load that was requested while the operation ran is started now by dispatching
            // LoadDataset.
            if (openProjectModel.IsLoadPending) {
              return new Tuple<DatasetManagement.OpenProjectModel, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<DatasetManagement.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(modelWithoutProgress, Elmish.Cmd.OfFunc.result<DatasetManagement.Msg>(DatasetManagement.Msg.LoadDataset));
            } else {
              return new Tuple<DatasetManagement.OpenProjectModel, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<DatasetManagement.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(modelWithoutProgress, FSharpList<FSharpFunc<FSharpFunc<DatasetManagement.Msg, Unit>, Unit>>.Empty);
            }
          } else {
            return new Tuple<DatasetManagement.OpenProjectModel, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<DatasetManagement.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(openProjectModel, FSharpList<FSharpFunc<FSharpFunc<DatasetManagement.Msg, Unit>, Unit>>.Empty);
          }
        default:
          return new Tuple<DatasetManagement.OpenProjectModel, Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<DatasetManagement.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>>(model, FSharpList<FSharpFunc<FSharpFunc<DatasetManagement.Msg, Unit>, Unit>>.Empty);
      }
    }

  } // class
} // namespace
