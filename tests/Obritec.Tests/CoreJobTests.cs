/*
 * Runs each Obritec.Core job once through its public entry point on hand-built inputs: panel
 * choice, capture cropping, mode words, facility and CDU decoding, route and progress pages,
 * reread scheduling, PMDG and 737 readers and commands, settings storage and simulator message
 * parsing. The static helpers Gauge, ApproachPayload, LegsScreen, Progress, Boeing and Message
 * build those inputs. They are internal so that CoreRuleTests can import them with using static
 * and build its inputs the same way. Screens and samples come from the Inputs helpers. The
 * settings test works in its own temporary directory.
 */
using System.Buffers.Binary;
using System.Text.Json.Nodes;
using Obritec.Core.Capture;
using Obritec.Core.Nav;
using Obritec.Core.Pfd;
using Obritec.Core.Pmdg;
using Obritec.Core.Settings;
using Obritec.Core.Sim;

namespace Obritec.Tests;

/// <summary>One test for each Obritec.Core job, called as an application calls it.</summary>
public class CoreJobTests
{
    /// <summary>
    /// Every gauge sits at (10, 20) on an 800×600 page; only width, height and ratio vary, so the
    /// tests compare sizes and scaling alone.
    /// </summary>
    internal static JsonNode Gauge(double w, double h, double ratio = 1) =>
        JsonNode.Parse($"{{\"x\":10,\"y\":20,\"w\":{w},\"h\":{h},\"pw\":800,\"ph\":600,\"ratio\":{ratio}}}")!;

    [Fact]
    public void C1_takes_the_largest_copy_and_the_lowest_page_on_a_tie()
    {
        // Pages 3 and 1 carry equal 200×100 copies and page 2 a smaller 100×100 one. The largest
        // area wins and the tie goes to the lower page number, so page 1 is expected, with a note
        // saying so.
        var look = PanelChoice.Choose("adi", [(3, Gauge(200, 100)), (1, Gauge(200, 100)), (2, Gauge(100, 100))], null);
        Assert.Equal(LookKind.Drawn, look.Kind);
        Assert.Equal(new Panel(1, 10, 20, 200, 100, 800, 600, 1), look.Panel);
        Assert.Contains("taking page 1", look.Note);
    }

    [Fact]
    public void C2_crops_a_capture_and_writes_it_as_a_top_down_bitmap()
    {
        var image = Raster.Blank(4, 3);
        // In the 4-pixel-wide BGRA buffer, (2 * 4 + 2) * 4 is the pixel at x=2, y=2 and + 2 is its
        // third byte. After cropping from (1, 1) that pixel sits at (1, 1), and At reports it as
        // (0, 0, 200).
        image.Bgra[(2 * 4 + 2) * 4 + 2] = 200;
        var crop = image.Crop(1, 1, 2, 2);
        Assert.Equal((0, 0, 200), crop.At(1, 1));

        var bmp = crop.ToBmp();
        // The header takes 54 bytes and a 2×2 image at 4 bytes a pixel adds 16, so the size field
        // at byte 2 reads 70. Width at byte 18 is 2; height at byte 22 is -2, which in the BMP
        // format marks top-down rows; the bit count at byte 28 is 32.
        Assert.Equal("BM"u8.ToArray(), bmp[..2]);
        Assert.Equal(54 + 16, BinaryPrimitives.ReadInt32LittleEndian(bmp.AsSpan(2)));
        Assert.Equal((2, -2, 32), (BinaryPrimitives.ReadInt32LittleEndian(bmp.AsSpan(18)),
            BinaryPrimitives.ReadInt32LittleEndian(bmp.AsSpan(22)), (int)BinaryPrimitives.ReadInt16LittleEndian(bmp.AsSpan(28))));
        // Rows of 32-bit pixels never need padding, so the bytes after the header match the crop's
        // buffer exactly.
        Assert.Equal(crop.Bgra, bmp[54..]);
    }

    [Fact]
    public void C3_reads_the_engaged_and_armed_mode_words_off_a_panel()
    {
        var engaged = FmaDecoder.Read(Inputs.Panel(false, ("THR REF", 20), ("HDG SEL", 230), ("VNAV PTH", 420)));
        Assert.Equal(("THR REF", "HDG SEL", "VNAV PTH"), (engaged.At, engaged.Roll, engaged.Pitch));
        Assert.Empty(engaged.Unreadable);

        var armed = FmaDecoder.ReadArmed(Inputs.Panel(true, ("LOC", 250), ("G/S", 430)));
        // The armed reading was given no thrust word, so At stays null while roll and pitch carry
        // LOC and G/S.
        Assert.Equal(((string?)null, "LOC", "G/S"), (armed.At, armed.Roll, armed.Pitch));
    }

    /// <summary>
    /// Lays out 24 bytes: type, suffix as a 32-bit code, runway number and designator as ints at 0,
    /// 4, 8 and 12, in the machine's byte order. The final approach fix follows as ASCII at 16,
    /// padded with spaces to 8 bytes. A fix longer than 8 characters would run past byte 23, and
    /// CopyTo throws.
    /// </summary>
    internal static byte[] ApproachPayload(int type, char suffix, int runway, int designator, string finalFix)
    {
        var payload = new byte[24];
        BitConverter.GetBytes(type).CopyTo(payload, 0);
        BitConverter.GetBytes((int)suffix).CopyTo(payload, 4);
        BitConverter.GetBytes(runway).CopyTo(payload, 8);
        BitConverter.GetBytes(designator).CopyTo(payload, 12);
        System.Text.Encoding.ASCII.GetBytes(finalFix.PadRight(8)).CopyTo(payload, 16);
        return payload;
    }

    [Fact]
    public void C4_pairs_each_approach_with_its_transitions()
    {
        // The records are interleaved. The kind-6 records whose second number is 10 belong to the
        // approach whose third number is 10, and the one with 20 to the approach with 20, whatever
        // their place in the list.
        var catalog = ApproachCatalog.Decode("EGLL", [
            new FacilityRecord(6, 10, 11, "BIG\0\0\0\0\0"u8.ToArray()),
            new FacilityRecord(5, 1, 10, ApproachPayload(4, 'Z', 27, 1, "FI27L")),
            new FacilityRecord(6, 10, 12, "LAM     "u8.ToArray()),
            new FacilityRecord(6, 20, 13, "OCK     "u8.ToArray()),
            new FacilityRecord(5, 1, 20, ApproachPayload(2, 'Y', 9, 2, "CI09R")),
        ]);
        Assert.Equal("EGLL", catalog.Airport);
        Assert.Equal(2, catalog.Approaches.Count);
        Assert.Equal((4, 'Z', 27, 1, "FI27L"), (catalog.Approaches[0].Type, catalog.Approaches[0].Suffix, catalog.Approaches[0].RunwayNumber, catalog.Approaches[0].RunwayDesignator, catalog.Approaches[0].FinalApproachFix));
        // BIG is padded with NULs and LAM with spaces, and both pads are dropped. BIG comes first
        // because it comes first in the input.
        Assert.Equal(["BIG", "LAM"], catalog.Approaches[0].InitialApproachFixes);
        Assert.Equal(["OCK"], catalog.Approaches[1].InitialApproachFixes);
    }

    [Fact]
    public void C5_decodes_a_cdu_screen_payload()
    {
        var payload = Inputs.CduPayload(true, [(1, 3)], "  INIT/REF INDEX   1/1", "ABC");
        // Cells are stored column by column, 14 rows to a column and 3 bytes to a cell, with flags
        // in the third byte. So (5 * 14 + 1) * 3 + 2 is the flag byte of column 5, row 1, which is
        // read back below as IsReverseVideo(1, 5).
        payload[(5 * 14 + 1) * 3 + 2] = PmdgSdkConstants.CduFlagReverse;
        var screen = CduScreenDecoder.Decode(payload);
        Assert.True(screen.Powered);
        // Rows come back padded to 24 characters. Row 13 is the last of the 14 and was given no
        // text, so it is all spaces.
        Assert.Equal("  INIT/REF INDEX   1/1  ", screen.RowText(0));
        Assert.Equal("ABC".PadRight(24), screen.RowText(1));
        // The (1, 3) pair passed to CduPayload marks row 1, column 3 as small font; its neighbour
        // in column 2 stays large.
        Assert.True(screen.IsSmallFont(1, 3));
        Assert.False(screen.IsSmallFont(1, 2));
        Assert.True(screen.IsReverseVideo(1, 5));
        Assert.Equal(new string(' ', 24), screen.RowText(13));
    }

    /// <summary>
    /// Puts a LEGS title with the given state word and page numbers on row 0 and the leg lines
    /// below it.
    /// </summary>
    internal static CduScreenModel LegsScreen(int page, int pages, string state = "ACT", params string[] legRows) =>
        Inputs.Screen([$"{state} RTE 1 LEGS     {page}/{pages}", .. legRows]);

    [Fact]
    public void C6_reads_legs_pages_and_stitches_the_swept_route()
    {
        var first = LegsScreen(1, 2, "ACT", " 093°      12NM", "KAYEX   250/10000A", " 120°(M)    4.5NM", "ALKIA     .78/FL350");
        var second = LegsScreen(2, 2, "ACT", "      DISCONTINUITY", "RW16R     /  430", "", "-----");
        Assert.Equal((2, 2), LegsPageParser.Paging(second));

        var page = LegsPageParser.Parse(first)!;
        Assert.Equal((false, 1, 1, 2), (page.IsModified, page.RouteNumber, page.Page, page.PageCount));
        // This leg comes from the line pair " 120°(M)    4.5NM" and "ALKIA     .78/FL350". It
        // reads as course 120, distance 4.5, no knots, Mach 0.78 and FL350 as 35000 ft, with the
        // "(M)" marker kept as text.
        Assert.Equal(new CduLeg("ALKIA", 120, 4.5, null, 0.78, 35000, null, null, false, false, "(M)", false), page.Legs[1]);

        // The pages go in out of order and the stitcher puts page 1 first. The DISCONTINUITY line
        // yields no leg but flags the leg after it, RW16R, whose "/  430" gives 430 ft; the empty
        // and dashed lines add nothing.
        var route = RouteStitcher.Stitch([LegsPageParser.Parse(second)!, page])!;
        Assert.Equal((1, 2), (route.RouteNumber, route.PageCount));
        Assert.Equal(["KAYEX", "ALKIA", "RW16R"], route.Legs.Select(l => l.Ident));
        Assert.True(route.Legs[2].PrecededByDiscontinuity);
        Assert.Equal(430, route.Legs[2].AltitudeFt);
    }

    [Fact]
    public void C7_reads_the_route_pages()
    {
        var first = Inputs.Screen("ACT RTE 1           1/2", " ORIGIN         DEST", "KSEA        KSFO", " RUNWAY       FLT NO", "RW16L       OB123");
        var page = RoutePageParser.Parse(first)!;
        Assert.Equal((1, 1, 2, false), (page.RouteNumber, page.Page, page.PageCount, page.IsModified));
        Assert.Equal(("KSEA", "KSFO", "RW16L", "OB123"), (page.Origin, page.Destination, page.OriginRunway, page.FlightNumber));
        Assert.Empty(page.Segments);

        // The J1 line pair has dashes where the TO fix would be and yields no segment, so only
        // SUMMA1 and DIRECT remain. The MOD title sets IsModified.
        var second = Inputs.Screen("MOD RTE 1           2/2", " VIA              TO", "SUMMA1      SUMMA", "", "J1          -----", "", "DIRECT      OAK");
        Assert.Equal((2, 2), RoutePageParser.Paging(second));
        var segments = RoutePageParser.Parse(second)!;
        Assert.True(segments.IsModified);
        Assert.Equal([new RouteSegment("SUMMA1", "SUMMA"), new RouteSegment("DIRECT", "OAK")], segments.Segments);
    }

    /// <summary>
    /// Builds PROGRESS page 1 with the DEST data on row 6 and the SPD data on row 9, the two lines
    /// the progress readers are tested on.
    /// </summary>
    internal static CduScreenModel Progress(string speed, string dest) =>
        Inputs.Screen("     PROGRESS 1/4", " TO      DTG   ETA", "ALKIA   12    2120z", "", "", " DEST", dest, "", " SPD", speed);

    [Fact]
    public void C8_reads_the_commanded_speed_and_the_destination_off_progress_one()
    {
        var screen = Progress("250/.78    ", "KSFO    651    2137z");
        // The null entry in the list is passed over. "250/.78" gives 250 kt and no Mach. The ETA
        // 2137z becomes 21 * 3600 + 37 * 60 = 77820 seconds.
        Assert.Equal(new CommandedSpeed(250, null), CommandSpeed.Read([null, screen]));
        Assert.Equal(new DestinationEta(651, 77820), DestinationProgress.Read([screen]));
        // With only ".78_" the Mach number is read and knots stay null.
        Assert.Equal(new CommandedSpeed(null, 0.78), CommandSpeed.Read([Progress(".78_", "")]));
    }

    [Fact]
    public void C9_reads_the_737_progress_page()
    {
        var screen = Inputs.Screen("     PROGRESS 1/3", "", "", " TO      DTG    ETA", "ALKIA   12.4NM  2120Z", "", "", " DEST", "KSFO    650.5  2137Z");
        Assert.Equal(new CduLeg("ALKIA", null, 12.4, null, null, null, null, null, false, false, null, false),
            Boeing737ProgressPage.NextWaypoint(screen));
        // The 737 reader accepts the uppercase Z and turns 650.5 NM into 650. 2137Z gives the same
        // 77820 seconds as on the 777 page.
        Assert.Equal(new DestinationEta(650, 77820), Boeing737ProgressPage.Destination(screen));
    }

    [Fact]
    public void C10_reads_the_descent_transition_altitude()
    {
        var screen = Inputs.Screen("   ACT ECON DES    1/1", " E/D AT", "RW28R", "", "", " SPD TRANS", "240/FL100   ");
        // "240/FL100" gives the altitude after the slash, FL100 as 10000 ft. The second screen has
        // a title without a page count and the line "/6000", and it gives 6000.
        Assert.Equal(10000, DescentPage.SpdTransFt(screen));
        Assert.Equal(6000, DescentPage.SpdTransFt(Inputs.Screen("   ACT ECON DES", " SPD TRANS", "/6000")));
    }

    [Fact]
    public void C11_reads_the_rnp_progress_page()
    {
        var screen = Inputs.Screen("    RNP PROGRESS  4/4", " DISTANCE  12.5nm", "ALKIA   250/10000A", "", "", " VERT DEV", "            -120ft");
        // The 12.5 comes from the DISTANCE line and the trailing A of "10000A" becomes
        // AT_OR_ABOVE. The deviation line's "-120ft" reads as -120.
        Assert.Equal(new CduLeg("ALKIA", null, 12.5, 250, null, 10000, "AT_OR_ABOVE", null, false, false, null, false),
            RnpProgressPage.NextWaypoint(screen));
        Assert.Equal(-120, PathDeviation.Read(screen));
    }

    [Fact]
    public void C12_schedules_a_reread_on_a_trigger_and_backs_off_after_a_failure()
    {
        var triggers = new ScheduleTriggers();
        var t = new DateTime(2026, 1, 1, 12, 0, 0);
        // The first call only records its inputs and is not due. The first argument turning true
        // at t+1 makes one reread due, and the same inputs at t+2 are not due again.
        Assert.False(triggers.Due(false, "ALKIA", false, 20000, false, t));
        Assert.True(triggers.Due(true, "ALKIA", false, 20000, false, t.AddSeconds(1)));
        Assert.False(triggers.Due(true, "ALKIA", false, 20000, false, t.AddSeconds(2)));

        // A failure at t+3 holds rereads back: t+12 is refused, and t+13, ten seconds after the
        // failure, is due.
        triggers.Failed(t.AddSeconds(3));
        Assert.False(triggers.Due(true, "ALKIA", false, 20000, false, t.AddSeconds(12)));
        Assert.True(triggers.Due(true, "ALKIA", false, 20000, false, t.AddSeconds(13)));
    }

    [Fact]
    public void C13_decodes_the_777_data_block_and_reads_baro_std()
    {
        var block = new byte[PmdgSdkConstants.DataStructSize];
        // Byte 287 is the first officer's half of the two-byte BARO STD field at offset 286. The
        // captain's reading therefore stays 0 until byte 286 is set.
        block[287] = 1;
        var data = PmdgDataDecoder.Decode(block);
        Assert.Equal(0, EfisReader.BaroStdPushed(data));
        block[286] = 1;
        Assert.Equal(1, EfisReader.BaroStdPushed(PmdgDataDecoder.Decode(block)));
    }

    [Fact]
    public void C14_reads_speedbrake_detents_transitions_and_cdu_key_numbers()
    {
        // Only the exact lever values 0, 50, 75 and 100 name a detent; 60, between detents, gives
        // null.
        Assert.Equal(["DOWN", "ARM", "HALF", "FULL", null], new byte?[] { 0, 50, 75, 100, 60 }.Select(SpeedbrakeLever.Detent));
        // 0 gives null, 100 is taken as a flight level and becomes 10000 ft, and 5000 stays 5000
        // ft.
        Assert.Equal([null, 10000, 5000], new ushort[] { 0, 100, 5000 }.Select(Transitions.Feet));
        Assert.Equal(70053u, PmdgSdkConstants.CduKeyEvent(1, PmdgSdkConstants.CduKeyProg));
        Assert.Equal(0x11000u + 346, PmdgSdkConstants.CduKeyEvent(0, PmdgSdkConstants.CduKeyLegs));
    }

    [Fact]
    public void C15_keeps_settings_documents_with_backups()
    {
        // Each run works in a fresh temporary directory. The finally block removes it with its
        // contents even when an assertion fails.
        var root = Directory.CreateTempSubdirectory("obritec-settings").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "templates"));
            File.WriteAllText(Path.Combine(root, "templates", "panel.json"), "{\"a\":1}");
            var now = new DateTime(2026, 3, 1, 10, 0, 0);
            // The clock is passed in as a lambda so that backup file names are predictable: the
            // id, then the clock's time as year-month-day-hourminutesecond.
            var store = new SettingsStore(Path.Combine(root, "templates"), Path.Combine(root, "user"), () => now);

            // Seed copies the template into the empty user directory, so List shows panel with the
            // template's content.
            store.Seed();
            Assert.Equal([new StoredSettings("panel", "{\"a\":1}")], store.List());
            Assert.Equal(SettingsOutcome.Ok, store.Write("panel", "{\"a\":2}"));
            Assert.Equal("{\"a\":2}", store.Read("panel")!.Content);
            // The overwrite kept the old content as a backup under user/backups.
            Assert.Equal("{\"a\":1}", File.ReadAllText(Path.Combine(root, "user", "backups", "panel.2026-03-01-100000.json")));
            Assert.Equal(SettingsOutcome.Ok, store.Create("radio", "{}"));
            Assert.Equal(SettingsOutcome.Ok, store.Delete("radio"));
            Assert.Null(store.Read("radio"));
            Assert.Equal(["panel"], store.List().Select(s => s.Id));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void C16_decodes_the_aircraft_state_sample()
    {
        // Inputs.Sample lays the named values out in the order of AircraftSimVars.Set. SIM ON
        // GROUND 1 reads as true, NAV HAS NAV:1 0 as false, and throttle lever 2 feeds the right
        // thrust lever.
        var frame = AircraftStateDecoder.Decode(Inputs.Sample(AircraftSimVars.Set,
            ("INDICATED ALTITUDE", 12000), ("SIM ON GROUND", 1), ("PLANE LATITUDE", 47.5), ("NAV HAS NAV:1", 0),
            ("GENERAL ENG THROTTLE LEVER POSITION:2", 85)));
        Assert.Equal((12000, true, 47.5, false, 85), (frame.AltitudeFt, frame.OnGround, frame.LatitudeDeg, frame.NavTuned, frame.ThrustLeverRightPct));
    }

    /// <summary>
    /// Builds a 737 frame from name-value pairs laid out in the order of Boeing737SimVars.Set.
    /// </summary>
    internal static Boeing737Frame Boeing(params (string Name, double Value)[] values) =>
        Boeing737Decoder.Decode(Inputs.Sample(Boeing737SimVars.Set, values));

    [Fact]
    public void C17_turns_a_737_sample_into_panel_state()
    {
        var b = Boeing(("L:XMLVAR_SpeedIsManuallySet", 1), ("AUTOPILOT AIRSPEED HOLD VAR:1", 250), ("AUTOPILOT HEADING LOCK DIR:1", 270.4),
            ("AUTOPILOT ALTITUDE LOCK VAR:3", 12000), ("AUTOPILOT MASTER", 1), ("L:AS01B_AUTO_THROTTLE_ARM_STATE", 1),
            ("L:AP_LNAV_ACTIVE", 1), ("L:AP_SPD_ACTIVE", 1), ("L:WTAP_VNav_State", 2), ("L:WTAP_VNav_Path_Mode", 2),
            ("FLAPS HANDLE INDEX", 3), ("SPOILERS HANDLE POSITION", 50), ("L:WTAP_VNav_Path_Available", 1),
            ("L:WTAP_VNav_Vertical_Deviation", 120), ("L:WTAP_VNav_Distance_To_TOD", 9260), ("L:WT_AUTO_PERF_INIT_CRZ_ALT", 35000));

        // The heading 270.4 comes back as 270 and ALTITUDE LOCK VAR:3 supplies the 12000.
        Assert.Equal(new McpState(true, true, false, 250, 270, 12000, null, 250, false, new McpLamps(true, false, false, false, false, false, false)),
            Boeing737Reader.Mcp(b));
        var (selected, armed) = Boeing737Reader.Fma(b);
        Assert.Equal(("MCP SPD", "LNAV", "VNAV PTH"), (selected.At, selected.Roll, selected.Pitch));
        Assert.Equal(((string?)null, (string?)null, (string?)null), (armed.At, armed.Roll, armed.Pitch));
        // The vertical deviation of 120 comes back as -120. The 9260 m to top of descent becomes
        // 5.0 NM (9260 / 1852), and the cruise altitude of 35000 passes through.
        Assert.Equal(new Boeing737Descent(-120, 5.0, 250, null, 35000), Boeing737Reader.Descent(b));
        // Flap handle index 3 is labelled flaps 5, and a spoiler handle at 50 is the HALF detent.
        Assert.Equal(5, Boeing737Reader.FlapLabel(b));
        Assert.Equal("HALF", Boeing737Reader.SpeedbrakeDetent(b));
    }

    [Fact]
    public void C18_names_the_737_commands()
    {
        Assert.Equal("FCC_VNAV", Boeing737Commands.McpSwitch("vnav"));
        Assert.True(Boeing737Commands.IsPositional("at"));
        Assert.Equal(6144u, Boeing737Commands.FlapsSet(5));
        Assert.Equal([("SPOILERS_SET", 0u), ("SPOILERS_ARM_SET", 1u)], Boeing737Commands.Speedbrake("arm"));
        // CDU index 1 with key 348 names the second CDU's PROG key.
        Assert.Equal("FMC_EV_PROG_2", Boeing737Commands.CduKey(1, 348));
    }

    [Fact]
    public void C19_recognises_the_loaded_airframe()
    {
        // A livery name after the type in the title still identifies the 777, and a type that is
        // not listed is unsupported.
        Assert.Equal(Airframe.Pmdg777Id, Airframe.Id("PMDG 777-200ER Air France"));
        Assert.Equal(Airframe.Microsoft737Id, Airframe.Id("Boeing 737 MAX 8"));
        Assert.False(Airframe.Supported("Cessna 172"));
    }

    /// <summary>
    /// Puts the size in bytes 0–3 and the kind in bytes 8–11, leaving bytes 4–7 zero, then writes
    /// each (offset, value) word. Each offset must stay at most size − 4, or CopyTo throws.
    /// </summary>
    internal static byte[] Message(DispatchKind kind, int size, params (int At, uint Value)[] words)
    {
        var bytes = new byte[size];
        BitConverter.GetBytes((uint)size).CopyTo(bytes, 0);
        BitConverter.GetBytes((uint)kind).CopyTo(bytes, 8);
        foreach (var (at, value) in words) BitConverter.GetBytes(value).CopyTo(bytes, at);
        return bytes;
    }

    [Fact]
    public void C20_parses_the_simulators_messages()
    {
        // A 48-byte data message with words at 12 and 20 parses as 5 and 9. Its payload starts at
        // byte 40 and runs 8 bytes to the end, so the 77 at 40 is payload, not a field.
        var data = Message(DispatchKind.SimObjectData, 48, (12, 5), (20, 9), (40, 77));
        Assert.Equal(new DispatchMessage(DispatchKind.SimObjectData, 5, 9, 0, 0, 0, 40, 8), DispatchMessage.Parse(data));
        // A 24-byte event message carries its two values at bytes 16 and 20.
        Assert.Equal(new DispatchMessage(DispatchKind.Event, 0, 0, 3, 1, 0, 0, 0), DispatchMessage.Parse(Message(DispatchKind.Event, 24, (16, 3), (20, 1))));

        // The 276-byte Open reply holds the name from byte 12 and the two version numbers at 268
        // and 272.
        var open = Message(DispatchKind.Open, 276, (268, 12), (272, 4));
        "Flight Simulator"u8.ToArray().CopyTo(open, 12);
        Assert.Equal(new SimulatorIdentity("Flight Simulator", 12, 4), SimulatorIdentity.Read(open));

        // A page of input events has a 12-byte header of three words, then two 76-byte entries.
        // Each entry has its name in the first 64 bytes and a 64-bit hash at byte 64.
        var page = new byte[12 + 2 * 76];
        // The header words are an entry count of 2, page index 1 and a page count of 2. Index 1 of
        // 2 is the last page, whereas the rule test's index 0 of 2 is not.
        BitConverter.GetBytes(2u).CopyTo(page, 0);
        BitConverter.GetBytes(1u).CopyTo(page, 4);
        BitConverter.GetBytes(2u).CopyTo(page, 8);
        "AP_PUSH"u8.ToArray().CopyTo(page, 12);
        BitConverter.GetBytes(0xA11CEul).CopyTo(page, 12 + 64);
        "AT_ARM"u8.ToArray().CopyTo(page, 12 + 76);
        var list = InputEventList.Parse(page)!.Value;
        // AT_ARM's hash bytes were never written, so its hash reads as 0.
        Assert.Equal([("AP_PUSH", 0xA11CEul), ("AT_ARM", 0ul)], list.Events);
        Assert.True(list.Last);
    }

    [Fact]
    public void C21_calls_the_flap_detent_from_the_trailing_edge_angle()
    {
        // 17.2° lands on 15 and 29.5° on 30, while 10° gives null.
        Assert.Equal(15, FlapDetents.SurfaceDetent(17.2));
        Assert.Equal(30, FlapDetents.SurfaceDetent(29.5));
        Assert.Null(FlapDetents.SurfaceDetent(10));
    }

    [Fact]
    public void C22_allows_a_move_only_when_every_condition_holds()
    {
        // Refuse returns null when the move is allowed and a reason otherwise; a paused simulator
        // gets a reason naming it.
        Assert.Null(TeleportGuard.Refuse(false, true, 100, true));
        Assert.Contains("paused", TeleportGuard.Refuse(true, true, 100, true));
    }
}
