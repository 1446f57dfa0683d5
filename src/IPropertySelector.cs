/*
 * Four DataTemplateSelectors decide whether a browser entry gets a button template. Each selector
 * is keyed to a different boolean on InvBrowserEntry and a different named resource. All four
 * share one pattern: a per-class static template is looked up with FindResource from the container
 * the first time a qualifying entry arrives, and that template is then reused for every later
 * call. Items whose flag is false, and items that are not entries, get null.
 */
using System.Windows.Controls;
using System.Windows;

namespace Autodesk.Inventor.UIModel.Browser
{
  /// <summary>
  /// The template is cached in a static field on the first entry that qualifies, and is returned
  /// only for items whose flag is set; other items get null.
  /// </summary>
  internal class IPropertySelector : DataTemplateSelector // Whether to show the IPropertyDataTemplate
  {
    static DataTemplate _DataTemplate = null;
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      if (_DataTemplate == null)
      {
        var entry = item as InvBrowserEntry;
        if (entry != null && entry.IsExtraInformationEnabled)
        {
          FrameworkElement element = container as FrameworkElement;
          if (element != null)
            _DataTemplate = element.FindResource("IPropertyButtonDataTemplate") as DataTemplate;
        }
      }
      // If the container was not a FrameworkElement or the resource was not a DataTemplate,
      // _DataTemplate stays null and the lookup is retried on the next qualifying item; the
      // flagged item gets null in the meantime.
      return (item as InvBrowserEntry)?.IsExtraInformationEnabled == true ? _DataTemplate : null;
    }
  }

  internal class EditScopeEnabledSelector : DataTemplateSelector // Whether to show the button
  {
    /// <summary>
    /// Static, so one template is shared by every instance of this selector for the life of the
    /// process. Because it is resolved from the first qualifying container, later containers with a
    /// different resource in scope still get that first template.
    /// </summary>
    static DataTemplate _DataTemplate = null;
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      if (_DataTemplate == null)
      {
        var entry = item as InvBrowserEntry;
        if (entry != null && entry.IsEditScopeEnabledDisplayed)
        {
          FrameworkElement element = container as FrameworkElement;
          if (element != null)
            _DataTemplate = element.FindResource("EditScopeEnabledButtonDataTemplate") as DataTemplate;
        }
      }
      return (item as InvBrowserEntry)?.IsEditScopeEnabledDisplayed == true ? _DataTemplate : null;
    }
  }

  internal class EditScopeMemberSelector : DataTemplateSelector // Whether to show the button
  {
    /// <summary>
    /// Same caching as EditScopeEnabledSelector, driven by IsEditScopeMemberDisplayed and its own
    /// resource key.
    /// </summary>
    static DataTemplate _DataTemplate = null;
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      if (_DataTemplate == null)
      {
        var entry = item as InvBrowserEntry;
        if (entry != null && entry.IsEditScopeMemberDisplayed)
        {
          FrameworkElement element = container as FrameworkElement;
          if (element != null)
            _DataTemplate = element.FindResource("EditScopeMemberButtonDataTemplate") as DataTemplate;
        }
      }
      return (item as InvBrowserEntry)?.IsEditScopeMemberDisplayed == true ? _DataTemplate : null;
    }
  }

  internal class EditScopeGlobalSelector : DataTemplateSelector // Whether to show the button
  {
    static DataTemplate _DataTemplate = null;
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
      if (_DataTemplate == null)
      {
        var entry = item as InvBrowserEntry;
        if (entry != null && entry.IsEditScopeGlobalDisplayed)
        {
          FrameworkElement element = container as FrameworkElement;
          if (element != null)
            _DataTemplate = element.FindResource("EditScopeGlobalButtonDataTemplate") as DataTemplate;
        }
      }
      return (item as InvBrowserEntry)?.IsEditScopeGlobalDisplayed == true ? _DataTemplate : null;
    }
  }
}
