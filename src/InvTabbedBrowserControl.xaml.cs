/*
 * A WPF user control that hosts browser controls behind breadcrumb tabs, mapping each tab to one
 * browser control in _browsersMap and showing only the browser whose tab is active. Every live
 * instance sits in the static _All list. Static entry points search that list by browser Id and
 * then call the matching instance method. HostBrowser finds or creates a control and binds a new
 * tab to a browser. _UnhostBrowser removes tabs; once none remain, it drops the control from _All
 * and parks its HwndSource in _RedundantHwnds until DestroyBrowserChildHWnd disposes it. Theme
 * changes reload the first merged dictionary on every registered instance.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Input;
using Autodesk.UIModel;
using System.Collections.Generic;
using Autodesk.Inventor.InvRibbonUIResources;
using System.Linq;
using System.Windows.Media;

namespace Autodesk.Inventor.UIModel.Browser
{
  public partial class InvTabbedBrowserControl : UserControl, IThemeSupport
  {
    /// <summary>
    /// The constructor binds this to UIMThemeManager.Instance.UIMTheme, so it follows the manager.
    /// </summary>
    public static readonly DependencyProperty ThemeProperty = DependencyProperty.Register("Theme", typeof(UIMColorTheme), typeof(InvTabbedBrowserControl), new PropertyMetadata(null));
    public static readonly DependencyProperty ForcedBreadCrumbOffProperty = DependencyProperty.Register("ForcedBreadCrumbOff", typeof(bool), typeof(InvTabbedBrowserControl), new PropertyMetadata(false));
    /// <summary>
    /// Each constructed instance is added here and removed only when its last tab is unhosted;
    /// every static lookup scans this list in insertion order and returns the first match.
    /// </summary>
    static List<InvTabbedBrowserControl> _All = new List<InvTabbedBrowserControl>();
    // The RedundantHwnds are for holding child hwnd handles when InvTabbedBrowserControl is unhosted through RedundantBrowser interface.
    // Later when RedundantCloseWindow is called, the child hwnds are removed and disposed.
    // We could not dispose right away at unhosting, in order to preserve the sequence of hwnd release: WB -> ... -> BC -> HWND.
    static Dictionary<Int64, HwndSource> _RedundantHwnds = new Dictionary<Int64, HwndSource>(); 

    static InvTabbedBrowserControl()
    {
      // Subscribed once per process; the handler is static, so it reaches instances only through
      // _All.
      UIMThemeManager.Instance.PropertyChanged += _OnThemeChanged;
    }

    static void _OnThemeChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // All the instances share the same template, re-load the source once should be enough
      if (e.PropertyName == nameof(UIMThemeManager.CurrentThemeType))
      {
        var uri = UIMThemeManager.Instance.CurrentThemeFileUri;
        // Relies on each instance having at least one merged dictionary, which the constructor
        // also writes at index 0; assigning Source loads that dictionary from the current theme
        // file.
        _All.ForEach(x => x.Resources.MergedDictionaries[0].Source = uri);
      }
    }

    private bool _bValid = true;
    private Dictionary<UIMBreadCrumbItem, InvBrowserControl> _browsersMap = new Dictionary<UIMBreadCrumbItem, InvBrowserControl>();

    public bool IsValid { get { return _bValid; } set { _bValid = value; } }

    public InvTabbedBrowserControl()
    {
      InitializeComponent();
      // Set here as well because _OnThemeChanged only runs on later theme changes, not for a newly
      // built control.
      this.Resources.MergedDictionaries[0].Source = UIMThemeManager.Instance.CurrentThemeFileUri;

      _All.Add(this);
      // When UIUtil.IsMultipleDPI() returns true, bitmaps in this control and its descendants use
      // nearest-neighbor scaling.
      if (UIUtil.IsMultipleDPI())
      {
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
      }

      // Bind Theme
      Binding bind = new Binding(nameof(UIMThemeManager.UIMTheme)) { Source = UIMThemeManager.Instance };
      this.SetBinding(ThemeProperty, bind);
    }

    public string Id
    {
      get;
      set;
    }

    public UIMColorTheme Theme
    {
      get { return (UIMColorTheme)this.GetValue(ThemeProperty); }
      set { this.SetValue(ThemeProperty, value); }
    }

    public bool ForcedBreadCrumbOff
    {
      get { return (bool)this.GetValue(ForcedBreadCrumbOffProperty); }
      set { this.SetValue(ForcedBreadCrumbOffProperty, value); }
    }

    public void ShowTopSeparator(bool bShow)
    {
      _blueSeparator.Visibility = bShow ? Visibility.Visible : Visibility.Collapsed;
    }

    //Static methods
    internal static InvTabbedBrowserControl HostBrowser(InvBrowserRoot root, string tabbedBrowserControlId,
      string tabId, string tabText, out bool bCreated)
    {
      // bCreated starts true and is cleared only when Find returns an existing control; a new
      // control registers itself in _All through its constructor but is not placed in any parent
      // here.
      bCreated = true;
      if (String.IsNullOrEmpty(tabText))
      {
        tabText = ResourceModules.StringResources["BR_DefaultBreadCrumbName"] as string;
      }
      InvTabbedBrowserControl control = Find(tabbedBrowserControlId);
      if (control == null)
      {
        control = new InvTabbedBrowserControl() { Id = tabbedBrowserControlId };
      }
      else
      {
        bCreated = false;
      }
      var item = control._crumbCtrl.CreateItem(tabText);
      item.Id = tabId;
      item.Editable = false;
      // Braces in the control Id are doubled so that the Format below keeps {0} as a placeholder
      // and the Id's braces as escaped text: Id "a{b}" yields the format
      // "BrowserBreadCrumb_{0}.a{{b}}".
      var sIdEscaped = tabbedBrowserControlId.Replace("{", "{{").Replace("}", "}}");  // 显式转义
      item.AutomationIdFormat = String.Format("BrowserBreadCrumb_{{0}}.{0}", sIdEscaped);
      // One browser control may back several tabs, because _BindBreadCrumbToBrowser adds it to the
      // panel only once.
      control._BindBreadCrumbToBrowser(item, root.UI);
      return control;
    }

    /// <summary>
    /// _UnhostBrowser moves this into _RedundantHwnds and sets it to null once the last tab is
    /// gone.
    /// </summary>
    internal HwndSource Hwnd { get; set; }

    public static int UnhostBrowser(UInt64 browserId, string tabId)
    {
      // Returns the number of tabs left on the owning control, or 0 when no control hosts the
      // browser; 0 also results when the last tab was removed.
      var control = FindWithBrowserId(browserId);
      if (control != null)
      {
        return control._UnhostBrowser(browserId, tabId);
      }
      return 0;
    }

    public static bool DestroyBrowserChildHWnd(UInt64 handleId)
    {
      try
      {
        // The handle arrives unsigned and is cast to match the signed keys stored from
        // Hwnd.Handle.ToInt64(). A missing key makes the indexer throw KeyNotFoundException, and
        // the catch turns that into false, as it does for any failure in Dispose.
        Int64 longHandleId = (Int64)handleId;
        HwndSource hwnd = _RedundantHwnds[longHandleId];
        if (hwnd != null)
        {
          hwnd.Dispose();
          _RedundantHwnds.Remove(longHandleId);
          return true;
        }
      }
      catch (Exception)
      {
      }
      return false;
    }

    //Static methods
    public static void ShowBrowser(UInt64 browserId, string tabId, bool bShow)
    {
      var control = FindWithBrowserId(browserId);
      if (control != null)
      {
        control._ShowBrowser(browserId, tabId, bShow);
      }
    }

    public static void ActivateBrowser(UInt64 browserId, string tabId)
    {
      var control = FindWithBrowserId(browserId);
      if (control != null)
      {
        control._ActivateBrowser(browserId, tabId);
      }
    }

    public static bool IsActiveTab(UInt64 browserId, string tabId)
    {
      var control = FindWithBrowserId(browserId);
      return control != null && control._IsActiveTab(browserId, tabId);
    }

    public static void EnableAllTabs(UInt64 browserId, bool bEnable)
    {
      var control = FindWithBrowserId(browserId);
      if (control != null)
      {
        control._EnableAllTabs(browserId, bEnable);
      }
    }

    public static bool UpdateHostTabText(UInt64 browserId, string tabId, string newText)
    {
      var control = FindWithBrowserId(browserId);
      if (control == null)
        return false;

      foreach (var kvp in control._browsersMap)
      {
        // Unlike the other lookups, tab Ids are compared case-insensitively here, and only the
        // first tab matching both Id and browser is renamed.
        if (String.Equals(kvp.Key.Id, tabId, StringComparison.CurrentCultureIgnoreCase) && kvp.Value.Root.BrowserId == browserId)
        {
          kvp.Key.Text = newText; // Triggers user interface update
          return true;
        }
      }
      return false;
    }

    public InvBrowserControl ActiveBrowserControl
    {
      get
      {
        // Dictionary order decides which item wins if several report IsActive; null comes back
        // when none does.
        foreach (UIMBreadCrumbItem item in _browsersMap.Keys) // There must be one item IsActive
        {
          if (item != null && item.IsActive)
          {
            return _browsersMap[item];
          }
        }
        return null;
      }
    }

    internal InvBrowserRoot ActiveBrowser
    {
      get
      {
        return ActiveBrowserControl?.Root;
      }
    }

    internal int BrowsersMapCount { get { return _browsersMap.Count; } }

    //Private methods
    private void _BindBreadCrumbToBrowser(UIMBreadCrumbItem item, InvBrowserControl ctrl)
    {
      // Several tabs can share one browser control, so the control enters the panel only once
      // while each tab gets its own map entry; Add throws if the same item is bound twice.
      if (!_browserCtrls.Children.Contains(ctrl))
      {
        _browserCtrls.Children.Add(ctrl);
      }
      item.PropertyChanged += _BreadCrumb_IsActiveChanged;
      _browsersMap.Add(item, ctrl);
      // Sets the initial state from the tab; later changes arrive through
      // _BreadCrumb_IsActiveChanged.
      ctrl.Visibility = item.IsActive ? Visibility.Visible : Visibility.Collapsed;
    }

    private void _BreadCrumb_IsActiveChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (e.PropertyName == nameof(UIMBreadCrumbItem.IsActive))
      {
        UIMBreadCrumbItem item = sender as UIMBreadCrumbItem;
        if (item != null)
        {
          try
          {
            InvBrowserControl ctrl;
            // Shows or hides the control along with its tab, then tells each valid event sink
            // which tab changed and its new state. Exceptions from the sinks are swallowed so the
            // tab switch itself still completes.
            if (_browsersMap.TryGetValue(item, out ctrl) && ctrl != null)
            {
              ctrl.Visibility = item.IsActive ? Visibility.Visible : Visibility.Collapsed;
              BrowserUtil.WithValidBrowserEvents((x) =>
              {
                x.OnHostedTabActive(ctrl.Root, item.Id, item.IsActive);
              });
            }
          }
          catch { }
        }
      }
    }

    private int _UnhostBrowser(UInt64 browserId, string tabId)
    {
      foreach (var kvp in _browsersMap)
      {
        // The map is changed inside its own foreach, so every path after the Remove returns before
        // the loop advances.
        if (kvp.Value.Root.BrowserId == browserId && kvp.Key.Id == tabId)
        {
          // Sync the internal dictionary
          _browsersMap.Remove(kvp.Key);

          // Sync the user interface
          _crumbCtrl.DestroyItem(kvp.Key);
          // The browser control leaves the panel only when no other tab still maps to the same
          // browser Id.
          if (!_ContainsBrowser(browserId))
            _browserCtrls.Children.Remove(kvp.Value);

          // With no tabs left, the HwndSource is parked for DestroyBrowserChildHWnd instead of
          // being disposed, and the instance leaves _All, so static lookups no longer find it.
          if (_browsersMap.Count == 0)
          {
            if (Hwnd != null && Hwnd.Handle != IntPtr.Zero)
            {
              _RedundantHwnds.Add(Hwnd.Handle.ToInt64(), Hwnd);
            }
            Hwnd = null;
            _All.Remove(this);
            IsValid = false;
          }
          return _browsersMap.Count;
        }
      }
      return 0;
    }

    private bool _ShowBrowser(UInt64 browserId, string tabId, bool bShow)
    {
      foreach (var kvp in _browsersMap)
      {
        if (kvp.Value.Root.BrowserId == browserId && kvp.Key.Id == tabId)
        {
          // Both the tab and its browser are hidden, so a hidden tab cannot leave its content
          // showing. A shown browser is visible only while its tab is the active one.
          kvp.Key.Visibility = bShow ? Visibility.Visible : Visibility.Collapsed;
          kvp.Value.Visibility = bShow && kvp.Key.IsActive ? Visibility.Visible : Visibility.Collapsed;
          return true;
        }
      }
      return false;
    }

    private bool _ActivateBrowser(UInt64 browserId, string tabId)
    {
      foreach (var kvp in _browsersMap)
      {
        if (kvp.Value.Root.BrowserId == browserId && kvp.Key.Id == tabId)
        {
          // Returns false and changes nothing when no tab matches; the IsActive change reaches
          // _BreadCrumb_IsActiveChanged, which shows the browser.
          kvp.Key.IsActive = true;  // Fire bread crumb's SelectionChanged event
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Public despite its underscore prefix; the static IsActiveTab calls it after finding the
    /// control.
    /// </summary>
    public bool _IsActiveTab(UInt64 browserId, string tabId)
    {
      foreach (var kvp in _browsersMap)
      {
        if (kvp.Value.Root.BrowserId == browserId && kvp.Key.Id == tabId)
        {
          return kvp.Key.IsActive;
        }
      }
      return false;
    }

    private void _EnableAllTabs(UInt64 browserId, bool bEnable)
    {
      foreach (var kvp in _browsersMap)
      {
        if (kvp.Value.Root.BrowserId == browserId)
        {
          // Every tab of this browser is changed; tabs of other browsers are left as they are.
          kvp.Key.IsEnabled = bEnable;
        }
      }
    }

    private bool _ContainsBrowser(UInt64 browserId)
    {
      foreach (var kvp in _browsersMap)
      {
        if (kvp.Value.Root.BrowserId == browserId)
        {
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Find the valid control who is hosting the specified browser control
    /// </summary>
    /// <param name="id">The window ID</param>
    /// <returns></returns>
    public static InvTabbedBrowserControl Find(string id)
    {
      // Compares Ids with ordinal equality and returns the first registered control, or null;
      // controls already removed from _All are not found.
      return _All.FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Find the valid control who is hosting the specified browser control
    /// </summary>
    /// <param name="browserId">The browser Id</param>
    /// <returns></returns>
    public static InvTabbedBrowserControl FindWithBrowserId(UInt64 browserId)
    {
      // A linear scan over every control and its whole map, so each static call costs the total
      // number of hosted tabs.
      return _All.FirstOrDefault(x => x._ContainsBrowser(browserId));
    }

    /// <summary>
    /// Find the valid control using specific HWnd
    /// </summary>
    /// <param name="Handle">HWnd sepecified</param>
    /// <returns></returns>
    public static InvTabbedBrowserControl FindWithHwnd(Int64 Handle)
    {
      // Compares each control's Hwnd handle as a 64-bit value and returns the first match, or
      // null.
      return _All.FirstOrDefault(x => Handle == x.Hwnd.Handle.ToInt64());
    }

    public static void EnumTabbedBrowserControl(Action<InvTabbedBrowserControl> action)
    {
      // Runs the action on each registered control in the order the controls were constructed.
      foreach (InvTabbedBrowserControl control in _All)
      {
        action(control);
      }
    }
  }
}
