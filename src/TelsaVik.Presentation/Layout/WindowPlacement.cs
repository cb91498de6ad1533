using TelsaVik.Core.Settings;

namespace TelsaVik.Presentation.Layout;

/// <summary>A screen's work area in physical pixels.</summary>
public readonly record struct WorkAreaPixels(int X, int Y, int Width, int Height);

/// <summary>
/// The point the bar keeps while its height changes, in physical pixels: X is the bar's horizontal
/// centre, Y its top edge, or its bottom edge when Bottom is set so that the bar grows upwards.
/// </summary>
public readonly record struct BarAnchor(double X, double Y, bool Bottom);

/// <summary>Width, X and Y are physical pixels; MaxHeightDip is in 96-DPI units.</summary>
public readonly record struct BarLayout(double Width, double X, double Y, double MaxHeightDip, BarAnchor Anchor);

/// <summary>A dragged position as fractions of the work area, with the anchor it gives there.</summary>
public readonly record struct DraggedPlacement(double XFraction, double YFraction, BarAnchor Anchor);

/// <summary>
/// Places the bar on a work area. Sizes and the margin are 96-DPI units, multiplied by the screen's
/// scaling; positions are physical pixels.
/// </summary>
public static class WindowPlacement
{
    /// <summary>
    /// The anchor for the saved placement: centred at the top or bottom, the margin away from that
    /// edge, or at the remembered fractions. A remembered placement without both fractions shows
    /// at the top. A remembered point in the lower half anchors the bar's bottom edge.
    /// </summary>
    public static BarAnchor ForShow(
        WorkAreaPixels work, double scaling, PanelPlacement placement, double? rememberedX, double? rememberedY, double margin)
    {
        if (placement == PanelPlacement.Remembered && rememberedX is { } x && rememberedY is { } y)
            return new(work.X + x * work.Width, work.Y + y * work.Height, y > 0.5);
        double centre = work.X + work.Width / 2d;
        return placement == PanelPlacement.Bottom
            ? new(centre, work.Y + work.Height - margin * scaling, true)
            : new(centre, work.Y + margin * scaling, false);
    }

    /// <summary>
    /// Narrows the bar to the work area, moves the anchor inside it and shifts the bar so that all
    /// of it is visible; a bar taller than the work area starts at its top and may grow no further.
    /// </summary>
    public static BarLayout Calculate(WorkAreaPixels work, double scaling, double widthDip, double heightDip, BarAnchor anchor)
    {
        double right = work.X + work.Width, bottom = work.Y + work.Height;
        double width = Math.Min(widthDip * scaling, work.Width);
        double height = Math.Min(heightDip * scaling, work.Height);
        var used = anchor with
        {
            X = Math.Clamp(anchor.X, work.X + width / 2, right - width / 2),
            Y = Math.Clamp(anchor.Y, work.Y, bottom),
        };
        double top = used.Bottom ? used.Y - height : used.Y;
        return new(width, used.X - width / 2, Math.Clamp(top, work.Y, bottom - height), work.Height / scaling, used);
    }

    /// <summary>
    /// Turns the bar's dragged position (pixels) and size (96-DPI units) into the fractions of the
    /// work area that ForShow reads back: X of the bar's centre, Y of its top edge, or of its bottom
    /// edge when its centre lies in the lower half.
    /// </summary>
    public static DraggedPlacement CaptureDrag(
        WorkAreaPixels work, double scaling, double x, double y, double widthDip, double heightDip)
    {
        double height = heightDip * scaling;
        bool lower = y + height / 2 > work.Y + work.Height / 2d;
        double xFraction = Math.Clamp((x + widthDip * scaling / 2 - work.X) / work.Width, 0, 1);
        double yFraction = Math.Clamp(((lower ? y + height : y) - work.Y) / work.Height, 0, 1);
        return new(xFraction, yFraction, new(work.X + xFraction * work.Width, work.Y + yFraction * work.Height, lower));
    }
}
