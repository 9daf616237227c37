using System.Collections.Generic;
using System.Collections.Immutable;

namespace Obritec.Core.Pmdg;

/// <summary>
/// One RTE page of one CDU: which route and page it is, the route's ORIGIN, DEST, runway and
/// FLT NO, and its segments.
/// </summary>
/// <param name="RouteNumber">Which route this is.</param>
/// <param name="Page">Which page of the route these fields were read from.</param>
/// <param name="PageCount">How many RTE pages the route holds.</param>
/// <param name="IsModified">Whether the route is modified.</param>
/// <param name="Origin">The route's ORIGIN.</param>
/// <param name="Destination">The route's DEST.</param>
/// <param name="OriginRunway">The route's RWY.</param>
/// <param name="FlightNumber">The route's FLT NO.</param>
/// <param name="Segments">The route's segments.</param>
public sealed record RoutePage(int RouteNumber, int Page, int PageCount, bool IsModified, string Origin, string Destination,
    string OriginRunway, string FlightNumber, IReadOnlyList<RouteSegment> Segments);
