// Stand-in for the host's message library (the IPC namespaces), which no registry serves.
// A comm term receives named binary messages on its input channel, dispatches each to the
// handler registered under its name, and sends its own messages on the output channel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Inventor.InvRibbonUIResources;

namespace Autodesk.Inventor.IPC
{
  /// <summary>
  /// Carries one named message: its input bytes in, its reply bytes out.
  /// </summary>
  public interface IMessageChannel
  {
    byte[] Transfer(string messageName, byte[] inputs);
  }

  public delegate void d_MessageHandler(string messageName, BinaryReader inputs, BinaryWriter replies);

  [AttributeUsage(AttributeTargets.Class)]
  public class CommTermAttribute : Attribute
  {
    public string Name { get; set; }
  }

  [AttributeUsage(AttributeTargets.Method)]
  public class MessageHandlerExAttribute : Attribute
  {
  }

  /// <summary>
  /// Creates the comm term of one name. Register() records the factory in the process-wide
  /// registry, where the host looks it up by name.
  /// </summary>
  public abstract class CommTermFactory
  {
    private static readonly Dictionary<string, CommTermFactory> _Factories = new();

    protected CommTermFactory(string name)
    {
      Name = name;
    }

    public string Name { get; }

    public abstract IMessageChannel Create(IMessageChannel outputTransfer);

    protected void Register()
    {
      _Factories[Name] = this;
    }

    public static CommTermFactory Find(string name)
    {
      _Factories.TryGetValue(name, out var factory);
      return factory;
    }
  }

  public abstract class CommTermEx
  {
    private readonly IMessageChannel _Output;
    private readonly Dictionary<string, d_MessageHandler> _Handlers = new();

    protected CommTermEx(IMessageChannel output)
    {
      _Output = output;
      InputMessageTransfer = new InputChannel(this);
    }

    /// <summary>
    /// The channel the host sends into; each message goes to the handler of its name.
    /// </summary>
    public IMessageChannel InputMessageTransfer { get; }

    protected void RegisterHandler(string messageName, d_MessageHandler handler)
    {
      _Handlers[messageName] = handler;
    }

    /// <summary>
    /// Registers each [MessageHandlerEx] method under its own name. Its parameters are read from
    /// the input in declared order by type; a BinaryWriter parameter receives the replies.
    /// </summary>
    protected void Register()
    {
      foreach (var method in GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
      {
        if (!method.IsDefined(typeof(MessageHandlerExAttribute), true))
          continue;
        var parameters = method.GetParameters();
        RegisterHandler(method.Name, (name, inputs, replies) =>
        {
          var args = new object[parameters.Length];
          for (int i = 0; i < parameters.Length; i++)
          {
            var type = parameters[i].ParameterType;
            args[i] = type == typeof(BinaryWriter) ? replies : Utility.Codec.Read(inputs, type);
          }
          method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, args, null);
        });
      }
    }

    protected BinaryReader _SendMessage(string messageName, Action<BinaryWriter> writeInputs)
    {
      using var stream = new MemoryStream();
      using (var writer = new BinaryWriter(stream))
        writeInputs(writer);
      return new BinaryReader(new MemoryStream(_Output.Transfer(messageName, stream.ToArray())));
    }

    /// <summary>
    /// Writes each argument by its runtime type, in the encoding the handlers read.
    /// </summary>
    protected BinaryReader _SendMessage(string messageName, object[] args)
    {
      return _SendMessage(messageName, outs =>
      {
        foreach (var arg in args)
          Utility.Codec.Write(outs, arg);
      });
    }

    private byte[] _Dispatch(string messageName, byte[] inputs)
    {
      if (!_Handlers.TryGetValue(messageName, out var handler))
        throw new InvalidOperationException($"No handler is registered for the message '{messageName}'.");
      using var replies = new MemoryStream();
      using (var writer = new BinaryWriter(replies))
        handler(messageName, new BinaryReader(new MemoryStream(inputs)), writer);
      return replies.ToArray();
    }

    private class InputChannel : IMessageChannel
    {
      private readonly CommTermEx _Owner;

      public InputChannel(CommTermEx owner)
      {
        _Owner = owner;
      }

      public byte[] Transfer(string messageName, byte[] inputs)
      {
        return _Owner._Dispatch(messageName, inputs);
      }
    }
  }
}

namespace Autodesk.Inventor.IPC.Utility
{
  public static class BinaryStreamExtensions
  {
    /// <summary>
    /// A string is its length in UTF-16 code units (int32) followed by those code units.
    /// </summary>
    public static string _ReadString(this BinaryReader reader)
    {
      int length = reader.ReadInt32();
      return Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
    }

    public static void _WriteString(this BinaryWriter writer, string text)
    {
      text ??= string.Empty;
      writer.Write(text.Length);
      writer.Write(Encoding.Unicode.GetBytes(text));
    }
  }

  /// <summary>
  /// The one encoding of handler parameters and message arguments.
  /// </summary>
  internal static class Codec
  {
    public static object Read(BinaryReader reader, Type type)
    {
      if (type == typeof(ulong)) return reader.ReadUInt64();
      if (type == typeof(long)) return reader.ReadInt64();
      if (type == typeof(uint)) return reader.ReadUInt32();
      if (type == typeof(int)) return reader.ReadInt32();
      if (type == typeof(ushort)) return reader.ReadUInt16();
      if (type == typeof(bool)) return reader.ReadBoolean();
      if (type == typeof(double)) return reader.ReadDouble();
      if (type == typeof(string)) return reader._ReadString();
      throw new NotSupportedException($"Message values of type {type} are not supported.");
    }

    public static void Write(BinaryWriter writer, object value)
    {
      switch (value)
      {
        case ulong v: writer.Write(v); break;
        case long v: writer.Write(v); break;
        case uint v: writer.Write(v); break;
        case int v: writer.Write(v); break;
        case ushort v: writer.Write(v); break;
        case bool v: writer.Write(v); break;
        case double v: writer.Write(v); break;
        case string v: writer._WriteString(v); break;
        default: throw new NotSupportedException($"Message values of type {value?.GetType()} are not supported.");
      }
    }
  }

  public static class InterOper
  {
    /// <summary>
    /// Device pixels to device-independent units, by the system DPI scale.
    /// </summary>
    public static Size GDISizeToWPFSize(uint cx, uint cy)
    {
      double scale = UIUtil.GetScaleFactor();
      return new Size(cx / scale, cy / scale);
    }

    public static void WPFSizeToGDISize(Size size, out uint cx, out uint cy)
    {
      double scale = UIUtil.GetScaleFactor();
      cx = (uint)Math.Round(size.Width * scale);
      cy = (uint)Math.Round(size.Height * scale);
    }

    private const int WS_CHILD = 0x40000000;
    private const int WS_CLIPCHILDREN = 0x02000000;
    private const int WS_OVERLAPPEDWINDOW = 0x00CF0000;

    /// <summary>
    /// Makes the window that hosts a tabbed browser: a child of parent, or, with no parent, a
    /// top-level window that the host shows.
    /// </summary>
    public static HwndSource CreateHostWindow(string name, int parent)
    {
      var parameters = new HwndSourceParameters(name, 320, 600)
      {
        ParentWindow = new IntPtr(parent),
        WindowStyle = (parent == 0 ? WS_OVERLAPPEDWINDOW : WS_CHILD) | WS_CLIPCHILDREN,
      };
      return new HwndSource(parameters);
    }
  }
}
