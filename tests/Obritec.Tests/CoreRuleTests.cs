/*
 * Tests the edges of the Obritec.Core jobs: inputs that yield no answer, lengths that are refused,
 * route pages that are not whole, ids the settings store rejects, priorities among 737 modes and
 * the order of teleport refusals. It builds inputs with CoreJobTests' internal helpers through
 * using static, so Gauge, Message, LegsScreen, Progress and Boeing give the same layouts here. The
 * settings test makes and deletes its own temporary directory.
 */
using Obritec.Core.Capture;
using Obritec.Core.Pfd;
using Obritec.Core.Pmdg;
using Obritec.Core.Settings;
using Obritec.Core.Sim;
using static Obritec.Tests.CoreJobTests;

namespace Obritec.Tests;

/// <summary>The rules, branches and error paths that the Obritec.Core jobs rest on.</summary>
public class CoreRuleTests
{
    [Fact]
    public void A_panel_search_says_why_it_has_no_panel()
    {
        // With no candidates, a null reason gives Absent and a given reason gives Unasked.
        Assert.Equal(LookKind.Absent, PanelChoice.Choose("adi", [], null).Kind);
        Assert.Equal(LookKind.Unasked, PanelChoice.Choose("adi", [], "page 2 timed out").Kind);
        // A zero-width copy counts as Blank rather than as a panel.
        Assert.Equal(LookKind.Blank, PanelChoice.Choose("adi", [(1, Gauge(0, 100))], null).Kind);
        // A ratio of 2 still counts as drawn but yields no Panel, and a single plain candidate
        // carries no Note.
        var scaled = PanelChoice.Choose("adi", [(1, Gauge(200, 100, 2))], null);
        Assert.Equal((LookKind.Drawn, (Panel?)null), (scaled.Kind, scaled.Panel));
        Assert.Null(PanelChoice.Choose("adi", [(1, Gauge(200, 100))], null).Note);
    }

    [Fact]
    public void A_payload_of_the_wrong_length_is_refused()
    {
        // Decoders throw on a wrong length, while the message parsers below return null. 1008
        // bytes is not a CDU screen and 683 is not the 777 data block; the two sample decoders
        // refuse 8 bytes too many or too few.
        Assert.Throws<ArgumentException>(() => CduScreenDecoder.Decode(new byte[1008]));
        Assert.Throws<ArgumentException>(() => PmdgDataDecoder.Decode(new byte[683]));
        Assert.Throws<ArgumentException>(() => AircraftStateDecoder.Decode(new byte[AircraftSimVars.PayloadSize + 8]));
        Assert.Throws<ArgumentException>(() => Boeing737Decoder.Decode(new byte[Boeing737SimVars.PayloadSize - 8]));
        // 11 bytes cannot hold the 12-byte header. A 23-byte event is one short of the 24 in C20,
        // and a 275-byte Open reply one short of 276. A 40-byte client data message gives null as
        // well.
        Assert.Null(DispatchMessage.Parse(new byte[11]));
        Assert.Null(DispatchMessage.Parse(Message(DispatchKind.Event, 23)));
        Assert.Null(DispatchMessage.Parse(Message(DispatchKind.ClientData, 40)));
        Assert.Null(SimulatorIdentity.Read(Message(DispatchKind.Open, 275)));

        // A count of 3 cannot fit a page with room for two entries, so the page is refused. With
        // count 2 and page index 0 of 2 it parses but is not the last page.
        var page = new byte[12 + 2 * 76];
        BitConverter.GetBytes(3u).CopyTo(page, 0);
        Assert.Null(InputEventList.Parse(page));
        BitConverter.GetBytes(2u).CopyTo(page, 0);
        BitConverter.GetBytes(2u).CopyTo(page, 8);
        Assert.False(InputEventList.Parse(page)!.Value.Last);
    }

    [Fact]
    public void Unknown_and_facility_messages_keep_what_they_carry()
    {
        // An unrecognised kind number maps to Unknown rather than failing. Exceptions carry their
        // code at byte 12, and facility replies carry their request id at 12 with the payload from
        // byte 40.
        Assert.Equal(DispatchKind.Unknown, DispatchMessage.Parse(Message((DispatchKind)99, 16))!.Value.Kind);
        Assert.Equal(7u, DispatchMessage.Parse(Message(DispatchKind.Exception, 16, (12, 7)))!.Value.ExceptionCode);
        var facility = DispatchMessage.Parse(Message(DispatchKind.FacilityData, 48, (12, 901)))!.Value;
        Assert.Equal((901u, 40, 8), (facility.RequestId, facility.PayloadOffset, facility.PayloadLength));
    }

    [Fact]
    public void An_unpowered_or_other_cdu_page_gives_null()
    {
        // The first screen has a LEGS title but no power. The second is powered, but it is an
        // INIT/REF page that happens to have DEST and SPD TRANS lines, and no reader may take it.
        var off = CduScreenDecoder.Decode(Inputs.CduPayload(false, "ACT RTE 1 LEGS     1/1", "", "KAYEX"));
        var other = Inputs.Screen("      INIT/REF INDEX", " DEST", "KSFO 651 2137z", " SPD TRANS", "240/FL100");
        foreach (var screen in new[] { off, other })
        {
            Assert.Null(LegsPageParser.Parse(screen));
            Assert.Null(LegsPageParser.Paging(screen));
            Assert.Null(RoutePageParser.Parse(screen));
            Assert.Equal(CommandedSpeed.None, CommandSpeed.Read([screen]));
            Assert.Null(DestinationProgress.Read([screen]));
            Assert.Null(Boeing737ProgressPage.NextWaypoint(screen));
            Assert.Null(DescentPage.SpdTransFt(screen));
            Assert.Null(RnpProgressPage.NextWaypoint(screen));
            Assert.Null(PathDeviation.Read(screen));
        }
        // A LEGS title is not a route page, even though it also begins with ACT RTE 1.
        Assert.Null(RoutePageParser.Parse(Inputs.Screen("ACT RTE 1 LEGS     1/1")));
    }

    [Fact]
    public void Leg_constraints_read_windows_limits_and_predictions()
    {
        // The pairs mark row 4, columns 9 to 11, as small font, which covers the "240" of the
        // BBBBB line. Its speed is therefore a prediction, while its 8000B, in large font, is not.
        var screen = CduScreenDecoder.Decode(Inputs.CduPayload(true, [(4, 9), (4, 10), (4, 11)],
            "MOD RTE 2 LEGS     1/1", "", "AAAAA   /12000A10000B", "", "BBBBB    240/ 8000B", "", "CCCCC   /FL240AFL200B",
            " RNP/ACTUAL", "DDDDD"));
        var page = LegsPageParser.Parse(screen)!;
        Assert.Equal((true, 2), (page.IsModified, page.RouteNumber));
        // DDDDD sits under the RNP/ACTUAL label line and is not taken as a leg.
        Assert.Equal(["AAAAA", "BBBBB", "CCCCC"], page.Legs.Select(l => l.Ident));
        // A line with two altitudes, such as "12000A10000B" or "FL240AFL200B", is a window. The
        // first altitude goes in AltitudeFt and the second in AltitudeFt2, with flight levels
        // multiplied by 100.
        Assert.Equal((12000, "WINDOW", 10000), (page.Legs[0].AltitudeFt, page.Legs[0].AltitudeQualifier, page.Legs[0].AltitudeFt2));
        Assert.Equal((240, true, 8000, "AT_OR_BELOW", false),
            (page.Legs[1].SpeedKt, page.Legs[1].SpeedIsPrediction, page.Legs[1].AltitudeFt, page.Legs[1].AltitudeQualifier, page.Legs[1].AltitudeIsPrediction));
        Assert.Equal((24000, "WINDOW", 20000), (page.Legs[2].AltitudeFt, page.Legs[2].AltitudeQualifier, page.Legs[2].AltitudeFt2));
    }

    [Fact]
    public void A_route_stitch_declines_what_it_cannot_prove_whole()
    {
        // Each page holds one leg, KAYEX, so a whole two-page route has two legs.
        LegsPage Page(int page, int pages, string state = "ACT") => LegsPageParser.Parse(LegsScreen(page, pages, state, "", "KAYEX"))!;
        // Each of these gives null: ACT mixed with MOD, a missing page 2 of 3, page counts that
        // disagree, and an empty list. A complete set in reverse order is accepted.
        Assert.Null(RouteStitcher.Stitch([Page(1, 2), Page(2, 2, "MOD")]));
        Assert.Null(RouteStitcher.Stitch([Page(1, 3), Page(3, 3)]));
        Assert.Null(RouteStitcher.Stitch([Page(1, 2), Page(2, 3)]));
        Assert.Null(RouteStitcher.Stitch([]));
        Assert.Equal(2, RouteStitcher.Stitch([Page(2, 2), Page(1, 2)])!.Legs.Count);
    }

    [Fact]
    public void Progress_readers_take_the_first_page_that_parses_and_refuse_bad_times()
    {
        var newest = Progress("240     ", "KSFO    600    2100z");
        var older = Progress("250     ", "KSFO    651    2137z");
        // Lists are newest first, so 240 from the first page wins over 250.
        Assert.Equal(240, CommandSpeed.Read([newest, older]).Knots);
        // The dashed page gives no distance and is skipped, so the newest page that parses
        // supplies 600.
        Assert.Equal(600, DestinationProgress.Read([Progress("", "KSFO    --     ----z"), newest, older])?.DistanceNm);
        // The 777 reader refuses an uppercase Z, and it refuses 2460, which is no valid time of
        // day.
        Assert.Null(DestinationProgress.Read([Progress("", "KSFO    651    2137Z")]));
        Assert.Null(DestinationProgress.Read([Progress("", "KSFO    651    2460z")]));

        // A 737 page with dashes for the next waypoint and the destination gives null for both.
        var dashes = Inputs.Screen("     PROGRESS 1/3", "", "", "", "-----", "", "", " DEST", "KSFO    ---    ----Z");
        Assert.Null(Boeing737ProgressPage.NextWaypoint(dashes));
        Assert.Null(Boeing737ProgressPage.Destination(dashes));
    }

    [Fact]
    public void Path_deviation_is_only_the_status_lines_own_value()
    {
        // Only a value at the right edge of the status line counts. The right-aligned 85ft reads
        // as 85, while "-120ft" further left and "--ft" give null.
        Assert.Equal(85, PathDeviation.Read(Inputs.Screen("RNP PROGRESS", "", "", "", "", "", "              85ft")));
        Assert.Null(PathDeviation.Read(Inputs.Screen("RNP PROGRESS", "", "", "", "", "", "  -120ft")));
        Assert.Null(PathDeviation.Read(Inputs.Screen("RNP PROGRESS", "", "", "", "", "", "              --ft")));
        // A distance line followed by an empty line names no waypoint, so it gives null.
        Assert.Null(RnpProgressPage.NextWaypoint(Inputs.Screen("RNP PROGRESS", " 12nm", "")));
    }

    [Fact]
    public void A_reread_is_due_on_each_trigger_once()
    {
        var t = new DateTime(2026, 1, 1, 12, 0, 0);
        // All calls go to one instance in time order, and each expected answer depends on the
        // calls before it.
        var triggers = new ScheduleTriggers();
        Assert.False(triggers.Due(false, "AAAAA", false, 12000, true, t));
        // The second argument changing from AAAAA to BBBBB is not due, but its turning null at t+6
        // is.
        Assert.False(triggers.Due(false, "BBBBB", false, 12000, true, t.AddSeconds(1)));
        Assert.True(triggers.Due(false, null, false, 12000, true, t.AddSeconds(6)));
        // The fourth value moving from 12000 to 9000 is due, and from 9000 to 8000 is not. The
        // fifth turning false at t+9 and the third turning true at t+10 are each due once, and an
        // unchanged call at t+11 is not.
        Assert.True(triggers.Due(false, null, false, 9000, true, t.AddSeconds(7)));
        Assert.False(triggers.Due(false, null, false, 8000, true, t.AddSeconds(8)));
        Assert.True(triggers.Due(false, null, false, 8000, false, t.AddSeconds(9)));
        Assert.True(triggers.Due(false, null, true, 8000, false, t.AddSeconds(10)));
        Assert.False(triggers.Due(false, null, false, 8000, false, t.AddSeconds(11)));
        // Once Stale has passed since t+10, a reread is due even with nothing given.
        Assert.True(triggers.Due(false, null, false, null, null, t.AddSeconds(10) + ScheduleTriggers.Stale));
    }

    [Fact]
    public void The_settings_store_keeps_its_id_rules_backups_and_pruning()
    {
        var root = Directory.CreateTempSubdirectory("obritec-settings").FullName;
        try
        {
            var templates = Directory.CreateDirectory(Path.Combine(root, "templates")).FullName;
            var user = Path.Combine(root, "user");
            File.WriteAllText(Path.Combine(templates, "panel.json"), "template");
            // "Bad Name" breaks the id rules and the user already has panel.json. Seed therefore
            // leaves the user's copy alone and adds nothing.
            File.WriteAllText(Path.Combine(templates, "Bad Name.json"), "x");
            Directory.CreateDirectory(user);
            File.WriteAllText(Path.Combine(user, "panel.json"), "mine");
            var now = new DateTime(2026, 3, 1, 10, 0, 0);
            var store = new SettingsStore(templates, user, () => now);
            store.Seed();
            Assert.Equal([new StoredSettings("panel", "mine")], store.List());

            // The ids are empty, uppercase, a path, dotted and 65 characters long. Every operation
            // answers BadId for each of them, and Read returns null.
            foreach (var id in new[] { "", "Panel", "../panel", "a.b", new string('a', 65) })
            {
                Assert.Equal(SettingsOutcome.BadId, store.Write(id, "x"));
                Assert.Equal(SettingsOutcome.BadId, store.Create(id, "x"));
                Assert.Equal(SettingsOutcome.BadId, store.Delete(id));
                Assert.Null(store.Read(id));
            }
            // Write and Delete need an id that exists, and Create needs one that does not.
            Assert.Equal(SettingsOutcome.NotFound, store.Write("radio", "x"));
            Assert.Equal(SettingsOutcome.NotFound, store.Delete("radio"));
            Assert.Equal(SettingsOutcome.Conflict, store.Create("panel", "x"));

            var backups = Path.Combine(user, "backups");
            // Writing the content already stored makes no backup, and not even the backups
            // directory is created.
            Assert.Equal(SettingsOutcome.Ok, store.Write("panel", "mine"));
            Assert.False(Directory.Exists(backups));
            // Writing "second" backs up "mine" under the plain time name. "third" comes at the
            // same clock time, so its backup of "second" gets -2 added to avoid the clash.
            store.Write("panel", "second");
            store.Write("panel", "third");
            Assert.Equal("second", File.ReadAllText(Path.Combine(backups, "panel.2026-03-01-100000-2.json")));

            // After the clock moves on 31 days, the next write leaves only its own new backup; the
            // older two are gone.
            now = now.AddDays(31);
            store.Write("panel", "fourth");
            Assert.Equal(["panel.2026-04-01-100000.json"], Directory.GetFiles(backups).Select(Path.GetFileName));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void The_737_modes_follow_their_priorities()
    {
        // SPD active on its own, with neither the autopilot nor the autothrottle armed, gives no
        // thrust mode.
        var idle = Boeing(("L:AP_SPD_ACTIVE", 1));
        Assert.Null(Boeing737Reader.Fma(idle).Selected.At);

        // TOGA gives GA for thrust and TO/GA for pitch, and the heading lock gives HDG SEL.
        // Approach armed together with LNAV armed shows LNAV VOR/LOC and G/S as armed.
        var approach = Boeing(("AUTOPILOT MASTER", 1), ("L:AS01B_AUTO_THROTTLE_ARM_STATE", 1), ("L:WT_TOGA_ACTIVE", 1),
            ("L:AP_APR_ARMED", 1), ("L:AP_LNAV_ARMED", 1), ("AUTOPILOT HEADING LOCK", 1));
        var (selected, armed) = Boeing737Reader.Fma(approach);
        Assert.Equal(("GA", "HDG SEL", "TO/GA"), (selected.At, selected.Roll, selected.Pitch));
        Assert.Equal(("LNAV VOR/LOC", "G/S"), (armed.Roll, armed.Pitch));

        // With NAV1 lock, LNAV shows as active roll rather than armed. V/S is active and VNAV
        // armed.
        var tracking = Boeing(("L:AP_LNAV_ARMED", 1), ("AUTOPILOT NAV1 LOCK", 1), ("L:AP_VS_ACTIVE", 1), ("L:AP_VNAV_ARMED", 1));
        (selected, armed) = Boeing737Reader.Fma(tracking);
        Assert.Equal(("LNAV", "V/S"), (selected.Roll, selected.Pitch));
        Assert.Equal(((string?)null, "VNAV"), (armed.Roll, armed.Pitch));

        // In Mach mode the MCP speed reads 0.785, and a vertical speed of -1500.4 shows as -1500.
        // A TOD distance of -1 gives no distance and flap handle index 9 has no label. A spoiler
        // handle at 0.2 with spoilers armed reads ARM, while 70 matches no detent.
        var mach = Boeing(("L:XMLVAR_SpeedIsManuallySet", 1), ("AUTOPILOT MACH HOLD VAR:1", 0.785), ("L:1:XMLVAR_AirSpeedIsInMach", 1),
            ("AUTOPILOT VERTICAL HOLD", 1), ("AUTOPILOT VERTICAL HOLD VAR:1", -1500.4), ("FLAPS HANDLE INDEX", 9),
            ("SPOILERS HANDLE POSITION", 0.2), ("SPOILERS ARMED", 1), ("L:WTAP_VNav_Distance_To_TOD", -1));
        Assert.Equal((0.785, -1500), (Boeing737Reader.Mcp(mach).Spd, Boeing737Reader.Mcp(mach).VertSpeed));
        Assert.Equal(new Boeing737Descent(null, null, null, 0.785, null), Boeing737Reader.Descent(mach));
        Assert.Null(Boeing737Reader.FlapLabel(mach));
        Assert.Equal("ARM", Boeing737Reader.SpeedbrakeDetent(mach));
        Assert.Null(Boeing737Reader.SpeedbrakeDetent(Boeing(("SPOILERS HANDLE POSITION", 70))));
        // With no values at all, the MCP speed window is blank.
        Assert.True(Boeing737Reader.Mcp(Boeing()).SpdBlank);
    }

    [Fact]
    public void Unknown_737_commands_are_null()
    {
        // Names and numbers outside the tables give null. CDU index 2 has no keys, and key 391 on
        // CDU 0 is Z.
        Assert.Null(Boeing737Commands.McpSwitch("autoland"));
        Assert.Null(Boeing737Commands.FlapsSet(3));
        Assert.Null(Boeing737Commands.Speedbrake("full"));
        Assert.Null(Boeing737Commands.CduKey(2, 348));
        Assert.Null(Boeing737Commands.CduKey(0, 343));
        Assert.Equal("FMC_EV_Z_1", Boeing737Commands.CduKey(0, 391));
    }

    [Fact]
    public void A_mode_word_off_the_list_is_unreadable_and_an_empty_box_is_not()
    {
        // HOLD matches no roll word, so roll is null and is reported. The empty thrust and pitch
        // boxes give null without an entry in Unreadable.
        var fma = FmaDecoder.Read(Inputs.Panel(false, ("HOLD", 240)));
        Assert.Equal(((string?)null, (string?)null, (string?)null), (fma.At, fma.Roll, fma.Pitch));
        Assert.Equal(["roll had text matching nothing in its list"], fma.Unreadable);
    }

    [Fact]
    public void An_unknown_pause_state_outranks_the_other_teleport_refusals()
    {
        // An unknown (null) pause state is reported first even when other checks fail too. With
        // pause false and the last argument false, the reason is no flight. With it true, a third
        // value of 2001 gives "nothing has arrived" and 2000 gives "pointing".
        Assert.Contains("has not said whether", TeleportGuard.Refuse(null, false, 9000, false));
        Assert.Contains("no flight", TeleportGuard.Refuse(false, false, 9000, false));
        Assert.Contains("nothing has arrived", TeleportGuard.Refuse(false, false, 2001, true));
        Assert.Contains("pointing", TeleportGuard.Refuse(false, false, 2000, true));
    }
}
