/*
 * Declares user32 imports for DestroyIcon and DestroyCursor, which release native icon and cursor
 * handles; each returns a nonzero int on success.
 */
using System;
using System.Runtime.InteropServices;

namespace Autodesk.Inventor.UIModel.Browser
{
  static class NativeMethods
  {
    [DllImport("user32.dll", CharSet = CharSet.Unicode, BestFitMapping = false)]
    public static extern int DestroyIcon(IntPtr handle);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, BestFitMapping = false)]
    public static extern int DestroyCursor(IntPtr handle);
  }
}
