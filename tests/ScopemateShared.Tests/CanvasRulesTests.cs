/*
 * Checks three canvas helpers with worked numbers: splitting a packed colour number into red,
 * green and blue, placing quarter guides and percentages along a span, and finding which edge or
 * corner of a rectangle a point grabs.
 */
using Scopemate.Models;
using ScopemateShared.Models;
using Xunit;

namespace ScopemateShared.Tests;

public sealed class CanvasRulesTests
{
    [Theory]
    [InlineData(0x7F00FF80, 0x00, 0xFF, 0x80)] // bits above the low 24 are ignored
    public void ToRgb_SplitsTheStoredNumber(int packed, byte r, byte g, byte b)
    {
        // 0x7F00FF80 splits as red 0x00, green 0xFF and blue 0x80; the top byte 0x7F plays no part
        // in the result.
        Assert.Equal(Tuple.Create(r, g, b), ColorParser.ToRgb(packed));
    }

    [Fact]
    public void GuideMath_QuartersAndPercentFollowTheSpanInEitherDirection()
    {
        // The span 100–500 is 400 wide, so quarter q lies at 100 + q × 100; with the ends reversed
        // the quarters count down from 500.
        Assert.Equal(new[] { 200.0, 300.0, 400.0 }, new[] { 1, 2, 3 }.Select(q => GuideMath.QuarterX(100, 500, q)));
        Assert.Equal(new[] { 400.0, 300.0, 200.0 }, new[] { 1, 2, 3 }.Select(q => GuideMath.QuarterX(500, 100, q)));
        // Percent is the distance from the first end over the span: (200 − 100) / 400 = 25; 600
        // gives 125 with no clamping, and a zero-width span gives 0.
        Assert.Equal(25, GuideMath.Percent(200, 100, 500));
        Assert.Equal(25, GuideMath.Percent(400, 500, 100));
        Assert.Equal(125, GuideMath.Percent(600, 100, 500));
        Assert.Equal(0, GuideMath.Percent(300, 250, 250));
    }

    [Theory]
    [InlineData(105, 55, RectangleEnum.TopLeft)]      // a corner wins over its two edges
    [InlineData(295, 55, RectangleEnum.TopRight)]
    [InlineData(105, 145, RectangleEnum.BottomLeft)]
    [InlineData(300, 150, RectangleEnum.BottomRight)]
    [InlineData(200, 60, RectangleEnum.Top)]          // exactly at the tolerance
    [InlineData(200, 150, RectangleEnum.Bottom)]
    [InlineData(90, 100, RectangleEnum.Left)]
    [InlineData(300, 100, RectangleEnum.Right)]
    [InlineData(200, 100, RectangleEnum.None)]
    public void RectangleHandles_FindsTheGrabbedEdge(double x, double y, RectangleEnum expected)
    {
        // The rectangle runs from 100 to 300 across and 50 to 150 down, with a grab tolerance of
        // 10, so y = 60 still counts as the top edge.
        Assert.Equal(expected, RectangleHandles.Find(x, y, 100, 50, 200, 100, 10));
    }
}
