/*
 * Holds a search result's type and its highlight positions.
 */
namespace Autodesk.Inventor.UIModel.Browser;

internal class InvBrowserSearchResult
{
    public InvBrowserSearchResultType ResultType { get; set; }
    public TwoDimArray HighlightPosition { get; set; }

}
