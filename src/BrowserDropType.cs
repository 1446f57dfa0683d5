/*
 * Lists drop positions relative to a target node; each member is a distinct single-bit value.
 */
namespace Autodesk.Inventor.UIModel.Browser
{
  /// <summary>
  /// Dropping types.
  /// </summary>
  public enum BrowserDropType
  {
    DROPEFFECT_DONTKNOW = 0x0001,
    DROPEFFECT_BEFORE = 0x0002,
    DROPEFFECT_AFTER = 0x0004,
    DROPEFFECT_INTO_AS_FIRST_CHILD = 0x0008,
  }
}
