using System.Globalization;

namespace Obritec.Core.Pmdg;

/// <summary>
/// What the FMC was told to command: the target speed off the CDU's PROGRESS 1/4 page, in knots
/// or as a Mach number. Either value null when the field didn't parse.
/// </summary>
public sealed record CommandedSpeed(int? Knots, double? Mach)
{
    /// <summary>Nothing parsed — off, on another page, or mid-edit garbage.</summary>
    public static readonly CommandedSpeed None = new(null, null);
}

public static class CommandSpeed
{
    private const string SpeedLabel = "SPD";
    private const int SpeedFieldColumns = 12;

    /// <summary>
    /// The commanded speed across the CDU copies: the first powered one whose PROGRESS 1/4 page
    /// shows a parseable speed wins (screens arrive newest-first; a mid-edit "250_" reads as 250).
    /// </summary>
    public static CommandedSpeed Read(IEnumerable<CduScreenModel?> screens)
    {
        // Order matters: the first qualifying screen wins, so callers pass the newest first.
        foreach (var screen in screens)
            if (screen is { Powered: true } && Shows(screen) && Parse(screen) is { } speed)
                return speed;
        return CommandedSpeed.None;
    }

    /// <summary>True when the decoded screen is a PROGRESS 1/4 page.</summary>
    public static bool Shows(CduScreenModel screen) =>
        screen.RowText(0).Contains("PROGRESS 1/4", StringComparison.Ordinal);

    /// <summary>
    /// Finds the first row labelled "SPD" and reads the value from the left-hand field of the
    /// row below it.
    /// </summary>
    private static CommandedSpeed? Parse(CduScreenModel screen)
    {
        // Stops one row short so the value row below the label always exists.
        for (var label = 0; label < CduScreenModel.Rows - 1; label++)
        {
            if (!screen.RowText(label).Contains(SpeedLabel, StringComparison.Ordinal)) continue;

            // Only the first 12 columns hold the left-hand field; the right half of the row is
            // ignored.
            return Speed(screen.RowText(label + 1).Substring(0, SpeedFieldColumns).Trim());
        }
        return null;
    }

    /// <summary>
    /// "250/..." or ".../250" pairs read the knots after the slash, falling back to the ones
    /// before it; otherwise plain knots, otherwise a Mach number.
    /// </summary>
    private static CommandedSpeed? Speed(string field)
    {
        var cut = field.IndexOf('/');
        // A slash field with no digits on either side yields null instead of falling through to
        // Mach.
        if (cut >= 0)
            return (Number(field[(cut + 1)..]) ?? Number(field[..cut])) is { } knots
                ? new(knots, null)
                : null;
        if (Number(field) is { } plain)
            return new(plain, null);
        // Knots are tried before Mach, so ".78" reaches here only because Number needs a leading
        // digit.
        return Mach(field) is { } mach ? new(null, mach) : null;
    }

    /// <summary>".78" — the decimal point, then the digits.</summary>
    private static double? Mach(string text)
    {
        if (text.Length < 2 || text[0] != '.') return null;
        var i = 1;
        while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
        // Only the leading digit run is parsed: ".78_" reads as 0.78.
        return i <= 1 ? null
            : double.Parse(text[..i], CultureInfo.InvariantCulture);
    }

    private static int? Number(string text)
    {
        var i = 0;
        while (i < text.Length && char.IsAsciiDigit(text[i])) i++;
        // Leading digits only; a run too long for int throws from int.Parse.
        return i == 0 ? null : int.Parse(text[..i], CultureInfo.InvariantCulture);
    }
}
