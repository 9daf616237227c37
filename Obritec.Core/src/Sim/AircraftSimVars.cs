/*
 * Declares a fixed, ordered list of variable names paired with unit strings, and derives a byte
 * size from that list's length at one double per entry.
 */
namespace Obritec.Core.Sim;

public static class AircraftSimVars
{
    /// <summary>
    /// Each entry pairs a name with the unit string it is given in; suffixes such as ':1' and ':2'
    /// are part of the name strings as written. Adding or removing entries changes the count that
    /// PayloadSize is built from.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string Units)> Set =
    [
        ("INDICATED ALTITUDE", "feet"),
        ("PLANE ALT ABOVE GROUND", "feet"),
        ("AIRSPEED INDICATED", "knots"),
        ("AIRSPEED MACH", "mach"),
        ("VERTICAL SPEED", "feet per minute"),
        ("PLANE HEADING DEGREES MAGNETIC", "degrees"),
        ("SIM ON GROUND", "Bool"),
        ("TRAILING EDGE FLAPS LEFT ANGLE", "degrees"),
        ("LEADING EDGE FLAPS LEFT PERCENT", "percent"),
        ("SPOILERS LEFT POSITION", "percent"),
        ("GEAR TOTAL PCT EXTENDED", "percent"),
        ("KOHLSMAN SETTING MB:1", "millibars"),
        ("PLANE HEADING DEGREES TRUE", "degrees"),
        ("PLANE LATITUDE", "degrees"),
        ("PLANE LONGITUDE", "degrees"),
        ("PLANE ALTITUDE", "feet"),
        ("ABSOLUTE TIME", "seconds"),
        ("TURB ENG N1:1", "percent"),
        ("TURB ENG N1:2", "percent"),
        ("NAV ACTIVE FREQUENCY:1", "MHz"),
        ("NAV OBS:1", "degrees"),
        ("NAV HAS NAV:1", "Bool"),
        ("SPOILERS RIGHT POSITION", "percent"),
        ("GROUND VELOCITY", "knots"),
        ("AMBIENT WIND DIRECTION", "degrees"),
        ("AMBIENT WIND VELOCITY", "knots"),
        ("AMBIENT TEMPERATURE", "celsius"),
        ("TOTAL AIR TEMPERATURE", "celsius"),
        ("MAGVAR", "degrees"),
        ("ELEVATOR POSITION", "position"),
        ("YOKE Y POSITION WITH AP", "position"),
        ("ELEVATOR DEFLECTION", "radians"),
        ("PLANE PITCH DEGREES", "degrees"),
        ("PLANE BANK DEGREES", "degrees"),
        ("AILERON POSITION", "position"),
        ("AILERON LEFT DEFLECTION", "radians"),
        ("RUDDER POSITION", "position"),
        ("RUDDER DEFLECTION", "radians"),
        ("GENERAL ENG THROTTLE LEVER POSITION:1", "percent"),
        ("GENERAL ENG THROTTLE LEVER POSITION:2", "percent"),
    ];

    /// <summary>
    /// Counts eight bytes per entry whatever the units, so the Bool entries also take a full
    /// double. With the 40 entries above, this gives 40 × 8 = 320 bytes. It is recomputed on every
    /// read.
    /// </summary>
    public static int PayloadSize => Set.Count * sizeof(double);
}
