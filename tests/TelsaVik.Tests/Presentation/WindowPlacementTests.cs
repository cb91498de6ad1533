/*
 * Pins down how WindowPlacement turns a work area in physical pixels, a display scale and a bar
 * size in DIPs into a pixel layout. ForShow picks an anchor from the saved placement and optional
 * fractions, and Calculate turns that anchor into a BarLayout clamped to the work area.
 * CaptureDrag turns a dragged window back into fractions and an anchor, so a drag can be saved and
 * shown again on another screen.
 */
using TelsaVik.Core.Settings;
using TelsaVik.Presentation.Layout;
using Xunit;

namespace TelsaVik.Tests.Presentation;

public class WindowPlacementTests
{
    static readonly WorkAreaPixels Plain = new(0, 0, 1920, 1040);
    static readonly WorkAreaPixels Scaled = new(1920, 0, 2880, 1560);

    static BarLayout Show(WorkAreaPixels work, double scaling, PanelPlacement placement, double? x, double? y, double height = 200) =>
        WindowPlacement.Calculate(work, scaling, 680, height, WindowPlacement.ForShow(work, scaling, placement, x, y, 24));

    [Theory]
    [InlineData(PanelPlacement.Top, 1.0, 620, 24)]
    [InlineData(PanelPlacement.Bottom, 1.0, 620, 816)]
    [InlineData(PanelPlacement.Remembered, 1.0, 140, 580)]
    [InlineData(PanelPlacement.Top, 1.5, 2850, 36)]
    [InlineData(PanelPlacement.Bottom, 1.5, 2850, 1224)]
    [InlineData(PanelPlacement.Remembered, 1.5, 2130, 870)]
    public void SavedPlacementOnPlainAndScaledScreen(PanelPlacement placement, double scaling, double x, double y)
    {
        // Worked case, plain screen: Top centres 680 in 1920 at x 620, y 24; Bottom gives 1040 −
        // 200 − 24 = 816; Remembered puts the centre at 0.25 × 1920 = 480, so x is 140, and the
        // bottom edge at 0.75 × 1040 = 780, so y is 580. At scale 1.5 the same steps use a 1020 ×
        // 300 pixel bar and a 36 pixel margin.
        var layout = Show(scaling == 1 ? Plain : Scaled, scaling, placement, 0.25, 0.75);

        Assert.Equal(680 * scaling, layout.Width);
        Assert.Equal((x, y), (layout.X, layout.Y));
        Assert.Equal(1040, layout.MaxHeightDip);
    }

    [Fact]
    public void RememberedWithoutFractionsShowsAtTop()
    {
        var layout = Show(Plain, 1, PanelPlacement.Remembered, null, 0.75);

        Assert.Equal((620d, 24d), (layout.X, layout.Y));
    }

    [Theory]
    [InlineData(PanelPlacement.Top)]
    [InlineData(PanelPlacement.Bottom)]
    public void BarTallerThanWorkAreaStartsAtItsTop(PanelPlacement placement)
    {
        // 900 DIPs at 1.25 is 1125 pixels, more than the 680 pixel area, so the bar pins to the
        // area's top at 40 and may grow only to 680 / 1.25 = 544 DIPs.
        var layout = Show(new WorkAreaPixels(0, 40, 1280, 680), 1.25, placement, null, null, height: 900);

        Assert.Equal(40, layout.Y);
        Assert.Equal(680 / 1.25, layout.MaxHeightDip);
    }

    [Theory]
    [InlineData(1280, 5000, 5000, true, 600, 520, 940, 720)]
    [InlineData(1280, -500, -500, false, 0, 0, 340, 0)]
    [InlineData(600, 5000, 300, false, 0, 300, 300, 300)]
    public void RememberedPositionOutsideSmallerWorkAreaStaysInside(
        int workWidth, double anchorX, double anchorY, bool bottom, double x, double y, double usedX, double usedY)
    {
        var work = new WorkAreaPixels(0, 0, workWidth, 720);

        // The anchor's X is the bar's horizontal centre, and its Y is the bottom edge when Bottom
        // is set and the top edge otherwise. First row: x clamps to 1280 − 680 = 600 and y to 720
        // − 200 = 520, so the stored anchor becomes (940, 720).
        var layout = WindowPlacement.Calculate(work, 1, 680, 200, new BarAnchor(anchorX, anchorY, bottom));

        Assert.Equal(Math.Min(680, workWidth), layout.Width);
        Assert.Equal((x, y), (layout.X, layout.Y));
        Assert.Equal(new BarAnchor(usedX, usedY, bottom), layout.Anchor);
    }

    [Fact]
    public void DragInLowerHalfComesBackAtSamePlaceAndGrowsUpwards()
    {
        // A window at (1100, 700) sized 680 × 200 has its centre at 1440 = 0.75 × 1920 and its
        // bottom edge at 900, which becomes the Y fraction.
        var drag = WindowPlacement.CaptureDrag(Plain, 1, 1100, 700, 680, 200);

        Assert.True(drag.Anchor.Bottom);
        Assert.Equal(0.75, drag.XFraction, 9);
        Assert.Equal(900 / 1040d, drag.YFraction, 9);
        var again = Show(Plain, 1, PanelPlacement.Remembered, drag.XFraction, drag.YFraction);
        Assert.Equal(1100, again.X, 6);
        Assert.Equal(700, again.Y, 6);
        // At height 400 the bottom edge stays at 900, so the top moves up to 500.
        Assert.Equal(500, WindowPlacement.Calculate(Plain, 1, 680, 400, again.Anchor).Y, 6);
        var other = Show(Scaled, 1.5, PanelPlacement.Remembered, drag.XFraction, drag.YFraction);
        Assert.Equal(0.75, (other.X + other.Width / 2 - Scaled.X) / Scaled.Width, 9);
        Assert.Equal(drag.YFraction, (other.Y + 300) / Scaled.Height, 9);
    }

    [Fact]
    public void DragInUpperHalfKeepsTopEdgeAndGrowsDownwards()
    {
        var drag = WindowPlacement.CaptureDrag(Scaled, 1.5, 2000, 150, 680, 200);

        Assert.False(drag.Anchor.Bottom);
        Assert.Equal(150 / 1560d, drag.YFraction, 9);
        var again = Show(Scaled, 1.5, PanelPlacement.Remembered, drag.XFraction, drag.YFraction, height: 600);
        Assert.Equal((2000d, 150d), (Math.Round(again.X, 6), Math.Round(again.Y, 6)));
    }
}
