/*
 * Draws the dashed tree connector lines to the left of one browser row. LastChildArray holds one
 * flag per depth level. Each pass of OnRender snaps every line to whole device pixels, measured in
 * the tab control's coordinates, so that dashes on stacked rows join up. Every live line is also
 * tracked through a static list of weak references. AncestorArrangeChanged uses that list to
 * repaint all visible lines at once when an ancestor's layout moves them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Inventor.InvRibbonUIResources;

namespace Autodesk.Inventor.UIModel.Browser;

internal class InvBrowserLine : FrameworkElement
{
    const double _ToggleOffset = 8;
    const double _LineHeight = 20;
    /// <summary>
    /// The row-relative height of the horizontal connector before it is snapped to a two-pixel grid
    /// in OnRender.
    /// </summary>
    const double _HorizontalLineHeight = 10.5; // must be even plus half pixel
    const double _Indent = 16;
    private readonly Pen _HorPen;
    /// <summary>
    /// The width of one device-dependent line in device-independent units: the scale factor rounded
    /// to a whole number, divided by the scale factor. For example, scale 1.25 gives 1/1.25 = 0.8
    /// (one device pixel), and scale 1.5 gives 2/1.5 ≈ 1.33 (two device pixels).
    /// </summary>
    static readonly double _PixelSize = 0;
    static List<WeakReference> _Lines = new();
    static InvBrowserLine()
    {
        var scaleFactor = UIUtil.GetScaleFactor();
        _PixelSize = Math.Round(scaleFactor, MidpointRounding.AwayFromZero) / scaleFactor;
    }

    public InvBrowserLine()
    {
        var lineBrush = Application.Current.Resources["BRTreeLine"] as System.Windows.Media.Brush;
        _HorPen = new Pen(lineBrush, _PixelSize);
        // A dash array of {1, 1} means one thickness drawn, then one skipped. OnRender replaces
        // the offset on its own clone of the pen.
        _HorPen.DashStyle = new DashStyle(new DoubleCollection() { 1, 1 }, .5);
        _HorPen.DashCap = PenLineCap.Flat;
        _HorPen.Freeze();
        AddLine(this);
        Loaded += InvBrowserLine_Loaded;
    }

    private static void AddLine(InvBrowserLine line)
    {
        _Lines.Add(new WeakReference(line));
    }

    public static void AncestorArrangeChanged(FrameworkElement fe)
    {
        // Dead references are dropped first, so the list only grows with lines that are still
        // alive.
        _Lines.RemoveAll(refer => !refer.IsAlive);
        foreach (WeakReference reference in _Lines)
        {
            if (reference.Target is UIElement uiEl && uiEl.IsVisible)
            {
                uiEl.InvalidateVisual();
            }
        }
    }

    public static readonly DependencyProperty LastChildArrayProperty =
        DependencyProperty.Register("LastChildArray", typeof(List<bool>), typeof(InvBrowserLine),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Holds one flag per depth level, from the outermost level to the row's own level. True means
    /// that level's entry is a last child, so no vertical line carries on past this row in that
    /// column.
    /// </summary>
    public List<bool> LastChildArray
    {
        get => (List<bool>)GetValue(LastChildArrayProperty);
        set => SetValue(LastChildArrayProperty, value);
    }

    private void InvBrowserLine_Loaded(object sender, RoutedEventArgs e)
    {
        InvalidateVisual();
    }
    protected override Size ArrangeOverride(Size finalSize)
    {
        InvalidateVisual();
        return base.ArrangeOverride(finalSize);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // With no levels there is nothing to draw.
        if (LastChildArray == null || LastChildArray.Count == 0)
            return;

        Matrix trans = Matrix.Identity;
        InvBrowserEntry entry = DataContext as InvBrowserEntry;
        if (entry != null)
        {
            InvTabbedBrowserControl ctrl = InvTabbedBrowserControl.FindWithBrowserId(entry.BrowserRoot.BrowserId);
            if (ctrl != null)
            {
                trans = (TransformToAncestor(ctrl) as MatrixTransform).Matrix;
            }
        }

        // The shared pen is frozen, so a clone is changed instead. The brush is read again on
        // every render, so a changed resource value takes effect.
        var pen = _HorPen.Clone();
        pen.Brush = Application.Current.Resources["BRTreeLine"] as System.Windows.Media.Brush;
        // Sets the dash phase from the row's vertical position modulo two pixels. This keeps
        // dashes in the same global rhythm from one row to the next.
        pen.DashStyle.Offset = trans.OffsetY % (2 * _PixelSize) / _PixelSize;
        pen.Freeze();

        double x = -_ToggleOffset;
        double lineX = 0;
        for (int i = 0; i < LastChildArray.Count; i++)
        {
            x += _Indent;
            // Snaps to the pixel grid in ancestor coordinates, adds half a pixel to centre the
            // line on a pixel, then converts back to local X. At scale 1 with OffsetX 3.3 and
            // level 0: x = 8, round(11.3) = 11, and (11 + 0.5) − 3.3 = 8.2.
            lineX = Math.Round((trans.OffsetX + x) / _PixelSize, MidpointRounding.AwayFromZero);
            lineX = (lineX + .5) * _PixelSize - trans.OffsetX;
            if (!LastChildArray[i])
            {
                drawingContext.DrawLine(pen, new Point(lineX, 0), new Point(lineX, _LineHeight + .5 * _PixelSize));
            }
        }
        // Snaps to a two-pixel grid. At scale 1 with OffsetY 0: round(10.5 / 2) = 5, so hy = (5.5)
        // × 2 = 11, and after the later half-pixel shift it is 10.5.
        var hy = Math.Round((trans.OffsetY + _HorizontalLineHeight) / _PixelSize / 2, MidpointRounding.AwayFromZero);
        hy = (hy + .5) * _PixelSize * 2 - trans.OffsetY;
        // For a last child, the row's own column gets a half-height line that stops at the
        // horizontal connector. Other rows got a full-height line in the loop.
        if (LastChildArray[LastChildArray.Count - 1])
        {
            drawingContext.DrawLine(pen, new Point(lineX, 0), new Point(lineX, hy));
        }
        hy -= .5 * _PixelSize;
        var horPen = _HorPen.Clone();
        horPen.Brush = Application.Current.Resources["BRTreeLine"] as System.Windows.Media.Brush;
        // The horizontal connector keeps the dash offset set in the constructor, and runs from the
        // innermost column across _Indent − _ToggleOffset units.
        drawingContext.DrawLine(horPen, new Point(lineX, hy), new Point(lineX + _Indent - _ToggleOffset, hy));
    }
}
