using System.Collections.Generic;
using Obritec.Core.Pfd;

namespace Obritec.Core.Sim;

/// <summary>
/// Turns a decoded Boeing 737 frame (<see cref="Boeing737Decoder"/>) into
/// panel state: the MCP, the FMA rows, the descent rows and the flap and
/// speed-brake labels. The matching commands live in
/// <see cref="Boeing737Commands"/>.
/// </summary>
public static class Boeing737Reader
{
    /// <summary>Flap detent labels, indexed by the flap handle position.</summary>
    public static readonly IReadOnlyList<int> FlapLabels = [0, 1, 2, 5, 10, 15, 25, 30, 40];

    /// <summary>
    /// Windows and modes → the <see cref="McpState"/> the panel renders.
    /// The speed window shows its own unit — Mach or knots.
    /// </summary>
    public static McpState Mcp(Boeing737Frame b)
    {
        // The open window's own unit.
        double window =
            b.SpeedWindowInMach ? b.SpeedWindowMach
                                : b.SpeedWindowKt;
        // A closed speed window yields no speed, and the panel is told to blank it.
        double? spd = b.SpeedWindowOpen
            ? window
            : null;
        // Heading and altitude round to whole units, halves to even: 270.5 gives 270 and 271.5
        // gives 272.
        int heading = (int)Math.Round(b.HeadingWindowDeg);
        int alt = (int)Math.Round(b.AltitudeWindowFt);
        int? verticalSpeed = b.VerticalSpeedWindowOpen
            ? (int)Math.Round(b.VerticalSpeedWindowFpm)
            : null;
        // Armed and active modes both light a lamp; the fourth lamp is always off.
        var lamps = new McpLamps(
            b.LnavActive || b.LnavArmed,
            b.VnavActive || b.VnavArmed,
            b.FlchActive,
            false,
            b.VsActive,
            b.AltHoldActive,
            b.LocActive || b.LocArmed);
        // Each field keeps its own sample value; only the speed window falls back when closed.
        return new McpState(
            b.AutopilotOn, b.AutothrottleArmed, b.ApproachArmed,
            spd, heading, alt,
            verticalSpeed, window,
            // Blank speed window while it is closed.
            !b.SpeedWindowOpen, lamps);
    }

    /// <summary>
    /// Engaged and armed modes → the FMA rows: the selected row
    /// (thrust, lateral, vertical) and the armed row.
    /// </summary>
    public static (Fma Selected, Fma Armed) Fma(Boeing737Frame b)
    {
        // With the autothrottle not armed there is no thrust mode at all; SPD wins over GA, GA
        // over N1.
        string? thrust = !b.AutothrottleArmed ? null :
            b.AtSpdActive ? (b.SpeedWindowOpen ? "MCP SPD" : "FMC SPD") :
            b.TogaActive ? "GA" :
            b.AtN1Active ? "N1" : "ARM";
        // Heading select lights from either the aircraft's own flag or the simulator's heading
        // lock.
        bool headingSelect = b.HeadingSelectActive || b.SimHeadingLock;
        // LNAV counts as engaged while armed only when the simulator is actually tracking nav or
        // approach and no localizer or heading select holds lateral.
        bool lnavEngaged = b.LnavActive
            || (b.LnavArmed && !b.LocActive && (b.SimNavLock || (b.SimApproachHold && !headingSelect)));
        // Localizer shows as engaged once approach is armed under autopilot, unless any other
        // lateral mode already owns the row.
        bool loc = b.LocActive
            || (b.ApproachArmed && b.AutopilotOn && !b.SimApproachHold && !headingSelect
                && !lnavEngaged);
        // Row priority: localizer, then heading select, then LNAV.
        string? roll = loc ? "VOR/LOC" : headingSelect ? "HDG SEL" : lnavEngaged ? "LNAV" : null;

        // Only VNAV state 2 counts as engaged; path mode 2 selects VNAV PTH.
        bool vnavEngaged = b.VnavState == 2;
        string? pitch =
            b.TogaActive ? "TO/GA" :
            vnavEngaged ? (b.VnavPathMode == 2 ? "VNAV PTH" :
                           b.SimAltitudeLock ? "VNAV ALT" : "VNAV SPD") :
            b.AltHoldActive || b.SimAltitudeLock ? "ALT HOLD" :
            b.VsActive || b.VerticalSpeedWindowOpen ? "V/S" :
            b.FlchActive || b.SimLevelChange ? "MCP SPD" :
            b.SimGlideslopeHold ? "G/S" : null;

        // Armed modes appear only while they are not already shown as engaged.
        bool armedLoc = (b.LocArmed || b.ApproachArmed) && !loc;
        bool armedLnav = b.LnavArmed && !lnavEngaged;
        string? armedRoll = armedLoc
            ? (armedLnav ? "LNAV VOR/LOC" : "VOR/LOC")
            : armedLnav ? "LNAV" : null;

        // With approach armed, G/S goes in the armed row unless glideslope is already engaged.
        string? armedPitch = b.ApproachArmed && pitch != "G/S" ? "G/S" :
                             b.VnavArmed && !vnavEngaged ? "VNAV" : null;

        return (
            new Fma(thrust, roll, pitch),
            new Fma(null, armedRoll, armedPitch));
    }

    /// <summary>
    /// Descent console rows (Boeing shape): path deviation, TOD, speed target.
    /// </summary>
    public static Boeing737Descent Descent(Boeing737Frame b)
    {
        // Deviation is the negated height above path, so 120 ft above shows -120.
        int? dev = !b.PathAvailable ? null : (int)Math.Round(-b.PathAboveFt);
        // A negative distance means no TOD; metres convert at 1852 per nautical mile, so 9260 m
        // shows 5.0.
        double? tod = b.TodDistanceM < 0
            ? null
            : Math.Round(b.TodDistanceM / 1852.0, 1);
        // Knots and Mach are exclusive: only the one matching the window's unit is shown, and zero
        // or less shows blank.
        int? speed = b.SpeedWindowInMach || b.SpeedWindowKt <= 0
            ? null
            : (int)Math.Round(b.SpeedWindowKt);
        double? mach = b.SpeedWindowInMach && b.SpeedWindowMach > 0
            ? Math.Round(b.SpeedWindowMach, 3)
            : null;
        // Cruise altitude needs a path and a positive value.
        int? cruise = !b.PathAvailable || b.CruiseAltFt <= 0
            ? null
            : (int)Math.Round(b.CruiseAltFt);
        return new Boeing737Descent(dev, tod, speed, mach, cruise);
    }

    /// <summary>
    /// Flap handle detent → its flap label, or null when the sample is off
    /// the table.
    /// </summary>
    public static int? FlapLabel(Boeing737Frame b)
    {
        int i = b.FlapHandleIndex;
        // An index off the nine-entry table gives null instead of throwing.
        return i < 0 || i >= FlapLabels.Count ? null : FlapLabels[i];
    }

    /// <summary>
    /// The detent the speed-brake lever stands at — DOWN or ARM, HALF, UP —
    /// or null between detents.
    /// </summary>
    public static string? SpeedbrakeDetent(Boeing737Frame b)
    {
        double h = b.SpeedbrakeHandlePct;
        // Each detent allows half a percent either side: DOWN at up to 0.5, HALF at 49.5 to 50.5,
        // UP from 99.5.
        return
            h <= 0.5 ? (b.SpeedbrakeArmed ? "ARM" : "DOWN") :
            h is >= 49.5 and <= 50.5 ? "HALF" :
            h >= 99.5 ? "UP" : null;
    }
}
