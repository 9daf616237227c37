using System;
using System.Globalization;

namespace Obritec.Core.Pmdg;

/// <summary>
/// The CDU's RNP PROGRESS page: the NEXT WAYPOINT, its distance and its altitude/speed constraints.
/// Row 0 identifies the page.
/// </summary>
public static class RnpProgressPage
{
    // Row 1 holds the distance to the next waypoint, row 2 the waypoint's name and constraints.
    private const int LegRow = 1;
    private const int WaypointRow = 2;

    /// <summary>Whether the screen shows the RNP PROGRESS page.</summary>
    public static bool Shows(CduScreenModel screen) =>
        screen.RowText(0).Contains("RNP PROGRESS", StringComparison.Ordinal);

    /// <summary>
    /// The next waypoint, or <c>null</c> when the screen is off, is not the RNP PROGRESS page, or
    /// shows no waypoint. The distance is in nautical miles, <c>null</c> when the row shows none.
    /// </summary>
    public static CduLeg? NextWaypoint(CduScreenModel? screen)
    {
        // Checking for null first keeps Powered and RowText from being read on a missing screen.
        if (screen is null || !screen.Powered || !Shows(screen))
        {
            return null;
        }

        // The waypoint name takes the first 8 characters of the row, so the row must be at least
        // that long or the slice throws.
        string name = screen.RowText(WaypointRow)[..8].Trim();
        if (name.Length == 0)
        {
            return null;
        }

        // The constraints come from the waypoint row; the distance from the leg row.

        (int? speed, double? mach, bool speedIsPrediction, int? altitude, string? qualifier, int? altitude2, bool altitudeIsPrediction) =
            LegsPageParser.ParseConstraint(screen, WaypointRow);
        // The distance comes from LegRow while the constraints come from WaypointRow; swapping the
        // rows would pair one waypoint's constraints with another leg's distance.
        return new CduLeg(name, null, Distance(screen.RowText(LegRow)), speed, mach, altitude, qualifier, altitude2, speedIsPrediction, altitudeIsPrediction, null, false);
    }

    private static double? Distance(string row)
    {
        // The DISTANCE field — "<n>nm". Case-sensitive.
        foreach (string token in row.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // "NM" in upper case is never matched, only "nm".
            if (!token.EndsWith("nm", StringComparison.Ordinal))
            {
                continue;
            }

            // The first token that parses wins, so "12.5nm" gives 12.5; a token of just "nm"
            // leaves an empty string, fails to parse and is skipped.
            if (double.TryParse(token[..^2], CultureInfo.InvariantCulture, out double nm))
            {
                return nm;
            }
        }

        return null;
    }
}
