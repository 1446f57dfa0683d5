/*
 * Splits a tooltip at its first newline into a trimmed first line and a trimmed remainder, so a
 * caller can show the first line alone and the rest below it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Autodesk.Inventor.UIModel.Browser
{
    internal class BrowserNormalIconToolTip
    {
        public BrowserNormalIconToolTip(string tooltipString)
        {
            // A null argument throws here. Trimming first also means the string never ends in
            // '\n', so when a newline is found, Lines is never empty.
            tooltipString = tooltipString.Trim();

            //---Multi-Line tooltip?
            int newLinePos = tooltipString.IndexOf('\n');
            bool bMultiLine = (newLinePos >= 0);
            if (bMultiLine) {
                FirstLine = tooltipString.Substring(0, newLinePos);
                // The remainder starts at the newline itself, and the Trim below removes it. For
                // example, "Sketch1\n Fully constrained" gives FirstLine "Sketch1" and Lines
                // "Fully constrained".
                Lines = tooltipString.Substring(newLinePos);
                FirstLine = FirstLine.Trim();
                Lines = Lines.Trim();
            }
            else {
                FirstLine = tooltipString;
                Lines = null;
            }
        }

        public string FirstLine { get; private set; }

        public string Lines { get; private set; }

        public bool IsMultiLine => (Lines != null);
    } // BrowserNormalIconToolTip
}
