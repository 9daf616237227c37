using System.Globalization;

namespace Obritec.Core.Pmdg;

/// <summary>
/// One ARINC 424 leg as the FMC's LEGS page shows it. Every field except
/// <see cref="Ident"/> and the flags may be null: a null means "FMC shows nothing", never "zero".
/// </summary>
public sealed record CduLeg(
    string Ident,
    int? CourseDeg,
    double? DistanceNm,
    int? SpeedKt,
    double? SpeedMach,
    int? AltitudeFt,
    string? AltitudeQualifier,
    int? AltitudeFt2,
    bool SpeedIsPrediction,
    bool AltitudeIsPrediction,
    string? CourseKind,
    bool PrecededByDiscontinuity);

/// <summary>The whole LEGS page: the title line, up to five waypoint rows.</summary>
public sealed record LegsPage(
    bool IsModified,
    int RouteNumber,
    int Page,
    int PageCount,
    IReadOnlyList<CduLeg> Legs);

/// <summary>
/// Reading the LEGS page out of a <see cref="Pmdg.CduScreenModel"/>.
/// </summary>
public static class LegsPageParser
{
    /// <summary>
    /// Each waypoint ident sits on an even row; the odd row above it carries that leg's course and
    /// distance.
    /// </summary>
    private static readonly int[] WaypointRows = [2, 4, 6, 8, 10];

    /// <summary>
    /// The ident occupies the first eight columns; the constraint is searched for only to the right
    /// of them.
    /// </summary>
    internal const int IdentWidth = 8;

    public static LegsPage? Parse(CduScreenModel screen)
    {
        if (!screen.Powered)
        {
            return null;
        }
        // Any page whose title does not parse as a LEGS title yields null, so other CDU pages are
        // never read as legs.
        var title = ParseTitle(screen.RowText(0));
        if (title is null)
        {
            return null;
        }
        var legs = new List<CduLeg>();
        foreach (var row in WaypointRows)
        {
            // Stop reading once past the last real leg.
            if (screen.RowText(row - 1).Contains("RNP/ACTUAL", StringComparison.Ordinal))
            {
                // Rows after this marker are not legs, so reading stops rather than skipping
                // ahead.
                break;
            }
            var leg = ParseLeg(screen, row);
            // Empty rows and rows of box characters are dropped, so a page can hold fewer than
            // five legs.
            if (leg is not null)
            {
                legs.Add(leg);
            }
        }
        return new LegsPage(title.Value.IsModified, title.Value.RouteNumber, title.Value.Page, title.Value.PageCount, legs);
    }

    /// <summary>The paging indicator alone (e.g. 1/2).</summary>
    public static (int Page, int PageCount)? Paging(CduScreenModel screen)
    {
        if (screen.Powered && ParseTitle(screen.RowText(0)) is { } title)
        {
            return (title.Page, title.PageCount);
        }
        return null;
    }

    /// <summary>"ACT RTE 1 LEGS 1/1" or "MOD RTE 2 LEGS 1/2".</summary>
    private static (bool IsModified, int RouteNumber, int Page, int PageCount)? ParseTitle(string row)
    {
        var parts = row.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Five tokens are needed: state, "RTE", route number, "LEGS" and the "page/count" pair.
        if (parts.Length < 5 || parts[1] != "RTE" || parts[3] != "LEGS")
        {
            return null;
        }
        // Any first word other than ACT or MOD rejects the whole title.
        var modified = parts[0] switch
        {
            "ACT" => false,
            "MOD" => true,
            _ => (bool?)null,
        };
        var paging = parts[4].Split('/');
        if (modified is null || !int.TryParse(parts[2], out var route) || paging.Length != 2 ||
            !int.TryParse(paging[0], out var page) || !int.TryParse(paging[1], out var pageCount))
        {
            return null;
        }
        return (modified.Value, route, page, pageCount);
    }

    /// <summary>
    /// A waypoint row: its ident, the course/distance line above it (unless that line is a
    /// discontinuity), and the speed/altitude constraint on the row itself.
    /// </summary>
    private static CduLeg? ParseLeg(CduScreenModel screen, int row)
    {
        // This slice throws if the row is shorter than eight characters.
        var ident = screen.RowText(row)[..IdentWidth].Trim();
        // A row made only of box characters is an entry prompt, not a waypoint.
        if (ident.Length == 0 || ident.All(c => c == '\u25A1'))
        {
            return null;
        }
        var above = screen.RowText(row - 1);
        var discontinuity = above.Contains("DISCONTINUITY", StringComparison.Ordinal);
        (int? Course, string? Kind, double? Distance) info = discontinuity ? (null, null, null) : ParseLegInfo(above);
        var constraint = ParseConstraint(screen, row);
        return new CduLeg(ident, info.Course, info.Distance, constraint.Speed, constraint.Mach, constraint.AltitudeFt, constraint.AltitudeQualifier, constraint.AltitudeFt2, constraint.SpeedIsPrediction, constraint.AltitudeIsPrediction, info.Kind, discontinuity);
    }

    /// <summary>"179°", "0.4NM", "179°(M)" : course, its kind, distance.</summary>
    private static (int? Course, string? Kind, double? Distance) ParseLegInfo(string row)
    {
        int? course = null;
        string? kind = null;
        double? distance = null;
        foreach (var token in row.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var degree = token.IndexOf('°');
            // degree > 0 demands at least one digit before the degree sign; whatever follows it,
            // such as "(M)", becomes the course kind.
            if (degree > 0 && int.TryParse(token[..degree], out var deg))
            {
                course = deg;
                var qualifier = token[(degree + 1)..];
                kind = qualifier.Length == 0 ? null : qualifier;
            }
            else if (token.EndsWith("NM", StringComparison.Ordinal) &&
                     double.TryParse(token[..^2], CultureInfo.InvariantCulture, out var nm))
            {
                distance = nm;
            }
        }
        return (course, kind, distance);
    }

    /// <summary>"250/10000A" or ".79/FL350" : every slot the constraint row can take.</summary>
    internal static (int? Speed, double? Mach, bool SpeedIsPrediction, int? AltitudeFt, string? AltitudeQualifier, int? AltitudeFt2, bool AltitudeIsPrediction) ParseConstraint(CduScreenModel screen, int row)
    {
        var text = screen.RowText(row);
        // The first slash right of the ident splits speed from altitude; with no slash, every slot
        // is empty.
        var slash = text.IndexOf('/', IdentWidth);
        if (slash < 0)
        {
            return (null, null, false, null, null, null, false);
        }
        var (speedText, speedFrom, speedTo) = Span(text, IdentWidth, slash);
        var (altitudeText, altitudeFrom, altitudeTo) = Span(text, slash + 1, text.Length);
        int? speed = null;
        double? mach = null;
        if (speedText.StartsWith('.'))
        {
            // A leading-dot Mach such as ".79" is prefixed with "0" so it parses as 0.79.
            if (double.TryParse("0" + speedText, CultureInfo.InvariantCulture, out var value))
            {
                mach = value;
            }
        }
        else if (int.TryParse(speedText, out var kt))
        {
            speed = kt;
        }
        var (altitude, qualifier, altitude2) = ParseAltitude(altitudeText);
        return (speed, mach,
            (speed.HasValue || mach.HasValue) && AnySmall(screen, row, speedFrom, speedTo),
            altitude, qualifier, altitude2,
            altitude.HasValue && AnySmall(screen, row, altitudeFrom, altitudeTo));
    }

    /// <summary>
    /// "9000", "9000A", "6000B", "100A090B". An "A"/"B" inside the
    /// value is a separator only when numbers sit on both sides: the FMC writes
    /// "AT OR ABOVE" as a trailing "A" while a window still reads "100A090B".
    /// </summary>
    private static (int? Altitude, string? Qualifier, int? Altitude2) ParseAltitude(string text)
    {
        var value = text.Trim();
        if (value.Length == 0)
        {
            return (null, null, null);
        }
        var separator = value.IndexOfAny(['A', 'B']);
        // Requiring characters on both sides keeps a trailing "A" in "9000A" from being read as a
        // window separator.
        if (separator > 0 && separator < value.Length - 1 &&
            !value.StartsWith("FL", StringComparison.Ordinal))
        {
            var lower = Feet(value[..separator]);
            // The final character is dropped as the window's closing qualifier, so "100A090B"
            // gives 100 and 090.
            var upper = Feet(value[(separator + 1)..^1]);
            if (lower is not null && upper is not null)
            {
                return (lower, "WINDOW", upper);
            }
        }
        // A window starting with FL has its separator searched past the FL prefix.
        if (value.StartsWith("FL", StringComparison.Ordinal))
        {
            // The search starts after "FL" so the prefix's letters are never taken as the
            // separator.
            var flSeparator = value.IndexOfAny(['A', 'B'], 2);
            if (flSeparator > 0 && flSeparator < value.Length - 1)
            {
                var lower = Feet(value[..flSeparator]);
                var upper = Feet(value[(flSeparator + 1)..^1]);
                if (lower is not null && upper is not null)
                {
                    return (lower, "WINDOW", upper);
                }
            }
        }
        string? qualifier = null;
        // Reached for plain values and for windows whose halves did not both parse.
        var last = value[^1];
        if (last is 'A' or 'B')
        {
            qualifier = value[^1] == 'A' ? "AT_OR_ABOVE" : "AT_OR_BELOW";
            value = value[..^1];
        }
        return (Feet(value), qualifier, null);
    }

    private static int? Feet(string value)
    {
        value = value.Trim();
        if (value.StartsWith("FL", StringComparison.Ordinal))
        {
            // Flight levels are hundreds of feet: "FL350" becomes 35000.
            return int.TryParse(value[2..], out var flight) ? flight * 100 : null;
        }
        return int.TryParse(value, out var feet) ? feet : null;
    }

    /// <summary>The cell's text between two columns with both blank margins trimmed off.</summary>
    private static (string Text, int From, int To) Span(string text, int from, int to)
    {
        // The returned From/To are the trimmed bounds, so the font check covers only the value's
        // own characters.
        while (from < to && text[from] == ' ')
        {
            from++;
        }
        while (to > from && text[to - 1] == ' ')
        {
            to--;
        }
        return (text[from..to], from, to);
    }

    private static bool AnySmall(CduScreenModel screen, int row, int from, int to)
    {
        for (var column = from; column < to; column++)
        {
            if (screen.IsSmallFont(row, column))
            {
                return true;
            }
        }
        return false;
    }
}
