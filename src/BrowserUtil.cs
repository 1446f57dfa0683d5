/*
 * Holds the browser's event sink and communication object as static properties, shared by every
 * caller in the process. It runs callbacks against the sink only when one is set, so callers need
 * no null checks of their own. It also maps template part names to BrowserPartEnum values for
 * hit-testing code.
 */
using System;
using UIAutomation = System.Windows.Automation;

namespace Autodesk.Inventor.UIModel.Browser
{
    public static class BrowserUtil
    {
        internal static IInvBrowserEvents BrowserEvents { get; set; }

        internal static InvBrowserCommTerm CommTerm { get; set; }

        /// <summary>
        /// With no sink set, the action is skipped silently.
        /// </summary>
        internal static void WithValidBrowserEvents(Action<IInvBrowserEvents> action)
        {
            if (BrowserEvents != null)
                action(BrowserEvents);
        }

        /// <summary>
        /// Returns false without calling action when no sink is set; otherwise it returns what
        /// action returns.
        /// </summary>
        internal static bool WithResultValidBrowserEvents(Func<IInvBrowserEvents, bool> action)
        {
            return (BrowserEvents != null && action(BrowserEvents));
        }

        /// <summary>
        /// Null or empty names return PART_None before the lookup. Other names are looked up with
        /// the dictionary's default, case-sensitive string comparison.
        /// </summary>
        internal static BrowserPartEnum BrowserPartNameToTypeEnum(string partName)
        {
            if (string.IsNullOrEmpty(partName))
                return BrowserPartEnum.PART_None;

            BrowserPartEnum partType = BrowserPartEnum.PART_None;
            // On a miss, TryGetValue writes the enum's default value into partType.
            _PartNameTypeMap.TryGetValue(partName, out partType);
            return partType;
        }

        /// <summary>
        /// The map is not one-to-one: both PART_TextBlockBorder and PART_TextBlock map to
        /// PART_Text.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, BrowserPartEnum> _PartNameTypeMap = new System.Collections.Generic.Dictionary<string, BrowserPartEnum>
        {
            { "PART_Icon", BrowserPartEnum.PART_Icon },
            { "PART_FirstStateIcon", BrowserPartEnum.PART_FirstStateIcon },
            { "PART_SecondStateIcon", BrowserPartEnum.PART_SecondStateIcon },
            { "PART_TextBlockBorder", BrowserPartEnum.PART_Text },
            { "PART_TextBlock", BrowserPartEnum.PART_Text },
            { "PART_TextBlockMargin", BrowserPartEnum.PART_TextMargin },
            { "PART_TextBox", BrowserPartEnum.PART_Editor },
            { "PART_LastStateIcon", BrowserPartEnum.PART_LastStateIcon },
            { "PART_ToolIndicator", BrowserPartEnum.PART_ToolIndicator }
        };
    }
}
