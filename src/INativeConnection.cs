/*
 * Declares one read-only unsigned 64-bit Handle that implementers expose.
 */
using System;

namespace Autodesk.Inventor.UIModel.Browser
{
  public interface INativeConnection
  {
    UInt64 Handle { get; }
  }
}
