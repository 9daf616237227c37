namespace Obritec.Core.Pmdg;

/// <summary>
/// A control sent to the add-on: an event and its parameter, two unsigned dwords.
/// </summary>
public struct PmdgControl
{
    /// <summary>
    /// Field order and types set the layout the simulator reads, so neither may change.
    /// </summary>
    public uint Event;
    public uint Parameter;
}
