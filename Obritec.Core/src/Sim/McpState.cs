namespace Obritec.Core.Sim;

/// <summary>
/// One frame of the MCP, as it stands on the channel.
/// </summary>
/// <param name="SpdWindow">The speed actually showing.</param>
/// <param name="SpdBlank">Whether the speed window is blank.</param>
public readonly record struct McpState(
    bool ApOn,        // autopilot engaged
    bool AtArmed,     // autothrottle armed
    bool AppArmed,    // approach mode armed
    double? Spd,
    int Hdg,
    int Alt,
    int? VertSpeed,
    double SpdWindow = 0,
    bool SpdBlank = false,
    McpLamps Lamps = default);

/// <summary>
/// What is lit across the mode strip.
/// </summary>
public readonly record struct McpLamps(
    bool Lnav, bool Vnav, bool Flch, bool HdgHold, bool Vs, bool AltHold, bool Loc);
