using System.Globalization;

namespace Obritec.Core.Pmdg;

/// <summary>
/// 737 PROGRESS page reader: row 4 carries the next waypoint, rows 7 and 8
/// the destination label and data. Pure geometry, same contract as
/// <see cref="DescentPage"/>.
/// </summary>
public static class Boeing737ProgressPage
{
    /// <summary>Verified on the 737 PROGRESS layout.</summary>
    private const int ToRow = 4, DestLabelRow = 7, DestRow = 8;

    /// <summary>True when the decoded screen is a 737 PROGRESS page.</summary>
    public static bool Shows(CduScreenModel screen) =>
        screen.RowText(0).Contains("PROGRESS 1/", StringComparison.Ordinal);

    /// <summary>
    /// The next waypoint and its distance off the PROGRESS TO row, or null when the page isn't
    /// decodable or the row shows none.
    /// </summary>
    public static CduLeg? NextWaypoint(CduScreenModel? screen)
    {
        // Header "PROGRESS 1/" matches any PROGRESS sub-page, unlike the "1/4" check in
        // CommandSpeed.
        if (screen is not { Powered: true } || !Shows(screen)) return null;

        var fields = Fields(screen.RowText(ToRow));
        // An all-dash first field means no waypoint is entered.
        if (fields.Length == 0 || fields[0].All(c => c == '-')) return null;

        return new CduLeg(fields[0], null,
            fields.Length > 1 ? Miles(fields[1]) : null,
            null, null, null, null, null, false, false, null, false);
    }

    /// <summary>
    /// Destination distance (NM, rounded to the whole) and ETA off the PROGRESS DEST row. Null
    /// when the page isn't lit, differently laid out, or shows "-"s.
    /// </summary>
    public static DestinationEta? Destination(CduScreenModel? screen)
    {
        if (screen is not { Powered: true } || !Shows(screen) ||
            !screen.RowText(DestLabelRow).Contains("DEST", StringComparison.Ordinal)) return null;

        var fields = Fields(screen.RowText(DestRow));
        if (fields.Length < 3 || Miles(fields[1]) is not { } distance ||
            Zulu(fields[2]) is not { } eta) return null;

        // Distance is rounded, so 12.5 NM becomes 12 under banker's rounding and 13.5 becomes 14.
        return new((int)Math.Round(distance), eta);
    }

    private static string[] Fields(string row) =>
        row.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Trailing N and M are dropped so both "120" and "120NM" parse.
    /// </summary>
    private static double? Miles(string field) =>
        double.TryParse(field.TrimEnd('N', 'M'), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>"2137Z" → seconds of day.</summary>
    private static int? Zulu(string field)
    {
        var digits = field.TrimEnd('Z', 'z');
        if (digits.Length != 4 || !int.TryParse(digits, out var hhmm)) return null;
        // Example: 2137 gives (21*60 + 37)*60 = 77820 seconds. Hours or minutes out of range are
        // not rejected here.
        return (hhmm / 100 * 60 + hhmm % 100) * 60;
    }
}
