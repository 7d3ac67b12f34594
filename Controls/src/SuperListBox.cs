using System;
using System.Buffers;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Collections.Immutable;

namespace Controls
{
	public class SuperListBox : Panel, INotifyPropertyChanged
	{
		public static readonly DependencyProperty controllerProperty =
			DependencyProperty.Register(nameof(Controller), typeof(SuperListBoxController), typeof(SuperListBox),
				new FrameworkPropertyMetadata(null, onControllerChanged));

		public SuperListBoxController Controller
		{
			get => (SuperListBoxController)GetValue(controllerProperty);
			set => SetValue(controllerProperty, value);
		}
		private static void onControllerChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			((SuperListBox)sender).onControllerChanged(args.OldValue as SuperListBoxController);
		}

		public static readonly DependencyProperty dynamicDataContextSourceProperty =
			DependencyProperty.Register(nameof(DynamicDataContextSource), typeof(ISuperListBoxDynamicDataContextSource), typeof(SuperListBox),
				new FrameworkPropertyMetadata(null));

		public ISuperListBoxDynamicDataContextSource DynamicDataContextSource
		{
			get => (ISuperListBoxDynamicDataContextSource)GetValue(dynamicDataContextSourceProperty);
			set => SetValue(dynamicDataContextSourceProperty, value);
		}

		public static readonly DependencyProperty itemsSourceProperty =
			DependencyProperty.Register(nameof(ItemsSource), typeof(System.Collections.IEnumerable), typeof(SuperListBox),
				new FrameworkPropertyMetadata(null, onItemsSourceChanged));

		/// <summary>
		/// Items that can be included declaratively in lieu of calling AddRange in the constructor.
		/// </summary>
		public System.Collections.IEnumerable ItemsSource
		{
			private get => (System.Collections.IEnumerable)GetValue(itemsSourceProperty);
			set => SetValue(itemsSourceProperty, value);
		}
		private static void onItemsSourceChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			((SuperListBox)sender).onItemsSourceChanged(args.OldValue);
		}

		public static readonly DependencyProperty selectedIdProperty =
			DependencyProperty.Register(nameof(SelectedId), typeof(int?), typeof(SuperListBox),
				new FrameworkPropertyMetadata(null, onSelectedIdChanged));

		public int? SelectedId
		{
			get => (int?)GetValue(selectedIdProperty);
			set => SetValue(selectedIdProperty, value);
		}
		private static void onSelectedIdChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			((SuperListBox)sender).onSelectedIdChanged((int?)args.OldValue);
		}
		private bool processSelectedIdChanged = true;

		public static readonly DependencyProperty selectionBrushProperty =
			DependencyProperty.Register(nameof(SelectionBrush), typeof(Brush), typeof(SuperListBox),
				new FrameworkPropertyMetadata(Brushes.Transparent, onSelectionBrushChanged));

		public Brush SelectionBrush
		{
			get => (Brush)GetValue(selectionBrushProperty);
			set => SetValue(selectionBrushProperty, value);
		}
		private static void onSelectionBrushChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			((SuperListBox)sender).onSelectionBrushChanged();
		}

		public static readonly DependencyProperty unfocusedSelectionBrushProperty =
			DependencyProperty.Register(nameof(UnfocusedSelectionBrush), typeof(Brush), typeof(SuperListBox),
				new FrameworkPropertyMetadata(Brushes.LightGray, onUnfocusedSelectionBrushChanged));

		public Brush UnfocusedSelectionBrush
		{
			get => (Brush)GetValue(unfocusedSelectionBrushProperty);
			set => SetValue(unfocusedSelectionBrushProperty, value);
		}
		private static void onUnfocusedSelectionBrushChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			((SuperListBox)sender).onUnfocusedSelectionBrushChanged();
		}

		public static readonly DependencyProperty descendentSelectionBrushProperty =
			DependencyProperty.Register(nameof(DescendentSelectionBrush), typeof(Brush), typeof(SuperListBox),
				new FrameworkPropertyMetadata(Brushes.Transparent, onDescendentSelectionBrushChanged));

		public Brush DescendentSelectionBrush
		{
			get => (Brush)GetValue(descendentSelectionBrushProperty);
			set => SetValue(descendentSelectionBrushProperty, value);
		}
		private static void onDescendentSelectionBrushChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			((SuperListBox)sender).onDescendentSelectionBrushChanged();
		}

		public static readonly DependencyProperty unfocusedDescendentSelectionBrushProperty =
			DependencyProperty.Register(nameof(UnfocusedDescendentSelectionBrush), typeof(Brush), typeof(SuperListBox),
				new FrameworkPropertyMetadata(Brushes.Transparent, onUnfocusedDescendentSelectionBrushChanged));

		public Brush UnfocusedDescendentSelectionBrush
		{
			get => (Brush)GetValue(unfocusedDescendentSelectionBrushProperty);
			set => SetValue(unfocusedDescendentSelectionBrushProperty, value);
		}
		private static void onUnfocusedDescendentSelectionBrushChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			((SuperListBox)sender).onUnfocusedDescendentSelectionBrushChanged();
		}

		// No OneWayToSource, because this is based upon visibility and the scrollbar is only
		// visible if other controls get hidden such that there isn't enough vertical space.
		// We then want the consumer to react to this, but they can't force it to hide via DependencyProperty.
		public static readonly DependencyProperty isScrollBarVisibleProperty =
			DependencyProperty.Register(nameof(IsScrollBarVisible), typeof(bool), typeof(SuperListBox),
				new FrameworkPropertyMetadata(false));

		public bool IsScrollBarVisible
		{
			get => (bool)GetValue(isScrollBarVisibleProperty);
			set => SetValue(isScrollBarVisibleProperty, value);
		}

		public static readonly DependencyProperty externalScrollBarProperty =
			DependencyProperty.Register(nameof(ExternalScrollBar), typeof(ScrollBar), typeof(SuperListBox),
				new FrameworkPropertyMetadata(null, onExternalScrollBarPropertyChanged));

		public ScrollBar ExternalScrollBar
		{
			get => (ScrollBar)GetValue(externalScrollBarProperty);
			set => SetValue(externalScrollBarProperty, value);
		}
		private static void onExternalScrollBarPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			((SuperListBox)sender).onExternalScrollBarPropertyChanged(args);
		}

		public static readonly DependencyProperty trackMouseOverRowIdProperty =
			DependencyProperty.Register(nameof(TrackMouseOverRowId), typeof(bool), typeof(SuperListBox),
				new FrameworkPropertyMetadata(false, onTrackMouseOverRowIdChanged));

		/// <summary>
		/// When false, MouseOverRowId will always remain null.
		/// When becomes set to true, the MouseOverRowId will be updated to reflect MouseOverRowId of that moment.
		/// When becomes set to false, the MouseOverRowId will be set to null.
		/// The MouseOverRowId will be set to null when the mouse is not over a row.
		/// </summary>
		public bool TrackMouseOverRowId
		{
			get => (bool)GetValue(trackMouseOverRowIdProperty);
			set => SetValue(trackMouseOverRowIdProperty, value);
		}
		/// <summary>
		/// Switching on reads the row under the current mouse position at once, instead of waiting
		/// for the next mouse move.
		/// </summary>
		private static void onTrackMouseOverRowIdChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
		{
			var slb = (SuperListBox)sender;
			if (args.NewValue as bool? == true)
			{
				slb.updateMouseOverRowId(Mouse.GetPosition(slb));
			}
			else
			{
				slb.MouseOverRowId = null;
			}
		}

		internal static readonly DependencyPropertyKey mouseOverRowIdKey =
			DependencyProperty.RegisterReadOnly(nameof(MouseOverRowId), typeof(int?), typeof(SuperListBox),
				new UIPropertyMetadata(null));
		public static readonly DependencyProperty mouseOverRowIdProperty =
			mouseOverRowIdKey.DependencyProperty;

		/// <summary>
		/// The id of the row at the mouse's current position if TrackMouseOverRowId is true.
		/// Is null when TrackMouseOverRowId is false, or when the mouse is not over a row.
		/// </summary>
		public int? MouseOverRowId
		{
			get => (int?)GetValue(mouseOverRowIdProperty);
			private set => SetValue(mouseOverRowIdKey, value);
		}

		//####################
		// General Events

		public event Action<int?, SuperListBoxInteractionSource>? SelectionChanged;
		public event Action<IReadOnlyList<int>>? RowsActivated;
		public event Action<IReadOnlyList<(int id, SuperListBoxItemContentPresenter presenter)>>? InternalRowsActivated;
		public event Action<IReadOnlyList<int>>? InternalRowsDeactivated;
		public event Action<double>? ViewportTopYChanged;
		public event Action<SuperListBoxItemExpandedOrCollapsedByUserArgs>? ItemExpandedOrCollapsedByUser;
		/// <summary>
		/// An arbitrary one-up number (signed 64-bit integer)
		/// that increments every time the set of items changes
		/// in any way (count, ordering, data contexts, parentage, templates, visibility).
		/// </summary>
		public long ItemSetId { get; private set; }
		public event Action<long>? ItemSetChanged;

		//####################
		// Events - Standard .NET

		public event PropertyChangedEventHandler? PropertyChanged;

		//####################
		// Tree Structure and Item Ordering

		// Each item has an integer index that does not change while it is present. The indices are zero-based and sequential.
		private readonly List<int> ids;
		/// <summary>
		/// Every per-row list below is indexed by this dense index, not by id or screen order. A
		/// row's parent must have a lower index than the row, because removal renumbers parents
		/// before children.
		/// </summary>
		private readonly Dictionary<int, int> indexById;

		/// <summary>
		/// The order that's currently on screen.
		/// </summary>
		/// <remarks>
		/// Coordinate-System State - Accessed From the UI Thread
		/// </remarks>
		private readonly List<int> orderedIndices;
		/// <summary>
		/// This is the inverse of orderedIndices: for each index, its position in the current
		/// order.
		/// </summary>
		private readonly List<int> indexToOrderIndex;
		private readonly List<object?> dataContexts;
		private readonly List<int> templateIds;
		private readonly List<double> heights;
		private readonly List<int> parentIndices;
		private readonly List<int> depths;
		private readonly List<bool> isCollapsed;
		private readonly List<bool> isFilteredOut;
		private readonly List<bool> isSelectable;
		private readonly List<bool> isHighlightable;
		/// <summary>
		/// This holds -1 for rows hidden by a filter or a collapsed ancestor. Otherwise it is the
		/// row's position in the two visibility lists below.
		/// </summary>
		private readonly List<int> indexToVisibilityTableIndex;
		private readonly List<double> visibilityTableTopYs;
		private readonly List<int> visibilityTableIndices;

		/// <summary>
		/// These hold row indices, not visible positions.
		/// </summary>
		private int? firstSelectableVisibleIndex;
		private int? lastSelectableVisibleIndex;

		private readonly Dictionary<int, (DataTemplate template, Queue<ItemControl> thrownAway)> controlStorageByTemplateId;
		private readonly Dictionary<int, double> templateHeightByTemplateId;
		/// <summary>
		/// Keys are row indices, so every path that renumbers rows empties this dictionary first.
		/// </summary>
		private readonly Dictionary<int, ItemControl> liveControlsByIndex;
		private readonly List<(int id, SuperListBoxItemContentPresenter presenter)> internalRowsActivatedBuf;

		private const double ViewportToLiveportBuffer = 0;

		//####################
		// Content measurement
		// Control management
		// Layout, Scrolling, and Virtualization

		private readonly ItemControl templateMeasurementControl;
		private readonly TranslateTransform translation;
		private readonly ScrollBar scrollBar;
		private readonly SuperListBoxItemPanel itemPanel;

		//####################
		// Scratch buffers

		private static readonly Stack<DepthFirstStackEntry> depthFirstStack = new();
		/// <summary>
		/// These buffers are static and shared by every list. Events raised while one is in use may
		/// hand out that buffer, and a handler that calls back into a mutating method can overwrite
		/// it.
		/// </summary>
		private static readonly Dictionary<int, int> scratchIntDict = new();
		private static readonly Dictionary<int, object?> scratchObjDict = new();
		private static readonly Stack<int> scratchIntStack = new();
		private static readonly List<int> scratchIntList = new();
		private static readonly HashSet<int> scratchIntSet = new();

		//####################
		// Selection

		private readonly HashSet<int> highlightedIndicesSet;
		private ImmutableArray<int>? cachedHighlightedIds;

		// Precondition: if not null, then the item at the given index is not filtered out.
		// It may be collapsed though.
		private int? selectedIndex;
		private int? lowestVisibleAncestorOfSelectedItemIndex;
		private double? storedCurrentSelectionOffset;

		//####################
		// Interaction

		private readonly SuperListBoxInteractionOptions localInteractionOptions;

		//####################
		// Metadata about the current state of the list

		// - In this class, we abuse the word "Interval" in a few different ways:
		//     - In the comments below, we're just speaking about the actual mathematical object.
		//     - In properties and variable names, we use the term to mean "the coordinates of the start and end points of that interval,"
		//       i.e. really a `(double TopY, double Height)` tuple, plus some helper methods and properties.
		// - Crucially, in an Interval, the top value comes first, then the height.
		//
		// In virtual coordinate space (which goes from 0 to contentInterval.Height):
		// - contentInterval tells us what exact interval is filled with content, including collapsed content, across the entire control;
		// - currentViewport tells us the amount of that content that is actually currently *displayed*;
		// - and currentLiveport tells us the amount of that content that was rendered into actual WPF controls.

		private Interval contentInterval;
		private Interval currentViewport;
		private Interval currentLiveport;

		private bool isItemsSourcePending;

		#region Constructors

		public SuperListBox()
		{
			ids = new();
			indexById = new();
			orderedIndices = new();
			indexToOrderIndex = new();
			dataContexts = new();
			templateIds = new();
			heights = new();
			parentIndices = new();
			depths = new();
			isCollapsed = new();
			isFilteredOut = new();
			isSelectable = new();
			isHighlightable = new();
			indexToVisibilityTableIndex = new();
			visibilityTableTopYs = new();
			visibilityTableIndices = new();
			controlStorageByTemplateId = new();
			templateHeightByTemplateId = new();
			liveControlsByIndex = new();
			internalRowsActivatedBuf = new();
			highlightedIndicesSet = new();
			localInteractionOptions = new();

			var translation = new TranslateTransform();
			var itemPanel = new SuperListBoxItemPanel(this)
			{
				RenderTransform = translation
			};
			var scrollBar = new ScrollBar { Orientation = Orientation.Vertical };
			scrollBar.ValueChanged += onScrollBarValueChanged;
			scrollBar.IsVisibleChanged += onScrollBarIsVisibleChanged;
			this.translation = translation;
			this.scrollBar = scrollBar;
			this.itemPanel = itemPanel;
			// The scroll bar is added after the item panel so it draws on top.
			Children.Add(itemPanel);
			Children.Add(scrollBar);
			// Fixes broken input bug.
			Background = Brushes.Transparent;
			// Rows lie on a translated panel that extends beyond this control, and clipping stops
			// them drawing outside it.
			ClipToBounds = true;
			// This needs the itemPanel field, which is assigned above. The measurement control is
			// a hidden child of the item panel and is never handed to a row.
			templateMeasurementControl = createItemControl();
			Focusable = true;
			FocusVisualStyle = null;
			Loaded += SuperListBox_Loaded;
		}

		/// <summary>
		/// Before Loaded, processing is deferred. Item templates are looked up with
		/// TryFindResource, which can only find resources of ancestors once the control sits in the
		/// tree.
		/// </summary>
		private void onItemsSourceChanged(object? oldItemsSource)
		{
			if (IsLoaded)
			{
				processItemsSource();
			}
			else
			{
				isItemsSourcePending = true;
			}
		}
		private void SuperListBox_Loaded(object sender, RoutedEventArgs e)
		{
			if (isItemsSourcePending)
			{
				processItemsSource();
			}
			isItemsSourcePending = false;
		}
		private void processItemsSource()
		{
			// Any rows added before, through the API or an earlier ItemsSource, are dropped.
			Clear();
			if (ItemsSource is not null)
			{
				if (ItemsSource is IEnumerable<SuperListBoxItem> items)
				{
					// The items source already consists of SuperListBoxItem instances.
					AddRange(items);
				}
				else
				{
					// Any other objects become top-level rows with their position as id and themselves as data context.
					AddRange(ItemsSource.Cast<object>().Select((dc, idx) =>
						new SuperListBoxItem(idx, dc, null, 0, true, false, false, false, false)));
				}
			}
		}

		#endregion

		//################################################################

		#region Methods - Mutation

		//####################
		// Item Collection Modification

		public int Count => ids.Count;
		public int NumVisible => visibilityTableIndices.Count;
		/// <summary>
		/// The ids of the highlighted rows, kept until the highlights change.
		/// </summary>
		public IReadOnlyList<int> HighlightedIds => cachedHighlightedIds ??= highlightedIndicesSet.Select(i => ids[i]).ToImmutableArray();

		/// <summary>
		/// Inserts the given IDs at the appropriate order index.
		/// </summary>
		public void InsertAtOrdered(IEnumerable<SuperListBoxItem> items, int orderIndex, int? itemsLengthHint)
		{
			if (itemsLengthHint is null)
			{
				// Try the to get the items' length for free if we can.
				// We can predict the number of indices appended to `orderedIndices`,
				// as well as the number of indices at the end of `orderedIndices` that need to be shifted.
				if (items is ICollection<SuperListBoxItem> collection)
				{
					itemsLengthHint = collection.Count;
				}
			}

			// Collect the ancestor chain of the item before the insertion point so that the new items can find their place.
			scratchIntList.Clear();
			// This seeds the stack with the ancestor chain of the row just before the insertion
			// point. New rows may only attach to that row or one of its ancestors.
			var indexingPathIdx = orderedIndices.Count == 0 || orderIndex == 0 ? -1 : orderedIndices[orderIndex - 1];
			while (indexingPathIdx >= 0)
			{
				scratchIntList.Add(indexingPathIdx);
				indexingPathIdx = parentIndices[indexingPathIdx];
			}
			scratchIntStack.Clear();
			scratchIntStack.Push(-1);
			for (var i = scratchIntList.Count - 1; i >= 0; i--)
			{
				scratchIntStack.Push(scratchIntList[i]);
			}

			bool highlightsChanged = false;
			// With a known length the tail is shifted once instead of once per row. Example: 5
			// entries, orderIndex 2 and a hint of 3 grow the list to 8 and move entries 2 to 4
			// into 5 to 7.
			if (itemsLengthHint is not null)
			{
				// Make room in ordered indices for the new items
				for (var i = 1; i <= itemsLengthHint.Value; i++)
				{
					orderedIndices.Add(-1);
				}
				for (var i = orderedIndices.Count - 1; i >= orderIndex + itemsLengthHint.Value; i--)
				{
					orderedIndices[i] = orderedIndices[i - itemsLengthHint.Value];
				}
			}

			var numInserted = 0;
			var orderIdx = orderIndex;
			foreach (var item in items)
			{
				if (!item.IsValid)
				{
					throw new InvalidOperationException($"error when adding invalid item: make sure you are not calling the default constructor of {nameof(SuperListBoxItem)}");
				}
				if (indexById.ContainsKey(item.Id))
				{
					throw new InvalidOperationException($"error when adding item {item.Id}: an item with id {item.Id} is already present");
				}
				numInserted++;
				var index = ids.Count;
				indexById.Add(item.Id, index);
				ids.Add(item.Id);
				if (itemsLengthHint is null)
				{
					orderedIndices.Insert(orderIdx, index);
				}
				else
				{
					orderedIndices[orderIdx] = index;
				}
				indexToOrderIndex.Add(orderIdx);
				orderIdx++;
				dataContexts.Add(item.DataContext);
				// Heights are cached per template id. The first row measured with a template
				// decides the height of every row using it, whatever its own data context.
				if (!templateHeightByTemplateId.TryGetValue(item.TemplateId, out var height))
				{
					// Measure using a new control with the right template applied.
					// Important: you must reset the size to zero before calling, because otherwise it will just do nothing
					// because it thinks the desired size of the control is unchanged because it was measured as returning
					// zero before because it had no template, and the base implementation of MeasureOverride does nothing
					// if the size doesn't change.
					// Source: https://referencesource.microsoft.com/#WindowsBase/Base/System/Windows/UIElement.cs,d9e8502b8bd2a384
					templateMeasurementControl.Root.Measure(new Size(0, 0));
					setItemTemplate(templateMeasurementControl, item.TemplateId);
					templateMeasurementControl.Presenter.Content = item.DataContext;
					templateMeasurementControl.Root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					templateHeightByTemplateId[item.TemplateId] = templateMeasurementControl.Root.DesiredSize.Height;
					height = templateMeasurementControl.Root.DesiredSize.Height;
				}
				templateIds.Add(item.TemplateId);
				heights.Add(height);
				var parentIdx = -1;
				if (item.ParentId.HasValue && !indexById.TryGetValue(item.ParentId.Value, out parentIdx))
				{
					throw new InvalidOperationException($"error when adding item {item.Id}: invalid ParentId - there is no item with id {item.ParentId} present");
				}
				// The stack holds the ancestors still open at the insertion point, with -1 for the
				// root. A row whose parent is not on it would break the depth-first order, so
				// popping to empty throws.
				while (scratchIntStack.Count > 0 && scratchIntStack.Peek() != parentIdx)
				{
					scratchIntStack.Pop();
				}
				if (scratchIntStack.Count == 0)
				{
					throw new InvalidOperationException($"error when adding item {item.Id}: invalid ParentId - the item with id {item.Id} is already closed to new children at this point in the item ordering");
				}
				scratchIntStack.Push(index);

				parentIndices.Add(parentIdx);
				if (parentIdx >= 0)
				{
					// Filtered-out ancestors add no depth, matching the depth rules in
					// updateVisibilityTable.
					depths.Add(depths[parentIdx] + (isFilteredOut[parentIdx] ? 0 : 1));
				}
				else
				{
					depths.Add(0);
				}
				isCollapsed.Add(item.IsCollapsed);
				isFilteredOut.Add(item.IsFilteredOut);
				isSelectable.Add(item.IsSelectable);
				isHighlightable.Add(item.IsHighlightable);
				indexToVisibilityTableIndex.Add(-1);
				if (item.IsHighlighted)
				{
					highlightsChanged |= highlightedIndicesSet.Add(index);
				}
			}
			// The count is checked only after every row has been stored, so on a mismatch the
			// added rows stay in the tables.
			if (itemsLengthHint is not null && itemsLengthHint != numInserted)
			{
				// Bad itemsLengthHint
				throw new InvalidOperationException("the itemsLengthHint did not match the actual number of inserted items");
			}
			// The items after the inserted segment have moved.
			for (var i = orderIdx; i < orderedIndices.Count; i++)
			{
				indexToOrderIndex[orderedIndices[i]] = i;
			}

			// The first row after the inserted block must still find its parent among the open
			// ancestors. Otherwise the block cut into the middle of a subtree.
			if (orderIndex + numInserted < orderedIndices.Count)
			{
				// Check that inserting these items didn't break the hierarchy
				var pathIdxOfFirstChild = parentIndices[orderedIndices[orderIndex + numInserted]];
				if (pathIdxOfFirstChild >= 0)
				{
					while (scratchIntStack.Count > 0 && scratchIntStack.Peek() != pathIdxOfFirstChild)
					{
						scratchIntStack.Pop();
					}
					if (scratchIntStack.Count == 0)
					{
						throw new InvalidOperationException("inserting the items breaks the hierarchy after the inserted segment");
					}
				}
			}

			updateVisibilityTable(updateItemDepths: false);
			InvalidateMeasure();
			ItemSetId++;
			ItemSetChanged?.Invoke(ItemSetId);
			if (highlightsChanged)
			{
				cachedHighlightedIds = null;
				Controller?.SignalHighlightsChanged(SuperListBoxInteractionSource.API);
			}

			OnPropertyChanged(nameof(Count));
		}
		/// <summary>
		/// Appends the given IDs in the given order: equivalent to <code>InsertAtOrdered(items, this.Count);</code> but slightly more efficient.
		/// </summary>
		public void AddRange(IEnumerable<SuperListBoxItem> items)
		{
			scratchIntList.Clear();
			// Appending means new rows may only attach to the last row or one of its ancestors.
			var itemIdx = orderedIndices.Count == 0 ? -1 : orderedIndices[^1];
			while (itemIdx >= 0)
			{
				scratchIntList.Add(itemIdx);
				itemIdx = parentIndices[itemIdx];
			}
			scratchIntStack.Clear();
			scratchIntStack.Push(-1);
			for (var i = scratchIntList.Count - 1; i >= 0; i--)
			{
				scratchIntStack.Push(scratchIntList[i]);
			}

			var highlightsChanged = false;
			foreach (var item in items)
			{
				// A throw part-way leaves earlier rows of this call already added.
				if (!item.IsValid)
				{
					throw new InvalidOperationException($"error when adding invalid item: make sure you are not calling the default constructor of {nameof(SuperListBoxItem)}");
				}
				if (indexById.ContainsKey(item.Id))
				{
					throw new InvalidOperationException($"error when adding item {item.Id}: an item with id {item.Id} is already present");
				}
				// The parent is checked before anything is added, so a row refused here leaves the
				// per-row lists in step.
				var parentIdx = -1;
				if (item.ParentId.HasValue && !indexById.TryGetValue(item.ParentId.Value, out parentIdx))
				{
					throw new InvalidOperationException($"error when adding item {item.Id}: invalid ParentId - there is no item with id {item.ParentId} present");
				}
				while (scratchIntStack.Count > 0 && scratchIntStack.Peek() != parentIdx)
				{
					scratchIntStack.Pop();
				}
				if (scratchIntStack.Count == 0)
				{
					throw new InvalidOperationException($"error when adding item {item.Id}: invalid ParentId - the item with id {item.Id} is already closed to new children at this point in the item ordering");
				}
				var index = ids.Count;
				indexById.Add(item.Id, index);
				ids.Add(item.Id);
				orderedIndices.Add(index);
				// The new order index equals the new index, because orderedIndices always has one
				// entry per row.
				indexToOrderIndex.Add(index);
				dataContexts.Add(item.DataContext);
				if (!templateHeightByTemplateId.TryGetValue(item.TemplateId, out var height))
				{
					// Measure using a new control with the right template applied.
					// Important: you must reset the size to zero before calling, because otherwise it will just do nothing
					// because it thinks the desired size of the control is unchanged because it was measured as returning
					// zero before because it had no template, and the base implementation of MeasureOverride does nothing
					// if the size doesn't change.
					// Source: https://referencesource.microsoft.com/#WindowsBase/Base/System/Windows/UIElement.cs,d9e8502b8bd2a384
					templateMeasurementControl.Root.Measure(new Size(0, 0));
					setItemTemplate(templateMeasurementControl, item.TemplateId);
					templateMeasurementControl.Presenter.Content = item.DataContext;
					templateMeasurementControl.Root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					templateHeightByTemplateId[item.TemplateId] = templateMeasurementControl.Root.DesiredSize.Height;
					height = templateMeasurementControl.Root.DesiredSize.Height;
				}
				templateIds.Add(item.TemplateId);
				heights.Add(height);
				scratchIntStack.Push(index);

				parentIndices.Add(parentIdx);
				if (parentIdx >= 0)
				{
					depths.Add(depths[parentIdx] + (isFilteredOut[parentIdx] ? 0 : 1));
				}
				else
				{
					depths.Add(0);
				}
				isCollapsed.Add(item.IsCollapsed);
				isFilteredOut.Add(item.IsFilteredOut);
				isSelectable.Add(item.IsSelectable);
				isHighlightable.Add(item.IsHighlightable);
				indexToVisibilityTableIndex.Add(-1);
				if (item.IsHighlighted)
				{
					highlightsChanged |= highlightedIndicesSet.Add(index);
				}
			}

			updateVisibilityTable(updateItemDepths: false);
			InvalidateMeasure();
			ItemSetId++;
			ItemSetChanged?.Invoke(ItemSetId);
			if (highlightsChanged)
			{
				cachedHighlightedIds = null;
				Controller?.SignalHighlightsChanged(SuperListBoxInteractionSource.API);
			}

			OnPropertyChanged(nameof(Count));
		}

		/// <summary>
		/// Inserts any number of ordered segments at the appropriate ordered location.
		/// Each segment is inserted directly after the subtree of its parent, or at the end for top-level segments.
		/// </summary>
		public void Insert(SuperListBoxItemSegments segments)
		{
			insertPreamble(segments);
			var highlightsChanged = false;
			insertLoop(segments, ref highlightsChanged);
			updateVisibilityTable(updateItemDepths: false);
			InvalidateMeasure();
			ItemSetId++;
			ItemSetChanged?.Invoke(ItemSetId);
			if (highlightsChanged)
			{
				cachedHighlightedIds = null;
				Controller?.SignalHighlightsChanged(SuperListBoxInteractionSource.API);
			}

			OnPropertyChanged(nameof(Count));
		}

		/// <summary>
		/// This moves existing entries right to open gaps for every segment, walking orderedIndices
		/// from the end so that nothing is overwritten before it is copied. A segment with a parent
		/// gets the slots directly after its parent's row. The top-level segment gets the slots at
		/// the very end.
		/// </summary>
		private void insertPreamble(SuperListBoxItemSegments segments)
		{
			// initialize dict
			scratchIntDict.Clear();
			// This maps parent index to segment number, with -1 for the top level. Dictionary.Add
			// throws on a second segment for the same parent, and indexById throws if the parent
			// id is unknown.
			for (var i = 0; i < segments.segments.Count; i++)
			{
				var pid = segments.segments[i].idToFollow;
				scratchIntDict.Add(pid.HasValue ? indexById[pid.Value] : -1, i);
			}

			// store "future" parent ids because they will have been shifted by the time we reach the parent
			// instead, we hold out until we reach them and *then* shift
			scratchIntStack.Clear();

			// one pass to free up the indexes
			var oldIndex = orderedIndices.Count - 1;
			for (var i = 1; i <= segments.items.Count; i++)
			{
				orderedIndices.Add(-1);
			}
			var order = CollectionsMarshal.AsSpan(orderedIndices);

			var newIndex = order.Length - 1;
			var remaining = scratchIntDict.Count;

			// top level case
			if (scratchIntDict.TryGetValue(-1, out var segmentIdx))
			{
				// first, set data for ordered indices
				remaining--;
				var toInsert = segments.segments[segmentIdx].count;
				var moveBy = newIndex - toInsert;
				// we're sure this lookup will be hit, as it is the sentinelvalue -1
				scratchIntStack.Push(moveBy + 1);
				newIndex = moveBy;
			}

			// Once every parent has been found the walk stops. All entries before the first gap
			// keep their positions and their indexToOrderIndex values.
			if (remaining > 0)
			{
				// standard case
				while (newIndex >= 0)
				{
					var item = order[oldIndex];
					oldIndex--;
					if (scratchIntDict.TryGetValue(item, out segmentIdx))
					{
						remaining--;
						var toInsert = segments.segments[segmentIdx].count;
						var moveBy = newIndex - toInsert;
						scratchIntStack.Push(moveBy + 1);
						// The parent row lands just before its gap. Its existing children were
						// copied earlier in the backward walk and now sit after the new segment.
						order[moveBy] = item;
						indexToOrderIndex[item] = moveBy;
						newIndex = moveBy - 1;
						if (remaining == 0)
						{
							break;
						}
					}
					else
					{
						order[newIndex] = item;
						indexToOrderIndex[item] = newIndex;
						newIndex--;
					}
				}
			}
		}

		private void insertLoop(SuperListBoxItemSegments segments, ref bool highlightsChanged)
		{
			var items = CollectionsMarshal.AsSpan(segments.items);
			foreach (var (itemOffset, count, _) in segments.segments)
			{
				// This is the first order slot reserved for this segment by insertPreamble.
				var index = scratchIntStack.Pop();
				var span = items.Slice(itemOffset, count);
				foreach (var item in span)
				{
					if (!item.IsValid)
					{
						throw new InvalidOperationException($"error when adding invalid item: make sure you are not calling the default constructor of {nameof(SuperListBoxItem)}");
					}
					// New rows always take the next free index, so indices stay dense. Order lives
					// separately in orderedIndices.
					var itemIndex = ids.Count;
					// it's important that id <-> index mapping is done at the very
					// beginning
					indexById.Add(item.Id, itemIndex);
					ids.Add(item.Id);
					orderedIndices[index] = itemIndex;
					indexToOrderIndex.Add(index);
					index++;
					dataContexts.Add(item.DataContext);
					// measure item's height
					if (!templateHeightByTemplateId.TryGetValue(item.TemplateId, out var height))
					{
						// Measure using a new control with the right template applied.
						// Important: you must reset the size to zero before calling, because otherwise it will just do nothing
						// because it thinks the desired size of the control is unchanged because it was measured as returning
						// zero before because it had no template, and the base implementation of MeasureOverride does nothing
						// if the size doesn't change.
						// Source: https://referencesource.microsoft.com/#WindowsBase/Base/System/Windows/UIElement.cs,d9e8502b8bd2a384
						templateMeasurementControl.Root.Measure(new Size(0, 0));
						setItemTemplate(templateMeasurementControl, item.TemplateId);
						templateMeasurementControl.Presenter.Content = item.DataContext;
						templateMeasurementControl.Root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
						templateHeightByTemplateId[item.TemplateId] = templateMeasurementControl.Root.DesiredSize.Height;
						height = templateMeasurementControl.Root.DesiredSize.Height;
					}
					templateIds.Add(item.TemplateId);
					heights.Add(height);

					// Unlike AddRange and InsertAtOrdered, no ancestor stack is checked here. The
					// parent only has to exist, either already or earlier in the same call.
					var parentIdx = -1;
					if (item.ParentId.HasValue && !indexById.TryGetValue(item.ParentId.Value, out parentIdx))
					{
						throw new InvalidOperationException($"error when adding item {item.Id}: invalid ParentId - there is no item with id {item.ParentId} present");
					}
					parentIndices.Add(parentIdx);
					if (parentIdx >= 0)
					{
						depths.Add(depths[parentIdx] + (isFilteredOut[parentIdx] ? 0 : 1));
					}
					else
					{
						depths.Add(0);
					}
					isCollapsed.Add(item.IsCollapsed);
					isFilteredOut.Add(item.IsFilteredOut);
					isSelectable.Add(item.IsSelectable);
					isHighlightable.Add(item.IsHighlightable);
					indexToVisibilityTableIndex.Add(-1);
					if (item.IsHighlighted)
					{
						highlightsChanged |= highlightedIndicesSet.Add(itemIndex);
					}
				}
			}
		}

		/// <summary>
		/// Every live control is returned before rows are renumbered, because liveControlsByIndex
		/// is keyed by index and its keys would point at the wrong rows afterwards.
		/// </summary>
		private void removePreamble()
		{
			scratchIntList.Clear();
			scratchSuperListBoxRowDataContextList.Clear();
			foreach (var (index, control) in liveControlsByIndex)
			{
				var id = ids[index];
				scratchIntList.Add(id);
				scratchSuperListBoxRowDataContextList.Add(new SuperListBoxRowDataContext(id, control.Presenter.Content));
				returnItemControl(control);
			}
			liveControlsByIndex.Clear();
			if (scratchIntList.Count > 0)
			{
				InternalRowsDeactivated?.Invoke(scratchIntList);
			}
			if (DynamicDataContextSource is not null)
			{
				DynamicDataContextSource.OnDataContextsHidden(scratchSuperListBoxRowDataContextList);
				scratchSuperListBoxRowDataContextList.Clear();
			}
		}

		/// <summary>
		/// This collects the indices to remove into scratchIntSet and returns the lowest one. An
		/// unknown id throws from indexById before anything is compacted, but after the live
		/// controls are already returned.
		/// </summary>
		private int collectIndicesToRemove(IReadOnlyCollection<int> ids, ref bool highlightsChanged)
		{
			var minRemovedIndex = this.ids.Count;
			scratchIntSet.Clear();
			foreach (var id in ids)
			{
				var index = indexById[id];
				scratchIntSet.Add(index);
				minRemovedIndex = Math.Min(minRemovedIndex, index);
				highlightsChanged |= highlightedIndicesSet.Remove(index);
			}

			return minRemovedIndex;
		}

		/// <summary>
		/// This compacts every per-index list in place from minRemovedIndex upward. scratchIntDict
		/// records old index to new index for each kept row. Example: removing index 2 of 5 maps 3
		/// to 2 and 4 to 3, and numRemoved is 1.
		/// </summary>
		private (int compressedIndex, int numRemoved) removeMainLoop(int minRemovedIndex)
		{
			// All indices before minRemovedIndex are unaffected.
			var newIdx = minRemovedIndex;
			scratchIntDict.Clear();
			for (var srcIdx = minRemovedIndex; srcIdx < this.ids.Count; srcIdx++)
			{
				var id = ids[srcIdx];
				if (scratchIntSet.Contains(srcIdx))
				{
					indexById.Remove(id);
				}
				else
				{
					scratchIntDict[srcIdx] = newIdx;
					indexById[id] = newIdx;
					ids[newIdx] = id;
					dataContexts[newIdx] = dataContexts[srcIdx];
					templateIds[newIdx] = templateIds[srcIdx];
					heights[newIdx] = heights[srcIdx];
					var parentIdx = parentIndices[srcIdx];
					// A parent below minRemovedIndex keeps its index. A higher parent must already
					// have been renumbered, which relies on a parent having a lower index than its
					// children. A removed parent is absent from the map, so its surviving child
					// throws.
					if (parentIdx >= minRemovedIndex)
					{
						if (!scratchIntDict.TryGetValue(parentIdx, out parentIdx))
						{
							throw new InvalidOperationException($"You cannot remove an item without removing all its children. In this case, child {this.ids[srcIdx]} was left orphaned.");
						}
					}
					parentIndices[newIdx] = parentIdx;
					depths[newIdx] = depths[srcIdx];
					isCollapsed[newIdx] = isCollapsed[srcIdx];
					isFilteredOut[newIdx] = isFilteredOut[srcIdx];
					isSelectable[newIdx] = isSelectable[srcIdx];
					isHighlightable[newIdx] = isHighlightable[srcIdx];
					newIdx++;
				}
			}

			var numRemoved = this.ids.Count - newIdx;
			this.ids.RemoveRange(newIdx, numRemoved);
			dataContexts.RemoveRange(newIdx, numRemoved);
			templateIds.RemoveRange(newIdx, numRemoved);
			heights.RemoveRange(newIdx, numRemoved);
			parentIndices.RemoveRange(newIdx, numRemoved);
			depths.RemoveRange(newIdx, numRemoved);
			isCollapsed.RemoveRange(newIdx, numRemoved);
			isFilteredOut.RemoveRange(newIdx, numRemoved);
			isSelectable.RemoveRange(newIdx, numRemoved);
			isHighlightable.RemoveRange(newIdx, numRemoved);

			// The selection and the highlights are kept by index, so the kept rows take their new
			// index there too. A removed selected row is cleared by the caller.
			if (selectedIndex.HasValue && scratchIntDict.TryGetValue(selectedIndex.Value, out var newSelectedIndex))
			{
				selectedIndex = newSelectedIndex;
			}
			if (lowestVisibleAncestorOfSelectedItemIndex.HasValue && scratchIntDict.TryGetValue(lowestVisibleAncestorOfSelectedItemIndex.Value, out var newAncestorIndex))
			{
				lowestVisibleAncestorOfSelectedItemIndex = newAncestorIndex;
			}
			var keptHighlights = highlightedIndicesSet.Select(i => scratchIntDict.TryGetValue(i, out var n) ? n : i).ToArray();
			highlightedIndicesSet.Clear();
			highlightedIndicesSet.UnionWith(keptHighlights);

			return (newIdx, numRemoved);
		}

		/// <summary>
		/// Order entries for rows below minRemovedIndex keep their value but may shift left.
		/// Entries for removed rows are dropped, and the rest take their new index from
		/// scratchIntDict. Only the tail of each list is cut afterwards.
		/// </summary>
		private void removeOrderedIndicesLoop(int minRemovedIndex, int compressedIndex, int numToRemove)
		{
			var orderedIndices = CollectionsMarshal.AsSpan(this.orderedIndices);
			var indexToOrderIndex = CollectionsMarshal.AsSpan(this.indexToOrderIndex);
			// In the ordered indices, the unaffected indices at the beginning remain the same,
			// but their effect on the target position is 0. srcIdx determines the target position.
			var srcIdx = 0;
			// Entries before the first affected one are already in place, so copying starts there.
			while (orderedIndices[srcIdx] < minRemovedIndex)
			{
				srcIdx++;
			}
			var targetIdx = srcIdx;
			for (var i = srcIdx; i < this.orderedIndices.Count; i++)
			{
				var oldIndex = orderedIndices[i];
				if (oldIndex < minRemovedIndex)
				{
					orderedIndices[targetIdx] = oldIndex;
					indexToOrderIndex[oldIndex] = targetIdx;
					targetIdx++;
				}
				else if (!scratchIntSet.Contains(oldIndex))
				{
					var newIndex = scratchIntDict[oldIndex];
					orderedIndices[targetIdx] = newIndex;
					indexToOrderIndex[newIndex] = targetIdx;
					targetIdx++;
				}
			}
			this.indexToOrderIndex.RemoveRange(compressedIndex, numToRemove);
			this.orderedIndices.RemoveRange(compressedIndex, numToRemove);
			// Only the length is fixed here. updateVisibilityTable rewrites every value
			// afterwards.
			indexToVisibilityTableIndex.RemoveRange(compressedIndex, numToRemove);
		}

		public void Remove(IReadOnlyCollection<int> ids)
		{
			if (ids.Count == 0)
			{
				return;
			}
			removePreamble();

			var highlightsChanged = false;
			var minRemovedIndex = collectIndicesToRemove(ids, ref highlightsChanged);

			// This must be checked now, while scratchIntSet and selectedIndex still use the old
			// indices.
			var selectionChanged = selectedIndex is not null && scratchIntSet.Contains(selectedIndex.Value);

			var (compressedIndex, numRemoved) = removeMainLoop(minRemovedIndex);

			removeOrderedIndicesLoop(minRemovedIndex, compressedIndex, numRemoved);

			if (selectionChanged)
			{
				select(null, false);
			}
			if (highlightsChanged)
			{
				cachedHighlightedIds = null;
			}
			updateVisibilityTable(updateItemDepths: false);
			InvalidateMeasure();
			ItemSetId++;
			ItemSetChanged?.Invoke(ItemSetId);
			if (selectionChanged)
			{
				publishSelectedIdChange(SuperListBoxInteractionSource.API);
			}
			if (highlightsChanged)
			{
				Controller?.SignalHighlightsChanged(SuperListBoxInteractionSource.API);
			}

			OnPropertyChanged(nameof(Count));
		}
		/// <summary>
		/// Removes the given rows and then inserts the given segments as a single update,
		/// so that the change notifications are raised only once.
		///
		/// Note that the individual requirements of each function do still hold individually, e.g. you can't remove an item
		/// without also removing its children in the same call, even if you add a child to it in the same <paramref name="segmentsToInsert"/>.
		/// <see cref="Remove"/> will break because at the time of removal, the child is not yet added.
		/// </summary>
		public void InsertAndRemove(
			SuperListBoxItemSegments segmentsToInsert,
			IReadOnlyCollection<int> idsToRemove
		)
		{
			if (segmentsToInsert.items.Count == 0 && idsToRemove.Count == 0)
			{
				return;
			}

			// used to track what has happened, so we can do expensive system-wide things only if needed
			var highlightsChanged = false;
			var selectionChanged = false;

			if (idsToRemove.Count > 0)
			{
				removePreamble();
				// Removal runs before insertion, so ParentIds in segmentsToInsert are resolved
				// against the list after the removal.
				var minRemovedIndex = collectIndicesToRemove(idsToRemove, ref highlightsChanged);
				selectionChanged = selectedIndex is not null && scratchIntSet.Contains(selectedIndex.Value);
				var (compressedIndex, numRemoved) = removeMainLoop(minRemovedIndex);
				removeOrderedIndicesLoop(minRemovedIndex, compressedIndex, numRemoved);
			}

			if (segmentsToInsert.items.Count > 0)
			{
				insertPreamble(segmentsToInsert);
				insertLoop(segmentsToInsert, ref highlightsChanged);
			}
			if (selectionChanged)
			{
				select(null, false);
			}
			if (highlightsChanged)
			{
				cachedHighlightedIds = null;
			}
			updateVisibilityTable(updateItemDepths: false);
			InvalidateMeasure();
			ItemSetId++;
			ItemSetChanged?.Invoke(ItemSetId);
			if (selectionChanged)
			{
				publishSelectedIdChange(SuperListBoxInteractionSource.API);
			}
			if (highlightsChanged)
			{
				Controller?.SignalHighlightsChanged(SuperListBoxInteractionSource.API);
			}

			OnPropertyChanged(nameof(Count));
		}

		/// <summary>
		/// Controls are returned and listeners told before the tables are cleared, since the events
		/// need the ids.
		/// </summary>
		public void Clear()
		{
			scratchIntList.Clear();
			scratchSuperListBoxRowDataContextList.Clear();
			foreach (var (index, control) in liveControlsByIndex)
			{
				var id = ids[index];
				scratchIntList.Add(id);
				scratchSuperListBoxRowDataContextList.Add(new SuperListBoxRowDataContext(id, control.Presenter.Content));
				returnItemControl(control);
			}
			liveControlsByIndex.Clear();
			if (scratchIntList.Count > 0)
			{
				InternalRowsDeactivated?.Invoke(scratchIntList);
			}
			if (DynamicDataContextSource is not null)
			{
				DynamicDataContextSource.OnDataContextsHidden(scratchSuperListBoxRowDataContextList);
				scratchSuperListBoxRowDataContextList.Clear();
			}

			ids.Clear();
			indexById.Clear();
			orderedIndices.Clear();
			indexToOrderIndex.Clear();
			dataContexts.Clear();
			templateIds.Clear();
			heights.Clear();
			parentIndices.Clear();
			depths.Clear();
			isCollapsed.Clear();
			isFilteredOut.Clear();
			isSelectable.Clear();
			isHighlightable.Clear();
			indexToVisibilityTableIndex.Clear();
			visibilityTableTopYs.Clear();
			visibilityTableIndices.Clear();
			firstSelectableVisibleIndex = null;
			lastSelectableVisibleIndex = null;
			selectedIndex = null;
			lowestVisibleAncestorOfSelectedItemIndex = null;
			highlightedIndicesSet.Clear();
			cachedHighlightedIds = null;
			// The event is raised only when the viewport actually moves.
			if (currentViewport.TopY != 0)
			{
				ViewportTopYChanged?.Invoke(0);
			}
			translation.Y = 0;
			contentInterval = default(Interval);
			currentViewport = default(Interval);
			currentLiveport = default(Interval);
			scrollBar.Value = 0;

			ItemSetId++;
			ItemSetChanged?.Invoke(ItemSetId);
			OnPropertyChanged(nameof(Count));
			OnPropertyChanged(nameof(NumVisible));
		}

		public void UpdateOrderAndFilter(ReadOnlySpan<int> encoding)
		{
			double nextTopY = 0;
			visibilityTableTopYs.Clear();
			visibilityTableIndices.Clear();
			firstSelectableVisibleIndex = null;
			lastSelectableVisibleIndex = null;

			// This rebuilds orderedIndices, parentIndices, depths and the visibility table in one
			// pass over the encoding. Each placed row takes the next order index, so the encoding
			// lists rows in final depth-first order.
			var currentIdx = -1;
			var currentDepth = 0;
			depthFirstStack.Clear();
			var anyAncestorCollapsed = false;
			var mostRecentCollapsedAncestorIndex = int.MinValue;
			var nextOrderIndex = 0;

			foreach (var instruction in encoding)
			{
				// A negative entry is the bitwise complement of a value. When that complement
				// matches the id of the open parent, the entry closes it and restores the one below
				// it from the stack. Any other negative entry places a row and makes it the parent
				// of every following entry until the parent is closed.
				if (instruction < 0)
				{
					var id = ~instruction;
					if (currentIdx >= 0 && id == ids[currentIdx]) // we found it, we're skipping it because it was just occurring to close the parent
					{
						if (currentIdx == mostRecentCollapsedAncestorIndex)
						{
							anyAncestorCollapsed = false;
							mostRecentCollapsedAncestorIndex = int.MinValue;
						}

						(currentIdx, currentDepth, _) = depthFirstStack.Pop();
					}
					else
					{
						// The low 30 bits select the row's id. The bit above them sets the row's
						// isFilteredOut entry, which is tested further down.
						var idx = indexById[id & 0b00111111_11111111_11111111_11111111]; // 30 bits
						var index = nextOrderIndex++;

						orderedIndices[index] = idx;
						indexToOrderIndex[idx] = index;

						var isNowFilteredOut = (id & 0b01000000_00000000_00000000_00000000) == 0;
						isFilteredOut[idx] = isNowFilteredOut;

						parentIndices[idx] = currentIdx;
						depths[idx] = currentDepth;

						if (anyAncestorCollapsed || isNowFilteredOut)
						{
							indexToVisibilityTableIndex[idx] = -1;
						}
						else
						{
							indexToVisibilityTableIndex[idx] = visibilityTableIndices.Count;
							visibilityTableTopYs.Add(nextTopY);
							visibilityTableIndices.Add(idx);
							if (isSelectable[idx])
							{
								firstSelectableVisibleIndex ??= idx;
								lastSelectableVisibleIndex = idx;
							}
							nextTopY += heights[idx];
						}
						depthFirstStack.Push(new DepthFirstStackEntry(currentIdx, currentDepth, 0));
						currentIdx = idx;
						currentDepth += isNowFilteredOut ? 0 : 1;
						if (!anyAncestorCollapsed && isCollapsed[idx])
						{
							anyAncestorCollapsed = true;
							mostRecentCollapsedAncestorIndex = idx;
						}
					}
				}
				else
				{
					// A non-negative entry places a row under the currently open parent and opens
					// nothing. It uses the same 30-bit id mask and filter bit as the negative
					// form.
					var idx = indexById[instruction & 0b00111111_11111111_11111111_11111111]; // 30 bits
					var index = nextOrderIndex++;

					orderedIndices[index] = idx;
					indexToOrderIndex[idx] = index;

					var isNowFilteredOut = (instruction & 0b01000000_00000000_00000000_00000000) == 0;
					isFilteredOut[idx] = isNowFilteredOut;

					parentIndices[idx] = currentIdx;
					depths[idx] = currentDepth;

					if (anyAncestorCollapsed || isNowFilteredOut)
					{
						indexToVisibilityTableIndex[idx] = -1;
					}
					else
					{
						indexToVisibilityTableIndex[idx] = visibilityTableIndices.Count;
						visibilityTableTopYs.Add(nextTopY);
						visibilityTableIndices.Add(idx);
						if (isSelectable[idx])
						{
							firstSelectableVisibleIndex ??= idx;
							lastSelectableVisibleIndex = idx;
						}
						nextTopY += heights[idx];
					}
				}
			}

			// The encoding must place exactly as many rows as the list holds. Otherwise part of
			// orderedIndices still holds entries from the previous order.
			if (nextOrderIndex != ids.Count)
			{
				throw new InvalidOperationException("the encoding included either too many or too few rows");
			}
			// After the last entry every opened parent must be closed again, leaving the root
			// state of -1 at depth 0.
			if (depthFirstStack.Count != 0 || currentIdx != -1 || currentDepth != 0)
			{
				throw new InvalidOperationException("the encoding is not correct with respect to the tree structure; some parents were not popped");
			}
			var newContentInterval = Interval.Create(0, nextTopY);
			if (contentInterval.TopY != newContentInterval.TopY || contentInterval.Height != newContentInterval.Height)
			{
				// Signal a content height changed to parent controls
				contentInterval = newContentInterval;
			}
			// Every live control is returned, because rows may now sit at other heights or be
			// hidden. The measure requested below activates fresh controls for whatever is in
			// view.
			scratchIntList.Clear();
			scratchSuperListBoxRowDataContextList.Clear();
			foreach (var (index, control) in liveControlsByIndex)
			{
				var id = ids[index];
				scratchIntList.Add(id);
				scratchSuperListBoxRowDataContextList.Add(new SuperListBoxRowDataContext(id, control.Presenter.Content));
				returnItemControl(control);
			}
			liveControlsByIndex.Clear();
			if (scratchIntList.Count > 0)
			{
				InternalRowsDeactivated?.Invoke(scratchIntList);
			}
			if (DynamicDataContextSource is not null)
			{
				DynamicDataContextSource.OnDataContextsHidden(scratchSuperListBoxRowDataContextList);
				scratchSuperListBoxRowDataContextList.Clear();
			}

			InvalidateMeasure();
			OnPropertyChanged(nameof(NumVisible));
		}

		/// <summary>
		/// This reorders the direct children of one parent, or the top-level rows when parentId is
		/// null. Each child's whole subtree moves with it. All checks run before orderedIndices is
		/// written, so a bad call throws and leaves the order unchanged.
		/// </summary>
		public void ReorderChildren(int? parentId, IEnumerable<int> orderedChildIds)
		{
			scratchIntDict.Clear();
			var parentIdx = !parentId.HasValue ? -1 : this.indexById[parentId.Value];
			var parentOIdx = parentIdx == -1 ? -1 : this.indexToOrderIndex[parentIdx];
			var numChildren = 0;

			var i = parentOIdx + 1;
			// find all children, and store their number of descendents.
			while (i < this.orderedIndices.Count)
			{
				var idx = this.orderedIndices[i];
				var pIdx = this.parentIndices[idx];
				var pOIdx = pIdx == -1 ? -1 : this.indexToOrderIndex[pIdx];
				// A row whose parent sits before parentOIdx lies outside this parent's subtree,
				// which ends the scan. For the top level parentOIdx is -1, so the scan covers
				// every row.
				if (pOIdx < parentOIdx)
				{
					break;
				}
				if (pIdx == parentIdx)
				{
					scratchIntDict.Add(idx, 1);
					i++;
				}
				else
				{
					// this can in theory be binary searched, but doing a linear search is probably faster for small depth numbers.
					var j = i + 1;
					for (; j < this.orderedIndices.Count; j++)
					{
						var curPIdx = this.parentIndices[this.orderedIndices[j]];
						var curPOIdx = curPIdx == -1 ? -1 : this.indexToOrderIndex[curPIdx];
						if (curPOIdx <= parentOIdx)
						{
							break;
						}
					}
					scratchIntDict[this.orderedIndices[i - 1]] = j - i + 1;
					i = j;
				}
			}

			// from the tail, reorganize the parent's direct children.
			var targetIdx = parentOIdx + 1;
			scratchIntList.Clear();
			i = 0;
			var numDescendentsSeen = 0;
			foreach (var childId in orderedChildIds)
			{
				i++;
				var childIdx = indexById[childId];
				if (!scratchIntDict.Remove(childIdx, out var numDescendents))
				{
					throw new InvalidOperationException($"either row with id {childId} is not a direct child of row {parentId}, or it was passed twice");
				}
				numDescendentsSeen += numDescendents;

				scratchIntList.Add(childIdx);
				// The subtree is read from the old positions. This is still valid because
				// orderedIndices is only written after the whole list is built.
				if (numDescendents > 1)
				{
					var childOIdx = this.indexToOrderIndex[childIdx];
					for (var j = childOIdx + 1; j < childOIdx + numDescendents; j++)
					{
						scratchIntList.Add(this.orderedIndices[j]);
					}
				}
			}
			// Every direct child must be passed exactly once. Leftover entries mean some were
			// missing.
			if (scratchIntDict.Count > 0)
			{
				throw new InvalidOperationException(
					$"there are {i + scratchIntDict.Count} children of row with id {parentId}, but only {i} children were passed");
			}

			// move the data from buffer into actual array
			for (var j = 0; j < scratchIntList.Count; j++)
			{
				var value = scratchIntList[j];
				var emplaceAt = targetIdx + j;
				this.orderedIndices[emplaceAt] = value;
				this.indexToOrderIndex[value] = emplaceAt;
			}

			this.updateVisibilityTable(updateItemDepths: false);
			InvalidateMeasure();
			// these controls are specifically the item panel that lays out the items, since their rendering order does not update itself.
			this.itemPanel.InvalidateMeasure();
		}

		#endregion

		//################################################################

		/// <summary>
		/// Use <see cref="SuperListBoxController.CollectOrderedIds"/>
		/// if you are using this other than for an explicit selection change.
		/// </summary>
		internal int GetIndex(int id) => indexById[id];
		/// <summary>
		/// Use <see cref="SuperListBoxController.CollectOrderedIds"/>
		/// or <see cref="GetIdByOrderIndex"/> or <see cref="GetIdByVisibleIndex"/>.
		/// </summary>
		internal int GetIdAt(int index) => ids[index];
		public bool HasId(int id) => indexById.ContainsKey(id);
		public void CollectOrderedIds(List<int> output)
		{
			output.Clear();
			foreach (var index in orderedIndices)
			{
				output.Add(ids[index]);
			}
		}
		public int GetIdByVisibleIndex(int visibleIndex)
			=> ids[visibilityTableIndices[visibleIndex]];
		public int? GetIdAtYSS(double ySS)
		{
			var idx = getIndexAtPoint(new Point(0, ySS), true);
			return idx.HasValue ? ids[idx.Value] : null;
		}
		public int? GetIdAtYRS(double yRS)
		{
			var idx = getIndexAtPoint(new Point(0, yRS), false);
			return idx.HasValue ? ids[idx.Value] : null;
		}
		public int GetIdByOrderIndex(int orderIndex)
			=> ids[orderedIndices[orderIndex]];
		public int GetOrderIndex(int id)
			=> indexToOrderIndex[indexById[id]];
		public int? GetVisibleIndex(int id)
		{
			var index = indexById[id];
			var visibleIdx = indexToVisibilityTableIndex[index];
			return visibleIdx >= 0 ? visibleIdx : null;
		}
		public int GetDepth(int id)
			=> depths[indexById[id]];
		public int GetTemplateId(int id)
			=> templateIds[indexById[id]];
		public int? GetParentId(int id)
		{
			var parentIdx = parentIndices[indexById[id]];
			return parentIdx >= 0 ? ids[parentIdx] : null;
		}
		public object? GetDataContext(int id)
			=> dataContexts[indexById[id]];
		public bool GetIsCollapsed(int id)
			=> isCollapsed[indexById[id]];
		/// <summary>
		/// This returns true for a row that is neither visible nor filtered out.
		/// </summary>
		public bool HasCollapsedAncestor(int id)
		{
			// An item that is neither visible nor filtered out is hidden by a collapsed ancestor.
			var idx = indexById[id];
			return indexToVisibilityTableIndex[idx] == -1 && !isFilteredOut[idx];
		}
		public bool GetIsFilteredOut(int id)
			=> isFilteredOut[indexById[id]];
		public bool GetIsVisible(int id)
			=> indexToVisibilityTableIndex[indexById[id]] >= 0;

		public IReadOnlyList<int> GetAllCollapsedRowIds()
		{
			var retval = new List<int>();
			for (var i = 0; i < isCollapsed.Count; i++)
			{
				if (isCollapsed[i])
				{
					retval.Add(ids[i]);
				}
			}
			return retval;
		}
		public void CollectAllCollapsedRowIds(ICollection<int> coll)
		{
			if (coll.Count != 0)
			{
				throw new InvalidOperationException("buffer must be empty");
			}
			for (var i = 0; i < isCollapsed.Count; i++)
			{
				if (isCollapsed[i])
				{
					coll.Add(ids[i]);
				}
			}
		}

		/// <summary>
		/// This walks visible rows above the given row, nearest first. A hidden row starts from the
		/// nearest visible row above its position. Being an iterator, nothing runs until it is
		/// enumerated, and each step reads the tables as they are at that moment.
		/// </summary>
		public IEnumerable<int> GetItemIdsUpwardBefore(int id, SuperListBoxTreeMode treeMode, SuperListBoxSelectableMode selectableMode)
		{
			var start = indexById[id];
			int visibilityIndex;
			if (indexToVisibilityTableIndex[start] >= 0)
			{
				// Begin search at one above self
				visibilityIndex = indexToVisibilityTableIndex[start] - 1;
			}
			else
			{
				// Begin search at one above location of self if invisible
				var orderIdx = indexToOrderIndex[start] - 1;
				while (orderIdx >= 0 && indexToVisibilityTableIndex[orderedIndices[orderIdx]] == -1)
				{
					orderIdx--;
				}
				visibilityIndex = orderIdx < 0 ? -1 : indexToVisibilityTableIndex[orderedIndices[orderIdx]];
			}
			var skipUnselectable = selectableMode == SuperListBoxSelectableMode.SkipUnselectableItems;
			switch (treeMode)
			{
			case SuperListBoxTreeMode.IncludeAll:
				while (visibilityIndex >= 0)
				{
					var index = visibilityTableIndices[visibilityIndex];
					if (!skipUnselectable || isSelectable[index])
					{
						yield return ids[index];
					}
					visibilityIndex--;
				}
				break;
			// A row is skipped when the visible row right after it is one of its descendants. The
			// parent of that next row is climbed until its order index is not after the current
			// row; landing on the current row means it has a visible child.
			case SuperListBoxTreeMode.SkipParentsWithVisibleChildren:
				while (visibilityIndex >= 0)
				{
					var index = visibilityTableIndices[visibilityIndex];
					// this traversal is guaranteed to progress at least one index per iteration so we wont run infinitely
					if (visibilityIndex + 1 < visibilityTableIndices.Count)
					{
						var next = parentIndices[visibilityTableIndices[visibilityIndex + 1]];
						// Ascend parent chain until the parent of `next` is an ancestor to (or same as) `index`, or the top.
						// The parent of `next` becomes the next in our traversal unless its parent is `index`, in which case skip to the next valid `next` (currently labelled `next`).
						// since we aren't looking for a particular item in the item Id event, our parent traversal should not abort if it hits next until it finds an ancestor to or same as `index`
						while (next >= 0 && indexToOrderIndex[next] > indexToOrderIndex[index])
						{
							next = parentIndices[next];
						}
						if (next == index)
						{
							visibilityIndex--;
							continue;
						}
					}

					if (!skipUnselectable || isSelectable[index])
					{
						yield return ids[index];
					}
					visibilityIndex--;
				}
				break;
			}
		}
		/// <summary>
		/// This mirrors GetItemIdsUpwardBefore going downward. A hidden row starts from the nearest
		/// visible row below its position, or from the end of the table.
		/// </summary>
		public IEnumerable<int> GetItemIdsDownwardAfter(int id, SuperListBoxTreeMode treeMode, SuperListBoxSelectableMode selectableMode)
		{
			var start = indexById[id];
			int visibilityIndex;
			if (indexToVisibilityTableIndex[start] >= 0)
			{
				// Begin search at one below self
				visibilityIndex = indexToVisibilityTableIndex[start] + 1;
			}
			else
			{
				// Begin search at one below location of self if invisible
				var orderIdx = indexToOrderIndex[start] + 1;
				while (orderIdx < orderedIndices.Count && indexToVisibilityTableIndex[orderedIndices[orderIdx]] == -1)
				{
					orderIdx++;
				}
				visibilityIndex = orderIdx < orderedIndices.Count ? indexToVisibilityTableIndex[orderedIndices[orderIdx]] : visibilityTableIndices.Count;
			}
			var skipUnselectable = selectableMode == SuperListBoxSelectableMode.SkipUnselectableItems;
			switch (treeMode)
			{
			case SuperListBoxTreeMode.IncludeAll:
				while (visibilityIndex < visibilityTableIndices.Count)
				{
					var index = visibilityTableIndices[visibilityIndex];
					if (!skipUnselectable || isSelectable[index])
					{
						yield return ids[index];
					}
					visibilityIndex++;
				}
				break;
			case SuperListBoxTreeMode.SkipParentsWithVisibleChildren:
				while (visibilityIndex < visibilityTableIndices.Count)
				{
					var index = visibilityTableIndices[visibilityIndex];
					// this traversal is guaranteed to progress at least one index per iteration so we wont run infinitely
					if (visibilityIndex + 1 < visibilityTableIndices.Count)
					{
						var next = parentIndices[visibilityTableIndices[visibilityIndex + 1]];
						// Ascend parent chain until the parent of `next` is an ancestor to (or same as) `index`, or the top.
						// The parent of `next` becomes the next in our traversal unless its parent is `index`, in which case skip to the next valid `next` (currently labelled `next`).
						// since we aren't looking for a particular item in the item Id event, our parent traversal should not abort if it hits next until it finds an ancestor to or same as `index`
						while (next >= 0 && indexToOrderIndex[next] > indexToOrderIndex[index])
						{
							next = parentIndices[next];
						}
						if (next == index)
						{
							visibilityIndex++;
							continue;
						}
					}

					if (!skipUnselectable || isSelectable[index])
					{
						yield return ids[index];
					}
					visibilityIndex++;
				}
				break;
			}
		}

		/// <summary>
		/// Both bounds are inclusive positions in the visible table, not order indices, and must be
		/// inside it.
		/// </summary>
		public void AddVisibleIdsToBuffer(List<int> buffer, int minOrderIndex, int maxOrderIndex)
		{
			if (minOrderIndex > maxOrderIndex)
			{
				throw new ArgumentException("minOrderIndex cannot be greater than maxOrderIndex");
			}
			if (minOrderIndex >= visibilityTableIndices.Count)
			{
				throw new ArgumentOutOfRangeException(nameof(minOrderIndex));
			}
			if (maxOrderIndex >= visibilityTableIndices.Count)
			{
				throw new ArgumentOutOfRangeException(nameof(maxOrderIndex));
			}
			var loopMax = Math.Min(visibilityTableIndices.Count, maxOrderIndex + 1);
			//~ loopMax is exclusive
			for (var i = minOrderIndex; i < loopMax; i++)
			{
				buffer.Add(ids[visibilityTableIndices[i]]);
			}
		}
		/// <summary>
		/// This adds every visible row from the first one not ending before Start up to the last
		/// one starting before Finish.
		/// </summary>
		public void AddVisibleIdsToBuffer(List<int> buffer, CoordinateInterval yRange)
		{
			if (yRange.IsEmpty)
			{
				return;
			}
			var idx = findVisibleIdxOfFirstVisibleItemNotCompletelyBefore(yRange.Start);
			if (idx == -1)
			{
				return;
			}

			while (idx < visibilityTableIndices.Count)
			{
				if (visibilityTableTopYs[idx] < yRange.Finish)
				{
					buffer.Add(ids[visibilityTableIndices[idx]]);
				}
				else
				{
					break;
				}
				idx++;
			}
		}
		/// <summary>
		/// Rows that are hidden keep their height but get a top of int.MinValue.
		/// </summary>
		public CoordinateInterval GetRowExtentY(int id)
		{
			// Precondition: `id` is an item of this SuperListBox.
			var index = indexById[id];
			var visId = indexToVisibilityTableIndex[index];
			// Rows that are not visible get a top of int.MinValue.
			var topY = visId < 0 ? int.MinValue : visibilityTableTopYs[visId];
			return new CoordinateInterval(topY, topY + heights[index]);
		}

		public void StoreCurrentSelectionOffset()
		{
			var currentSelectIndex = getCurrentSelectionIndex();
			var currentSelectVisibleIndex = currentSelectIndex.HasValue ? indexToVisibilityTableIndex[currentSelectIndex.Value] : (int?)null;
			storedCurrentSelectionOffset = currentSelectVisibleIndex.HasValue ? (visibilityTableTopYs[currentSelectVisibleIndex.Value] - currentViewport.TopY) : null;
		}

		public void Select(int? id, SuperListBoxSelectionOffsetMode mode, bool requestFocus)
		{
			var previousIndex = mode == SuperListBoxSelectionOffsetMode.SeekCenter ? getCurrentSelectionIndex() : null;
			var newIndex = id.HasValue ? indexById[id.Value] : default(int?);
			if (select(newIndex, requestFocus))
			{
				switch (mode)
				{
				// This puts the new selection at the stored screen offset. Example: stored offset
				// 40 and a row top of 300 set the scroll value to 260. The ScrollBar clamps the
				// value to its range.
				case SuperListBoxSelectionOffsetMode.UseStoredOffset:
					if (selectedIndex is not null && storedCurrentSelectionOffset.HasValue)
					{
						var visibleIndex = indexToVisibilityTableIndex[selectedIndex.Value];
						var visibleAncestorIndex = lowestVisibleAncestorOfSelectedItemIndex is null ? -1 : indexToVisibilityTableIndex[lowestVisibleAncestorOfSelectedItemIndex.Value];
						var topY = visibleIndex < 0 ? (visibleAncestorIndex < 0 ? (double?)null : visibilityTableTopYs[visibleAncestorIndex]) : visibilityTableTopYs[visibleIndex];
						if (topY.HasValue)
						{
							scrollBar.Value = topY.Value - storedCurrentSelectionOffset.Value;
						}
					}
					break;
				// Needs a previous selection. A previous row that is hidden counts as infinitely
				// high, so the move counts as downward.
				case SuperListBoxSelectionOffsetMode.SeekCenter:
					if (selectedIndex is not null && previousIndex.HasValue)
					{
						var visibleIndex = indexToVisibilityTableIndex[selectedIndex.Value];
						var visibleAncestorIndex = lowestVisibleAncestorOfSelectedItemIndex is null ? -1 : indexToVisibilityTableIndex[lowestVisibleAncestorOfSelectedItemIndex.Value];
						var prevVisibleIndex = indexToVisibilityTableIndex[previousIndex.Value];
						var prevTopY = prevVisibleIndex < 0 ? double.MinValue : visibilityTableTopYs[prevVisibleIndex];
						var y = visibleIndex < 0 ? (visibleAncestorIndex < 0 ? (double?)null : visibilityTableTopYs[visibleAncestorIndex]) : visibilityTableTopYs[visibleIndex];
						var h = visibleIndex < 0 ? (lowestVisibleAncestorOfSelectedItemIndex is null ? (double?)null : heights[lowestVisibleAncestorOfSelectedItemIndex.Value]) : heights[selectedIndex.Value];
						if (y.HasValue && h.HasValue)
						{
							var topY = currentViewport.TopY;
							if (newIndex == firstSelectableVisibleIndex && y.Value <= .5 * currentViewport.Height)
							{
								// Honor the user's desire to always see the first item, because
								// often the top-level item in the tree view is important to see,
								// like a folder or the top of conversation.
								topY = 0;
							}
							else if (newIndex == lastSelectableVisibleIndex && contentInterval.BottomY - y.Value <= .5 * currentViewport.Height)
							{
								// If the desired item is the last item, then of course we should always
								// show that instead of all of the unnecessary vertical space beyond it.
								topY = contentInterval.BottomY - currentViewport.Height;
							}
							// If we're moving the item upwards (y.Value < prevTopY) and we already saw half or more of
							// the item above, then we don't need to scroll at all because we already know about it.
							else if (y.Value < prevTopY)
							{
								// Moving up while the previous row sat at or above the viewport
								// centre keeps the same screen offset. Example: viewport top 100
								// and height 200, previous top 150, new top 130: topY becomes 130
								// - 50 = 80.
								if (prevTopY <= currentViewport.CenterY)
								{
									topY = y.Value - (prevTopY - currentViewport.TopY);
								}
							}
							// If we're moving the item downwards instead (y.Value >= prevTopY) and we'd already see
							// half or more of the item after scrolling downwards, then we similarly don't need to scroll at all.
							else if (prevTopY + heights[previousIndex.Value] > currentViewport.CenterY)
							{
								topY = y.Value - (prevTopY - currentViewport.TopY);
							}
							// See if we still need to scroll anything now
							if (y.Value < topY)
							{
								scrollBar.Value = y.Value;
							}
							else if (y.Value + h.Value > topY + currentViewport.Height)
							{
								scrollBar.Value = (y.Value + h.Value) - currentViewport.Height;
							}
							else
							{
								scrollBar.Value = topY;
							}
						}
					}
					break;
				case SuperListBoxSelectionOffsetMode.NoViewportTracking:
					break;
				case SuperListBoxSelectionOffsetMode.TrackCenter:
					break;
				case SuperListBoxSelectionOffsetMode.TrackCenterSubtree:
					break;
				default:
					throw new InvalidEnumArgumentException();
				}
				publishSelectedIdChange(SuperListBoxInteractionSource.API);
			}
			// If a viewport tracking mode was selected, it's applied even if we didn't change the
			// selected item (if the selected item is already the default)
			switch (mode)
			{
			case SuperListBoxSelectionOffsetMode.TrackCenter:
				if (selectedIndex.HasValue)
				{
					var desiredIndex = lowestVisibleAncestorOfSelectedItemIndex ?? selectedIndex.Value;
					var desiredVisibleIndex = indexToVisibilityTableIndex[desiredIndex];
					// Example: row top 200 and height 20 with viewport height 100 put the centre
					// at 210 and the scroll value at 160. A row filtered out with no visible
					// ancestor has nothing to centre on.
					if (desiredVisibleIndex >= 0)
					{
						var centerY = visibilityTableTopYs[desiredVisibleIndex] + .5 * heights[desiredIndex];
						scrollBar.Value = centerY - .5 * currentViewport.Height;
					}
				}
				break;
			case SuperListBoxSelectionOffsetMode.TrackCenterSubtree:
				if (selectedIndex.HasValue)
				{
					if (lowestVisibleAncestorOfSelectedItemIndex.HasValue)
					{
						// Center the selection based on the visible ancestor, because otherwise
						// you will be trying to center something that's invisible and it'll be a
						// moving target.
						var ancestorVisibleIndex = indexToVisibilityTableIndex[lowestVisibleAncestorOfSelectedItemIndex.Value];
						var centerY = visibilityTableTopYs[ancestorVisibleIndex] + .5 * heights[lowestVisibleAncestorOfSelectedItemIndex.Value];
						scrollBar.Value = centerY - .5 * currentViewport.Height;
					}
					else if (indexToVisibilityTableIndex[selectedIndex.Value] >= 0)
					{
						// Center everything, if there's more space than the viewport, then show just the first item.
						var firstChildOIdx = indexToOrderIndex[selectedIndex.Value];
						var lastChildIdx = selectedIndex.Value;
						// This finds the last visible row of the selected row's subtree, ending at
						// the first row whose parent lies before the selected row.
						for (var j = firstChildOIdx + 1; j < this.orderedIndices.Count; j++)
						{
							var idx = this.orderedIndices[j];
							var pIdx = this.parentIndices[idx];
							if (pIdx < 0 || indexToOrderIndex[pIdx] < firstChildOIdx)
							{
								break;
							}
							if (indexToVisibilityTableIndex[idx] >= 0)
							{
								// If the child is not invisible, then find the last visible "end" (descendent whose depth first traversal occurs last, or an ancestor of such a descendent.
								lastChildIdx = idx;
							}
						}
						var topChildTopY = visibilityTableTopYs[indexToVisibilityTableIndex[selectedIndex.Value]];
						var bottomChildBottomY = visibilityTableTopYs[indexToVisibilityTableIndex[lastChildIdx]] + heights[lastChildIdx];
						if (bottomChildBottomY - topChildTopY <= currentViewport.Height)
						{
							// we have room to fit the entire subtree
							var centerY = (topChildTopY + bottomChildBottomY) / 2;
							scrollBar.Value = centerY - .5 * currentViewport.Height;
						}
						else
						{
							// we don't have feed to fit the entire subtree, so just align with what is hopefully the top
							scrollBar.Value = topChildTopY;
						}
					}
				}
				break;
			}
		}

		private void onSelectedIdChanged(int? oldValue)
		{
			if (processSelectedIdChanged)
			{
				Select(SelectedId, SuperListBoxSelectionOffsetMode.NoViewportTracking, false);
			}
		}

		/// <summary>
		/// This returns true only when the selected index changes. Focus is requested even when it
		/// does not. The old and new live controls are repainted, and any row not live gets its
		/// look when it is activated.
		/// </summary>
		private bool select(int? index, bool requestFocus)
		{
			if (requestFocus)
			{
				// This will also cause the listbox to be activated.
				Focus();
			}
			if (selectedIndex == index)
			{
				return false;
			}
			if (selectedIndex.HasValue && liveControlsByIndex.TryGetValue(selectedIndex.Value, out var previousControl))
			{
				previousControl.Root.Background = Brushes.Transparent;
				previousControl.Presenter.SelectionState = SuperListBoxItemSelectionState.NoSelection;
			}
			selectedIndex = index;
			if (index is not null && liveControlsByIndex.TryGetValue(index.Value, out var currentControl))
			{
				currentControl.Root.Background = IsFocused ? SelectionBrush : UnfocusedSelectionBrush;
				currentControl.Presenter.SelectionState = SuperListBoxItemSelectionState.Selected;
			}
			updateLowestAncestorOfSelectedItem();
			return true;
		}

		private void publishSelectedIdChange(SuperListBoxInteractionSource source)
		{
			var newValue = selectedIndex.HasValue ? ((int?)ids[selectedIndex.Value]) : null;
			// Writing SelectedId would otherwise run onSelectedIdChanged and call Select again for
			// the value just published. The finally block restores the flag even if a change
			// handler throws.
			processSelectedIdChanged = false;
			try
			{
				SelectedId = newValue;
			}
			finally
			{
				processSelectedIdChanged = true;
			}
			Controller?.SignalSelectionChanged(source);
			SelectionChanged?.Invoke(newValue, source);
		}

		private void updateLowestAncestorOfSelectedItem()
		{
			if (!selectedIndex.HasValue || indexToVisibilityTableIndex[selectedIndex.Value] >= 0)
			{
				// The simple case: there's no lowest ancestor visible to highlight since the selected item is also the lowest ancestor visible.
				// It also clears the other case, where there is no selected item index.
				// Example:
				//  |
				//  +-collapsed->[#]
				if (lowestVisibleAncestorOfSelectedItemIndex.HasValue && lowestVisibleAncestorOfSelectedItemIndex != selectedIndex)
				{
					if (liveControlsByIndex.TryGetValue(lowestVisibleAncestorOfSelectedItemIndex.Value, out var previousControl))
					{
						previousControl.Root.Background = Brushes.Transparent;
						previousControl.Presenter.SelectionState = SuperListBoxItemSelectionState.NoSelection;
					}
					lowestVisibleAncestorOfSelectedItemIndex = null;
				}
				return;
			}
			var newIndex = parentIndices[selectedIndex.Value];
			while (newIndex >= 0 && indexToVisibilityTableIndex[newIndex] < 0)
			{
				newIndex = parentIndices[newIndex];
			}

			if (newIndex < 0)
			{
				// Top level, no change
				// Example:
				// [#]
				//  `-collapsed-...
				if (lowestVisibleAncestorOfSelectedItemIndex.HasValue)
				{
					if (liveControlsByIndex.TryGetValue(lowestVisibleAncestorOfSelectedItemIndex.Value, out var previousControl))
					{
						previousControl.Root.Background = Brushes.Transparent;
						previousControl.Presenter.SelectionState = SuperListBoxItemSelectionState.NoSelection;
					}
					lowestVisibleAncestorOfSelectedItemIndex = null;
				}
				return;
			}

			if (newIndex == lowestVisibleAncestorOfSelectedItemIndex)
			{
				// No change
				// Example:
				// [#]
				//  `-...
				return;
			}
			if (lowestVisibleAncestorOfSelectedItemIndex.HasValue && liveControlsByIndex.TryGetValue(lowestVisibleAncestorOfSelectedItemIndex.Value, out var control))
			{
				control.Root.Background = Brushes.Transparent;
				control.Presenter.SelectionState = SuperListBoxItemSelectionState.NoSelection;
			}
			lowestVisibleAncestorOfSelectedItemIndex = newIndex;
			if (liveControlsByIndex.TryGetValue(newIndex, out control))
			{
				control.Root.Background = IsFocused ? DescendentSelectionBrush : UnfocusedDescendentSelectionBrush;
				control.Presenter.SelectionState = SuperListBoxItemSelectionState.LowestVisibleAncestorOfSelected;
			}
		}

		/// <summary>
		/// This returns the row that stands for the selection on screen: the selected row, or its
		/// visible ancestor while it is collapsed away. It returns null when nothing is selected or
		/// the selected row is filtered out.
		/// </summary>
		private int? getCurrentSelectionIndex()
		{
			if (!selectedIndex.HasValue || isFilteredOut[selectedIndex.Value])
			{
				return null;
			}
			if (indexToVisibilityTableIndex[selectedIndex.Value] < 0)
			{
				return lowestVisibleAncestorOfSelectedItemIndex;
			}
			return selectedIndex;
		}

		#region Scrolling

		public void ScrollToTop()
		{
			if (scrollBar.IsVisible || ExternalScrollBar?.IsVisible == true)
			{
				scrollBar.Value = 0;
			}
		}
		public void ScrollToBottom()
		{
			if (scrollBar.IsVisible || ExternalScrollBar?.IsVisible == true)
			{
				scrollBar.Value = scrollBar.Maximum;
			}
		}

		#endregion

		//####################
		// Generic serializable instructions

		public void Highlight(IEnumerable<int> ids, bool removeHighlightFromOtherIds)
		{
			var highlightsChanged = false;
			scratchIntSet.Clear();
			foreach (var id in ids)
			{
				var index = indexById[id];
				highlightsChanged |= highlightedIndicesSet.Add(index);
				scratchIntSet.Add(index);
				if (liveControlsByIndex.TryGetValue(index, out var control))
				{
					control.Presenter.IsHighlighted = true;
				}
			}
			// This drops every highlight that was not passed in this call.
			if (removeHighlightFromOtherIds)
			{
				foreach (var index in highlightedIndicesSet)
				{
					if (!scratchIntSet.Contains(index))
					{
						highlightsChanged |= highlightedIndicesSet.Remove(index);
						if (liveControlsByIndex.TryGetValue(index, out var control))
						{
							control.Presenter.IsHighlighted = false;
						}
					}
				}
			}
			if (highlightsChanged)
			{
				cachedHighlightedIds = null;
				Controller?.SignalHighlightsChanged(SuperListBoxInteractionSource.API);
			}
		}
		public void RemoveHighlight(IEnumerable<int> ids, bool highlightOtherIds)
		{
			var highlightsChanged = false;
			// The highlights are inverted: every row except the given ids becomes highlighted.
			// highlightsChanged is true when the count differs or any given row was highlighted.
			if (highlightOtherIds)
			{
				scratchIntSet.Clear();
				foreach (var id in ids)
				{
					scratchIntSet.Add(indexById[id]);
				}

				highlightsChanged = highlightedIndicesSet.Count != this.ids.Count - scratchIntSet.Count;
				foreach (var index in highlightedIndicesSet)
				{
					highlightsChanged |= scratchIntSet.Contains(index);
				}
				highlightedIndicesSet.Clear();
				for (var i = 0; i < this.ids.Count; i++)
				{
					if (!scratchIntSet.Contains(i))
					{
						highlightedIndicesSet.Add(i);
					}
				}
				foreach (var (index, control) in liveControlsByIndex)
				{
					control.Presenter.IsHighlighted = !scratchIntSet.Contains(index);
				}
			}
			else
			{
				foreach (var id in ids)
				{
					var index = indexById[id];
					highlightsChanged |= highlightedIndicesSet.Remove(index);
					if (liveControlsByIndex.TryGetValue(index, out var control))
					{
						control.Presenter.IsHighlighted = false;
					}
				}
			}
			if (highlightsChanged)
			{
				cachedHighlightedIds = null;
				Controller?.SignalHighlightsChanged(SuperListBoxInteractionSource.API);
			}
		}
		public void FilterOut(IEnumerable<int> ids, bool filterInOtherIds)
		{
			if (filterInOtherIds)
			{
				CollectionsMarshal.AsSpan(isFilteredOut).Fill(false);
			}
			foreach (var id in ids)
			{
				var index = indexById[id];
				isFilteredOut[index] = true;
			}
			// Depths are rebuilt because filtered-out ancestors add no depth.
			updateVisibilityTable(updateItemDepths: true);
			itemPanel.InvalidateArrange();
			InvalidateMeasure();
			updateLowestAncestorOfSelectedItem();
		}
		public void FilterIn(IEnumerable<int> ids, bool filterOutOtherIds)
		{
			if (filterOutOtherIds)
			{
				CollectionsMarshal.AsSpan(isFilteredOut).Fill(true);
			}
			foreach (var id in ids)
			{
				var index = indexById[id];
				isFilteredOut[index] = false;
			}
			updateVisibilityTable(updateItemDepths: true);
			// The arrange order needs to be refetched for the items panel, and it is automatically invalidated when
			// items are added or removed.
			itemPanel.InvalidateArrange();
			InvalidateMeasure();
			updateLowestAncestorOfSelectedItem();
		}
		public void Expand(IEnumerable<int> ids, bool collapseOtherIds)
		{
			if (collapseOtherIds)
			{
				CollectionsMarshal.AsSpan(isCollapsed).Fill(true);
			}
			foreach (var id in ids)
			{
				var index = indexById[id];
				isCollapsed[index] = false;
			}
			// Live presenters are synced through the setter that suppresses their callback.
			foreach (var (index, control) in liveControlsByIndex)
			{
				control.Presenter.IsCollapsed = isCollapsed[index];
			}
			updateVisibilityTable(updateItemDepths: false);
			itemPanel.InvalidateArrange();
			InvalidateMeasure();
			updateLowestAncestorOfSelectedItem();
		}
		public void Collapse(IEnumerable<int> ids, bool expandOtherIds)
		{
			if (expandOtherIds)
			{
				CollectionsMarshal.AsSpan(isCollapsed).Fill(false);
			}
			foreach (var id in ids)
			{
				var index = indexById[id];
				isCollapsed[index] = true;
			}
			foreach (var (index, control) in liveControlsByIndex)
			{
				control.Presenter.IsCollapsed = isCollapsed[index];
			}
			updateVisibilityTable(updateItemDepths: false);
			itemPanel.InvalidateArrange();
			InvalidateMeasure();
			updateLowestAncestorOfSelectedItem();
		}

		internal void ExpandOrCollapse(ContentPresenter presenter, bool collapse, SuperListBoxExpandCollapseTargets target, int numDescendentLevels)
		{
			// This sets isCollapsed on the root and every descendant whose depth lies in
			// [minDepth, maxDepth], recording each changed index in scratchIntSet. With root -1
			// the stack always keeps -1 and the walk covers every row.
			void setIsCollapsedAtLevels(bool isCollapsed, int rootIndex, int minDepth, int maxDepth)
			{
				if (rootIndex >= 0 && minDepth <= depths[rootIndex] && depths[rootIndex] <= maxDepth)
				{
					this.isCollapsed[rootIndex] = isCollapsed;
					scratchIntSet.Add(rootIndex);
				}
				scratchIntStack.Clear();
				scratchIntStack.Push(rootIndex);
				for (var depthFirstIndexingIndex = rootIndex < 0 ? 0 : indexToOrderIndex[rootIndex] + 1;
					 depthFirstIndexingIndex < orderedIndices.Count;
					 depthFirstIndexingIndex++)
				{
					var index = orderedIndices[depthFirstIndexingIndex];
					var parentIndex = parentIndices[index];
					// Thankfully, the parent must be at the top of the call stack if it exists
					while (scratchIntStack.Count > 0 && scratchIntStack.Peek() != parentIndex)
					{
						scratchIntStack.Pop();
					}
					if (scratchIntStack.Count == 0)
					{
						// We've finished this subtree and found a place in the ordering where the item isn't contained in it anymore.
						break;
					}
					var depth = depths[index];
					if (minDepth <= depth && depth <= maxDepth)
					{
						this.isCollapsed[index] = isCollapsed;
						scratchIntSet.Add(index);
					}
					scratchIntStack.Push(index);
				}
			}
			scratchIntSet.Clear();
			int? changedIndex = null;
			// Only a live control can match, so a presenter that is no longer live changes nothing
			// and raises no event.
			foreach (var (index, control) in liveControlsByIndex)
			{
				if (control.Presenter == presenter)
				{
					// Cascade down some levels at minimum, us, include until max descendent depths
					changedIndex = index;
					var itemDepth = depths[index];
					// For ItemAndSiblings the root is the parent. The parent sits one level above
					// minDepth, so it is left unchanged.
					var rootIdx = target switch
					{
						SuperListBoxExpandCollapseTargets.ItemOnly => index,
						SuperListBoxExpandCollapseTargets.ItemAndSiblings => parentIndices[index],
						SuperListBoxExpandCollapseTargets.ItemLevel => -1,
						_ => throw new InvalidEnumArgumentException()
					};
					// Example: an item at depth 2 with 1 level affects depths 2 and 3. A negative
					// sum, e.g. depth 0 with -1 levels, removes the upper limit.
					var maxDepth = itemDepth + numDescendentLevels;
					maxDepth = maxDepth < 0 ? int.MaxValue : maxDepth;
					setIsCollapsedAtLevels(collapse, rootIdx, itemDepth, maxDepth);
				}
			}
			// - it's important that we do the below check, calculating a new viewport y would be quite costly, so we dont' do that,
			// because the user may collapse/expand items that are very far away from the viewport (offscreen)
			double? owningItemOffsetFromTopOfViewport = changedIndex.HasValue && indexToVisibilityTableIndex[changedIndex.Value] != -1
				? (visibilityTableTopYs[indexToVisibilityTableIndex[changedIndex.Value]] - currentViewport.TopY)
				: null;
			foreach (var (index, control) in liveControlsByIndex)
			{
				if (scratchIntSet.Contains(index))
				{
					// This goes through the IsCollapsed setter, which suppresses the presenter's
					// callback, so it does not re-enter this method.
					control.Presenter.IsCollapsed = collapse;
				}
			}
			updateVisibilityTable(updateItemDepths: false);
			itemPanel.InvalidateArrange();
			InvalidateMeasure();
			updateLowestAncestorOfSelectedItem();
			if (changedIndex is not null && owningItemOffsetFromTopOfViewport.HasValue)
			{
				scrollBar.Value = visibilityTableTopYs[indexToVisibilityTableIndex[changedIndex.Value]] - owningItemOffsetFromTopOfViewport.Value;
			}
			// the changedIndex can only be null if the item is going to be pruned from the element tree
			// and garbage collected, because if it was made visible, a previously null changedIndex
			// means that ALL parent nodes are currently collapsed, and would not allow
			// this function to be accessible to non-collapsed nodes, unless this was a collapse
			// because the node was about to be removed in a subsequent update.
			// Consumers of events raised by expand/collapse should, then, expect this event to invalidate the entire list.
			if (changedIndex is not null)
			{
				scratchIntList.Clear();
				foreach (var index in scratchIntSet)
				{
					scratchIntList.Add(ids[index]);
				}
				// The id list passed here is a shared static buffer that later calls overwrite.
				// Handlers that keep it must copy it.
				var args = new SuperListBoxItemExpandedOrCollapsedByUserArgs(ids[changedIndex.Value], collapse, target, numDescendentLevels, scratchIntList);
				ItemExpandedOrCollapsedByUser?.Invoke(args);
				Controller?.SignalItemExpandedOrCollapsedByUser(args);
			}
		}

		#region Visual

		public void UpdateTemplateIds(IEnumerable<(int id, int templateId)> updates)
		{
			scratchIntList.Clear();
			scratchSuperListBoxRowDataContextList.Clear();
			foreach (var (id, newTemplateId) in updates)
			{
				var index = indexById[id];
				if (!templateHeightByTemplateId.TryGetValue(newTemplateId, out var height))
				{
					// Measure using a new control with the right template applied.
					// Important: you must reset the size to zero before calling, because otherwise it will just do nothing
					// because it thinks the desired size of the control is unchanged because it was measured as returning
					// zero before because it had no template, and the base implementation of MeasureOverride does nothing
					// if the size doesn't change.
					// Source: https://referencesource.microsoft.com/#WindowsBase/Base/System/Windows/UIElement.cs,d9e8502b8bd2a384
					templateMeasurementControl.Root.Measure(new Size(0, 0));
					setItemTemplate(templateMeasurementControl, newTemplateId);
					templateMeasurementControl.Presenter.Content = dataContexts[index];
					templateMeasurementControl.Root.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					templateHeightByTemplateId[newTemplateId] = templateMeasurementControl.Root.DesiredSize.Height;
					height = templateMeasurementControl.Root.DesiredSize.Height;
				}
				templateIds[index] = newTemplateId;
				heights[index] = height;
				// A live control uses the old template's pool, so it is returned. The next measure
				// activates one of the new template.
				if (liveControlsByIndex.TryGetValue(index, out var control))
				{
					liveControlsByIndex.Remove(index);
					scratchSuperListBoxRowDataContextList.Add(new SuperListBoxRowDataContext(id, control.Presenter.Content));
					returnItemControl(control);
					scratchIntList.Add(id);
				}
			}
			if (scratchIntList.Count > 0)
			{
				InternalRowsDeactivated?.Invoke(scratchIntList);
			}
			if (DynamicDataContextSource is not null)
			{
				DynamicDataContextSource.OnDataContextsHidden(scratchSuperListBoxRowDataContextList);
				scratchSuperListBoxRowDataContextList.Clear();
			}
			updateVisibilityTable(updateItemDepths: false);
			itemPanel.InvalidateArrange();
			InvalidateMeasure();
		}

		#endregion

		#region Dynamic State

		public void UpdateDataContext(IEnumerable<(int id, object? dataContext)> updates)
		{
			foreach (var (id, newDataContext) in updates)
			{
				var index = indexById[id];
				dataContexts[index] = newDataContext;
				if (liveControlsByIndex.TryGetValue(index, out var control))
				{
					control.Presenter.Content = newDataContext;
				}
			}
			// Only stored contexts change here. Live presenters show the new object at once.
			ItemSetId++;
			ItemSetChanged?.Invoke(ItemSetId);
		}
		public void UpdateIsHighlightable(IEnumerable<(int id, bool isHighlightable)> updates)
		{
			foreach (var (id, newIsHighlightable) in updates)
			{
				var index = indexById[id];
				isHighlightable[index] = newIsHighlightable;
			}
		}

		#endregion

		#region Scrolling

		public double ContentHeight => contentInterval.Height;
		public double ViewportTopY => currentViewport.TopY;
		/// <summary>
		/// Without a visible scroll bar the call is ignored unless force is set. Values outside the
		/// bar's range are clamped.
		/// </summary>
		public void SetViewportTopY(double viewportTopY, bool force = false)
		{
			if (scrollBar.IsVisible || ExternalScrollBar?.IsVisible == true || force)
			{
				scrollBar.Value = viewportTopY;
			}
		}

		/// <remarks>
		/// Scrolling horizontally is relatively uncommon, and generally does not need to be accounted for.
		/// </remarks>
		public void SetViewportTranslationX(double viewportLeftX)
		{
			translation.X = -viewportLeftX;
		}

		#endregion

		//####################
		// Events

		protected override void OnGotFocus(RoutedEventArgs e)
		{
			base.OnGotFocus(e);
			onSelectionBrushChanged();
			onDescendentSelectionBrushChanged();
		}
		protected override void OnLostFocus(RoutedEventArgs e)
		{
			base.OnLostFocus(e);
			onUnfocusedSelectionBrushChanged();
			onUnfocusedDescendentSelectionBrushChanged();
		}

		private readonly List<SuperListBoxRowDataContext> scratchSuperListBoxRowDataContextList = new();


		/// <summary>
		/// Every click is marked handled and focuses the list, even off any row. Selection and
		/// highlight each need an exact modifier match and may both fire on one click.
		/// </summary>
		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			Focus();
			e.Handled = true;
			var index = getIndexAtPoint(e.GetPosition(this), true);
			if (index is null)
			{
				return;
			}

			var options = Controller?.InteractionOptions ?? localInteractionOptions;
			var selectionTrigger = e.ChangedButton == options.SelectionButton && options.SelectionModifiers == Keyboard.Modifiers;
			var highlightTrigger = e.ChangedButton == options.HighlightButton && options.HighlightModifiers == Keyboard.Modifiers;
			if (selectionTrigger && isSelectable[index.Value] && select(index.Value, false))
			{
				publishSelectedIdChange(SuperListBoxInteractionSource.User);
			}
			if (highlightTrigger && isHighlightable[index.Value])
			{
				// A click toggles the highlight. The controller is told even though no API call
				// made the change.
				if (highlightedIndicesSet.Contains(index.Value))
				{
					highlightedIndicesSet.Remove(index.Value);
				}
				else
				{
					highlightedIndicesSet.Add(index.Value);
				}
				cachedHighlightedIds = null;
				if (liveControlsByIndex.TryGetValue(index.Value, out var control))
				{
					control.Presenter.IsHighlighted = highlightedIndicesSet.Contains(index.Value);
				}
				Controller?.SignalHighlightsChanged(SuperListBoxInteractionSource.User);
			}
		}

		/// <summary>
		/// Listeners are told only when the id under the mouse changes.
		/// </summary>
		private void updateMouseOverRowId(Point mousePoint)
		{
			var prevId = MouseOverRowId;
			MouseOverRowId = getIndexAtPoint(mousePoint, true) is int idx ? ids[idx] : null;
			if (prevId != MouseOverRowId)
			{
				Controller?.SignalMouseOverChanged();
			}
		}

		protected override void OnMouseEnter(MouseEventArgs e)
		{
			// If TrackMouseOverRowId is false, just ignore mouse moves, since we do not want to incur the performance hit.
			if (TrackMouseOverRowId)
			{
				updateMouseOverRowId(e.GetPosition(this));
			}
		}
		protected override void OnMouseMove(MouseEventArgs e)
		{
			// If TrackMouseOverRowId is false, just ignore mouse moves, since we do not want to incur the performance hit.
			if (TrackMouseOverRowId)
			{
				updateMouseOverRowId(e.GetPosition(this));
			}
		}
		protected override void OnMouseLeave(MouseEventArgs e)
		{
			var prevId = MouseOverRowId;
			MouseOverRowId = null;
			if (prevId != MouseOverRowId)
			{
				Controller?.SignalMouseOverChanged();
			}
		}

		/// <summary>
		/// One wheel notch scrolls by the template height of the row at index 0, whatever the size
		/// of Delta.
		/// </summary>
		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);
			if (scrollBar.Visibility != Visibility.Visible && ExternalScrollBar?.Visibility != Visibility.Visible)
			{
				return;
			}

			if (templateIds.Count <= 0)
			{
				return;
			}

			var originalViewportTopY = currentViewport.TopY;
			scrollBar.Value += e.Delta < 0 ? templateHeightByTemplateId[templateIds[0]] : -templateHeightByTemplateId[templateIds[0]];
			if (originalViewportTopY != currentViewport.TopY)
			{
				// Only consume the event if we actually scrolled.
				e.Handled = true;
			}
		}
		/// <summary>
		/// With isInSS the panel translation is taken off, turning a point on screen into virtual
		/// Y. Example: a viewport top of 200 and a mouse Y of 15 give 215.
		/// </summary>
		private int? getIndexAtPoint(Point point, bool isInSS)
		{
			var y = point.Y - (isInSS ? translation.Y : 0);
			var idx = findVisibleIdxOfFirstVisibleItemNotCompletelyBefore(y);
			if (idx == -1)
			{
				return null;
			}

			while (idx < visibilityTableIndices.Count)
			{
				var index = visibilityTableIndices[idx];
				var itemInterval = Interval.Create(visibilityTableTopYs[idx], heights[index]);
				if (itemInterval.TopY > y)
				{
					return null;
				}
				if (itemInterval.Contains(y))
				{
					return index;
				}
				idx++;
			}
			return null;
		}

		/// <summary>
		/// Updates <see cref="visibilityTableTopYs"/>, <see cref="visibilityTableIndices"/>, and <see cref="contentInterval"/>.
		/// Optionally updates <see cref="depths"/>.
		/// </summary>
		/// <param name="updateItemDepths">True if <see cref="SuperListBoxItemContentPresenter.Depth"/> needs to be updated.
		/// This prevents a redundant loop when time is being dedicated to items in the depth first traversal
		/// that are rendered into controls.</param>
		private void updateVisibilityTable(bool updateItemDepths)
		{
			// Rows hidden by a collapsed ancestor or a filter get -1. Visible rows get consecutive
			// positions and a running top Y. Example: visible heights 20, 30, 20 give tops 0, 20,
			// 50 and a content height of 70.
			double nextTopY = 0;
			visibilityTableTopYs.Clear();
			visibilityTableIndices.Clear();
			firstSelectableVisibleIndex = null;
			lastSelectableVisibleIndex = null;
			// This traversal isn't exactly depth first, since the parents and children of collapsed nodes are considered visited
			// and don't require their visitation position to be stored, so they aren't saved to the stack.
			depthFirstStack.Clear();
			// start is out of bounds at root, the loop is always going to skip this first iteration so none of these
			// values are garbage
			var currentIdx = -1;
			var currentDepth = 0;
			var anyAncestorCollapsed = false;
			// Define this because sentinel value -1 stands for root, but it is also a valid index
			var mostRecentCollapsedAncestorIndex = int.MaxValue;
			for (var orderIdx = 0; orderIdx < orderedIndices.Count; orderIdx++)
			{
				var index = orderedIndices[orderIdx];
				var parentIndex = parentIndices[index];
				// orderedIndices is depth-first, so the row's parent is either the current row or
				// somewhere on the stack. Popping stops there.
				while (currentIdx != parentIndex) // not equals, works either direction
				{
					// We've reached the end of a sequence of children, so go back up until we reach the parent of this index.
					if (currentIdx == mostRecentCollapsedAncestorIndex)
					{
						anyAncestorCollapsed = false;
						mostRecentCollapsedAncestorIndex = int.MinValue;
					}

					// Restore the parent
					(currentIdx, currentDepth, _) = depthFirstStack.Pop();
				}
				if (updateItemDepths)
				{
					depths[index] = currentDepth;
				}
				// A filtered-out row adds no depth for its children, so descendants line up under
				// the nearest shown ancestor.
				var isNowFilteredOut = isFilteredOut[index];
				if (anyAncestorCollapsed || isNowFilteredOut)
				{
					indexToVisibilityTableIndex[index] = -1;
				}
				else
				{
					indexToVisibilityTableIndex[index] = visibilityTableIndices.Count;
					visibilityTableTopYs.Add(nextTopY);
					visibilityTableIndices.Add(index);
					if (isSelectable[index])
					{
						firstSelectableVisibleIndex ??= index;
						lastSelectableVisibleIndex = index;
					}
					nextTopY += heights[index];
				}
				depthFirstStack.Push(new DepthFirstStackEntry(currentIdx, currentDepth, 0));
				currentIdx = index;
				currentDepth += isNowFilteredOut ? 0 : 1;
				// Only the outermost collapsed ancestor is remembered. Collapsed rows nested
				// inside it change nothing until that ancestor is popped.
				if (!anyAncestorCollapsed && isCollapsed[index])
				{
					anyAncestorCollapsed = true;
					mostRecentCollapsedAncestorIndex = index;
				}
			}
			var newContentInterval = Interval.Create(0, nextTopY);
			if (contentInterval.TopY != newContentInterval.TopY || contentInterval.Height != newContentInterval.Height)
			{
				// Signal a content height changed to parent controls
				contentInterval = newContentInterval;
			}
			if (updateItemDepths)
			{
				foreach (var (index, control) in liveControlsByIndex)
				{
					control.Presenter.Depth = depths[index];
				}
			}
			OnPropertyChanged(nameof(NumVisible));
		}
		/// <summary>
		/// The viewport follows the value only while a scroll bar is shown. When none is shown,
		/// MeasureOverride sets the viewport to the whole content.
		/// </summary>
		private void onScrollBarValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (scrollBar.IsVisible || ExternalScrollBar?.IsVisible == true)
			{
				updateViewport(Interval.Create(scrollBar.Value, scrollBar.ViewportSize));
			}
			if (ExternalScrollBar is not null)
			{
				ExternalScrollBar.Value = scrollBar.Value;
			}
		}
		private void onScrollBarIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
		}

		private void updateViewport(Interval viewport)
		{
			var viewportTopChanged = viewport.TopY != currentViewport.TopY;
			// With a buffer of 0 the liveport is the viewport clipped to the content. Rows count
			// as live as soon as any part of them is inside it.
			var newLiveport = viewport.Expand(ViewportToLiveportBuffer).Intersect(contentInterval);
			// Before Clearing: Uninstall the datacontexts we're about to get rid of from the memory of the view model.
			scratchIntList.Clear();
			scratchSuperListBoxRowDataContextList.Clear();
			// Controls are returned inside the loop but removed from the dictionary only after it
			// ends. Returning a control changes only the control, not the dictionary.
			foreach (var (index, control) in liveControlsByIndex)
			{
				var visId = indexToVisibilityTableIndex[index];
				if (visId < 0 || !newLiveport.Intersects(Interval.Create(visibilityTableTopYs[visId], heights[index])))
				{
					scratchIntList.Add(index);
					scratchSuperListBoxRowDataContextList.Add(new SuperListBoxRowDataContext(ids[index], control.Presenter.Content));
					returnItemControl(control);
				}
			}
			if (DynamicDataContextSource is not null)
			{
				DynamicDataContextSource.OnDataContextsHidden(scratchSuperListBoxRowDataContextList);
				scratchSuperListBoxRowDataContextList.Clear();
			}
			foreach (var index in scratchIntList)
			{
				liveControlsByIndex.Remove(index);
			}
			// The buffer holds indices up to here and is turned into ids in place before the
			// deactivation event is raised.
			if (scratchIntList.Count > 0)
			{
				for (var i = 0; i < scratchIntList.Count; i++)
				{
					scratchIntList[i] = ids[scratchIntList[i]];
				}
				InternalRowsDeactivated?.Invoke(scratchIntList);
			}
			var activatedRowCount = activateControlsInInterval(newLiveport);
			// Translate the item panel instead of relying on the scroll bar to update it, to improve user experience.
			translation.Y = -viewport.TopY;
			if (activatedRowCount > 0)
			{
				// We can only invalidate arrange the item panel here because the live ports and viewports don't impact any other controls.
				itemPanel.InvalidateArrange();
			}
			currentLiveport = newLiveport;
			currentViewport = viewport;
			if (viewportTopChanged)
			{
				ViewportTopYChanged?.Invoke(viewport.TopY);
			}
		}
		/// <summary>
		/// This gives a control to every visible row in the interval that has none yet, and returns
		/// how many were added. An empty interval activates nothing.
		/// </summary>
		private int activateControlsInInterval(Interval interval)
		{
			if (interval.Height == 0)
			{
				return 0;
			}
			var idx = findVisibleIdxOfFirstVisibleItemNotCompletelyBefore(interval.TopY);
			var numSeen = 0;
			var numActivated = 0;
			scratchIntList.Clear();
			internalRowsActivatedBuf.Clear();
			if (idx != -1)
			{
				var dynamicDataContextSource = DynamicDataContextSource;
				scratchObjDict.Clear();
				// When there is a dynamic source, it is asked once for all rows about to become
				// live. Its data contexts take precedence over the stored ones.
				if (dynamicDataContextSource is not null)
				{
					// Collect all inactive dynamic data contexts
					for (var visibleIdx = idx; visibleIdx < visibilityTableIndices.Count; visibleIdx++)
					{
						var index = visibilityTableIndices[visibleIdx];
						if (visibilityTableTopYs[visibleIdx] >= interval.BottomY)
						{
							// Exceeded the end of the viewport.
							break;
						}
						if (!liveControlsByIndex.ContainsKey(index))
						{
							scratchIntList.Add(ids[index]);
						}
					}
					foreach (var rowDataContext in dynamicDataContextSource.GetDataContexts(scratchIntList))
					{
						scratchObjDict[indexById[rowDataContext.rowId]] = rowDataContext.dataContext;
					}
					scratchIntList.Clear();
				}
				for (var visibleIdx = idx; visibleIdx < visibilityTableIndices.Count; visibleIdx++)
				{
					var index = visibilityTableIndices[visibleIdx];
					if (visibilityTableTopYs[visibleIdx] >= interval.BottomY)
					{
						// Exceeded the end of the viewport.
						break;
					}
					numSeen++;
					if (!liveControlsByIndex.ContainsKey(index))
					{
						var control = rentItemControl(templateIds[index]);
						var presenter = control.Presenter;

						var id = ids[index];
						numActivated++;
						scratchIntList.Add(id);
						internalRowsActivatedBuf.Add((id, presenter));

						presenter.Id = id;
						presenter.Content = scratchObjDict.TryGetValue(index, out var dynamicDataContext) ? dynamicDataContext : dataContexts[index];
						presenter.Depth = depths[index];
						presenter.IsHighlighted = highlightedIndicesSet.Contains(index);
						presenter.IsCollapsed = isCollapsed[index];
						if (index == selectedIndex)
						{
							control.Root.Background = IsFocused ? SelectionBrush : UnfocusedSelectionBrush;
							control.Presenter.SelectionState = SuperListBoxItemSelectionState.Selected;
						}
						else if (index == lowestVisibleAncestorOfSelectedItemIndex)
						{
							control.Root.Background = IsFocused ? DescendentSelectionBrush : UnfocusedDescendentSelectionBrush;
							control.Presenter.SelectionState = SuperListBoxItemSelectionState.LowestVisibleAncestorOfSelected;
						}
						else
						{
							control.Root.Background = Brushes.Transparent;
							control.Presenter.SelectionState = SuperListBoxItemSelectionState.NoSelection;
						}
						control.Root.Visibility = Visibility.Visible;
						liveControlsByIndex[index] = control;
					}
				}
			}
			if (numActivated > 0)
			{
				// Both events carry shared buffers that the next activation clears. Handlers must
				// copy what they keep.
				RowsActivated?.Invoke(scratchIntList);
				InternalRowsActivated?.Invoke(internalRowsActivatedBuf);
			}
			return numActivated;
		}
		/// <summary>
		/// This returns the visible position of the row containing y, or else of the first row
		/// starting after y. It returns -1 when nothing is visible or y is at or past the content
		/// bottom. Example: tops 0, 20, 50 with heights 20, 30, 20 give 1 for y = 25 and 0 for y =
		/// -5.
		/// </summary>
		private int findVisibleIdxOfFirstVisibleItemNotCompletelyBefore(double y)
		{
			// binary search between 0 and the last element
			if (visibilityTableTopYs.Count == 0 || y >= contentInterval.Height)
			{
				return -1;
			}
			var low = 0;
			var high = visibilityTableTopYs.Count - 1;
			// The loop keeps low <= high and ends at the first row whose bottom is after y, unless
			// a containing row returns earlier.
			while (low < high)
			{
				//~ low < high
				//~ low + high / 2 < high
				//~ mid < high
				var mid = low + (high - low) / 2;
				var topY = visibilityTableTopYs[mid];
				var bottomY = topY + heights[visibilityTableIndices[mid]];
				if (topY > y)
				{
					high = mid;
				}
				else if (bottomY > y)
				{
					// The point is inside this item, so this is the answer.
					return mid;
				}
				else
				{
					//~ low < high
					//~ mid < high
					//~ mid + 1 <= high
					//~ low <= high
					low = mid + 1;
				}
			}
			//~ low = high
			return high;
		}

		//########################################

		#region Item Controls

		private ItemControl rentItemControl(int templateId)
		{
			// Each template id gets one pool. The template is looked up once as resource
			// ItemTemplate{id}, and a missing one gets a red placeholder.
			if (!controlStorageByTemplateId.TryGetValue(templateId, out var storage))
			{
				// If the template does not exist in the dictionary at all, create a new storage entry
				// and build the template control inside (using the dummy if needed).
				var resourceKey = $"ItemTemplate{templateId}";
				var template = TryFindResource(resourceKey) as DataTemplate ?? getDummyTemplate(resourceKey);
				storage = (template, new Queue<ItemControl>());
				controlStorageByTemplateId.Add(templateId, storage);
			}
			// New controls join the item panel hidden and stay its children for good. Returned
			// ones are only hidden and queued for reuse by the same template.
			if (storage.thrownAway.Count == 0)
			{
				var presenter = new SuperListBoxItemContentPresenter(this)
				{
					ContentTemplate = storage.template
				};
				var border = new DebugBorder()
				{
					Child = presenter,
					Visibility = Visibility.Hidden,
					Tag = templateId,
				};
				itemPanel.Children.Add(border);
				return new ItemControl(border, presenter);
			}
			return storage.thrownAway.Dequeue();
		}

		private void returnItemControl(ItemControl control)
		{
			// A queued control is fully reset so a reused one shows no stale selection or data.
			control.Root.Background = Brushes.Transparent;
			control.Root.Visibility = Visibility.Hidden;
			control.Presenter.SelectionState = SuperListBoxItemSelectionState.NoSelection;
			control.Presenter.Content = null;
			// we retrieved the storage from the enclosing collection when we rented it out to display the control,
			// so this should be safe without checking if it exists first
			controlStorageByTemplateId[(int)control.Root.Tag].thrownAway.Enqueue(control);
		}

		private ItemControl createItemControl()
		{
			var presenter = new SuperListBoxItemContentPresenter(this);
			var border = new DebugBorder()
			{
				Child = presenter,
				Visibility = Visibility.Hidden,
				Tag = null,
			};
			itemPanel.Children.Add(border);
			return new ItemControl(border, presenter);
		}

		private void setItemTemplate(ItemControl control, int templateId)
		{
			control.Root.Tag = templateId;
			var template = controlStorageByTemplateId.TryGetValue(templateId, out var templateData) ? templateData.template : TryFindResource($"ItemTemplate{templateId}") as DataTemplate ?? getDummyTemplate($"ItemTemplate{templateId}");
			control.Presenter.ContentTemplate = template;
		}

		private DataTemplate getDummyTemplate(string missingTemplateKey)
		{
			var textBlockFactory = new FrameworkElementFactory(typeof(TextBlock));
			textBlockFactory.SetValue(TextBlock.TextProperty, "Cannot find template with key '" + missingTemplateKey + "'!");
			textBlockFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
			textBlockFactory.SetValue(TextBlock.ForegroundProperty, Brushes.Red);

			var gridFactory = new FrameworkElementFactory(typeof(Grid));
			gridFactory.AppendChild(textBlockFactory);

			var template = new DataTemplate();
			template.VisualTree = gridFactory;
			return template;
		}

		#endregion

		/// <summary>
		/// Example: content 1000 high in 300 of space gives Maximum 700 and ViewportSize 300.
		/// SmallChange and LargeChange both use the template height of the row at index 0.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			// Determine which controls are visible
			var isScrollBarVisible = contentInterval.Height > availableSize.Height;
			if (isScrollBarVisible)
			{
				var maximum = contentInterval.Height - availableSize.Height;
				var itemLineSize = templateIds.Count > 0 ? templateHeightByTemplateId[templateIds[0]] : 0;
				if (scrollBar.Maximum != maximum)
				{
					scrollBar.Maximum = maximum;
				}

				if (scrollBar.ViewportSize != availableSize.Height)
				{
					scrollBar.ViewportSize = availableSize.Height;
				}

				// IsScrollBarVisible is only updated when this control's own scroll bar is used.
				if (ExternalScrollBar is null)
				{
					if (scrollBar.Visibility != Visibility.Visible)
					{
						IsScrollBarVisible = true;
						scrollBar.Visibility = Visibility.Visible;
					}
				}
				else
				{
					ExternalScrollBar.Visibility = Visibility.Visible;
					scrollBar.Visibility = Visibility.Hidden;
				}

				// From the docs: "If the UIElement was arranged to be a certain size smaller than its measured desired size, the developer might have to adjust the size or scrolling experience".
				// The idea here is to always let the scrollbar be measured the same, so that no forcing mechanism is needed.
				if (scrollBar.SmallChange != itemLineSize)
				{
					scrollBar.SmallChange = itemLineSize;
				}

				if (scrollBar.LargeChange != itemLineSize)
				{
					scrollBar.LargeChange = itemLineSize;
				}
				scrollBar.Measure(availableSize);
			}
			else if (ExternalScrollBar is null)
			{
				if (scrollBar.Visibility != Visibility.Hidden)
				{
					IsScrollBarVisible = false;
					scrollBar.Visibility = Visibility.Hidden;
				}
			}
			else
			{
				ExternalScrollBar.Visibility = Visibility.Hidden;
				scrollBar.Visibility = Visibility.Hidden;
			}
			// The viewport is refreshed on every measure, so rows changed by earlier calls get
			// their controls here.
			updateViewport(isScrollBarVisible ? Interval.Create(scrollBar.Value, scrollBar.ViewportSize) : contentInterval);
			var itemPanelMaxWidth = isScrollBarVisible ? Math.Max(0, availableSize.Width - scrollBar.DesiredSize.Width) : availableSize.Width;
			itemPanel.Measure(new Size(itemPanelMaxWidth, availableSize.Height));
			var itemPanelMinWidth = isScrollBarVisible ? itemPanel.DesiredSize.Width + scrollBar.DesiredSize.Width : itemPanel.DesiredSize.Width;
			// The height never exceeds the content, so a short list does not take all available
			// space.
			return new Size(double.IsPositiveInfinity(availableSize.Width) ? itemPanelMinWidth : availableSize.Width, Math.Min(contentInterval.Height, availableSize.Height));
		}
		protected override Size ArrangeOverride(Size finalSize)
		{
			var width = scrollBar.Visibility == Visibility.Visible ? finalSize.Width - scrollBar.DesiredSize.Width : finalSize.Width;
			itemPanel.Arrange(new Rect(0, 0, width, finalSize.Height));
			scrollBar.Arrange(new Rect(width, 0, scrollBar.DesiredSize.Width, finalSize.Height));
			return finalSize;
		}

		/// <summary>
		/// Only replacing an existing controller clears the rows, not the first assignment.
		/// </summary>
		private void onControllerChanged(SuperListBoxController? oldController)
		{
			if (oldController is not null)
			{
				oldController.DetachController();
				Clear();
			}
			Controller?.AttachController(this);
		}

		private void onSelectionBrushChanged()
		{
			if (selectedIndex.HasValue && IsFocused && liveControlsByIndex.TryGetValue(selectedIndex.Value, out var control))
			{
				control.Root.Background = SelectionBrush;
			}
		}
		private void onUnfocusedSelectionBrushChanged()
		{
			if (selectedIndex.HasValue && !IsFocused && liveControlsByIndex.TryGetValue(selectedIndex.Value, out var control))
			{
				control.Root.Background = UnfocusedSelectionBrush;
			}
		}
		private void onDescendentSelectionBrushChanged()
		{
			if (lowestVisibleAncestorOfSelectedItemIndex.HasValue && IsFocused && liveControlsByIndex.TryGetValue(lowestVisibleAncestorOfSelectedItemIndex.Value, out var control))
			{
				control.Root.Background = DescendentSelectionBrush;
			}
		}
		private void onUnfocusedDescendentSelectionBrushChanged()
		{
			if (lowestVisibleAncestorOfSelectedItemIndex.HasValue && !IsFocused && liveControlsByIndex.TryGetValue(lowestVisibleAncestorOfSelectedItemIndex.Value, out var control))
			{
				control.Root.Background = UnfocusedDescendentSelectionBrush;
			}
		}

		/// <summary>
		/// Both scroll bars mirror each other. Their Maximum, ViewportSize and step sizes follow
		/// this control's own scroll bar through OneWay bindings, unless the consumer already bound
		/// Maximum.
		/// </summary>
		private void onExternalScrollBarPropertyChanged(DependencyPropertyChangedEventArgs args)
		{
			if (args.OldValue is ScrollBar oldScrollBar)
			{
				oldScrollBar.ValueChanged -= onExternalScrollBarValueChanged;
				BindingOperations.ClearBinding(oldScrollBar, RangeBase.MaximumProperty);
				BindingOperations.ClearBinding(oldScrollBar, ScrollBar.ViewportSizeProperty);
				BindingOperations.ClearBinding(oldScrollBar, RangeBase.SmallChangeProperty);
				BindingOperations.ClearBinding(oldScrollBar, RangeBase.LargeChangeProperty);
			}
			if (args.NewValue is ScrollBar newScrollBar)
			{
				newScrollBar.ValueChanged += onExternalScrollBarValueChanged;
				if (BindingOperations.GetBindingExpression(newScrollBar, RangeBase.MaximumProperty) is null)
				{
					newScrollBar.SetBinding(RangeBase.MaximumProperty, new Binding(nameof(ScrollBar.Maximum)) { Source = scrollBar, Mode = BindingMode.OneWay });
					newScrollBar.SetBinding(ScrollBar.ViewportSizeProperty, new Binding(nameof(ScrollBar.ViewportSize)) { Source = scrollBar, Mode = BindingMode.OneWay });
					newScrollBar.SetBinding(RangeBase.SmallChangeProperty, new Binding(nameof(ScrollBar.SmallChange)) { Source = scrollBar, Mode = BindingMode.OneWay });
					newScrollBar.SetBinding(RangeBase.LargeChangeProperty, new Binding(nameof(ScrollBar.LargeChange)) { Source = scrollBar, Mode = BindingMode.OneWay });
				}
			}
			InvalidateMeasure();
		}
		/// <summary>
		/// Setting an equal Value raises no change, so the two bars stop echoing each other once
		/// their values match.
		/// </summary>
		private void onExternalScrollBarValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			scrollBar.Value = e.NewValue;
		}

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private readonly record struct DepthFirstStackEntry(int index, int childrenDepth, int numChildren);

		private class DebugBorder : Border
		{
			protected override Size MeasureOverride(Size constraint)
			{
				return base.MeasureOverride(constraint);
			}

			protected override Size ArrangeOverride(Size finalSize)
			{
				return base.ArrangeOverride(finalSize);
			}
		}

		/// <summary>
		/// A reusable row control. Id, Content and the state properties are rewritten each time the
		/// list activates it for a row.
		/// </summary>
		public class SuperListBoxItemContentPresenter : ContentPresenter, ISuperListBoxItem
		{
			private readonly SuperListBox listBox;

			public SuperListBoxItemContentPresenter(SuperListBox listBox)
			{
				this.listBox = listBox;
				reportIsCollapsedChanged = true;
			}
			public event Action? IsCollapsedChanged;
			public event Action? DepthChanged;
			public event Action? NumChildrenChanged;

			public int Id { get; internal set; }

			public void Expand(SuperListBoxExpandCollapseTargets target = SuperListBoxExpandCollapseTargets.ItemOnly, int numDescendentLevels = 0)
			{
				listBox.ExpandOrCollapse(this, false, target, numDescendentLevels);
			}
			public void Collapse(SuperListBoxExpandCollapseTargets target = SuperListBoxExpandCollapseTargets.ItemOnly, int numDescendentLevels = 0)
			{
				listBox.ExpandOrCollapse(this, true, target, numDescendentLevels);
			}

			public static readonly DependencyPropertyKey selectionStatePropertyKey =
				DependencyProperty.RegisterReadOnly(nameof(SelectionState), typeof(SuperListBoxItemSelectionState), typeof(SuperListBoxItemContentPresenter),
					new FrameworkPropertyMetadata(SuperListBoxItemSelectionState.NoSelection));
			public static readonly DependencyProperty selectionStateProperty =
				selectionStatePropertyKey.DependencyProperty;

			public SuperListBoxItemSelectionState SelectionState
			{
				get => (SuperListBoxItemSelectionState)GetValue(selectionStateProperty);
				internal set => SetValue(selectionStatePropertyKey, value);
			}

			public static readonly DependencyPropertyKey isHighlightedPropertyKey =
				DependencyProperty.RegisterReadOnly(nameof(IsHighlighted), typeof(bool), typeof(SuperListBoxItemContentPresenter),
					new FrameworkPropertyMetadata(false));
			public static readonly DependencyProperty isHighlightedProperty =
				isHighlightedPropertyKey.DependencyProperty;

			public bool IsHighlighted
			{
				get => (bool)GetValue(isHighlightedProperty);
				internal set => SetValue(isHighlightedPropertyKey, value);
			}

			public static readonly DependencyProperty isCollapsedProperty =
				DependencyProperty.Register(nameof(IsCollapsed), typeof(bool), typeof(SuperListBoxItemContentPresenter),
					new FrameworkPropertyMetadata(false, onIsCollapsedChanged));

			private bool reportIsCollapsedChanged;

			/// <summary>
			/// Code that uses this setter does not trigger ExpandOrCollapse. A binding or style
			/// writes the dependency property directly, bypassing this setter, so it does reach
			/// onIsCollapsedChanged and expands or collapses the row.
			/// </summary>
			public bool IsCollapsed
			{
				get => (bool)GetValue(isCollapsedProperty);
				set
				{
					// We wanna prevent loops from iteratively updating selections when other code is already going to do that
					reportIsCollapsedChanged = false;
					try
					{
						SetValue(isCollapsedProperty, value);
					}
					finally
					{
						reportIsCollapsedChanged = true;
					}
				}
			}
			/// <summary>
			/// This runs for every change. Whether the list is updated depends on the flag set by
			/// the IsCollapsed setter.
			/// </summary>
			private static void onIsCollapsedChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
			{
				var presenter = (SuperListBoxItemContentPresenter)sender;
				if (presenter.reportIsCollapsedChanged)
				{
					presenter.listBox.ExpandOrCollapse(presenter, (bool)args.NewValue, SuperListBoxExpandCollapseTargets.ItemOnly, 0);
				}
				presenter.IsCollapsedChanged?.Invoke();
			}

			public static readonly DependencyPropertyKey depthPropertyKey =
				DependencyProperty.RegisterReadOnly(nameof(Depth), typeof(int), typeof(SuperListBoxItemContentPresenter),
					new FrameworkPropertyMetadata(0, onDepthChanged));
			public static readonly DependencyProperty depthProperty =
				depthPropertyKey.DependencyProperty;

			public int Depth
			{
				get => (int)GetValue(depthProperty);
				set => SetValue(depthPropertyKey, value);
			}
			private static void onDepthChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
			{
				((SuperListBoxItemContentPresenter)sender).DepthChanged?.Invoke();
			}
		}

		private readonly struct ItemControl
		{
			private readonly DebugBorder root;
			private readonly SuperListBoxItemContentPresenter presenter;

			public ItemControl(DebugBorder root, SuperListBoxItemContentPresenter presenter)
			{
				this.root = root;
				this.presenter = presenter;
			}

			public DebugBorder Root => root;

			public SuperListBoxItemContentPresenter Presenter => presenter;
		}

		private class SuperListBoxItemPanel
			: Panel
		{
			private readonly SuperListBox listBox;

			public SuperListBoxItemPanel(SuperListBox listBox)
			{
				this.listBox = listBox;
			}

			/// <summary>
			/// Children are measured at unbounded height only to find the widest one. The panel
			/// reports a height of 0, leaving the height to the list.
			/// </summary>
			protected override Size MeasureOverride(Size availableSize)
			{
				var currentAvailableSize = new Size(availableSize.Width, double.PositiveInfinity);
				var maxWidth = 0.0;
				foreach (UIElement control in InternalChildren)
				{
					control.Measure(currentAvailableSize);
					maxWidth = Math.Max(maxWidth, control.DesiredSize.Width);
				}
				return new Size(double.IsPositiveInfinity(maxWidth) ? 0 : maxWidth, 0);
			}

			/// <summary>
			/// Only live controls are placed, each at its row's virtual top Y. The top Y is looked
			/// up through the visibility table, so a live row must be visible.
			/// </summary>
			protected override Size ArrangeOverride(Size finalSize)
			{
				var indexToVisibilityTableIndex = listBox.indexToVisibilityTableIndex;
				var visibilityTableTopYs = listBox.visibilityTableTopYs;
				var heights = listBox.heights;
				foreach (var (index, control) in listBox.liveControlsByIndex)
				{
					control.Root.Arrange(new Rect(0, visibilityTableTopYs[indexToVisibilityTableIndex[index]], finalSize.Width, heights[index]));
				}
				return finalSize;
			}
		}
	}
}
