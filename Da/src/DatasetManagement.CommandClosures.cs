/*
 * Holds small function objects for dataset management: some start work (loading, storing, error
 * merging, processing files into an output directory) and others turn results or exceptions into
 * Msg values. A load goes through LoadDatasetTask, which runs LoadDatasetClosure on the thread
 * pool with no cancellation token. StoreDatasetAsync takes a LoadedDataset and yields the tuple
 * that StoreResultToMsg maps to one of three messages. Stateless mappers are shared through static
 * Instance fields, while the work classes keep their inputs in public fields that are read when
 * Invoke runs. The generic row closures take ((T, model), row) tuples and read only the model and
 * the snapshot or node, never T.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Da.Shared;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Da
{
    public static partial class DatasetManagement
    {
        internal sealed partial class LoadDatasetClosure
        {
            /// <summary>
            /// Calls the loader synchronously on the current thread with CancellationToken.None, so
            /// a load started here cannot be cancelled through this path. Success and failure both
            /// come back as a Result value; any exception the loader throws is not caught and
            /// leaves Invoke as it is.
            /// </summary>
            internal FSharpResult<ScheduleCaching.LoadedDataset, ScheduleCaching.LoadFailureInfo> Invoke()
            {
                return DelayCalculation.loadDataset(appCtx, CancellationToken.None, snapshotsToLoad);
            }
        }


        /// <summary>
        /// Wraps a load as an FSharpFunc from Unit to Task, so a function value with no real
        /// arguments can start it.
        /// </summary>
        [Serializable]
        internal sealed class LoadDatasetTask : FSharpFunc<Unit, Task<FSharpResult<ScheduleCaching.LoadedDataset, ScheduleCaching.LoadFailureInfo>>>
        {
            /// <summary>
            /// Stores both arguments as given; the snapshot array is kept by reference, so changes
            /// made to it before Invoke runs are seen by the load.
            /// </summary>
            [DebuggerNonUserCode]
            internal LoadDatasetTask(Types.ApplicationContext appCtx, ScheduleCaching.SnapshotToLoad[] snapshotsToLoad)
            {
                this.appCtx = appCtx;
                this.snapshotsToLoad = snapshotsToLoad;
            }

            /// <summary>
            /// The Unit argument is ignored. Each call builds a fresh LoadDatasetClosure from the
            /// current field values and queues it with Task.Run, so the task is already scheduled
            /// when it is returned, and a second call starts a second, independent load.
            /// </summary>
            public override Task<FSharpResult<ScheduleCaching.LoadedDataset, ScheduleCaching.LoadFailureInfo>> Invoke(Unit x)
            {
                return Task.Run(
                    new Func<FSharpResult<ScheduleCaching.LoadedDataset, ScheduleCaching.LoadFailureInfo>>(
                        new LoadDatasetClosure(appCtx, snapshotsToLoad).Invoke));
            }

            /// <summary>
            /// Public and mutable; Invoke reads it at call time, not at construction, so
            /// reassigning it changes later loads.
            /// </summary>
            public Types.ApplicationContext appCtx;

            public ScheduleCaching.SnapshotToLoad[] snapshotsToLoad;
        }

        [Serializable]
        internal sealed class SnapshotIdOf : FSharpFunc<OpenedSnapshot, int>
        {
            public override int Invoke(OpenedSnapshot snapshot)
            {
                return snapshot.id;
            }

            /// <summary>
            /// Holds no state, so one shared instance serves every caller.
            /// </summary>
            internal static readonly SnapshotIdOf Instance = new SnapshotIdOf();
        }

        [Serializable]
        internal sealed class HasUnalignedActivities : FSharpFunc<KeyValuePair<int, int[]>, bool>
        {
            /// <summary>
            /// Value must not be null, because Length is read without a check.
            /// </summary>
            public override bool Invoke(KeyValuePair<int, int[]> snapshotActivities)
            {
                // A snapshot whose activity array is empty does not count; only a non-empty array
                // sends the load to the unaligned activities dialog.
                return snapshotActivities.Value.Length > 0;
            }

            internal static readonly HasUnalignedActivities Instance = new HasUnalignedActivities();
        }

        /// <summary>
        /// Together with LoadFailedToMsg and LoadErrorToMsg, this covers the three ways a load task
        /// can end: an Ok value, an Error value and a thrown exception.
        /// </summary>
        [Serializable]
        internal sealed class LoadSucceededToMsg : FSharpFunc<ScheduleCaching.LoadedDataset, Msg>
        {
            public override Msg Invoke(ScheduleCaching.LoadedDataset Item)
            {
                return Msg.NewLoadDatasetSucceeded(Item);
            }

            internal static readonly LoadSucceededToMsg Instance = new LoadSucceededToMsg();
        }

        [Serializable]
        internal sealed class LoadFailedToMsg : FSharpFunc<ScheduleCaching.LoadFailureInfo, Msg>
        {
            public override Msg Invoke(ScheduleCaching.LoadFailureInfo Item)
            {
                return Msg.NewLoadDatasetFailed(Item);
            }

            internal static readonly LoadFailedToMsg Instance = new LoadFailedToMsg();
        }

        [Serializable]
        internal sealed class LoadErrorToMsg : FSharpFunc<Exception, Msg>
        {
            public override Msg Invoke(Exception exn)
            {
                return Msg.NewExternal(ExternalMsg.NewErrorOccurred(exn));
            }

            internal static readonly LoadErrorToMsg Instance = new LoadErrorToMsg();
        }

        [Serializable]
        internal sealed class StoreResultToMsg : FSharpFunc<Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset, Dictionary<int, int[]>>, Msg>
        {
            /// <summary>
            /// Example: unalignedActivities {3: [], 8: [41, 42]} makes Exists true and gives
            /// ShowUnalignedActivitiesDialog. {3: []} with a dedicatedLoeCounts of length 2 gives
            /// ShowRdaConversionDialog. An empty dictionary with an empty dedicatedLoeCounts gives
            /// External DatasetLoaded, carrying the stored dataset and name unchanged.
            /// </summary>
            public override Msg Invoke(Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset, Dictionary<int, int[]>> tupledArg)
            {
                StoredDataset storedDataset = tupledArg.Item1;
                string datasetName = tupledArg.Item2;
                ScheduleCaching.LoadedDataset loadedDataset = tupledArg.Item3;
                Dictionary<int, int[]> unalignedActivities = tupledArg.Item4;

                // Unaligned activities are checked first: if any snapshot has unaligned activities,
                // that dialog wins even when the dataset also has entries in dedicatedLoeCounts. The conversion
                // dialog is offered only when nothing needs aligning, and the dataset is reported
                // as loaded only when both checks come back empty.
                return SeqModule.Exists(HasUnalignedActivities.Instance, unalignedActivities)
                    ? Msg.NewShowUnalignedActivitiesDialog(storedDataset, datasetName, loadedDataset, unalignedActivities)
                    : loadedDataset.dedicatedLoeCounts.Length > 0
                        ? Msg.NewShowRdaConversionDialog(storedDataset, datasetName, loadedDataset)
                        : Msg.NewExternal(ExternalMsg.NewDatasetLoaded(storedDataset, datasetName, loadedDataset));
            }

            internal static readonly StoreResultToMsg Instance = new StoreResultToMsg();
        }

        [Serializable]
        internal sealed class StoreDatasetAsync : FSharpFunc<Unit, FSharpAsync<Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset, Dictionary<int, int[]>>>>
        {
            [DebuggerNonUserCode]
            internal StoreDatasetAsync(Types.ApplicationContext appCtx, OpenProjectModel model, ScheduleCaching.LoadedDataset loadedDataset)
            {
                this.appCtx = appCtx;
                this.model = model;
                this.loadedDataset = loadedDataset;
            }

            /// <summary>
            /// The Unit argument is ignored and the fields are read when Invoke is called, so
            /// reassigning them after construction changes which model and dataset are stored. Each
            /// call asks loadDatasetFrozenData for a new async value.
            /// </summary>
            public override FSharpAsync<Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset, Dictionary<int, int[]>>> Invoke(Unit x)
            {
                // The async work is built from the context, model and loaded dataset.
                return loadDatasetFrozenData(appCtx, model, loadedDataset);
            }

            public Types.ApplicationContext appCtx;

            public OpenProjectModel model;

            public ScheduleCaching.LoadedDataset loadedDataset;
        }

        [Serializable]
        internal sealed class StoreErrorToMsg : FSharpFunc<Exception, Msg>
        {
            public override Msg Invoke(Exception exn)
            {
                return Msg.NewExternal(ExternalMsg.NewErrorOccurred(exn));
            }

            internal static readonly StoreErrorToMsg Instance = new StoreErrorToMsg();
        }

        [Serializable]
        internal sealed class MergeErrorsAsync : FSharpFunc<Unit, FSharpAsync<OpenProjectModel>>
        {
            [DebuggerNonUserCode]
            internal MergeErrorsAsync(OpenProjectModel model, ScheduleCaching.LoadFailureInfo loadFailureInfo)
            {
                this.model = model;
                this.loadFailureInfo = loadFailureInfo;
            }

            /// <summary>
            /// mergeDataErrors runs eagerly when Invoke is called, and Return only wraps the
            /// finished model. An exception from the merge therefore leaves Invoke directly instead
            /// of surfacing when the async is run.
            /// </summary>
            public override FSharpAsync<OpenProjectModel> Invoke(Unit x)
            {
                // Only errorsBySnapshotId from the failure info is merged into the model; the merged model is
                // then completed through OperationCompletedToMsg.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(
                    DatasetManagement.mergeDataErrors(loadFailureInfo.errorsBySnapshotId, model));
            }

            public OpenProjectModel model;

            public ScheduleCaching.LoadFailureInfo loadFailureInfo;
        }

        [Serializable]
        internal sealed class OperationCompletedToMsg : FSharpFunc<OpenProjectModel, Msg>
        {
            public override Msg Invoke(OpenProjectModel model)
            {
                // Every merged model is reported with the flag fixed to true; this mapper has no
                // path that passes false.
                return Msg.NewOperationCompleted(model, true);
            }

            internal static readonly OperationCompletedToMsg Instance = new OperationCompletedToMsg();
        }

        [Serializable]
        internal sealed class MergeErrorToMsg : FSharpFunc<Exception, Msg>
        {
            public override Msg Invoke(Exception exn)
            {
                return Msg.NewExternal(ExternalMsg.NewErrorOccurred(exn));
            }

            internal static readonly MergeErrorToMsg Instance = new MergeErrorToMsg();
        }

        [Serializable]
        internal sealed class SnapshotIdOfPair : FSharpFunc<ValueTuple<int, int>, int>
        {
            [DebuggerNonUserCode]
            internal SnapshotIdOfPair(ScheduleCaching.LoadedDataset loadedDataset)
            {
                this.loadedDataset = loadedDataset;
            }

            public override int Invoke(ValueTuple<int, int> indexPair)
            {
                // Only the first index of the pair is used. It indexes the raw array of snapshots
                // that were asked to load, so it must lie inside snapshotsToLoad or this throws; the second
                // index has no effect on the result.
                return loadedDataset.snapshotsToLoad.rawArrayUnsafe[indexPair.Item1].snapshotId;
            }

            public ScheduleCaching.LoadedDataset loadedDataset;
        }

        /// <summary>
        /// Turns a bool close request into exactly one dispatched Msg, using the dispatch function
        /// captured at construction.
        /// </summary>
        [Serializable]
        internal sealed class ExportXerCatalogDialogCloser
        {
            public ExportXerCatalogDialogCloser(FSharpFunc<Msg, Unit> dispatch)
            {
                this.dispatch = dispatch;
            }

            /// <summary>
            /// Example: Invoke(false) dispatches CloseSetUpXerCatalogExportDialog, and Invoke(true)
            /// dispatches CancelDialog instead.
            /// </summary>
            internal void Invoke(bool closeEntireDialog)
            {
                Msg msg = !closeEntireDialog ? Msg.CloseSetUpXerCatalogExportDialog : Msg.CancelDialog;
                dispatch.Invoke(msg);
            }

            public FSharpFunc<Msg, Unit> dispatch;
        }

        [Serializable]
        internal sealed class ScheduleMergeDialogCloser
        {
            public ScheduleMergeDialogCloser(FSharpFunc<Msg, Unit> dispatch)
            {
                this.dispatch = dispatch;
            }

            /// <summary>
            /// Same choice as the XER closer: false dispatches CloseScheduleMergeDialog and true
            /// dispatches CancelDialog, once per call and synchronously through dispatch.
            /// </summary>
            internal void Invoke(bool closeEntireDialog)
            {
                Msg msg = !closeEntireDialog ? Msg.CloseScheduleMergeDialog : Msg.CancelDialog;
                dispatch.Invoke(msg);
            }

            public FSharpFunc<Msg, Unit> dispatch;
        }

        [Serializable]
        internal sealed class ObfuscateFilesWork
        {
            public ObfuscateFilesWork(string[] files, string outputDir)
            {
                this.files = files;
                this.outputDir = outputDir;
            }

            internal Tuple<string, int> Invoke()
            {
                return new Tuple<string, int>(outputDir, DatasetObfuscation.obfuscate(files, outputDir).Item2);
            }

            public string[] files;

            public string outputDir;
        }

        [Serializable]
        internal sealed class ObfuscateFilesAsync : FSharpFunc<Unit, FSharpAsync<Tuple<string, int>>>
        {
            [DebuggerNonUserCode]
            internal ObfuscateFilesAsync(string[] files, string outputDir)
            {
                // The file array is kept by reference, not copied.
                this.files = files;
                this.outputDir = outputDir;
            }

            public override FSharpAsync<Tuple<string, int>> Invoke(Unit x)
            {
                // The work for these files and this output directory runs on a thread-pool thread.
                return FSharpAsync.AwaitTask(runObfuscation(files, outputDir, x));
            }

            public string[] files;

            public string outputDir;
        }

        [Serializable]
        internal sealed class ObfuscateCompletedToMsg : FSharpFunc<Tuple<string, int>, Msg>
        {
            public override Msg Invoke(Tuple<string, int> tupledArg)
            {
                return Msg.NewObfuscateDatasetCompleted(tupledArg.Item1, tupledArg.Item2);
            }

            internal static readonly ObfuscateCompletedToMsg Instance = new ObfuscateCompletedToMsg();
        }

        [Serializable]
        internal sealed class ObfuscateErrorToMsg : FSharpFunc<Exception, Msg>
        {
            public override Msg Invoke(Exception exn)
            {
                return Msg.NewExternal(ExternalMsg.NewErrorOccurred(exn));
            }

            internal static readonly ObfuscateErrorToMsg Instance = new ObfuscateErrorToMsg();
        }

        /// <summary>
        /// T is never read. Every row closure takes ((T, model), snapshot), and this one reads only
        /// the snapshot's id.
        /// </summary>
        [Serializable]
        internal sealed class SnapshotRowId<T> : FSharpFunc<Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot>, int>
        {
            public override int Invoke(Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot> tupledArg)
            {
                return tupledArg.Item2.id;
            }

            /// <summary>
            /// Because the field lives in a generic class, each closed type such as
            /// SnapshotRowId&lt;int&gt; gets its own single instance.
            /// </summary>
            internal static readonly SnapshotRowId<T> Instance = new SnapshotRowId<T>();
        }

        [Serializable]
        internal sealed class SnapshotRowIsRemovable<T> : FSharpFunc<Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot>, bool>
        {
            public override bool Invoke(Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot> tupledArg)
            {
                // A row counts as removable when its snapshot id appears in removableIds of the model's ValidationResults.
                return tupledArg.Item1.Item2.ValidationResults.removableIds.Contains(tupledArg.Item2.id);
            }

            internal static readonly SnapshotRowIsRemovable<T> Instance = new SnapshotRowIsRemovable<T>();
        }

        /// <summary>
        /// Reads InactiveIds from the model in the row, so the result follows whichever model the
        /// row was built with.
        /// </summary>
        [Serializable]
        internal sealed class SnapshotRowIsIncluded<T> : FSharpFunc<Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot>, bool>
        {
            public override bool Invoke(Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot> tupledArg)
            {
                // A row is only included when its id is absent from InactiveIds. An empty InactiveIds therefore
                // makes every row count as being included.
                return !tupledArg.Item1.Item2.InactiveIds.Contains(tupledArg.Item2.id);
            }

            internal static readonly SnapshotRowIsIncluded<T> Instance = new SnapshotRowIsIncluded<T>();
        }

        /// <summary>
        /// Uses the two-argument closure form, so callers can pass the flag and the row in a single
        /// Invoke call instead of through a partially applied function.
        /// </summary>
        [Serializable]
        internal sealed class SnapshotRowToActiveMsg<T> :
            OptimizedClosures.FSharpFunc<bool, Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot>, Msg>
        {
            /// <summary>
            /// Example: isIncluded false with a row for snapshot 4 gives SetSnapshotIsActive(4,
            /// false). The model in the row is ignored, and the flag passes through unchanged.
            /// </summary>
            public override Msg Invoke(bool isIncluded, Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot> tupledArg)
            {
                return Msg.NewSetSnapshotIsActive(tupledArg.Item2.id, isIncluded);
            }

            internal static readonly SnapshotRowToActiveMsg<T> Instance = new SnapshotRowToActiveMsg<T>();
        }

        [Serializable]
        internal sealed class SnapshotRowIsDuplicate<T> : FSharpFunc<Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot>, bool>
        {
            public override bool Invoke(Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot> tupledArg)
            {
                // A row counts as duplicate when its snapshot id appears in duplicateDataDateIds of the model's ValidationResults.
                return tupledArg.Item1.Item2.ValidationResults.duplicateDataDateIds.Contains(tupledArg.Item2.id);
            }

            internal static readonly SnapshotRowIsDuplicate<T> Instance = new SnapshotRowIsDuplicate<T>();
        }

        [Serializable]
        internal sealed class SnapshotRowProjectInfo<T> : FSharpFunc<Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot>, Types.ProjectInfoSDA>
        {
            /// <summary>
            /// Returns the snapshot's own projectInfo with no lookup in the model.
            /// </summary>
            public override Types.ProjectInfoSDA Invoke(Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot> tupledArg)
            {
                return tupledArg.Item2.projectInfo;
            }

            internal static readonly SnapshotRowProjectInfo<T> Instance = new SnapshotRowProjectInfo<T>();
        }

        /// <summary>
        /// Reads only the model's two error maps and the snapshot id; the row's T value plays no
        /// part.
        /// </summary>
        [Serializable]
        internal sealed class SnapshotRowError<T> :
            FSharpFunc<Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot>, FSharpOption<string>>
        {
            public override FSharpOption<string> Invoke(Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot> tupledArg)
            {
                Tuple<T, OpenProjectModel> tuple = tupledArg.Item1;
                OpenedSnapshot openedSnapshot = tupledArg.Item2;
                OpenProjectModel model = tuple.Item2;
                // The entry from StorageErrors is preferred (orElse keeps its second argument when that
                // is Some) and the one from DataErrors is the fallback, as classifyNode also ranks them; with
                // neither present the row has no label and None (null) is returned.
                FSharpOption<Tuple<string, string>> storageError = model.StorageErrors.TryFind(openedSnapshot.id);
                FSharpOption<Tuple<string, string>> error = UtilFs.Option.orElse(model.DataErrors.TryFind(openedSnapshot.id), storageError);
                if (error != null)
                {
                    // Item1 is the first string of the chosen pair; SnapshotRowErrorDetail returns
                    // Item2 of that same pair.
                    return FSharpOption<string>.Some(error.Value.Item1);
                }
                // Reached only when neither map has an entry for this id.
                return null;
            }

            internal static readonly SnapshotRowError<T> Instance = new SnapshotRowError<T>();
        }

        [Serializable]
        internal sealed class SnapshotRowErrorDetail<T> :
            FSharpFunc<Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot>, FSharpOption<string>>
        {
            public override FSharpOption<string> Invoke(Tuple<Tuple<T, OpenProjectModel>, OpenedSnapshot> tupledArg)
            {
                Tuple<T, OpenProjectModel> tuple = tupledArg.Item1;
                OpenedSnapshot openedSnapshot = tupledArg.Item2;
                OpenProjectModel model = tuple.Item2;
                // Same lookup order as the first label: StorageErrors first, then DataErrors. Only the second
                // string of the pair is returned, so the two label columns always come from the
                // same entry.
                FSharpOption<Tuple<string, string>> storageError = model.StorageErrors.TryFind(openedSnapshot.id);
                FSharpOption<Tuple<string, string>> error = UtilFs.Option.orElse(model.DataErrors.TryFind(openedSnapshot.id), storageError);
                if (error != null)
                {
                    return FSharpOption<string>.Some(error.Value.Item2);
                }
                return null;
            }

            internal static readonly SnapshotRowErrorDetail<T> Instance = new SnapshotRowErrorDetail<T>();
        }

        [Serializable]
        internal sealed class NodeRowId<T> : FSharpFunc<Tuple<Tuple<T, OpenProjectModel>, IOpenedDatasetNode>, int>
        {
            /// <summary>
            /// Reads Id through the interface, so folders and snapshots both work without a type
            /// check.
            /// </summary>
            public override int Invoke(Tuple<Tuple<T, OpenProjectModel>, IOpenedDatasetNode> tupledArg)
            {
                return tupledArg.Item2.Id;
            }

            internal static readonly NodeRowId<T> Instance = new NodeRowId<T>();
        }

        [Serializable]
        internal sealed class NodeRowIsFolder<T> : FSharpFunc<Tuple<Tuple<T, OpenProjectModel>, IOpenedDatasetNode>, bool>
        {
            public override bool Invoke(Tuple<Tuple<T, OpenProjectModel>, IOpenedDatasetNode> tupledArg)
            {
                // Only an OpenedFolder counts as a folder. Any other IOpenedDatasetNode gives
                // false, and so does a null node, since the is test fails on null.
                return tupledArg.Item2 is OpenedFolder;
            }

            internal static readonly NodeRowIsFolder<T> Instance = new NodeRowIsFolder<T>();
        }

        [Serializable]
        internal sealed class NodeRowIsRemovable<T> : FSharpFunc<Tuple<Tuple<T, OpenProjectModel>, IOpenedDatasetNode>, bool>
        {
            public override bool Invoke(Tuple<Tuple<T, OpenProjectModel>, IOpenedDatasetNode> tupledArg)
            {
                // Folders and snapshots are checked against the same removableIds set by Id, so their ids
                // must not collide for this test to mean one node.
                return tupledArg.Item1.Item2.ValidationResults.removableIds.Contains(tupledArg.Item2.Id);
            }

            internal static readonly NodeRowIsRemovable<T> Instance = new NodeRowIsRemovable<T>();
        }

        [Serializable]
        internal sealed partial class NodeRowIsIncluded<T> : FSharpFunc<Tuple<Tuple<T, OpenProjectModel>, IOpenedDatasetNode>, bool>
        {
            /// <summary>
            /// Takes no arguments and stores nothing.
            /// </summary>
            [DebuggerNonUserCode]
            internal NodeRowIsIncluded()
            {
            }
        }
    }
}
