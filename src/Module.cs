/*
 * Loads the shared templates resource dictionary from the component's packed XAML on the first
 * access of Templates and returns that same instance afterwards. If the loaded object is not a
 * ResourceDictionary, the field stays null and the next access tries again.
 */
using System;
using System.Windows;
using System.Reflection;
using Autodesk.InventorBuilder;
using System.Windows.Interop;

namespace Autodesk.Inventor.UIModel.Browser
{
  internal static class Module
  {
    // Share resources among all InvBrowserRoot  instances (embedded templates, loaded once at runtime)
    private static ResourceDictionary _Templates;
    public static ResourceDictionary Templates
    {
      get
      {
        if (_Templates == null)
        {
          _Templates = Application.LoadComponent(new Uri("/InvUIModelBrowser;component/Resources/Theme/Templates.xaml", UriKind.RelativeOrAbsolute)) as ResourceDictionary;
        }
        return _Templates;
      }
    }
  }
}
