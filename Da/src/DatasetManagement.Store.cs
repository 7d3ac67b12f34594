/*
 * Keeps analysis sets in the database behind the Database calls and maps them to StoredDataset
 * rows for the dataset screen, rebuilding the immutable OpenProjectModel field by field whenever
 * something changes. emptyOpenProjectModel must run first: it records storeConfiguration, which
 * saveStoredDataset later writes through, and picks the code pages from the global settings.
 * Reading and opening stored sets go through zero-delay debouncers on pool threads, and their
 * results come back as a message that handleLoadDatasets applies. Tree edits are written back
 * through a keyed debouncer by saveDatasetIfNeeded, while a load stores the whole set with
 * loadDatasetFrozenData and also lists the activities whose times are not on whole hours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Da.Cs.Shared;
using Da.Shared;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Da
{
    /// <summary>The stored analysis sets of the dataset screen: reading, opening, saving and removing them.</summary>
    public static partial class DatasetManagement
    {
        /// <summary>
        /// Both save debouncers are built with a half-second delay; saveDatasetDebouncer is keyed
        /// by the stored set's id in saveDatasetIfNeeded.
        /// </summary>
        internal static readonly Debouncer saveStoredDatasetDebouncer = new Debouncer(TimeSpan.FromMilliseconds(500));
        internal static readonly Debouncer saveDatasetDebouncer = new Debouncer(TimeSpan.FromMilliseconds(500));
        /// <summary>
        /// The reading and opening debouncers have no delay and are always used with key 0, so a
        /// read and an open each share one key with every other call of their kind.
        /// </summary>
        internal static readonly Debouncer loadDatasetsDebouncer = new Debouncer(TimeSpan.Zero);
        internal static readonly Debouncer openStoredDatasetDebouncer = new Debouncer(TimeSpan.Zero);

        /// <summary>The store of the screen last opened, where saveStoredDataset writes.</summary>
        private static Types.Configuration storeConfiguration;

        /// <summary>The index in Types.encodings of the code page, or ifUnknown.</summary>
        private static int encodingIdxOf(int codePage, int ifUnknown)
        {
            // Takes the first entry whose CodePage matches; FindIndex gives -1 when none does,
            // which becomes ifUnknown.
            int idx = Array.FindIndex(Types.encodings, e => e.Encoding.CodePage == codePage);
            return idx >= 0 ? idx : ifUnknown;
        }

        /// <summary>
        /// A missing setting, text that is not an integer, or a code page absent from
        /// Types.encodings all give ifNone; for example a stored "abc" falls back to ifNone.
        /// </summary>
        private static int encodingIdxSetting(Types.Configuration configuration, string key, int ifNone)
        {
            FSharpOption<string> setting = Database.tryReadGlobalSetting(configuration, key);
            // An F# None option arrives in C# as null, hence the null test before reading Value.
            return setting != null && int.TryParse(setting.Value, out int codePage) ? encodingIdxOf(codePage, ifNone) : ifNone;
        }

        /// <summary>The screen as it opens: no tree, no stored sets yet, the code pages of the settings.</summary>
        public static OpenProjectModel emptyOpenProjectModel(Types.Configuration configuration)
        {
            // saveStoredDataset reads this field on every call, so it writes to the store of
            // whichever screen called this method last.
            storeConfiguration = configuration;
            // The fallbacks chain: each tool's setting falls back to the user default, and the
            // user default falls back to appDefaultEncodingIdx.
            int defaultEncodingIdx = encodingIdxSetting(configuration, UserDefaultEncodingCodePageSetting, appDefaultEncodingIdx);
            // Arguments are positional in the record's field order, as in the copies below; the
            // last two are LastEncodingIdx and DefaultEncodingIdx.
            return new OpenProjectModel(
                configuration,
                new IOpenedDatasetNode[0],
                SetModule.Empty<int>(),
                MapModule.Empty<int, DateTime>(),
                true,
                MapModule.Empty<int, Tuple<string, string>>(),
                MapModule.Empty<int, Tuple<string, string>>(),
                false,
                "",
                false,
                false,
                null,
                emptyValidationResults,
                new StoredDataset[0],
                null,
                new RecentDatasetsView(),
                new StoredDatasetsView(),
                FSharpValueOption<Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset>>.ValueNone,
                FSharpValueOption<Controls.SuperListBoxItem[]>.ValueNone,
                FSharpValueOption<Controls.SuperListBoxItem[]>.ValueNone,
                FSharpValueOption<XerCatalog.ExportXerCatalogVM>.ValueNone,
                encodingIdxSetting(configuration, XerCatalogEncodingCodePageSetting, defaultEncodingIdx),
                FSharpValueOption<ScheduleMergeVM>.ValueNone,
                encodingIdxSetting(configuration, ScheduleMergeEncodingCodePageSetting, defaultEncodingIdx),
                defaultEncodingIdx,
                defaultEncodingIdx);
        }

        /// <summary>
        /// Runs the work through the debouncer: None when it was cancelled or replaced by later
        /// work under the key before it ran.
        /// </summary>
        private static async Task<FSharpOption<T>> runThrough<T>(Debouncer debouncer, int key, Func<T> work)
        {
            // Stays null, that is None, unless the work ran and the token was still not cancelled
            // when it finished.
            FSharpOption<T> result = null;
            // The token goes to Task.Run too, so a run cancelled before it starts is never
            // executed.
            await debouncer.TryExecute(ct => Task.Run(() =>
            {
                // Once started, the work runs to the end even if cancellation comes midway; the
                // token only decides whether its value is kept.
                T value = work();
                if (!ct.IsCancellationRequested)
                {
                    result = FSharpOption<T>.Some(value);
                }
                // F# unit is represented as null in C#.
                return (Unit)null;
            }, ct), key).ConfigureAwait(false);
            return result;
        }

        /// <summary>(all, included, missing on disk) of the rows.</summary>
        private static Tuple<int, int, int> countRows<T>(T[] rows, Func<T, bool> isActive, Func<T, string> path)
        {
            // Included and missing are counted independently, so an inactive row whose path is
            // gone counts only as missing; for example three rows, two active, one path gone give
            // (3, 2, 1).
            int included = 0;
            int missing = 0;
            foreach (T row in rows)
            {
                included += isActive(row) ? 1 : 0;
                // Rows can be folders as well as files, so a path counts as present when either
                // exists.
                missing += File.Exists(path(row)) || Directory.Exists(path(row)) ? 0 : 1;
            }
            return Tuple.Create(rows.Length, included, missing);
        }

        /// <summary>
        /// An unknown code page maps to appDefaultEncodingIdx; snapshot counts are passed before
        /// file counts, the same order loadDatasetFrozenData uses.
        /// </summary>
        private static StoredDataset toStoredDataset(Database.AnalysisSet set, Database.AnalysisSetFile[] files, Database.AnalysisSetSnapshot[] snapshots)
        {
            return new StoredDataset(
                set.Key,
                set.Id,
                set.Settings,
                encodingIdxOf(set.EncodingCodePage, appDefaultEncodingIdx),
                set.Name,
                set.Created,
                set.LastLoad,
                countRows(snapshots, s => s.IsActive, s => s.Path),
                countRows(files, f => f.IsActive, f => f.Path));
        }

        /// <summary>
        /// The reverse of toStoredDataset: EncodingIdx must be a valid index into Types.encodings,
        /// as it is turned back into a code page.
        /// </summary>
        private static Database.AnalysisSet toAnalysisSet(StoredDataset storedDataset)
        {
            return new Database.AnalysisSet(storedDataset.Id, storedDataset.Key, storedDataset.Name, storedDataset.Settings,
                Types.encodings[storedDataset.EncodingIdx].Encoding.CodePage, storedDataset.Created, storedDataset.LastLoad);
        }

        /// <summary>The model with the stored analysis sets, most recently loaded first.</summary>
        internal static FSharpAsync<FSharpOption<OpenProjectModel>> tryLoadStoredDatasets(Types.ApplicationContext appCtx, OpenProjectModel model)
        {
            // Key 0 means every stored-set read shares one slot in loadDatasetsDebouncer.
            return FSharpAsync.AwaitTask(runThrough(loadDatasetsDebouncer, 0, () =>
            {
                // The worker reads from appCtx.Configuration, not from model.DatabaseMetadata.
                Types.Configuration configuration = appCtx.Configuration;
                Database.AnalysisSet[] sets = Database.readAnalysisSets(configuration);
                var storedDatasets = new StoredDataset[sets.Length];
                for (int i = 0; i < sets.Length; i++)
                {
                    // Each set costs two more reads, its files and its snapshots, which also feed
                    // the counts; the order of readAnalysisSets is kept, as nothing here sorts.
                    storedDatasets[i] = toStoredDataset(sets[i], Database.readAnalysisSetFiles(configuration, sets[i].Id), Database.readAnalysisSetSnapshots(configuration, sets[i].Id));
                }
                // Replaces StoredDatasets and clears SelectedStoredDatasetIdx, since an index from
                // before would point into the old array; every other field is copied from the
                // model captured when the call began.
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
                    model.DefaultEncodingIdx);
            }));
        }

        /// <summary>The model with nothing running: not busy, no busy message, no load waiting.</summary>
        internal static OpenProjectModel clearBusy(OpenProjectModel model)
        {
            // Only IsBusy, IsLoadPending and BusyMessage change; every other field is copied.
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
                false,
                false,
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
                model.DefaultEncodingIdx);
        }

        /// <summary>
        /// The stored sets were read, or a stored set was opened: the model from the message (the
        /// current one when that failed) with the lists shown and nothing running. A load asked for
        /// meanwhile (BeginFirstBatch) starts now.
        /// </summary>
        internal static Tuple<OpenProjectModel, FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>> handleLoadDatasets(Msg msg, OpenProjectModel model, Unit unitVar)
        {
            // The cast holds only for LoadDialogCompletedOrCanceled messages; any other Msg case
            // would throw InvalidCastException.
            FSharpOption<OpenProjectModel> loaded = ((Msg.LoadDialogCompletedOrCanceled)msg).item;
            // None, when the work was cancelled or replaced, leaves the current model as it is.
            OpenProjectModel next = loaded == null ? model : loaded.Value;
            if (loaded != null)
            {
                // The two list views are refreshed only when new data arrived.
                next.StoredDatasetsView.UpdateStoredDatasets(next.StoredDatasets);
                next.RecentDatasetsView.UpdateStoredDatasets(next.StoredDatasets);
            }
            // The loaded model copies IsLoadPending from the model captured when the work started,
            // so a load asked for afterwards is seen only on the current model; both are checked.
            // When nothing came back, clearBusy drops the pending flag and no load starts.
            bool loadNow = loaded != null && (model.IsLoadPending || next.IsLoadPending);
            // Cmd.OfFunc.result dispatches Msg.LoadDataset as a command.
            return Tuple.Create(
                clearBusy(next),
                loadNow ? Elmish.Cmd.OfFunc.result(Msg.LoadDataset) : FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>>.Empty);
        }

        /// <summary>
        /// The model with the stored set at the index open: its files and folders read again in its
        /// code page, with the choices stored for them.
        /// </summary>
        internal static FSharpAsync<FSharpOption<OpenProjectModel>> tryOpenStoredDataset(OpenProjectModel model, int index)
        {
            // Shares key 0 of its own debouncer with every other open.
            return FSharpAsync.AwaitTask(runThrough(openStoredDatasetDebouncer, 0, () => openStoredDatasetNow(model, index)));
        }

        /// <summary>
        /// Reads the set's rows with model.DatabaseMetadata, clears the current dataset, then marks
        /// the set selected with its stored name, IsNameEdited false, and LastEncodingIdx set to
        /// the set's code page on the model handed to addPathsNow.
        /// </summary>
        internal static OpenProjectModel openStoredDatasetNow(OpenProjectModel model, int index)
        {
            // index must be within StoredDatasets, or the array access throws.
            StoredDataset storedDataset = model.StoredDatasets[index];
            Database.AnalysisSetFile[] files = Database.readAnalysisSetFiles(model.DatabaseMetadata, storedDataset.Id);
            Database.AnalysisSetSnapshot[] snapshots = Database.readAnalysisSetSnapshots(model.DatabaseMetadata, storedDataset.Id);
            OpenProjectModel cleared = clearDataset(model);
            var opened = new OpenProjectModel(
                cleared.DatabaseMetadata,
                cleared.RootNodes,
                cleared.InactiveIds,
                cleared.RdaConversionTimes,
                cleared.ShouldAlignActivities,
                cleared.StorageErrors,
                cleared.DataErrors,
                false,
                storedDataset.Name,
                cleared.IsBusy,
                cleared.IsLoadPending,
                cleared.BusyMessage,
                cleared.ValidationResults,
                cleared.StoredDatasets,
                FSharpOption<int>.Some(index),
                cleared.RecentDatasetsView,
                cleared.StoredDatasetsView,
                cleared.LoadedDataset,
                cleared.SnapshotItems,
                cleared.ConversionItems,
                cleared.XerCatalogVMOpt,
                cleared.XerCatalogEncodingIdx,
                cleared.ScheduleMergeVMOpt,
                cleared.ScheduleMergeEncodingIdx,
                storedDataset.EncodingIdx,
                cleared.DefaultEncodingIdx);
            // The paths added to the set are those that no other stored folder holds.
            var roots = new List<(string, PathType)>();
            // A stored path for which isUnder holds against some other stored path is skipped; the
            // inequality keeps a path from being tested against itself.
            foreach (Database.AnalysisSetFile file in files)
            {
                if (!Array.Exists(files, other => other.Path != file.Path && isUnder(file.Path, other.Path)))
                {
                    roots.Add((file.Path, PathType.Unknown));
                }
            }
            // The node ids used below exist only after addPathsNow has built the tree.
            opened = addPathsNow(opened, roots.ToArray());
            // Ordinal comparison: a stored path differing from the tree's path only in letter case
            // finds no node, so its inactive state is not restored.
            var nodeIds = new Dictionary<string, int>(StringComparer.Ordinal);
            // Snapshots are keyed by their .xer path and project id; Tuple compares by value.
            var snapshotIds = new Dictionary<Tuple<string, string>, int>();
            forEachNode(opened.RootNodes, node =>
            {
                // A later node with the same path overwrites the earlier id.
                nodeIds[nodePath(node)] = node.Id;
                if (node is OpenedXerFile xerFile)
                {
                    foreach (OpenedSnapshot snapshot in xerFile.snapshots)
                    {
                        snapshotIds[Tuple.Create(xerFile.path, snapshot.projectInfo.projectId)] = snapshot.id;
                    }
                }
            });
            // F# sets and maps are immutable: Add returns a new collection, so the locals are
            // reassigned on each change.
            FSharpSet<int> inactiveIds = opened.InactiveIds;
            FSharpMap<int, DateTime> rdaConversionTimes = opened.RdaConversionTimes;
            foreach (Database.AnalysisSetFile file in files)
            {
                // Rows whose path is not found among the tree's nodes are skipped.
                if (!file.IsActive && nodeIds.TryGetValue(file.Path, out int id))
                {
                    inactiveIds = inactiveIds.Add(id);
                }
            }
            foreach (Database.AnalysisSetSnapshot snapshot in snapshots)
            {
                // A stored snapshot restores its inactive state and RDA conversion time only when
                // the rebuilt tree still holds that project in that .xer file.
                if (snapshotIds.TryGetValue(Tuple.Create(snapshot.Path, snapshot.ProjectId), out int id))
                {
                    if (!snapshot.IsActive)
                    {
                        inactiveIds = inactiveIds.Add(id);
                    }
                    if (snapshot.RdaConversionTime.IsSome)
                    {
                        rdaConversionTimes = rdaConversionTimes.Add(id, snapshot.RdaConversionTime.Value);
                    }
                }
            }
            // updateTree receives the tree unchanged together with the restored choices.
            return updateTree(opened, opened.RootNodes, inactiveIds, rdaConversionTimes, opened.StorageErrors, opened.DataErrors);
        }

        /// <summary>Removes the stored set at the index from the store; gives the index.</summary>
        internal static FSharpAsync<int> removeStoredDataset(Types.ApplicationContext appCtx, OpenProjectModel model, int index)
        {
            // The id is read on the calling thread, from the array at call time; the index is what
            // the task returns.
            int id = model.StoredDatasets[index].Id;
            return FSharpAsync.AwaitTask(Task.Run(() =>
            {
                Database.removeAnalysisSet(appCtx.Configuration, id);
                return index;
            }));
        }

        /// <summary>Writes the stored set's name, code page and dates.</summary>
        internal static Task<Unit> saveStoredDataset(StoredDataset storedDataset, CancellationToken cancellationToken)
        {
            // Copied to a local before Task.Run, so the worker writes to the store set when the
            // call was made even if emptyOpenProjectModel runs again meanwhile.
            Types.Configuration configuration = storeConfiguration;
            return Task.Run(() =>
            {
                // toAnalysisSet carries the stored set's Id and maps its EncodingIdx back to a
                // code page.
                Database.saveAnalysisSet(configuration, toAnalysisSet(storedDataset));
                return (Unit)null;
            }, cancellationToken);
        }

        /// <summary>The files, folders and snapshots of the tree, as the store keeps them.</summary>
        private static Tuple<Database.AnalysisSetFile[], Database.AnalysisSetSnapshot[]> getStoredContents(OpenProjectModel model)
        {
            // Every node, folder or file, yields a file row; .xer files also yield one snapshot
            // row per project. This is the layout openStoredDatasetNow reads back.
            var files = new List<Database.AnalysisSetFile>();
            var snapshots = new List<Database.AnalysisSetSnapshot>();
            forEachNode(model.RootNodes, node =>
            {
                files.Add(new Database.AnalysisSetFile(nodePath(node), !model.InactiveIds.Contains(node.Id)));
                if (node is OpenedXerFile xerFile)
                {
                    foreach (OpenedSnapshot snapshot in xerFile.snapshots)
                    {
                        // TryFind gives null for None, turned here into the ValueOption the store
                        // row takes.
                        FSharpOption<DateTime> converted = model.RdaConversionTimes.TryFind(snapshot.id);
                        snapshots.Add(new Database.AnalysisSetSnapshot(xerFile.path, snapshot.projectInfo.projectId, !model.InactiveIds.Contains(snapshot.id),
                            converted == null ? FSharpValueOption<DateTime>.ValueNone : FSharpValueOption<DateTime>.NewValueSome(converted.Value)));
                    }
                }
            });
            return Tuple.Create(files.ToArray(), snapshots.ToArray());
        }

        /// <summary>With a stored set open, writes the tree and its choices to it (after a short delay).</summary>
        internal static void saveDatasetIfNeeded(OpenProjectModel model)
        {
            // With no stored set open nothing is written; new sets are stored by
            // loadDatasetFrozenData.
            if (model.SelectedStoredDatasetIdx == null)
            {
                return;
            }
            // The id and the rows are taken now, on the calling thread, so later model changes do
            // not alter this save.
            int id = model.StoredDatasets[model.SelectedStoredDatasetIdx.Value].Id;
            Tuple<Database.AnalysisSetFile[], Database.AnalysisSetSnapshot[]> contents = getStoredContents(model);
            Types.Configuration configuration = model.DatabaseMetadata;
            // Keyed by the set's id, so saves of different sets use separate keys; the returned
            // task is not awaited and the method returns at once.
            saveDatasetDebouncer.TryExecute(ct => Task.Run(() =>
            {
                Database.saveAnalysisSetContents(configuration, id, contents.Item1, contents.Item2);
                return (Unit)null;
            }, ct), id);
        }

        /// <summary>
        /// Stores the loaded set (a new one when none is open), with the tree and its choices and
        /// this load's time, and finds the activities whose actual dates are off the hour or whose
        /// remaining duration is not whole hours: activity indexes by snapshot index.
        /// </summary>
        internal static FSharpAsync<Tuple<StoredDataset, string, ScheduleCaching.LoadedDataset, Dictionary<int, int[]>>> loadDatasetFrozenData(Types.ApplicationContext appCtx, OpenProjectModel model, ScheduleCaching.LoadedDataset loadedDataset)
        {
            return FSharpAsync.AwaitTask(Task.Run(() =>
            {
                Types.Configuration configuration = appCtx.Configuration;
                // Name falls back from the edited name to the suggested one to "Analysis set"; for
                // example an empty AnalysisSetName and a suggested "Site A" give "Site A".
                string name = model.AnalysisSetName != "" ? model.AnalysisSetName : model.ValidationResults.suggestedName != "" ? model.ValidationResults.suggestedName : "Analysis set";
                DateTime now = DateTime.Now;
                // An open set keeps its key, settings and creation time; otherwise a new Guid,
                // empty settings and now are used.
                StoredDataset open = model.SelectedStoredDatasetIdx == null ? null : model.StoredDatasets[model.SelectedStoredDatasetIdx.Value];
                Guid key = open == null ? Guid.NewGuid() : open.Key;
                string settings = open == null ? "" : open.Settings;
                DateTime created = open == null ? now : open.Created;
                // The id argument is 0; the id that saveAnalysisSet returns is the one used for
                // the contents and the returned row. The code page comes from LastEncodingIdx.
                int id = Database.saveAnalysisSet(configuration, new Database.AnalysisSet(0, key, name, settings, Types.encodings[model.LastEncodingIdx].Encoding.CodePage, created, now));
                Tuple<Database.AnalysisSetFile[], Database.AnalysisSetSnapshot[]> contents = getStoredContents(model);
                Database.saveAnalysisSetContents(configuration, id, contents.Item1, contents.Item2);
                // Counts come from the rows just saved, with file existence checked at this
                // moment.
                var storedDataset = new StoredDataset(key, id, settings, model.LastEncodingIdx, name, created, now,
                    countRows(contents.Item2, s => s.IsActive, s => s.Path), countRows(contents.Item1, f => f.IsActive, f => f.Path));
                return Tuple.Create(storedDataset, name, loadedDataset, getUnalignedActivities(loadedDataset));
            }));
        }

        /// <summary>
        /// Keys are schedule indexes and values are activity positions in that schedule; a schedule
        /// with no flagged activity gets no entry at all.
        /// </summary>
        internal static Dictionary<int, int[]> getUnalignedActivities(ScheduleCaching.LoadedDataset loadedDataset)
        {
            var unaligned = new Dictionary<int, int[]>();
            ScheduleCaching.Schedule[] schedules = loadedDataset.schedules.rawArrayUnsafe;
            for (int s = 0; s < schedules.Length; s++)
            {
                var indexes = new List<int>();
                Drarotro.Activity[] activities = schedules[s].Activities.rawArrayUnsafe;
                for (int a = 0; a < activities.Length; a++)
                {
                    Drarotro.Activity activity = activities[a];
                    // Only the minute of the actual dates is tested, so 08:00:30 counts as
                    // aligned; a RemainingDuration of 90 leaves 90 % 60 = 30 and is flagged, 120
                    // is not.
                    if ((activity.ActualStart.IsSome && activity.ActualStart.Value.Minute != 0)
                        || (activity.ActualFinish.IsSome && activity.ActualFinish.Value.Minute != 0)
                        || activity.RemainingDuration % 60 != 0)
                    {
                        indexes.Add(a);
                    }
                }
                if (indexes.Count > 0)
                {
                    unaligned.Add(s, indexes.ToArray());
                }
            }
            return unaligned;
        }
    }
}
