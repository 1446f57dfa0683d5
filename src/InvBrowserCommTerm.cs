/*
 * Bridges a WPF model-tree browser and a peer on the other end of a message channel. Outgoing, it
 * implements IInvBrowserEvents: each UI event becomes a named message whose fields are written in
 * a fixed order, mostly browser id, then node handle, then a part code. A few of these calls read
 * a bool, string or handle back from the reply. Incoming, private handlers receive a message's
 * fields, look up the browser by id or the node by handle, and change the tree, selection, search
 * state or tab hosting. Any answer goes to the replies writer, where 0 is the usual answer for no
 * node or no browser. Nodes cross the channel only as 64-bit handles, so every handler starts by
 * resolving a handle or a browser id.
 */
namespace Autodesk.Inventor.UIModel.Browser
{
    using Autodesk.Inventor.IPC;
    using Autodesk.Inventor.IPC.Utility;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;

    [CommTermAttribute(Name="InvBrowser")]
    internal class InvBrowserCommTerm : CommTermEx, IInvBrowserEvents
    {
        /// <summary>
        /// Sentinel values of hNodeAfter, compared in InsertNodeEx. TVI_FIRST places the new node
        /// before all its siblings and TVI_LAST places it after them. Any other value is read as
        /// the handle of a sibling to insert after.
        /// </summary>
        private const ulong TVI_FIRST = 18446744073709486081UL;
        private const ulong TVI_LAST = 18446744073709486082UL;

        /// <summary>
        /// Besides base.Register(), three handlers are bound here by message name. They receive the
        /// raw input reader and reply writer and parse their own fields, so their read order must
        /// match what the peer writes.
        /// </summary>
        public InvBrowserCommTerm(IMessageChannel outputMessageChannel) : base(outputMessageChannel)
        {
            base.Register();
            this._RegisterSearchResultFound();
            this._RegisterSetSelections();
            this._RegisterSetEditScope();
        }

        /// <summary>
        /// The creation, destruction and left-button callbacks are part of IInvBrowserEvents but
        /// send nothing to the peer.
        /// </summary>
        public void OnBrowserEntryCreating(InvBrowserEntry entry)
        {
        }

        public void OnBrowserEntryDestroying(InvBrowserEntry entry)
        {
        }

        public void OnBrowserEntryExpanded(InvBrowserEntry entry, bool bExpanded, bool bNeedToFill, uint nDepth)
        {
            // The object[] overload sends the values in array order: browser id, node handle,
            // expanded flag, need-to-fill flag, then depth.
            base._SendMessage("NodeExpanded", new object[]
            {
                entry.BrowserRoot.BrowserId, entry.Handle, bExpanded, bNeedToFill, nDepth
            });
        }

        public void OnMouseEnter(InvBrowserEntry entry, BrowserPartEnum part)
        {
            // Entry-based mouse messages all share one layout: browser id, node handle, then the
            // part under the pointer cast to int.
            base._SendMessage("MouseEnterNode", outs =>
            {
                outs.Write(entry.BrowserRoot.BrowserId);
                outs.Write(entry.Handle);
                outs.Write((int) part);
            });
        }

        public void OnLButtonDown(InvBrowserEntry entry, BrowserPartEnum part)
        {
        }

        public void OnLButtonUp(InvBrowserEntry entry, BrowserPartEnum part)
        {
        }

        public void OnRButtonDown(InvBrowserEntry entry, BrowserPartEnum part)
        {
            base._SendMessage("MouseRBD", outs =>
            {
                outs.Write(entry.BrowserRoot.BrowserId);
                outs.Write(entry.Handle);
                outs.Write((int) part);
            });
        }

        public void OnRButtonDown(InvBrowserRoot root)
        {
            // Sends the same three fields as the entry overload of MouseRBD, with node handle 0
            // and part 0. The peer can therefore read both overloads with one layout, and the zero
            // handle marks a click that is on no node.
            base._SendMessage("MouseRBD", outs =>
            {
                outs.Write(root.BrowserId);
                outs.Write(0L);
                outs.Write(0);
            });
        }

        public bool CanRenameNode(InvBrowserEntry entry)
        {
            // This is a round trip. The peer's answer is one bool, read from the reply stream that
            // _SendMessage returns.
            return base._SendMessage("CanRenameNode", outs => { outs.Write(entry.BrowserRoot.BrowserId); outs.Write(entry.Handle);}).ReadBoolean();
        }

        public string GetEditableText(InvBrowserEntry entry)
        {
            // The string reply is read with _ReadString, the counterpart of the _WriteString used
            // for strings this class sends.
            return base._SendMessage("GetEditableText", outs =>
            {
                outs.Write(entry.BrowserRoot.BrowserId);
                outs.Write(entry.Handle);
            })._ReadString();
        }

        public bool RenameNode(InvBrowserEntry entry, string text)
        {
            // The new label goes out with _WriteString after browser id and handle. The peer's
            // bool reply is returned to the caller as the result of the rename.
            return base._SendMessage("RenameNode", outs =>
            {
                outs.Write(entry.BrowserRoot.BrowserId);
                outs.Write(entry.Handle);
                outs._WriteString(text);
            }).ReadBoolean();
        }

        public void OnKeyboardDelete(InvBrowserRoot root)
        {
            // Only the browser id is sent; no node handle is included.
            base._SendMessage("KeyboardDelete", new object[]
            {
                root.BrowserId
            });
        }

        public void NotifyDeleteNode(InvBrowserEntry entry)
        {
            // A one-way notice with browser id and node handle; no reply is read.
            base._SendMessage("DeleteNode", outs =>
            {
                outs.Write(entry.BrowserRoot.BrowserId);
                outs.Write(entry.Handle);
            });
        }

        public string GetNodeToolTip(InvBrowserEntry entry, BrowserPartEnum part)
        {
            // The string reply is keyed by browser, node and part, in the same field order as the
            // mouse messages.
            return base._SendMessage("GetNodeToolTip", outs =>
            {
                outs.Write(entry.BrowserRoot.BrowserId);
                outs.Write(entry.Handle);
                outs.Write((int) part);
            })._ReadString();
        }

        public IntPtr GetNodeIcon(uint nNativeIndex, bool bIsStateIcon)
        {
            // The native index and the state-icon flag are sent, and the Int64 reply becomes an
            // IntPtr.
            return new IntPtr(base._SendMessage("GetNodeIcon", new object[]
            {
                nNativeIndex, bIsStateIcon
            }).ReadInt64());
        }

        public void OnContextMenu(InvBrowserRoot root)
        {
            base._SendMessage("ContextMenu", outs => outs.Write(root.BrowserId));
        }

        public void OnScroll(InvBrowserRoot root, bool bHorizontalScrollBar)
        {
            // No Scroll message is sent while the root's Handle is 0.
            if (root.Handle != 0UL) {
                base._SendMessage("Scroll", new object[]
                {
                    root.BrowserId, bHorizontalScrollBar
                });
            }
        }

        public Cursor OnQueryCursor(InvBrowserRoot root)
        {
            // A zero handle in the reply falls back to the arrow cursor. Any other value is
            // wrapped in a SafeCursorHandle and turned into a WPF Cursor through
            // CursorInteropHelper.
            long cursorHandle = base._SendMessage("QueryCursor", new object[]
            {
                root.BrowserId
            }).ReadInt64();
            if (cursorHandle == 0L) {
                return Cursors.Arrow;
            }
            return CursorInteropHelper.Create(new SafeCursorHandle(new IntPtr(cursorHandle), true));
        }

        public void TryCloseContextMenu()
        {
            // The message has no fields; the empty lambda sends only the name.
            base._SendMessage("TryCloseContextMenu", outs => { });
        }

        public bool OnDoubleClickBrowserEntry(InvBrowserEntry entry, BrowserPartEnum part)
        {
            // Same three-field layout as the other entry mouse messages. The peer's bool answer is
            // returned.
            return base._SendMessage("NodeDblClk", outs =>
            {
                outs.Write(entry.BrowserRoot.BrowserId);
                outs.Write(entry.Handle);
                outs.Write((int) part);
            }).ReadBoolean();
        }

        public void OnHostedTabActive(InvBrowserRoot root, string tabId, bool bActive)
        {
            // Sends the browser id, the tab id string and the active flag, in that order.
            base._SendMessage("TabActive", new object[]
            {
                root.BrowserId, tabId, bActive
            });
        }

        public void OnInitDragDrop(InvBrowserRoot root)
        {
            // Root-level notices such as this one and the next two carry only the browser id.
            base._SendMessage("InitDragDrop", outs => outs.Write(root.BrowserId));
        }

        public void OnMouseEnterBlankArea(InvBrowserRoot root)
        {
            base._SendMessage("MouseEnterBlank", outs => outs.Write(root.BrowserId));
        }

        public void OnMouseEnterBrowser(InvBrowserRoot ctrl)
        {
            base._SendMessage("MouseEnterBrowser", outs => outs.Write(ctrl.BrowserId));
        }

        public void OnMouseHoverOver(InvBrowserEntry entry, BrowserPartEnum part)
        {
            base._SendMessage("MouseHoverOver", outs =>
            {
                outs.Write(entry.BrowserRoot.BrowserId);
                outs.Write(entry.Handle);
                outs.Write((int) part);
            });
        }

        public void OnSelectedNodes(InvBrowserRoot root, List<InvBrowserEntry> entries, bool bSelectedByRMB = false)
        {
            // Layout: browser id, entry count, the right-button flag as an int (0 or 1), then one
            // handle per entry. Two entries picked by right click give id, 2, 1, h1, h2. The flag
            // sits between the count and the handles, so a reader must take both before reading
            // the list.
            base._SendMessage("SelectedNodes", outs =>
            {
                outs.Write(root.BrowserId);
                outs.Write(entries.Count);
                outs.Write(Convert.ToInt32(bSelectedByRMB));
                entries.ForEach(x =>
                {
                    outs.Write(x.Handle);
                });
            });
        }

        public void OnShowIPropertyDialog(InvBrowserEntry entry)
        {
            base._SendMessage("ShowIPropertyDialog", outs =>
            {
                outs.Write(entry.BrowserRoot.BrowserId);
                outs.Write(entry.Handle);
            });
        }

        public void OnClickEditScope(InvBrowserEntry entry)
        {
            base._SendMessage("ClickEditScope", outs =>
            {
                outs.Write(entry.BrowserRoot.BrowserId);
                outs.Write(entry.Handle);
            });
        }

        /// <summary>
        /// From here on, methods marked MessageHandlerExAttribute take the message fields as
        /// parameters. Those whose last parameter is a BinaryWriter write their answer to it.
        /// </summary>
        [MessageHandlerExAttribute]
        private void ActivateBrowser(ulong browserId, string tabId)
        {
            InvTabbedBrowserControl.ActivateBrowser(browserId, tabId);
        }

        [MessageHandlerExAttribute]
        private void AddBrowserPanel(ulong browserId, ulong hBrowserPanelData, string panelName)
        {
        }

        [MessageHandlerExAttribute]
        private void ClearPreselections(ulong browserId)
        {
            // An unknown browser id is ignored.
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root != null) {
                root.ClearPreselections();
            }
        }

        [MessageHandlerExAttribute]
        private void CompleteSearch(ulong browserId)
        {
            // CompleteSearch and StopSearch both end the search through FinishSearch: false is
            // passed here and true in StopSearch.
            InvBrowserRoot.Find(browserId).FinishSearch(false);
        }

        [MessageHandlerExAttribute]
        private void CreateBrowser(ulong browserId)
        {
            // The given id is what later messages pass to InvBrowserRoot.Find to reach this
            // browser.
            InvBrowserRoot.CreateBrowser("Browser", browserId);
        }

        [MessageHandlerExAttribute]
        private void DeleteAllNodes(ulong browserId)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root != null) {
                root.DeleteAll();
            }
        }

        [MessageHandlerExAttribute]
        private void DeleteNode(ulong handle)
        {
            // An unknown handle does nothing.
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(handle);
            if (entry != null) {
                // The entry is detached from its parent before its subtree is removed.
                InvBrowserEntry parent = entry.Parent;
                if (parent != null) {
                    parent.RemoveChild(entry);
                }
                // Children are deleted depth first. NextSibling is read before the recursive call,
                // since that call removes current from its parent, this entry.
                InvBrowserEntry child = entry.FirstOrDefaultChild;
                while (child != null) {
                    InvBrowserEntry current = child;
                    child = child.NextSibling;
                    this.DeleteNode(current.Handle);
                }
                // The entry is destroyed through its root only after its whole subtree is gone.
                InvBrowserRoot browserRoot = entry.BrowserRoot;
                if (browserRoot != null) {
                    browserRoot.DestroyEntry(entry.Handle);
                }
            }
        }

        [MessageHandlerExAttribute]
        private void DestroyBrowser(ulong browserId)
        {
            InvBrowserRoot.DestroyBrowser(browserId);
        }

        [MessageHandlerExAttribute]
        private void DestroyBrowserChildHWnd(ulong handleId, BinaryWriter replies)
        {
            // The reply is the bool returned by the tabbed control.
            bool value = InvTabbedBrowserControl.DestroyBrowserChildHWnd(handleId);
            replies.Write(value);
        }

        [MessageHandlerExAttribute]
        private void DragOver(ulong browserId, int x, int y, int dropType)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root != null) {
                // x and y are screen coordinates. PointFromScreen turns them into the browser UI's
                // own coordinates before the drag-over test, and dropType is cast straight to
                // BrowserDropType.
                Point point = new Point(x, y);
                point = root.UI.PointFromScreen(point);
                root.OnDragOver(point, (BrowserDropType) dropType);
            }
        }

        [MessageHandlerExAttribute]
        private void DragScroll(ulong browserId, int x, int y, BinaryWriter replies)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root != null) {
                // Unlike DragOver, the point is passed to DragScroll without conversion from
                // screen coordinates. No reply is written when the browser is unknown.
                bool value = root.UI.DragScroll(new Point(x, y));
                replies.Write(value);
            }
        }

        [MessageHandlerExAttribute]
        private void Dump(ulong browserId)
        {
        }

        [MessageHandlerExAttribute]
        private void EditLabel(ulong browserId, ulong hNode)
        {
            // The target is the node given by hNode. With hNode 0 it is the UI's last selected
            // item, or failing that the root's first selected item.
            InvBrowserEntry lastSelectedItem = null;
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (hNode != 0UL) {
                lastSelectedItem = InvBrowserEntry.FromHandle(hNode);
            } else {
                lastSelectedItem = root.UI.LastSelectedItem;
                if (lastSelectedItem == null) {
                    lastSelectedItem = root.GetFirstSelectedItem();
                }
            }
            // No edit starts while another item of this browser is already editing its label.
            if ((lastSelectedItem != null) && (root.ItemEditingLabel == null)) {
                lastSelectedItem.StartEditLabel();
            }
        }

        [MessageHandlerExAttribute]
        private void EnableAllTabs(ulong browserId, bool bEnable)
        {
            InvTabbedBrowserControl.EnableAllTabs(browserId, bEnable);
        }

        [MessageHandlerExAttribute]
        private void ExitSearch(ulong browserId, bool bRebuildTree)
        {
            // bRebuildTree is passed unchanged to EndSearch.
            InvBrowserRoot.Find(browserId).EndSearch(bRebuildTree);
        }

        [MessageHandlerExAttribute]
        private void ExpandNode(ulong hNode, bool bExpand)
        {
            // Setting IsExpanded changes the node's expansion; no reply is written.
            InvBrowserEntry.FromHandle(hNode).IsExpanded = bExpand;
        }

        [MessageHandlerExAttribute]
        private void FromRealCoordinate(ulong browserId, double x, double y, BinaryWriter replies)
        {
            // The reverse of ToRealCoordinate: a browser-local point becomes a screen point,
            // replied as two doubles, or 0.0 and 0.0 when the browser is unknown.
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root == null) {
                replies.Write(0.0);
                replies.Write(0.0);
            } else {
                Point point = new Point(x, y);
                point = root.UI.PointToScreen(point);
                replies.Write(point.X);
                replies.Write(point.Y);
            }
        }

        [MessageHandlerExAttribute]
        private void GetChildrenCount(ulong browserId, ulong hNode, bool bIncludeDummy, BinaryWriter replies)
        {
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
            // bIncludeDummy is passed unchanged to the entry's GetChildrenCount, and the int
            // result is the whole reply.
            replies.Write(entry.GetChildrenCount(bIncludeDummy));
        }

        [MessageHandlerExAttribute]
        private void GetFirstChild(ulong browserId, ulong hNode, BinaryWriter replies)
        {
            // Replies the first child's handle, or 0 when the node has no children.
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
            entry = entry.FirstOrDefaultChild;
            if (entry == null) {
                replies.Write(0UL);
            } else {
                replies.Write(entry.Handle);
            }
        }

        [MessageHandlerExAttribute]
        private void GetHostedActiveView(string hostId, BinaryWriter replies)
        {
            // The reply is the active browser's id, or 0 when the host id is unknown or the host
            // has no active browser.
            InvTabbedBrowserControl control = InvTabbedBrowserControl.Find(hostId);
            if (control == null) {
                replies.Write(0UL);
            } else {
                InvBrowserRoot activeBrowser = control.ActiveBrowser;
                if (activeBrowser != null) {
                    replies.Write(activeBrowser.BrowserId);
                } else {
                    replies.Write(0UL);
                }
            }
        }

        [MessageHandlerExAttribute]
        private void GetHostedViewCount(string hostId, BinaryWriter replies)
        {
            InvTabbedBrowserControl control = InvTabbedBrowserControl.Find(hostId);
            if (control == null) {
                replies.Write(0u);
            } else {
                // BrowsersMapCount is sent as a uint; an unknown host answers 0.
                replies.Write((uint) control.BrowsersMapCount);
            }
        }

        [MessageHandlerExAttribute]
        private void GetItemRectParam(ulong hNode, bool bTextOnly, bool bInScreen, BinaryWriter replies)
        {
            // When the entry is found and GetItemRect succeeds, the rectangle goes out through
            // WriteRectByGDISize. Otherwise four zero uints are written, so the reply always has
            // four fields.
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
            if (entry != null) {
                Point topLeft = new Point();
                Size size = new Size();
                if (entry.BrowserRoot.UI.GetItemRect(entry, bTextOnly, bInScreen, ref topLeft, ref size)) {
                    this.WriteRectByGDISize(replies, topLeft, size);
                    return;
                }
            }
            replies.Write(0u);
            replies.Write(0u);
            replies.Write(0u);
            replies.Write(0u);
        }

        [MessageHandlerExAttribute]
        private void GetNextSiblingNode(ulong browserId, ulong hNode, BinaryWriter replies)
        {
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
            if (entry != null) {
                InvBrowserEntry next = entry.NextSibling;
                // Replies the next sibling's handle, or 0 for the last child or an unknown node.
                replies.Write((next == null) ? 0UL : next.Handle);
            } else {
                replies.Write(0UL);
            }
        }

        [MessageHandlerExAttribute]
        private void GetNodeCount(ulong browserId, BinaryWriter replies)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            // The reply is the EntryCount of the browser found by id.
            replies.Write(root.EntryCount);
        }

        [MessageHandlerExAttribute]
        private void GetNodeData(ulong hNode, BinaryWriter replies)
        {
            // Handle 0 and unknown handles both answer 0. Otherwise the reply is the UserData
            // stored by InsertNodeEx or SetNodeData.
            if (hNode == 0UL)
            {
                replies.Write(0UL);
            }
            else
            {
                InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
                if (entry != null)
                {
                    replies.Write(entry.UserData);
                }
                else
                {
                    replies.Write(0UL);
                }
            }
        }

        [MessageHandlerExAttribute]
        private void GetNodeText(ulong browserId, ulong hNode, BinaryWriter replies)
        {
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
            // The label text is sent with _WriteString.
            replies._WriteString(entry.Text);
        }

        [MessageHandlerExAttribute]
        private void GetParentNode(ulong browserId, ulong hNode, BinaryWriter replies)
        {
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
            if (entry != null)
            {
                InvBrowserEntry parent = entry.Parent;
                // Answers 0 both for an unknown node and for a node without a parent.
                replies.Write((parent == null) ? 0UL : parent.Handle);
                return;
            }
            replies.Write(0UL);
        }

        [MessageHandlerExAttribute]
        private void GetRootNode(ulong browserId, BinaryWriter replies)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root == null) {
                replies.Write(0UL);
            } else if (root.RootEntry.ChildCount == 0) {
                replies.Write(0UL);
            } else {
                InvBrowserEntry rootEntry = root.RootEntry.Items[0];
                if (rootEntry != null) {
                    replies.Write(rootEntry.Handle);
                } else {
                    replies.Write(0UL);
                }
            }
        }

        [MessageHandlerExAttribute]
        private void GetScrollBarOffset(ulong browserId, bool bVertical, BinaryWriter replies)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root != null) {
                double offset = root.UI.GetScrollBarOffset(bVertical);
                // The double offset is truncated to uint, so 12.7 becomes 12. Nothing is written
                // when the browser is unknown.
                replies.Write((uint) offset);
            }
        }

        [MessageHandlerExAttribute]
        private void SetScrollBarOffset(ulong browserId, uint nOffset, bool bVertical, BinaryWriter replies)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root != null) {
                double offset = root.UI.SetScrollBarOffset(nOffset, bVertical);
                // The reply is the value that SetScrollBarOffset returns, truncated to uint like
                // the getter.
                replies.Write((uint) offset);
            }
        }

        [MessageHandlerExAttribute]
        private void GetTreeRect(ulong browserId, BinaryWriter replies)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            Point topLeft = new Point();
            Size size = new Size();
            // Writes the scroll content rectangle with the same four-uint layout and zero fallback
            // as GetItemRectParam.
            if (root.UI.GetScrollContentRect(ref topLeft, ref size)) {
                this.WriteRectByGDISize(replies, topLeft, size);
            } else {
                replies.Write(0u);
                replies.Write(0u);
                replies.Write(0u);
                replies.Write(0u);
            }
        }

        [MessageHandlerExAttribute]
        private void HitTest(ulong browserId, int x, int y, BinaryWriter replies)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root == null) {
                replies.Write(0UL);
            } else {
                Point pt = new Point(x, y);
                // The screen point becomes a browser-local point before the root's hit test. The
                // reply is the hit node's handle, or 0 when there is no browser or no node.
                Point point = root.UI.PointFromScreen(pt);
                InvBrowserEntry item = root.HitTest(point);
                if (item == null) {
                    replies.Write(0UL);
                } else {
                    replies.Write(item.Handle);
                }
            }
        }

        [MessageHandlerExAttribute]
        private void HostBrowserInGroup(ulong browserId, string hostId, string tabId, string tabText, BinaryWriter replies)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root == null) {
                replies.Write(0UL);
            } else {
                // HostBrowser places the browser in a tab of the host named by hostId. It reports
                // through bCreateHost whether the host control was created by this call.
                InvTabbedBrowserControl control = InvTabbedBrowserControl.HostBrowser(root, hostId, tabId, tabText, out bool bCreateHost);
                // Only a newly created host gets a window. CreateHostWindow makes an HwndSource
                // with manual sizing, and a valid control becomes its root visual and keeps the
                // source in Hwnd.
                if (bCreateHost && (control != null)) {
                    HwndSource source = InterOper.CreateHostWindow(tabText, 0);
                    source.SizeToContent = SizeToContent.Manual;
                    if (control.IsValid) {
                        source.RootVisual = control;
                        control.Hwnd = source;
                    }
                }
                // The reply is the host window handle as an Int64, or 0 when there is no valid
                // control.
                if (control != null && control.IsValid) {
                    replies.Write(control.Hwnd.Handle.ToInt64());
                } else {
                    replies.Write(0UL);
                }
            }
        }

        [MessageHandlerExAttribute]
        private void InsertNodeEx(bool bRoot, ulong hParent, ulong hNodeAfter, string text, bool bForeVis, uint clrForeground, uint clrBackground, uint fontStyle, bool bNodeHasChildren, bool bNodeHasAssociatedChildren, uint nNativeIconIndex, uint nFirstStateIconIndex, uint nSecondStateIconIndex, ulong hNodeData, BinaryWriter replies)
        {
            InvBrowserEntry entry = null;
            // With bRoot set, hParent is a browser id and the new entry becomes a top-level node
            // under the root's RootEntry. RootEntry is then expanded. Otherwise hParent is a node
            // handle, and the new entry is created by that node's root.
            if (bRoot)
            {
                InvBrowserRoot root = InvBrowserRoot.Find(hParent);
                if (root != null)
                {
                    entry = root.CreateEntry(text);
                    root.RootEntry.AddChild(entry);
                    root.RootEntry.IsExpanded = true;
                }
                else
                {
                    // An unknown browser id gets a zero handle, as HitTest answers.
                    replies.Write(0UL);
                    return;
                }
            }
            else
            {
                InvBrowserEntry parentEntry = InvBrowserEntry.FromHandle(hParent);
                entry = parentEntry.BrowserRoot.CreateEntry(text);
                // hNodeAfter picks the position. TVI_FIRST puts the entry at the head, TVI_LAST
                // appends it, and a sibling handle inserts it after that sibling. An unknown
                // sibling handle also appends.
                if (TVI_FIRST == hNodeAfter)
                {
                    parentEntry.AddChildToHead(entry);
                }
                else if (TVI_LAST == hNodeAfter)
                {
                    parentEntry.AddChild(entry);
                }
                else
                {
                    InvBrowserEntry afterEntry = InvBrowserEntry.FromHandle(hNodeAfter);
                    if (afterEntry != null)
                    {
                        parentEntry.AddChildAfter(entry, afterEntry);
                    }
                    else
                    {
                        parentEntry.AddChild(entry);
                    }
                }
            }
            // Attributes are applied after the entry is linked in. Icon slot 2 takes the native
            // icon, and slots 0 and 1 take the first and second state icons.
            entry.SetNodeAttributes(bForeVis, clrForeground, clrBackground, fontStyle);
            entry.HasChildren = bNodeHasChildren;
            entry.HasAssociatedChildren = bNodeHasAssociatedChildren;
            entry.SetNativeIcon(2, nNativeIconIndex);
            entry.SetNativeIcon(0, nFirstStateIconIndex);
            entry.SetNativeIcon(1, nSecondStateIconIndex);
            // hNodeData is kept as UserData and later returned by GetNodeData. The reply is the
            // new entry's handle.
            entry.UserData = hNodeData;
            replies.Write(entry.Handle);
        }

        [MessageHandlerExAttribute]
        private void IsActiveTab(ulong browserId, string tabId, BinaryWriter replies)
        {
            // The reply is the bool from the tabbed control.
            bool value = InvTabbedBrowserControl.IsActiveTab(browserId, tabId);
            replies.Write(value);
        }

        [MessageHandlerExAttribute]
        private void IsEditingLabel(ulong browserId, BinaryWriter replies)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root == null) {
                replies.Write(false);
            } else {
                // True while some item of this browser is editing its label; an unknown browser
                // answers false.
                bool value = root.ItemEditingLabel != null;
                replies.Write(value);
            }
        }

        [MessageHandlerExAttribute]
        private void IsNodeExpanded(ulong hNode, BinaryWriter replies)
        {
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
            replies.Write(entry.IsExpanded);
        }

        [MessageHandlerExAttribute]
        private void IsNodePreselected(ulong browserId, ulong hNode, BinaryWriter replies)
        {
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
            // An unknown handle answers false.
            replies.Write((entry != null) ? entry.IsPreselection : false);
        }

        [MessageHandlerExAttribute]
        private void IsNodeSelected(ulong browserId, ulong hNode, BinaryWriter replies)
        {
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
            replies.Write(entry.IsSelected);
        }

        [MessageHandlerExAttribute]
        private void IsNodeValid(ulong browserId, ulong handle, BinaryWriter replies)
        {
            // Validity is checked within the browser given by id, through root.FindEntry. An
            // unknown browser answers false.
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root != null) {
                InvBrowserEntry item = root.FindEntry(handle);
                replies.Write(item != null);
            } else {
                replies.Write(false);
            }
        }

        [MessageHandlerExAttribute]
        private void IsRetryEditingLabel(ulong browserId, BinaryWriter replies)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root == null) {
                replies.Write(false);
            } else {
                // The reply is the UI's RetryingRename flag.
                replies.Write(root.UI.RetryingRename);
            }
        }

        [MessageHandlerExAttribute]
        private void NodeHasChildren(ulong hNode, BinaryWriter replies)
        {
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
            replies.Write(entry.HasChildren);
        }

        [MessageHandlerExAttribute]
        private void RefreshBrowserIcon(uint nNativeIconIndex, bool bIsStateIcon)
        {
            ushort iconId = Global.RefreshBrowserIcon(nNativeIconIndex, bIsStateIcon);
            // ushort.MaxValue from RefreshBrowserIcon means no icon maps to this index, so the
            // browsers are not notified.
            if (iconId != ushort.MaxValue) {
                InvBrowserRoot.OnIconRefreshed(iconId, bIsStateIcon);
            }
        }

        [MessageHandlerExAttribute]
        private void RefreshBrowserIconAll()
        {
            // Refreshes through Global only. Unlike RefreshBrowserIcon, no
            // InvBrowserRoot.OnIconRefreshed call follows.
            Global.RefreshBrowserIconAll();
        }

        [MessageHandlerExAttribute]
        private void ResizeBrowser(string browserId, uint cx, uint cy)
        {
            // The string is looked up among tabbed controls. cx and cy are converted by
            // GDISizeToWPFSize before being set as the control's Width and Height.
            InvTabbedBrowserControl control = InvTabbedBrowserControl.Find(browserId);
            if (control != null)
            {
                Size size = InterOper.GDISizeToWPFSize(cx, cy);
                control.Width = size.Width;
                control.Height = size.Height;
            }
        }

        [MessageHandlerExAttribute]
        private void SelectNode(ulong browserId, ulong hNode, bool bSelect)
        {
            // An unknown browser id is ignored. Selecting also scrolls the node to the top through
            // ScrollToTop; deselecting does not scroll.
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root != null)
            {
                InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
                if (bSelect)
                {
                    root.SelectItem(entry);
                }
                else
                {
                    root.DeselectItem(entry);
                }
                if (bSelect)
                {
                    entry.ScrollToTop();
                }
            }
        }

        [MessageHandlerExAttribute]
        private void SetBrowserHostTabText(ulong browserId, string tabId, string tabText)
        {
            InvTabbedBrowserControl.UpdateHostTabText(browserId, tabId, tabText);
        }

        [MessageHandlerExAttribute]
        private void SetFocus(ulong browserId)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root != null)
            {
                root.UI.Focus();
            }
        }

        [MessageHandlerExAttribute]
        private void SetInsertMark(ulong browserId, ulong hNode, bool bAfter)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root != null)
            {
                // Handle 0 passes null to SetInsertMark. bAfter is passed in either case.
                if (hNode == 0UL)
                {
                    root.SetInsertMark(null, bAfter);
                }
                else
                {
                    InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
                    root.SetInsertMark(entry, bAfter);
                }
            }
        }

        [MessageHandlerExAttribute]
        private void SetNodeData(ulong hNode, ulong hData)
        {
            // This setter and the four after it write no reply and change only the named property
            // of the entry found by handle.
            InvBrowserEntry.FromHandle(hNode).UserData = hData;
        }

        [MessageHandlerExAttribute]
        private void SetNodeHasChildren(ulong hNode, bool bHasChildren)
        {
            InvBrowserEntry.FromHandle(hNode).HasChildren = bHasChildren;
        }

        [MessageHandlerExAttribute]
        private void SetNodeIcon(ulong hNode, uint nNativeIconIndex)
        {
            // Slot 2 is the native icon slot that InsertNodeEx fills; the state icon slots keep
            // their values.
            InvBrowserEntry.FromHandle(hNode).SetNativeIcon(2, nNativeIconIndex);
        }

        [MessageHandlerExAttribute]
        private void SetNodePreselection(ulong hNode, bool bSet)
        {
            InvBrowserEntry.FromHandle(hNode).IsPreselection = bSet;
        }

        [MessageHandlerExAttribute]
        private void SetNodeText(ulong browserId, ulong hNode, string text)
        {
            InvBrowserEntry.FromHandle(hNode).Text = text;
        }

        private void SetSelections(string messageName, BinaryReader inputs, BinaryWriter replies)
        {
            // Input: browser id, a uint count, then that many node handles. Every handle is read
            // and resolved with FromHandle before the browser lookup, so the message is consumed
            // in full even for an unknown browser. A count of 0 passes an empty array.
            ulong browserId = inputs.ReadUInt64();
            uint count = inputs.ReadUInt32();
            InvBrowserEntry[] selections = new InvBrowserEntry[count];
            for (uint i = 0; i < count; i += 1)
            {
                selections[i] = InvBrowserEntry.FromHandle(inputs.ReadUInt64());
            }
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root != null)
            {
                root.SetSelections(selections);
            }
        }

        private void _RegisterSearchResultFound()
        {
            // Each helper binds one message name to a raw handler of the d_MessageHandler shape:
            // name, input reader, reply writer.
            base.RegisterHandler("SearchResultFound", new d_MessageHandler(SearchResultFound));
        }

        private void _RegisterSetEditScope()
        {
            base.RegisterHandler("SetEditScope", new d_MessageHandler(SetEditScope));
        }

        private void _RegisterSetSelections()
        {
            base.RegisterHandler("SetSelections", new d_MessageHandler(SetSelections));
        }

        [MessageHandlerExAttribute]
        private void UpdateNodeAttributes(ulong hNode, string text, bool bForeVis, uint clrForeground, uint clrBackground, uint fontStyle, bool bUpdateHasChildren, bool bNodeHasChildren, uint nNativeIconIndex, uint nFirstStateIconIndex, uint nSecondStateIconIndex)
        {
            // Restyles an existing node with the same attribute and icon slot order as
            // InsertNodeEx. HasChildren changes only when bUpdateHasChildren is set, and
            // HasAssociatedChildren and UserData are left as they are.
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
            entry.SetNodeAttributes(bForeVis, clrForeground, clrBackground, fontStyle);
            if (bUpdateHasChildren)
            {
                entry.HasChildren = bNodeHasChildren;
            }
            entry.SetNativeIcon(2, nNativeIconIndex);
            entry.SetNativeIcon(0, nFirstStateIconIndex);
            entry.SetNativeIcon(1, nSecondStateIconIndex);
        }

        private void SetEditScope(string messageName, BinaryReader inputs, BinaryWriter replies)
        {
            // The first field is read and dropped. The node is found by the handle that follows
            // it.
            inputs.ReadUInt64();
            ulong handle = inputs.ReadUInt64();
            uint scope = inputs.ReadUInt32();
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(handle);
            // At most one of the three display flags ends up set: scope 1 sets Enabled, 2 sets
            // Member and 3 sets Global. Any other value, 0 included, clears all three.
            if (scope == 1)
            {
                entry.IsEditScopeEnabledDisplayed = true;
                entry.IsEditScopeMemberDisplayed = false;
                entry.IsEditScopeGlobalDisplayed = false;
            }
            else if (scope == 2)
            {
                entry.IsEditScopeEnabledDisplayed = false;
                entry.IsEditScopeMemberDisplayed = true;
                entry.IsEditScopeGlobalDisplayed = false;
            }
            else if (scope == 3)
            {
                entry.IsEditScopeEnabledDisplayed = false;
                entry.IsEditScopeMemberDisplayed = false;
                entry.IsEditScopeGlobalDisplayed = true;
            }
            else
            {
                entry.IsEditScopeEnabledDisplayed = false;
                entry.IsEditScopeMemberDisplayed = false;
                entry.IsEditScopeGlobalDisplayed = false;
            }
        }

        private void SearchResultFound(string messageName, BinaryReader inputs, BinaryWriter replies)
        {
            // Input: extra-info string, node handle, and the result type as a ushort. Name results
            // add a uint count and that many start and length pairs.
            string extraInfo = inputs._ReadString();
            ulong handle = inputs.ReadUInt64();
            InvBrowserSearchResultType type = (InvBrowserSearchResultType) inputs.ReadUInt16();
            // An Unknown type returns before any entry is touched.
            if (type == InvBrowserSearchResultType.Unknown)
            {
                return;
            }
            int[,] positions = null;
            if ((type == InvBrowserSearchResultType.NodeName) || (type == InvBrowserSearchResultType.ExceptionName))
            {
                uint length = inputs.ReadUInt32();
                positions = new int[length, 2];
                for (uint i = 0; i < length; i += 1)
                {
                    positions[i, 0] = inputs.ReadInt32();
                    // Each pair becomes an inclusive range: a start of 3 with a length of 4 is
                    // stored as 3 and 6.
                    positions[i, 1] = positions[i, 0] + inputs.ReadInt32() - 1;
                }
            }
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(handle);
            // The IProperty bit of the result type marks results that carry extra text. Only those
            // take extraInfo, although the string is always read first from the stream.
            if ((type & InvBrowserSearchResultType.IProperty) == InvBrowserSearchResultType.IProperty)
            {
                entry.IsExtraInformationEnabled = true;
                entry.ExtraInformation = extraInfo;
            }
            entry.IsSearchResult = true;
            // SearchResultType is OR-ed in, so several results for one node accumulate their
            // types.
            entry.SearchResultType |= type;
            // Only name results replace HighlightPosition; other types leave it unchanged.
            if (positions != null)
            {
                entry.HighlightPosition = new TwoDimArray(positions);
            }
        }

        [MessageHandlerExAttribute]
        private void ShowBrowser(ulong browserId, string tabId, bool bShow)
        {
            // Showing or hiding is done by the tabbed control static, keyed by browser id and tab
            // id.
            InvTabbedBrowserControl.ShowBrowser(browserId, tabId, bShow);
        }

        [MessageHandlerExAttribute]
        private void ShowBreadCrumb(ulong browserId, bool bShow)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            root.ShowBreadCrumb(bShow);
        }

        [MessageHandlerExAttribute]
        private void ShowTopSeparator(ulong browserId, bool bShow)
        {
            // The host is found by the browser id it contains; without a host nothing changes.
            InvTabbedBrowserControl control = InvTabbedBrowserControl.FindWithBrowserId(browserId);
            if (control != null) {
                control.ShowTopSeparator(bShow);
            }
        }

        [MessageHandlerExAttribute]
        private void StartEntrySearch(ulong hNode)
        {
            // Unknown entries and entries without a root are ignored.
            InvBrowserEntry entry = InvBrowserEntry.FromHandle(hNode);
            if (entry == null)
            {
                return;
            }
            InvBrowserRoot browserRoot = entry.BrowserRoot;
            if (browserRoot == null)
            {
                return;
            }
            // The root's state is set to Searching before the entry is examined.
            browserRoot.SearchState = SearchStatus.Searching;
            // An entry without child search results starts its own search. If its SecondAncestor
            // also has none, that ancestor's search is started too. An entry that already has
            // child results only drops its own IsSearchResult flag.
            if (!entry.HasChildSearchResult)
            {
                entry.StartSearch();
                InvBrowserEntry secondAncestor = entry.SecondAncestor;
                if (secondAncestor != null && !secondAncestor.HasChildSearchResult)
                {
                    secondAncestor.StartSearch();
                }
            }
            else
            {
                entry.IsSearchResult = false;
            }
        }

        [MessageHandlerExAttribute]
        private void StartSearch(ulong browserId)
        {
            InvBrowserRoot.Find(browserId).StartSearch();
        }

        [MessageHandlerExAttribute]
        private void StopSearch(ulong browserId)
        {
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            root.FinishSearch(true);
        }

        [MessageHandlerExAttribute]
        private void ToRealCoordinate(ulong browserId, int x, int y, BinaryWriter replies)
        {
            // Converts a screen point to a browser-local point, replied as two doubles, or 0.0 and
            // 0.0 for an unknown browser. FromRealCoordinate does the reverse.
            InvBrowserRoot root = InvBrowserRoot.Find(browserId);
            if (root == null) {
                replies.Write(0.0);
                replies.Write(0.0);
            } else {
                Point point = new Point(x, y);
                point = root.UI.PointFromScreen(point);
                replies.Write(point.X);
                replies.Write(point.Y);
            }
        }

        [MessageHandlerExAttribute]
        private void UnhostBrowser(ulong browserId, string tabId, BinaryWriter replies)
        {
            // The int result is sent as a uint with its bits kept, so -1 would arrive as
            // 4294967295.
            int value = InvTabbedBrowserControl.UnhostBrowser(browserId, tabId);
            replies.Write((uint) value);
        }

        [MessageHandlerExAttribute]
        private void WantToHandleKeyboardEvent(ulong handleFocus, uint nVirtualKeyId, BinaryWriter replies)
        {
            // The focused window handle is matched to a tabbed host. The reply is an int, then a
            // browser id. With no host or no active browser it is -1 and 0. Otherwise it is 1
            // while a label edit is in progress or when the key is F2, and 0 for any other key,
            // followed by the active browser's id.
            InvTabbedBrowserControl control = InvTabbedBrowserControl.FindWithHwnd((long) handleFocus);
            if (control == null) {
                replies.Write(-1);
                replies.Write(0UL);
            } else {
                InvBrowserRoot activeBrowser = control.ActiveBrowser;
                if (activeBrowser != null) {
                    // KeyInterop turns the virtual key code into a WPF Key for the F2 test.
                    Key key = KeyInterop.KeyFromVirtualKey((int) nVirtualKeyId);
                    if ((activeBrowser.ItemEditingLabel != null) || (key == Key.F2)) {
                        replies.Write(1);
                    } else {
                        replies.Write(0);
                    }
                    replies.Write(activeBrowser.BrowserId);
                } else {
                    replies.Write(-1);
                    replies.Write(0UL);
                }
            }
        }

        private void WriteRectByGDISize(BinaryWriter replies, Point topLeft, Size size)
        {
            // Writes left, top, right and bottom as uints. The top-left is truncated to uint, and
            // the WPF size is converted to GDI width and height and then added to it. A top-left
            // of (10, 20) with a converted size of 30 by 40 gives 10, 20, 40, 60.
            InterOper.WPFSizeToGDISize(size, out uint width, out uint height);
            replies.Write((uint) topLeft.X);
            replies.Write((uint) topLeft.Y);
            replies.Write(((uint)topLeft.X) + width);
            replies.Write(((uint)topLeft.Y) + height);
        }
    }
}
