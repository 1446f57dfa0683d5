/*
 * Holds one shared double constant, a very small threshold named for scroll detection.
 */
using System;

namespace Autodesk.Inventor.UIModel.Browser
{
  public static class BrowserConsts
  {
    public const Double SCROLL_DETECTION = 0.000001d;
  }
}
