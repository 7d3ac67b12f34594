/*
 * Keeps FileSystemWatchers in step with the XER files of the dataset screen's tree, and turns disk
 * events on those files into FileChanged messages. follow is called with each screen state; it
 * finds the existing folders that hold tree files and, under the gate, swaps in the new file set
 * and adds or disposes watchers so that one exists per such folder. Watcher events arrive on other
 * threads and go through changed, which drops paths not in the current set and hands the rest to
 * the debouncer under a per-path key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Da.Cs.Shared;
using Da.Shared;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Da
{
    public static partial class DatasetManagement
    {
        /// <summary>
        /// Watches the XER files of the dataset screen's tree on disk: one watcher per folder that
        /// holds tree files. A file written, replaced or renamed onto is sent as FileChanged(path),
        /// once per burst of events.
        /// </summary>
        public sealed class FileWatch
        {
            private readonly FSharpFunc<Msg, Unit> dispatch;
            private readonly Debouncer debouncer;
            private readonly object gate = new object();
            private readonly Dictionary<string, FileSystemWatcher> watchers = new Dictionary<string, FileSystemWatcher>(StringComparer.Ordinal);
            /// <summary>
            /// Maps each path ever reported to a number used as its debouncer key; entries are
            /// never removed, so keys stay distinct.
            /// </summary>
            private readonly Dictionary<string, int> keys = new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Replaced whole under the gate, so changed sees either the old set or the new one.
            /// </summary>
            private HashSet<string> files = new HashSet<string>(StringComparer.Ordinal);
            private IOpenedDatasetNode[] watchedRoots = Array.Empty<IOpenedDatasetNode>();

            public FileWatch(FSharpFunc<Msg, Unit> dispatch, TimeSpan delay)
            {
                this.dispatch = dispatch;
                debouncer = new Debouncer(delay);
            }

            /// <summary>Watches the files of the screen's tree; nothing when the screen is closed.</summary>
            public void follow(FSharpValueOption<OpenProjectModel> screen)
            {
                IOpenedDatasetNode[] roots = screen.IsSome ? screen.Value.RootNodes : Array.Empty<IOpenedDatasetNode>();
                // Reference equality: updates such as setNodeIsActive pass the same RootNodes
                // array on, so they cost no directory scan or watcher changes.
                if (roots == watchedRoots)
                {
                    return;
                }
                watchedRoots = roots;
                var paths = new HashSet<string>(getFilePaths(roots, SetModule.Empty<int>()), StringComparer.Ordinal);
                var folders = new HashSet<string>(StringComparer.Ordinal);
                foreach (string path in paths)
                {
                    string folder = Path.GetDirectoryName(path);
                    // A folder that is gone gets no watcher, since constructing a
                    // FileSystemWatcher on a missing directory throws.
                    if (Directory.Exists(folder))
                    {
                        folders.Add(folder);
                    }
                }
                lock (gate)
                {
                    files = paths;
                    // Copies the keys first, because removing from the dictionary while
                    // enumerating it would throw.
                    foreach (string folder in new List<string>(watchers.Keys))
                    {
                        if (!folders.Contains(folder))
                        {
                            watchers[folder].Dispose();
                            watchers.Remove(folder);
                        }
                    }
                    foreach (string folder in folders)
                    {
                        if (!watchers.ContainsKey(folder))
                        {
                            watchers.Add(folder, watch(folder));
                        }
                    }
                }
            }

            private FileSystemWatcher watch(string folder)
            {
                var watcher = new FileSystemWatcher(folder);
                watcher.Changed += (_, e) => changed(e.FullPath);
                watcher.Created += (_, e) => changed(e.FullPath);
                // Renamed counts too, so a file renamed onto a watched path is reported like a
                // write.
                watcher.Renamed += (_, e) => changed(e.FullPath);
                watcher.EnableRaisingEvents = true;
                return watcher;
            }

            private void changed(string path)
            {
                int key;
                lock (gate)
                {
                    if (!files.Contains(path))
                    {
                        return;
                    }
                    if (!keys.TryGetValue(path, out key))
                    {
                        // The first path seen gets 0 and the next 1, and a path seen again reuses
                        // its number; since entries are never removed, Count is never a key
                        // already taken.
                        key = keys.Count;
                        keys.Add(path, key);
                    }
                }
                // Called after the lock is released, so the debouncer and dispatch run without
                // holding the gate.
                debouncer.TryExecute(_ =>
                {
                    dispatch.Invoke(Msg.NewFileChanged(path));
                    return Task.FromResult((Unit)null);
                }, key);
            }
        }
    }
}
