namespace Obritec.Core.Pmdg;

/// <summary>
/// Holds the last deviation reading and when it was taken.
/// </summary>
public sealed class DeviationHold
{
    /// <summary>
    /// Null means no reading is held.
    /// </summary>
    private int? _held;
    private DateTime _heldAt;
}
