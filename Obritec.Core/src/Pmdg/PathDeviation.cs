using System.Globalization;

namespace Obritec.Core.Pmdg;

/// <summary>
/// The FMC's live path deviation, read off the CDU's status line.
/// </summary>
public static class PathDeviation
{
    private const int ValueRow = 6;

    /// <summary>
    /// The parsed deviation value in feet, or null when the page is not shown or the FMC
    /// has nothing in that slot.
    /// </summary>
    public static int? Read(CduScreenModel? screen)
    {
        // Any missing, unpowered or other page gives null, never a zero deviation.
        if (screen is null || !screen.Powered || !RnpProgressPage.Shows(screen))
        {
            return null;
        }
        return Parse(screen.RowText(ValueRow));
    }

    /// <summary>
    /// Parses the status line's signed whole-feet value ending in "ft". Returns null
    /// instead of a fabricated zero when the digits are absent or unparseable.
    /// </summary>
    private static int? Parse(string row)
    {
        var ft = row.IndexOf("ft", StringComparison.Ordinal);
        if (ft < 0)
        {
            return null;
        }
        var start = ft;
        // The digits run right up to "ft"; scanning left from there collects them.
        while (start > 0 && char.IsAsciiDigit(row[start - 1]))
        {
            start--;
        }
        // "ft" with no digits directly before it yields null rather than zero.
        if (start == ft)
        {
            return null;
        }
        var sign = 1;
        var head = start;
        // A sign is optional; an unsigned value counts as positive.
        if (head > 0 && (row[head - 1] == '+' || row[head - 1] == '-'))
        {
            sign = row[head - 1] == '-' ? -1 : 1;
            head--;
        }
        // A value starting left of column 12 is not the status line's own.
        if (head < 12)
        {
            return null;
        }
        // NumberStyles.None accepts digits only, because the sign was handled separately above.
        return int.TryParse(row[start..ft], NumberStyles.None, CultureInfo.InvariantCulture, out var magnitude)
            ? sign * magnitude
            : null;
    }
}
