/*
 * Defines the 737 snapshot layout as one ordered list whose positions are the payload slots, and
 * computes the expected byte size from that list instead of storing it separately.
 */
namespace Obritec.Core.Sim;

/// <summary>
/// The Microsoft 737 snapshot schema (44 doubles = 352 bytes) — the 737 parallel of
/// <see cref="AircraftSimVars"/>. Each entry is a simulator variable name and its unit,
/// in payload order.
/// </summary>
public static class Boeing737SimVars
{
    /// <summary>
    /// The size is recomputed from Set on each read, so adding or removing an entry changes it too;
    /// the 44 entries here give 44 × 8 = 352 bytes, one 8-byte double per variable.
    /// </summary>
    public static int PayloadSize => Set.Count * 8;

    /// <summary>
    /// Order is the contract, because an entry's zero-based index is its slot at byte offset
    /// index*8. FLAPS HANDLE INDEX is at index 28, so it is read from bytes 224 to 231. Inserting
    /// an entry mid-list shifts every later slot. Entries with unit Bool still take a full double
    /// slot.
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string Unit)> Set =
    [
        ("L:XMLVAR_SpeedIsManuallySet", "Bool"),
        ("AUTOPILOT AIRSPEED HOLD VAR:1", "knots"),
        ("AUTOPILOT MACH HOLD VAR:1", "number"),
        ("L:1:XMLVAR_AirSpeedIsInMach", "Bool"),
        ("AUTOPILOT HEADING LOCK DIR:1", "degrees"),
        ("AUTOPILOT ALTITUDE LOCK VAR:3", "feet"),
        ("AUTOPILOT VERTICAL HOLD", "Bool"),
        ("AUTOPILOT VERTICAL HOLD VAR:1", "feet per minute"),
        ("AUTOPILOT MASTER", "Bool"),
        ("L:AS01B_AUTO_THROTTLE_ARM_STATE", "Bool"),
        ("L:AP_APR_ARMED", "Bool"),
        ("L:AP_LNAV_ACTIVE", "Bool"),
        ("L:AP_LNAV_ARMED", "Bool"),
        ("L:AP_VNAV_ACTIVE", "Bool"),
        ("L:AP_VNAV_ARMED", "Bool"),
        ("L:AP_FLCH_ACTIVE", "Bool"),
        ("L:AP_HEADING_SELECT_ACTIVE", "Bool"),
        ("L:AP_HEADING_LOCK_ACTIVE", "Bool"),
        ("L:AP_VS_ACTIVE", "Bool"),
        ("L:AP_ALT_HOLD_ACTIVE", "Bool"),
        ("L:AP_LOC_ACTIVE", "Bool"),
        ("L:AP_LOC_ARMED", "Bool"),
        ("L:AP_SPD_ACTIVE", "Bool"),
        ("L:AP_THR_ACTIVE", "Bool"),
        ("L:N1_ACTIVE", "Bool"),
        ("L:WT_TOGA_ACTIVE", "Bool"),
        ("SPOILERS HANDLE POSITION", "percent"),
        ("SPOILERS ARMED", "Bool"),
        ("FLAPS HANDLE INDEX", "number"),
        ("GEAR HANDLE POSITION", "Bool"),
        ("L:XMLVAR_Baro1_ForcedToSTD", "Bool"),
        ("L:WTB38M_MINSPEED", "knots"),
        ("L:WTAP_VNav_Path_Available", "Bool"),
        ("L:WTAP_VNav_Vertical_Deviation", "feet"),
        ("L:WTAP_VNav_Distance_To_TOD", "meters"),
        ("L:WT_AUTO_PERF_INIT_CRZ_ALT", "feet"),
        ("AUTOPILOT ALTITUDE LOCK", "Bool"),
        ("AUTOPILOT FLIGHT LEVEL CHANGE", "Bool"),
        ("AUTOPILOT GLIDESLOPE HOLD", "Bool"),
        ("AUTOPILOT HEADING LOCK", "Bool"),
        ("AUTOPILOT NAV1 LOCK", "Bool"),
        ("AUTOPILOT APPROACH HOLD", "Bool"),
        ("L:WTAP_VNav_State", "number"),
        ("L:WTAP_VNav_Path_Mode", "number"),
    ];
}
