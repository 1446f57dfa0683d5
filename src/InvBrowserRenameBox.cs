/*
 * Provides the text box used to rename a browser entry, together with its UI Automation peer.
 * While the box is in a visible browser whose tab control can be found, the peer's automation id
 * combines the entry's flat index and the tab control's id. The box also swallows mouse-down
 * events and reports when its context menu is being opened.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;

namespace Autodesk.Inventor.UIModel.Browser;

internal class InvBrowserRenameBoxAutomationPeer : TextBoxAutomationPeer
{
    public InvBrowserRenameBoxAutomationPeer(InvBrowserRenameBox owner) : base(owner)
    {

    }

    protected override string GetClassNameCore()
    {
        return "InvBrowserRenameBox";
    }

    /// <summary>
    /// Gives an id of the form BrowserEntry_{FlatIndex}.{tab id}.TextBox. For example, entry 3 in
    /// tab 7 gives BrowserEntry_3.7.TextBox. It falls back to the base id when the owner has no
    /// entry, no tab control is found, or the browser UI is hidden.
    /// </summary>
    protected override string GetAutomationIdCore()
    {
        var owner = Owner as InvBrowserRenameBox;
        if(owner is not null)
        {
            var entry = owner.DataContext as InvBrowserEntry;
            if (entry is not null)
            {
                var tabCtrl = InvTabbedBrowserControl.FindWithBrowserId(entry.BrowserRoot.BrowserId);
                if (tabCtrl is not null && entry.BrowserRoot.UI.IsVisible)
                {
                    return $"BrowserEntry_{entry.FlatIndex}.{tabCtrl.Id}.TextBox";
                }
            }
        }
        return base.GetAutomationIdCore();
    }
}

internal class InvBrowserRenameBox : TextBox
{
    public InvBrowserRenameBox()
    {
        IsContextMenuOpening = false;
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new InvBrowserRenameBoxAutomationPeer(this);
    }

    /// <summary>
    /// True only while the base context-menu handling runs. Code reached during that call can read
    /// it to tell a menu opening apart from other events.
    /// </summary>
    public bool IsContextMenuOpening
    {
        get;
        set;
    }

    protected override void OnInitialized(System.EventArgs e)
    {
        base.OnInitialized(e);
        // Takes focus and selects all once in the window (focus fails before), so typing replaces
        // the whole name at once.
        Loaded += (sender, args) => { Focus(); SelectAll(); };
    }

    protected override void OnContextMenuOpening(ContextMenuEventArgs e)
    {
        IsContextMenuOpening = true;
        base.OnContextMenuOpening(e);
        IsContextMenuOpening = false;
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        base.OnMouseDown(e);
        // Marking the press handled stops it from bubbling to the row and tree containers above
        // the box.
        e.Handled = true;
    }
}
