/*
 * Supplies shared helpers for the browser tree's WPF layer. Global caches brushes and icons in
 * NativeIndexVector tables, fetching icon handles through BrowserUtil.CommTerm, and hands out
 * compact ushort indexes, with ushort.MaxValue meaning "none". HighlightTextBlock rebuilds its
 * inlines to mark character ranges of its text. The two automation peers expose the control as a
 * UI Automation list of entries that can be invoked, selected, expanded and realized, and they
 * locate entries by an automation ID that encodes each entry's flat index. SafeCursorHandle and
 * InvBrowserBackground are small standalone helpers for a cursor handle and a background band.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UIAutomation = System.Windows.Automation;

namespace Autodesk.Inventor.UIModel.Browser
{
    internal class SafeCursorHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// ownsHandle is the inverse of bIsShared. A shared cursor, which is the default, is left
        /// alone on dispose, because SafeHandle calls ReleaseHandle only for owned handles.
        /// </summary>
        public SafeCursorHandle(IntPtr cursorHandle, bool bIsShared = true)
            : base(!bIsShared)
        {
            handle = cursorHandle;
        }

        protected override bool ReleaseHandle()
        {
            NativeMethods.DestroyCursor(handle);
            return true;
        }
    }

    /// <summary>
    /// Assigns dense ushort slots, in arrival order, to sparse uint native keys, so callers can
    /// store a 16-bit index instead of the object. Slots are never removed, and a lookup miss
    /// returns ushort.MaxValue.
    /// </summary>
    internal class NativeIndexVector<T>
    {
        /// <summary>
        /// Entries are only ever added, so Count is always the next free slot.
        /// </summary>
        private System.Collections.Generic.Dictionary<uint, ushort> _NativeIndexToThisIndex = new System.Collections.Generic.Dictionary<uint, ushort>();
        /// <summary>
        /// The array grows _INC_STEP slots at a time. Slots past Count hold default(T) until they
        /// are filled.
        /// </summary>
        private T[] _Collection = new T[_INC_STEP];
        private const int _INC_STEP = 20;

        /// <summary>
        /// Reads or replaces a slot with no check against Count, so an index past Count but within
        /// capacity reads default(T).
        /// </summary>
        public T this[ushort index]
        {
            get { return _Collection[index]; }
            set { _Collection[index] = value; }
        }

        /// <summary>
        /// Callers check NativeIndexToThisIndex first, because Dictionary.Add throws when the
        /// native index is already present.
        /// </summary>
        public ushort AddNew(uint nNativeIndex, T t)
        {
            ushort newIndexInCollection = (ushort)_NativeIndexToThisIndex.Count;
            // For example, with 20 slots full, the 21st add copies everything into a 40-slot array
            // and writes slot 20.
            if (newIndexInCollection >= _Collection.Length) {
                var newCollection = new T[_Collection.Length + _INC_STEP];
                Array.Copy(_Collection, newCollection, _Collection.Length);
                _Collection = newCollection;
            }
            _Collection[newIndexInCollection] = t;
            _NativeIndexToThisIndex.Add(nNativeIndex, newIndexInCollection);
            return newIndexInCollection;
        }

        /// <summary>
        /// Returns ushort.MaxValue for a native index that has never been added.
        /// </summary>
        public ushort NativeIndexToThisIndex(uint nNativeIndex)
        {
            ushort thisIndex = ushort.MaxValue;
            if (_NativeIndexToThisIndex.TryGetValue(nNativeIndex, out thisIndex))
                return thisIndex;
            else
                return ushort.MaxValue;
        }
    }

    internal static class Global
    {
        /// <summary>
        /// nColor holds red in its low byte, then green, then blue, and the high byte is ignored.
        /// For example, 0x00336699 gives R=0x99, G=0x66, B=0x33. Each distinct uint still gets its
        /// own cache slot, even when two values differ only in the high byte.
        /// </summary>
        public static ushort GetSolidColorBrushIndex(uint nColor)
        {
            ushort index = _SolidColorBrushes.NativeIndexToThisIndex(nColor);
            if (index != ushort.MaxValue)
                return index;

            var brush = new SolidColorBrush(Color.FromRgb((byte)(nColor & 0xFF), (byte)((nColor & 0xFF00) >> 8), (byte)((nColor & 0xFF0000) >> 16)));
            index = _SolidColorBrushes.AddNew(nColor, brush);
            return index;
        }

        /// <summary>
        /// There is no check for ushort.MaxValue, so pass only an index returned by
        /// GetSolidColorBrushIndex.
        /// </summary>
        public static SolidColorBrush GetSolidColorBrush(ushort index)
        {
            return _SolidColorBrushes[index];
        }

        /// <summary>
        /// Plain icons and state icons live in separate caches, so the same native index can map to
        /// different slots in each.
        /// </summary>
        public static ushort GetBrowserIconIndex(uint nNativeIconIndex)
        {
            return _GetBrowserIconIndex(nNativeIconIndex, false);
        }

        public static ushort GetBrowserStateIconIndex(uint nNativeIconIndex)
        {
            return _GetBrowserIconIndex(nNativeIconIndex, true);
        }

        /// <summary>
        /// ushort.MaxValue, the failure result of the index methods, yields null instead of an
        /// array read.
        /// </summary>
        public static BitmapSource GetBrowserIcon(ushort index)
        {
            return (index != ushort.MaxValue) ? _BrowserIcons[index] : null;
        }

        public static BitmapSource GetBrowserStateIcon(ushort index)
        {
            return (index != ushort.MaxValue) ? _BrowserStateIcons[index] : null;
        }

        /// <summary>
        /// Re-fetches the icon from CommTerm. When the native index is already cached, it replaces
        /// the image in its existing slot, so indexes callers already hold stay valid; otherwise it
        /// adds a new slot. If no handle comes back, it returns ushort.MaxValue and leaves any
        /// cached image in place.
        /// </summary>
        public static ushort RefreshBrowserIcon(uint nNativeIconIndex, bool bIsStateIcon)
        {
            IntPtr hIcon = BrowserUtil.CommTerm.GetNodeIcon(nNativeIconIndex, bIsStateIcon);
            if (hIcon == IntPtr.Zero)
                return ushort.MaxValue;

            try {
                var icoVector = bIsStateIcon ? _BrowserStateIcons : _BrowserIcons;
                ushort icoIndex = icoVector.NativeIndexToThisIndex(nNativeIconIndex);
                var icon = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                if (icoIndex == ushort.MaxValue)
                    icoIndex = icoVector.AddNew(nNativeIconIndex, icon);
                else
                    icoVector[icoIndex] = icon;
                return icoIndex;
            }
            finally {
                // The native icon is destroyed once converted. Because this sits in finally, it is
                // destroyed even when the conversion throws.
                NativeMethods.DestroyIcon(hIcon);
            }
        }

        /// <summary>
        /// Replaces both icon caches with empty ones, so the next lookups fetch again from CommTerm
        /// starting at slot 0. Indexes handed out earlier now point into the new tables and must be
        /// requested again.
        /// </summary>
        public static void RefreshBrowserIconAll()
        {
            _BrowserIcons = new NativeIndexVector<BitmapSource>();
            _BrowserStateIcons = new NativeIndexVector<BitmapSource>();
        }

        /// <summary>
        /// Cache-first: only a miss calls CommTerm. A zero handle is not cached, so a later call
        /// for the same index asks again.
        /// </summary>
        private static ushort _GetBrowserIconIndex(uint nNativeIconIndex, bool bIsStateIcon)
        {
            var icoVector = bIsStateIcon ? _BrowserStateIcons : _BrowserIcons;
            ushort icoIndex = icoVector.NativeIndexToThisIndex(nNativeIconIndex);
            if (icoIndex != ushort.MaxValue)
                return icoIndex;

            IntPtr hIcon = BrowserUtil.CommTerm.GetNodeIcon(nNativeIconIndex, bIsStateIcon);
            if (hIcon == IntPtr.Zero)
                return ushort.MaxValue;

            var icon = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            icoIndex = icoVector.AddNew(nNativeIconIndex, icon);
            NativeMethods.DestroyIcon(hIcon);
            return icoIndex;
        }

        /// <summary>
        /// The brush cache is never reset, so brush indexes stay valid for the process lifetime.
        /// </summary>
        private static NativeIndexVector<SolidColorBrush> _SolidColorBrushes = new NativeIndexVector<SolidColorBrush>();
        private static NativeIndexVector<BitmapSource> _BrowserIcons = new NativeIndexVector<BitmapSource>();
        private static NativeIndexVector<BitmapSource> _BrowserStateIcons = new NativeIndexVector<BitmapSource>();
    }

    /// <summary>
    /// Declares its own Text property, hiding TextBlock.Text. Any change to Text or
    /// HighlightPosition rebuilds Inlines from scratch, placing a highlight band behind the given
    /// character ranges.
    /// </summary>
    public class HighlightTextBlock : TextBlock
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(HighlightTextBlock), new FrameworkPropertyMetadata(
            string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, UpdateHighlighting));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Value is read as rows of inclusive [start, end] character indexes, processed in row
        /// order.
        /// </summary>
        public static readonly DependencyProperty HighlightPositionProperty = DependencyProperty.Register("HighlightPosition", typeof(TwoDimArray), typeof(HighlightTextBlock), new FrameworkPropertyMetadata(
            null, FrameworkPropertyMetadataOptions.AffectsRender, UpdateHighlighting));

        public TwoDimArray HighlightPosition
        {
            get { return (TwoDimArray)GetValue(HighlightPositionProperty); }
            set { SetValue(HighlightPositionProperty, value); }
        }

        private static Color _HighlightColor;
        private static Brush _HighlightBrush;

        /// <summary>
        /// The callback is registered only on HighlightTextBlock properties, so the cast always
        /// yields a HighlightTextBlock.
        /// </summary>
        private static void UpdateHighlighting(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ApplyHighlight(d as HighlightTextBlock);
        }

        private static void ApplyHighlight(HighlightTextBlock tb)
        {
            // Clearing first ensures runs from an earlier text or range set never remain.
            tb.Inlines.Clear();

            string str = tb.Text;
            if (str.Length == 0)
                return;

            // When there are no ranges, the whole text becomes one plain inline.
            if (tb.HighlightPosition == null || tb.HighlightPosition.Value == null || tb.HighlightPosition.Value.Length == 0) {
                tb.Inlines.Add(str);
                return;
            }

            var hpos = tb.HighlightPosition.Value;
            int lastIndex = -1;
            // lastIndex is the last character already emitted. Ranges that end at or before it are
            // skipped, starts that overlap it move to lastIndex + 1, and ends are clamped to the
            // last character; a range left empty (a start past the text end) emits nothing. For
            // example, "Extrude1" with [0,2] and [1,4] gives "Ext" and "ru" highlighted, then "de1"
            // plain.
            for (int i = 0; i < hpos.GetLength(0); ++i) {
                int startPos = hpos[i, 0];
                int endPos = hpos[i, 1];
                if (endPos <= lastIndex)
                    continue;
                if (startPos < lastIndex + 1)
                    startPos = lastIndex + 1;
                if (endPos > str.Length - 1)
                    endPos = str.Length - 1;
                if (startPos <= endPos) {
                    if (startPos > lastIndex + 1) {
                        // Add unhighlighted part
                        tb.Inlines.Add(str.Substring(lastIndex + 1, startPos - lastIndex - 1));
                    }
                    tb.Inlines.Add(new Run(str.Substring(startPos, endPos-startPos + 1)) {Background = _HighlightBrush } );
                    lastIndex = endPos;
                }
                // Stops once the last character is highlighted. The tail step below then appends
                // an empty string.
                if (lastIndex == str.Length - 1)
                    break;
            }

            // Appends whatever follows the last highlighted range. When no range produced output,
            // lastIndex is still -1 and the whole text is appended.
            if (lastIndex < str.Length)
                tb.Inlines.Add(str.Substring(lastIndex + 1));
        }

        /// <summary>
        /// With a 90° angle the gradient runs top to bottom. It is transparent (an all-zero Color)
        /// from offset 0 to 0.87 and the highlight color from 0.88 to 1, so only about the bottom
        /// eighth of each highlighted run is colored.
        /// </summary>
        static HighlightTextBlock()
        {
            _HighlightColor = Color.FromRgb(0, 148, 255);
            var gradients = new GradientStopCollection();
            gradients.Add(new GradientStop(_HighlightColor, 1));
            gradients.Add(new GradientStop(_HighlightColor, 0.88));
            gradients.Add(new GradientStop(new Color(), 0.87));
            gradients.Add(new GradientStop(new Color(), 0));
            _HighlightBrush = new LinearGradientBrush(gradients, 90.0);
        }
    }

    /// <summary>
    /// Exposes InvBrowserControl to UI Automation as a List whose items get
    /// InvBrowserEntryAutomationPeer. It also lets clients find an item by automation ID.
    /// </summary>
    class InvBrowserControlAutomationPeer : ItemsControlAutomationPeer, IItemContainerProvider
    {
        public InvBrowserControlAutomationPeer(InvBrowserControl owner)
            : base(owner)
        { }

        protected override UIAutomation.Peers.AutomationControlType GetAutomationControlTypeCore()
        {
            return UIAutomation.Peers.AutomationControlType.List;
        }

        protected override ItemAutomationPeer CreateItemAutomationPeer(object item)
        {
            return new InvBrowserEntryAutomationPeer(item, this);
        }

        protected override string GetClassNameCore()
        {
            return nameof(InvBrowserControl);
        }

        /// <summary>
        /// Takes the first run of digits in the id. For example, "BrowserEntry_42.3" gives 42, and
        /// the digits after the dot are never read. An id with no digits leaves an empty string,
        /// which fails to parse, so the result is false.
        /// </summary>
        private static bool TryGetIndexFromAutomationId(string id, out int index)
        {
            var entryIndex = string.IsNullOrEmpty(id) ? string.Empty
                : new string(id.SkipWhile(x => !char.IsDigit(x)).TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(entryIndex, out index);
        }

        /// <summary>
        /// Only AutomationIdProperty is accepted, and startAfter is ignored. The parsed number
        /// indexes Root directly. Returns null when the id has no number, when that item is not an
        /// InvBrowserEntry, or when no peer is found or made.
        /// </summary>
        IRawElementProviderSimple IItemContainerProvider.FindItemByProperty(IRawElementProviderSimple startAfter, int propertyId, object value)
        {
            if (propertyId != UIAutomation.AutomationElementIdentifiers.AutomationIdProperty.Id)
                throw new ArgumentException("Only Automation ID is supported");
            if (TryGetIndexFromAutomationId(value.ToString(), out int index)) {
                var tvItem = ((InvBrowserControl)Owner).Root[index] as InvBrowserEntry;
                if (tvItem != null) {
                    var peer = FindOrCreateItemAutomationPeer(tvItem);
                    if (peer != null)
                        return ProviderFromPeer(peer);
                }
            }
            return null;
        }
    }

    class InvBrowserEntryAutomationPeer : ItemAutomationPeer, IInvokeProvider, ISelectionItemProvider, IExpandCollapseProvider, IVirtualizedItemProvider
    {
        public InvBrowserEntryAutomationPeer(object entry, InvBrowserControlAutomationPeer browserAutomationPeer)
            : base(entry, browserAutomationPeer)
        {
        }

        protected override UIAutomation.Peers.AutomationControlType GetAutomationControlTypeCore()
        {
            return UIAutomation.Peers.AutomationControlType.ListItem;
        }

        /// <summary>
        /// Invoke, SelectionItem and ExpandCollapse return this peer. Any other pattern, including
        /// VirtualizedItem, is left to base.GetPattern.
        /// </summary>
        public override object GetPattern(UIAutomation.Peers.PatternInterface patternInterface)
        {
            switch (patternInterface) {
                case UIAutomation.Peers.PatternInterface.Invoke:
                    return this;
                case UIAutomation.Peers.PatternInterface.SelectionItem:
                    return this;
                case UIAutomation.Peers.PatternInterface.ExpandCollapse:
                    return this;
            }
            return base.GetPattern(patternInterface);
        }

        protected override string GetClassNameCore()
        {
            return nameof(InvBrowserEntry);
        }

        /// <summary>
        /// Builds ids such as "BrowserEntry_7.2" from the entry's flat index and its tabbed
        /// control's Id; TryGetIndexFromAutomationId reads back the 7. Falls back to the base id
        /// when the control is not found or the browser UI is hidden.
        /// </summary>
        protected override string GetAutomationIdCore()
        {
            if (Item is InvBrowserEntry entry) {
                var browserControl = InvTabbedBrowserControl.FindWithBrowserId(entry.BrowserRoot.BrowserId);
                if (browserControl != null && entry.BrowserRoot.UI.IsVisible)
                    return $"BrowserEntry_{entry.FlatIndex}.{browserControl.Id}";
            }
            return base.GetAutomationIdCore();
        }

        protected override string GetNameCore()
        {
            if (Item is InvBrowserEntry entry) {
                return entry.Text;
            }
            return base.GetNameCore();
        }

        #region IInvokeProvider
        
        /// <summary>
        /// Invoke behaves like a double-click on the entry's text part.
        /// </summary>
        void IInvokeProvider.Invoke()
        {
            if (Item is InvBrowserEntry entry) {
                entry.Fire_DoubleClick(BrowserPartEnum.PART_Text);
            }
        }

        #endregion

        #region ISelectionItemProvider

        /// <summary>
        /// Gated on IsSelected so the shared toggle acts only as an add. RemoveFromSelection gates
        /// the opposite way.
        /// </summary>
        void ISelectionItemProvider.AddToSelection()
        {
            if (Item is InvBrowserEntry entry && entry.IsSelected == false) {
                ToggleSelection(entry);
            }
        }

        /// <summary>
        /// Raises OnSelectedNodes for just this entry inside UIAKeyDown scopes for CONTROL and
        /// LBUTTON, which are disposed in reverse order afterwards. With no event sink set, nothing
        /// is raised.
        /// </summary>
        void ToggleSelection(InvBrowserEntry entry)
        {
            using (new Autodesk.UiaSupport.UIAKeyDown(Autodesk.UiaSupport.VirtualKeyShort.CONTROL))
            using (new Autodesk.UiaSupport.UIAKeyDown(Autodesk.UiaSupport.VirtualKeyShort.LBUTTON)) {
                var entries = new List<InvBrowserEntry>() { entry };
                BrowserUtil.WithValidBrowserEvents(x => x.OnSelectedNodes(entry.BrowserRoot, entries, false));
            }
        }

        void ISelectionItemProvider.RemoveFromSelection()
        {
            if (Item is InvBrowserEntry entry && entry.IsSelected == true) {
                ToggleSelection(entry);
            }
        }

        /// <summary>
        /// Unlike add and remove, Select goes through the UI's FireSelectItem, and it does nothing
        /// when the entry is already selected.
        /// </summary>
        void ISelectionItemProvider.Select()
        {
            if (Item is InvBrowserEntry entry && entry.IsSelected == false) {
                entry.BrowserRoot.UI.FireSelectItem(entry, false);
            }
        }

        bool ISelectionItemProvider.IsSelected => (Item is InvBrowserEntry entry && entry.IsSelected);

        /// <summary>
        /// The selection container is the owning browser control's peer.
        /// </summary>
        IRawElementProviderSimple ISelectionItemProvider.SelectionContainer => this.ProviderFromPeer(this.ItemsControlAutomationPeer);

        #endregion

        #region IExpandCollapseProvider

        /// <summary>
        /// Items that are not entries report LeafNode. Entries report only Expanded or Collapsed,
        /// based on IsExpanded.
        /// </summary>
        UIAutomation.ExpandCollapseState IExpandCollapseProvider.ExpandCollapseState
        {
            get {
                if (Item is InvBrowserEntry entry)
                    return entry.IsExpanded ? UIAutomation.ExpandCollapseState.Expanded : UIAutomation.ExpandCollapseState.Collapsed;
                return UIAutomation.ExpandCollapseState.LeafNode;
            }
        }

        void IExpandCollapseProvider.Expand()
        {
            if (Item is InvBrowserEntry entry) {
                entry.IsExpanded = true;
            }
        }

        void IExpandCollapseProvider.Collapse()
        {
            if (Item is InvBrowserEntry entry) {
                entry.IsExpanded = false;
            }
        }

        #endregion

        #region   IVirtualizedItemProvider

        /// <summary>
        /// Realizing an entry means scrolling it into view.
        /// </summary>
        void IVirtualizedItemProvider.Realize()
        {
            if (Item is InvBrowserEntry entry) {
                entry.BrowserRoot.UI.ScrollEntryIntoView(entry);
            }
        }

        #endregion
    }

    /// <summary>
    /// Paints a Background band without taking mouse input, since hit testing is turned off in the
    /// constructor.
    /// </summary>
    class InvBrowserBackground : FrameworkElement
    {
        public InvBrowserBackground()
        {
            IsHitTestVisible = false;
        }

        public static readonly DependencyProperty ItemWidthProperty = DependencyProperty.Register(nameof(ItemWidth), typeof(double), typeof(InvBrowserBackground), new FrameworkPropertyMetadata(
            0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double ItemWidth
        {
            get { return (double)GetValue(ItemWidthProperty); }
            set { SetValue(ItemWidthProperty, value); }
        }

        public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(InvBrowserBackground), new FrameworkPropertyMetadata(
            null, FrameworkPropertyMetadataOptions.AffectsRender));

        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        /// <summary>
        /// Draws from ItemWidth left of the element's left edge, 2*ItemWidth wide. For example,
        /// ItemWidth 100 covers x from -100 to 100. Nothing is drawn when ItemWidth is under 0.01
        /// or there is no brush. The band uses the Height property, not ActualHeight.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            if (ItemWidth < 0.01 || Background == null)
                return;
            drawingContext.DrawRectangle(Background, null, new Rect(-(ItemWidth), 0, ItemWidth*2, Height));
        }
    }}
