namespace Obritec.Core.Sim;

/// <summary>
/// The Boeing 737 commands: window selectors, MCP switches, flaps,
/// speed brake and the FMC CDU keys.
/// </summary>
public static class Boeing737Commands
{
    public const string SpeedWindow = "FCC_SPEED_SEL";
    public const string HeadingWindow = "FCC_HEADING_SEL";
    public const string AltitudeWindow = "FCC_ALTITUDE_SEL";
    public const string VerticalSpeedWindow = "FCC_VERTICAL_SPEED_SEL";
    public const string SpeedIntervention = "FCC_SPEED_INTERVENTION";
    public const string BaroStandard = "EFIS_BARO_STD_1";

    /// <summary>Null when <paramref name="name"/> is unknown.</summary>
    public static string? McpSwitch(string name) => name switch
    {
        "ap" => "FCC_CMD_1",
        "at" => "FCC_AUTOTHROTTLE",
        "lnav" => "FCC_LNAV",
        "vnav" => "FCC_VNAV",
        "flch" => "FCC_LVL_CHG",
        "altHold" => "FCC_ALT_HLD",
        "vs" => "FCC_VS",
        "loc" => "FCC_VOR_LOC",
        "app" => "FCC_APP",
        "altitudeWindow" => "FCC_ALTITUDE_INTERVENTION",
        "disengage" => "FCC_DISENGAGE",
        _ => null,
    };

    /// <summary>
    /// True for switches that are set by position rather than pressed.
    /// </summary>
    public static bool IsPositional(string name) => name == "at";

    /// <summary>
    /// Target flap label → the axis value to send, spread evenly over
    /// 0…16383 across the detents; null for an unknown label.
    /// </summary>
    public static uint? FlapsSet(int label)
    {
        // The axis spacing follows the reader's table, so both stay in step.
        var labels = Boeing737Reader.FlapLabels;
        for (int i = 0; i < labels.Count; i++)
            if (labels[i] == label)
                return (uint)Math.Round(i * 16383.0 / (labels.Count - 1));
        return null;
    }

    /// <summary>
    /// Detent → the event name/value pairs that drive it, or null when the
    /// detent is unknown.
    /// </summary>
    public static IReadOnlyList<(string Name, uint Value)>? Speedbrake(string detent) =>
        detent switch
        {
            "down" => new[] { ("SPOILERS_ARM_SET", 0u), ("SPOILERS_SET", 0u) },
            "arm" => new[] { ("SPOILERS_SET", 0u), ("SPOILERS_ARM_SET", 1u) },
            // HALF.
            "50" => new[] { ("SPOILERS_SET", 8192u) },
            _ => null,
        };

    /// <summary>
    /// FMC CDU key → its event name for unit 0 (captain) or 1 (first
    /// officer). Unbound keys return null.
    /// </summary>
    public static string? CduKey(int unit, int key)
    {
        // Only units 0 and 1 exist; the event name ends in unit+1.
        if (unit is < 0 or > 1) return null;
        // Keys 328-333 map to L1-L6, 334-339 to R1-R6, 354-362 to digits 1-9, and 366-391 to
        // letters A-Z.
        string? name = key switch
        {
            >= 328 and <= 333 => $"L{key - 327}",
            >= 334 and <= 339 => $"R{key - 333}",
            340 => "INIT", 341 => "RTE", 342 => "DEPARR", 344 => "VNAV",
            345 => "FIX", 346 => "LEGS", 347 => "HOLD", 348 => "PROG",
            349 => "EXEC", 350 => "MENU", 352 => "PREVPAGE", 353 => "NEXTPAGE",
            >= 354 and <= 362 => $"{key - 353}",
            363 => "DOT", 364 => "0", 365 => "PLUSMINUS",
            >= 366 and <= 391 => $"{(char)('A' + key - 366)}",
            3471 => "FMCCOM",
            392 => "SP", 393 => "DEL", 394 => "DIV", 395 => "CLR",
            _ => null,
        };
        return name is null ? null : $"FMC_EV_{name}_{unit + 1}";
    }
}
