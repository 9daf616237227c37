namespace Obritec.Core.Sim;

/// <summary>
/// Maps a control-surface trailing-edge angle in degrees to a flap detent index, letting a
/// spec match on the detent instead of a raw angle.
/// </summary>
public static class FlapDetents
{
    /// <summary>The 777-200ER's seven detents, index → TE deg.</summary>
    public static readonly IReadOnlyList<(int Index, double Deg)> Detents =
    [
        (0, 0.0), (1, 6.11), (5, 13.33), (15, 16.67), (20, 19.44), (25, 26.11), (30, 30.0),
    ];

    /// <summary>Trailing-edge tolerance for calling a detent, in degrees.</summary>
    public const double ToleranceDeg = 1.0;

    /// <summary>The detent index whose angle matches <paramref name="trailingEdgeDeg"/> within
    /// <see cref="ToleranceDeg"/>, or null when between detents/mid-transit.</summary>
    public static int? SurfaceDetent(double trailingEdgeDeg)
    {
        // Neighbouring angles are at least 2.77° apart (16.67 to 19.44), more than twice the 1°
        // tolerance, so at most one entry can match. For example, 17.2 matches only 16.67, detent 15.
        for (int i = 0; i < Detents.Count; i++)
            if (Math.Abs(trailingEdgeDeg - Detents[i].Deg) <= ToleranceDeg) return Detents[i].Index;
        // A value more than 1° from every entry gives null, as does NaN.
        return null;
    }
}
