namespace Obritec.Core.Pmdg;

/// <summary>
/// Converts the transition levels the 737 provider publishes into feet.
/// A value below 1000 is in hundreds of feet; anything larger is already in feet.
/// </summary>
public static class Transitions
{
    /// <returns>
    /// The altitude in feet, or null when the provider reports zero.
    /// </returns>
    public static int? Feet(ushort raw) => raw switch
    {
        0 => null,
        < 1000 => raw * 100,
        _ => raw
    };
}
