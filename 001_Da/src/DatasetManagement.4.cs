using System;
using Da.Shared;
using Elmish.WPF;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Da
{
    public static partial class DatasetManagement
    {
        /// <summary>
        /// Wraps a C# lambda as an F# function so it can be passed to the Elmish.WPF binding
        /// builders.
        /// </summary>
        private static FSharpFunc<T, TResult> Fn<T, TResult>(Func<T, TResult> f) => FuncConvert.FromFunc(f);

        /// <summary>
        /// The two-argument form becomes a curried F# function, value first and then model. This is
        /// the shape Elmish.WPF expects for a twoWay setter.
        /// </summary>
        private static FSharpFunc<T1, FSharpFunc<T2, TResult>> Fn<T1, T2, TResult>(Func<T1, T2, TResult> f) => FuncConvert.FromFunc(f);

        /// <summary>
        /// Bindings for one snapshot row. The model keeps the parent and project in Item1 so the
        /// shape matches the node bindings that create it, but only the snapshot in Item2 is read.
        /// IsIncluded is the only binding that sends a message, SetSnapshotIncluded with the new
        /// value and the snapshot. Error and ErrorDetail are options, so None reaches the view as
        /// null. The strings passed to Invoke are the property names the XAML binds to and must
        /// match them exactly.
        /// </summary>
        public static FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>> snapshotBindings<TParent>() =>
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, int, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot> it) => it.Item2.Id)).Invoke("Id"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, bool, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot> it) => it.Item2.IsRemovable)).Invoke("IsRemovable"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.twoWay<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, bool, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot> it) => it.Item2.IsIncluded),
                    Fn((bool x, Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot> it) => Msg.NewSetSnapshotIncluded(x, it.Item2)),
                    FSharpOption<FSharpFunc<FSharpFunc<Msg, Unit>, FSharpFunc<Msg, Unit>>>.None).Invoke("IsIncluded"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, bool, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot> it) => it.Item2.IsDuplicate)).Invoke("IsDuplicate"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, global::Types.ProjectInfoSDA, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot> it) => it.Item2.ProjectInfo)).Invoke("ProjectInfo"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.oneWayOpt<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, string, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot> it) => it.Item2.Error)).Invoke("Error"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.oneWayOpt<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, string, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot> it) => it.Item2.ErrorDetail)).Invoke("ErrorDetail"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Empty)))))));

        /// <summary>
        /// Builds one tree node and, through the Children binding, every node below it. The child
        /// binding list comes from a Unit function, so each level is created only when that level
        /// is bound, and trees of any depth work. Each child model is rebuilt as (outer
        /// parent/project pair, child). This drops the current node, so the model shape is the same
        /// at every depth. Children and Snapshots are both keyed by Id, which must be unique among
        /// the items of each array. A message from either one is wrapped in UpdatePath with that
        /// item's Id, so a message from deep in the tree arrives carrying the Ids of the nodes it
        /// passed through. IsExpanded writes back as SetDatasetNodeExpanded with the node as it was
        /// when bound.
        /// </summary>
        public static FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>> openedDatasetNodeBindings<TParent>() =>
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, int, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => it.Item2.Id)).Invoke("Id"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, bool, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => it.Item2.IsFolder)).Invoke("IsFolder"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, bool, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => it.Item2.IsRemovable)).Invoke("IsRemovable"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, bool, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => it.Item2.IsRoot)).Invoke("IsRoot"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWayOpt<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, string, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => it.Item2.Error)).Invoke("Error"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWayOpt<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, string, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => it.Item2.ErrorDetail)).Invoke("ErrorDetail"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.twoWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, bool, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => it.Item2.IsExpanded),
                    Fn((bool x, Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => Msg.NewSetDatasetNodeExpanded(x, it.Item2)),
                    FSharpOption<FSharpFunc<FSharpFunc<Msg, Unit>, FSharpFunc<Msg, Unit>>>.None).Invoke("IsExpanded"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, string, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => it.Item2.Label)).Invoke("Label"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, bool, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => it.Item2.IsEmpty)).Invoke("IsEmpty"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.subModelSeq<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, IOpenedDatasetNode[], IOpenedDatasetNode, Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, int, Msg, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => it.Item2.Children),
                    Fn((Tuple<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, IOpenedDatasetNode> tupled_arg) => Tuple.Create(tupled_arg.Item1.Item1, tupled_arg.Item2)),
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => it.Item2.Id),
                    Fn((Tuple<int, Msg> idAndMsg) => Msg.NewUpdatePath(idAndMsg.Item1, idAndMsg.Item2)),
                    Fn((Unit _) => openedDatasetNodeBindings<TParent>())).Invoke("Children"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.subModelSeq<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, OpenedSnapshot[], OpenedSnapshot, Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, int, Msg, Msg>(
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode> it) => it.Item2.Snapshots),
                    Fn((Tuple<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, OpenedSnapshot> tupled_arg) => Tuple.Create(tupled_arg.Item1.Item1, tupled_arg.Item2)),
                    Fn((Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot> it) => it.Item2.Id),
                    Fn((Tuple<int, Msg> idAndMsg) => Msg.NewUpdatePath(idAndMsg.Item1, idAndMsg.Item2)),
                    Fn((Unit _) => snapshotBindings<TParent>())).Invoke("Snapshots"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Empty)))))))))));

        /// <summary>
        /// Generic over the message type because both bindings are one-way and never send a
        /// message, so any host message type works. LastLoad is passed to the view as a DateTime.
        /// </summary>
        public static FSharpList<Binding<Tuple<TParent, StoredDataset>, TMsg>> storedDatasetBindings<TParent, TMsg>() =>
            FSharpList<Binding<Tuple<TParent, StoredDataset>, TMsg>>.Cons(
                Binding.oneWay<Tuple<TParent, StoredDataset>, string, TMsg>(
                    Fn((Tuple<TParent, StoredDataset> it) => it.Item2.Name)).Invoke("Name"),
            FSharpList<Binding<Tuple<TParent, StoredDataset>, TMsg>>.Cons(
                Binding.oneWay<Tuple<TParent, StoredDataset>, DateTime, TMsg>(
                    Fn((Tuple<TParent, StoredDataset> it) => it.Item2.LastLoad)).Invoke("LastLoad"),
            FSharpList<Binding<Tuple<TParent, StoredDataset>, TMsg>>.Empty));
    }
}
