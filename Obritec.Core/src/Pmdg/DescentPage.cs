using System.Globalization;

namespace Obritec.Core.Pmdg;

/// <summary>
/// 777 "DESCENT" CDU page reading: the SPD TRANS row — the
/// FMC's descent-speed / transition-altitude plan.
/// </summary>
public static class DescentPage
{
    public static int? SpdTransFt(CduScreenModel? screen)
    {
        if (screen is not { Powered: true }) return null;
        var rows = Enumerable.Range(0, CduScreenModel.Rows)
            .Select(screen.RowText).ToArray();
        // The header needs a space before "DES", so a title starting in column 0 is not matched.
        if (!rows[0].Contains(" DES", StringComparison.Ordinal)) return null;

        // The value sits on the row below its label.
        for (var row = 1; row < rows.Length - 1; row++)
            if (rows[row].Contains("SPD TRANS", StringComparison.Ordinal)) return Parse(rows[row + 1]);
        return null;
    }

    /// <summary>
    /// The row's value is the "descent speed/transition altitude" pair in a twelve-column
    /// field: "250/FL210", or "/FL190" before the descent speed is entered.
    /// </summary>
    private static int? Parse(string line)
    {
        // Rows are 24 columns wide, so this always keeps the left 12.
        var field = line.Length > 12 ? line[..12] : line;
        var slash = field.IndexOf('/', StringComparison.Ordinal);
        if (slash < 0) return null;
        var value = field[(slash + 1)..].Trim();
        var flightLevel = value.StartsWith("FL", StringComparison.Ordinal);
        if (flightLevel) value = value[2..];
        // NumberStyles.None rejects signs and spaces; example: "FL210" gives 21000 and "/" with no
        // altitude gives null.
        return int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n > 0
            ? flightLevel ? n * 100 : n
            : null;
    }
}
