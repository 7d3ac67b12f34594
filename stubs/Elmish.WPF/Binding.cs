// Replaces the package Elmish.WPF (not served by any registry here): the bindings and the view-model
// core. Nothing in this file names a WPF type, so it runs without WPF (tests).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Dynamic;
using System.Globalization;
using System.Windows.Input;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Elmish.WPF
{
    /// <summary>
    /// One named binding: the name is the property the view binds to. Create makes the binding's
    /// state in one view model.
    /// </summary>
    public sealed class Binding<TModel, TMsg>
    {
        public readonly string Name;
        internal readonly Func<ViewModel<TModel, TMsg>, TModel, Slot<TModel>> Create;

        internal Binding(string name, Func<ViewModel<TModel, TMsg>, TModel, Slot<TModel>> create)
        {
            Name = name;
            Create = create;
        }
    }

    /// <summary>
    /// The builders. Each returns a function from the binding's name to the binding. Two-argument
    /// functions are curried: value (or command parameter) first, model second.
    /// </summary>
    public static class Binding
    {
        private static FSharpFunc<string, Binding<TModel, TMsg>> Named<TModel, TMsg>(Func<ViewModel<TModel, TMsg>, TModel, Slot<TModel>> create) =>
            FuncConvert.FromFunc((string name) => new Binding<TModel, TMsg>(name, create));

        private static FSharpFunc<TMsg, Unit> Dispatch<TModel, TMsg>(ViewModel<TModel, TMsg> vm, FSharpOption<FSharpFunc<FSharpFunc<TMsg, Unit>, FSharpFunc<TMsg, Unit>>> wrapDispatch) =>
            wrapDispatch == null ? vm.Dispatch : wrapDispatch.Value.Invoke(vm.Dispatch);

        public static FSharpFunc<string, Binding<TModel, TMsg>> oneWay<TModel, TA, TMsg>(FSharpFunc<TModel, TA> get) =>
            Named<TModel, TMsg>((vm, m) => new ValueSlot<TModel>(x => get.Invoke(x), null, m));

        /// <summary>
        /// As oneWay over map(get(model)), but map runs again (and the value changes) only when get
        /// gives a value that equals does not hold equal to the one it was last run on.
        /// </summary>
        public static FSharpFunc<string, Binding<TModel, TMsg>> oneWayLazy<TModel, TA, TB, TMsg>(FSharpFunc<TModel, TA> get, FSharpFunc<TA, FSharpFunc<TA, bool>> equals, FSharpFunc<TA, TB> map) =>
            Named<TModel, TMsg>((vm, m) => new LazySlot<TModel, TA>(x => get.Invoke(x), (a, b) => FSharpFunc<TA, TA>.InvokeFast(equals, a, b), a => map.Invoke(a), m));

        /// <summary>None reaches the view as null.</summary>
        public static FSharpFunc<string, Binding<TModel, TMsg>> oneWayOpt<TModel, TA, TMsg>(FSharpFunc<TModel, FSharpOption<TA>> get) =>
            Named<TModel, TMsg>((vm, m) => new ValueSlot<TModel>(x => get.Invoke(x) is { } some ? (object)some.Value : null, null, m));

        public static FSharpFunc<string, Binding<TModel, TMsg>> twoWay<TModel, TA, TMsg>(
            FSharpFunc<TModel, TA> get, FSharpFunc<TA, FSharpFunc<TModel, TMsg>> set,
            FSharpOption<FSharpFunc<FSharpFunc<TMsg, Unit>, FSharpFunc<TMsg, Unit>>> wrapDispatch = null) =>
            Named<TModel, TMsg>((vm, m) =>
            {
                var dispatch = Dispatch(vm, wrapDispatch);
                // A TextBox sets its text even where the binding holds a number: it is converted to TA.
                return new ValueSlot<TModel>(x => get.Invoke(x), (v, x) => dispatch.Invoke(FSharpFunc<TA, TModel>.InvokeFast(set,
                    v is TA || v == null ? (TA)v : (TA)Convert.ChangeType(v, typeof(TA), CultureInfo.InvariantCulture), x)), m);
            });

        /// <summary>ValueNone reaches the view as null, and null from the view is set as ValueNone.</summary>
        public static FSharpFunc<string, Binding<TModel, TMsg>> twoWayOpt<TModel, TA, TMsg>(
            FSharpFunc<TModel, FSharpValueOption<TA>> get, FSharpFunc<FSharpValueOption<TA>, FSharpFunc<TModel, TMsg>> set,
            FSharpOption<FSharpFunc<FSharpFunc<TMsg, Unit>, FSharpFunc<TMsg, Unit>>> wrapDispatch = null) =>
            Named<TModel, TMsg>((vm, m) =>
            {
                var dispatch = Dispatch(vm, wrapDispatch);
                return new ValueSlot<TModel>(
                    x => get.Invoke(x) is { IsSome: true } some ? (object)some.Value : null,
                    (v, x) => dispatch.Invoke(FSharpFunc<FSharpValueOption<TA>, TModel>.InvokeFast(set,
                        v == null ? FSharpValueOption<TA>.ValueNone : FSharpValueOption<TA>.NewValueSome((TA)v), x)),
                    m);
            });

        public static FSharpFunc<string, Binding<TModel, TMsg>> cmd<TModel, TMsg>(
            FSharpFunc<TModel, TMsg> exec,
            FSharpOption<FSharpFunc<FSharpFunc<TMsg, Unit>, FSharpFunc<TMsg, Unit>>> wrapDispatch = null) =>
            cmdParam(FuncConvert.FromFunc((object p, TModel x) => exec.Invoke(x)), wrapDispatch);

        public static FSharpFunc<string, Binding<TModel, TMsg>> cmdParam<TModel, TMsg>(
            FSharpFunc<object, FSharpFunc<TModel, TMsg>> exec,
            FSharpOption<FSharpFunc<FSharpFunc<TMsg, Unit>, FSharpFunc<TMsg, Unit>>> wrapDispatch = null) =>
            Named<TModel, TMsg>((vm, m) =>
            {
                var dispatch = Dispatch(vm, wrapDispatch);
                return new CommandSlot<TModel>(new Command(p => dispatch.Invoke(FSharpFunc<object, TModel>.InvokeFast(exec, p, vm.CurrentModel)), null, false));
            });

        /// <summary>
        /// The command can execute when exec gives ValueSome for the parameter and the current model.
        /// CanExecuteChanged is raised on every new model; with uiBoundCmdParam also whenever WPF
        /// re-queries commands (the parameter may change without a new model).
        /// </summary>
        public static FSharpFunc<string, Binding<TModel, TMsg>> cmdParamIf<TModel, TMsg>(
            FSharpFunc<object, FSharpFunc<TModel, FSharpValueOption<TMsg>>> exec,
            FSharpOption<bool> uiBoundCmdParam = null,
            FSharpOption<FSharpFunc<FSharpFunc<TMsg, Unit>, FSharpFunc<TMsg, Unit>>> wrapDispatch = null) =>
            Named<TModel, TMsg>((vm, m) =>
            {
                var dispatch = Dispatch(vm, wrapDispatch);
                return new CommandSlot<TModel>(new Command(
                    p => { var msg = FSharpFunc<object, TModel>.InvokeFast(exec, p, vm.CurrentModel); if (msg.IsSome) dispatch.Invoke(msg.Value); },
                    p => FSharpFunc<object, TModel>.InvokeFast(exec, p, vm.CurrentModel).IsSome,
                    uiBoundCmdParam != null && uiBoundCmdParam.Value));
            });

        /// <summary>The option form of cmdParamIf: can execute when exec gives Some.</summary>
        public static FSharpFunc<string, Binding<TModel, TMsg>> cmdParamIf<TModel, TMsg>(
            FSharpFunc<object, FSharpFunc<TModel, FSharpOption<TMsg>>> exec,
            FSharpOption<bool> uiBoundCmdParam = null,
            FSharpOption<FSharpFunc<FSharpFunc<TMsg, Unit>, FSharpFunc<TMsg, Unit>>> wrapDispatch = null) =>
            cmdParamIf(FuncConvert.FromFunc((object p, TModel x) =>
                    FSharpFunc<object, TModel>.InvokeFast(exec, p, x) is { } some ? FSharpValueOption<TMsg>.NewValueSome(some.Value) : FSharpValueOption<TMsg>.ValueNone),
                uiBoundCmdParam, wrapDispatch);

        /// <summary>
        /// A child view model over (model, sub-model) while getSubModel gives ValueSome, else null.
        /// The child's messages are the parent's.
        /// </summary>
        public static FSharpFunc<string, Binding<TModel, TMsg>> subModelOpt<TModel, TSubModel, TMsg>(
            FSharpFunc<TModel, FSharpValueOption<TSubModel>> getSubModel,
            FSharpFunc<Unit, FSharpList<Binding<Tuple<TModel, TSubModel>, TMsg>>> bindings) =>
            subModelOpt(getSubModel, FuncConvert.FromFunc((TMsg msg) => msg), bindings);

        /// <summary>As above; the child's messages are wrapped by toMsg.</summary>
        public static FSharpFunc<string, Binding<TModel, TMsg>> subModelOpt<TModel, TSubModel, TSubMsg, TMsg>(
            FSharpFunc<TModel, FSharpValueOption<TSubModel>> getSubModel,
            FSharpFunc<TSubMsg, TMsg> toMsg,
            FSharpFunc<Unit, FSharpList<Binding<Tuple<TModel, TSubModel>, TSubMsg>>> bindings) =>
            Named<TModel, TMsg>((vm, m) => new SubModelSlot<TModel, TSubModel, TSubMsg>(
                x => getSubModel.Invoke(x), FuncConvert.FromFunc((TSubMsg msg) => vm.Dispatch.Invoke(toMsg.Invoke(msg))), bindings, m));

        /// <summary>
        /// An ObservableCollection with one child view model per id. Each child's model is
        /// toBindingModel(model, sub-model); its messages go out as toMsg(id, message).
        /// </summary>
        public static FSharpFunc<string, Binding<TModel, TMsg>> subModelSeq<TModel, TSubModels, TSubModel, TBindingModel, TId, TBindingMsg, TMsg>(
            FSharpFunc<TModel, TSubModels> getSubModels,
            FSharpFunc<Tuple<TModel, TSubModel>, TBindingModel> toBindingModel,
            FSharpFunc<TBindingModel, TId> getId,
            FSharpFunc<Tuple<TId, TBindingMsg>, TMsg> toMsg,
            FSharpFunc<Unit, FSharpList<Binding<TBindingModel, TBindingMsg>>> bindings)
            where TSubModels : IEnumerable<TSubModel> =>
            Named<TModel, TMsg>((vm, m) => new SubModelSeqSlot<TModel, TSubModel, TBindingModel, TId, TBindingMsg>(
                x => getSubModels.Invoke(x), x => toBindingModel.Invoke(x), x => getId.Invoke(x),
                (id, msg) => vm.Dispatch.Invoke(toMsg.Invoke(Tuple.Create(id, msg))), bindings, m));

        /// <summary>The short form: each child's model is (model, sub-model) and its messages are the parent's.</summary>
        public static FSharpFunc<string, Binding<TModel, TMsg>> subModelSeq<TModel, TSubModels, TSubModel, TId, TMsg>(
            FSharpFunc<TModel, TSubModels> getSubModels,
            FSharpFunc<TSubModel, TId> getId,
            FSharpFunc<Unit, FSharpList<Binding<Tuple<TModel, TSubModel>, TMsg>>> bindings)
            where TSubModels : IEnumerable<TSubModel> =>
            subModelSeq<TModel, TSubModels, TSubModel, Tuple<TModel, TSubModel>, TId, TMsg, TMsg>(
                getSubModels, FuncConvert.FromFunc((Tuple<TModel, TSubModel> x) => x), FuncConvert.FromFunc((Tuple<TModel, TSubModel> x) => getId.Invoke(x.Item2)),
                FuncConvert.FromFunc((Tuple<TId, TMsg> x) => x.Item2), bindings);
    }

    /// <summary>
    /// The object the view binds to: one dynamic property per binding name. UpdateModel reads every
    /// binding again and raises PropertyChanged for the values that changed.
    /// </summary>
    public sealed class ViewModel<TModel, TMsg> : DynamicObject, INotifyPropertyChanged
    {
        private readonly Dictionary<string, Slot<TModel>> slots = new Dictionary<string, Slot<TModel>>();
        internal readonly FSharpFunc<TMsg, Unit> Dispatch;
        internal TModel CurrentModel;

        public event PropertyChangedEventHandler PropertyChanged;

        public ViewModel(TModel model, FSharpFunc<TMsg, Unit> dispatch, FSharpList<Binding<TModel, TMsg>> bindings)
        {
            CurrentModel = model;
            Dispatch = dispatch;
            foreach (var binding in bindings)
                slots.Add(binding.Name, binding.Create(this, model));
        }

        public void UpdateModel(TModel model)
        {
            CurrentModel = model;
            foreach (var slot in slots)
                if (slot.Value.Update(model))
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(slot.Key));
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            var found = slots.TryGetValue(binder.Name, out var slot);
            result = found ? slot.Value : null;
            return found;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value) =>
            slots.TryGetValue(binder.Name, out var slot) && slot.TrySet(value, CurrentModel);

        public override IEnumerable<string> GetDynamicMemberNames() => slots.Keys;
    }

    /// <summary>One binding's state in one view model; Value is what the view reads.</summary>
    internal abstract class Slot<TModel>
    {
        public object Value;
        public virtual bool TrySet(object value, TModel model) => false;
        /// <summary>Takes the new model; true when Value changed.</summary>
        public abstract bool Update(TModel model);
    }

    internal sealed class ValueSlot<TModel> : Slot<TModel>
    {
        private readonly Func<TModel, object> get;
        private readonly Action<object, TModel> set;

        public ValueSlot(Func<TModel, object> get, Action<object, TModel> set, TModel model)
        {
            this.get = get;
            this.set = set;
            Value = get(model);
        }

        public override bool TrySet(object value, TModel model)
        {
            if (set == null) return false;
            set(value, model);
            return true;
        }

        public override bool Update(TModel model)
        {
            var value = get(model);
            if (LanguagePrimitives.GenericEquality(value, Value)) return false;
            Value = value;
            return true;
        }
    }

    internal sealed class LazySlot<TModel, TA> : Slot<TModel>
    {
        private readonly Func<TModel, TA> get;
        private readonly Func<TA, TA, bool> equals;
        private readonly Func<TA, object> map;
        private TA source;

        public LazySlot(Func<TModel, TA> get, Func<TA, TA, bool> equals, Func<TA, object> map, TModel model)
        {
            this.get = get;
            this.equals = equals;
            this.map = map;
            source = get(model);
            Value = map(source);
        }

        public override bool Update(TModel model)
        {
            var next = get(model);
            if (equals(next, source)) return false;
            source = next;
            Value = map(next);
            return true;
        }
    }

    internal sealed class CommandSlot<TModel> : Slot<TModel>
    {
        public CommandSlot(Command command) => Value = command;

        public override bool Update(TModel model)
        {
            ((Command)Value).RaiseCanExecuteChanged();
            return false;
        }
    }

    internal sealed class Command : ICommand
    {
        /// <summary>Set by the window loop: adds (true) or removes (false) a handler of WPF's command re-query.</summary>
        internal static Action<EventHandler, bool> UiRequery;

        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;
        private readonly bool uiBound;
        private EventHandler canExecuteChanged;

        public Command(Action<object> execute, Func<object, bool> canExecute, bool uiBound)
        {
            this.execute = execute;
            this.canExecute = canExecute;
            this.uiBound = uiBound;
        }

        public event EventHandler CanExecuteChanged
        {
            add { canExecuteChanged += value; if (uiBound) UiRequery?.Invoke(value, true); }
            remove { canExecuteChanged -= value; if (uiBound) UiRequery?.Invoke(value, false); }
        }

        public bool CanExecute(object parameter) => canExecute == null || canExecute(parameter);

        public void Execute(object parameter) => execute(parameter);

        internal void RaiseCanExecuteChanged()
        {
            if (canExecute != null) canExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    internal sealed class SubModelSlot<TModel, TSubModel, TSubMsg> : Slot<TModel>
    {
        private readonly Func<TModel, FSharpValueOption<TSubModel>> getSubModel;
        private readonly FSharpFunc<TSubMsg, Unit> dispatch;
        private readonly FSharpFunc<Unit, FSharpList<Binding<Tuple<TModel, TSubModel>, TSubMsg>>> bindings;
        private FSharpList<Binding<Tuple<TModel, TSubModel>, TSubMsg>> childBindings;

        public SubModelSlot(Func<TModel, FSharpValueOption<TSubModel>> getSubModel, FSharpFunc<TSubMsg, Unit> dispatch,
            FSharpFunc<Unit, FSharpList<Binding<Tuple<TModel, TSubModel>, TSubMsg>>> bindings, TModel model)
        {
            this.getSubModel = getSubModel;
            this.dispatch = dispatch;
            this.bindings = bindings;
            Update(model);
        }

        public override bool Update(TModel model)
        {
            var sub = getSubModel(model);
            if (sub.IsNone)
            {
                if (Value == null) return false;
                Value = null;
                return true;
            }
            if (Value is ViewModel<Tuple<TModel, TSubModel>, TSubMsg> child)
            {
                child.UpdateModel(Tuple.Create(model, sub.Value));
                return false;
            }
            // The binding list is built on first use, so bindings may refer to themselves (trees).
            childBindings ??= bindings.Invoke(null);
            Value = new ViewModel<Tuple<TModel, TSubModel>, TSubMsg>(Tuple.Create(model, sub.Value), dispatch, childBindings);
            return true;
        }
    }

    internal sealed class SubModelSeqSlot<TModel, TSubModel, TBindingModel, TId, TBindingMsg> : Slot<TModel>
    {
        private readonly Func<TModel, IEnumerable<TSubModel>> getSubModels;
        private readonly Func<Tuple<TModel, TSubModel>, TBindingModel> toBindingModel;
        private readonly Func<TBindingModel, TId> getId;
        private readonly Action<TId, TBindingMsg> dispatch;
        private readonly FSharpFunc<Unit, FSharpList<Binding<TBindingModel, TBindingMsg>>> bindings;
        private FSharpList<Binding<TBindingModel, TBindingMsg>> childBindings;
        private readonly ObservableCollection<ViewModel<TBindingModel, TBindingMsg>> children = new ObservableCollection<ViewModel<TBindingModel, TBindingMsg>>();
        private readonly Dictionary<TId, ViewModel<TBindingModel, TBindingMsg>> byId = new Dictionary<TId, ViewModel<TBindingModel, TBindingMsg>>();

        public SubModelSeqSlot(Func<TModel, IEnumerable<TSubModel>> getSubModels, Func<Tuple<TModel, TSubModel>, TBindingModel> toBindingModel,
            Func<TBindingModel, TId> getId, Action<TId, TBindingMsg> dispatch,
            FSharpFunc<Unit, FSharpList<Binding<TBindingModel, TBindingMsg>>> bindings, TModel model)
        {
            this.getSubModels = getSubModels;
            this.toBindingModel = toBindingModel;
            this.getId = getId;
            this.dispatch = dispatch;
            this.bindings = bindings;
            Value = children;
            Update(model);
        }

        /// <summary>
        /// Children whose id is gone are removed; the others are updated in place and moved to the
        /// position of their sub-model; new ids get a new child. The collection itself stays.
        /// </summary>
        public override bool Update(TModel model)
        {
            var next = new List<KeyValuePair<TId, TBindingModel>>();
            foreach (var sub in getSubModels(model))
            {
                var bindingModel = toBindingModel(Tuple.Create(model, sub));
                next.Add(new KeyValuePair<TId, TBindingModel>(getId(bindingModel), bindingModel));
            }
            var ids = new HashSet<TId>();
            foreach (var item in next) ids.Add(item.Key);
            for (var i = children.Count - 1; i >= 0; i--)
            {
                var id = getId(children[i].CurrentModel);
                if (ids.Contains(id)) continue;
                children.RemoveAt(i);
                byId.Remove(id);
            }
            for (var i = 0; i < next.Count; i++)
            {
                var id = next[i].Key;
                if (byId.TryGetValue(id, out var child))
                {
                    child.UpdateModel(next[i].Value);
                    if (!ReferenceEquals(children[i], child)) children.Move(children.IndexOf(child), i);
                }
                else
                {
                    childBindings ??= bindings.Invoke(null);
                    child = new ViewModel<TBindingModel, TBindingMsg>(next[i].Value, FuncConvert.FromAction((TBindingMsg msg) => dispatch(id, msg)), childBindings);
                    byId.Add(id, child);
                    children.Insert(i, child);
                }
            }
            return false;
        }
    }
}
