using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Elmish.WPF;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;

namespace Da.Tests.ElmishWpf
{
    /// <summary>The view-model core of the Elmish.WPF replacement, driven as the window loop drives it.</summary>
    public class ViewModelTests
    {
        private sealed class Item
        {
            public readonly int Id;
            public readonly string Name;
            public Item(int Id, string Name) { this.Id = Id; this.Name = Name; }
        }

        private sealed class Model
        {
            public readonly int Count;
            public readonly string Text;
            public readonly Item[] Items;
            public Model(int Count, string Text, params Item[] Items) { this.Count = Count; this.Text = Text; this.Items = Items; }
        }

        private static FSharpList<Binding<Tuple<Model, Item>, string>> ItemBindings() =>
            ListModule.OfSeq(new[]
            {
                Binding.oneWay<Tuple<Model, Item>, string, string>(FuncConvert.FromFunc((Tuple<Model, Item> m) => m.Item2.Name)).Invoke("Name"),
                Binding.cmd<Tuple<Model, Item>, string>(FuncConvert.FromFunc((Tuple<Model, Item> m) => "Remove " + m.Item2.Name)).Invoke("Remove"),
            });

        private static FSharpList<Binding<Model, string>> Bindings() =>
            ListModule.OfSeq(new[]
            {
                Binding.oneWay<Model, int, string>(FuncConvert.FromFunc((Model m) => m.Count)).Invoke("Count"),
                Binding.twoWay<Model, string, string>(
                    FuncConvert.FromFunc((Model m) => m.Text),
                    FuncConvert.FromFunc((string v, Model m) => $"SetText {v} (was {m.Text})")).Invoke("Text"),
                Binding.cmd<Model, string>(FuncConvert.FromFunc((Model m) => $"Increment {m.Count}")).Invoke("Increment"),
                Binding.cmdParamIf<Model, string>(FuncConvert.FromFunc((object p, Model m) =>
                    m.Count > 1 ? FSharpValueOption<string>.NewValueSome($"Pick {p}") : FSharpValueOption<string>.ValueNone)).Invoke("Pick"),
                Binding.subModelSeq<Model, Item[], Item, int, string>(
                    FuncConvert.FromFunc((Model m) => m.Items),
                    FuncConvert.FromFunc((Item i) => i.Id),
                    FuncConvert.FromFunc((Unit _) => ItemBindings())).Invoke("Items"),
            });

        private static List<string> Changes(INotifyPropertyChanged vm)
        {
            var changes = new List<string>();
            vm.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
            return changes;
        }

        [Fact]
        public void Values_changes_and_dispatched_messages()
        {
            var sent = new List<string>();
            var vm = new ViewModel<Model, string>(new Model(1, "a"), FuncConvert.FromAction((string msg) => sent.Add(msg)), Bindings());
            dynamic d = vm;
            Assert.Equal(1, (int)d.Count);
            Assert.Equal("a", (string)d.Text);
            var changes = Changes(vm);
            var pick = (ICommand)d.Pick;
            var canExecuteChanged = 0;
            pick.CanExecuteChanged += (_, _) => canExecuteChanged++;
            Assert.False(pick.CanExecute("x"));

            vm.UpdateModel(new Model(1, "a"));
            Assert.Empty(changes);
            vm.UpdateModel(new Model(2, "a"));
            Assert.Equal(new[] { "Count" }, changes);
            Assert.Equal(2, (int)d.Count);
            Assert.Equal(2, canExecuteChanged);
            Assert.True(pick.CanExecute("x"));

            d.Text = "b";
            ((ICommand)d.Increment).Execute(null);
            pick.Execute("x");
            Assert.Equal(new[] { "SetText b (was a)", "Increment 2", "Pick x" }, sent);
            Assert.Equal("a", (string)d.Text); // the view shows the model's value until update changes it
        }

        [Fact]
        public void Children_are_kept_by_id()
        {
            var sent = new List<string>();
            var vm = new ViewModel<Model, string>(new Model(1, "a", new Item(1, "one"), new Item(2, "two"), new Item(3, "three")),
                FuncConvert.FromAction((string msg) => sent.Add(msg)), Bindings());
            dynamic d = vm;
            var items = (ObservableCollection<ViewModel<Tuple<Model, Item>, string>>)d.Items;
            var (two, three) = (items[1], items[2]);
            var threeChanges = Changes(three);

            vm.UpdateModel(new Model(1, "a", new Item(3, "THREE"), new Item(2, "two"), new Item(4, "four")));
            Assert.Same(items, (object)d.Items);
            Assert.Equal(new[] { "THREE", "two", "four" }, items.Select(i => (string)((dynamic)i).Name));
            Assert.Same(three, items[0]);
            Assert.Same(two, items[1]);
            Assert.Equal(new[] { "Name" }, threeChanges);

            ((ICommand)((dynamic)items[2]).Remove).Execute(null);
            Assert.Equal(new[] { "Remove four" }, sent);
        }
    }
}
