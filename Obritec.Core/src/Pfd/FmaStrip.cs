using Obritec.Core.Capture;

namespace Obritec.Core.Pfd;

/// <summary>
/// The strip of the primary flight display that spells the engaged and armed
/// modes, as fractions of the captured panel's width and height.
/// </summary>
public static class FmaStrip
{
    /// <summary>
    /// The strip spans 0.6 of the panel width, which FmaDecoder.Edges divides by; moving these
    /// moves its box boundaries.
    /// </summary>
    public const double Left = 0.14;
    public const double Top = 0;
    public const double Right = 0.74;
    public const double Bottom = 0.045;

    /// <summary>
    /// Starts above Bottom, so the armed and engaged cuts share a few rows.
    /// </summary>
    public const double ArmedTop = 0.0433;

    public const double ArmedBottom = 0.069;

    /// <summary>The first row of the engaged words within their cut.</summary>
    public const int ActiveFrom = 7;

    public const int ActiveRows = 30;

    /// <summary>The first row of the armed words within their cut.</summary>
    public const int ArmedFrom = 1;

    public const int ArmedRows = 22;

    /// <summary>
    /// The engaged cut must be at least 37 rows, which a panel of 812 rows or more gives.
    /// </summary>
    public static Raster Cut(Raster panel) => Take(panel, Top, Bottom);

    /// <summary>Cut the armed row.</summary>
    public static Raster CutArmed(Raster panel) => Take(panel, ArmedTop, ArmedBottom);

    private static Raster Take(Raster panel, double from, double to)
    {
        int left = (int)Math.Round(Left * panel.Width), top = (int)Math.Round(from * panel.Height);
        int right = (int)Math.Round(Right * panel.Width), bottom = (int)Math.Round(to * panel.Height);

        return panel.Crop(left, top, right - left, bottom - top);
    }
}
