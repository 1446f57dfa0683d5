// Stand-in for the host's UI library (Autodesk.UIModel), which no registry serves: the theme
// manager and the breadcrumb control that shows a tabbed browser's tabs.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace Autodesk.UIModel
{
  public enum UIMThemeType
  {
    Light,
    Dark,
  }

  public class UIMColorTheme
  {
    public UIMColorTheme(UIMThemeType type)
    {
      Type = type;
    }

    public UIMThemeType Type { get; }
  }

  public interface IThemeSupport
  {
    UIMColorTheme Theme { get; set; }
  }

  public class UIMThemeManager : INotifyPropertyChanged
  {
    public static UIMThemeManager Instance { get; } = new UIMThemeManager();

    private UIMThemeType _CurrentThemeType = UIMThemeType.Light;
    public UIMThemeType CurrentThemeType
    {
      get => _CurrentThemeType;
      set
      {
        if (_CurrentThemeType == value)
          return;
        _CurrentThemeType = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentThemeType)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UIMTheme)));
      }
    }

    public UIMColorTheme UIMTheme => new UIMColorTheme(CurrentThemeType);

    /// <summary>
    /// The current theme's ResourceDictionary, shipped in this assembly.
    /// </summary>
    public Uri CurrentThemeFileUri => new Uri($"pack://application:,,,/AdUIModel;component/Themes/{CurrentThemeType}.xaml", UriKind.Absolute);

    /// <summary>
    /// The current theme's image folder, ending with a separator.
    /// </summary>
    public string GetThemeImagePath()
    {
      return Path.Combine(AppContext.BaseDirectory, "Themes", CurrentThemeType.ToString(), "Images") + "/";
    }

    public event PropertyChangedEventHandler PropertyChanged;
  }

  public class UIMBreadCrumbItem : INotifyPropertyChanged
  {
    private string _Id;
    private string _Text;
    private bool _Editable = true;
    private string _AutomationIdFormat;
    private bool _IsActive;
    private bool _IsEnabled = true;
    private System.Windows.Visibility _Visibility = System.Windows.Visibility.Visible;

    public string Id { get => _Id; set => _Set(ref _Id, value); }
    public string Text { get => _Text; set => _Set(ref _Text, value); }
    public bool Editable { get => _Editable; set => _Set(ref _Editable, value); }
    public string AutomationIdFormat { get => _AutomationIdFormat; set => _Set(ref _AutomationIdFormat, value); }
    public bool IsActive { get => _IsActive; set => _Set(ref _IsActive, value); }
    public bool IsEnabled { get => _IsEnabled; set => _Set(ref _IsEnabled, value); }
    public System.Windows.Visibility Visibility { get => _Visibility; set => _Set(ref _Visibility, value); }

    public event PropertyChangedEventHandler PropertyChanged;

    private void _Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
      field = value;
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
  }

  /// <summary>
  /// Shows its items as tabs. Activating one item, by IsActive or a click, deactivates the others.
  /// </summary>
  public partial class UIMBreadCrumbControl : System.Windows.Controls.UserControl
  {
    private readonly ObservableCollection<UIMBreadCrumbItem> _Items = new();

    public UIMBreadCrumbControl()
    {
      InitializeComponent();
      _ItemsCtrl.ItemsSource = _Items;
    }

    public UIMBreadCrumbItem CreateItem(string text)
    {
      var item = new UIMBreadCrumbItem() { Text = text };
      item.PropertyChanged += _Item_PropertyChanged;
      _Items.Add(item);
      return item;
    }

    public void DestroyItem(UIMBreadCrumbItem item)
    {
      item.PropertyChanged -= _Item_PropertyChanged;
      _Items.Remove(item);
    }

    private void _Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      var active = (UIMBreadCrumbItem)sender;
      if (e.PropertyName != nameof(UIMBreadCrumbItem.IsActive) || !active.IsActive)
        return;
      foreach (var item in _Items)
      {
        if (item != active)
          item.IsActive = false;
      }
    }
  }
}
