namespace Autodesk.Inventor.UIModel.Browser
{
  public enum SearchStatus // Align with DocVisualization.SearchStatus internally in C++
  {
    /// <summary>
    /// The numeric values must match the native enum exactly.
    /// </summary>
    NoSearch = 0,
    Searching = 1,
    SearchCompleted = 2,
    SearchCanceled = 3,
  }
}
