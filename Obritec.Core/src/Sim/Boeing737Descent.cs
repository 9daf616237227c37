namespace Obritec.Core.Sim;

/// <summary>
/// Descent console rows for the Boeing 737: path deviation, distance to
/// top of descent, speed target and cruise altitude.
/// </summary>
public readonly record struct Boeing737Descent(
    int? DeviationFt,
    double? TodNm,
    int? TargetKnots,
    double? TargetMach,
    int? CruiseAltFt);
