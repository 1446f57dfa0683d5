// Stand-in for the host's UI Automation test-recording support (Autodesk.UiaSupport and
// AdUiaSupport.Uia), which no registry serves.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Autodesk.UiaSupport
{
  public enum VirtualKeyShort : byte
  {
    LBUTTON = 0x01,
    CONTROL = 0x11,
  }

  public enum UIASelectionMode
  {
    Add,
    AddToSelection,
    RemoveFromSelection,
  }

  public static class UIASupport
  {
    /// <summary>
    /// Off unless a recorder sets it.
    /// </summary>
    public static bool IsUIARecordingEnabled { get; set; }

    public static void RaiseUIAExpandEvent(UIElement element, bool expand)
    {
      _Peer(element)?.RaisePropertyChangedEvent(ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty,
        expand ? ExpandCollapseState.Collapsed : ExpandCollapseState.Expanded,
        expand ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed);
    }

    public static void RaiseUIAInvokeEvent(UIElement element)
    {
      _Peer(element)?.RaiseAutomationEvent(AutomationEvents.InvokePatternOnInvoked);
    }

    public static void RaiseUIAToggleEvent(UIElement element, bool on)
    {
      _Peer(element)?.RaisePropertyChangedEvent(TogglePatternIdentifiers.ToggleStateProperty,
        on ? ToggleState.Off : ToggleState.On, on ? ToggleState.On : ToggleState.Off);
    }

    public static void RaiseUIASelectionEvent(ItemsControl control, object item, UIASelectionMode mode)
    {
      var container = control.ItemContainerGenerator.ContainerFromItem(item) as UIElement;
      if (container == null)
        return;
      _Peer(container)?.RaiseAutomationEvent(mode switch
      {
        UIASelectionMode.AddToSelection => AutomationEvents.SelectionItemPatternOnElementAddedToSelection,
        UIASelectionMode.RemoveFromSelection => AutomationEvents.SelectionItemPatternOnElementRemovedFromSelection,
        _ => AutomationEvents.SelectionItemPatternOnElementSelected,
      });
    }

    /// <summary>
    /// Completes once the raised events have been delivered: at once when not recording.
    /// </summary>
    public static Task SyncRecordingEvent()
    {
      if (!IsUIARecordingEnabled)
        return Task.CompletedTask;
      return Dispatcher.CurrentDispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle).Task;
    }

    private static AutomationPeer _Peer(UIElement element)
    {
      return IsUIARecordingEnabled ? UIElementAutomationPeer.CreatePeerForElement(element) : null;
    }
  }

  /// <summary>
  /// Marks a key as held in this thread's keyboard state until disposed.
  /// </summary>
  public sealed class UIAKeyDown : IDisposable
  {
    private readonly VirtualKeyShort _Key;
    private readonly byte _Previous;

    public UIAKeyDown(VirtualKeyShort key)
    {
      _Key = key;
      var state = new byte[256];
      GetKeyboardState(state);
      _Previous = state[(int)key];
      state[(int)key] |= 0x80;
      SetKeyboardState(state);
    }

    public void Dispose()
    {
      var state = new byte[256];
      GetKeyboardState(state);
      state[(int)_Key] = _Previous;
      SetKeyboardState(state);
    }

    [DllImport("user32.dll")]
    private static extern bool GetKeyboardState(byte[] state);

    [DllImport("user32.dll")]
    private static extern bool SetKeyboardState(byte[] state);
  }
}

namespace AdUiaSupport.Uia
{
  public enum UiaElementSerializationVisibility
  {
    PrivateMembers,
    ViewableAPI,
    LimitedListOfProperties,
    EntireContent,
  }

  /// <summary>
  /// Tells a UI test recorder how much of a class or member it may serialize.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
  public class UiaElementSerializationVisibilityAttribute : Attribute
  {
    public UiaElementSerializationVisibilityAttribute(UiaElementSerializationVisibility visibility)
    {
      Visibility = visibility;
    }

    public UiaElementSerializationVisibility Visibility { get; }
  }
}
