using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Da.Shared;
using Drarotro.Xer;
using Microsoft.Collections.Extensions;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Da
{
    /// <summary>The tree of the dataset screen: its folders, XER files and snapshots, and their statistics.</summary>
    public static partial class DatasetManagement
    {
        /// <summary>A copy of the array without the element at the index.</summary>
        internal static T[] removeAt<T>(int idx, T[] array)
        {
            return ArrayModule.RemoveAt(idx, array);
        }

        /// <summary>Adds the ids of the node, of the nodes below it and of their snapshots.</summary>
        internal static void addNodeIds(HashSet<int> ids, IOpenedDatasetNode node)
        {
            forEachNode(new[] { node }, below =>
            {
                ids.Add(below.Id);
                if (below is OpenedXerFile file)
                {
                    foreach (OpenedSnapshot snapshot in file.snapshots)
                    {
                        ids.Add(snapshot.id);
                    }
                }
            });
        }

        /// <summary>
        /// Calls the action for each node of the tree, a folder before what it holds; a node whose
        /// id is in skippedIds is passed over with all that is below it.
        /// </summary>
        private static void forEachNode(IOpenedDatasetNode[] nodes, FSharpSet<int> skippedIds, Action<IOpenedDatasetNode> action)
        {
            foreach (IOpenedDatasetNode node in nodes)
            {
                if (skippedIds.Contains(node.Id))
                {
                    continue;
                }
                action(node);
                if (node is OpenedFolder folder)
                {
                    forEachNode(folder.children, skippedIds, action);
                }
            }
        }

        /// <summary>Calls the action for each node of the tree, a folder before what it holds.</summary>
        private static void forEachNode(IOpenedDatasetNode[] nodes, Action<IOpenedDatasetNode> action)
        {
            forEachNode(nodes, SetModule.Empty<int>(), action);
        }

        /// <summary>The paths of the XER files of the tree, but those of the skipped nodes and below them.</summary>
        private static List<string> getFilePaths(IOpenedDatasetNode[] nodes, FSharpSet<int> skippedIds)
        {
            var paths = new List<string>();
            forEachNode(nodes, skippedIds, node =>
            {
                if (node is OpenedXerFile file)
                {
                    paths.Add(file.path);
                }
            });
            return paths;
        }

        private static int newNodeId()
        {
            int id = nextNodeId;
            nextNodeId = id + 1;
            return id;
        }

        /// <summary>
        /// The statistics of the tree: classifyNode classifies each root node and what is below it, and the
        /// included snapshots' data dates and names give the duplicates and the suggested name.
        /// </summary>
        internal static NodeStats getValidationResults(IOpenedDatasetNode[] rootNodes, FSharpSet<int> inactiveIds, FSharpMap<int, Tuple<string, string>> storageErrors, FSharpMap<int, Tuple<string, string>> dataErrors)
        {
            var activeIdsByDataDate = new MultiValueDictionary<DateTime, int>();
            var snapshotNames = new List<string>();
            var removableNodes = new List<int>();
            var numActiveSnapshots = new FSharpRef<int>(0);
            var numActiveNodesWithStorageErrors = new FSharpRef<int>(0);
            var numActiveSnapshotsWithDataErrors = new FSharpRef<int>(0);
            foreach (IOpenedDatasetNode node in rootNodes)
            {
                classifyNode(inactiveIds, storageErrors, dataErrors, activeIdsByDataDate, snapshotNames, removableNodes, numActiveSnapshots, numActiveNodesWithStorageErrors, numActiveSnapshotsWithDataErrors, true, node);
            }
            var duplicates = new List<int>();
            foreach (KeyValuePair<DateTime, IReadOnlyCollection<int>> sameDate in activeIdsByDataDate)
            {
                if (sameDate.Value.Count > 1)
                {
                    duplicates.AddRange(sameDate.Value);
                }
            }
            string name = snapshotNames.Count == 0 ? "" : longestCommonPrefix(snapshotNames, null).TrimEnd(' ', '-', '_', '.');
            return new NodeStats(
                numActiveSnapshots.contents,
                numActiveNodesWithStorageErrors.contents + numActiveSnapshotsWithDataErrors.contents,
                SetModule.OfSeq(duplicates),
                SetModule.OfSeq(removableNodes),
                name);
        }

        /// <summary>
        /// The model with the tree and its choices and errors; those of ids no longer in the tree
        /// are dropped, and the statistics are made again.
        /// </summary>
        internal static OpenProjectModel updateTree(OpenProjectModel model, IOpenedDatasetNode[] rootNodes, FSharpSet<int> inactiveIds, FSharpMap<int, DateTime> rdaConversionTimes, FSharpMap<int, Tuple<string, string>> storageErrors, FSharpMap<int, Tuple<string, string>> dataErrors)
        {
            var ids = new HashSet<int>();
            foreach (IOpenedDatasetNode node in rootNodes)
            {
                addNodeIds(ids, node);
            }
            inactiveIds = SetModule.Filter(FuncConvert.FromFunc<int, bool>(ids.Contains), inactiveIds);
            rdaConversionTimes = MapModule.Filter(FuncConvert.FromFunc<int, DateTime, bool>((id, _) => ids.Contains(id)), rdaConversionTimes);
            storageErrors = MapModule.Filter(FuncConvert.FromFunc<int, Tuple<string, string>, bool>((id, _) => ids.Contains(id)), storageErrors);
            dataErrors = MapModule.Filter(FuncConvert.FromFunc<int, Tuple<string, string>, bool>((id, _) => ids.Contains(id)), dataErrors);
            return new OpenProjectModel(
                model.DatabaseMetadata,
                rootNodes,
                inactiveIds,
                rdaConversionTimes,
                model.ShouldAlignActivities,
                storageErrors,
                dataErrors,
                model.IsNameEdited,
                model.AnalysisSetName,
                model.IsBusy,
                model.IsLoadPending,
                model.BusyMessage,
                getValidationResults(rootNodes, inactiveIds, storageErrors, dataErrors),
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

        private static readonly EnumerationOptions xerFilesOnly = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive };

        /// <summary>The XER files of the folder, not of the folders below it.</summary>
        internal static IEnumerable<string> xerFilesIn(string folder) => Directory.EnumerateFiles(folder, "*.xer", xerFilesOnly);

        /// <summary>
        /// Reads XER files into nodes of the tree in one code page. A node read again keeps its
        /// id, and so do the snapshots of its projects; what cannot be read is kept with an error.
        /// </summary>
        private sealed class TreeReader
        {
            private readonly Encoding encoding;
            private readonly Dictionary<string, IOpenedDatasetNode> existing;
            internal FSharpMap<int, Tuple<string, string>> storageErrors;
            internal FSharpMap<int, Tuple<string, string>> dataErrors;

            internal TreeReader(Encoding encoding, IOpenedDatasetNode[] existingNodes, FSharpMap<int, Tuple<string, string>> storageErrors, FSharpMap<int, Tuple<string, string>> dataErrors)
            {
                this.encoding = encoding;
                this.storageErrors = storageErrors;
                this.dataErrors = dataErrors;
                existing = new Dictionary<string, IOpenedDatasetNode>(StringComparer.Ordinal);
                forEachNode(existingNodes, node => existing[nodePath(node)] = node);
            }

            /// <summary>The file as it was read before, or read now.</summary>
            internal OpenedXerFile getFile(string path, string label)
            {
                return existing.TryGetValue(path, out IOpenedDatasetNode node) && node is OpenedXerFile file ? file : readFile(path, label);
            }

            /// <summary>Reads the projects of the file; the data errors of its snapshots are dropped.</summary>
            internal OpenedXerFile readFile(string path, string label)
            {
                var before = existing.TryGetValue(path, out IOpenedDatasetNode node) ? node as OpenedXerFile : null;
                int id = before == null ? newNodeId() : before.id;
                OpenedSnapshot[] snapshotsBefore = before == null ? new OpenedSnapshot[0] : before.snapshots;
                foreach (OpenedSnapshot snapshot in snapshotsBefore)
                {
                    dataErrors = dataErrors.Remove(snapshot.id);
                }
                XerProject[] projects;
                try
                {
                    XerFile file = XerReader.readTables(path, encoding, XerSchedules.projectTables);
                    // A project that is there only for external relationships (export_flag N) is no snapshot.
                    projects = XerSchedules.readExportedProjects(file);
                }
                catch (XerFormatException e)
                {
                    storageErrors = storageErrors.Add(id, Tuple.Create($"Cannot read {Path.GetFileName(path)}", e.Message));
                    return new OpenedXerFile(id, path, label, snapshotsBefore);
                }
                storageErrors = storageErrors.Remove(id);
                var snapshots = new List<OpenedSnapshot>();
                string name = Path.GetFileNameWithoutExtension(path);
                foreach (XerProject project in projects)
                {
                    OpenedSnapshot same = Array.Find(snapshotsBefore, s => s.projectInfo.projectId == project.ProjectId);
                    var info = new Types.ProjectInfoSDA(project.ProjectId, project.ProjectCode, project.ProjectName, name, project.DataDate);
                    snapshots.Add(new OpenedSnapshot(same == null ? newNodeId() : same.id, info));
                    if (same != null)
                    {
                        storageErrors = storageErrors.Remove(same.id);
                    }
                }
                // A project that the file no longer holds stays, with an error, until it is removed.
                foreach (OpenedSnapshot snapshot in snapshotsBefore)
                {
                    if (!Array.Exists(projects, p => p.ProjectId == snapshot.projectInfo.projectId))
                    {
                        storageErrors = storageErrors.Add(snapshot.id, Tuple.Create($"Project {snapshot.projectInfo.projectCode} is no longer in {Path.GetFileName(path)}", path));
                        snapshots.Add(snapshot);
                    }
                }
                return new OpenedXerFile(id, path, label, snapshots.ToArray());
            }

            /// <summary>
            /// The folder with its XER files and the folders below it that hold any; a folder below
            /// another that holds none is null.
            /// </summary>
            internal OpenedFolder readFolder(string path, string label, bool isRoot)
            {
                var before = existing.TryGetValue(path, out IOpenedDatasetNode node) ? node as OpenedFolder : null;
                int id = before == null ? newNodeId() : before.id;
                var children = new List<IOpenedDatasetNode>();
                try
                {
                    foreach (string file in xerFilesIn(path))
                    {
                        children.Add(getFile(file, Path.GetFileName(file)));
                    }
                    foreach (string folder in Directory.EnumerateDirectories(path))
                    {
                        OpenedFolder child = readFolder(folder, Path.GetFileName(folder), false);
                        if (child != null)
                        {
                            children.Add(child);
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    storageErrors = storageErrors.Add(id, Tuple.Create($"Cannot read folder {Path.GetFileName(path)}", e.Message));
                    return new OpenedFolder(id, path, label, before == null ? new IOpenedDatasetNode[0] : before.children);
                }
                storageErrors = storageErrors.Remove(id);
                if (children.Count == 0 && !isRoot)
                {
                    return null;
                }
                children.Sort(compareOpenedDatasetNodes);
                return new OpenedFolder(id, path, label, children.ToArray());
            }
        }

        private static string fullPath(string path)
        {
            string full = Path.GetFullPath(path);
            string trimmed = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmed.Length == 0 || trimmed.EndsWith(Path.VolumeSeparatorChar) ? full : trimmed;
        }

        private static bool isUnder(string path, string folder)
        {
            return path == folder
                || (path.StartsWith(folder, StringComparison.Ordinal) && path.Length > folder.Length
                    && (path[folder.Length] == Path.DirectorySeparatorChar || path[folder.Length] == Path.AltDirectorySeparatorChar
                        || folder.EndsWith(Path.DirectorySeparatorChar)));
        }

        private static string nodePath(IOpenedDatasetNode node)
        {
            return node is OpenedFolder folder ? folder.path : ((OpenedXerFile)node).path;
        }

        private static readonly FSharpFunc<IOpenedDatasetNode, FSharpFunc<IOpenedDatasetNode, int>> nodeOrder =
            FuncConvert.FromFunc<IOpenedDatasetNode, IOpenedDatasetNode, int>(compareOpenedDatasetNodes);

        /// <summary>
        /// Adds files and folders (with the XER files below them) at the root of the tree, read in
        /// the model's code page. A path under a folder of the tree reads that folder again, a file
        /// already in the tree is left as it is, and nodes under an added folder move into it.
        /// </summary>
        internal static OpenProjectModel addPathsNow(OpenProjectModel model, (string, PathType)[] paths)
        {
            IOpenedDatasetNode[] rootNodes = model.RootNodes;
            var reader = new TreeReader(Types.encodings[model.LastEncodingIdx].Encoding, rootNodes, model.StorageErrors, model.DataErrors);
            foreach ((string path, PathType pathType) in paths)
            {
                string full = fullPath(path);
                bool isFolder = pathType == PathType.Folder || (pathType == PathType.Unknown && Directory.Exists(full));
                int rootIdx = Array.FindIndex(rootNodes, n => n is OpenedFolder f && isUnder(full, f.path));
                if (rootIdx >= 0)
                {
                    var root = (OpenedFolder)rootNodes[rootIdx];
                    rootNodes = replaceArrayElement(rootIdx, reader.readFolder(root.path, root.label, true), rootNodes);
                }
                else if (isFolder)
                {
                    rootNodes = Array.FindAll(rootNodes, n => !isUnder(nodePath(n), full));
                    rootNodes = insertIntoOrderedArray(nodeOrder, reader.readFolder(full, full, true), rootNodes);
                }
                else if (tryPickXerFileWithDisplayPath(full, rootNodes) == null)
                {
                    rootNodes = insertIntoOrderedArray(nodeOrder, reader.readFile(full, full), rootNodes);
                }
            }
            return updateTree(model, rootNodes, model.InactiveIds, model.RdaConversionTimes, reader.storageErrors, reader.dataErrors);
        }

        /// <summary>addPathsNow on a thread-pool thread.</summary>
        internal static FSharpAsync<OpenProjectModel> addPaths(OpenProjectModel model, (string, PathType)[] paths)
        {
            return FSharpAsync.AwaitTask(Task.Run(() => addPathsNow(model, paths)));
        }

        /// <summary>The tree with the function applied to each XER file.</summary>
        private static IOpenedDatasetNode[] mapFiles(IOpenedDatasetNode[] nodes, Func<OpenedXerFile, OpenedXerFile> mapping)
        {
            return Array.ConvertAll(nodes, node => node is OpenedFolder folder
                ? new OpenedFolder(folder.id, folder.path, folder.label, mapFiles(folder.children, mapping))
                : (IOpenedDatasetNode)mapping((OpenedXerFile)node));
        }

        /// <summary>Reads the XER files of the tree at the paths again, in the model's code page.</summary>
        internal static OpenProjectModel refreshFilesNow(OpenProjectModel model, string[] filePaths)
        {
            var reader = new TreeReader(Types.encodings[model.LastEncodingIdx].Encoding, model.RootNodes, model.StorageErrors, model.DataErrors);
            var paths = new HashSet<string>(filePaths, StringComparer.Ordinal);
            IOpenedDatasetNode[] rootNodes = mapFiles(model.RootNodes, file => paths.Contains(file.path) ? reader.readFile(file.path, file.label) : file);
            return updateTree(model, rootNodes, model.InactiveIds, model.RdaConversionTimes, reader.storageErrors, reader.dataErrors);
        }

        /// <summary>Reads every XER file of the tree again, in the model's code page (after it changed).</summary>
        internal static FSharpAsync<OpenProjectModel> refreshAllFiles(OpenProjectModel model)
        {
            string[] paths = getFilePaths(model.RootNodes, SetModule.Empty<int>()).ToArray();
            return FSharpAsync.AwaitTask(Task.Run(() => refreshFilesNow(model, paths)));
        }

        /// <summary>Removes the node or snapshot with the id and what is below it; folders left empty go too.</summary>
        internal static OpenProjectModel removeNode(int id, OpenProjectModel model)
        {
            var removedIds = new HashSet<int>();
            Func<IOpenedDatasetNode, IOpenedDatasetNode> prune = removeOpenedDataset(id, removedIds);
            IOpenedDatasetNode[] rootNodes = model.RootNodes.Select(prune).Where(node => node != null).ToArray();
            return updateTree(model, rootNodes, model.InactiveIds, model.RdaConversionTimes, model.StorageErrors, model.DataErrors);
        }

        internal static OpenProjectModel setNodeIsActive(int id, bool isActive, OpenProjectModel model)
        {
            FSharpSet<int> inactiveIds = isActive ? model.InactiveIds.Remove(id) : model.InactiveIds.Add(id);
            return updateTree(model, model.RootNodes, inactiveIds, model.RdaConversionTimes, model.StorageErrors, model.DataErrors);
        }

        internal static OpenProjectModel setSnapshotIsActive(int id, bool isActive, OpenProjectModel model)
        {
            return setNodeIsActive(id, isActive, model);
        }

        /// <summary>Includes or excludes every snapshot; folders and files keep their choice.</summary>
        internal static OpenProjectModel setAllSnapshotsAreActive(bool isActive, OpenProjectModel model)
        {
            FSharpSet<int> inactiveIds = model.InactiveIds;
            forEachNode(model.RootNodes, node =>
            {
                if (node is OpenedXerFile file)
                {
                    foreach (OpenedSnapshot snapshot in file.snapshots)
                    {
                        inactiveIds = isActive ? inactiveIds.Remove(snapshot.id) : inactiveIds.Add(snapshot.id);
                    }
                }
            });
            return updateTree(model, model.RootNodes, inactiveIds, model.RdaConversionTimes, model.StorageErrors, model.DataErrors);
        }

        /// <summary>An empty tree, with no stored set open and no loaded set.</summary>
        internal static OpenProjectModel clearDataset(OpenProjectModel model)
        {
            return new OpenProjectModel(
                model.DatabaseMetadata,
                new IOpenedDatasetNode[0],
                SetModule.Empty<int>(),
                MapModule.Empty<int, DateTime>(),
                model.ShouldAlignActivities,
                MapModule.Empty<int, Tuple<string, string>>(),
                MapModule.Empty<int, Tuple<string, string>>(),
                model.IsNameEdited,
                model.AnalysisSetName,
                model.IsBusy,
                model.IsLoadPending,
                model.BusyMessage,
                emptyValidationResults,
                model.StoredDatasets,
                null,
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

        /// <summary>The data errors of a failed load, by snapshot id, added to the model's.</summary>
        internal static OpenProjectModel mergeDataErrors(FSharpMap<int, Tuple<string, string>> dataErrors, OpenProjectModel model)
        {
            FSharpMap<int, Tuple<string, string>> merged = model.DataErrors;
            foreach (KeyValuePair<int, Tuple<string, string>> error in dataErrors)
            {
                merged = merged.Add(error.Key, error.Value);
            }
            return updateTree(model, model.RootNodes, model.InactiveIds, model.RdaConversionTimes, model.StorageErrors, merged);
        }

        /// <summary>The paths of the included XER files.</summary>
        internal static string[] getActiveFilePaths(OpenProjectModel model)
        {
            return getFilePaths(model.RootNodes, model.InactiveIds).ToArray();
        }

        /// <summary>The included snapshots that can be read, in the model's code page.</summary>
        internal static ScheduleCaching.SnapshotToLoad[] getSnapshotsToLoad(OpenProjectModel model)
        {
            Encoding encoding = Types.encodings[model.LastEncodingIdx].Encoding;
            var snapshots = new List<ScheduleCaching.SnapshotToLoad>();
            forEachNode(model.RootNodes, model.InactiveIds, node =>
            {
                if (!(node is OpenedXerFile file) || model.StorageErrors.ContainsKey(file.id))
                {
                    return;
                }
                foreach (OpenedSnapshot snapshot in file.snapshots)
                {
                    if (!model.InactiveIds.Contains(snapshot.id) && !model.StorageErrors.ContainsKey(snapshot.id))
                    {
                        snapshots.Add(new ScheduleCaching.SnapshotToLoad(snapshot.id, file.path, snapshot.projectInfo.projectId, encoding));
                    }
                }
            });
            return snapshots.ToArray();
        }

        /// <summary>
        /// Whether the tree can be loaded: some snapshot is included, none of what is included has
        /// an error, and no two included snapshots share a data date.
        /// </summary>
        internal static bool canLoad(OpenProjectModel model)
        {
            NodeStats stats = model.ValidationResults;
            return stats.includedSnapshotCount > 0 && stats.errorCount == 0 && stats.duplicateDataDateIds.IsEmpty;
        }
    }
}
