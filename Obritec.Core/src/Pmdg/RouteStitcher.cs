using System.Collections.Generic;
using System.Linq;

namespace Obritec.Core.Pmdg;

/// <summary>The whole route: every leg of every page of one active route,
/// end-of-route pads stripped.</summary>
public sealed record SweptRoute(
    int RouteNumber, int PageCount, IReadOnlyList<CduLeg> Legs);

/// <summary>Stitches a swept route's pages together, or declines —
/// whatever it cannot prove whole is unknown.</summary>
public static class RouteStitcher
{
    /// <param name="pages">One sweep's pages, in any order.</param>
    /// <returns>The route, or null where the pages cannot even be stitched:
    /// a missing page, pages disagreeing on how many there are, or an
    /// edit in progress.</returns>
    public static SweptRoute? Stitch(IEnumerable<LegsPage> pages)
    {
        var byNumber = new SortedDictionary<int, LegsPage>();
        foreach (LegsPage page in pages)
        {
            // One page in MOD state means an edit is in progress, so the whole sweep is declined.
            if (page.IsModified) return null;
            // A repeated page number keeps the last page seen.
            byNumber[page.Page] = page;
        }
        if (byNumber.Count == 0) return null;

        LegsPage first = byNumber.Values.First();
        int count = first.PageCount;
        // The keys are sorted and distinct. A count match plus first key 1 and last key count
        // proves pages 1 through count are all present, e.g. {1,2,3} for count 3.
        if (byNumber.Count != count || byNumber.Keys.First() != 1 ||
            byNumber.Keys.Last() != count ||
            byNumber.Values.Any(p => p.PageCount != count || p.RouteNumber != first.RouteNumber)) return null;

        var legs = byNumber.Values.SelectMany(page => page.Legs)
            .Where(leg => !IsEndOfRoute(leg.Ident)).ToList();
        return new SweptRoute(first.RouteNumber, count, legs);
    }

    /// <summary>
    /// Only all-dash idents are pads; an empty ident is kept.
    /// </summary>
    private static bool IsEndOfRoute(string ident) => ident.Length > 0 && ident.All(c => c == '-');
}
