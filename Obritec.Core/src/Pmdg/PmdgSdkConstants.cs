/*
 * Holds the PMDG 777X SDK wire constants: the names of the data, control and three CDU
 * shared-memory areas, their structure sizes, the CDU screen grid and cell flag bits, and the
 * event ids that can be sent. CduKeyEvent is the only computed member. It builds a CDU key's event
 * id from the shared third-party base, the key id and a per-unit offset taken from a private table
 * indexed by unit.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Obritec.Core.Pmdg;

/// <summary>
/// Wire constants for the PMDG 777X SDK shared memory protocol, after <c>PMDG_777X_SDK.h</c>.
/// </summary>
public static class PmdgSdkConstants
{
    public const string DataAreaName = "PMDG_777X_Data";
    public const string ControlAreaName = "PMDG_777X_Control";
    public const string Cdu0AreaName = "PMDG_777X_CDU_0";
    public const string Cdu1AreaName = "PMDG_777X_CDU_1";
    public const string Cdu2AreaName = "PMDG_777X_CDU_2";

    /// <summary>One shared-memory area per CDU keyboard, named <c>PMDG_777X_CDU_N</c>.</summary>
    public static readonly IReadOnlyList<string> CduAreaNames = [Cdu0AreaName, Cdu1AreaName, Cdu2AreaName];

    // Key ids are unit-prefixed on the wire: CDU n's key k is event ThirdPartyEventIdMin + k + the
    // unit's offset — only the family base is shared.
    private static readonly int[] CduUnitOffsets = [0, 73, 325];

    /// <summary>
    /// The unit must be 0, 1 or 2, since it indexes the three-entry offset table; any other value
    /// throws IndexOutOfRangeException. For example, unit 1 with CduKeyExec gives 0x11000 + 349 +
    /// 73 = 0x111A6. Because the arithmetic is int before the cast, a negative key can wrap to a
    /// large uint rather than fail.
    /// </summary>
    public static uint CduKeyEvent(int unit, int key) => (uint)(ThirdPartyEventIdMin + key + CduUnitOffsets[unit]);

    /// <summary>
    /// These key ids are ints without the event base, unlike the EVT_ constants below. CduKeyEvent
    /// adds the base and the unit's offset to such a key.
    /// </summary>
    public const int CduKeyRte = 341;
    public const int CduKeyVnav = 344;
    public const int CduKeyLegs = 346;
    public const int CduKeyProg = 348;
    public const int CduKeyExec = 349;
    public const int CduKeyMenu = 350;
    public const int CduKeyPrevPage = 352;
    public const int CduKeyNextPage = 353;

    /// <summary>
    /// The three areas have fixed structure sizes, so a read or write covers one whole structure of
    /// the given length.
    /// </summary>
    public const int DataStructSize = 684;
    public const int CduScreenStructSize = 1009;
    public const int ControlStructSize = 8;

    /// <summary>
    /// The screen grid is 24 columns by 14 rows, which gives 336 cells.
    /// </summary>
    public const int CduColumns = 24;
    public const int CduRows = 14;

    /// <summary>Cell flag bits.</summary>
    public const byte CduFlagSmallFont = 0x01;
    /// <summary>
    /// Each flag is a separate bit, tested with a bitwise AND, so one cell can carry several of
    /// them; a flags byte of 0x03 means small font and reverse video.
    /// </summary>
    public const byte CduFlagReverse = 0x02;
    public const byte CduFlagUnused = 0x04;

    public const byte AircraftModel200Er = 2;

    /// <summary>
    /// Every EVT_ constant below is an absolute event id at or above this base, while CDU keys are
    /// offset from it by CduKeyEvent.
    /// </summary>
    public const uint ThirdPartyEventIdMin = 0x11000u;

    // 200ER subset of the event table (PMDG_777X_SDK.h). Only include what we actually press.
    public const uint EVT_MCP_IAS_SET = 0x148A6u;
    public const uint EVT_MCP_MACH_SET = 0x148A7u;
    public const uint EVT_MCP_HDGTRK_SET = 0x148A8u;
    public const uint EVT_MCP_ALT_SET = 0x148A9u;
    public const uint EVT_MCP_VS_SET = 0x148AAu;

    public const uint EVT_MCP_SPEED_PUSH_SWITCH = 0x11834u;
    public const uint EVT_MCP_ALTITUDE_PUSH_SWITCH = 0x118CBu;
    public const uint EVT_MCP_HEADING_PUSH_SWITCH = 0x110DAu;
    public const uint EVT_MCP_VS_SWITCH = 0x110DFu;
    public const uint EVT_MCP_VS_FPA_SWITCH = 0x110DCu;
    public const uint EVT_MCP_APP_SWITCH = 0x110E4u;
    public const uint EVT_MCP_AP_L_SWITCH = 0x110CBu;
    public const uint EVT_MCP_AP_R_SWITCH = 0x110E5u;
    public const uint EVT_MCP_DISENGAGE_BAR = 0x110D6u;
    public const uint EVT_MCP_AT_ARM_SWITCH_L = 0x110CCu;
    public const uint EVT_MCP_AT_ARM_SWITCH_R = 0x110CDu;
    public const uint EVT_MCP_LNAV_SWITCH = 0x110D3u;
    public const uint EVT_MCP_VNAV_SWITCH = 0x110D4u;
    public const uint EVT_MCP_LVL_CHG_SWITCH = 0x110D5u;
    public const uint EVT_MCP_HDG_HOLD_SWITCH = 0x110DBu;
    public const uint EVT_MCP_ALT_HOLD_SWITCH = 0x110E2u;
    public const uint EVT_MCP_LOC_SWITCH = 0x110E3u;

    public const uint EVT_CONTROL_STAND_FLAPS_LEVER_0 = 0x123CFu;
    public const uint EVT_CONTROL_STAND_FLAPS_LEVER_1 = 0x123D0u;
    public const uint EVT_CONTROL_STAND_FLAPS_LEVER_5 = 0x123D1u;
    public const uint EVT_CONTROL_STAND_FLAPS_LEVER_15 = 0x123D2u;
    public const uint EVT_CONTROL_STAND_FLAPS_LEVER_20 = 0x123D3u;
    public const uint EVT_CONTROL_STAND_FLAPS_LEVER_25 = 0x123D4u;
    public const uint EVT_CONTROL_STAND_FLAPS_LEVER_30 = 0x123D5u;
    public const uint EVT_CONTROL_STAND_SPEED_BRAKE_LEVER_DOWN = 0x12375u;
    public const uint EVT_CONTROL_STAND_SPEED_BRAKE_LEVER_ARM = 0x12376u;
    public const uint EVT_CONTROL_STAND_SPEED_BRAKE_LEVER_UP = 0x12377u;
    public const uint EVT_CONTROL_STAND_SPEED_BRAKE_LEVER_50 = 0x12378u;

    public const uint EVT_GEAR_LEVER = 0x11127u;
    public const uint EVT_EFIS_CPT_MINIMUMS_RADIO_BARO = 0x110B5u;
    public const uint EVT_EFIS_CPT_MINIMUMS = 0x110B6u;
    public const uint EVT_EFIS_CPT_BARO = 0x110BFu;
    public const uint EVT_EFIS_CPT_BARO_STD = 0x110C0u;

    public const uint EVT_ABS_AUTOBRAKE_SELECTOR = 0x11124u;

    public const uint EVT_OH_LIGHTS_LANDING_L = 0x11016u;
    public const uint EVT_OH_LIGHTS_LANDING_NOSE = 0x11017u;
    public const uint EVT_OH_LIGHTS_LANDING_R = 0x11018u;
    public const uint EVT_OH_LIGHTS_BEACON = 0x11072u;
    public const uint EVT_OH_LIGHTS_TAXI = 0x11079u;
    public const uint EVT_OH_LIGHTS_STROBE = 0x1107Au;

    /// <summary>
    /// Each mouse flag is a single distinct bit, so flags can be combined with a bitwise OR without
    /// overlapping.
    /// </summary>
    public const uint MOUSE_FLAG_LEFTSINGLE = 0x20000000u;
    public const uint MOUSE_FLAG_RIGHTSINGLE = 0x80000000u;
    public const uint MOUSE_FLAG_WHEEL_UP = 0x4000u;
    public const uint MOUSE_FLAG_WHEEL_DOWN = 0x2000u;
}
