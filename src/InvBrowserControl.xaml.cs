/*
 * A ListBox that shows the flattened browser tree of an InvBrowserRoot. It turns mouse, keyboard
 * and scroll input into calls on the entries and on BrowserUtil.BrowserEvents, which decides
 * selection, renaming, context menus, cursors and the start of a drag. Selection is requested by
 * sending entry lists to OnSelectedNodes and then reading IsSelected back. LastSelectedItem is the
 * anchor for range selection and the fallback target for keys. _RaiseSelectionActionsFromBrowser
 * is raised only around handling of user input, so UIA selection recording reports only those
 * changes. While the root is frozen, the entry mouse handlers skip their work, scroll requests are
 * stored until ScrollToVerticalOffsetNow applies them, and a ghost-image adorner can cover the
 * content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation.Peers;

namespace Autodesk.Inventor.UIModel.Browser
{
    public partial class InvBrowserControl : ListBox
    {
        /// <summary>
        /// Per-control helper that starts a label edit on an entry 500 ms after it is scheduled,
        /// unless it is cancelled first; Entry_MouseDoubleClick cancels it so a double click does
        /// not also begin a rename.
        /// </summary>
        readonly DelayedEditLabelAction _delayedEditLabelAction;

        /// <summary>
        /// Holds at most one pending entry, and scheduling again replaces it. The tick only edits
        /// if that entry is still selected, so a selection change during the wait drops the edit.
        /// </summary>
        private class DelayedEditLabelAction
        {
            private readonly DispatcherTimer _timer;
            private InvBrowserEntry _entry;

            public DelayedEditLabelAction(InvBrowserControl parent)
            {
                // Fires once, 500 ms after scheduling, at Input priority on this control's
                // dispatcher. The handler stops the timer itself, so each call to Schedule produces
                // at most one edit attempt.
                _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(500), DispatcherPriority.Input,
                (sender, e) =>
                {
                    _timer.Stop();
                    // If the entry was deselected during the wait, the tick does nothing and the
                    // pending entry stays until the next Schedule or Cancel.
                    if (_entry != null && _entry.IsSelected)
                    {
                        // Raised around StartEditLabel so that any selection change it causes is
                        // reported to UIA recording, the same bracketing the input handlers use.
                        parent._RaiseSelectionActionsFromBrowser = true;
                        // A frozen root suppresses the edit, but the flag is still reset below.
                        if (!parent.Root.IsFrozen)
                            _entry.StartEditLabel();
                        parent._RaiseSelectionActionsFromBrowser = false;
                    }
                }, parent.Dispatcher);
                // Disabling right after construction keeps the timer idle until Schedule sets an
                // entry and starts it.
                _timer.IsEnabled = false;
                _entry = null;
            }

            public void Schedule(InvBrowserEntry entry)
            {
                // The entry is assigned before the timer starts, so the tick reads the entry of
                // this request.
                _entry = entry;
                _timer.Start();
            }

            public void Cancel()
            {
                // Both stops the timer and drops the entry, so nothing is left pending after a
                // cancel.
                _timer.Stop();
                _entry = null;
            }
        }

        public void ScheduleDelayedEditLabel(InvBrowserEntry entry)
        {
            _delayedEditLabelAction.Schedule(entry);
        }

        public void CancelDelayedEditLabel()
        {
            _delayedEditLabelAction.Cancel();
        }

        /// <summary>
        /// Pending vertical offset to apply, with -1 meaning none. It and _EntryToScroll exclude
        /// each other: each request setter clears the other, and ScrollToVerticalOffsetNow applies
        /// whichever is set, preferring the offset.
        /// </summary>
        private double _VerticalOffsetToScroll = -1;
        /// <summary>
        /// Pending entry to scroll into view. It is held weakly, so a pending request does not keep
        /// a removed entry alive, and a collected target is just skipped.
        /// </summary>
        private WeakReference<InvBrowserEntry> _EntryToScroll = new WeakReference<InvBrowserEntry>(null);
        /// <summary>
        /// True only while this control handles user input. RaiseEntryUIASelectionEvent records
        /// nothing when it is false, so selection changes made outside these bracketed handlers
        /// stay out of recordings.
        /// </summary>
        private bool _RaiseSelectionActionsFromBrowser;

        /// <summary>
        /// Current drop-position marker, or null when none is shown.
        /// </summary>
        private InsertMarkAdorner _InsertMarkAdorner;

        /// <summary>
        /// Adorner shown over the scroll content while the root is frozen; a non-null value means
        /// it has been added.
        /// </summary>
        private GhostImageAdorner _GhostImageAdorner;

        /// <summary>
        /// Press point taken from GetPosition(null), compared with later move points taken the same
        /// way to detect a drag.
        /// </summary>
        private Point _MouseLeftButtonDownPosition;
        /// <summary>
        /// Entry under the last left press. It is cleared once a drag starts, or when the press
        /// happens during label editing, so a drag starts at most once per press.
        /// </summary>
        private InvBrowserEntry _MouseLeftButtonDownEntry;

        /// <summary>
        /// Width in pixels of the band along each edge of the scroll content that triggers
        /// auto-scroll in DragScroll.
        /// </summary>
        private const int SCROLL_BORDER = 10;
        /// <summary>
        /// Depth into the band that must be exceeded before a line scroll counts as dragging.
        /// </summary>
        private const int SCROLL_BORDER_SLOW = 2;
        /// <summary>
        /// Depth beyond which line scrolls repeat (depth - 5) * 3 times instead of once.
        /// </summary>
        private const int SCROLL_BORDER_FAST = 5;
        private const int SCROLL_FAST_MULTIPLIER = 3;

        public InvBrowserControl()
        {
            InitializeComponent();
            // Merges the module's shared templates into this control's resources after
            // InitializeComponent has loaded the XAML.
            Resources.MergedDictionaries.Add(Module.Templates);

            // Created last because its timer uses this control's Dispatcher and its tick later
            // reads Root.
            _delayedEditLabelAction = new DelayedEditLabelAction(this);
        }

        /// <summary>
        /// Most handlers use Root without a null check, so it must be set before the control gets
        /// input or scroll requests.
        /// </summary>
        internal InvBrowserRoot Root
        {
            get { return (InvBrowserRoot)GetValue(RootProperty); }
            set { SetValue(RootProperty, value); }
        }

        public static readonly DependencyProperty RootProperty =
            DependencyProperty.Register("Root", typeof(InvBrowserRoot), typeof(InvBrowserControl), new PropertyMetadata(null));

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new InvBrowserControlAutomationPeer(this);
        }

        /// <summary>
        /// Runs in the tunnel phase, before the expander handles the press, so it records the state
        /// the entry is about to take, which is !IsExpanded.
        /// </summary>
        private void Expander_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var entry = _GetBrowserEntryOnEventOriginalSource(e.OriginalSource);
            if (entry != null)
                RaiseEntryUIAExpandEvent(entry, !entry.IsExpanded);
        }

        /// <summary>
        /// Each UIA helper here does nothing unless recording is on and the entry has a generated
        /// ListBoxItem; entries without one raise no event.
        /// </summary>
        private void RaiseEntryUIAExpandEvent(InvBrowserEntry entry, bool expand)
        {
            if (Autodesk.UiaSupport.UIASupport.IsUIARecordingEnabled)
            {
                var listBoxItem = GetListBoxItemFromEntry(entry);
                if (listBoxItem != null)
                    Autodesk.UiaSupport.UIASupport.RaiseUIAExpandEvent(listBoxItem, expand);
            }
        }

        private void RaiseEntryUIADoubleClickEvent(InvBrowserEntry entry)
        {
            if (Autodesk.UiaSupport.UIASupport.IsUIARecordingEnabled)
            {
                var listBoxItem = GetListBoxItemFromEntry(entry);
                if (listBoxItem != null)
                    Autodesk.UiaSupport.UIASupport.RaiseUIAInvokeEvent(listBoxItem);
            }
        }

        /// <summary>
        /// A right click is recorded as a toggle to true; RaiseEntryUIAStartEditEvent uses the same
        /// toggle call with false to mark a label edit.
        /// </summary>
        private void RaiseEntryUIARightClickEvent(InvBrowserEntry entry)
        {
            if (Autodesk.UiaSupport.UIASupport.IsUIARecordingEnabled)
            {
                var listBoxItem = GetListBoxItemFromEntry(entry);
                if (listBoxItem != null)
                    Autodesk.UiaSupport.UIASupport.RaiseUIAToggleEvent(listBoxItem, true);
            }
        }

        internal void RaiseEntryUIAStartEditEvent(InvBrowserEntry entry)
        {
            if (Autodesk.UiaSupport.UIASupport.IsUIARecordingEnabled)
            {
                var listBoxItem = GetListBoxItemFromEntry(entry);
                if (listBoxItem != null)
                    Autodesk.UiaSupport.UIASupport.RaiseUIAToggleEvent(listBoxItem, false);
            }
        }

        /// <summary>
        /// Turns one selection change into recording events. With added [A] and removed [], one
        /// AddToSelection is raised for A and the method returns. With added [A, B] and removed [B,
        /// C], RemoveFromSelection is raised for C, then Add for A, and B, present in both lists,
        /// is skipped. With added [A] and removed [B], only the AddToSelection for A is raised.
        /// </summary>
        internal void RaiseEntryUIASelectionEvent(IList<InvBrowserEntry> added, IList<InvBrowserEntry> removed)
        {
            if (Autodesk.UiaSupport.UIASupport.IsUIARecordingEnabled && _RaiseSelectionActionsFromBrowser)
            {
                if (added.Count == 1 && !removed.Contains(added[0])) // Recording multiple selection is not supported.
                {
                    Autodesk.UiaSupport.UIASupport.RaiseUIASelectionEvent(this, added[0], Autodesk.UiaSupport.UIASelectionMode.AddToSelection);
                    return;
                }
                foreach (var child in removed)
                {
                    if (!added.Contains(child))
                    {
                        Autodesk.UiaSupport.UIASupport.RaiseUIASelectionEvent(this, child, Autodesk.UiaSupport.UIASelectionMode.RemoveFromSelection);
                    }
                }
                foreach (var child in added)
                {
                    if (!removed.Contains(child))
                    {
                        Autodesk.UiaSupport.UIASupport.RaiseUIASelectionEvent(this, child, Autodesk.UiaSupport.UIASelectionMode.Add);
                    }
                }
            }
        }

        /// <summary>
        /// Anchor for range selection and the fallback target for keys when the focused element
        /// carries no entry. It is set only after a selection request has really selected the
        /// entry.
        /// </summary>
        internal InvBrowserEntry LastSelectedItem { get; private set; }

        internal void ClearLastSelected()
        {
            LastSelectedItem = null;
        }

        /// <summary>
        /// Requests selection through the browser events and then reads IsSelected, because the
        /// handler may refuse. Only a selected entry becomes the anchor and gives keyboard focus to
        /// its container. A null entry does nothing.
        /// </summary>
        internal void FireSelectItem(InvBrowserEntry entry, bool bSelectedByRMB = false)
        {
            if (entry != null)
            {
                var entries = new List<InvBrowserEntry>();
                entries.Add(entry);

                BrowserUtil.WithValidBrowserEvents(x => x.OnSelectedNodes(Root, entries, bSelectedByRMB));

                if (entry.IsSelected)
                {
                    LastSelectedItem = entry;

                    // Focus moves only when a container exists; an item without one leaves focus
                    // where it was.
                    var listBoxItem = GetListBoxItemFromEntry(entry);
                    if (listBoxItem != null)
                        Keyboard.Focus(listBoxItem);
                }
            }
        }

        internal void SetLastSelectedItem(InvBrowserEntry entry)
        {
            LastSelectedItem = entry;
        }

        /// <summary>
        /// Selects every entry between the anchor and toEntry in flat order that has the anchor's
        /// depth and, during a search, is a search result. With the anchor at FlatIndex 7 and depth
        /// 2 and toEntry at 3, indexes 3 to 7 are scanned and only the depth-2 entries are sent.
        /// The anchor itself does not move, so repeated range clicks grow or shrink from the same
        /// start.
        /// </summary>
        internal void FireSelectItemTo(InvBrowserEntry toEntry)
        {
            var firstSelEntry = LastSelectedItem;

            if (firstSelEntry != null && toEntry != null)
            {
                var entries = new List<InvBrowserEntry>();

                int firstIndex = firstSelEntry.FlatIndex;
                int lastIndex = toEntry.FlatIndex;
                // A FlatIndex of -1 on either end sends no request, so the selection stays as it
                // was.
                if (firstIndex != -1 && lastIndex != -1)
                {
                    for (int i = Math.Min(firstIndex, lastIndex); i <= Math.Max(firstIndex, lastIndex); ++i)
                    {
                        // Root is indexed by flat position; items that are not InvBrowserEntry are
                        // skipped.
                        var entry = Root[i] as InvBrowserEntry;
                        if (entry != null)
                        {
                            // only node with the same depth as the selected one can be selected
                            if (firstSelEntry.NodeDepth == entry.NodeDepth)
                            {
                                if (!Root.IsInSearch || entry.IsSearchResult)
                                {
                                    entries.Add(entry);
                                }
                            }
                        }
                    }

                    BrowserUtil.WithValidBrowserEvents(x => x.OnSelectedNodes(Root, entries, false));
                }
            }
        }

        internal void FireClearSelection()
        {
            // An empty list asks the handler to clear the selection. The anchor is dropped too, so
            // a later range selection has no start until something is selected again.
            var entries = new List<InvBrowserEntry>();
            BrowserUtil.WithValidBrowserEvents(x => x.OnSelectedNodes(Root, entries, false));
            LastSelectedItem = null;
        }

        /// <summary>
        /// Does nothing when no mark exists; otherwise removes the adorner from whatever layer
        /// holds it.
        /// </summary>
        internal void ClearInsertMark()
        {
            if (_InsertMarkAdorner == null)
                return;

            var layer = _InsertMarkAdorner.Parent as AdornerLayer;
            if (layer != null)
                layer.Remove(_InsertMarkAdorner);
            _InsertMarkAdorner = null;
        }

        /// <summary>
        /// Shows a line before or after the entry's container, indented by the entry's depth. Any
        /// exception, for example a NullReferenceException when GetAdornerLayer finds no layer, is
        /// swallowed and no mark appears; ClearInsertMark still copes because it checks the
        /// adorner's parent.
        /// </summary>
        internal void SetInsertMark(InvBrowserEntry entry, bool bAfter)
        {
            try
            {
                var listBoxItem = GetListBoxItemFromEntry(entry);
                if (listBoxItem != null)
                {
                    _InsertMarkAdorner = new InsertMarkAdorner(listBoxItem, entry.NodeDepth, bAfter);
                    AdornerLayer.GetAdornerLayer(listBoxItem).Add(_InsertMarkAdorner);
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds the ghost image at most once per frozen period; a call while one exists is ignored.
        /// </summary>
        internal void OnBeginFrozen()
        {
            if (_GhostImageAdorner != null)
                return;

            var ps = PresentationSource.FromVisual(this);

            // add the ghost image adorner only when the window is present and the browser is visible and has a size > 0
            if ((ps != null) && (IsVisible == true) && (ActualWidth > 0) && (ActualHeight > 0))
            {
                var scrollContentPresenter = GetScrollContentPresenter();
                if (scrollContentPresenter != null)
                {
                    var layer = scrollContentPresenter.AdornerLayer;
                    if (layer != null)
                    {
                        _GhostImageAdorner = new GhostImageAdorner(scrollContentPresenter, this);
                        layer.Add(_GhostImageAdorner);
                    }
                }
            }
        }

        /// <summary>
        /// Removes the ghost image and clears the field so that the next OnBeginFrozen can add a
        /// fresh one. It does nothing if none was added, for example when the control was hidden
        /// when freezing began.
        /// </summary>
        internal void OnEndFrozen()
        {
            if (_GhostImageAdorner == null)
                return;

            var layer = _GhostImageAdorner.Parent as AdornerLayer;
            if (layer != null)
                layer.Remove(_GhostImageAdorner);
            _GhostImageAdorner = null;
        }

        #region Mouse Event Handlers

        /// <summary>
        /// Each entry mouse handler below brackets its work with the selection-recording flag and
        /// skips the entry call while the root is frozen.
        /// </summary>
        private void Entry_MouseEnter(object sender, MouseEventArgs e)
        {
            _RaiseSelectionActionsFromBrowser = true;
            if (!Root.IsFrozen)
                _HandleEvents(e, (br, part) => { br.Fire_MouseEnter(part); });
            _RaiseSelectionActionsFromBrowser = false;
        }

        /// <summary>
        /// Only the change to true, when the pointer comes directly over the blank area, is
        /// reported.
        /// </summary>
        private void Entry_BlankArea_MouseDirectlyOverChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
                BrowserUtil.BrowserEvents.OnMouseEnterBlankArea(Root);
        }

        /// <summary>
        /// The pending delayed edit is cancelled first so the double click does not also start a
        /// rename.
        /// </summary>
        private void Entry_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            CancelDelayedEditLabel();
            _RaiseSelectionActionsFromBrowser = true;

            if (e.ChangedButton == MouseButton.Left && !Root.IsFrozen)
            {
                // The lambda is async, so _HandleEvents marks the event handled once the lambda
                // reaches its first incomplete await; Fire_DoubleClick runs after the recording
                // sync completes.
                _HandleEvents(e, async (br, part) =>
                {
                    RaiseEntryUIADoubleClickEvent(br);
                    await Autodesk.UiaSupport.UIASupport.SyncRecordingEvent();
                    br.Fire_DoubleClick(part);
                }, true);
            }
            _RaiseSelectionActionsFromBrowser = false;
        }

        private void Entry_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _RaiseSelectionActionsFromBrowser = true;
            if (!Root.IsFrozen)
            {
                // No bHandled is passed, so a matched right press is marked unhandled and keeps
                // routing.
                _HandleEvents(e, (br, part) =>
                {
                    // The entry handles the press before the right click is recorded.
                    br.OnMouseRightButtonDown(part);
                    RaiseEntryUIARightClickEvent(br);
                });
            }
            _RaiseSelectionActionsFromBrowser = false;
        }

        /// <summary>
        /// A matched left press is marked handled, which keeps it from reaching
        /// OnMouseLeftButtonDown below, where the selection is cleared.
        /// </summary>
        private void Entry_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _RaiseSelectionActionsFromBrowser = true;
            if (!Root.IsFrozen)
                _HandleEvents(e, (br, part) => { br.OnMouseLeftButtonDown(part); }, true);
            _RaiseSelectionActionsFromBrowser = false;
        }

        /// <summary>
        /// The left release stays unhandled after the entry has processed it.
        /// </summary>
        private void Entry_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _RaiseSelectionActionsFromBrowser = true;
            if (!Root.IsFrozen)
                _HandleEvents(e, (br, part) => { br.OnMouseLeftButtonUp(part); });
            _RaiseSelectionActionsFromBrowser = false;
        }

        private void Entry_MouseMove(object sender, MouseEventArgs e)
        {
            // Marks moves over entries as handled, so OnMouseMove below, which reports the blank
            // area, is not invoked for them.
            e.Handled = true;
        }

        /// <summary>
        /// Shared dispatch for entry input: it finds the element that raised the event, takes the
        /// entry from its DataContext and the part from the element's Name. Nothing runs, and
        /// Handled is left untouched, when either is missing or the name maps to PART_None.
        /// Otherwise Handled is set to bHandled, which can also clear an earlier true.
        /// </summary>
        private void _HandleEvents(RoutedEventArgs e, Action<InvBrowserEntry, BrowserPartEnum> handler, bool bHandled = false)
        {
            var originalSource = e.OriginalSource as FrameworkElement;
            if (originalSource == null)
            {
                // A content element, such as a text run, is mapped to its parent element, whose
                // Name identifies the part.
                var content = e.OriginalSource as FrameworkContentElement;
                if (content != null)
                    originalSource = content.Parent as FrameworkElement;
            }

            if (originalSource != null)
            {
                // The entry still comes from the original source, which for a content element is
                // its own DataContext.
                var br = _GetBrowserEntryOnEventOriginalSource(e.OriginalSource);
                if (br != null)
                {
                    var part = BrowserUtil.BrowserPartNameToTypeEnum(originalSource.Name);
                    if (part != BrowserPartEnum.PART_None)
                    {
                        handler(br, part);
                        e.Handled = bHandled;
                    }
                }
            }
        }

        /// <summary>
        /// Only Enter and Escape are handled here; other keys reach the rename box as typed.
        /// </summary>
        private void PART_TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter || e.Key == Key.Escape)
            {
                _HandleEvents(e,
                              (br, part) =>
                              {
                                  if (part == BrowserPartEnum.PART_Editor)
                                  {
                                      var text = sender as TextBox;
                                      if (text != null)
                                      {
                                          // Escape restores the initial text, so the rename sent on focus loss keeps the old
                                          // name; Enter keeps the typed text.
                                          if (e.Key == Key.Escape)
                                            text.Text = br.EditingLabelInitialText;
                                          // Do not call StopEditLabel if escape is pressed - let PART_TextBox_LostKeyboardFocus to do this, because 
                                          //  it can call IBrowserEvents().OnRenameNode and OnRenameBothNodesInPair of the parent. 
                                          //  Tipically the parent (Model) Node should cancel rename on escape key in standard cases - in ModelStatesGate.OnRenameNode, ModelFlatPatternGate.OnRenameNode
                                          // Finally set focus to the item itself so it can continue the keyboard navigation or allow renaming it later
                                          var item = GetListBoxItemFromEntry(br);
                                          if (item != null)
                                              item.Focus();
                                      }
                                  }
                              });
            }
        }

        /// <summary>
        /// True from the first to the second of the callbacks queued in
        /// PART_TextBox_LostKeyboardFocus.
        /// </summary>
        public bool RetryingRename { get; private set; } = false;

        /// <summary>
        /// Ends label editing whenever the rename box loses keyboard focus, including the focus
        /// move done for Enter and Escape. The trimmed text goes to CommitEditLabel. If that
        /// returns true, editing is reopened on the same entry with the trimmed text and the
        /// selection range read before the commit.
        /// </summary>
        private void PART_TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            _HandleEvents(e,
                          (br, part) =>
                          {
                              bool bRenamed = false;
                              string inputs = string.Empty;
                              int selectionStart = 0;
                              int selectionLength = 0;

                              var textbox = sender as InvBrowserRenameBox;
                              // For any other part, or a sender that is not the rename box,
                              // bRenamed stays false and only StopEditLabel runs.
                              if (part == BrowserPartEnum.PART_Editor && textbox != null)
                              {
                                  // Prevent retrying Rename while the context menu is open.
                                  // The execution of the Rename command will automatically handle grabbing the changes when the browser loses focus
                                  if (textbox.IsContextMenuOpening)
                                      return;
                                  inputs = textbox.Text.Trim();
                                  selectionStart = textbox.SelectionStart;
                                  selectionLength = textbox.SelectionLength;
                                  bRenamed = _CommitRename(br, inputs);
                              }

                              // Editing stops before any retry, so StartEditLabel in the queued
                              // callback begins a new edit.
                              br.StopEditLabel();

                              if (bRenamed)
                              {
                                  // Both callbacks are queued at the same ContextIdle priority, so
                                  // they run in order after pending input, layout and render work.
                                  // The first one reselects the entry and restarts editing. The
                                  // second fills the focused rename box, if there is one, with the
                                  // saved text and selection.
                                  Dispatcher.InvokeAsync(() =>
                                                 {
                                                     BrowserUtil.BrowserEvents.TryCloseContextMenu();
                                                     RetryingRename = true;
                                                     FireSelectItem(br);
                                                     br.StartEditLabel();
                                                 }, DispatcherPriority.ContextIdle);
                                  Dispatcher.InvokeAsync(() =>
                                                 {
                                                     RetryingRename = false;
                                                     if (Keyboard.FocusedElement is InvBrowserRenameBox nameEditor)
                                                     {
                                                         nameEditor.Text = inputs;
                                                         nameEditor.SelectionStart = selectionStart;
                                                         nameEditor.SelectionLength = selectionLength;
                                                     }
                                                 }, DispatcherPriority.ContextIdle);
                              }
                          });
        }

        private bool _CommitRename(InvBrowserEntry entry, string text)
        {
            // A null text is replaced by an empty string, so CommitEditLabel always receives a
            // string.
            text ??= "";
            return entry.CommitEditLabel(text);
        }

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            BrowserUtil.WithValidBrowserEvents(x => x.OnMouseEnterBrowser(Root));
        }

        /// <summary>
        /// Marked handled after notifying the handler, so the right press stops routing here.
        /// </summary>
        protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
        {
            BrowserUtil.WithValidBrowserEvents(x => x.OnRButtonDown(Root));
            e.Handled = true;
        }

        // Scroll content to vertical offset
        private void ScrollToVerticalOffset(double offset)
        {
            // Stores the request and drops any pending entry scroll, so only the latest request
            // counts. While the root is frozen it waits for ScrollToVerticalOffsetNow.
            _VerticalOffsetToScroll = offset;
            _EntryToScroll.SetTarget(null);
            if (!Root.IsFrozen)
                ScrollToVerticalOffsetNow();
        }

        /// <summary>
        /// Applies the pending request. An offset takes precedence; otherwise an entry that is
        /// still alive is scrolled into view. In both cases the pending state is reset.
        /// </summary>
        internal void ScrollToVerticalOffsetNow()
        {
            if (_VerticalOffsetToScroll != -1)
            {
                var scrollViewer = GetScrollViewer();
                if (scrollViewer != null && scrollViewer.CanContentScroll)
                    scrollViewer.ScrollToVerticalOffset(_VerticalOffsetToScroll);
                // Reset even when no viewer was found, so a stale offset is not applied later.
                _VerticalOffsetToScroll = -1;
            }
            else
            {
                if (_EntryToScroll.TryGetTarget(out InvBrowserEntry target))
                    ScrollIntoView(target);
                _EntryToScroll.SetTarget(null);
            }
        }

        // Scroll the entry to top
        internal void ScrollToTop(InvBrowserEntry entry)
        {
            // The filtered flat index serves as an offset because offsets are applied only when
            // CanContentScroll is true, where logical scrolling counts items: index 12 puts that
            // row at the top.
            int index = entry.FilteredFlatIndex;
            ScrollToVerticalOffset(index);
        }

        internal void ScrollEntryIntoView(InvBrowserEntry entry)
        {
            // Mirrors ScrollToVerticalOffset: the entry replaces any pending offset.
            _EntryToScroll.SetTarget(entry);
            _VerticalOffsetToScroll = -1;
            if (!Root.IsFrozen)
                ScrollToVerticalOffsetNow();
        }

        private ScrollViewer GetScrollViewer()
        {
            try
            {
                // GetTemplateChild returns null before the template is applied, and any exception
                // is also turned into null.
                return GetTemplateChild("PART_ScrollViewer") as ScrollViewer;
            }
            catch { }

            return null;
        }

        private ScrollContentPresenter GetScrollContentPresenter(ScrollViewer scrollViewer = null)
        {
            if (scrollViewer == null)
                scrollViewer = GetScrollViewer();
            if (scrollViewer != null)
                return (ScrollContentPresenter)scrollViewer.Template.FindName("PART_ScrollContentPresenter", scrollViewer);
            return null;
        }

        // Scroll expansion into view, avoid recursive calls
        internal void ScrollExpansionIntoView(InvBrowserEntry entry)
        {
            // Scrolls so that an expanded entry's visible children fit in view. With 20 visible
            // rows at offset 0, an entry at index 10 with 4 children has lowerIndex 15, which
            // fits, so nothing scrolls. With 12 visible rows it scrolls to 15 - 12 = 3, so the
            // last child becomes the bottom row. With 25 children, more than the viewport holds,
            // the entry itself is scrolled to the top.
            var scrollViewer = GetScrollViewer();
            // No scrolling happens while the search state is Searching.
            if (Root.SearchState != SearchStatus.Searching)
            {
                if (scrollViewer != null && scrollViewer.CanContentScroll)
                {
                    int curIndex = entry.FilteredFlatIndex;
                    int childrenCount = entry.FilteredVisibleDescendantCount;
                    int lowerIndex = curIndex + childrenCount + 1;
                    if (childrenCount + 1 > scrollViewer.ViewportHeight)
                        ScrollToVerticalOffset(curIndex);
                    else if (lowerIndex > scrollViewer.VerticalOffset + scrollViewer.ViewportHeight)
                        ScrollToVerticalOffset(lowerIndex - scrollViewer.ViewportHeight);
                }
            }
        }

        // Return the rect of scroll content presenter to the screen
        internal bool GetScrollContentRect(ref Point topLeft, ref Size size)
        {
            var scrollContentPresenter = GetScrollContentPresenter();
            if (scrollContentPresenter != null)
            {
                // The corner is in screen pixels from PointToScreen, while the size is in
                // device-independent units, so the two can differ under display scaling.
                topLeft = scrollContentPresenter.PointToScreen(new Point(0, 0));
                size.Width = scrollContentPresenter.ActualWidth;
                size.Height = scrollContentPresenter.ActualHeight;
                return true;
            }
            return false;
        }

        // Return the offset of the vertical/horizontal ScrollBar
        internal double GetScrollBarOffset(bool bVertical)
        {
            // Returns 0 when no viewer exists.
            double offset = 0;
            ScrollViewer scrollViewer = GetScrollViewer();
            if (scrollViewer != null)
            {
                if (bVertical)
                {
                    // While frozen, the reported vertical offset is the pending target, either as
                    // an offset or as the target entry's filtered index, so callers see where the
                    // view will go once it is unfrozen.
                    if (Root.IsFrozen)
                    {
                        if (_VerticalOffsetToScroll != -1)
                            offset = _VerticalOffsetToScroll;
                        else if (_EntryToScroll.TryGetTarget(out InvBrowserEntry target))
                            offset = target.FilteredFlatIndex;
                        else
                            offset = scrollViewer.VerticalOffset;
                    }
                    else
                    {
                        offset = scrollViewer.VerticalOffset;
                    }
                }
                else
                {
                    offset = scrollViewer.HorizontalOffset;
                }
            }
            return offset;
        }

        // Set the offset of the vertical/horizontal ScrollBar
        internal double SetScrollBarOffset(double dOffset, bool bVertical)
        {
            // Returns the offset before the change. The vertical change goes through
            // ScrollToVerticalOffset and is therefore deferred while frozen; the horizontal change
            // is applied at once.
            double offset = 0;
            var scrollViewer = GetScrollViewer();
            if (scrollViewer != null)
            {
                if (bVertical)
                {
                    offset = scrollViewer.VerticalOffset;
                    ScrollToVerticalOffset(dOffset);
                }
                else
                {
                    offset = scrollViewer.HorizontalOffset;
                    scrollViewer.ScrollToHorizontalOffset(dOffset);
                }
            }
            return offset;
        }

        // Return the rect of the ListBoxItem of the specified entry to the screen
        // > bTextOnly: return the text rect, the width is the text width, but the height is the item height
        // > bInScreen: true, return to the screen; false, return to visible region which is used internally
        internal bool GetItemRect(InvBrowserEntry entry, bool bTextOnly, bool bInScreen, ref Point topLeft, ref Size size)
        {
            // Returns false when the entry has no generated container or, in text mode, when
            // PART_Text cannot be found.
            bool bOccur = false;

            var listBoxItem = GetListBoxItemFromEntry(entry);
            if (listBoxItem != null)
            {
                if (bTextOnly)
                {
                    var contentPresenter = listBoxItem.Template.FindName("ItemPresenter", listBoxItem) as ContentPresenter;
                    if (contentPresenter != null)
                    {
                        // PART_Text is looked up inside the content template applied by the item's
                        // ItemPresenter.
                        var refElement = contentPresenter.ContentTemplate.FindName("PART_Text", contentPresenter) as FrameworkElement;
                        if (refElement != null)
                        {
                            topLeft = refElement.PointToScreen(new Point(0, 0));
                            size.Width = refElement.ActualWidth;
                            size.Height = refElement.ActualHeight;
                            bOccur = true;
                        }
                    }
                }
                else
                {
                    topLeft = listBoxItem.PointToScreen(new Point(0, 0));
                    size.Width = listBoxItem.ActualWidth;
                    size.Height = listBoxItem.ActualHeight;
                    bOccur = true;
                }
            }

            // For internal use, the screen point is shifted to be relative to the scroll content
            // presenter's top-left corner. If that presenter is missing, the result is false even
            // though a rect was found.
            if (bOccur && !bInScreen)
            {
                var scrollContentPresenter = GetScrollContentPresenter();
                if (scrollContentPresenter == null)
                    return false;

                var psclt = scrollContentPresenter.PointToScreen(new Point(0, 0));
                topLeft.Offset(-psclt.X, -psclt.Y);
            }
            return bOccur;
        }

        internal ListBoxItem GetListBoxItemFromEntry(InvBrowserEntry entry)
        {
            // Returns null when the item has no generated container, which every caller in this
            // class checks.
            return ItemContainerGenerator.ContainerFromItem(entry) as ListBoxItem;
        }

        /// <summary>
        /// The three icon handlers cancel the tooltip when no text is available for that part.
        /// </summary>
        private void PART_Icon_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (!_ToolTipOnValidObject(sender as FrameworkElement, BrowserPartEnum.PART_Icon))
                e.Handled = true;
        }

        private void PART_FirstStateIcon_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (!_ToolTipOnValidObject(sender as FrameworkElement, BrowserPartEnum.PART_FirstStateIcon))
                e.Handled = true;
        }

        private void PART_SecondStateIcon_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            if (!_ToolTipOnValidObject(sender as FrameworkElement, BrowserPartEnum.PART_SecondStateIcon))
                e.Handled = true;
        }

        /// <summary>
        /// Fetches the tooltip text each time the tooltip opens. The normal icon gets a
        /// BrowserNormalIconToolTip and other parts get a plain string. Empty text clears the
        /// tooltip and returns false, which cancels the opening.
        /// </summary>
        private bool _ToolTipOnValidObject(FrameworkElement uiElement, BrowserPartEnum part)
        {
            if (uiElement == null)
                return false;

            var dataContext = uiElement.DataContext as InvBrowserEntry;
            if (dataContext != null)
            {
                string str = BrowserUtil.BrowserEvents.GetNodeToolTip(dataContext, part);
                if (!string.IsNullOrEmpty(str))
                {
                    if (part == BrowserPartEnum.PART_Icon)
                        uiElement.ToolTip = new BrowserNormalIconToolTip(str);
                    else
                        uiElement.ToolTip = str;
                    return true;
                }
            }

            uiElement.ToolTip = null; // avoid tooltip showing when data context changes
            return false;
        }

        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            // The built-in context menu is suppressed; the browser events handler decides what to
            // show for the root.
            e.Handled = true;
            BrowserUtil.BrowserEvents.OnContextMenu(Root);
        }

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // While a label is being edited, no press is recorded, so no drag can start from it.
            if (Root.ItemEditingLabel == null)
            {
                _MouseLeftButtonDownPosition = e.GetPosition(null);
                _MouseLeftButtonDownEntry =
                    _GetBrowserEntryOnEventOriginalSource(e.OriginalSource);
            }
            else
            {
                _MouseLeftButtonDownEntry = null;
            }
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && _MouseLeftButtonDownEntry != null)
            {
                Point position = e.GetPosition(null);
                Vector diff = _MouseLeftButtonDownPosition - position;

                // A drag starts when the move exceeds the system drag distance on either axis; the
                // entry is then cleared so the drag starts once per press.
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    BrowserUtil.BrowserEvents.OnInitDragDrop(Root);
                    _MouseLeftButtonDownEntry = null;
                }
            }
        }

        /// <summary>
        /// nScrollFactor is how far the point lies inside the edge band, from 1 to 10 pixels. Depth
        /// 2 scrolls one line and returns false, depth 4 scrolls one line and returns true, and
        /// depth 8 scrolls (8 - 5) * 3 = 9 lines and returns true.
        /// </summary>
        private bool ScrollHelper(int nScrollFactor, Action scrollAction)
        {
            bool bDragging = nScrollFactor > SCROLL_BORDER_SLOW;
            int snTimes = nScrollFactor > SCROLL_BORDER_FAST ? (nScrollFactor - SCROLL_BORDER_FAST) * SCROLL_FAST_MULTIPLIER : 1;
            for (int i = 0; i < snTimes; ++i)
                scrollAction();
            return bDragging;
        }

        /// <summary>
        /// Auto-scrolls during a drag when ptScreen is near or past an edge of the scroll content.
        /// Inside the 10-pixel band it line-scrolls by depth through ScrollHelper; at or beyond the
        /// edge it pages three times. Each axis is checked on its own and only toward a side that
        /// can still scroll. When both axes scroll, the vertical result is the one returned.
        /// </summary>
        internal bool DragScroll(Point ptScreen)
        {
            var scrollViewer = GetScrollViewer();
            if (scrollViewer == null)
                return false;

            var scrollContentPresenter = GetScrollContentPresenter(scrollViewer);
            if (scrollContentPresenter == null)
                return false;

            bool bDragging = false;
            var pt = scrollContentPresenter.PointFromScreen(ptScreen);

            // Horizontal Scroll
            int x = Convert.ToInt32(pt.X);
            // For example, x = 3 gives leftInset 7, and x = 0 or less pages left.
            int leftInset = SCROLL_BORDER - x;
            if (leftInset > 0 && scrollViewer.HorizontalOffset > 0)
            {
                if (x <= 0)
                {
                    bDragging = true;
                    for (int i = 0; i < SCROLL_FAST_MULTIPLIER; ++i)
                        scrollViewer.PageLeft();
                }
                else
                {
                    bDragging = ScrollHelper(leftInset, scrollViewer.LineLeft);
                }
            }
            else
            {
                // With a width of 300, x = 295 gives rightInset 5 and one line to the right, and x
                // = 300 or more pages right.
                int rightInset = x - (Convert.ToInt32((scrollContentPresenter.ActualWidth) - SCROLL_BORDER));
                if (rightInset > 0 && (scrollViewer.HorizontalOffset < scrollViewer.ScrollableWidth))
                {
                    if (x >= scrollContentPresenter.ActualWidth)
                    {
                        bDragging = true;
                        for (int i = 0; i < SCROLL_FAST_MULTIPLIER; ++i)
                            scrollViewer.PageRight();
                    }
                    else
                    {
                        bDragging = ScrollHelper(rightInset, scrollViewer.LineRight);
                    }
                }
            }

            // Vertical Scroll
            int y = Convert.ToInt32(pt.Y);
            // Same scheme as horizontal: y = 4 gives topInset 6, and y = 0 or less pages up.
            int topInset = SCROLL_BORDER - y;
            if (topInset > 0 && (scrollViewer.VerticalOffset > 0))
            {
                if (y <= 0)
                {
                    bDragging = true;
                    for (int i = 0; i < SCROLL_FAST_MULTIPLIER; ++i)
                        scrollViewer.PageUp();
                }
                else
                {
                    bDragging = ScrollHelper(topInset, scrollViewer.LineUp);
                }
            }
            else
            {
                // With a height of 400, y = 395 gives bottomInset 5, and y = 400 or more pages
                // down.
                int bottomInset = y - (Convert.ToInt32((scrollContentPresenter.ActualHeight) - SCROLL_BORDER));
                if (bottomInset > 0 && (scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight))
                {
                    if (y >= scrollContentPresenter.ActualHeight)
                    {
                        bDragging = true;
                        for (int i = 0; i < SCROLL_FAST_MULTIPLIER; ++i)
                            scrollViewer.PageDown();
                    }
                    else
                    {
                        bDragging = ScrollHelper(bottomInset, scrollViewer.LineDown);
                    }
                }
            }

            return bDragging;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {

            // Reached for presses that no entry handled, such as on the blank area: it clears the
            // selection and takes keyboard focus. The base is not called, so the ListBox's own
            // selection handling does not run.
            _RaiseSelectionActionsFromBrowser = true;
            FireClearSelection();
            Keyboard.Focus(this);
            _RaiseSelectionActionsFromBrowser = false;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Moves with the left button up are reported as blank-area moves; moves with it
            // pressed are not.
            if (e.LeftButton != MouseButtonState.Pressed)
                BrowserUtil.BrowserEvents.OnMouseEnterBlankArea(Root);
        }

        protected override void OnQueryCursor(QueryCursorEventArgs e)
        {
            // The cursor is always chosen by the browser events handler.
            e.Cursor = BrowserUtil.BrowserEvents.OnQueryCursor(Root);
            e.Handled = true;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Keys act on the focused entry, or on LastSelectedItem when the focused element has
            // no entry. They are skipped while that entry edits its label, so keys reach the
            // rename box. Handled keys stop the ListBox's default navigation.
            _RaiseSelectionActionsFromBrowser = true;
            var entry = _GetBrowserEntryOnEventOriginalSource(e.OriginalSource);
            if (entry == null)
                entry = LastSelectedItem;

            if (entry != null && !entry.IsEditingLabel)
            {
                switch (e.Key)
                {
                    case Key.Delete:
                        BrowserUtil.BrowserEvents.OnKeyboardDelete(Root);
                        break;

                    case Key.Left:
                        // Left key = collapse when expanded or move focus to parent
                        // Root.Depth == 0/1 in standalone mode: "Root" and non-visible virtual "Model"
                        //  Popup browser (flyout) has one specific virtual parent in Decal Browser only and it is Depth = -2 (Root = Depth = -1 = shown for example)
                        if (!(entry.IsRoot || entry.Parent.IsRoot))
                        {
                            // Collapsing keeps the entry selected, and a second Left press then
                            // moves to the parent.
                            if (entry.IsExpanded)
                            {
                                RaiseEntryUIAExpandEvent(entry, false);
                                entry.IsExpanded = false;
                                FireSelectItem(entry);
                            }
                            else
                                FireSelectItem(entry.Parent);
                        }
                        e.Handled = true;
                        break;

                    case Key.Right:
                        // RIGHT key =
                        //   last shown item  (non leaf, no expansion) -> Expand
                        //   last shown item  (non leaf, expanded)     -> Select first (or any not expandable-to-invisible-virtual-topleft standalone root) child
                        // Since Depth cannot be tested below in standalone mode and we are sure non-visible virtual Model parent has no children we use HasChildren here
                        if (entry.HasChildren)
                        {
                            // Expanding keeps the entry selected, and a second Right press moves
                            // to its first child.
                            if (!entry.IsExpanded)
                            {
                                RaiseEntryUIAExpandEvent(entry, true);
                                entry.IsExpanded = true;
                                FireSelectItem(entry);
                            }
                            else
                                FireSelectItem(entry.FirstOrDefaultChild);
                        }
                        e.Handled = true;
                        break;

                    case Key.Down:
                    case Key.Up:
                        // Up and Down select the neighbour in flat order; a neighbour that is null
                        // or not an entry selects nothing.
                        InvBrowserEntry nextEntry = (e.Key == Key.Up) ? Root[entry.FlatIndex - 1] as InvBrowserEntry :
                                                                        Root[entry.FlatIndex + 1] as InvBrowserEntry;
                        FireSelectItem(nextEntry);
                        e.Handled = true;
                        break;

                    case Key.F2:
                        // F2 stays unhandled when renaming is not allowed.
                        if (_CanStartRename(entry))
                        {
                            entry.StartEditLabel();
                            e.Handled = true;
                        }
                        break;

                    default:
                        break;
                }
            }
            _RaiseSelectionActionsFromBrowser = false;
        }

        private void ScrollViewer_ScrollChanged(object sender, RoutedEventArgs e)
        {
            // Only real scroll movement is forwarded, with a flag saying whether it was
            // horizontal, and the lines are told that their arrangement changed.
            if (e is ScrollChangedEventArgs scrollChanged)
            {
                // Need to consider floating point noise that is carried along after performing math
                // on doubles. To be conservative, we check if the change differs from 0 by more than
                // 1E-6.  If so, we know it was a legitimate change.

                bool horizontalChanged = Math.Abs(scrollChanged.HorizontalChange) > BrowserConsts.SCROLL_DETECTION;
                bool verticalChanged = Math.Abs(scrollChanged.VerticalChange) > BrowserConsts.SCROLL_DETECTION;

                if (horizontalChanged || verticalChanged)
                {
                    BrowserUtil.BrowserEvents.OnScroll(Root, horizontalChanged);
                    _NotifyContentArrangeChanged();
                }
            }
        }

        /// <summary>
        /// The entry comes from the DataContext of the element or content element that raised the
        /// event; anything else gives null.
        /// </summary>
        InvBrowserEntry _GetBrowserEntryOnEventOriginalSource(object originalSource)
        {
            if (originalSource is FrameworkElement element)
                return element.DataContext as InvBrowserEntry;
            else if (originalSource is FrameworkContentElement contentElement)
                return contentElement.DataContext as InvBrowserEntry;
            return null;
        }

        private bool _CanStartRename(InvBrowserEntry entry)
        {
            // A rename starts only when no other label is being edited, the entry is selected and
            // the handler allows it.
            return Root.ItemEditingLabel == null && entry.IsSelected && BrowserUtil.BrowserEvents.CanRenameNode(entry);
        }

        /// <summary>
        /// These buttons open their ToolTip on click and close it when the pointer leaves; the
        /// ToolTip property must hold a ToolTip object for the casts to succeed.
        /// </summary>
        private void ExtraInformationButton_MouseLeave(object sender, MouseEventArgs e)
        {
            ((ToolTip)((FrameworkElement)sender).ToolTip).IsOpen = false;
        }

        private void ExtraInformationButton_Click(object sender, RoutedEventArgs e)
        {
            ((ToolTip)((FrameworkElement)sender).ToolTip).IsOpen = true;
        }

        private void EditScopeEnabledButton_MouseLeave(object sender, MouseEventArgs e)
        {
            ((ToolTip)((FrameworkElement)sender).ToolTip).IsOpen = false;
        }

        private void EditScopeEnabledButton_Click(object sender, RoutedEventArgs e)
        {
            ((ToolTip)((FrameworkElement)sender).ToolTip).IsOpen = true;
        }

        private void EditScopeMemberButton_MouseLeave(object sender, MouseEventArgs e)
        {
            ((ToolTip)((FrameworkElement)sender).ToolTip).IsOpen = false;
        }

        private void EditScopeMemberButton_Click(object sender, RoutedEventArgs e)
        {
            ((ToolTip)((FrameworkElement)sender).ToolTip).IsOpen = true;
            // Edit-scope buttons also report the click with the entry from their DataContext,
            // which may be null.
            var br = ((Button)sender).DataContext as InvBrowserEntry;
            BrowserUtil.BrowserEvents.OnClickEditScope(br);
        }

        private void EditScopeGlobalButton_MouseLeave(object sender, MouseEventArgs e)
        {
            ((ToolTip)((FrameworkElement)sender).ToolTip).IsOpen = false;
        }

        private void EditScopeGlobalButton_Click(object sender, RoutedEventArgs e)
        {
            ((ToolTip)((FrameworkElement)sender).ToolTip).IsOpen = true;
            var br = ((Button)sender).DataContext as InvBrowserEntry;
            BrowserUtil.BrowserEvents.OnClickEditScope(br);
        }

        #endregion

        /// <summary>
        /// Tells InvBrowserLine that this ancestor was rearranged; it is called after scrolling and
        /// after size changes.
        /// </summary>
        protected void _NotifyContentArrangeChanged()
        {
            InvBrowserLine.AncestorArrangeChanged(this);
        }

        private void Browser_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _NotifyContentArrangeChanged();
        }

        /// <summary>
        /// Shows the text tooltip only when the nearest ScrollContentPresenter cuts the text off
        /// horizontally. With a presenter width of 200, text starting at x 150 with width 80 ends
        /// at 230, so the tooltip opens; text from 10 to 120 fits, so the tooltip is cancelled.
        /// With no presenter above the text, the tooltip is always cancelled.
        /// </summary>
        private void PART_TextBlock_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
            var highlightTextBlock = sender as HighlightTextBlock;
            DependencyObject parent = VisualTreeHelper.GetParent(highlightTextBlock);
            while (parent != null)
            {
                if (parent is ScrollContentPresenter)
                    break;
                parent = VisualTreeHelper.GetParent(parent);
            }
            if (parent != null)
            {
                var parentScrollContentPresenter = parent as ScrollContentPresenter;
                var point = highlightTextBlock.TranslatePoint(new Point(0,0), parentScrollContentPresenter);
                var textLeftX = point.X;
                var textRightX = point.X + highlightTextBlock.ActualWidth;
                if(textLeftX >= 0 && textRightX <= parentScrollContentPresenter.ActualWidth)
                    e.Handled = true;
            }
            else
                e.Handled = true;
        }
    }
}
