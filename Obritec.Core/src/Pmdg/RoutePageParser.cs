/*
 * Turns a powered CDU screen's text rows into a RoutePage, returning null when the screen is off
 * or the title row does not parse. If row 1 mentions ORIGIN, rows 2 and 4 are each cut at a fixed
 * column into origin and destination, then cruise altitude and cost index. Otherwise rows 2 to 10
 * are each split at their last double blank into a segment pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obritec.Core.Pmdg;

/// <summary>Parses a CDU <c>RTE</c> page.</summary>
public static class RoutePageParser
{
    public static RoutePage? Parse(CduScreenModel screen)
    {
        if (!screen.Powered || (ParseTitle(screen.RowText(0)) is not
            { } title)) return null;
        var (modified, routeNumber, page, pageCount) = title;

        string row1 = screen.RowText(1);
        var segments = new List<RouteSegment>();
        string? origin = null, dest = null;
        string? cruiseAlt = null;
        string? costIndex = null;
        if (row1.Contains("ORIGIN", StringComparison.Ordinal))
        {
            (origin, dest) = Split(screen.RowText(2));
            (cruiseAlt, costIndex) = Split(screen.RowText(4));
        }
        else
        {
            foreach (int row in ValueRows)
            {
                var (left, right) = SplitAtGap(screen.RowText(row));
                // Rows missing either half, or whose right half is made only of box characters,
                // add no segment.
                if (left is not null && right is not null && !right.All(c => c == '□'))
                    segments.Add(new RouteSegment(left, right));
            }
        }
        return new RoutePage(routeNumber, page, pageCount, modified,
            origin, dest, cruiseAlt, costIndex, segments);
    }

    /// <summary>The <c>RTE</c> page's own reading of which page is shown and
    /// how many pages the route has.</summary>
    public static (int Page, int PageCount)? Paging(CduScreenModel screen)
    {
        if (!screen.Powered || (ParseTitle(screen.RowText(0)) is not { } title)) return null;
        return (title.Page, title.PageCount);
    }

    // "ACT RTE 1     1/2": state, "RTE", route number, page/count.
    private static (bool Modified, int RouteNumber, int Page, int PageCount)?
        ParseTitle(string row)
    {
        string[] words = row.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 4 || words[1] != "RTE") return null;
        // Any first word other than ACT or MOD rejects the title; for example "MOD RTE 2 1/3"
        // yields (true, 2, 1, 3).
        bool? modified = words[0] switch { "ACT" => false, "MOD" => true, _ => null };
        string[] counts = words[3].Split('/');
        return modified is not null && int.TryParse(words[2], out int rteNum) &&
               counts.Length == 2 && int.TryParse(counts[0], out int page) &&
               int.TryParse(counts[1], out int count)
            ? (modified.Value, rteNum, page, count) : null;
    }

    /// <summary>
    /// The left cell is columns 0 to 11 and the right cell runs from column 12 to the end.
    /// </summary>
    private static (string? Left, string? Right) Split(string row) => (Value(row[..Midpoint]),
        Value(row[Midpoint..]));

    private static (string? Left, string? Right) SplitAtGap(string row)
    {
        // The last run of two blanks marks the pair boundary.
        int gap = row.TrimEnd().LastIndexOf("  ", StringComparison.Ordinal);
        return gap < 0 ? (Value(row), null) : (Value(row[..gap]), Value(row[gap..]));
    }

    private static string? Value(string cell)
    {
        string trimmed = cell.Trim();
        // Cells of only dashes read as empty, the same as blank cells.
        return trimmed.Length == 0 || trimmed.All(c => c == '-') ? null : trimmed;
    }

    private const int Midpoint = 12;
    private static readonly int[] ValueRows = [2, 4, 6, 8, 10];
}
