/*
 * Wraps a two-dimensional int array in a settable object. Also turns a bound image name into a
 * BitmapImage, loaded from the ModelBrowser folder under the current theme's image path.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Autodesk.UIModel;

namespace Autodesk.Inventor.UIModel.Browser;

public class TwoDimArray
{
    public int[,] Value { get; set; }

    public TwoDimArray(int[,] value)
    {
        Value = value;
    }
}

public class InvBrowserImageConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null value, or one whose text is empty, gives null, so no image is shown.
        if (value != null && !string.IsNullOrEmpty(value.ToString()))
        {
            BitmapImage bi = new();
            bi.BeginInit();
            string path = Autodesk.UIModel.UIMThemeManager.Instance.GetThemeImagePath() + "ModelBrowser/" + value.ToString();

            bi.UriSource = new Uri(path, UriKind.Absolute);
            // OnLoad decodes the whole image during EndInit rather than on first use.
            bi.CacheOption = BitmapCacheOption.OnLoad; 
            bi.EndInit();
            return bi;
        }
        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
