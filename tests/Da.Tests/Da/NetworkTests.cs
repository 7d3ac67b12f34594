using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Da.Shared;
using Da.Views;
using Microsoft.FSharp.Core;
using Xunit;
using static Da.Arrows.Core;
using Msg = Da.Program.Msg;
using Model = Da.Program.Model;

namespace Da.Tests.Da
{
    /// <summary>
    /// The network screen on legend-*.xer, data dates Wed 27 Dec 2023 and Wed 3 Jan 2024, calendars
    /// Standard 5 Day and 6 Day (08:00-16:00): A1000 Start (done 18 Dec) and A1005 Survey (40 h, 27
    /// Dec to 2 Jan, in the first snapshot only) under Design phase; A1020 Build (6 Day) and A1030
    /// Finish (constrained) under Build phase. Loaded, calculated and installed as the program does.
    /// </summary>
    [Collection("Program.controllers")]
    public sealed class NetworkTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "da-network-" + Guid.NewGuid().ToString("N"));
        private readonly Types.ApplicationContext appCtx;
        private readonly Model model;

        public NetworkTests()
        {
            Directory.CreateDirectory(folder);
            appCtx = LoadDatasetTests.context(folder);
            model = ProgramTests.install(appCtx, "legend-2023-12-27.xer", "legend-2024-01-03.xer")
                .With(screen: Screen.Network);
        }

        public void Dispose()
        {
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        /// <summary>The window's view model, as MainWindow.xaml binds it; what it sends goes to sent.</summary>
        private static dynamic window(Model m, List<Msg> sent) => new Elmish.WPF.ViewModel<Model, Msg>(m, FuncConvert.FromAction<Msg>(sent.Add), Program.bindings());

        private static NetworkNodeView[] nodes(Model m) => window(m, new List<Msg>()).DatasetAnalysis.NetworkNodes;

        [Fact]
        public void EachNodesTextFollowsTheLabelsPicker()
        {
            var sent = new List<Msg>();
            var shown = new Elmish.WPF.ViewModel<Model, Msg>(model, FuncConvert.FromAction<Msg>(sent.Add), Program.bindings());
            dynamic pane = ((dynamic)shown).DatasetAnalysis;
            NetworkNodeView[] ids = pane.NetworkNodes;
            Assert.Equal(new[] { "A1000", "A1005", "A1020", "A1030" }, ids.Select(n => n.label));
            pane.LabelsModeIndex = 1;
            pane.LabelsModeIndex = 2;
            // A message that changes nothing the nodes show leaves the list as it is (its scroll and selection too).
            shown.UpdateModel(Program.handleSelectNetworkNode(model, 1, NodeClickType.Select).Item1);
            Assert.Same(ids, pane.NetworkNodes);
            Model names = Program.handleSetLabelsMode(model, ((Msg.SetLabelsMode)sent[0]).item).Item1;
            shown.UpdateModel(names);
            Assert.Equal(new[] { "Start", "Survey", "Build", "Finish" }, ((NetworkNodeView[])pane.NetworkNodes).Select(n => n.label));
            Model none = Program.handleSetLabelsMode(model, ((Msg.SetLabelsMode)sent[1]).item).Item1;
            Assert.All(nodes(none), n => Assert.Equal("", n.label));
        }

        [Fact]
        public void EachNodesColourIsThatOfItsEntryInTheLegendListTheColoursPickerShows()
        {
            // One view model through the modes, as the window goes.
            var sent = new List<Msg>();
            var shown = new Elmish.WPF.ViewModel<Model, Msg>(model, FuncConvert.FromAction<Msg>(sent.Add), Program.bindings());
            dynamic pane = ((dynamic)shown).DatasetAnalysis;
            Model current = model;
            Func<int, string[]> colours = idx =>
            {
                pane.ColorsModeIndex = idx;
                current = Program.handleSetColorsMode(current, ((Msg.SetColorsMode)sent.Last()).item).Item1;
                shown.UpdateModel(current);
                return ((NetworkNodeView[])pane.NetworkNodes).Select(n => n.color).ToArray();
            };
            Program.DatasetModel<Gantt.GanttViewState> dataset = model.ReferenceDatasetAnalysis.Value;

            WbsTrees.WbsNodeView[] phases = dataset.Views.WbsRoot.Children;
            string design = LegendColors.Of(phases[0].Id), build = LegendColors.Of(phases[1].Id);
            Assert.Equal(new[] { design, design, build, build }, colours(0));
            Assert.Equal(new[] { "Standard 5 Day", "6 Day" }, dataset.Views.Calendars.Skip(1).Select(c => c.name));
            string five = dataset.Views.Calendars[1].color, six = dataset.Views.Calendars[2].color;
            Assert.Equal(new[] { five, five, six, five }, colours(1));
            Assert.Equal(new[] { LegendColors.None, LegendColors.None, LegendColors.None, dataset.Views.ActivityConstraints.Single().color }, colours(2));
            // Survey starts in 2023 and finishes in 2024; Build is in 2024.
            Assert.Equal(new[] { "2023", "2024" }, dataset.Views.Timeline.yearViews.Select(y => y.label));
            string y2023 = dataset.Views.Timeline.yearViews[0].color, y2024 = dataset.Views.Timeline.yearViews[1].color;
            Assert.Equal(new[] { y2023, y2023, y2024, y2024 }, colours(3));
            Assert.Equal(new[] { y2023, y2024, y2024, y2024 }, colours(4));
            Assert.True(design != build && five != six && y2023 != y2024);
        }

        [Fact]
        public void TheDelayCalloutsShowOnlyWhileTheNetworksFlagIsOn()
        {
            var sent = new List<Msg>();
            dynamic pane = window(model, sent).DatasetAnalysis;
            Assert.True(pane.ShowDelayAnnotations);
            pane.ShowDelayAnnotations = false;
            Model hidden = Program.handleSetShowDelayAnnotations(appCtx, model, ((Msg.SetShowDelayAnnotations)sent.Single()).item).Item1;
            Assert.False(window(hidden, sent).DatasetAnalysis.ShowDelayAnnotations);
            Assert.True(window(hidden.With(screen: Screen.Gantt), sent).DatasetAnalysis.ShowDelayAnnotations);
        }

        [Fact]
        public void TheShortcutsOfTheWindowReachTheDatasetOnEveryScreen()
        {
            var sent = new List<Msg>();
            dynamic gantt = window(model.With(screen: Screen.Gantt), sent);
            ((ICommand)gantt.DatasetAnalysis.ToggleFind).Execute(null);
            ((ICommand)gantt.DatasetAnalysis.ToggleDelayAnnotations).Execute(null);
            // Find is closed and the Gantt's callouts are shown: each shortcut sends its opposite.
            Assert.True(((Msg.SetIsFindActive)sent[0])._isActive);
            Assert.False(((Msg.SetShowDelayAnnotations)sent[1]).item);
        }
    }
}
