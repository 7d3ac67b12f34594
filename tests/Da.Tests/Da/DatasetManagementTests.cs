/*
 * Drives the dataset screen's model functions directly on a temporary tree of demo XER files and
 * checks the tree built from it, its statistics, which nodes are active, stored analysis sets,
 * files reread after a change, file watching, and copies of the files written under other names.
 * The model functions return new models and leave their input as it was, so each test passes the
 * returned model into its next call. A command is an F# list of functions that take a dispatch
 * function. dispatched runs them with a dispatch that collects the messages; tests whose commands
 * answer later collect through a BlockingCollection or a TaskCompletionSource with a time limit.
 * The constructor builds the tree anew for each test, and Dispose clears the SQLite pools before
 * deleting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Da.Shared;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Xunit;
using static Da.DatasetManagement;

namespace Da.Tests.Da
{
    /// <summary>
    /// The dataset screen through the functions its update hands the work to, on copies of the
    /// demo XER files: a folder "set" with the 8 and 15 Jan snapshots and a folder "sub" below it
    /// with the 22 Jan snapshot and a file that cannot be read.
    /// </summary>
    public sealed class DatasetManagementTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "da-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The root folder of the analysis set that most tests add.
        /// </summary>
        private readonly string set;
        private readonly Types.ApplicationContext appCtx;

        public DatasetManagementTests()
        {
            set = Path.Combine(folder, "set");
            // Creating sub also creates set.
            Directory.CreateDirectory(Path.Combine(set, "sub"));
            copy("demo-2024-01-08.xer", "demo-2024-01-08.xer");
            copy("demo-2024-01-15.xer", "demo-2024-01-15.xer");
            copy("demo-2024-01-22.xer", Path.Combine("sub", "demo-2024-01-22.xer"));
            copy("demo-broken-task.xer", Path.Combine("sub", "demo-broken-task.xer"));
            // A file that is not a schedule, so the tests can check that the tree leaves it out.
            File.WriteAllText(Path.Combine(set, "sub", "notes.txt"), "not a schedule");
            appCtx = LoadDatasetTests.context(folder);
        }

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        private void copy(string dataName, string name)
        {
            File.Copy(LoadDatasetTests.dataFile(dataName), Path.Combine(set, name));
        }

        /// <summary>
        /// Blocks until the async work ends, with no timeout and no cancellation token.
        /// </summary>
        private static T run<T>(FSharpAsync<T> work) => FSharpAsync.RunSynchronously(work, null, null);

        /// <summary>The messages that the commands dispatch.</summary>
        private static List<Msg> dispatched(FSharpList<FSharpFunc<FSharpFunc<Msg, Unit>, Unit>> cmd)
        {
            // Only messages dispatched before Invoke returns are collected here.
            var messages = new List<Msg>();
            foreach (FSharpFunc<FSharpFunc<Msg, Unit>, Unit> sub in cmd)
            {
                sub.Invoke(FuncConvert.FromAction<Msg>(messages.Add));
            }
            return messages;
        }

        private OpenProjectModel addSet()
        {
            return run(addPaths(emptyOpenProjectModel(appCtx.Configuration), new[] { (set, PathType.Unknown) }));
        }

        /// <summary>
        /// Single throws when no file, or more than one, has the label.
        /// </summary>
        private static OpenedXerFile file(IOpenedDatasetNode[] nodes, string label) =>
            nodes.OfType<OpenedXerFile>().Single(f => f.label == label);

        /// <summary>Loads the included snapshots and stores the set, as LoadDataset and its answers do.</summary>
        private Tuple<OpenProjectModel, Msg> loadAndStore(OpenProjectModel model)
        {
            // Result blocks until the load's Task has finished.
            FSharpResult<ScheduleCaching.LoadedDataset, ScheduleCaching.LoadFailureInfo> loaded = ScheduleCaching.loadDataset(appCtx, getSnapshotsToLoad(model)).Result;
            Assert.True(loaded.IsOk);
            var frozen = run(loadDatasetFrozenData(appCtx, model, loaded.ResultValue));
            // The frozen data goes to the handler as a success message, as the load's answer
            // would.
            var handled = handleLoadDatasetFrozenDataSucceeded(Msg.NewLoadDatasetFrozenDataSucceeded(frozen), model, null);
            // Storing must dispatch exactly one message, which is returned along with the new
            // model.
            return Tuple.Create(handled.Item1, Assert.Single(dispatched(handled.Item2)));
        }

        [Fact]
        public void AddingAFolder_BuildsTheTreeOfItsXerFilesWithTheirStatistics()
        {
            OpenProjectModel model = addSet();

            var root = Assert.IsType<OpenedFolder>(Assert.Single(model.RootNodes));
            Assert.Equal(set, root.label);
            // Files before folders; the text file is left out.
            Assert.Equal(new[] { "demo-2024-01-08.xer", "demo-2024-01-15.xer", "sub" },
                root.children.Select(n => n is OpenedFolder f ? f.label : ((OpenedXerFile)n).label));
            // Index 2 is sub, because files come before folders.
            var sub = (OpenedFolder)root.children[2];
            OpenedSnapshot first = Assert.Single(file(root.children, "demo-2024-01-08.xer").snapshots);
            Assert.Equal(("101", "DEMO", "Demo Bridge", new DateTime(2024, 1, 8, 8, 0, 0)),
                (first.projectInfo.projectId, first.projectInfo.projectCode, first.projectInfo.projectName, first.projectInfo.gyt));
            OpenedXerFile broken = file(sub.children, "demo-broken-task.xer");
            Assert.Empty(broken.snapshots);
            // StorageErrors is keyed by node id; Item1 is the message.
            Assert.Equal("Cannot read demo-broken-task.xer", model.StorageErrors[broken.id].Item1);

            NodeStats stats = model.ValidationResults;
            // The three readable snapshots are included and the broken file counts as one error.
            Assert.Equal((3, 1, "demo-2024-01"), (stats.includedSnapshotCount, stats.errorCount, stats.suggestedName));
            Assert.Empty(stats.duplicateDataDateIds);
            // sub is not removable while it still holds the readable third snapshot.
            Assert.Equal(new[] { root.id, broken.id }.OrderBy(id => id), stats.removableIds);
            // The set cannot be loaded while the file with an error is active.
            Assert.False(canLoad(model));
            // Without the file that cannot be read the set can be loaded.
            Assert.True(canLoad(setNodeIsActive(broken.id, false, model)));

            // A folder below the root that holds only that file can be removed with it.
            Directory.CreateDirectory(Path.Combine(folder, "lone", "only"));
            File.Copy(LoadDatasetTests.dataFile("demo-broken-task.xer"), Path.Combine(folder, "lone", "only", "demo-broken-task.xer"));
            model = run(addPaths(emptyOpenProjectModel(appCtx.Configuration), new[] { (Path.Combine(folder, "lone"), PathType.Unknown) }));
            var only = (OpenedFolder)((OpenedFolder)Assert.Single(model.RootNodes)).children.Single();
            Assert.Contains(only.id, model.ValidationResults.removableIds);
        }

        [Fact]
        public void AFileListsOnlyTheProjectsItExports()
        {
            // other-2024-01-15.xer holds DEMO and GONE only for its external relationships.
            OpenProjectModel model = run(addPaths(emptyOpenProjectModel(appCtx.Configuration), new[] { (LoadDatasetTests.dataFile("other-2024-01-15.xer"), PathType.File) }));

            // The file yields one snapshot, OTHER, and none for the projects it names only in its
            // relationships.
            Assert.Equal("OTHER", Assert.Single(Assert.IsType<OpenedXerFile>(Assert.Single(model.RootNodes)).snapshots).projectInfo.projectCode);
        }

        [Fact]
        public void ANewSet_IsLoadedThroughTheCheck_OnceTheFileThatCannotBeReadIsLeftOut()
        {
            OpenProjectModel model = addSet();
            // While the broken file is active, the check answers with a notice and does not load.
            Assert.IsType<Msg.Notice>(Assert.Single(dispatched(handleCheckDataset(model, null).Item2)));

            var sub = (OpenedFolder)((OpenedFolder)model.RootNodes[0]).children[2];
            model = setNodeIsActive(file(sub.children, "demo-broken-task.xer").id, false, model);
            // With the broken file inactive, the check dispatches LoadDataset.
            Assert.True(Assert.Single(dispatched(handleCheckDataset(model, null).Item2)).IsLoadDataset);

            // Storing a new set answers with an External message that wraps DatasetLoaded.
            var loaded = Assert.IsType<ExternalMsg.DatasetLoaded>(Assert.IsType<Msg.External>(loadAndStore(model).Item2).item);
            Assert.Equal("demo-2024-01", loaded._datasetName);
        }

        [Fact]
        public void IncludingAllSnapshots_TakesBackASnapshotLeftOut_ButNotAFile()
        {
            OpenProjectModel model = addSet();
            var root = (OpenedFolder)model.RootNodes[0];
            int broken = file(((OpenedFolder)root.children[2]).children, "demo-broken-task.xer").id;
            // The broken file is set inactive first, and then the first snapshot.
            model = setSnapshotIsActive(file(root.children, "demo-2024-01-08.xer").snapshots[0].id, false, setNodeIsActive(broken, false, model));

            // Setting all snapshots active brings back the snapshot, while the inactive file stays
            // inactive.
            OpenProjectModel all = setAllSnapshotsAreActive(true, model);

            // 2 included before and 3 after.
            Assert.Equal((2, 3), (model.ValidationResults.includedSnapshotCount, all.ValidationResults.includedSnapshotCount));
            Assert.Equal(new[] { broken }, all.InactiveIds);
        }

        [Fact]
        public void AddingAFileOfTheSetAgain_KeepsTheTreeAndItsIds()
        {
            OpenProjectModel model = addSet();
            var ids = new HashSet<int>();
            // Collects the ids of every node under the root.
            addNodeIds(ids, model.RootNodes[0]);

            // Adding a file that already lies under the set leaves a single root with the same
            // node ids.
            OpenProjectModel again = run(addPaths(model, new[] { (Path.Combine(set, "demo-2024-01-15.xer"), PathType.Unknown) }));

            var idsAgain = new HashSet<int>();
            addNodeIds(idsAgain, Assert.Single(again.RootNodes));
            Assert.Equal(ids, idsAgain);
        }

        [Fact]
        public void SnapshotsSharingADataDate_AreMarkedAsDuplicates()
        {
            // A second file with the same data date as the second snapshot.
            File.Copy(Path.Combine(set, "demo-2024-01-15.xer"), Path.Combine(set, "sub", "copy-2024-01-15.xer"));
            OpenProjectModel model = addSet();
            var root = (OpenedFolder)model.RootNodes[0];
            var sub = (OpenedFolder)root.children[2];

            int original = file(root.children, "demo-2024-01-15.xer").snapshots[0].id;
            int copied = file(sub.children, "copy-2024-01-15.xer").snapshots[0].id;
            Assert.Equal(new[] { original, copied }.OrderBy(id => id), model.ValidationResults.duplicateDataDateIds);
            // With the copy inactive no duplicate is reported, so only active snapshots are
            // compared.
            Assert.Empty(setSnapshotIsActive(copied, false, model).ValidationResults.duplicateDataDateIds);
        }

        [Fact]
        public void ExcludingASnapshot_ChangesTheStatisticsAndIsStoredWithTheOpenSet()
        {
            OpenProjectModel model = addSet();
            var root = (OpenedFolder)model.RootNodes[0];
            model = setNodeIsActive(file(((OpenedFolder)root.children[2]).children, "demo-broken-task.xer").id, false, model);
            // Storing the set also selects it, so its stored id can be read.
            model = loadAndStore(model).Item1;
            int id = model.StoredDatasets[model.SelectedStoredDatasetIdx.Value].Id;
            int snapshot = file(root.children, "demo-2024-01-15.xer").snapshots[0].id;

            OpenProjectModel excluded = setSnapshotIsActive(snapshot, false, model);
            // The save passes through a debouncer; waiting on its processing lets the write finish
            // before the database is read.
            saveDatasetIfNeeded(excluded);
            saveDatasetDebouncer.Processing.Wait();

            Assert.Equal((3, 2), (model.ValidationResults.includedSnapshotCount, excluded.ValidationResults.includedSnapshotCount));
            Assert.Equal("demo-2024-01", excluded.ValidationResults.suggestedName);
            // The stored row for the second snapshot's file is marked inactive.
            Assert.False(Database.readAnalysisSetSnapshots(appCtx.Configuration, id)
                .Single(s => s.Path == Path.Combine(set, "demo-2024-01-15.xer")).IsActive);
        }

        [Fact]
        public void AnAnalysisSet_IsSavedRenamedReopenedAndRemoved()
        {
            OpenProjectModel model = addSet();
            var sub = (OpenedFolder)((OpenedFolder)model.RootNodes[0]).children[2];
            model = setNodeIsActive(file(sub.children, "demo-broken-task.xer").id, false, model);
            model = loadAndStore(model).Item1;
            StoredDataset saved = Assert.Single(model.StoredDatasets);
            Assert.Equal("demo-2024-01", saved.Name);
            Assert.Equal(Tuple.Create(3, 3, 0), saved.Snapshots);

            // The stored set again with only its name changed to Bridge.
            var renamed = new StoredDataset(saved.Key, saved.Id, saved.Settings, saved.EncodingIdx, "Bridge", saved.Created, saved.LastLoad, saved.Snapshots, saved.Files);
            // Wait blocks until the rename has been written.
            saveStoredDataset(renamed, System.Threading.CancellationToken.None).Wait();

            // Value throws if no stored sets could be read.
            OpenProjectModel listed = run(tryLoadStoredDatasets(appCtx, emptyOpenProjectModel(appCtx.Configuration))).Value;
            Assert.Equal("Bridge", Assert.Single(listed.StoredDatasets).Name);
            // Opens the first stored set.
            OpenProjectModel reopened = run(tryOpenStoredDataset(listed, 0)).Value;
            Assert.Equal(("Bridge", 0), (reopened.AnalysisSetName, reopened.SelectedStoredDatasetIdx.Value));
            var root = Assert.IsType<OpenedFolder>(Assert.Single(reopened.RootNodes));
            Assert.Equal(set, root.path);
            // The file left out stays left out, so the set can be loaded as it was.
            Assert.Contains(file(((OpenedFolder)root.children[2]).children, "demo-broken-task.xer").id, reopened.InactiveIds);
            // The reopened set would load the same files as the set that was stored.
            Assert.Equal(getSnapshotsToLoad(model).Select(s => s.filePath), getSnapshotsToLoad(reopened).Select(s => s.filePath));

            // The removal yields 0 here.
            Assert.Equal(0, run(removeStoredDataset(appCtx, reopened, 0)));
            // Reading the list again into the older model, which still shows the set, now gives no
            // stored sets.
            Assert.Empty(run(tryLoadStoredDatasets(appCtx, listed)).Value.StoredDatasets);
        }

        [Fact]
        public void LoadingWithAnUnalignedActivity_RaisesTheDialog_AndConfirmingItEndsInDatasetLoaded()
        {
            // Design has 40.5 h to go: not whole hours.
            string path = Path.Combine(set, "demo-2024-01-08.xer");
            // The replace changes the file only if its text holds the row exactly in this form;
            // otherwise the file is unchanged and the dialog below is not raised.
            File.WriteAllText(path, File.ReadAllText(path).Replace("A1010\tDesign\t40\t40", "A1010\tDesign\t40.5\t40"));
            OpenProjectModel model = run(addPaths(emptyOpenProjectModel(appCtx.Configuration), new[] { (path, PathType.File) }));

            Tuple<OpenProjectModel, Msg> stored = loadAndStore(model);
            var show = Assert.IsType<Msg.ShowUnalignedActivitiesDialog>(stored.Item2);
            // For the first snapshot, activity index 1, the changed row, is reported as unaligned.
            Assert.Equal(new[] { 1 }, show._unalignedActivities[0]);

            // The dialog handler lists rows with template ids 0 and 1 and leaves the model not
            // busy.
            OpenProjectModel dialog = showUnalignedActivitiesDialog(show, stored.Item1, null).Item1;
            Assert.Equal(new[] { 0, 1 }, dialog.SnapshotItems.Value.Select(row => row.TemplateId));
            Assert.False(dialog.IsBusy);

            // Confirming dispatches a single DatasetLoaded message carrying the same dataset
            // object and the stored key that the dialog received.
            var confirmed = confirmUnalignedActivities(dialog, dialog.LoadedDataset, null);
            var external = Assert.IsType<Msg.External>(Assert.Single(dispatched(confirmed.Item2)));
            var loaded = Assert.IsType<ExternalMsg.DatasetLoaded>(external.item);
            Assert.Equal(("demo-2024-01-08", show._storedDataset.Key), (loaded._datasetName, loaded._storedDataset.Key));
            Assert.Same(show._dataset, loaded.item3);
        }

        [Fact]
        public void AFileChangedOnDisk_IsReadAgainKeepingItsIds()
        {
            OpenProjectModel model = addSet();
            string path = Path.Combine(set, "demo-2024-01-15.xer");
            OpenedSnapshot before = file(((OpenedFolder)model.RootNodes[0]).children, "demo-2024-01-15.xer").snapshots[0];
            // Moves the second snapshot's data date one day later.
            File.WriteAllText(path, File.ReadAllText(path).Replace("2024-01-08 08:00\t2024-01-15 08:00", "2024-01-08 08:00\t2024-01-16 08:00"));

            var arrived = new System.Collections.Concurrent.BlockingCollection<Msg>();
            // The reread answers from another thread, so the messages are collected in a
            // BlockingCollection and the test waits up to 10 seconds.
            foreach (FSharpFunc<FSharpFunc<Msg, Unit>, Unit> sub in handleFileChanged(Msg.NewFileChanged(path), model, null).Item2)
            {
                sub.Invoke(FuncConvert.FromAction<Msg>(arrived.Add));
            }
            Assert.True(arrived.TryTake(out Msg msg, TimeSpan.FromSeconds(10)));

            // The refreshed snapshot keeps its id and carries the new data date.
            OpenProjectModel refreshed = Assert.IsType<Msg.OperationCompletedOrCanceled>(msg).item.Value;
            OpenedSnapshot after = file(((OpenedFolder)refreshed.RootNodes[0]).children, "demo-2024-01-15.xer").snapshots[0];
            Assert.Equal((before.id, new DateTime(2024, 1, 16, 8, 0, 0)), (after.id, after.projectInfo.gyt));
        }

        [Fact]
        public void TheTreesFilesWrittenOnDisk_AreSentAsFileChanged_UntilTheyLeaveTheTree()
        {
            OpenProjectModel model = addSet();
            string kept = Path.Combine(set, "demo-2024-01-15.xer");
            string dropped = Path.Combine(set, "sub", "demo-2024-01-22.xer");
            var arrived = new System.Collections.Concurrent.BlockingCollection<Msg>();
            var watch = new FileWatch(FuncConvert.FromAction<Msg>(arrived.Add), TimeSpan.FromMilliseconds(200));
            try
            {
                // Starts watching the files of the model's tree.
                watch.follow(FSharpValueOption<OpenProjectModel>.NewValueSome(model));
                File.AppendAllText(dropped, "\r\n");
                Assert.True(arrived.TryTake(out Msg msg, TimeSpan.FromSeconds(10)));
                Assert.Equal(dropped, Assert.IsType<Msg.FileChanged>(msg).item);

                IOpenedDatasetNode sub = ((OpenedFolder)model.RootNodes[0]).children.OfType<OpenedFolder>().Single();
                // Following a model without sub stops reports for the files in sub.
                watch.follow(FSharpValueOption<OpenProjectModel>.NewValueSome(removeNode(sub.Id, model)));
                // Drains any messages still arriving from the first write until a second passes
                // with none.
                while (arrived.TryTake(out msg, TimeSpan.FromSeconds(1)))
                {
                }
                File.AppendAllText(dropped, "\r\n");
                File.AppendAllText(kept, "\r\n");
                var changed = new List<string>();
                // Waits up to 10 seconds for the first message and then one second for each
                // further one, stopping when none arrives.
                for (TimeSpan wait = TimeSpan.FromSeconds(10); arrived.TryTake(out msg, wait); wait = TimeSpan.FromSeconds(1))
                {
                    changed.Add(((Msg.FileChanged)msg).item);
                }
                // Only the file still in the tree is reported.
                Assert.Equal(new[] { kept }, changed);
            }
            finally
            {
                // Following no model stops the watch, so no events arrive after the test.
                watch.follow(FSharpValueOption<OpenProjectModel>.ValueNone);
            }
        }

        [Fact]
        public void AStoredSetOpened_StartsTheLoadAskedForWhileItOpened()
        {
            OpenProjectModel model = addSet();
            // A copy of the model with IsBusy false, IsLoadPending true and a busy message, as
            // when a load is asked for while a stored set is opening.
            var pending = new OpenProjectModel(model.DatabaseMetadata, model.RootNodes, model.InactiveIds, model.RdaConversionTimes, model.ShouldAlignActivities,
                model.StorageErrors, model.DataErrors, model.IsNameEdited, model.AnalysisSetName, false, true, FSharpOption<string>.Some("Opening dataset..."),
                model.ValidationResults, model.StoredDatasets, model.SelectedStoredDatasetIdx, model.RecentDatasetsView, model.StoredDatasetsView,
                model.LoadedDataset, model.SnapshotItems, model.ConversionItems, model.XerCatalogVMOpt, model.XerCatalogEncodingIdx,
                model.ScheduleMergeVMOpt, model.ScheduleMergeEncodingIdx, model.LastEncodingIdx, model.DefaultEncodingIdx);

            // The opened model arrives as the dialog's answer while the load is still pending.
            var opened = handleLoadDatasets(Msg.NewLoadDialogCompletedOrCanceled(FSharpOption<OpenProjectModel>.Some(model)), pending, null);

            Assert.Null(opened.Item1.BusyMessage);
            Assert.False(opened.Item1.IsLoadPending);
            // The pending load starts as a single LoadDataset message, and the pending flag and
            // busy message are cleared.
            Assert.True(Assert.Single(dispatched(opened.Item2)).IsLoadDataset);
        }

        [Fact]
        public void RemovingASnapshot_DropsItFromItsFile()
        {
            OpenProjectModel model = addSet();
            var root = (OpenedFolder)model.RootNodes[0];
            int snapshot = file(root.children, "demo-2024-01-08.xer").snapshots[0].id;

            // The snapshot is set inactive and then removed.
            OpenProjectModel removed = removeNode(snapshot, setSnapshotIsActive(snapshot, false, model));

            Assert.Empty(file(((OpenedFolder)removed.RootNodes[0]).children, "demo-2024-01-08.xer").snapshots);
            Assert.Equal(2, removed.ValidationResults.includedSnapshotCount);
            // The removed snapshot's id leaves InactiveIds too.
            Assert.Empty(removed.InactiveIds);
        }

        [Fact]
        public void TheCodePageChosen_ReadsTheNamesOfTheTreeAndOfTheLoadedSnapshots()
        {
            // The 8 Jan snapshot with Cyrillic names, written in Windows-1251.
            int cyrillic = Array.FindIndex(Types.encodings, e => e.Encoding.CodePage == 1251);
            string path = Path.Combine(folder, "most.xer");
            // Read as Windows-1252, given Cyrillic names and written as Windows-1251.
            string text = File.ReadAllText(LoadDatasetTests.dataFile("demo-2024-01-08.xer"), Types.encodings.First(e => e.Encoding.CodePage == 1252).Encoding);
            File.WriteAllText(path, text.Replace("Demo Bridge", "Мост").Replace("\tDesign\t", "\tПроект\t"), Types.encodings[cyrillic].Encoding);
            OpenProjectModel model = run(addPaths(emptyOpenProjectModel(appCtx.Configuration), new[] { (path, PathType.File) }));

            // The picker's UpdateAnalysisSetEncodingIdx: the code page becomes LastEncodingIdx and the files are read again.
            model = run(refreshAllFiles(new OpenProjectModel(model.DatabaseMetadata, model.RootNodes, model.InactiveIds, model.RdaConversionTimes, model.ShouldAlignActivities,
                model.StorageErrors, model.DataErrors, model.IsNameEdited, model.AnalysisSetName, model.IsBusy, model.IsLoadPending, model.BusyMessage,
                model.ValidationResults, model.StoredDatasets, model.SelectedStoredDatasetIdx, model.RecentDatasetsView, model.StoredDatasetsView,
                model.LoadedDataset, model.SnapshotItems, model.ConversionItems, model.XerCatalogVMOpt, model.XerCatalogEncodingIdx,
                model.ScheduleMergeVMOpt, model.ScheduleMergeEncodingIdx, cyrillic, model.DefaultEncodingIdx)));

            Assert.Equal("Мост", Assert.Single(Assert.IsType<OpenedXerFile>(Assert.Single(model.RootNodes)).snapshots).projectInfo.projectName);
            FSharpResult<ScheduleCaching.LoadedDataset, ScheduleCaching.LoadFailureInfo> loaded = ScheduleCaching.loadDataset(appCtx, getSnapshotsToLoad(model)).Result;
            // Activity index 1 is the renamed Design.
            Assert.Equal("Проект", loaded.ResultValue.schedules.rawArrayUnsafe[0].Activities.rawArrayUnsafe[1].Name);
        }

        [Fact]
        public void TheObfuscateButton_WritesTheIncludedFilesWithOtherNamesBesideTheFirst_AndLogsTheOneItCannotRead()
        {
            OpenProjectModel model = addSet();
            // The first file is set inactive, leaving the second and third snapshots and the
            // broken file active.
            model = setNodeIsActive(file(((OpenedFolder)model.RootNodes[0]).children, "demo-2024-01-08.xer").id, false, model);
            var answer = new System.Threading.Tasks.TaskCompletionSource<Msg>();
            // The command answers once and may do so from another thread; TrySetResult keeps the
            // first message.
            foreach (FSharpFunc<FSharpFunc<Msg, Unit>, Unit> sub in obfuscateDataset(appCtx, model, getActiveFilePaths(model), null).Item2)
            {
                sub.Invoke(FuncConvert.FromAction<Msg>(m => answer.TrySetResult(m)));
            }
            Assert.True(answer.Task.Wait(TimeSpan.FromMinutes(1)));

            var done = Assert.IsType<Msg.ObfuscateDatasetCompleted>(answer.Task.Result);
            // The output folder lies in set, beside the second snapshot, the first file included.
            string output = Path.Combine(set, "SDA Obfuscated Files");
            // One file with an error: the broken file, which stays active.
            Assert.Equal((output, 1), (done._outputDir, done._filesWithError));
            // Ordinal sorting gives a fixed order to compare.
            Assert.Equal(new[] { "demo-2024-01-15.xer", "demo-2024-01-22.xer", DatasetObfuscation.LogFileName }, Directory.GetFiles(output).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal));
            string text = File.ReadAllText(Path.Combine(output, "demo-2024-01-15.xer"));
            // None of these names from the source file is left in the copy.
            foreach (string original in new[] { "DEMO", "Demo Bridge", "Standard 5 Day", "6 Day", "A1010", "Design", "Review", "Build", "Finish" })
            {
                Assert.DoesNotContain(original, text);
            }
            // Reread with the same code page, the copy still holds one schedule with its five
            // relationships.
            var schedule = Assert.Single(Drarotro.Xer.XerSchedules.readSchedules(Drarotro.Xer.XerReader.read(Path.Combine(output, "demo-2024-01-15.xer"), Types.encodings[model.LastEncodingIdx].Encoding)));
            Assert.Equal(5, schedule.Relationships.Length);
            // The log names the file that could not be read.
            Assert.Contains("demo-broken-task.xer", File.ReadAllText(Path.Combine(output, DatasetObfuscation.LogFileName)));
        }
    }
}
