/*
 * Initialize constructs an InvBrowserCommTermFactory, discarding the reference, and returns true
 * once the constructor completes.
 */
using System.Windows.Interop;
using Autodesk.UIModel;
using Autodesk.Inventor.InvRibbonUIResources;
using System.Windows;
using Autodesk.InventorBuilder;

namespace Autodesk.Inventor.UIModel.Browser
{
  public static class ModuleInterface
  {
    public static bool Initialize()
    {
      new InvBrowserCommTermFactory();
      return true;
    }
  }
}
