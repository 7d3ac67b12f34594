/*
 * These are single-instance F# function objects that supply Elmish.WPF bindings for a dataset tree
 * view. They read values out of a row, build the model for child rows, and turn view parameters
 * into Msg values. A row is a tuple: its first part is the shared (A, OpenProjectModel) pair and
 * its second is a node or snapshot. ChildNodeModel and ChildSnapshotModel carry that same pair
 * down to each child, so every row at every depth reads the one project model. A null BusyMessage
 * (None) is required before a file drop or node removal produces a message, and it is the
 * condition the three Can flags test.
 */
using System;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Elmish.WPF;
using Da.Shared;

namespace Da
{
    public static partial class DatasetManagement
    {
        [Serializable]
        internal sealed partial class NodeIsTopLevel<A> : FSharpFunc<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, bool>
        {
            /// <summary>
            /// Only the model half of the outer pair is used. No closure here inspects the A value;
            /// the few that touch it only pass it along inside the pair.
            /// </summary>
            public override bool Invoke(Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode> node)
            {
                // Item1 is the (A, OpenProjectModel) pair and Item2 is the row's own node, so
                // Item1.Item2 is the project model.
                var model = node.Item1.Item2;
                // This is a linear scan matching by Id against the top-level array only. Nested
                // nodes, and every node when RootNodes is empty, give false.
                return Array.Exists(model.RootNodes, topNode => topNode.Id == node.Item2.Id);
            }

            internal static readonly NodeIsTopLevel<A> Instance = new NodeIsTopLevel<A>();
        }

        [Serializable]
        internal sealed class NodeError<A> : FSharpFunc<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, FSharpOption<string>>
        {
            internal NodeError()
            {
            }

            public override FSharpOption<string> Invoke(Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode> node)
            {
                var model = node.Item1.Item2;
                // This lookup is done first, but it is passed as the second argument of orElse
                // below, after the DataErrors lookup.
                var storageError = model.StorageErrors.TryFind(node.Item2.Id);
                // The StorageErrors entry for this id supplies the pair, else the DataErrors one. The result
                // is None only when neither map has one, and F# represents None as null, so the
                // null check is that case.
                var entry = UtilFs.Option.orElse<Tuple<string, string>>(model.DataErrors.TryFind(node.Item2.Id), storageError);
                // Some is returned even when the stored string is null or empty. Only a missing
                // entry gives None.
                return entry == null ? null : FSharpOption<string>.Some(entry.Value.Item1);
            }

            /// <summary>
            /// The closure has no fields, so one instance per type argument is created and reused
            /// by every binding.
            /// </summary>
            internal static readonly NodeError<A> Instance = new NodeError<A>();
        }

        [Serializable]
        internal sealed class NodeErrorDetail<A> : FSharpFunc<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, FSharpOption<string>>
        {
            internal NodeErrorDetail()
            {
            }

            /// <summary>
            /// This is the detail counterpart of NodeError: the same pair of strings, but the
            /// second one is read.
            /// </summary>
            public override FSharpOption<string> Invoke(Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode> node)
            {
                var model = node.Item1.Item2;
                var storageError = model.StorageErrors.TryFind(node.Item2.Id);
                // Same lookup as NodeError, but this returns the second string of the pair.
                // Any change to the lookup order should be made in both places.
                var entry = UtilFs.Option.orElse<Tuple<string, string>>(model.DataErrors.TryFind(node.Item2.Id), storageError);
                // Item2 of the entry pair is the detail text returned here, while NodeError
                // returns Item1 of the same pair.
                return entry == null ? null : FSharpOption<string>.Some(entry.Value.Item2);
            }

            internal static readonly NodeErrorDetail<A> Instance = new NodeErrorDetail<A>();
        }

        [Serializable]
        internal sealed class NodeIsExpanded<A> : FSharpFunc<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, bool>
        {
            internal NodeIsExpanded()
            {
            }

            /// <summary>
            /// A node can be expanded only while its id is absent from InactiveIds.
            /// </summary>
            public override bool Invoke(Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode> node) =>
                !node.Item1.Item2.InactiveIds.Contains(node.Item2.Id);

            internal static readonly NodeIsExpanded<A> Instance = new NodeIsExpanded<A>();
        }

        [Serializable]
        internal sealed class SetNodeIsActiveMsg<A> : OptimizedClosures.FSharpFunc<bool, Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, Msg>
        {
            internal SetNodeIsActiveMsg()
            {
            }

            /// <summary>
            /// The bool arrives first and the row second. The bool is passed straight through as
            /// the active flag, and the id is taken from the row. For example, true for the row of
            /// node 7 gives SetNodeIsActive(7, true).
            /// </summary>
            public override Msg Invoke(bool isIncluded, Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode> node) =>
                Msg.NewSetNodeIsActive(node.Item2.Id, isIncluded);

            internal static readonly SetNodeIsActiveMsg<A> Instance = new SetNodeIsActiveMsg<A>();
        }

        [Serializable]
        internal sealed class NodeName<A> : FSharpFunc<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, string>
        {
            internal NodeName()
            {
            }

            /// <summary>
            /// Folders and XER files show their label. Any other node type shows an empty string
            /// rather than null.
            /// </summary>
            public override string Invoke(Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode> node) =>
                node.Item2 is OpenedFolder folder ? folder.label :
                node.Item2 is OpenedXerFile xerFile ? xerFile.label :
                "";

            internal static readonly NodeName<A> Instance = new NodeName<A>();
        }

        [Serializable]
        internal sealed class NodeIsEmptyAndUnlisted<A> : FSharpFunc<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, bool>
        {
            internal NodeIsEmptyAndUnlisted()
            {
            }

            public override bool Invoke(Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode> node)
            {
                var model = node.Item1.Item2;
                // Folders are keyed in StorageErrors by id, and XER files are too. Any other node type never
                // counts as empty and unlisted.
                switch (node.Item2)
                {
                    case OpenedFolder folder:
                        // The folder must have no children and no StorageErrors entry. A folder with
                        // children is never treated as empty, even if it has no entry.
                        return folder.children.Length == 0 && !model.StorageErrors.ContainsKey(folder.id);
                    // For example, an XER file with three snapshots gives false whatever
                    // StorageErrors holds; with zero snapshots it depends only on whether its id
                    // has an entry.
                    case OpenedXerFile xerFile:
                        // An XER file qualifies only when it has no snapshots and no StorageErrors entry.
                        return xerFile.snapshots.Length == 0 && !model.StorageErrors.ContainsKey(xerFile.id);
                    default:
                        return false;
                }
            }

            internal static readonly NodeIsEmptyAndUnlisted<A> Instance = new NodeIsEmptyAndUnlisted<A>();
        }

        [Serializable]
        internal sealed class FolderChildren<A> : FSharpFunc<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, IOpenedDatasetNode[]>
        {
            internal FolderChildren()
            {
            }

            /// <summary>
            /// Non-folder nodes, XER files included, give an empty array rather than null, so they
            /// have no child node rows. XER file children come from XerFileSnapshots instead.
            /// </summary>
            public override IOpenedDatasetNode[] Invoke(Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode> node) =>
                node.Item2 is OpenedFolder folder ? folder.children : Array.Empty<IOpenedDatasetNode>();

            internal static readonly FolderChildren<A> Instance = new FolderChildren<A>();
        }

        [Serializable]
        internal sealed class ChildNodeModel<A> : FSharpFunc<Tuple<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, IOpenedDatasetNode>, Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>>
        {
            internal ChildNodeModel()
            {
            }

            /// <summary>
            /// A child row keeps the parent's (A, OpenProjectModel) pair unchanged and replaces the
            /// node with the child. For example, parent ((a, m), folder) with child x gives ((a,
            /// m), x). The parent node itself is not kept in the child row.
            /// </summary>
            public override Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode> Invoke(Tuple<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, IOpenedDatasetNode> parentAndChild) =>
                new Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>(parentAndChild.Item1.Item1, parentAndChild.Item2);

            internal static readonly ChildNodeModel<A> Instance = new ChildNodeModel<A>();
        }

        [Serializable]
        internal sealed class NodeId<A> : FSharpFunc<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, int>
        {
            internal NodeId()
            {
            }

            /// <summary>
            /// The row is projected to its node's Id; the model half is not consulted.
            /// </summary>
            public override int Invoke(Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode> node) => node.Item2.Id;

            internal static readonly NodeId<A> Instance = new NodeId<A>();
        }

        [Serializable]
        internal sealed class NodeMsgOfPair : FSharpFunc<Tuple<int, Msg>, Msg>
        {
            internal NodeMsgOfPair()
            {
            }

            /// <summary>
            /// The id in the pair is dropped and the message is forwarded unchanged. This works
            /// because row messages such as SetNodeIsActive already carry the node id themselves.
            /// </summary>
            public override Msg Invoke(Tuple<int, Msg> idAndMsg) => idAndMsg.Item2;

            internal static readonly NodeMsgOfPair Instance = new NodeMsgOfPair();
        }

        [Serializable]
        internal sealed class NodeBindingsFactory<A> : FSharpFunc<Unit, FSharpList<Binding<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, Msg>>>
        {
            internal NodeBindingsFactory()
            {
            }

            /// <summary>
            /// The unit argument is ignored. The per-node binding list comes from
            /// openedDatasetNodeBindings for the same type argument, which lets node rows get their
            /// bindings through a function value.
            /// </summary>
            public override FSharpList<Binding<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, Msg>> Invoke(Unit _) =>
                openedDatasetNodeBindings<A>();

            internal static readonly NodeBindingsFactory<A> Instance = new NodeBindingsFactory<A>();
        }

        [Serializable]
        internal sealed class XerFileSnapshots<A> : FSharpFunc<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, OpenedSnapshot[]>
        {
            internal XerFileSnapshots()
            {
            }

            /// <summary>
            /// Only XER files have snapshots. Folders and other node types give an empty array, so
            /// no snapshot rows appear under them.
            /// </summary>
            public override OpenedSnapshot[] Invoke(Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode> node) =>
                node.Item2 is OpenedXerFile xerFile ? xerFile.snapshots : Array.Empty<OpenedSnapshot>();

            internal static readonly XerFileSnapshots<A> Instance = new XerFileSnapshots<A>();
        }

        [Serializable]
        internal sealed class ChildSnapshotModel<A> : FSharpFunc<Tuple<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, OpenedSnapshot>, Tuple<Tuple<A, OpenProjectModel>, OpenedSnapshot>>
        {
            internal ChildSnapshotModel()
            {
            }

            /// <summary>
            /// Like ChildNodeModel, the outer pair is kept, but here the XER file node is dropped.
            /// For example, ((a, m), xer) with snapshot s gives ((a, m), s), so snapshot bindings
            /// see only the project model and the snapshot.
            /// </summary>
            public override Tuple<Tuple<A, OpenProjectModel>, OpenedSnapshot> Invoke(Tuple<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, OpenedSnapshot> parentAndSnapshot) =>
                new Tuple<Tuple<A, OpenProjectModel>, OpenedSnapshot>(parentAndSnapshot.Item1.Item1, parentAndSnapshot.Item2);

            internal static readonly ChildSnapshotModel<A> Instance = new ChildSnapshotModel<A>();
        }

        [Serializable]
        internal sealed class SnapshotKey<A> : FSharpFunc<Tuple<Tuple<A, OpenProjectModel>, OpenedSnapshot>, int>
        {
            internal SnapshotKey()
            {
            }

            /// <summary>
            /// Snapshots are identified by id across updates, not by their position in snapshots.
            /// </summary>
            public override int Invoke(Tuple<Tuple<A, OpenProjectModel>, OpenedSnapshot> snapshot) => snapshot.Item2.id;

            internal static readonly SnapshotKey<A> Instance = new SnapshotKey<A>();
        }

        [Serializable]
        internal sealed class SnapshotMsgOfPair : FSharpFunc<Tuple<int, Msg>, Msg>
        {
            internal SnapshotMsgOfPair()
            {
            }

            /// <summary>
            /// As in NodeMsgOfPair, the snapshot id is discarded and only the Msg is passed on.
            /// </summary>
            public override Msg Invoke(Tuple<int, Msg> idAndMsg) => idAndMsg.Item2;

            internal static readonly SnapshotMsgOfPair Instance = new SnapshotMsgOfPair();
        }

        [Serializable]
        internal sealed class SnapshotBindingsFactory<A> : FSharpFunc<Unit, FSharpList<Binding<Tuple<Tuple<A, OpenProjectModel>, OpenedSnapshot>, Msg>>>
        {
            internal SnapshotBindingsFactory()
            {
            }

            /// <summary>
            /// The unit argument is ignored, and the bindings come from snapshotBindings for the
            /// same type argument.
            /// </summary>
            public override FSharpList<Binding<Tuple<Tuple<A, OpenProjectModel>, OpenedSnapshot>, Msg>> Invoke(Unit _) =>
                snapshotBindings<A>();

            internal static readonly SnapshotBindingsFactory<A> Instance = new SnapshotBindingsFactory<A>();
        }

        [Serializable]
        internal sealed class StoredDatasetName<A> : FSharpFunc<Tuple<A, StoredDataset>, string>
        {
            internal StoredDatasetName()
            {
            }

            /// <summary>
            /// Stored dataset rows pair A with a StoredDataset rather than with OpenProjectModel,
            /// and Name is returned as stored.
            /// </summary>
            public override string Invoke(Tuple<A, StoredDataset> dataset) => dataset.Item2.Name;

            internal static readonly StoredDatasetName<A> Instance = new StoredDatasetName<A>();
        }

        [Serializable]
        internal sealed class StoredDatasetDate<A> : FSharpFunc<Tuple<A, StoredDataset>, DateTime>
        {
            internal StoredDatasetDate()
            {
            }

            /// <summary>
            /// LastLoad is returned as a DateTime with no formatting applied here.
            /// </summary>
            public override DateTime Invoke(Tuple<A, StoredDataset> dataset) => dataset.Item2.LastLoad;

            internal static readonly StoredDatasetDate<A> Instance = new StoredDatasetDate<A>();
        }

        [Serializable]
        internal sealed class ModelHasBusyMessage<A> : FSharpFunc<Tuple<A, OpenProjectModel>, bool>
        {
            internal ModelHasBusyMessage()
            {
            }

            /// <summary>
            /// This is the exact negation of the ModelCanAddPaths checks below.
            /// </summary>
            public override bool Invoke(Tuple<A, OpenProjectModel> model) => model.Item2.BusyMessage != null;

            internal static readonly ModelHasBusyMessage<A> Instance = new ModelHasBusyMessage<A>();
        }

        [Serializable]
        internal sealed class ModelIsBusy<A> : FSharpFunc<Tuple<A, OpenProjectModel>, bool>
        {
            internal ModelIsBusy()
            {
            }

            /// <summary>
            /// IsBusy is read directly; unlike the checks around it, this closure does not look at
            /// BusyMessage at all.
            /// </summary>
            public override bool Invoke(Tuple<A, OpenProjectModel> model) => model.Item2.IsBusy;

            internal static readonly ModelIsBusy<A> Instance = new ModelIsBusy<A>();
        }

        [Serializable]
        internal sealed class ModelCanAddPaths<A> : FSharpFunc<Tuple<A, OpenProjectModel>, bool>
        {
            internal ModelCanAddPaths()
            {
            }

            /// <summary>
            /// ModelCanAddPaths, ModelCanEditTree and ModelCanOpenTools apply the same test, so each can
            /// be bound to its own property.
            /// </summary>
            public override bool Invoke(Tuple<A, OpenProjectModel> model) => model.Item2.BusyMessage == null;

            internal static readonly ModelCanAddPaths<A> Instance = new ModelCanAddPaths<A>();
        }

        [Serializable]
        internal sealed class ModelCanEditTree<A> : FSharpFunc<Tuple<A, OpenProjectModel>, bool>
        {
            internal ModelCanEditTree()
            {
            }

            /// <summary>
            /// Because the result depends only on BusyMessage, this flag always has the same value
            /// as ModelCanAddPaths and ModelCanOpenTools.
            /// </summary>
            public override bool Invoke(Tuple<A, OpenProjectModel> model) => model.Item2.BusyMessage == null;

            internal static readonly ModelCanEditTree<A> Instance = new ModelCanEditTree<A>();
        }

        [Serializable]
        internal sealed class ModelCanOpenTools<A> : FSharpFunc<Tuple<A, OpenProjectModel>, bool>
        {
            internal ModelCanOpenTools()
            {
            }

            public override bool Invoke(Tuple<A, OpenProjectModel> model) => model.Item2.BusyMessage == null;

            internal static readonly ModelCanOpenTools<A> Instance = new ModelCanOpenTools<A>();
        }

        [Serializable]
        internal sealed class DropFilesMsg<A> : OptimizedClosures.FSharpFunc<object, Tuple<A, OpenProjectModel>, FSharpValueOption<Msg>>
        {
            internal DropFilesMsg()
            {
            }

            /// <summary>
            /// For example, dropping two paths gives ValueSome(DropFiles [p1; p2]) when BusyMessage
            /// is None. The same drop while a busy message is shown gives ValueNone.
            /// </summary>
            public override FSharpValueOption<Msg> Invoke(object param, Tuple<A, OpenProjectModel> model)
            {
                // Files only produce a message while BusyMessage is None. Any other parameter type, or a
                // set BusyMessage, gives ValueNone and no message is sent.
                if (param is string[] files && model.Item2.BusyMessage == null)
                    return FSharpValueOption<Msg>.NewValueSome(Msg.NewDropFiles(files));
                return FSharpValueOption<Msg>.ValueNone;
            }

            internal static readonly DropFilesMsg<A> Instance = new DropFilesMsg<A>();
        }

        [Serializable]
        internal sealed class TopLevelNodes<A> : FSharpFunc<Tuple<A, OpenProjectModel>, IOpenedDatasetNode[]>
        {
            internal TopLevelNodes()
            {
            }

            /// <summary>
            /// RootNodes is read from the model half of the pair; A is not used.
            /// </summary>
            public override IOpenedDatasetNode[] Invoke(Tuple<A, OpenProjectModel> model) => model.Item2.RootNodes;

            internal static readonly TopLevelNodes<A> Instance = new TopLevelNodes<A>();
        }

        [Serializable]
        internal sealed class DatasetNodeId : FSharpFunc<IOpenedDatasetNode, int>
        {
            internal DatasetNodeId()
            {
            }

            /// <summary>
            /// Unlike NodeId, this takes a bare node rather than a (model, node) row, so it applies
            /// to the RootNodes elements directly.
            /// </summary>
            public override int Invoke(IOpenedDatasetNode node) => node.Id;

            internal static readonly DatasetNodeId Instance = new DatasetNodeId();
        }

        [Serializable]
        internal sealed class TreeNodeBindingsFactory<A> : FSharpFunc<Unit, FSharpList<Binding<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, Msg>>>
        {
            internal TreeNodeBindingsFactory()
            {
            }

            /// <summary>
            /// This does the same as NodeBindingsFactory: both call openedDatasetNodeBindings for
            /// the same type argument.
            /// </summary>
            public override FSharpList<Binding<Tuple<Tuple<A, OpenProjectModel>, IOpenedDatasetNode>, Msg>> Invoke(Unit _) =>
                openedDatasetNodeBindings<A>();

            internal static readonly TreeNodeBindingsFactory<A> Instance = new TreeNodeBindingsFactory<A>();
        }

        [Serializable]
        internal sealed class HasNodes<A> : FSharpFunc<Tuple<A, OpenProjectModel>, bool>
        {
            internal HasNodes()
            {
            }

            /// <summary>
            /// An empty RootNodes gives false.
            /// </summary>
            public override bool Invoke(Tuple<A, OpenProjectModel> model) => model.Item2.RootNodes.Length > 0;

            internal static readonly HasNodes<A> Instance = new HasNodes<A>();
        }

        [Serializable]
        internal sealed class RemoveNodeMsg<A> : OptimizedClosures.FSharpFunc<object, Tuple<A, OpenProjectModel>, FSharpValueOption<Msg>>
        {
            internal RemoveNodeMsg()
            {
            }

            /// <summary>
            /// For example, a boxed 12 gives ValueSome(RemoveNode 12) when BusyMessage is None. A
            /// boxed 12L or the string "12" gives ValueNone.
            /// </summary>
            public override FSharpValueOption<Msg> Invoke(object param, Tuple<A, OpenProjectModel> model)
            {
                // The parameter must be a boxed int. Other numeric types do not match and give
                // ValueNone, as does a set BusyMessage.
                if (param is int id && model.Item2.BusyMessage == null)
                    return FSharpValueOption<Msg>.NewValueSome(Msg.NewRemoveNode(id));
                return FSharpValueOption<Msg>.ValueNone;
            }

            internal static readonly RemoveNodeMsg<A> Instance = new RemoveNodeMsg<A>();
        }

        [Serializable]
        internal sealed class ModelCanLoad<A> : FSharpFunc<Tuple<A, OpenProjectModel>, bool>
        {
            internal ModelCanLoad()
            {
            }

            /// <summary>
            /// The decision is delegated to canLoad with the OpenProjectModel only; A is not passed
            /// on.
            /// </summary>
            public override bool Invoke(Tuple<A, OpenProjectModel> model) => canLoad(model.Item2);

            internal static readonly ModelCanLoad<A> Instance = new ModelCanLoad<A>();
        }

        [Serializable]
        internal sealed partial class ModelBusyMessage<A> : FSharpFunc<Tuple<A, OpenProjectModel>, FSharpOption<string>>
        {
            internal ModelBusyMessage()
            {
            }
        }
    }
}
