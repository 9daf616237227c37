namespace Obritec.Core.Nav;

/// <summary>One approach as the simulator's database carries it.</summary>
public sealed record Approach(
    int Type,
    char Suffix,
    int RunwayNumber,
    int RunwayDesignator,
    string FinalApproachFix,
    IReadOnlyList<string> InitialApproachFixes);
