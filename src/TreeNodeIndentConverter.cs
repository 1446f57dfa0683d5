/*
 * Three one-way WPF converters for tree layout; each ConvertBack throws. One tells whether an
 * entry counts as a root, one turns a node depth into a left margin, and one combines two widths
 * into a margin.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace Autodesk.Inventor.UIModel.Browser
{
  internal class TreeRootConverter : IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      InvBrowserEntry be = value as InvBrowserEntry;
      // True for null, for an entry with no parent, and for an entry whose parent has no parent,
      // so the first two levels count as root.
      return (be == null || be.Parent == null || be.Parent.Parent == null);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }

  internal class TreeNodeIndentConverter : IValueConverter
  {
    public const int NodeIndent = 16;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      // The bound value must be a boxed UInt16; any other type makes the unboxing cast throw.
      return new Thickness(NodeDepthToIndent((UInt16)value), 0, 0, 0);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }

    public static double NodeDepthToIndent(UInt16 nodeDepth)
    {
      // Depths 0 and 1 get no indent, and each deeper level adds 16: depth 4 gives (4 - 2) * 16 =
      // 32.
      if (nodeDepth < 2)
      {
        return 0;
      }
      else
      {
        return (nodeDepth - 2) * NodeIndent;
      }
    }
  }

  internal class ScrollViewerLeftMarginConverter : IMultiValueConverter
  {
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
      double leftMargin = 0;
      try
      {
        double itemsControlActualWidth = (double)values[0];
        double tempLeftMargin = (double)values[1];
        // With width 100 and margin 20, the result is 100 + 20 - 16 = 104; a missing or non-double
        // value lands in the catch and yields a zero margin.
        leftMargin = itemsControlActualWidth + tempLeftMargin - TreeNodeIndentConverter.NodeIndent;
      }
      catch (Exception)
      {
      }

      return new Thickness(leftMargin, 0, 0, 0);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
      throw new NotImplementedException();
    }
  }
}
