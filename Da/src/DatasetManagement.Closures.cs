/*
 * Defines hand-written F# function objects for the dataset screen: each one derives from
 * FSharpFunc so F# code can call it like any other function, and each is Serializable. Those
 * without state share one static Instance. FindSnapshot searches the dataset tree, NodeClassifier
 * carries the lists and counters that classifyNode fills as it is applied to node after node, and
 * the smaller classes pass a value through, read a flag or pick a model field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Da.Shared;
using Microsoft.Collections.Extensions;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Da
{
    public static partial class DatasetManagement
    {
        /// <summary>The snapshot with the id in the node or below it.</summary>
        [Serializable]
        internal sealed class FindSnapshot : FSharpFunc<IOpenedDatasetNode, FSharpValueOption<OpenedSnapshot>>
        {
            internal FindSnapshot(int id)
            {
                this.id = id;
            }

            /// <summary>
            /// Searches depth-first in child order: an XER file looks only in its own snapshots,
            /// and a folder tries each child in turn and returns the first hit, so when ids repeat
            /// the one met earliest wins. Any other node type throws.
            /// </summary>
            public override FSharpValueOption<OpenedSnapshot> Invoke(IOpenedDatasetNode node)
            {
                switch (node)
                {
                    case OpenedXerFile file:
                        OpenedSnapshot snapshot = Array.Find(file.snapshots, s => s.id == id);
                        return snapshot == null ? FSharpValueOption<OpenedSnapshot>.ValueNone : FSharpValueOption<OpenedSnapshot>.NewValueSome(snapshot);
                    case OpenedFolder folder:
                        foreach (IOpenedDatasetNode child in folder.children)
                        {
                            FSharpValueOption<OpenedSnapshot> found = Invoke(child);
                            if (found.IsSome)
                            {
                                return found;
                            }
                        }
                        return FSharpValueOption<OpenedSnapshot>.ValueNone;
                    default:
                        throw new Exception("impossible");
                }
            }

            public int id;
        }

        [Serializable]
        internal sealed class SnapshotOptionIdentity : FSharpFunc<FSharpValueOption<OpenedSnapshot>, FSharpValueOption<OpenedSnapshot>>
        {
            /// <summary>
            /// Returns the option unchanged, whether it holds a snapshot or not.
            /// </summary>
            public override FSharpValueOption<OpenedSnapshot> Invoke(FSharpValueOption<OpenedSnapshot> found) => found;

            internal static readonly SnapshotOptionIdentity Instance = new SnapshotOptionIdentity();
        }

        /// <summary>classifyNode with its lists and counters, curried: (isRoot)(node).</summary>
        [Serializable]
        internal sealed class NodeClassifier<TStorageError, TDataError> : OptimizedClosures.FSharpFunc<bool, IOpenedDatasetNode, bool>
        {
            /// <summary>
            /// Only captures its arguments; DebuggerNonUserCode makes the debugger step over it.
            /// The lists, the dictionary and the FSharpRef counters are shared by reference, so
            /// each call writes its results into the caller's own objects, which the caller reads
            /// after walking the tree.
            /// </summary>
            [DebuggerNonUserCode]
            internal NodeClassifier(FSharpSet<int> inactiveIds, FSharpMap<int, TStorageError> storageErrors, FSharpMap<int, TDataError> dataErrors, MultiValueDictionary<DateTime, int> activeIdsByDataDate, List<string> snapshotNames, List<int> removableNodes, FSharpRef<int> numActiveSnapshots, FSharpRef<int> numActiveNodesWithStorageErrors, FSharpRef<int> numActiveSnapshotsWithDataErrors)
            {
                this.inactiveIds = inactiveIds;
                this.storageErrors = storageErrors;
                this.dataErrors = dataErrors;
                this.activeIdsByDataDate = activeIdsByDataDate;
                this.snapshotNames = snapshotNames;
                this.removableNodes = removableNodes;
                this.numActiveSnapshots = numActiveSnapshots;
                this.numActiveNodesWithStorageErrors = numActiveNodesWithStorageErrors;
                this.numActiveSnapshotsWithDataErrors = numActiveSnapshotsWithDataErrors;
            }

            /// <summary>
            /// Here both arguments arrive together; as an OptimizedClosures function, it can also
            /// be given isRoot alone, which returns a function over nodes.
            /// </summary>
            public override bool Invoke(bool isRoot, IOpenedDatasetNode node) =>
                classifyNode(inactiveIds, storageErrors, dataErrors, activeIdsByDataDate, snapshotNames, removableNodes, numActiveSnapshots, numActiveNodesWithStorageErrors, numActiveSnapshotsWithDataErrors, isRoot, node);

            public FSharpSet<int> inactiveIds;
            public FSharpMap<int, TStorageError> storageErrors;
            public FSharpMap<int, TDataError> dataErrors;
            public MultiValueDictionary<DateTime, int> activeIdsByDataDate;
            public List<string> snapshotNames;
            public List<int> removableNodes;
            public FSharpRef<int> numActiveSnapshots;
            public FSharpRef<int> numActiveNodesWithStorageErrors;
            public FSharpRef<int> numActiveSnapshotsWithDataErrors;
        }

        [Serializable]
        internal sealed class IsTrue : FSharpFunc<bool, bool>
        {
            /// <summary>
            /// Hands the flag back unchanged, so it works as a predicate that keeps only true
            /// values.
            /// </summary>
            public override bool Invoke(bool isBroken) => isBroken;

            internal static readonly IsTrue Instance = new IsTrue();
        }

        internal sealed partial class LoadDatasetClosure
        {
            internal LoadDatasetClosure(Types.ApplicationContext appCtx, ScheduleCaching.SnapshotToLoad[] snapshotsToLoad)
            {
                this.appCtx = appCtx;
                this.snapshotsToLoad = snapshotsToLoad;
            }

            public Types.ApplicationContext appCtx;

            public ScheduleCaching.SnapshotToLoad[] snapshotsToLoad;
        }

        internal sealed partial class NodeRowIsIncluded<T>
        {
            /// <summary>A node is included while its id is absent from InactiveIds.</summary>
            public override bool Invoke(Tuple<Tuple<T, OpenProjectModel>, IOpenedDatasetNode> tupledArg) =>
                !tupledArg.Item1.Item2.InactiveIds.Contains(tupledArg.Item2.Id);

            /// <summary>
            /// The closure has no state, so one shared instance serves every use for a given T.
            /// </summary>
            internal static readonly NodeRowIsIncluded<T> Instance = new NodeRowIsIncluded<T>();
        }

        internal sealed partial class ModelBusyMessage<A>
        {
            /// <summary>The text of the operation that runs, if any.</summary>
            public override FSharpOption<string> Invoke(Tuple<A, OpenProjectModel> model) => model.Item2.BusyMessage;

            /// <summary>
            /// One shared instance per A, since the closure holds no state; its result is None
            /// while no operation is running.
            /// </summary>
            internal static readonly ModelBusyMessage<A> Instance = new ModelBusyMessage<A>();
        }
    }
}
