/*
 * Categories of search matches; each is a distinct single bit above an Unknown value of zero.
 */
namespace Autodesk.Inventor.UIModel.Browser
{
  internal enum InvBrowserSearchResultType
  {
    Unknown = 0x0000,
    NodeName = 0x0001,
    IProperty = 0x0002,
    ExceptionName = 0x0004,
  }
}
