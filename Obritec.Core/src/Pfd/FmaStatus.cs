namespace Obritec.Core.Pfd;

/// <summary>What each mode display reads: the thrust, roll and pitch modes, plus the words that
/// could not be read.</summary>
public sealed record Fma(string At, string Roll, string Pitch)
{
    /// <summary>
    /// Empty when every word on the display was matched, never null unless set so.
    /// </summary>
    public IReadOnlyList<string> Unreadable { get; init; } = [];
}

/// <summary>The vocabulary of the autopilot mode display, which is all the mode annunciators have
/// to choose from.</summary>
public static class FmaWords
{
    public const double AutothrottleEdge = 0.357;

    public const double RollEdge = 0.541;

    public static readonly string[] Autothrottle = ["THR REF", "THR", "SPD", "IDLE", "HOLD"];

    public static readonly string[] Roll =
        ["LNAV", "HDG SEL", "HDG HOLD", "TRK SEL", "TRK HOLD", "LOC", "FAC", "TO/GA", "ROLLOUT", "ATT"];

    public static readonly string[] Pitch =
        ["TO/GA", "VNAV SPD", "VNAV PTH", "VNAV ALT", "FLCH SPD", "V/S", "FPA", "ALT", "G/S", "G/P", "FLARE"];

    /// <summary>
    /// Armed words are shorter than the engaged ones; the pitch list has VNAV alone rather than its
    /// engaged variants.
    /// </summary>
    public static readonly string[] RollArmed = ["LNAV", "LOC", "FAC", "ROLLOUT"];

    public static readonly string[] PitchArmed = ["VNAV", "G/S", "G/P", "FLARE"];

    /// <summary>
    /// Duplicates are dropped because several words sit in more than one list, such as TO/GA in
    /// both roll and pitch and LOC in both roll and roll-armed.
    /// </summary>
    public static readonly string[] Everything =
        Autothrottle.Concat(Roll).Concat(Pitch).Concat(RollArmed).Concat(PitchArmed).Distinct().ToArray();
}
