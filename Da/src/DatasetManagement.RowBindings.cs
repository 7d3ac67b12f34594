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
        /// IsIncluded is the only binding that sends a message, SetSnapshotIsActive with the
        /// snapshot's id and the new value. Error and ErrorDetail are options, so None reaches the view as
        /// null. The strings passed to Invoke are the property names the XAML binds to and must
        /// match them exactly.
        /// </summary>
        public static FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>> snapshotBindings<TParent>() =>
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, int, Msg>(
                    SnapshotRowId<TParent>.Instance).Invoke("Id"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, bool, Msg>(
                    SnapshotRowIsRemovable<TParent>.Instance).Invoke("IsRemovable"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.twoWay<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, bool, Msg>(
                    SnapshotRowIsIncluded<TParent>.Instance,
                    SnapshotRowToActiveMsg<TParent>.Instance,
                    FSharpOption<FSharpFunc<FSharpFunc<Msg, Unit>, FSharpFunc<Msg, Unit>>>.None).Invoke("IsIncluded"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, bool, Msg>(
                    SnapshotRowIsDuplicate<TParent>.Instance).Invoke("IsDuplicate"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, global::Types.ProjectInfoSDA, Msg>(
                    SnapshotRowProjectInfo<TParent>.Instance).Invoke("ProjectInfo"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.oneWayOpt<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, string, Msg>(
                    SnapshotRowError<TParent>.Instance).Invoke("Error"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Cons(
                Binding.oneWayOpt<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, string, Msg>(
                    SnapshotRowErrorDetail<TParent>.Instance).Invoke("ErrorDetail"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, Msg>>.Empty)))))));

        /// <summary>
        /// Builds one tree node and, through the Children binding, every node below it. The child
        /// binding list comes from a Unit function, so each level is created only when that level
        /// is bound, and trees of any depth work. Each child model is rebuilt as (outer
        /// parent/project pair, child). This drops the current node, so the model shape is the same
        /// at every depth. Children and Snapshots are both keyed by Id, which must be unique among
        /// the items of each array. A message from either one reaches update unchanged, since it
        /// already carries the id it is about. IsIncluded writes back as SetNodeIsActive with the
        /// node's id; an excluded node shows collapsed.
        /// </summary>
        public static FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>> openedDatasetNodeBindings<TParent>() =>
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, int, Msg>(
                    NodeRowId<TParent>.Instance).Invoke("Id"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, bool, Msg>(
                    NodeRowIsFolder<TParent>.Instance).Invoke("IsFolder"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, bool, Msg>(
                    NodeRowIsRemovable<TParent>.Instance).Invoke("IsRemovable"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, bool, Msg>(
                    NodeIsTopLevel<TParent>.Instance).Invoke("IsRoot"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWayOpt<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, string, Msg>(
                    NodeError<TParent>.Instance).Invoke("Error"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWayOpt<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, string, Msg>(
                    NodeErrorDetail<TParent>.Instance).Invoke("ErrorDetail"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.twoWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, bool, Msg>(
                    NodeRowIsIncluded<TParent>.Instance,
                    SetNodeIsActiveMsg<TParent>.Instance,
                    FSharpOption<FSharpFunc<FSharpFunc<Msg, Unit>, FSharpFunc<Msg, Unit>>>.None).Invoke("IsIncluded"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, bool, Msg>(
                    NodeIsExpanded<TParent>.Instance).Invoke("IsExpanded"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, string, Msg>(
                    NodeName<TParent>.Instance).Invoke("Label"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.oneWay<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, bool, Msg>(
                    NodeIsEmptyAndUnlisted<TParent>.Instance).Invoke("IsEmpty"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.subModelSeq<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, IOpenedDatasetNode[], IOpenedDatasetNode, Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, int, Msg, Msg>(
                    FolderChildren<TParent>.Instance,
                    ChildNodeModel<TParent>.Instance,
                    NodeId<TParent>.Instance,
                    NodeMsgOfPair.Instance,
                    NodeBindingsFactory<TParent>.Instance).Invoke("Children"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Cons(
                Binding.subModelSeq<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, OpenedSnapshot[], OpenedSnapshot, Tuple<Tuple<TParent, OpenProjectModel>, OpenedSnapshot>, int, Msg, Msg>(
                    XerFileSnapshots<TParent>.Instance,
                    ChildSnapshotModel<TParent>.Instance,
                    SnapshotKey<TParent>.Instance,
                    SnapshotMsgOfPair.Instance,
                    SnapshotBindingsFactory<TParent>.Instance).Invoke("Snapshots"),
            FSharpList<Binding<Tuple<Tuple<TParent, OpenProjectModel>, IOpenedDatasetNode>, Msg>>.Empty))))))))))));

        /// <summary>
        /// Generic over the message type because both bindings are one-way and never send a
        /// message, so any host message type works. LastLoad is passed to the view as a DateTime.
        /// </summary>
        public static FSharpList<Binding<Tuple<TParent, StoredDataset>, TMsg>> storedDatasetBindings<TParent, TMsg>() =>
            FSharpList<Binding<Tuple<TParent, StoredDataset>, TMsg>>.Cons(
                Binding.oneWay<Tuple<TParent, StoredDataset>, string, TMsg>(
                    StoredDatasetName<TParent>.Instance).Invoke("Name"),
            FSharpList<Binding<Tuple<TParent, StoredDataset>, TMsg>>.Cons(
                Binding.oneWay<Tuple<TParent, StoredDataset>, DateTime, TMsg>(
                    StoredDatasetDate<TParent>.Instance).Invoke("LastLoad"),
            FSharpList<Binding<Tuple<TParent, StoredDataset>, TMsg>>.Empty));
    }
}
