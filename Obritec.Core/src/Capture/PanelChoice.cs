using System.Text.Json.Nodes;

namespace Obritec.Core.Capture;

/// <summary>Where a gauge was found and whether it is drawn, or why it is not.</summary>
public sealed record Panel(int PageId, int X, int Y, int Width, int Height, int PageWidth, int PageHeight, double Ratio);

/// <summary>
/// The answer to "find this gauge and tell me if it has drawn".
/// One panel and a drawn reading is the only shape of answer that is not null.
/// </summary>
public sealed record Look(Panel? Panel, string? Refused, string? Note = null, LookKind Kind = LookKind.Unasked)
{
    public static Look Found(Panel panel, string? note = null) => new(panel, null, note, LookKind.Drawn);
    public static Look No(string why, LookKind kind = LookKind.Unasked) => new(null, why, null, kind);
}

/// <summary>
/// Picks one answer out of an instrument being on more than one page. An instrument is not unique to one page, so
/// "the page the instrument is on" is not one page.
///
/// The largest copy is taken, so that a small copy of an instrument is not the one that is grabbed while a full-size
/// one is also drawn; equal areas go to the lowest page.
/// </summary>
public static class PanelChoice
{
    public static Look Choose(string gauge, IReadOnlyList<(int Page, JsonNode Answer)> hits, string? trouble)
    {
        // With no hits, a search that reached every page means the gauge is absent; one that did
        // not may have missed it, so it stays Unasked.
        if (hits.Count == 0)
        {
            return trouble is null
                ? Look.No($"no instrument called {gauge} on any cockpit page", LookKind.Absent)
                : Look.No($"could not ask every page: {trouble}");
        }

        // Sorting by area then page makes the pick repeatable: two 200x100 copies on pages 3 and 1
        // give page 1.
        var best = hits.Select(h => (h.Page, h.Answer, Area: Area(h.Answer)))
                       .OrderByDescending(h => h.Area).ThenBy(h => h.Page).First();

        // The note is only for a gauge on several pages, so a caller can see which copy was
        // chosen.
        string? note = hits.Count > 1
            ? $"{gauge} is on {hits.Count} pages ({string.Join(", ", hits.Select(h => h.Page))}); taking page {best.Page}, the largest"
            : null;

        return Measure(gauge, best.Page, best.Answer, note);
    }

    /// <summary>
    /// Each side is cut to a whole number before multiplying, in long so that large sizes cannot
    /// overflow; a missing side counts as zero.
    /// </summary>
    private static long Area(JsonNode answer) =>
        (long)(answer["w"]?.GetValue<double>() ?? 0) * (long)(answer["h"]?.GetValue<double>() ?? 0);

    private static Look Measure(string gauge, int pageId, JsonNode answer, string? note)
    {
        int Number(string name) => (int)(answer[name]?.GetValue<double>() ?? 0);
        double ratio = answer["ratio"]?.GetValue<double>() ?? 0;

        var panel = new Panel(pageId, Number("x"), Number("y"), Number("w"), Number("h"), Number("pw"), Number("ph"), ratio);

        // Zero or missing sizes, on the gauge or its page, mean it has not laid out yet; that is
        // Blank, not Absent.
        if (panel.Width <= 0 || panel.Height <= 0 || panel.PageWidth <= 0 || panel.PageHeight <= 0)
        {
            return Look.No($"{gauge} measures {panel.Width}x{panel.Height} on a {panel.PageWidth}x{panel.PageHeight} page, so it is not drawn yet",
                           LookKind.Blank);
        }

        // The gauge has drawn, so the kind stays Drawn even though no panel is returned; sizes are
        // in page units that only match pixels at ratio 1.
        if (ratio != 1)
            return Look.No($"the page reports a device pixel ratio of {ratio}, and this only handles 1", LookKind.Drawn);

        return Look.Found(panel, note);
    }
}

/// <summary>How a panel search ended, so a caller can say something more precise than "not on screen".</summary>
public enum LookKind
{
    /// <summary>The pages were not all asked.</summary>
    Unasked,
    /// <summary>No gauge with that name is on any page.</summary>
    Absent,
    /// <summary>The gauge is named on the page but has no size yet.</summary>
    Blank,
    /// <summary>The gauge has drawn.</summary>
    Drawn,
}
