// The host's part and no more: loads the plug-in, drives one browser through the message
// channel, and answers what the browser asks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Inventor.IPC;
using Autodesk.Inventor.IPC.Utility;
using Autodesk.Inventor.UIModel.Browser;
using Autodesk.UIModel;

namespace InvUIModelBrowser.Examples.Host
{
  public class HostApp : Application, IMessageChannel
  {
    private const ulong BrowserId = 1;
    // Insert as the first or the last child of the parent.
    private const ulong TVI_FIRST = 18446744073709486081UL;
    private const ulong TVI_LAST = 18446744073709486082UL;
    private const string TabId = "Model";

    private IMessageChannel _Browser;
    private readonly Dictionary<ulong, string> _Texts = new();
    // Children that the host inserts only when their parent is first expanded.
    private readonly Dictionary<ulong, string[]> _ChildrenToFill = new();

    [STAThread]
    public static void Main()
    {
      new HostApp().Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);
      ShutdownMode = ShutdownMode.OnExplicitShutdown;
      // The rows read BRTreeLine and BRInsertMark from the application's resources.
      Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = UIMThemeManager.Instance.CurrentThemeFileUri });

      ModuleInterface.Initialize();
      _Browser = CommTermFactory.Find("InvBrowser").Create(this);

      _Send("CreateBrowser", ins => ins.Write(BrowserId));
      ulong part = _InsertNode(true, BrowserId, TVI_LAST, "Part1", true);
      ulong origin = _InsertNode(false, part, TVI_LAST, "Origin", true);
      _ChildrenToFill[origin] = new[] { "XY Plane", "YZ Plane", "XZ Plane" };
      _InsertNode(false, part, TVI_FIRST, "View: Master", false);
      _InsertNode(false, part, origin, "Extrusion1", false);
      _InsertNode(false, part, TVI_LAST, "End of Part", false);
      _Send("ExpandNode", ins => { ins.Write(part); ins.Write(true); });

      long hwnd = _Send("HostBrowserInGroup", ins =>
      {
        ins.Write(BrowserId);
        ins._WriteString("ModelBrowser");
        ins._WriteString(TabId);
        ins._WriteString("Model");
      }).ReadInt64();
      _Send("ActivateBrowser", ins => { ins.Write(BrowserId); ins._WriteString(TabId); });

      HwndSource.FromHwnd(new IntPtr(hwnd)).Disposed += (sender, args) => Shutdown();
      ShowWindow(new IntPtr(hwnd), SW_SHOW);
    }

    /// <summary>
    /// The host's output channel: the browser's messages arrive here.
    /// </summary>
    public byte[] Transfer(string messageName, byte[] inputs)
    {
      var ins = new BinaryReader(new MemoryStream(inputs));
      var replies = new MemoryStream();
      var outs = new BinaryWriter(replies);
      switch (messageName)
      {
        case "SelectedNodes":
        {
          // The browser shows a selection only when the host sets it.
          ulong browserId = ins.ReadUInt64();
          int count = ins.ReadInt32();
          ins.ReadInt32(); // selected by the right button
          var handles = new ulong[count];
          for (int i = 0; i < count; i++)
            handles[i] = ins.ReadUInt64();
          _Send("SetSelections", sel =>
          {
            sel.Write(browserId);
            sel.Write((uint)count);
            foreach (ulong handle in handles)
              sel.Write(handle);
          });
          break;
        }
        case "NodeExpanded":
        {
          ins.ReadUInt64();
          ulong node = ins.ReadUInt64();
          ins.ReadBoolean(); // expanded
          bool bNeedToFill = ins.ReadBoolean();
          if (bNeedToFill && _ChildrenToFill.TryGetValue(node, out var children))
          {
            foreach (string text in children)
              _InsertNode(false, node, TVI_LAST, text, false);
          }
          break;
        }
        case "CanRenameNode":
          outs.Write(true);
          break;
        case "GetEditableText":
        case "GetNodeToolTip":
          ins.ReadUInt64();
          outs._WriteString(_Texts[ins.ReadUInt64()]);
          break;
        case "RenameNode":
        {
          ulong browserId = ins.ReadUInt64();
          ulong node = ins.ReadUInt64();
          string text = ins._ReadString();
          if (text.Length > 0)
          {
            _Texts[node] = text;
            _Send("SetNodeText", set => { set.Write(browserId); set.Write(node); set._WriteString(text); });
          }
          // True makes the browser edit again with the user's input: an empty name is refused.
          outs.Write(text.Length == 0);
          break;
        }
        case "GetNodeIcon":
        case "QueryCursor":
          outs.Write(0L); // no icon, the default cursor
          break;
        case "NodeDblClk":
          outs.Write(false); // not handled
          break;
      }
      outs.Flush();
      return replies.ToArray();
    }

    private ulong _InsertNode(bool bRoot, ulong hParent, ulong hNodeAfter, string text, bool bHasChildren)
    {
      ulong handle = _Send("InsertNodeEx", ins =>
      {
        ins.Write(bRoot);
        ins.Write(hParent); // the browser id for a top-level node
        ins.Write(hNodeAfter);
        ins._WriteString(text);
        ins.Write(false); // no layer colour
        ins.Write(0x000000u); // foreground, 0x00BBGGRR
        ins.Write(0xFFFFFFu); // background
        ins.Write(0u); // font style
        ins.Write(bHasChildren);
        ins.Write(true); // has associated children, so it can expand
        ins.Write(0u); // icon
        ins.Write(0u); // first state icon
        ins.Write(0u); // second state icon
        ins.Write(0UL); // node data
      }).ReadUInt64();
      _Texts[handle] = text;
      return handle;
    }

    private BinaryReader _Send(string messageName, Action<BinaryWriter> writeInputs)
    {
      var inputs = new MemoryStream();
      var writer = new BinaryWriter(inputs);
      writeInputs(writer);
      writer.Flush();
      return new BinaryReader(new MemoryStream(_Browser.Transfer(messageName, inputs.ToArray())));
    }

    private const int SW_SHOW = 5;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);
  }
}
