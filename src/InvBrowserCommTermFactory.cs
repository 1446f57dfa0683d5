/*
 * Creates one shared InvBrowserCommTerm, kept in BrowserUtil, and returns its input channel so
 * incoming messages reach it.
 */
using System.Windows;
using System.Windows.Threading;
using Autodesk.Inventor.IPC;
using Autodesk.Inventor.UIModel.Browser;

using static System.Windows.Threading.DispatcherPriority;


namespace Autodesk.Inventor.UIModel.Browser
{
    // Factory for the BrowserFrameworksCS comm term.
    class InvBrowserCommTermFactory : CommTermFactory
    {
        public InvBrowserCommTermFactory() : base("InvBrowser") { Register(); }

        public override IMessageChannel Create(IMessageChannel outputTransfer)
        {
            // Only the first call builds the term; later calls ignore their outputTransfer and
            // reuse the existing one.
            if (BrowserUtil.CommTerm == null)
            {
                BrowserUtil.CommTerm = new InvBrowserCommTerm(outputTransfer);
                // The same object also serves as the browser event source.
                BrowserUtil.BrowserEvents = BrowserUtil.CommTerm;
            }

            return BrowserUtil.CommTerm.InputMessageTransfer;
        }
    }
}
