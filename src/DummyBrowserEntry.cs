/*
 * Declares a browser entry built with false as the base constructor's second argument.
 */
namespace Autodesk.Inventor.UIModel.Browser;

internal class DummyBrowserEntry : InvBrowserEntry
{
    public DummyBrowserEntry(InvBrowserRoot root)
        : base(root, false)
    {
    }
}
