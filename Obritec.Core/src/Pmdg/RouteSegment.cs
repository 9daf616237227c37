namespace Obritec.Core.Pmdg;

/// <summary>
/// One segment of a route, as shown on the RTE pages: a transit via a named procedure or airway to a fix.
/// </summary>
/// <param name="Via">The name of what the segment goes via.</param>
/// <param name="To">The fix the segment ends at.</param>
public sealed record RouteSegment(string Via, string To);
