/*
 * Declares the callbacks the browser UI raises toward its host: mouse, keyboard, selection,
 * scrolling, drag-drop, rename, tooltip and tab-activation notifications. Each callback is keyed
 * by the InvBrowserRoot or InvBrowserEntry involved, and pointer callbacks also take the
 * BrowserPartEnum part under the cursor. Implementations are reached through
 * BrowserUtil.WithValidBrowserEvents, as the tab control does for OnHostedTabActive. A few members
 * return values to the caller: rename permission and result, editable text, tooltip text, a
 * double-click result and a cursor.
 */
using System;
using System.Collections.Generic;
using Autodesk.UIModel;
using System.Windows.Input;

namespace Autodesk.Inventor.UIModel.Browser
{
  internal interface IInvBrowserEvents
  {
    void OnMouseEnterBrowser(InvBrowserRoot ctrl);
    // Various events defined in InvBrowserNodeData
    void OnBrowserEntryCreating(InvBrowserEntry entry);
    void OnBrowserEntryDestroying(InvBrowserEntry entry);

    // When user click the expander, and the node needs fill, this method will block the UI until expand or collapse complete (so the user has to wait)
    void OnBrowserEntryExpanded(InvBrowserEntry entry, bool bExpanded, bool bNeedToFill, uint nDepth);

    void OnMouseEnter(InvBrowserEntry entry, BrowserPartEnum part);
    void OnMouseEnterBlankArea(InvBrowserRoot root);
    void OnLButtonDown(InvBrowserEntry entry, BrowserPartEnum part);
    void OnLButtonUp(InvBrowserEntry entry, BrowserPartEnum part);
    void OnRButtonDown(InvBrowserEntry entry, BrowserPartEnum part);
    void OnRButtonDown(InvBrowserRoot root);
    bool OnDoubleClickBrowserEntry(InvBrowserEntry entry, BrowserPartEnum part);
    /// <summary>
    /// InvTabbedBrowserControl calls this each time a breadcrumb tab's IsActive changes, passing
    /// the tab's Id and its new state.
    /// </summary>
    void OnHostedTabActive(InvBrowserRoot root, String tabId, bool bActive);

    // Rename node related
    bool CanRenameNode(InvBrowserEntry entry);
    string GetEditableText(InvBrowserEntry entry);
    bool RenameNode(InvBrowserEntry entry, string text);

    void OnKeyboardDelete(InvBrowserRoot root);
    void NotifyDeleteNode(InvBrowserEntry entry);

    string GetNodeToolTip(InvBrowserEntry entry, BrowserPartEnum part);

    void OnMouseHoverOver(InvBrowserEntry entry, BrowserPartEnum part);
    void OnContextMenu(InvBrowserRoot root);
    void OnInitDragDrop(InvBrowserRoot root);
    /// <summary>
    /// bSelectedByRMB is false when a caller omits it.
    /// </summary>
    void OnSelectedNodes(InvBrowserRoot root, List<InvBrowserEntry> entries, bool bSelectedByRMB = false);
    void OnScroll(InvBrowserRoot root, bool bHorizontalScrollBar);
    void OnShowIPropertyDialog(InvBrowserEntry entry);
    void OnClickEditScope(InvBrowserEntry entry);
    Cursor OnQueryCursor(InvBrowserRoot root);

    void TryCloseContextMenu();
  }
}
