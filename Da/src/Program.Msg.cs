/*
 * Defines every message the main window handles as a closed, tagged set, shaped like an F# union.
 * Msg is abstract with a private constructor, so its nested classes are its only subclasses. Each
 * message reports its case through the integer Tag, which matches a constant in Tags, so callers
 * switch on Tag and then cast to the nested class to read its fields. The 44 cases without data
 * share one Fieldless class and exist once each as static properties. The 61 cases with data are
 * sealed nested classes, most built by NewX factories that return the base type. ToString gives
 * only the case name, never the field values.
 */
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Da
{
    public static partial class Program
    {
        /// <summary>
        /// The main window's messages (an F# union): a singleton for each case without fields, a
        /// nested class with a NewX factory for each case with fields. Cases without fields compare
        /// by reference, which is by case.
        /// </summary>
        [Serializable]
        public abstract class Msg
        {
            /// <summary>
            /// Case numbers run without gaps from 0 to 104, one per case, in declaration order.
            /// Cases without data take 0 through 43 and cases with fields take 44 through 104. The
            /// names array is indexed by these values, so Tags.X must equal the position of "X" in
            /// names. Because the values are const, compilers copy them into calling code, so
            /// renumbering them means rebuilding every assembly that switches on them.
            /// </summary>
            public static class Tags
            {
                /// <summary>
                /// Tags 0 through 43 belong to cases with no data; each has a single shared
                /// Fieldless instance below.
                /// </summary>
                public const int NoOp = 0;
                public const int AppLoaded = 1;
                public const int ClickContinue = 2;
                public const int AskTelemetryPermission = 3;
                public const int AcceptNewVersionUpdate = 4;
                public const int OpenDataset = 5;
                public const int Exit = 6;
                public const int GoToXAxisExtremeToFit = 7;
                public const int CloseDialog = 8;
                public const int OpenExportReportDialog = 9;
                public const int ExportReport = 10;
                public const int CancelReportExport = 11;
                public const int GanttFindNext = 12;
                public const int GanttFindPrevious = 13;
                public const int GanttCycleNextSubView = 14;
                public const int GanttActiveFilterSelected = 15;
                public const int GanttActiveFilterUnselected = 16;
                public const int GanttNoneActiveFilterSelected = 17;
                public const int GanttNoneActiveFilterUnselected = 18;
                public const int ExportGantt = 19;
                public const int CancelGanttExport = 20;
                public const int ExpandAll = 21;
                public const int CollapseAll = 22;
                public const int ClearFind = 23;
                public const int ClearTargetActivityView = 24;
                public const int ClearReportLookAhead = 25;
                public const int EditReportLookAhead = 26;
                public const int ClearTimelineReportOptions = 27;
                public const int ExportTimelineExceptions = 28;
                public const int CancelExportTimelineExceptions = 29;
                public const int LogsNotCompressedSuccessfully = 30;
                public const int ClickCurCumText = 31;
                public const int SendLogsAndSave = 32;
                public const int ShutDown = 33;
                public const int CloseApp = 34;
                public const int PrevAnnotationPage = 35;
                public const int NextAnnotationPage = 36;
                public const int StartNearCriticalEdit = 37;
                public const int CancelNearCriticalEdit = 38;
                public const int SubmitNearCriticalEdit = 39;
                public const int ClearNearCritical = 40;
                public const int OpenAnalysisSettings = 41;
                public const int UpdateAnalysisSettings = 42;
                public const int CloseAnalysisSettings = 43;
                /// <summary>
                /// From here on, each tag belongs to a nested class with fields, and that class's
                /// Tag property returns this constant.
                /// </summary>
                public const int NewVersionDetected = 44;
                public const int GoToUrl = 45;
                public const int DatasetManagement = 46;
                public const int FinishedCalculatingSchedule = 47;
                public const int FinishedReanalyzingSchedule = 48;
                public const int SelectTimelineNode = 49;
                public const int SelectActivity = 50;
                public const int FindActivity = 51;
                public const int SelectScreen = 52;
                public const int GoToReportSectionIdx = 53;
                public const int GoToReportSection = 54;
                public const int GoToPeriodDetail = 55;
                public const int GoToPeriodOverview = 56;
                public const int GoToPeriodCumAccel = 57;
                public const int SetProjectFinishChartSeriesMode = 58;
                public const int SetProjectFinishChartXAxisMode = 59;
                public const int SetCumAccelChartSeriesMode = 60;
                public const int SetCumAccelChartXAxisMode = 61;
                public const int SetProjectRemDurChartSeriesMode = 62;
                public const int SetProjectRemDurChartXAxisMode = 63;
                public const int ActivityTimeSeriesReordered = 64;
                public const int AddActivityTimeSeries = 65;
                public const int RemoveActivityTimeSeries = 66;
                public const int ForwardArrowsAnalysisMessage = 67;
                public const int ForwardArrowsAnalysisAsyncMessage = 68;
                public const int OnReportExportComplete = 69;
                public const int OnGanttExportComplete = 70;
                public const int GanttSelectRow = 71;
                public const int GanttChangeSelectedActivitySubView = 72;
                public const int SetGanttLock = 73;
                public const int SetGanttSortField = 74;
                public const int SetGanttSortFieldIsAscending = 75;
                public const int SetGanttIsGroupedByWbs = 76;
                public const int SetGanttIsFilteringEnabled = 77;
                public const int SetGanttMustAllFiltersMatch = 78;
                public const int SetGanttFilterIsActive = 79;
                public const int SetGanttShowExceptionLines = 80;
                public const int SetLabelsMode = 81;
                public const int SetIsLegendPaneExpanded = 82;
                public const int SetColorsMode = 83;
                public const int SetPartitionScheme = 84;
                public const int SetShowDelayAnnotations = 85;
                public const int SetNodeExpansion = 86;
                public const int SetIsFindActive = 87;
                public const int SetActivityToFind = 88;
                public const int SetTargetActivityView = 89;
                public const int EditNearCritical = 90;
                public const int UpdatePanes = 91;
                public const int UpdateGanttColumns = 92;
                public const int ReanalysisCompletedAfterTargetChanged = 93;
                public const int ReanalysisCompletedAfterNearCriticalEdit = 94;
                public const int ReanalysisCompletedAfterAnalysisSettingsUpdated = 95;
                public const int SelectNetworkNode = 96;
                public const int SetAnnotationPages = 97;
                public const int GoToNetworkActivity = 98;
                public const int GoToGanttActivity = 99;
                public const int ChangeRevisionSortKey = 100;
                public const int ChangeRevisionSortKeyDirection = 101;
                public const int ErrorOccurred = 102;
                /// <summary>
                /// This case's payload is a list of other Msg values, which may itself contain
                /// CompoundMsg values, so a message can nest to any depth.
                /// </summary>
                public const int CompoundMsg = 103;
                /// <summary>
                /// This is the highest tag, and names has one entry per tag, 105 in all. A new case
                /// gets the next number, 105, and its name goes at the same index in names.
                /// </summary>
                public const int GoToVersionsWebpage = 104;
            }

            /// <summary>
            /// The constructor is private, so only types nested inside Msg can derive from it. Code
            /// elsewhere cannot add a case, and every Msg value is one of the classes declared
            /// here.
            /// </summary>
            private Msg()
            {
            }

            /// <summary>
            /// Holds the case number from Tags. The Is properties compare it, and callers switch on
            /// it before casting to the nested class for its fields. Example:
            /// Msg.NewSelectActivity(ValueSome 7).Tag is 50, and Msg.Exit.Tag is 6.
            /// </summary>
            public abstract int Tag { get; }

            /// <summary>
            /// One class serves all 44 data-free cases, which differ only in the stored tag. The
            /// class is private, so outside code sees these cases only as Msg, through the static
            /// properties.
            /// </summary>
            [Serializable]
            private sealed class Fieldless : Msg
            {
                /// <summary>
                /// Set once by the constructor and never changed; it is the only state a data-free
                /// case holds.
                /// </summary>
                private readonly int tag;

                /// <summary>
                /// Accepts any int without checking it. The static properties below pass only Tags
                /// values from 0 through 43.
                /// </summary>
                internal Fieldless(int tag)
                {
                    this.tag = tag;
                }

                /// <summary>
                /// Returns the stored number rather than a constant, because this one class stands
                /// for 44 different cases.
                /// </summary>
                public override int Tag => tag;

                /// <summary>
                /// Looks up the name by tag: tag 6 reads names[6] and returns "Exit". A tag outside
                /// 0 to 104 would throw IndexOutOfRangeException here, when the message is printed,
                /// not when it was created.
                /// </summary>
                public override string ToString() => names[tag];
            }

            /// <summary>
            /// Case names in tag order, one per tag, including the cases with fields, although only
            /// Fieldless.ToString reads this array. A name inserted out of order shifts every later
            /// lookup, so this list and Tags must change together. Static initializers run in
            /// textual order, so the array is filled before the properties below are created.
            /// </summary>
            private static readonly string[] names = { "NoOp", "AppLoaded", "ClickContinue", "AskTelemetryPermission", "AcceptNewVersionUpdate", "OpenDataset", "Exit", "GoToXAxisExtremeToFit", "CloseDialog", "OpenExportReportDialog", "ExportReport", "CancelReportExport", "GanttFindNext", "GanttFindPrevious", "GanttCycleNextSubView", "GanttActiveFilterSelected", "GanttActiveFilterUnselected", "GanttNoneActiveFilterSelected", "GanttNoneActiveFilterUnselected", "ExportGantt", "CancelGanttExport", "ExpandAll", "CollapseAll", "ClearFind", "ClearTargetActivityView", "ClearReportLookAhead", "EditReportLookAhead", "ClearTimelineReportOptions", "ExportTimelineExceptions", "CancelExportTimelineExceptions", "LogsNotCompressedSuccessfully", "ClickCurCumText", "SendLogsAndSave", "ShutDown", "CloseApp", "PrevAnnotationPage", "NextAnnotationPage", "StartNearCriticalEdit", "CancelNearCriticalEdit", "SubmitNearCriticalEdit", "ClearNearCritical", "OpenAnalysisSettings", "UpdateAnalysisSettings", "CloseAnalysisSettings", "NewVersionDetected", "GoToUrl", "DatasetManagement", "FinishedCalculatingSchedule", "FinishedReanalyzingSchedule", "SelectTimelineNode", "SelectActivity", "FindActivity", "SelectScreen", "GoToReportSectionIdx", "GoToReportSection", "GoToPeriodDetail", "GoToPeriodOverview", "GoToPeriodCumAccel", "SetProjectFinishChartSeriesMode", "SetProjectFinishChartXAxisMode", "SetCumAccelChartSeriesMode", "SetCumAccelChartXAxisMode", "SetProjectRemDurChartSeriesMode", "SetProjectRemDurChartXAxisMode", "ActivityTimeSeriesReordered", "AddActivityTimeSeries", "RemoveActivityTimeSeries", "ForwardArrowsAnalysisMessage", "ForwardArrowsAnalysisAsyncMessage", "OnReportExportComplete", "OnGanttExportComplete", "GanttSelectRow", "GanttChangeSelectedActivitySubView", "SetGanttLock", "SetGanttSortField", "SetGanttSortFieldIsAscending", "SetGanttIsGroupedByWbs", "SetGanttIsFilteringEnabled", "SetGanttMustAllFiltersMatch", "SetGanttFilterIsActive", "SetGanttShowExceptionLines", "SetLabelsMode", "SetIsLegendPaneExpanded", "SetColorsMode", "SetPartitionScheme", "SetShowDelayAnnotations", "SetNodeExpansion", "SetIsFindActive", "SetActivityToFind", "SetTargetActivityView", "EditNearCritical", "UpdatePanes", "UpdateGanttColumns", "ReanalysisCompletedAfterTargetChanged", "ReanalysisCompletedAfterNearCriticalEdit", "ReanalysisCompletedAfterAnalysisSettingsUpdated", "SelectNetworkNode", "SetAnnotationPages", "GoToNetworkActivity", "GoToGanttActivity", "ChangeRevisionSortKey", "ChangeRevisionSortKeyDirection", "ErrorOccurred", "CompoundMsg", "GoToVersionsWebpage" };

            /// <summary>
            /// Each data-free case is one object, created during Msg's static initialization and
            /// returned by every read of its getter. So Msg.NoOp == Msg.NoOp is true, and a
            /// reference comparison is enough to tell these cases apart.
            /// </summary>
            public static Msg NoOp { get; } = new Fieldless(Tags.NoOp);
            public static Msg AppLoaded { get; } = new Fieldless(Tags.AppLoaded);
            public static Msg ClickContinue { get; } = new Fieldless(Tags.ClickContinue);
            public static Msg AskTelemetryPermission { get; } = new Fieldless(Tags.AskTelemetryPermission);
            public static Msg AcceptNewVersionUpdate { get; } = new Fieldless(Tags.AcceptNewVersionUpdate);
            public static Msg OpenDataset { get; } = new Fieldless(Tags.OpenDataset);
            public static Msg Exit { get; } = new Fieldless(Tags.Exit);
            public static Msg GoToXAxisExtremeToFit { get; } = new Fieldless(Tags.GoToXAxisExtremeToFit);
            public static Msg CloseDialog { get; } = new Fieldless(Tags.CloseDialog);
            public static Msg OpenExportReportDialog { get; } = new Fieldless(Tags.OpenExportReportDialog);
            public static Msg ExportReport { get; } = new Fieldless(Tags.ExportReport);
            public static Msg CancelReportExport { get; } = new Fieldless(Tags.CancelReportExport);
            public static Msg GanttFindNext { get; } = new Fieldless(Tags.GanttFindNext);
            public static Msg GanttFindPrevious { get; } = new Fieldless(Tags.GanttFindPrevious);
            public static Msg GanttCycleNextSubView { get; } = new Fieldless(Tags.GanttCycleNextSubView);
            public static Msg GanttActiveFilterSelected { get; } = new Fieldless(Tags.GanttActiveFilterSelected);
            public static Msg GanttActiveFilterUnselected { get; } = new Fieldless(Tags.GanttActiveFilterUnselected);
            public static Msg GanttNoneActiveFilterSelected { get; } = new Fieldless(Tags.GanttNoneActiveFilterSelected);
            public static Msg GanttNoneActiveFilterUnselected { get; } = new Fieldless(Tags.GanttNoneActiveFilterUnselected);
            public static Msg ExportGantt { get; } = new Fieldless(Tags.ExportGantt);
            public static Msg CancelGanttExport { get; } = new Fieldless(Tags.CancelGanttExport);
            public static Msg ExpandAll { get; } = new Fieldless(Tags.ExpandAll);
            public static Msg CollapseAll { get; } = new Fieldless(Tags.CollapseAll);
            public static Msg ClearFind { get; } = new Fieldless(Tags.ClearFind);
            public static Msg ClearTargetActivityView { get; } = new Fieldless(Tags.ClearTargetActivityView);
            public static Msg ClearReportLookAhead { get; } = new Fieldless(Tags.ClearReportLookAhead);
            public static Msg EditReportLookAhead { get; } = new Fieldless(Tags.EditReportLookAhead);
            public static Msg ClearTimelineReportOptions { get; } = new Fieldless(Tags.ClearTimelineReportOptions);
            public static Msg ExportTimelineExceptions { get; } = new Fieldless(Tags.ExportTimelineExceptions);
            public static Msg CancelExportTimelineExceptions { get; } = new Fieldless(Tags.CancelExportTimelineExceptions);
            public static Msg LogsNotCompressedSuccessfully { get; } = new Fieldless(Tags.LogsNotCompressedSuccessfully);
            public static Msg ClickCurCumText { get; } = new Fieldless(Tags.ClickCurCumText);
            public static Msg SendLogsAndSave { get; } = new Fieldless(Tags.SendLogsAndSave);
            public static Msg ShutDown { get; } = new Fieldless(Tags.ShutDown);
            public static Msg CloseApp { get; } = new Fieldless(Tags.CloseApp);
            public static Msg PrevAnnotationPage { get; } = new Fieldless(Tags.PrevAnnotationPage);
            public static Msg NextAnnotationPage { get; } = new Fieldless(Tags.NextAnnotationPage);
            public static Msg StartNearCriticalEdit { get; } = new Fieldless(Tags.StartNearCriticalEdit);
            public static Msg CancelNearCriticalEdit { get; } = new Fieldless(Tags.CancelNearCriticalEdit);
            public static Msg SubmitNearCriticalEdit { get; } = new Fieldless(Tags.SubmitNearCriticalEdit);
            public static Msg ClearNearCritical { get; } = new Fieldless(Tags.ClearNearCritical);
            public static Msg OpenAnalysisSettings { get; } = new Fieldless(Tags.OpenAnalysisSettings);
            public static Msg UpdateAnalysisSettings { get; } = new Fieldless(Tags.UpdateAnalysisSettings);
            /// <summary>
            /// Last data-free case, tag 43; every case after this carries data and has its own
            /// class.
            /// </summary>
            public static Msg CloseAnalysisSettings { get; } = new Fieldless(Tags.CloseAnalysisSettings);

            /// <summary>
            /// Case 44, with one string in item. The string is stored as given, without a null
            /// check.
            /// </summary>
            [Serializable]
            public sealed class NewVersionDetected : Msg
            {
                internal NewVersionDetected(string item)
                {
                    this.item = item;
                }

                /// <summary>
                /// Read-only after construction. Like every field in these cases, it can only be
                /// set through the internal constructor or the factory.
                /// </summary>
                public string item { get; }

                public override int Tag => Tags.NewVersionDetected;

                /// <summary>
                /// Returns a literal instead of using names, so the string field never appears when
                /// the message is logged or printed.
                /// </summary>
                public override string ToString() => "NewVersionDetected";
            }

            /// <summary>
            /// The factory is typed as Msg, so callers cast or pattern-match on NewVersionDetected
            /// to read item. Msg does not override Equals, so two messages built from the same
            /// string are separate objects, and == between them is false; compare Tag and fields
            /// instead.
            /// </summary>
            public static Msg NewNewVersionDetected(string item) => new NewVersionDetected(item);

            /// <summary>
            /// Case 45, one string payload. Unlike most single-field cases, it is exposed as _url,
            /// not item.
            /// </summary>
            [Serializable]
            public sealed class GoToUrl : Msg
            {
                internal GoToUrl(string _url)
                {
                    this._url = _url;
                }

                /// <summary>
                /// Holds the exact reference passed in; no trimming or checking happens here.
                /// </summary>
                public string _url { get; }

                public override int Tag => Tags.GoToUrl;

                public override string ToString() => "GoToUrl";
            }

            /// <summary>
            /// Example: NewGoToUrl(s).Tag is 45, ToString() is "GoToUrl", and its _url is s itself.
            /// </summary>
            public static Msg NewGoToUrl(string _url) => new GoToUrl(_url);

            /// <summary>
            /// Case 46 wraps a Msg from the Da.DatasetManagement namespace. Inside Program, a bare
            /// DatasetManagement would resolve to this nested class and a bare Msg to the outer
            /// union, so the global:: prefix is needed to reach the other type.
            /// </summary>
            [Serializable]
            public sealed class DatasetManagement : Msg
            {
                internal DatasetManagement(global::Da.DatasetManagement.Msg item)
                {
                    this.item = item;
                }

                /// <summary>
                /// The child message is kept as-is; nothing in this type unwraps or inspects it.
                /// </summary>
                public global::Da.DatasetManagement.Msg item { get; }

                public override int Tag => Tags.DatasetManagement;

                public override string ToString() => "DatasetManagement";
            }

            /// <summary>
            /// Lets a child's message travel inside the main window's union. Reading it back means
            /// checking Tag 46 and casting to this class.
            /// </summary>
            public static Msg NewDatasetManagement(global::Da.DatasetManagement.Msg item) => new DatasetManagement(item);

            /// <summary>
            /// Case 47 has four fields: the stored dataset, the loaded dataset, a caption string,
            /// and result, which is a Types.Cancellable over a three-part tuple.
            /// </summary>
            [Serializable]
            public sealed class FinishedCalculatingSchedule : Msg
            {
                /// <summary>
                /// Assigns the arguments in parameter order without checking any of them, so a null
                /// caption stays null.
                /// </summary>
                internal FinishedCalculatingSchedule(global::Da.DatasetManagement.StoredDataset storedDataset, global::ScheduleCaching.LoadedDataset loadedDataset, string caption, global::Types.Cancellable<Tuple<global::Da.Arrows.Core.PartitionedDataset, global::ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults>> result)
                {
                    this.storedDataset = storedDataset;
                    this.loadedDataset = loadedDataset;
                    this.caption = caption;
                    this.result = result;
                }

                public global::Da.DatasetManagement.StoredDataset storedDataset { get; }
                public global::ScheduleCaching.LoadedDataset loadedDataset { get; }
                public string caption { get; }
                /// <summary>
                /// The Tuple here is System.Tuple, read through Item1, Item2 and Item3. In order,
                /// these are the PartitionedDataset, the ScheduleInputsOutputsCache and the
                /// ArrowsAnalysisResults.
                /// </summary>
                public global::Types.Cancellable<Tuple<global::Da.Arrows.Core.PartitionedDataset, global::ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults>> result { get; }

                public override int Tag => Tags.FinishedCalculatingSchedule;

                public override string ToString() => "FinishedCalculatingSchedule";
            }

            /// <summary>
            /// Example: NewFinishedCalculatingSchedule(s, l, "c", r).Tag is 47; reading the four
            /// values back needs a cast to FinishedCalculatingSchedule.
            /// </summary>
            public static Msg NewFinishedCalculatingSchedule(global::Da.DatasetManagement.StoredDataset storedDataset, global::ScheduleCaching.LoadedDataset loadedDataset, string caption, global::Types.Cancellable<Tuple<global::Da.Arrows.Core.PartitionedDataset, global::ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults>> result) => new FinishedCalculatingSchedule(storedDataset, loadedDataset, caption, result);

            /// <summary>
            /// Case 48 carries a PartitionScheme plus a result of exactly the same type as
            /// FinishedCalculatingSchedule.result, so one routine can read the result of either
            /// case.
            /// </summary>
            [Serializable]
            public sealed class FinishedReanalyzingSchedule : Msg
            {
                internal FinishedReanalyzingSchedule(global::Da.Arrows.Core.PartitionScheme scheme, global::Types.Cancellable<Tuple<global::Da.Arrows.Core.PartitionedDataset, global::ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults>> result)
                {
                    this.scheme = scheme;
                    this.result = result;
                }

                /// <summary>
                /// The scheme is a separate field outside the result tuple, so it can be read
                /// without looking at result.
                /// </summary>
                public global::Da.Arrows.Core.PartitionScheme scheme { get; }
                public global::Types.Cancellable<Tuple<global::Da.Arrows.Core.PartitionedDataset, global::ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults>> result { get; }

                public override int Tag => Tags.FinishedReanalyzingSchedule;

                public override string ToString() => "FinishedReanalyzingSchedule";
            }

            /// <summary>
            /// Takes the scheme first and the result second, matching the constructor and the
            /// property order.
            /// </summary>
            public static Msg NewFinishedReanalyzingSchedule(global::Da.Arrows.Core.PartitionScheme scheme, global::Types.Cancellable<Tuple<global::Da.Arrows.Core.PartitionedDataset, global::ScheduleCaching.ScheduleInputsOutputsCache, global::Da.Arrows.View.ArrowsAnalysisResults>> result) => new FinishedReanalyzingSchedule(scheme, result);

            /// <summary>
            /// Case 49. item is an F# value option, which is a struct, so the property itself is
            /// never null; it holds either ValueNone or ValueSome with a TimelineNode.
            /// </summary>
            [Serializable]
            public sealed class SelectTimelineNode : Msg
            {
                internal SelectTimelineNode(FSharpValueOption<global::Da.TimelineNode> item)
                {
                    this.item = item;
                }

                /// <summary>
                /// Check item.IsSome before reading item.Value, since a ValueNone carries no node.
                /// </summary>
                public FSharpValueOption<global::Da.TimelineNode> item { get; }

                public override int Tag => Tags.SelectTimelineNode;

                public override string ToString() => "SelectTimelineNode";
            }

            /// <summary>
            /// Example: NewSelectTimelineNode(FSharpValueOption&lt;TimelineNode&gt;.ValueNone)
            /// builds a case-49 message with an empty option.
            /// </summary>
            public static Msg NewSelectTimelineNode(FSharpValueOption<global::Da.TimelineNode> item) => new SelectTimelineNode(item);

            /// <summary>
            /// Case 50, with an optional int stored in a struct option.
            /// </summary>
            [Serializable]
            public sealed class SelectActivity : Msg
            {
                internal SelectActivity(FSharpValueOption<int> item)
                {
                    this.item = item;
                }

                /// <summary>
                /// Because this is a struct option, ValueSome 0 and ValueNone are different values:
                /// the first carries the number 0, the second carries nothing.
                /// </summary>
                public FSharpValueOption<int> item { get; }

                public override int Tag => Tags.SelectActivity;

                public override string ToString() => "SelectActivity";
            }

            /// <summary>
            /// Example: NewSelectActivity(FSharpValueOption&lt;int&gt;.NewValueSome(12)) has Tag
            /// 50, IsSome true and Value 12.
            /// </summary>
            public static Msg NewSelectActivity(FSharpValueOption<int> item) => new SelectActivity(item);

            /// <summary>
            /// Case 51, with one string in item that is stored without checks; an empty or null
            /// string is kept as given.
            /// </summary>
            [Serializable]
            public sealed class FindActivity : Msg
            {
                internal FindActivity(string item)
                {
                    this.item = item;
                }

                public string item { get; }

                public override int Tag => Tags.FindActivity;

                public override string ToString() => "FindActivity";
            }

            /// <summary>
            /// Each call makes a new object, so two FindActivity messages with equal text still
            /// differ by reference.
            /// </summary>
            public static Msg NewFindActivity(string item) => new FindActivity(item);

            /// <summary>
            /// Case 52 carries a single Da.Shared.Screen value in item.
            /// </summary>
            [Serializable]
            public sealed class SelectScreen : Msg
            {
                internal SelectScreen(global::Da.Shared.Screen item)
                {
                    this.item = item;
                }

                public global::Da.Shared.Screen item { get; }

                public override int Tag => Tags.SelectScreen;

                public override string ToString() => "SelectScreen";
            }

            public static Msg NewSelectScreen(global::Da.Shared.Screen item) => new SelectScreen(item);

            /// <summary>
            /// Case 53 carries a plain int, while case 54 below carries a ReportSection value. Both
            /// fill a property named item, so tell them apart by Tag or class, not by the field
            /// name.
            /// </summary>
            [Serializable]
            public sealed class GoToReportSectionIdx : Msg
            {
                internal GoToReportSectionIdx(int item)
                {
                    this.item = item;
                }

                public int item { get; }

                public override int Tag => Tags.GoToReportSectionIdx;

                public override string ToString() => "GoToReportSectionIdx";
            }

            public static Msg NewGoToReportSectionIdx(int item) => new GoToReportSectionIdx(item);

            /// <summary>
            /// Case 54 carries a Da.Shared.ReportSection in item, unlike the int form in case 53.
            /// </summary>
            [Serializable]
            public sealed class GoToReportSection : Msg
            {
                internal GoToReportSection(global::Da.Shared.ReportSection item)
                {
                    this.item = item;
                }

                public global::Da.Shared.ReportSection item { get; }

                public override int Tag => Tags.GoToReportSection;

                public override string ToString() => "GoToReportSection";
            }

            public static Msg NewGoToReportSection(global::Da.Shared.ReportSection item) => new GoToReportSection(item);

            /// <summary>
            /// Cases 55, 56 and 57 each carry one int in item and differ only in class and Tag, so
            /// handlers must branch on those.
            /// </summary>
            [Serializable]
            public sealed class GoToPeriodDetail : Msg
            {
                internal GoToPeriodDetail(int item)
                {
                    this.item = item;
                }

                public int item { get; }

                public override int Tag => Tags.GoToPeriodDetail;

                public override string ToString() => "GoToPeriodDetail";
            }

            public static Msg NewGoToPeriodDetail(int item) => new GoToPeriodDetail(item);

            /// <summary>
            /// Case 56; same single-int payload as case 55. Example: NewGoToPeriodOverview(2).Tag
            /// is 56 and item is 2.
            /// </summary>
            [Serializable]
            public sealed class GoToPeriodOverview : Msg
            {
                internal GoToPeriodOverview(int item)
                {
                    this.item = item;
                }

                public int item { get; }

                public override int Tag => Tags.GoToPeriodOverview;

                public override string ToString() => "GoToPeriodOverview";
            }

            public static Msg NewGoToPeriodOverview(int item) => new GoToPeriodOverview(item);

            /// <summary>
            /// Case 57; the third of the single-int period messages.
            /// </summary>
            [Serializable]
            public sealed class GoToPeriodCumAccel : Msg
            {
                internal GoToPeriodCumAccel(int item)
                {
                    this.item = item;
                }

                public int item { get; }

                public override int Tag => Tags.GoToPeriodCumAccel;

                public override string ToString() => "GoToPeriodCumAccel";
            }

            /// <summary>
            /// Example: NewGoToPeriodCumAccel(4) yields Tag 57 and ToString "GoToPeriodCumAccel",
            /// with 4 readable only from item after a cast.
            /// </summary>
            public static Msg NewGoToPeriodCumAccel(int item) => new GoToPeriodCumAccel(item);

            /// <summary>
            /// Cases 58 to 63 form three pairs, one pair per chart name. In each pair the even tag
            /// carries a ChartSeriesMode and the odd tag carries a ChartXAxisMode.
            /// </summary>
            [Serializable]
            public sealed class SetProjectFinishChartSeriesMode : Msg
            {
                internal SetProjectFinishChartSeriesMode(global::Da.Shared.ChartSeriesMode item)
                {
                    this.item = item;
                }

                public global::Da.Shared.ChartSeriesMode item { get; }

                public override int Tag => Tags.SetProjectFinishChartSeriesMode;

                public override string ToString() => "SetProjectFinishChartSeriesMode";
            }

            public static Msg NewSetProjectFinishChartSeriesMode(global::Da.Shared.ChartSeriesMode item) => new SetProjectFinishChartSeriesMode(item);

            /// <summary>
            /// Case 59, the x-axis half of the first pair, holding a ChartXAxisMode.
            /// </summary>
            [Serializable]
            public sealed class SetProjectFinishChartXAxisMode : Msg
            {
                internal SetProjectFinishChartXAxisMode(global::Da.Shared.ChartXAxisMode item)
                {
                    this.item = item;
                }

                public global::Da.Shared.ChartXAxisMode item { get; }

                public override int Tag => Tags.SetProjectFinishChartXAxisMode;

                public override string ToString() => "SetProjectFinishChartXAxisMode";
            }

            public static Msg NewSetProjectFinishChartXAxisMode(global::Da.Shared.ChartXAxisMode item) => new SetProjectFinishChartXAxisMode(item);

            /// <summary>
            /// Case 60 carries the same ChartSeriesMode type as 58 and 62, so only the tag says
            /// which chart it names.
            /// </summary>
            [Serializable]
            public sealed class SetCumAccelChartSeriesMode : Msg
            {
                internal SetCumAccelChartSeriesMode(global::Da.Shared.ChartSeriesMode item)
                {
                    this.item = item;
                }

                public global::Da.Shared.ChartSeriesMode item { get; }

                public override int Tag => Tags.SetCumAccelChartSeriesMode;

                public override string ToString() => "SetCumAccelChartSeriesMode";
            }

            public static Msg NewSetCumAccelChartSeriesMode(global::Da.Shared.ChartSeriesMode item) => new SetCumAccelChartSeriesMode(item);

            [Serializable]
            public sealed class SetCumAccelChartXAxisMode : Msg
            {
                internal SetCumAccelChartXAxisMode(global::Da.Shared.ChartXAxisMode item)
                {
                    this.item = item;
                }

                public global::Da.Shared.ChartXAxisMode item { get; }

                public override int Tag => Tags.SetCumAccelChartXAxisMode;

                public override string ToString() => "SetCumAccelChartXAxisMode";
            }

            public static Msg NewSetCumAccelChartXAxisMode(global::Da.Shared.ChartXAxisMode item) => new SetCumAccelChartXAxisMode(item);

            /// <summary>
            /// Case 62 carries a ChartSeriesMode, and case 63 after it carries a ChartXAxisMode.
            /// </summary>
            [Serializable]
            public sealed class SetProjectRemDurChartSeriesMode : Msg
            {
                internal SetProjectRemDurChartSeriesMode(global::Da.Shared.ChartSeriesMode item)
                {
                    this.item = item;
                }

                public global::Da.Shared.ChartSeriesMode item { get; }

                public override int Tag => Tags.SetProjectRemDurChartSeriesMode;

                public override string ToString() => "SetProjectRemDurChartSeriesMode";
            }

            public static Msg NewSetProjectRemDurChartSeriesMode(global::Da.Shared.ChartSeriesMode item) => new SetProjectRemDurChartSeriesMode(item);

            [Serializable]
            public sealed class SetProjectRemDurChartXAxisMode : Msg
            {
                internal SetProjectRemDurChartXAxisMode(global::Da.Shared.ChartXAxisMode item)
                {
                    this.item = item;
                }

                public global::Da.Shared.ChartXAxisMode item { get; }

                public override int Tag => Tags.SetProjectRemDurChartXAxisMode;

                public override string ToString() => "SetProjectRemDurChartXAxisMode";
            }

            public static Msg NewSetProjectRemDurChartXAxisMode(global::Da.Shared.ChartXAxisMode item) => new SetProjectRemDurChartXAxisMode(item);

            /// <summary>
            /// Case 64 carries a Da.Views event-args object in item, held by reference as received.
            /// </summary>
            [Serializable]
            public sealed class ActivityTimeSeriesReordered : Msg
            {
                internal ActivityTimeSeriesReordered(global::Da.Views.ActivityTimeSeriesReorderedEventArgs item)
                {
                    this.item = item;
                }

                public global::Da.Views.ActivityTimeSeriesReorderedEventArgs item { get; }

                public override int Tag => Tags.ActivityTimeSeriesReordered;

                public override string ToString() => "ActivityTimeSeriesReordered";
            }

            public static Msg NewActivityTimeSeriesReordered(global::Da.Views.ActivityTimeSeriesReorderedEventArgs item) => new ActivityTimeSeriesReordered(item);

            /// <summary>
            /// Case 65 carries an ActivityTimeSeries.
            /// </summary>
            [Serializable]
            public sealed class AddActivityTimeSeries : Msg
            {
                internal AddActivityTimeSeries(global::Da.Views.ActivityTimeSeries item)
                {
                    this.item = item;
                }

                public global::Da.Views.ActivityTimeSeries item { get; }

                public override int Tag => Tags.AddActivityTimeSeries;

                public override string ToString() => "AddActivityTimeSeries";
            }

            public static Msg NewAddActivityTimeSeries(global::Da.Views.ActivityTimeSeries item) => new AddActivityTimeSeries(item);

            /// <summary>
            /// Case 66 takes the same ActivityTimeSeries type as case 65, so only the class and Tag
            /// tell adding from removing.
            /// </summary>
            [Serializable]
            public sealed class RemoveActivityTimeSeries : Msg
            {
                internal RemoveActivityTimeSeries(global::Da.Views.ActivityTimeSeries item)
                {
                    this.item = item;
                }

                public global::Da.Views.ActivityTimeSeries item { get; }

                public override int Tag => Tags.RemoveActivityTimeSeries;

                public override string ToString() => "RemoveActivityTimeSeries";
            }

            public static Msg NewRemoveActivityTimeSeries(global::Da.Views.ActivityTimeSeries item) => new RemoveActivityTimeSeries(item);

            /// <summary>
            /// Case 67 wraps an ExternalMessage from Da.Arrows.View.
            /// </summary>
            [Serializable]
            public sealed class ForwardArrowsAnalysisMessage : Msg
            {
                internal ForwardArrowsAnalysisMessage(global::Da.Arrows.View.ExternalMessage item)
                {
                    this.item = item;
                }

                public global::Da.Arrows.View.ExternalMessage item { get; }

                public override int Tag => Tags.ForwardArrowsAnalysisMessage;

                public override string ToString() => "ForwardArrowsAnalysisMessage";
            }

            public static Msg NewForwardArrowsAnalysisMessage(global::Da.Arrows.View.ExternalMessage item) => new ForwardArrowsAnalysisMessage(item);

            /// <summary>
            /// Case 68 shares its name prefix with case 67, but its payload is a Lookahead from
            /// Da.Arrows.Core, not an ExternalMessage.
            /// </summary>
            [Serializable]
            public sealed class ForwardArrowsAnalysisAsyncMessage : Msg
            {
                internal ForwardArrowsAnalysisAsyncMessage(global::Da.Arrows.Core.Lookahead item)
                {
                    this.item = item;
                }

                public global::Da.Arrows.Core.Lookahead item { get; }

                public override int Tag => Tags.ForwardArrowsAnalysisAsyncMessage;

                public override string ToString() => "ForwardArrowsAnalysisAsyncMessage";
            }

            public static Msg NewForwardArrowsAnalysisAsyncMessage(global::Da.Arrows.Core.Lookahead item) => new ForwardArrowsAnalysisAsyncMessage(item);

            /// <summary>
            /// Case 69 carries a Types.Cancellable&lt;string&gt;.
            /// </summary>
            [Serializable]
            public sealed class OnReportExportComplete : Msg
            {
                internal OnReportExportComplete(global::Types.Cancellable<string> item)
                {
                    this.item = item;
                }

                public global::Types.Cancellable<string> item { get; }

                public override int Tag => Tags.OnReportExportComplete;

                public override string ToString() => "OnReportExportComplete";
            }

            public static Msg NewOnReportExportComplete(global::Types.Cancellable<string> item) => new OnReportExportComplete(item);

            /// <summary>
            /// Case 70 has exactly the same payload type as case 69, so a handler can share code
            /// between the two and tell them apart by tag.
            /// </summary>
            [Serializable]
            public sealed class OnGanttExportComplete : Msg
            {
                internal OnGanttExportComplete(global::Types.Cancellable<string> item)
                {
                    this.item = item;
                }

                public global::Types.Cancellable<string> item { get; }

                public override int Tag => Tags.OnGanttExportComplete;

                public override string ToString() => "OnGanttExportComplete";
            }

            /// <summary>
            /// Example: NewOnGanttExportComplete(x).Tag is 70, whereas
            /// NewOnReportExportComplete(x).Tag is 69 for the same x.
            /// </summary>
            public static Msg NewOnGanttExportComplete(global::Types.Cancellable<string> item) => new OnGanttExportComplete(item);

            /// <summary>
            /// Case 71 carries an optional int, following the same rules as SelectActivity: check
            /// IsSome before reading Value.
            /// </summary>
            [Serializable]
            public sealed class GanttSelectRow : Msg
            {
                internal GanttSelectRow(FSharpValueOption<int> item)
                {
                    this.item = item;
                }

                public FSharpValueOption<int> item { get; }

                public override int Tag => Tags.GanttSelectRow;

                public override string ToString() => "GanttSelectRow";
            }

            public static Msg NewGanttSelectRow(FSharpValueOption<int> item) => new GanttSelectRow(item);

            /// <summary>
            /// Case 72 carries a Da.Shared.GanttSubView in item.
            /// </summary>
            [Serializable]
            public sealed class GanttChangeSelectedActivitySubView : Msg
            {
                internal GanttChangeSelectedActivitySubView(global::Da.Shared.GanttSubView item)
                {
                    this.item = item;
                }

                public global::Da.Shared.GanttSubView item { get; }

                public override int Tag => Tags.GanttChangeSelectedActivitySubView;

                public override string ToString() => "GanttChangeSelectedActivitySubView";
            }

            public static Msg NewGanttChangeSelectedActivitySubView(global::Da.Shared.GanttSubView item) => new GanttChangeSelectedActivitySubView(item);

            /// <summary>
            /// Case 73, a single bool. Cases 75 to 78 and 80 use the same one-bool form.
            /// </summary>
            [Serializable]
            public sealed class SetGanttLock : Msg
            {
                internal SetGanttLock(bool item)
                {
                    this.item = item;
                }

                public bool item { get; }

                public override int Tag => Tags.SetGanttLock;

                public override string ToString() => "SetGanttLock";
            }

            public static Msg NewSetGanttLock(bool item) => new SetGanttLock(item);

            /// <summary>
            /// Case 74 carries an ActivitySortField. The direction comes separately, through case
            /// 75.
            /// </summary>
            [Serializable]
            public sealed class SetGanttSortField : Msg
            {
                internal SetGanttSortField(global::Da.Shared.ActivitySortField item)
                {
                    this.item = item;
                }

                public global::Da.Shared.ActivitySortField item { get; }

                public override int Tag => Tags.SetGanttSortField;

                public override string ToString() => "SetGanttSortField";
            }

            public static Msg NewSetGanttSortField(global::Da.Shared.ActivitySortField item) => new SetGanttSortField(item);

            /// <summary>
            /// Case 75, with one bool in item.
            /// </summary>
            [Serializable]
            public sealed class SetGanttSortFieldIsAscending : Msg
            {
                internal SetGanttSortFieldIsAscending(bool item)
                {
                    this.item = item;
                }

                public bool item { get; }

                public override int Tag => Tags.SetGanttSortFieldIsAscending;

                public override string ToString() => "SetGanttSortFieldIsAscending";
            }

            public static Msg NewSetGanttSortFieldIsAscending(bool item) => new SetGanttSortFieldIsAscending(item);

            /// <summary>
            /// Case 76, with one bool in item.
            /// </summary>
            [Serializable]
            public sealed class SetGanttIsGroupedByWbs : Msg
            {
                internal SetGanttIsGroupedByWbs(bool item)
                {
                    this.item = item;
                }

                public bool item { get; }

                public override int Tag => Tags.SetGanttIsGroupedByWbs;

                public override string ToString() => "SetGanttIsGroupedByWbs";
            }

            public static Msg NewSetGanttIsGroupedByWbs(bool item) => new SetGanttIsGroupedByWbs(item);

            /// <summary>
            /// Case 77, with one bool in item.
            /// </summary>
            [Serializable]
            public sealed class SetGanttIsFilteringEnabled : Msg
            {
                internal SetGanttIsFilteringEnabled(bool item)
                {
                    this.item = item;
                }

                public bool item { get; }

                public override int Tag => Tags.SetGanttIsFilteringEnabled;

                public override string ToString() => "SetGanttIsFilteringEnabled";
            }

            public static Msg NewSetGanttIsFilteringEnabled(bool item) => new SetGanttIsFilteringEnabled(item);

            /// <summary>
            /// Case 78, with one bool in item.
            /// </summary>
            [Serializable]
            public sealed class SetGanttMustAllFiltersMatch : Msg
            {
                internal SetGanttMustAllFiltersMatch(bool item)
                {
                    this.item = item;
                }

                public bool item { get; }

                public override int Tag => Tags.SetGanttMustAllFiltersMatch;

                public override string ToString() => "SetGanttMustAllFiltersMatch";
            }

            public static Msg NewSetGanttMustAllFiltersMatch(bool item) => new SetGanttMustAllFiltersMatch(item);

            /// <summary>
            /// Case 79 has two fields: the filter in item1 and a bool in item2.
            /// </summary>
            [Serializable]
            public sealed class SetGanttFilterIsActive : Msg
            {
                internal SetGanttFilterIsActive(global::Da.Shared.GanttFilter item1, bool item2)
                {
                    this.item1 = item1;
                    this.item2 = item2;
                }

                /// <summary>
                /// The two fields are read independently; the constructor enforces no link between
                /// them.
                /// </summary>
                public global::Da.Shared.GanttFilter item1 { get; }
                public bool item2 { get; }

                public override int Tag => Tags.SetGanttFilterIsActive;

                public override string ToString() => "SetGanttFilterIsActive";
            }

            /// <summary>
            /// Example: NewSetGanttFilterIsActive(f, true) gives Tag 79, item1 f and item2 true.
            /// </summary>
            public static Msg NewSetGanttFilterIsActive(global::Da.Shared.GanttFilter item1, bool item2) => new SetGanttFilterIsActive(item1, item2);

            /// <summary>
            /// Case 80, with one bool in item.
            /// </summary>
            [Serializable]
            public sealed class SetGanttShowExceptionLines : Msg
            {
                internal SetGanttShowExceptionLines(bool item)
                {
                    this.item = item;
                }

                public bool item { get; }

                public override int Tag => Tags.SetGanttShowExceptionLines;

                public override string ToString() => "SetGanttShowExceptionLines";
            }

            public static Msg NewSetGanttShowExceptionLines(bool item) => new SetGanttShowExceptionLines(item);

            /// <summary>
            /// Case 81 carries a Da.Shared.LabelsMode.
            /// </summary>
            [Serializable]
            public sealed class SetLabelsMode : Msg
            {
                internal SetLabelsMode(global::Da.Shared.LabelsMode item)
                {
                    this.item = item;
                }

                public global::Da.Shared.LabelsMode item { get; }

                public override int Tag => Tags.SetLabelsMode;

                public override string ToString() => "SetLabelsMode";
            }

            public static Msg NewSetLabelsMode(global::Da.Shared.LabelsMode item) => new SetLabelsMode(item);

            /// <summary>
            /// Case 82, with one bool in item.
            /// </summary>
            [Serializable]
            public sealed class SetIsLegendPaneExpanded : Msg
            {
                internal SetIsLegendPaneExpanded(bool item)
                {
                    this.item = item;
                }

                public bool item { get; }

                public override int Tag => Tags.SetIsLegendPaneExpanded;

                public override string ToString() => "SetIsLegendPaneExpanded";
            }

            public static Msg NewSetIsLegendPaneExpanded(bool item) => new SetIsLegendPaneExpanded(item);

            /// <summary>
            /// Case 83 carries a Da.Shared.ColorsMode.
            /// </summary>
            [Serializable]
            public sealed class SetColorsMode : Msg
            {
                internal SetColorsMode(global::Da.Shared.ColorsMode item)
                {
                    this.item = item;
                }

                public global::Da.Shared.ColorsMode item { get; }

                public override int Tag => Tags.SetColorsMode;

                public override string ToString() => "SetColorsMode";
            }

            public static Msg NewSetColorsMode(global::Da.Shared.ColorsMode item) => new SetColorsMode(item);

            /// <summary>
            /// Case 84 carries a PartitionScheme, the same type that FinishedReanalyzingSchedule
            /// stores next to its result.
            /// </summary>
            [Serializable]
            public sealed class SetPartitionScheme : Msg
            {
                internal SetPartitionScheme(global::Da.Arrows.Core.PartitionScheme item)
                {
                    this.item = item;
                }

                public global::Da.Arrows.Core.PartitionScheme item { get; }

                public override int Tag => Tags.SetPartitionScheme;

                public override string ToString() => "SetPartitionScheme";
            }

            public static Msg NewSetPartitionScheme(global::Da.Arrows.Core.PartitionScheme item) => new SetPartitionScheme(item);

            /// <summary>
            /// Case 85, with one bool in item.
            /// </summary>
            [Serializable]
            public sealed class SetShowDelayAnnotations : Msg
            {
                internal SetShowDelayAnnotations(bool item)
                {
                    this.item = item;
                }

                public bool item { get; }

                public override int Tag => Tags.SetShowDelayAnnotations;

                public override string ToString() => "SetShowDelayAnnotations";
            }

            public static Msg NewSetShowDelayAnnotations(bool item) => new SetShowDelayAnnotations(item);

            /// <summary>
            /// Case 86 pairs an int in item1 with a bool in item2.
            /// </summary>
            [Serializable]
            public sealed class SetNodeExpansion : Msg
            {
                internal SetNodeExpansion(int item1, bool item2)
                {
                    this.item1 = item1;
                    this.item2 = item2;
                }

                /// <summary>
                /// The int and the bool are stored as given; no range check is applied to the int.
                /// </summary>
                public int item1 { get; }
                public bool item2 { get; }

                public override int Tag => Tags.SetNodeExpansion;

                public override string ToString() => "SetNodeExpansion";
            }

            /// <summary>
            /// Example: NewSetNodeExpansion(3, false) yields Tag 86 with item1 3 and item2 false.
            /// </summary>
            public static Msg NewSetNodeExpansion(int item1, bool item2) => new SetNodeExpansion(item1, item2);

            /// <summary>
            /// Case 87 has two bools, exposed as _isActive and _openSearchAutomatically rather than
            /// item1 and item2.
            /// </summary>
            [Serializable]
            public sealed class SetIsFindActive : Msg
            {
                internal SetIsFindActive(bool _isActive, bool _openSearchAutomatically)
                {
                    this._isActive = _isActive;
                    this._openSearchAutomatically = _openSearchAutomatically;
                }

                /// <summary>
                /// The constructor takes both flags in this order, so passing them swapped compiles
                /// without error, since both are bool.
                /// </summary>
                public bool _isActive { get; }
                public bool _openSearchAutomatically { get; }

                public override int Tag => Tags.SetIsFindActive;

                public override string ToString() => "SetIsFindActive";
            }

            /// <summary>
            /// Example: NewSetIsFindActive(true, false) gives _isActive true and
            /// _openSearchAutomatically false.
            /// </summary>
            public static Msg NewSetIsFindActive(bool _isActive, bool _openSearchAutomatically) => new SetIsFindActive(_isActive, _openSearchAutomatically);

            /// <summary>
            /// Case 88 pairs an optional ElementHandle in item1 with a bool named _focusOnActivity.
            /// </summary>
            [Serializable]
            public sealed class SetActivityToFind : Msg
            {
                internal SetActivityToFind(FSharpValueOption<global::Da.Shared.ElementHandle> item1, bool _focusOnActivity)
                {
                    this.item1 = item1;
                    this._focusOnActivity = _focusOnActivity;
                }

                /// <summary>
                /// item1 is a struct value option, so it is never null and may be ValueNone.
                /// </summary>
                public FSharpValueOption<global::Da.Shared.ElementHandle> item1 { get; }
                public bool _focusOnActivity { get; }

                public override int Tag => Tags.SetActivityToFind;

                public override string ToString() => "SetActivityToFind";
            }

            /// <summary>
            /// Parameter order is handle first, flag second, matching the properties.
            /// </summary>
            public static Msg NewSetActivityToFind(FSharpValueOption<global::Da.Shared.ElementHandle> item1, bool _focusOnActivity) => new SetActivityToFind(item1, _focusOnActivity);

            /// <summary>
            /// Case 89 carries an ElementHandle that is not optional, unlike the optional handle in
            /// case 88.
            /// </summary>
            [Serializable]
            public sealed class SetTargetActivityView : Msg
            {
                internal SetTargetActivityView(global::Da.Shared.ElementHandle item)
                {
                    this.item = item;
                }

                public global::Da.Shared.ElementHandle item { get; }

                public override int Tag => Tags.SetTargetActivityView;

                public override string ToString() => "SetTargetActivityView";
            }

            public static Msg NewSetTargetActivityView(global::Da.Shared.ElementHandle item) => new SetTargetActivityView(item);

            /// <summary>
            /// Case 90 carries a double in item. Any double, including NaN or infinity, is stored
            /// unchanged.
            /// </summary>
            [Serializable]
            public sealed class EditNearCritical : Msg
            {
                internal EditNearCritical(double item)
                {
                    this.item = item;
                }

                public double item { get; }

                public override int Tag => Tags.EditNearCritical;

                public override string ToString() => "EditNearCritical";
            }

            public static Msg NewEditNearCritical(double item) => new EditNearCritical(item);

            /// <summary>
            /// Case 91 has three fields: PaneStates in item1, a string _setting and a
            /// ScreenPaneState _state.
            /// </summary>
            [Serializable]
            public sealed class UpdatePanes : Msg
            {
                /// <summary>
                /// Arguments are stored in parameter order with no checks; a null _setting is kept.
                /// </summary>
                internal UpdatePanes(global::Da.Shared.PaneStates item1, string _setting, global::Da.Shared.ScreenPaneState _state)
                {
                    this.item1 = item1;
                    this._setting = _setting;
                    this._state = _state;
                }

                public global::Da.Shared.PaneStates item1 { get; }
                public string _setting { get; }
                public global::Da.Shared.ScreenPaneState _state { get; }

                public override int Tag => Tags.UpdatePanes;

                public override string ToString() => "UpdatePanes";
            }

            /// <summary>
            /// Example: NewUpdatePanes(p, "s", st).Tag is 91, and the three values come back
            /// through item1, _setting and _state.
            /// </summary>
            public static Msg NewUpdatePanes(global::Da.Shared.PaneStates item1, string _setting, global::Da.Shared.ScreenPaneState _state) => new UpdatePanes(item1, _setting, _state);

            /// <summary>
            /// Case 92 carries a Da.Shared.GanttColumns in item.
            /// </summary>
            [Serializable]
            public sealed class UpdateGanttColumns : Msg
            {
                internal UpdateGanttColumns(global::Da.Shared.GanttColumns item)
                {
                    this.item = item;
                }

                public global::Da.Shared.GanttColumns item { get; }

                public override int Tag => Tags.UpdateGanttColumns;

                public override string ToString() => "UpdateGanttColumns";
            }

            public static Msg NewUpdateGanttColumns(global::Da.Shared.GanttColumns item) => new UpdateGanttColumns(item);

            /// <summary>
            /// Cases 93, 94 and 95 have identical fields, a PartitionedDataset in item1 and
            /// ArrowsAnalysisResults in item2. Only the class and Tag differ. Unlike the Finished
            /// cases, they hold these two values directly, without a cache or tuple.
            /// </summary>
            [Serializable]
            public sealed class ReanalysisCompletedAfterTargetChanged : Msg
            {
                internal ReanalysisCompletedAfterTargetChanged(global::Da.Arrows.Core.PartitionedDataset item1, global::Da.Arrows.View.ArrowsAnalysisResults item2)
                {
                    this.item1 = item1;
                    this.item2 = item2;
                }

                public global::Da.Arrows.Core.PartitionedDataset item1 { get; }
                public global::Da.Arrows.View.ArrowsAnalysisResults item2 { get; }

                public override int Tag => Tags.ReanalysisCompletedAfterTargetChanged;

                public override string ToString() => "ReanalysisCompletedAfterTargetChanged";
            }

            public static Msg NewReanalysisCompletedAfterTargetChanged(global::Da.Arrows.Core.PartitionedDataset item1, global::Da.Arrows.View.ArrowsAnalysisResults item2) => new ReanalysisCompletedAfterTargetChanged(item1, item2);

            /// <summary>
            /// Case 94; same two fields as case 93.
            /// </summary>
            [Serializable]
            public sealed class ReanalysisCompletedAfterNearCriticalEdit : Msg
            {
                internal ReanalysisCompletedAfterNearCriticalEdit(global::Da.Arrows.Core.PartitionedDataset item1, global::Da.Arrows.View.ArrowsAnalysisResults item2)
                {
                    this.item1 = item1;
                    this.item2 = item2;
                }

                public global::Da.Arrows.Core.PartitionedDataset item1 { get; }
                public global::Da.Arrows.View.ArrowsAnalysisResults item2 { get; }

                public override int Tag => Tags.ReanalysisCompletedAfterNearCriticalEdit;

                public override string ToString() => "ReanalysisCompletedAfterNearCriticalEdit";
            }

            public static Msg NewReanalysisCompletedAfterNearCriticalEdit(global::Da.Arrows.Core.PartitionedDataset item1, global::Da.Arrows.View.ArrowsAnalysisResults item2) => new ReanalysisCompletedAfterNearCriticalEdit(item1, item2);

            /// <summary>
            /// Case 95; same two fields as cases 93 and 94.
            /// </summary>
            [Serializable]
            public sealed class ReanalysisCompletedAfterAnalysisSettingsUpdated : Msg
            {
                internal ReanalysisCompletedAfterAnalysisSettingsUpdated(global::Da.Arrows.Core.PartitionedDataset item1, global::Da.Arrows.View.ArrowsAnalysisResults item2)
                {
                    this.item1 = item1;
                    this.item2 = item2;
                }

                public global::Da.Arrows.Core.PartitionedDataset item1 { get; }
                public global::Da.Arrows.View.ArrowsAnalysisResults item2 { get; }

                public override int Tag => Tags.ReanalysisCompletedAfterAnalysisSettingsUpdated;

                public override string ToString() => "ReanalysisCompletedAfterAnalysisSettingsUpdated";
            }

            public static Msg NewReanalysisCompletedAfterAnalysisSettingsUpdated(global::Da.Arrows.Core.PartitionedDataset item1, global::Da.Arrows.View.ArrowsAnalysisResults item2) => new ReanalysisCompletedAfterAnalysisSettingsUpdated(item1, item2);

            /// <summary>
            /// Case 96 pairs a NodeClickType in item1 with an int in item2.
            /// </summary>
            [Serializable]
            public sealed class SelectNetworkNode : Msg
            {
                internal SelectNetworkNode(global::Da.Shared.NodeClickType item1, int item2)
                {
                    this.item1 = item1;
                    this.item2 = item2;
                }

                public global::Da.Shared.NodeClickType item1 { get; }
                public int item2 { get; }

                public override int Tag => Tags.SelectNetworkNode;

                public override string ToString() => "SelectNetworkNode";
            }

            /// <summary>
            /// Example: NewSelectNetworkNode(k, 5) has Tag 96, item1 k and item2 5.
            /// </summary>
            public static Msg NewSelectNetworkNode(global::Da.Shared.NodeClickType item1, int item2) => new SelectNetworkNode(item1, item2);

            /// <summary>
            /// Case 97 carries an array of AnnotationPage.
            /// </summary>
            [Serializable]
            public sealed class SetAnnotationPages : Msg
            {
                internal SetAnnotationPages(global::Annotations.AnnotationPage[] item)
                {
                    this.item = item;
                }

                /// <summary>
                /// The array reference is stored as passed, not copied, so later writes to that
                /// array by its owner are visible through this message.
                /// </summary>
                public global::Annotations.AnnotationPage[] item { get; }

                public override int Tag => Tags.SetAnnotationPages;

                public override string ToString() => "SetAnnotationPages";
            }

            public static Msg NewSetAnnotationPages(global::Annotations.AnnotationPage[] item) => new SetAnnotationPages(item);

            /// <summary>
            /// Case 98 carries a plain int in item.
            /// </summary>
            [Serializable]
            public sealed class GoToNetworkActivity : Msg
            {
                internal GoToNetworkActivity(int item)
                {
                    this.item = item;
                }

                public int item { get; }

                public override int Tag => Tags.GoToNetworkActivity;

                public override string ToString() => "GoToNetworkActivity";
            }

            public static Msg NewGoToNetworkActivity(int item) => new GoToNetworkActivity(item);

            /// <summary>
            /// Case 99 pairs an optional int in item1 with an ActivityFocusBehavior in
            /// _focusBehvaior.
            /// </summary>
            [Serializable]
            public sealed class GoToGanttActivity : Msg
            {
                internal GoToGanttActivity(FSharpValueOption<int> item1, global::Da.Shared.ActivityFocusBehavior _focusBehvaior)
                {
                    this.item1 = item1;
                    this._focusBehvaior = _focusBehvaior;
                }

                public FSharpValueOption<int> item1 { get; }
                /// <summary>
                /// The property is named _focusBehvaior, so code reading it must use that exact
                /// spelling.
                /// </summary>
                public global::Da.Shared.ActivityFocusBehavior _focusBehvaior { get; }

                public override int Tag => Tags.GoToGanttActivity;

                public override string ToString() => "GoToGanttActivity";
            }

            /// <summary>
            /// Example: NewGoToGanttActivity(ValueSome 9, b) yields Tag 99 with item1.Value 9.
            /// </summary>
            public static Msg NewGoToGanttActivity(FSharpValueOption<int> item1, global::Da.Shared.ActivityFocusBehavior _focusBehvaior) => new GoToGanttActivity(item1, _focusBehvaior);

            /// <summary>
            /// Case 100 has three fields: a RevisionEventKind in item1, an int _keyNumber and a
            /// RevisionSortKey in item3.
            /// </summary>
            [Serializable]
            public sealed class ChangeRevisionSortKey : Msg
            {
                internal ChangeRevisionSortKey(global::Da.Shared.RevisionEventKind item1, int _keyNumber, global::Da.Shared.RevisionSortKey item3)
                {
                    this.item1 = item1;
                    this._keyNumber = _keyNumber;
                    this.item3 = item3;
                }

                public global::Da.Shared.RevisionEventKind item1 { get; }
                public int _keyNumber { get; }
                public global::Da.Shared.RevisionSortKey item3 { get; }

                public override int Tag => Tags.ChangeRevisionSortKey;

                public override string ToString() => "ChangeRevisionSortKey";
            }

            /// <summary>
            /// Fields follow parameter order; _keyNumber is stored without any range check.
            /// </summary>
            public static Msg NewChangeRevisionSortKey(global::Da.Shared.RevisionEventKind item1, int _keyNumber, global::Da.Shared.RevisionSortKey item3) => new ChangeRevisionSortKey(item1, _keyNumber, item3);

            /// <summary>
            /// Case 101 has the same first two fields as case 100, but its third field is a
            /// SortDirection instead of a RevisionSortKey.
            /// </summary>
            [Serializable]
            public sealed class ChangeRevisionSortKeyDirection : Msg
            {
                internal ChangeRevisionSortKeyDirection(global::Da.Shared.RevisionEventKind item1, int _keyNumber, global::Da.Shared.SortDirection item3)
                {
                    this.item1 = item1;
                    this._keyNumber = _keyNumber;
                    this.item3 = item3;
                }

                public global::Da.Shared.RevisionEventKind item1 { get; }
                public int _keyNumber { get; }
                public global::Da.Shared.SortDirection item3 { get; }

                public override int Tag => Tags.ChangeRevisionSortKeyDirection;

                public override string ToString() => "ChangeRevisionSortKeyDirection";
            }

            /// <summary>
            /// Example: NewChangeRevisionSortKeyDirection(k, 1, d).Tag is 101, with _keyNumber 1
            /// and item3 d.
            /// </summary>
            public static Msg NewChangeRevisionSortKeyDirection(global::Da.Shared.RevisionEventKind item1, int _keyNumber, global::Da.Shared.SortDirection item3) => new ChangeRevisionSortKeyDirection(item1, _keyNumber, item3);

            /// <summary>
            /// Case 102 carries an Exception in item.
            /// </summary>
            [Serializable]
            public sealed class ErrorOccurred : Msg
            {
                internal ErrorOccurred(Exception item)
                {
                    this.item = item;
                }

                public Exception item { get; }

                public override int Tag => Tags.ErrorOccurred;

                /// <summary>
                /// Returns only "ErrorOccurred", so the exception's type and message must be read
                /// from item for any logging.
                /// </summary>
                public override string ToString() => "ErrorOccurred";
            }

            public static Msg NewErrorOccurred(Exception item) => new ErrorOccurred(item);

            /// <summary>
            /// Case 103 holds an F# list of Msg values in item, and those may include further
            /// CompoundMsg values.
            /// </summary>
            [Serializable]
            public sealed class CompoundMsg : Msg
            {
                internal CompoundMsg(FSharpList<Msg> item)
                {
                    this.item = item;
                }

                /// <summary>
                /// FSharpList is immutable, so the list held here cannot be changed after
                /// construction, though each Msg inside it is a reference to its own object.
                /// </summary>
                public FSharpList<Msg> item { get; }

                public override int Tag => Tags.CompoundMsg;

                public override string ToString() => "CompoundMsg";
            }

            /// <summary>
            /// Case 104, the last tag, carries one bool in item.
            /// </summary>
            [Serializable]
            public sealed class GoToVersionsWebpage : Msg
            {
                internal GoToVersionsWebpage(bool item)
                {
                    this.item = item;
                }

                public bool item { get; }

                public override int Tag => Tags.GoToVersionsWebpage;

                public override string ToString() => "GoToVersionsWebpage";
            }

            /// <summary>
            /// Example: NewGoToVersionsWebpage(true).Tag is 104, and item is true.
            /// </summary>
            public static Msg NewGoToVersionsWebpage(bool item) => new GoToVersionsWebpage(item);

            /// <summary>
            /// Each of these properties compares Tag with one constant, so it works the same for a
            /// shared instance and for a nested-class object. Example: Msg.AppLoaded.IsAppLoaded is
            /// true and Msg.Exit.IsAppLoaded is false.
            /// </summary>
            public bool IsAppLoaded => Tag == Tags.AppLoaded;
            public bool IsClickContinue => Tag == Tags.ClickContinue;
            public bool IsAskTelemetryPermission => Tag == Tags.AskTelemetryPermission;
            public bool IsAcceptNewVersionUpdate => Tag == Tags.AcceptNewVersionUpdate;
            public bool IsOpenDataset => Tag == Tags.OpenDataset;
            public bool IsExit => Tag == Tags.Exit;
            public bool IsGoToXAxisExtremeToFit => Tag == Tags.GoToXAxisExtremeToFit;
            public bool IsCloseDialog => Tag == Tags.CloseDialog;
            public bool IsOpenExportReportDialog => Tag == Tags.OpenExportReportDialog;
            public bool IsExportReport => Tag == Tags.ExportReport;
            public bool IsCancelReportExport => Tag == Tags.CancelReportExport;
            public bool IsGanttFindNext => Tag == Tags.GanttFindNext;
            public bool IsGanttFindPrevious => Tag == Tags.GanttFindPrevious;
            public bool IsGanttCycleNextSubView => Tag == Tags.GanttCycleNextSubView;
            public bool IsGanttActiveFilterSelected => Tag == Tags.GanttActiveFilterSelected;
            public bool IsGanttActiveFilterUnselected => Tag == Tags.GanttActiveFilterUnselected;
            public bool IsGanttNoneActiveFilterSelected => Tag == Tags.GanttNoneActiveFilterSelected;
            public bool IsGanttNoneActiveFilterUnselected => Tag == Tags.GanttNoneActiveFilterUnselected;
            public bool IsExportGantt => Tag == Tags.ExportGantt;
            public bool IsCancelGanttExport => Tag == Tags.CancelGanttExport;
            public bool IsExpandAll => Tag == Tags.ExpandAll;
            public bool IsCollapseAll => Tag == Tags.CollapseAll;
            public bool IsClearFind => Tag == Tags.ClearFind;
            public bool IsClearTargetActivityView => Tag == Tags.ClearTargetActivityView;
            public bool IsClearReportLookAhead => Tag == Tags.ClearReportLookAhead;
            public bool IsEditReportLookAhead => Tag == Tags.EditReportLookAhead;
            public bool IsClearTimelineReportOptions => Tag == Tags.ClearTimelineReportOptions;
            public bool IsExportTimelineExceptions => Tag == Tags.ExportTimelineExceptions;
            public bool IsCancelExportTimelineExceptions => Tag == Tags.CancelExportTimelineExceptions;
            public bool IsLogsNotCompressedSuccessfully => Tag == Tags.LogsNotCompressedSuccessfully;
            public bool IsClickCurCumText => Tag == Tags.ClickCurCumText;
            public bool IsSendLogsAndSave => Tag == Tags.SendLogsAndSave;
            public bool IsShutDown => Tag == Tags.ShutDown;
            public bool IsCloseApp => Tag == Tags.CloseApp;
            public bool IsPrevAnnotationPage => Tag == Tags.PrevAnnotationPage;
            public bool IsNextAnnotationPage => Tag == Tags.NextAnnotationPage;
            public bool IsStartNearCriticalEdit => Tag == Tags.StartNearCriticalEdit;
            public bool IsCancelNearCriticalEdit => Tag == Tags.CancelNearCriticalEdit;
            public bool IsSubmitNearCriticalEdit => Tag == Tags.SubmitNearCriticalEdit;
            public bool IsClearNearCritical => Tag == Tags.ClearNearCritical;
            public bool IsOpenAnalysisSettings => Tag == Tags.OpenAnalysisSettings;
            public bool IsUpdateAnalysisSettings => Tag == Tags.UpdateAnalysisSettings;
            public bool IsCloseAnalysisSettings => Tag == Tags.CloseAnalysisSettings;
            /// <summary>
            /// This is the one test here for a case with fields. Example:
            /// NewErrorOccurred(e).IsErrorOccurred is true, because its Tag is 102.
            /// </summary>
            public bool IsErrorOccurred => Tag == Tags.ErrorOccurred;
        }
    }
}
