namespace Obritec.Core.Sim;

/// <summary>
/// Immutable snapshot of everything the Boeing 737 panel needs to render that
/// the generic <see cref="SimStateSnapshot"/> doesn't expose: preset MCP windows
/// and per-panel armed/flight-director flags.
/// </summary>
public readonly record struct Boeing737Frame(
    // MCP speed window
    bool    SpeedWindowOpen,
    double  SpeedWindowKt,
    double  SpeedWindowMach,
    bool    SpeedWindowInMach,

    // MCP heading/altitude/V/S windows
    double  HeadingWindowDeg,
    double  AltitudeWindowFt,
    bool    VerticalSpeedWindowOpen,
    double  VerticalSpeedWindowFpm,

    // Mode flags
    bool    AutopilotOn,
    bool    AutothrottleArmed,
    bool    ApproachArmed,
    bool    LnavActive,
    bool    LnavArmed,
    bool    VnavActive,
    bool    VnavArmed,
    bool    FlchActive,
    bool    HeadingSelectActive,
    bool    HeadingHoldActive,
    bool    VsActive,
    bool    AltHoldActive,
    bool    LocActive,
    bool    LocArmed,
    bool    AtSpdActive,
    bool    AtThrActive,
    bool    AtN1Active,
    bool    TogaActive,

    // Speedbrake/flap/gear handles
    double  SpeedbrakeHandlePct,
    bool    SpeedbrakeArmed,
    int     FlapHandleIndex,
    bool    GearHandleDown,

    bool    BaroStandard,
    double  MinSpeedKt,

    // Path snapshot.
    bool    PathAvailable,
    double  PathAboveFt,
    double  TodDistanceM,
    double  CruiseAltFt,

    // Simulator-owned lock states.
    bool    SimAltitudeLock,
    bool    SimLevelChange,
    bool    SimGlideslopeHold,
    bool    SimHeadingLock,
    bool    SimNavLock,
    bool    SimApproachHold,

    // Raw VNAV mode/state integers.
    int     VnavState,
    int     VnavPathMode);
