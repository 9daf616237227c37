namespace Obritec.Core.Sim;

/// <summary>
/// View of the <c>SIMCONNECT_RECVID</c> discriminator. Numeric values mirror
/// <c>SimConnect.h</c> so the on-wire byte can be cast without a table.
/// </summary>
public enum DispatchKind : int
{
    Unknown = 0,
    Exception = 1,
    Open = 2,
    Quit = 3,
    Event = 4,
    /// <summary>
    /// Values are sparse; gaps are kinds not named here, so a cast can yield an unnamed value.
    /// </summary>
    EventFrame = 7,
    SimObjectData = 8,
    ClientData = 16,
    FacilityData = 28,
    FacilityDataEnd = 29,
    EnumerateInputEvents = 34,
}
