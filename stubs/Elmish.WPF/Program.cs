// Replaces the package Elmish.WPF (not served by any registry here): the Elmish loop on a WPF window.
// The view-model core it drives is in Binding.cs.
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Elmish.WPF
{
    /// <summary>LogConsole / LogTrace: write each message and the new model to the console / trace.</summary>
    public sealed class ElmConfig
    {
        public readonly bool LogConsole;
        public readonly bool LogTrace;

        public ElmConfig(bool LogConsole, bool LogTrace)
        {
            this.LogConsole = LogConsole;
            this.LogTrace = LogTrace;
        }

        public static readonly ElmConfig Default = new ElmConfig(false, false);
    }

    public static class Program
    {
        /// <summary>An Elmish program whose view is the binding list.</summary>
        public static Program<Unit, TModel, TMsg, FSharpList<Binding<TModel, TMsg>>> mkProgramWpf<TModel, TMsg>(
            FSharpFunc<Unit, Tuple<TModel, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>>> init,
            FSharpFunc<TMsg, FSharpFunc<TModel, Tuple<TModel, FSharpList<FSharpFunc<FSharpFunc<TMsg, Unit>, Unit>>>>> update,
            FSharpFunc<Unit, FSharpList<Binding<TModel, TMsg>>> bindings) =>
            ProgramModule.mkProgram(init, update, FuncConvert.FromFunc((TModel model, FSharpFunc<TMsg, Unit> dispatch) => bindings.Invoke(null)));

        /// <summary>
        /// Starts the loop: the first model makes the view model, which becomes element's
        /// DataContext; each later model updates it. Every message is handled on element's
        /// Dispatcher thread, so update and the view model run there.
        /// </summary>
        public static void startElmishLoop<TModel, TMsg>(ElmConfig config, FrameworkElement element, Program<Unit, TModel, TMsg, FSharpList<Binding<TModel, TMsg>>> program)
        {
            Command.UiRequery = (handler, add) =>
            {
                if (add) CommandManager.RequerySuggested += handler;
                else CommandManager.RequerySuggested -= handler;
            };
            ViewModel<TModel, TMsg> viewModel = null;
            var view = ProgramModule.view(program);
            var setState = FuncConvert.FromAction((TModel model, FSharpFunc<TMsg, Unit> dispatch) =>
            {
                if (viewModel == null)
                {
                    viewModel = new ViewModel<TModel, TMsg>(model, dispatch, FSharpFunc<TModel, FSharpFunc<TMsg, Unit>>.InvokeFast(view, model, dispatch));
                    element.DataContext = viewModel;
                }
                else viewModel.UpdateModel(model);
            });
            var syncDispatch = FuncConvert.FromFunc((FSharpFunc<TMsg, Unit> inner) =>
                FuncConvert.FromAction((TMsg msg) => element.Dispatcher.Invoke(() => inner.Invoke(msg))));
            var loop = ProgramModule.withSyncDispatch(syncDispatch, ProgramModule.withSetState(setState, program));
            if (config.LogConsole) loop = ProgramModule.withConsoleTrace(loop);
            if (config.LogTrace)
                loop = ProgramModule.withTrace(FuncConvert.FromAction((TMsg msg, TModel model) =>
                    Trace.WriteLine($"Elmish message: {msg}\nnew model: {model}")), loop);
            ProgramModule.runWith(null, loop);
        }

        /// <summary>Starts the loop on window and runs the application with it; returns its exit code.</summary>
        public static int runWindowWithConfig<TModel, TMsg>(ElmConfig config, Window window, Program<Unit, TModel, TMsg, FSharpList<Binding<TModel, TMsg>>> program)
        {
            startElmishLoop(config, window, program);
            return (Application.Current ?? new Application()).Run(window);
        }
    }
}
