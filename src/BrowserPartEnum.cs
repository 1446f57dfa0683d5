namespace Autodesk.Inventor.UIModel.Browser
{
  public enum BrowserPartEnum
  {
    /// <summary>
    /// These are sequential values, not flags, so they cannot be combined.
    /// </summary>
    PART_None = 0x0000,
    PART_Icon = 0x0001,          // Main node icon (different from the expander button)
    PART_FirstStateIcon = 0x0002,
    PART_SecondStateIcon = 0x0003,
    PART_Text = 0x0004,
    PART_Editor = 0x0005,
    PART_LastStateIcon = 0x0006,
    PART_ToolIndicator = 0x0007,
    PART_TextMargin = 0x0008,
  };
}
