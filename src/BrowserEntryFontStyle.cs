using System;

namespace Autodesk.Inventor.UIModel.Browser
{
  public static class BrowserEntryFontStyle
  {
    /// <summary>
    /// These are bit flags that can be OR-ed together; with none set, the text is plain.
    /// </summary>
    public const UInt32 FONT_Bold = 0x0001;         // Default = Normal
    public const UInt32 FONT_Italic = 0x0002;       // Default = Normal
    public const UInt32 FONT_Underline = 0x0004;    // Default = No Underline
    public const UInt32 FONT_StrikeThru = 0x0008;   // Default = No Strikeout
  }
}
