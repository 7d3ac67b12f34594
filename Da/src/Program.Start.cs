using System;
using System.IO;
using Annotations;
using Da.Shared;
using Elmish;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Da.Arrows.Core;
using MsgCmd = Microsoft.FSharp.Collections.FSharpList<Microsoft.FSharp.Core.FSharpFunc<Microsoft.FSharp.Core.FSharpFunc<Da.Program.Msg, Microsoft.FSharp.Core.Unit>, Microsoft.FSharp.Core.Unit>>;

namespace Da
{
    /// <summary>The start: the program's context, the first model and the Elmish loop on the main window.</summary>
    public static partial class Program
    {
        private static ScreenPaneState readPane(Types.ApplicationContext appCtx, string key) =>
            readSetting(appCtx, key, Serialization.ScreenPaneState.deserialize, ScreenPaneState.Default);

        /// <summary>
        /// The first model, with the layout and display choices kept in the settings, and the
        /// commands that start the program: AppLoaded (the licence check) and the new-version check.
        /// </summary>
        public static Tuple<Model, MsgCmd> init(Types.ApplicationContext appCtx)
        {
            var panes = new PaneStates(
                readPane(appCtx, "arrows bottom pane state"),
                readPane(appCtx, "gantt pane state"),
                readPane(appCtx, "side pane state"),
                readPane(appCtx, "timeline pane state"),
                readPane(appCtx, "timeline details pane state"),
                readPane(appCtx, "bottom pane state"));
            var model = new Model(
                Types.SetUp.Version,
                panes,
                readSetting(appCtx, "gantt columns", Serialization.GanttColumns.deserialize, GanttColumns.Default),
                ModalDisplay.NoModal,
                SetModule.Empty<int>(),
                PartitionScheme.EverySnapshot,
                true,
                readFlag(appCtx, "show delay annotations", true),
                FSharpValueOption<int>.ValueNone,
                ColorsMode.WbsColors,
                LabelsMode.ActivityIds,
                SetModule.Empty<int>(),
                ElementHandle.ProjectFinish,
                false,
                FSharpValueOption<ActivityToFind>.ValueNone,
                readCase(appCtx, "project finish chart series mode", ChartSeriesMode.All, ChartSeriesMode.Cumulative),
                readCase(appCtx, "project finish chart x axis mode", ChartXAxisMode.All, ChartXAxisMode.DataDates),
                new AnnotationPage[0],
                Screen.Timeline,
                FSharpValueOption<DatasetModel<Gantt.GanttViewState>>.ValueNone,
                FSharpValueOption<DatasetManagement.OpenProjectModel>.ValueNone,
                false,
                new Types.CancellableSession(),
                RevisionHistory.Default,
                FSharpValueOption<string>.ValueNone);
            MsgCmd versionCheck = Cmd.OfAsync.perform<Unit, FSharpValueOption<string>, Msg>(
                FuncConvert.FromFunc<Unit, FSharpAsync<FSharpValueOption<string>>>(_ => appCtx.SetUp.CheckForNewVersion()),
                null,
                FuncConvert.FromFunc<FSharpValueOption<string>, Msg>(newer => newer.IsSome ? Msg.NewNewVersionDetected(newer.Value) : Msg.NoOp));
            return Tuple.Create(model, Cmd.batch<MsgCmd[], Msg>(new[] { Cmd.ofMsg(Msg.AppLoaded), versionCheck }));
        }

        /// <summary>
        /// Creates the application, the main window, the context (the maker's services through
        /// their stand-ins, the dialogs, the store in the user's local application data, the XER
        /// cache) and the services, and runs the Elmish loop on the window.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Da");
            Directory.CreateDirectory(folder);
            var configuration = new Types.Configuration(Path.Combine(folder, "da.sqlite"));
            var appCtx = new Types.ApplicationContext(Types.SetUp.create(configuration, folder), WpfDialogs.create(), configuration, new Types.Caching(configuration));
            Services services = Services.create();
            var application = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
            var window = new MainWindow();
            // The files of the dataset screen's tree are watched after each update; their changes come back as FileChanged.
            var fileWatch = new DatasetManagement.FileWatch(datasetManagementDispatch, TimeSpan.FromMilliseconds(500));
            var program = global::Elmish.WPF.Program.mkProgramWpf(
                FuncConvert.FromFunc<Unit, Tuple<Model, MsgCmd>>(_ => init(appCtx)),
                FuncConvert.FromFunc<Msg, Model, Tuple<Model, MsgCmd>>((msg, model) =>
                {
                    Tuple<Model, MsgCmd> next = update(appCtx, services, msg, model);
                    fileWatch.follow(next.Item1.DatasetManagement);
                    return next;
                }),
                FuncConvert.FromFunc<Unit, FSharpList<global::Elmish.WPF.Binding<Model, Msg>>>(_ => bindings()));
            // The loop's dispatch, for the dataset screen's dialogs and file watch (datasetManagementDispatch).
            var withDispatch = ProgramModule.withSubscription(
                FuncConvert.FromFunc<Model, MsgCmd>(_ => Cmd.ofSub(FuncConvert.FromAction<FSharpFunc<Msg, Unit>>(dispatch => programDispatch = dispatch))),
                program);
            return global::Elmish.WPF.Program.runWindowWithConfig(global::Elmish.WPF.ElmConfig.Default, window, withDispatch);
        }
    }
}
