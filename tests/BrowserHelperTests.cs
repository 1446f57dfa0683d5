/*
 * Unit tests for three browser helpers. NativeIndexVector hands out consecutive slots for native
 * ids and rejects a repeated id. The icon tooltip trims its text and splits the first line from
 * the rest. Part names map to BrowserPartEnum. Each test builds its own objects, so the tests
 * share no state and can run in any order.
 */
using System;
using Autodesk.Inventor.UIModel.Browser;
using Xunit;

namespace InvUIModelBrowser.Tests
{
  public class BrowserHelperTests
  {
    [Fact]
    public void NativeIndexVector_GivesSlotsInInsertionOrderAndGrows()
    {
      var vector = new NativeIndexVector<string>();
      // Ids run downward from 1000 while slots count upward from 0, so a vector that returned the
      // id, or sorted by it, would fail here. The 25 adds are where the growth named in the test
      // is exercised.
      for (uint i = 0; i < 25; i++)
        Assert.Equal((ushort)i, vector.AddNew(1000 - i, "v" + i));

      // Id 978 is 1000 - 22, so it maps back to slot 22. Id 5 was never added and gives
      // ushort.MaxValue, the not-found result.
      Assert.Equal((ushort)22, vector.NativeIndexToThisIndex(978));
      Assert.Equal("v22", vector[22]);
      Assert.Equal(ushort.MaxValue, vector.NativeIndexToThisIndex(5));
    }

    [Fact]
    public void NativeIndexVector_RepeatedIdThrows()
    {
      var vector = new NativeIndexVector<string>();
      vector.AddNew(3, "a");

      // A second AddNew with an id already present must throw rather than replace the first value.
      Assert.Throws<ArgumentException>(() => vector.AddNew(3, "b"));
    }

    [Fact]
    public void IconToolTip_OneLineIsTrimmedAndNotMultiLine()
    {
      // Surrounding spaces and a trailing newline are trimmed. With nothing after the first line,
      // Lines stays null.
      var tip = new BrowserNormalIconToolTip("  Part1 \n");

      Assert.Equal("Part1", tip.FirstLine);
      Assert.Null(tip.Lines);
      Assert.False(tip.IsMultiLine);
    }

    [Fact]
    public void IconToolTip_SplitsFirstLineFromTheRest()
    {
      var tip = new BrowserNormalIconToolTip("Part1 \n  Mass 2 kg\nVolume 1 l ");

      Assert.Equal("Part1", tip.FirstLine);
      // The text after the first newline comes back with its outer spaces trimmed and its inner
      // newline kept.
      Assert.Equal("Mass 2 kg\nVolume 1 l", tip.Lines);
      Assert.True(tip.IsMultiLine);
    }

    /// <summary>
    /// Both the text block and its border map to PART_Text. Null, empty and unknown names give
    /// PART_None, and so does a lowercase spelling, so matching is case-sensitive.
    /// </summary>
    [Theory]
    [InlineData("PART_TextBlock", BrowserPartEnum.PART_Text)]
    [InlineData("PART_TextBlockBorder", BrowserPartEnum.PART_Text)]
    [InlineData("PART_TextBox", BrowserPartEnum.PART_Editor)]
    [InlineData(null, BrowserPartEnum.PART_None)]
    [InlineData("", BrowserPartEnum.PART_None)]
    [InlineData("PART_Unknown", BrowserPartEnum.PART_None)]
    [InlineData("part_textblock", BrowserPartEnum.PART_None)]
    public void BrowserPartName_MapsToPart(string name, BrowserPartEnum part)
    {
      Assert.Equal(part, BrowserUtil.BrowserPartNameToTypeEnum(name));
    }
  }
}
