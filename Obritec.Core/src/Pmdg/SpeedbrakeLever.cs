namespace Obritec.Core.Pmdg;

/// <summary>Reads the raw 0-100 speedbrake position.</summary>
public static class SpeedbrakeLever
{
    /// <summary>
    /// The stopping points as the handle writes them down, or null for anywhere
    /// between them.
    /// </summary>
    public static string? Detent(byte? value) => value switch
    {
        0 => "DOWN",
        50 => "ARM",
        75 => "HALF",
        100 => "FULL",
        _ => null,
    };
}
