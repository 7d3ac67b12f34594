/*
 * Lists the bindings that Elmish.WPF uses to connect the dataset screen's view to its model; each
 * one is made by a Binding function and then applied to its name with Invoke. Every getter reads
 * only Item2, the screen model, and ignores the parent part A. Two-way bindings turn a view edit
 * into a Msg, and cmdParamIf bindings send their message only while their function returns
 * ValueSome. SelectedStoredDataset is None while no index is selected. EncodingIdx shows the XER
 * catalog dialog's index while that dialog is open, otherwise the merge dialog's while it is open,
 * otherwise the last one used.
 */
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
        /// Builds a parameterless command that ignores the model and always sends the same msg. The
        /// result is still a function of the binding name, like the other Binding calls in the
        /// list, so callers finish it with Invoke. Binding.cmd leaves the command always
        /// executable, unlike the cmdParamIf bindings, which stop while BusyMessage is set.
        /// </summary>
        private static FSharpFunc<string, Binding<Tuple<A, OpenProjectModel>, Msg>> command<A>(Msg msg) =>
            Binding.cmd<Tuple<A, OpenProjectModel>, Msg>(Fn((Tuple<A, OpenProjectModel> _) => msg));

        /// <summary>
        /// Unwraps a value option for a one-way binding: the view gets the payload itself when it
        /// is present and null otherwise, so a dialog's view model or item list is either there or
        /// absent rather than wrapped in an option struct.
        /// </summary>
        private static object valueOrNull<T>(FSharpValueOption<T> value) => value.IsSome ? (object)value.Value : null;

        /// <summary>
        /// The bindings of the dataset screen, over (parent model, screen model): the tree (through
        /// openedDatasetNodeBindings), the stored sets, the name and code page of the set, the
        /// commands, the dialogs about a loaded set and the XER tools' dialogs.
        /// </summary>
        public static FSharpList<Binding<Tuple<A, OpenProjectModel>, Msg>> bindings<A>() =>
            ListModule.OfArray(new[]
            {
                Binding.oneWay<Tuple<A, OpenProjectModel>, bool, Msg>(ModelHasBusyMessage<A>.Instance).Invoke("HasBusyMessage"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, bool, Msg>(ModelIsBusy<A>.Instance).Invoke("IsBusy"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, bool, Msg>(ModelCanAddPaths<A>.Instance).Invoke("CanAddPaths"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, bool, Msg>(ModelCanEditTree<A>.Instance).Invoke("CanEditTree"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, bool, Msg>(ModelCanOpenTools<A>.Instance).Invoke("CanOpenTools"),
                Binding.cmdParamIf<Tuple<A, OpenProjectModel>, Msg>(DropFilesMsg<A>.Instance).Invoke("DropFiles"),
                Binding.subModelSeq<Tuple<A, OpenProjectModel>, IOpenedDatasetNode[], IOpenedDatasetNode, int, Msg>(
                    TopLevelNodes<A>.Instance, DatasetNodeId.Instance, TreeNodeBindingsFactory<A>.Instance).Invoke("RootNodes"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, bool, Msg>(HasNodes<A>.Instance).Invoke("HasNodes"),
                Binding.cmdParamIf<Tuple<A, OpenProjectModel>, Msg>(RemoveNodeMsg<A>.Instance).Invoke("RemoveNode"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, bool, Msg>(ModelCanLoad<A>.Instance).Invoke("CanLoad"),
                Binding.oneWayOpt<Tuple<A, OpenProjectModel>, string, Msg>(ModelBusyMessage<A>.Instance).Invoke("BusyMessage"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, int, Msg>(Fn((Tuple<A, OpenProjectModel> m) => m.Item2.ValidationResults.includedSnapshotCount)).Invoke("IncludedSnapshotCount"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, int, Msg>(Fn((Tuple<A, OpenProjectModel> m) => m.Item2.ValidationResults.errorCount)).Invoke("ErrorCount"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, string, Msg>(Fn((Tuple<A, OpenProjectModel> m) => m.Item2.ValidationResults.suggestedName)).Invoke("SuggestedName"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, object, Msg>(Fn((Tuple<A, OpenProjectModel> m) => (object)m.Item2.RecentDatasetsView.Items)).Invoke("RecentDatasets"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, object, Msg>(Fn((Tuple<A, OpenProjectModel> m) => (object)m.Item2.StoredDatasetsView.Items)).Invoke("StoredDatasets"),
                Binding.oneWayOpt<Tuple<A, OpenProjectModel>, StoredDataset, Msg>(Fn((Tuple<A, OpenProjectModel> m) =>
                    m.Item2.SelectedStoredDatasetIdx == null ? null : FSharpOption<StoredDataset>.Some(m.Item2.StoredDatasets[m.Item2.SelectedStoredDatasetIdx.Value]))).Invoke("SelectedStoredDataset"),
                Binding.cmdParamIf<Tuple<A, OpenProjectModel>, Msg>(Fn((object p, Tuple<A, OpenProjectModel> m) =>
                    p is StoredDataset storedDataset && m.Item2.BusyMessage == null ? FSharpValueOption<Msg>.NewValueSome(Msg.NewOpenStoredDataset(storedDataset.Id)) : FSharpValueOption<Msg>.ValueNone)).Invoke("OpenStoredDataset"),
                Binding.cmdParamIf<Tuple<A, OpenProjectModel>, Msg>(Fn((object p, Tuple<A, OpenProjectModel> m) =>
                {
                    // The command parameter is an untyped object from the view; anything other
                    // than a StoredDataset, or one whose Key is no longer in StoredDatasets, gives
                    // -1. The Key lookup turns the item into its current position in the list,
                    // which is what RemoveStoredDataset carries, whereas OpenStoredDataset sends
                    // the set's Id instead.
                    int index = p is StoredDataset storedDataset ? Array.FindIndex(m.Item2.StoredDatasets, other => other.Key == storedDataset.Key) : -1;
                    // Returning ValueNone makes cmdParamIf report that the command cannot run, so
                    // removal is blocked both for unknown items and while an operation shows a
                    // BusyMessage.
                    return index >= 0 && m.Item2.BusyMessage == null ? FSharpValueOption<Msg>.NewValueSome(Msg.NewRemoveStoredDataset(index)) : FSharpValueOption<Msg>.ValueNone;
                })).Invoke("RemoveStoredDataset"),
                Binding.twoWay<Tuple<A, OpenProjectModel>, string, Msg>(
                    Fn((Tuple<A, OpenProjectModel> m) => m.Item2.AnalysisSetName),
                    Fn((string name, Tuple<A, OpenProjectModel> m) => Msg.NewUpdateAnalysisSetName(name)),
                    null).Invoke("AnalysisSetName"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, object, Msg>(Fn((Tuple<A, OpenProjectModel> m) => (object)encodingsWithGrouping)).Invoke("Encodings"),
                Binding.twoWay<Tuple<A, OpenProjectModel>, int, Msg>(
                    Fn((Tuple<A, OpenProjectModel> m) =>
                        m.Item2.XerCatalogVMOpt.IsSome ? m.Item2.XerCatalogEncodingIdx
                        : m.Item2.ScheduleMergeVMOpt.IsSome ? m.Item2.ScheduleMergeEncodingIdx
                        : m.Item2.LastEncodingIdx),
                    Fn((int encodingIdx, Tuple<A, OpenProjectModel> m) => Msg.NewUpdateAnalysisSetEncodingIdx(encodingIdx)),
                    null).Invoke("EncodingIdx"),
                command<A>(Msg.NewDataset).Invoke("NewDataset"),
                command<A>(Msg.BrowseForFiles).Invoke("BrowseForFiles"),
                command<A>(Msg.BrowseForFolder).Invoke("BrowseForFolder"),
                command<A>(Msg.RefreshFiles).Invoke("RefreshFiles"),
                Binding.cmdParam<Tuple<A, OpenProjectModel>, Msg>(Fn((object p, Tuple<A, OpenProjectModel> m) => Msg.NewSetAllSnapshotsAreActive(p is bool isActive && isActive))).Invoke("SetAllSnapshotsAreActive"),
                command<A>(Msg.CheckDataset).Invoke("CheckDataset"),
                command<A>(Msg.BeginFirstBatch).Invoke("BeginFirstBatch"),
                command<A>(Msg.CancelDialog).Invoke("Cancel"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, object, Msg>(Fn((Tuple<A, OpenProjectModel> m) => valueOrNull(m.Item2.SnapshotItems))).Invoke("UnalignedActivities"),
                Binding.twoWay<Tuple<A, OpenProjectModel>, bool, Msg>(
                    Fn((Tuple<A, OpenProjectModel> m) => m.Item2.ShouldAlignActivities),
                    Fn((bool shouldAlign, Tuple<A, OpenProjectModel> m) => Msg.NewSetShouldAlignActivities(shouldAlign)),
                    null).Invoke("ShouldAlignActivities"),
                command<A>(Msg.ConfirmUnalignedActivities).Invoke("ConfirmUnalignedActivities"),
                command<A>(Msg.CancelUnalignedActivities).Invoke("CancelUnalignedActivities"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, object, Msg>(Fn((Tuple<A, OpenProjectModel> m) => valueOrNull(m.Item2.ConversionItems))).Invoke("DedicatedLoeActivities"),
                command<A>(Msg.ConvertRda).Invoke("ConvertRda"),
                command<A>(Msg.ConvertRdaCancelled).Invoke("ConvertRdaCancelled"),
                command<A>(Msg.ObfuscateDataset).Invoke("ObfuscateDataset"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, object, Msg>(Fn((Tuple<A, OpenProjectModel> m) => valueOrNull(m.Item2.XerCatalogVMOpt))).Invoke("XerCatalogVM"),
                command<A>(Msg.OpenSetUpXerCatalogExportDialog).Invoke("OpenSetUpXerCatalogExportDialog"),
                command<A>(Msg.CloseSetUpXerCatalogExportDialog).Invoke("CloseSetUpXerCatalogExportDialog"),
                Binding.oneWay<Tuple<A, OpenProjectModel>, object, Msg>(Fn((Tuple<A, OpenProjectModel> m) => valueOrNull(m.Item2.ScheduleMergeVMOpt))).Invoke("ScheduleMergeVM"),
                command<A>(Msg.OpenScheduleMergeDialog).Invoke("OpenScheduleMergeDialog"),
                command<A>(Msg.CloseScheduleMergeDialog).Invoke("CloseScheduleMergeDialog"),
            });
    }
}
