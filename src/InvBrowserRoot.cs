/*
 * Exposes one browser tree to WPF as a read-only flat list of its visible entries. The indexer
 * caches its last lookup, so sequential reads step along NextFlatNode instead of searching the
 * tree. Entries live in a dictionary keyed by handle, and roots live in a static dictionary keyed
 * by browser id. CountChanged drops the cache and queues a single Reset at ContextIdle, so a burst
 * of changes refreshes the view once. The root also owns the selection and preselection lists, the
 * search state, and the drag-over logic for hover expansion and insert marks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using AdUiaSupport.Uia;

namespace Autodesk.Inventor.UIModel.Browser;

[UiaElementSerializationVisibility(UiaElementSerializationVisibility.PrivateMembers)]
public class InvBrowserRoot : IList, INotifyCollectionChanged, INotifyPropertyChanged, INativeConnection
{
    /// <summary>
    /// Reports when the pointer has stayed on exactly the same point for HOVER_TICKS milliseconds.
    /// Any move restarts the timing, and after an expiry the next call starts timing again.
    /// </summary>
    private class MouseHoverControl
    {
        public const int HOVER_TICKS = 1000;

        private int _LastHoverTick = 0;
        private Point _LastHoverPoint;

        public bool HoverExpires(Point pt)
        {
            // For example, if hovering starts at tick 5000, a call at 5999 returns false and a
            // call at 6000 returns true.
            if (!_HasHoverStarted() || (_LastHoverPoint != pt))
            {
                _StartToHoverOnPoint(pt);
                return false;
            }
            else if (_Expired())
            {
                _Reset();
                return true;
            }
            return false;
        }

        private void _Reset()
        {
            _LastHoverTick = 0;
        }

        private bool _HasHoverStarted()
        {
            return _LastHoverTick != 0;
        }

        private void _StartToHoverOnPoint(Point pt)
        {
            _LastHoverPoint = pt;
            _LastHoverTick = Environment.TickCount;
        }

        private bool _Expired()
        {
            // Subtracting ints keeps the elapsed time correct across a TickCount wrap in C#'s
            // default unchecked arithmetic.
            return Environment.TickCount - _LastHoverTick >= HOVER_TICKS;
        }
    }

    /// <summary>
    /// Set only by CreateBrowser. It is also the key under which the root is registered.
    /// </summary>
    public ulong BrowserId { get; private set; }

    private string _Text;
    [UiaElementSerializationVisibility(UiaElementSerializationVisibility.ViewableAPI)]
    public string Text
    {
        get => _Text;
        set
        {
            if (!string.Equals(_Text, value))
            {
                _Text = value;
                _NotifyPropertyChanged("Text");
            }
        }
    }

    private InvBrowserControl _UI;
    /// <summary>
    /// Created on first access. DestroyEntry and DeleteAll check the _UI field rather than this
    /// property, so they never create the control just to clear it.
    /// </summary>
    internal InvBrowserControl UI
    {
        get
        {
            if (_UI == null)
            {
                _UI = new InvBrowserControl() { Root = this };
            }
            return _UI;
        }
    }

    public InvBrowserEntry RootEntry { get; private set; }

    /// <summary>
    /// Registers the entry by its handle without linking it into the tree. A duplicate handle makes
    /// Dictionary.Add throw.
    /// </summary>
    public InvBrowserEntry CreateEntry(string text)
    {
        InvBrowserEntry entry = new(this, true) { Text = text };
        _Entries.Add(entry.Handle, entry);
        return entry;
    }

    /// <summary>
    /// Deselects the entry first so the selection list drops it. It then clears the control's
    /// last-selected item if that was this entry, and only then unregisters and disposes it. An
    /// unknown handle does nothing.
    /// </summary>
    public void DestroyEntry(ulong handle)
    {
        if (_Entries.TryGetValue(handle, out var entry))
        {
            DeselectItem(entry);

            BrowserUtil.BrowserEvents.NotifyDeleteNode(entry);
            if (_UI != null && _UI.LastSelectedItem == entry)
            {
                _UI.ClearLastSelected();
            }

            _Entries.Remove(handle);
            entry.Dispose();
        }
    }

    private Dictionary<ulong, InvBrowserEntry> _Entries = new();
    /// <summary>
    /// Notifies and disposes every registered entry, then empties RootEntry and the registry. If a
    /// thaw is already queued, the view is reset right away, because the flat list is now empty.
    /// </summary>
    public void DeleteAll()
    {
        ClearSelections();
        if (_UI != null)
        {
            _UI.ClearLastSelected();
        }

        foreach (var x in _Entries)
        {
            BrowserUtil.BrowserEvents.NotifyDeleteNode(x.Value);
            x.Value.Dispose();
        }
        RootEntry.Clear();
        _Entries.Clear();

        if (IsFrozen)
        {
            UI.OnBeginFrozen();

            _NotifyCollectionChanged();
        }
    }

    public InvBrowserEntry FindEntry(ulong handle)
    {
        _Entries.TryGetValue(handle, out var entry);
        return entry;
    }

    [UiaElementSerializationVisibility(UiaElementSerializationVisibility.ViewableAPI)]
    public int EntryCount
    {
        // Counts every registered entry. Count, in contrast, is the number of rows currently
        // visible.
        get => _Entries.Count;
    }

    [UiaElementSerializationVisibility(UiaElementSerializationVisibility.ViewableAPI)]
    public int Count
    {
        get => RootEntry.VisibleDescendantCount;
    }

    /// <summary>
    /// Flat positions may have shifted, so the cached lookup is dropped before a refresh is queued.
    /// </summary>
    public void CountChanged()
    {
        _LastIndexedNode = null;
        _LastIndexedIndex = 0;

        FreezeUpdate();
    }

    private InvBrowserEntry _LastIndexedNode;
    private int _LastIndexedIndex;

    /// <summary>
    /// Out-of-range indexes give null, which is what ends the Enumerator. Reading 5 then 6 costs
    /// one NextFlatNode step. Reading 6 again returns the cache. Reading 3 after that searches from
    /// RootEntry.
    /// </summary>
    public object this[int index]
    {
        get
        {
            if (index < 0 || index >= Count)
                return null;

            if (_LastIndexedNode != null)
            {
                if (index == _LastIndexedIndex)
                {
                    return _LastIndexedNode;
                }
                else if (index == _LastIndexedIndex + 1)
                {
                    // If there is no next flat node, the null below triggers a full search from
                    // RootEntry.
                    _LastIndexedNode = _LastIndexedNode.NextFlatNode;
                }
                else
                {
                    // reset
                    _LastIndexedNode = null;
                    _LastIndexedIndex = 0;
                }
            }

            if (_LastIndexedNode == null)
            {
                // no last indexed item, or last index item is moved out of tree, we travel tree to get it
                _LastIndexedNode = RootEntry.GetNodeAtChildFlatIndex(index);
            }

            if (_LastIndexedNode != null)
            {
                _LastIndexedIndex = index;
            }
            else
            {
                // not necessary, but no last index item now, reset the index value
                _LastIndexedIndex = 0;
            }

            return _LastIndexedNode;
        }
        set => throw new NotImplementedException();
    }

    public bool IsFixedSize => throw new NotSupportedException();

    public bool IsReadOnly => throw new NotSupportedException();

    public bool IsSynchronized => throw new NotSupportedException();

    public object SyncRoot => throw new NotSupportedException();

    public int Add(object value)
    {
        throw new NotImplementedException();
    }

    public void Clear()
    {
        throw new NotImplementedException();
    }

    public bool Contains(object value)
    {
        InvBrowserEntry entry = value as InvBrowserEntry;
        // Only entries on an expanded path count as contained, because only those appear in the
        // flat list.
        return entry != null && entry.IsInExpandedPath;
    }

    public int IndexOf(object value)
    {
        InvBrowserEntry entry = value as InvBrowserEntry;
        if (entry != null)
            return entry.FlatIndex;
        return -1;
    }

    public void Insert(int index, object value)
    {
        throw new NotImplementedException();
    }

    public void Remove(object value)
    {
        throw new NotImplementedException();
    }

    public void RemoveAt(int index)
    {
        throw new NotImplementedException();
    }

    /// <summary>
    /// Compares the two sets by count and membership only, so [A, B] and [B, A] count as the same.
    /// </summary>
    private bool _AreSameSets(IList selectedItems, InvBrowserEntry[] entries)
    {
        if (selectedItems.Count != entries.Length)
            return false;
        foreach (var item in selectedItems)
        {
            if (!entries.Contains(item as InvBrowserEntry))
                return false;
        }
        return true;
    }

    internal void SetSelections(InvBrowserEntry[] entries)
    {
        // Leaves selection alone when it has not changed, so no automation event is raised.
        // Otherwise the event gets both the new and the old entries before the old flags are
        // cleared.
        if (_AreSameSets(_SelectedEntries, entries))
            return;
        UI.RaiseEntryUIASelectionEvent(entries, _SelectedEntries);
        ClearSelections();

        // Only a single-entry selection becomes the control's last selected item.
        if (entries.Count() == 1)
        {
            UI.SetLastSelectedItem(entries[0]);
        }

        // Takes a copy, so later changes to the caller's array do not affect the selection list.
        _SelectedEntries = entries.ToList();

        foreach (var item in _SelectedEntries)
        {
            item.IsSelected = true;
        }
    }

    internal void ClearSelections()
    {
        foreach (var item in _SelectedEntries)
        {
            item.IsSelected = false;
        }
        _SelectedEntries.Clear();
    }

    /// <summary>
    /// Checks the entry's own flag, so the list never holds duplicates and stays in step with
    /// IsSelected. Null is ignored.
    /// </summary>
    internal void SelectItem(InvBrowserEntry entry)
    {
        if (entry != null && !entry.IsSelected)
        {
            entry.IsSelected = true;
            _SelectedEntries.Add(entry);
        }
    }

    internal void DeselectItem(InvBrowserEntry entry)
    {
        if (entry != null && entry.IsSelected)
        {
            entry.IsSelected = false;
            _SelectedEntries.Remove(entry);
        }
    }

    internal InvBrowserEntry GetFirstSelectedItem()
    {
        if (_SelectedEntries.Count > 0)
            return _SelectedEntries[0];
        return null;
    }

    private InvBrowserEntry _ItemEditingLabel;
    internal InvBrowserEntry ItemEditingLabel
    {
        get => _ItemEditingLabel;
        set
        {
            if (_ItemEditingLabel != value)
            {
                _ItemEditingLabel = value;
                _NotifyPropertyChanged("ItemEditingLabel");
            }
        }
    }

    private string _EditingLabelInitialText;
    internal string EditingLabelInitialText
    {
        get => _EditingLabelInitialText;
        set => _EditingLabelInitialText = value;
    }

    [UiaElementSerializationVisibility(UiaElementSerializationVisibility.ViewableAPI)]
    public bool IsInSearch
    {
        // True in any state other than NoSearch, including after FinishSearch.
        get => SearchState != SearchStatus.NoSearch;
    }

    private SearchStatus _SearchState = SearchStatus.NoSearch;
    public SearchStatus SearchState
    {
        get => _SearchState;
        set
        {
            if (_SearchState != value)
            {
                _SearchState = value;
                // IsInSearch is derived from SearchState, so both changes are raised.
                _NotifyPropertyChanged("SearchState", "IsInSearch");
            }
        }
    }

    public void StartSearch()
    {
        SearchState = SearchStatus.Searching;
        if (RootEntry != null)
            RootEntry.StartSearch();
    }

    /// <summary>
    /// Records how the search ended but stays in search mode until EndSearch.
    /// </summary>
    public void FinishSearch(bool bCancel)
    {
        if (IsInSearch)
        {
            SearchState = bCancel ? SearchStatus.SearchCanceled : SearchStatus.SearchCompleted;
        }
    }

    public void EndSearch(bool bRebuildTree)
    {
        if (IsInSearch)
        {
            // The last selected entry is read before the tree is restored. Layout is then updated
            // so the scroll uses the rebuilt rows.
            var oldSel = UI.LastSelectedItem;
            if (RootEntry != null)
                RootEntry.EndSearch(bRebuildTree);
            SearchState = SearchStatus.NoSearch;

            UI.UpdateLayout();
            oldSel?.ScrollToTop();
        }
    }

    public void ShowBreadCrumb(bool bShow)
    {
        // Does nothing if no tab control has this browser id.
        InvTabbedBrowserControl ctrl = InvTabbedBrowserControl.FindWithBrowserId(BrowserId);
        if (ctrl != null)
        {
            ctrl.ForcedBreadCrumbOff = !bShow;
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    public event NotifyCollectionChangedEventHandler CollectionChanged;

    protected void _NotifyPropertyChanged(params string[] props)
    {
        foreach (var x in props)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(x));
        }
    }

    protected void _NotifyCollectionChanged()
    {
        // Always sends Reset, so bound views read Count and the indexer again from the start.
        NotifyCollectionChangedEventArgs e = new(NotifyCollectionChangedAction.Reset);
        CollectionChanged?.Invoke(this, e);
    }

    public void CopyTo(Array array, int index)
    {
        throw new NotImplementedException();
    }

    public IEnumerator GetEnumerator()
    {
        return new Enumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    /// <summary>
    /// Walks indexes 0, 1, 2 and so on through the indexer until it returns null. Thanks to the
    /// cache, each step usually costs one NextFlatNode move.
    /// </summary>
    private struct Enumerator : IEnumerator
    {
        private InvBrowserRoot _Root;
        private InvBrowserEntry _Current;
        private int _Index;

        public Enumerator(InvBrowserRoot root)
        {
            _Root = root;
            _Current = null;
            _Index = -1;
        }

        public object Current
        {
            get => _Current;
        }

        public bool MoveNext()
        {
            object item = _Root[_Index + 1];
            if (item != null)
            {
                _Index++;
                _Current = item as InvBrowserEntry;
                return true;
            }
            else
            {
                return false;
            }
        }

        public void Reset()
        {
            _Current = null;
            _Index = -1;
        }
    }

    private void _CreateHandle()
    {
        // A normal GCHandle keeps this root reachable while native code holds Handle. Dispose
        // frees it.
        _Handle = GCHandle.Alloc(this);
    }

    private void _DestroyHandle()
    {
        if (_Handle.IsAllocated)
            _Handle.Free();
    }

    /// <summary>
    /// Private, so roots come only from CreateBrowser. The default view's filter hides entries
    /// whose IsFiltered is true and lets every other item through.
    /// </summary>
    private InvBrowserRoot() : base()
    {
        RootEntry = new InvBrowserEntry(this, true);
        _CreateHandle();
        ICollectionView cv = CollectionViewSource.GetDefaultView(this);
        if (cv.CanFilter)
        {
            cv.Filter = item => (item as InvBrowserEntry)?.IsFiltered != true;
        }
    }

    // C# ref to InvBrowserEntry should be able to retain
    // a reference to the root and avoid GC
    private GCHandle _Handle;

    public ulong Handle
    {
        get
        {
            return (ulong)GCHandle.ToIntPtr(_Handle).ToInt64();
        }
    }

    public nint UserData { get; set; }

    // Browser and corresponding entries may be delete at anytime externally, we must take actions to avoid GC
    public void Dispose()
    {
        // The handle is freed before the entries are deleted.
        _DestroyHandle();
        DeleteAll();
    }

    private static Dictionary<ulong, InvBrowserRoot> _Browsers = new();
    public static InvBrowserRoot CreateBrowser(string text, ulong browserId)
    {
        var br = new InvBrowserRoot() { Text = text, BrowserId = browserId };
        // Dictionary.Add throws if the browser id is already registered.
        _Browsers.Add(browserId, br);

        return br;
    }

    public static bool DestroyBrowser(ulong browserId)
    {
        if (_Browsers.TryGetValue(browserId, out var br))
        {
            // Unregisters the root before disposing it. The result is true even when the id was
            // not found.
            _Browsers.Remove(browserId);
            br?.Dispose();
        }
        return true;
    }

    public static InvBrowserRoot Find(ulong browserId)
    {
        _Browsers.TryGetValue(browserId, out var br);
        return br;
    }

    #region MovableItems

    private List<InvBrowserEntry> _SelectedEntries = new();
    /// <summary>
    /// The preselected entries, kept apart from the selection list.
    /// </summary>
    private List<InvBrowserEntry> _PreselectionItems = new();
    private MouseHoverControl _MouseHoverControl = new();
    #endregion

    #region internal funcs

    internal void AddPreselection(InvBrowserEntry entry)
    {
        _PreselectionItems.Add(entry);
    }

    internal void RemovePreselection(InvBrowserEntry entry)
    {
        _PreselectionItems.Remove(entry);
    }

    internal bool IsPreselection(InvBrowserEntry entry)
    {
        return _PreselectionItems.Contains(entry);
    }

    internal void ClearPreselections()
    {
        // Works on a snapshot, so _PreselectionItems can change while each flag is cleared without
        // breaking enumeration.
        List<InvBrowserEntry> entries = new List<InvBrowserEntry>();
        foreach (InvBrowserEntry item in _PreselectionItems)
        {
            entries.Add(item);
        }
        foreach (var item in entries)
        {
            item.IsPreselection = false;
        }
    }

    /// <summary>
    /// Returns the entry whose row lies under a point given in the control's coordinates, or null.
    /// The filter callback stops at the first ListBoxItem the walk reaches. The result callback
    /// covers a hit that is itself a ListBoxItem bound to an entry.
    /// </summary>
    public InvBrowserEntry HitTest(Point pt)
    {
        InvBrowserEntry entry = null;
        VisualTreeHelper.HitTest(UI, dp =>
        {
            if (dp is ListBoxItem listBoxItem)
            {
                entry = listBoxItem.DataContext as InvBrowserEntry;
                return HitTestFilterBehavior.Stop;
            }
            return HitTestFilterBehavior.ContinueSkipSelf;
        },
        result =>
        {
            if (result.VisualHit is ListBoxItem listBoxItem && listBoxItem.DataContext is InvBrowserEntry)
            {
                entry = listBoxItem.DataContext as InvBrowserEntry;
                return HitTestResultBehavior.Stop;
            }
            return HitTestResultBehavior.Continue;
        },
        new PointHitTestParameters(pt));
        return entry;
    }

    /// <summary>
    /// Each drag move first gives hover expansion its chance. An into-as-first-child drop clears
    /// the insert line and highlights the target. Other drops show an insert line and remove the
    /// drop-target highlight.
    /// </summary>
    public void OnDragOver(Point pt, BrowserDropType dropType)
    {
        _DoExpandItemHandling(pt);

        InvBrowserEntry entry;
        if (_GetInsertMark(pt, ref dropType, out entry))
        {
            if (dropType == BrowserDropType.DROPEFFECT_INTO_AS_FIRST_CHILD)
            {
                SetInsertMark(null, true);
                SelectDropTarget(entry, true);
                return;
            }
            bool bInsertAfter = !(dropType == BrowserDropType.DROPEFFECT_BEFORE);
            SetInsertMark(entry, bInsertAfter);
            SelectDropTarget(entry, false);
        }
    }

    /// <summary>
    /// When dropping into an entry, only one drop target stays selected at a time. For other drop
    /// types, any earlier target is deselected.
    /// </summary>
    private void SelectDropTarget(InvBrowserEntry entry, bool bAllowDrop)
    {
        if (entry == null)
            return;

        if (bAllowDrop)
        {
            if (_DropTargetEntry == entry)
                return;
            DeselectItem(_DropTargetEntry);
            _DropTargetEntry = entry;
            SelectItem(_DropTargetEntry);
        }
        else
        {
            if (_DropTargetEntry != null)
            {
                DeselectItem(_DropTargetEntry);
                _DropTargetEntry = null;
            }
        }
    }

    private void _DoExpandItemHandling(Point pt)
    {
        if (_MouseHoverControl.HoverExpires(pt))
        {
            _ExpandEntryAt(pt);
        }
    }

    /// <summary>
    /// Only a collapsed, expandable entry under the point is expanded.
    /// </summary>
    private void _ExpandEntryAt(Point pt)
    {
        InvBrowserEntry entry = HitTest(pt);
        if (entry == null)
        {
            return;
        }

        if (entry.IsExpanded || !entry.IsExpandable)
        {
            return;
        }

        entry.IsExpanded = true;
    }

    /// <summary>
    /// Turns an after drop into a before drop on the next entry. After A with next sibling B, it
    /// becomes before B. After the last child of P, whose next sibling is Q, it becomes before Q.
    /// With no later sibling at any level, it stays after the hit entry. It returns false only when
    /// nothing is under the point.
    /// </summary>
    private bool _GetInsertMark(Point pt, ref BrowserDropType dropType, out InvBrowserEntry entry)
    {
        entry = HitTest(pt);
        if (entry == null)
        {
            return false;
        }
        if (dropType == BrowserDropType.DROPEFFECT_BEFORE || dropType == BrowserDropType.DROPEFFECT_INTO_AS_FIRST_CHILD)
            return true;
        InvBrowserEntry nextSibling = entry.NextSibling;
        if (nextSibling != null)
        {
            dropType = BrowserDropType.DROPEFFECT_BEFORE;
            entry = nextSibling;
            return true;
        }

        InvBrowserEntry parentEntry = entry;
        while ((parentEntry = parentEntry.Parent) != null)
        {
            nextSibling = parentEntry.NextSibling;
            if (nextSibling != null)
            {
                dropType = BrowserDropType.DROPEFFECT_BEFORE;
                entry = nextSibling;
                return true;
            }
        }

        return true;
    }

    private InvBrowserEntry _DropTargetEntry = null;
    /// <summary>
    /// An unchanged mark does nothing. Passing null removes the mark without setting a new one.
    /// </summary>
    public void SetInsertMark(InvBrowserEntry entry, bool bAfter)
    {
        if (entry == _InsertMarkEntry && bAfter == _InsertMarkAfterEntry)
            return;
        if (_InsertMarkEntry != null)
            UI.ClearInsertMark();
        _InsertMarkEntry = entry;
        _InsertMarkAfterEntry = bAfter;
        if (_InsertMarkEntry != null)
            UI.SetInsertMark(_InsertMarkEntry, _InsertMarkAfterEntry);
    }

    private InvBrowserEntry _InsertMarkEntry;
    private bool _InsertMarkAfterEntry = true;

    /// <summary>
    /// Passes the refresh to every entry of every registered browser.
    /// </summary>
    public static void OnIconRefreshed(ushort nIconIndex, bool bIsStateIcon)
    {
        foreach (var x in _Browsers)
        {
            x.Value._NotifyEntriesOnIconRefresh(nIconIndex, bIsStateIcon);
        }
    }

    private void _NotifyEntriesOnIconRefresh(ushort nIconIndex, bool bIsStateIcon)
    {
        foreach ( var x in _Entries)
        {
            x.Value.OnIconRefreshed(nIconIndex, bIsStateIcon);
        }
    }
    private DispatcherOperation _ThawUpdateOperation;
    /// <summary>
    /// True while a thaw is queued on the dispatcher.
    /// </summary>
    public bool IsFrozen => _ThawUpdateOperation != null;
    private void FreezeUpdate()
    {
        // Queues at most one thaw, so many CountChanged calls before ContextIdle produce one
        // Reset.
        if (_ThawUpdateOperation == null)
        {
            _ThawUpdateOperation = UI.Dispatcher.BeginInvoke(
                DispatcherPriority.ContextIdle,
                new Action(ThawUpdate));
        }
    }
    private void ThawUpdate()
    {
        if (_ThawUpdateOperation == null)
            return;

        // Cleared before notifying, so a CountChanged raised during the Reset queues a fresh thaw.
        _ThawUpdateOperation = null;

        _NotifyCollectionChanged();

        UI.ScrollToVerticalOffsetNow();

        UI.OnEndFrozen();
    }

    #endregion
}
