/*
 * Tests the browser's IPC comm term through a fake host channel. The static constructor runs once
 * for the class: it initializes the module, then asks the factory registered under "InvBrowser"
 * for a comm term wired to the shared HostChannel. Both tests therefore use the same term and
 * append to the same list of received messages. HostChannel logs every outgoing message and
 * answers with whatever Reply a test set last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.Inventor.IPC;
using Autodesk.Inventor.UIModel.Browser;
using Xunit;

namespace InvUIModelBrowser.Tests
{
  public class CommTermTests
  {
    /// <summary>
    /// Plays the host's output channel: records each message and answers with Reply.
    /// </summary>
    private class HostChannel : IMessageChannel
    {
      public readonly List<(string Name, byte[] Inputs)> Received = new();
      public byte[] Reply = Array.Empty<byte>();

      public byte[] Transfer(string messageName, byte[] inputs)
      {
        Received.Add((messageName, inputs));
        return Reply;
      }
    }

    /// <summary>
    /// This field is static because the factory hands back the first comm term on later calls, so
    /// every message from it reaches this one channel.
    /// </summary>
    private static readonly HostChannel _Host = new();
    private static readonly IMessageChannel _Input;

    static CommTermTests()
    {
      ModuleInterface.Initialize();
      _Input = CommTermFactory.Find("InvBrowser").Create(_Host);
    }

    [Fact]
    public void Start_RegistersFactoryThatCreatesOneCommTerm()
    {
      // A second Create with a different channel returns the existing term rather than a new one.
      var again = CommTermFactory.Find("InvBrowser").Create(new HostChannel());

      Assert.Same(_Input, again);
      Assert.NotNull(BrowserUtil.CommTerm);
      Assert.Same(BrowserUtil.CommTerm, BrowserUtil.BrowserEvents);
      Assert.Same(BrowserUtil.CommTerm.InputMessageTransfer, _Input);
      // The handlers are registered: Dump takes a browser id and replies nothing.
      Assert.Empty(_Input.Transfer("Dump", BitConverter.GetBytes(1UL)));
    }

    [Fact]
    public void GetNodeIcon_SendsIndexAndKindAndReadsHandle()
    {
      // The reply is the 8-byte long 0x1234, which GetNodeIcon is expected to read back as the
      // icon handle.
      var reply = new MemoryStream();
      new BinaryWriter(reply).Write(0x1234L);
      _Host.Reply = reply.ToArray();

      IntPtr icon = BrowserUtil.CommTerm.GetNodeIcon(7u, true);

      // [^1] takes the newest message, because the shared channel also holds earlier tests'
      // traffic. The inputs are expected to be a UInt32 index followed by a bool.
      var (name, inputs) = _Host.Received[^1];
      Assert.Equal("GetNodeIcon", name);
      var reader = new BinaryReader(new MemoryStream(inputs));
      Assert.Equal(7u, reader.ReadUInt32());
      Assert.True(reader.ReadBoolean());
      Assert.Equal(new IntPtr(0x1234), icon);
    }
  }
}
