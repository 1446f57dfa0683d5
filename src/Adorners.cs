/*
 * Two WPF adorners for drag feedback: one draws an insertion line at the top or bottom edge of a
 * tree node, indented by the node's depth; the other captures an element as a bitmap once, in its
 * constructor, and draws it over the adorned element.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Autodesk.Inventor.UIModel.Browser
{
    internal class InsertMarkAdorner : Adorner
    {
        private const int TOGGLE_BUTTON_MARGIN = 18;
        private const int ADORNER_HEIGHT = 2;

        private double _Indent = 0;
        private bool _After = true;

        public InsertMarkAdorner(UIElement adornedElement, ushort nodeDepth, bool bAfter) : base (adornedElement)
        {
            _Indent = TreeNodeIndentConverter.NodeDepthToIndent(nodeDepth);
            _After = bAfter;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            // The mark sits on the bottom edge when inserting after the node and on the top edge
            // otherwise.
            var height = _After ? ActualHeight : 0;

            var insertMarkBrush = System.Windows.Application.Current.Resources["BRInsertMark"] as Brush;
            // A horizontal bar two units tall, centred on the edge, that starts past the indent
            // plus the toggle margin; with indent 20 and width 200 it spans x 38 to 198.
            drawingContext.DrawRectangle(insertMarkBrush, null, new Rect(_Indent + TOGGLE_BUTTON_MARGIN, height - 1, ActualWidth - _Indent - ADORNER_HEIGHT - TOGGLE_BUTTON_MARGIN, ADORNER_HEIGHT));
            // Two-wide, four-tall ticks cap the left end here and the right end on the next line.
            drawingContext.DrawRectangle(insertMarkBrush, null, new Rect(_Indent + TOGGLE_BUTTON_MARGIN, height - 2, ADORNER_HEIGHT, ADORNER_HEIGHT * 2));
            drawingContext.DrawRectangle(insertMarkBrush, null, new Rect(ActualWidth - ADORNER_HEIGHT, height - 2, ADORNER_HEIGHT, ADORNER_HEIGHT * 2));
        }
    }

    internal class GhostImageAdorner : Adorner
    {
        private RenderTargetBitmap _renderBitmap;
        private Rect _rectangle;

        public GhostImageAdorner(UIElement adornedElement, FrameworkElement renderElement) : base(adornedElement)
        {
            var topLeft = renderElement.PointToScreen(new Point(0.0, 0.0));
            var bottomRight = renderElement.PointToScreen(new Point(renderElement.ActualWidth, renderElement.ActualHeight));
            var size = bottomRight - topLeft;

            DpiScale dpi = VisualTreeHelper.GetDpi(renderElement);
            // Bitmap dimensions are the screen-space size truncated to whole pixels.
            _renderBitmap = new RenderTargetBitmap((int)size.X, (int)size.Y, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            _renderBitmap.Render(renderElement);

            // Screen corners are mapped back into the adorned element's coordinates, so the ghost
            // covers the source element's on-screen area.
            _rectangle = new Rect(adornedElement.PointFromScreen(topLeft), adornedElement.PointFromScreen(bottomRight));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (_renderBitmap != null)
            {
                 drawingContext.DrawImage(_renderBitmap, _rectangle);
            }
        }
    }
}
