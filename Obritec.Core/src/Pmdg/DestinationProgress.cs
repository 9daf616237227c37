using System.Globalization;

namespace Obritec.Core.Pmdg;

/// <summary>Distance (NM, whole) and ETA (zulu seconds) off the CDU's PROGRESS 1/4 page DEST row.</summary>
public readonly record struct DestinationEta(int DistanceNm, int EtaZuluS);

/// <summary>
/// Whole-NM distance readout off the CDU's PROGRESS page DEST row.
/// </summary>
public static class DestinationProgress
{
    private const string DestLabel = "DEST";
    private const int SecondsPerDay = 60 * 60 * 24;

    /// <summary>
    /// The first powered CDU copy on PROGRESS 1/4 whose DEST row parses wins; null when none does.
    /// </summary>
    public static DestinationEta? Read(IEnumerable<CduScreenModel?> screens)
    {
        foreach (var screen in screens)
            if (screen is { Powered: true } && ShowsProgress1(screen) && Parse(screen) is { } eta)
                return eta;
        return null;
    }

    /// <summary>True when the decoded screen is the PROGRESS 1/4 page.</summary>
    private static bool ShowsProgress1(CduScreenModel screen) =>
        screen.RowText(0).Contains("PROGRESS 1/4", StringComparison.Ordinal);

    /// <summary>
    /// The data row is the one below the row that reads just "DEST": the second field is the
    /// whole-NM distance, the third the zulu ETA ("2137z").
    /// </summary>
    private static DestinationEta? Parse(CduScreenModel screen)
    {
        for (var i = 0; i < CduScreenModel.Rows - 1; i++)
        {
            // The label row must read exactly "DEST" once trimmed; the first such row decides,
            // parsed or not.
            if (screen.RowText(i).Trim() != DestLabel) continue;
            var fields = screen.RowText(i + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length >= 3
                && Number(fields[1]) is { } miles
                && Zulu(fields[2]) is { } eta)
                return new((int)miles, eta);
            return null;
        }
        return null;
    }

    /// <summary>"2137z" → seconds of day.</summary>
    private static int? Zulu(string field)
    {
        // Needs a lower-case 'z' at index 4; "2137Z" is rejected here, unlike the 737 reader.
        if (field.Length < 5 || field[4] != 'z') return null;
        if (!int.TryParse(field[..2], NumberStyles.None, CultureInfo.InvariantCulture, out var hours)) return null;
        if (!int.TryParse(field[2..4], NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)) return null;
        var seconds = (hours * 60 + minutes) * 60;
        // Example: "2137z" gives 77820; anything at or past 86400 seconds, such as "2460z", is
        // rejected.
        return seconds < SecondsPerDay ? seconds : null;
    }

    private static int? Number(string field) =>
        int.TryParse(field, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
}
