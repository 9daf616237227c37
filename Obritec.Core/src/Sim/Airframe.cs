namespace Obritec.Core.Sim;

/// <summary>
/// Recognizes which supported airframe is loaded, by aircraft title, and gives its stable id.
/// </summary>
public static class Airframe
{
    /// <summary>
    /// These ids are meant to stay fixed even if title matching changes.
    /// </summary>
    public const string Pmdg777Id = "pmdg-777-200er";
    public const string Microsoft737Id = "microsoft-737-max-8";

    /// <summary>The stable airframe id for a loaded aircraft title, or null when unsupported.</summary>
    public static string? Id(string title) =>
        title.Contains("777-200ER", StringComparison.OrdinalIgnoreCase) ? Pmdg777Id :
        title.Contains("737 Max 8", StringComparison.OrdinalIgnoreCase) ? Microsoft737Id :
        null;

    /// <summary>
    /// Id calls Contains on title, so a null title throws here.
    /// </summary>
    public static bool Supported(string title) => Id(title) is not null;
}
