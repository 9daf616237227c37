/*
 * Drives a SimConnection end to end through the static SimulatorDriver and checks what reaches the
 * connection's callbacks and properties, and what lands in the driver's control area. Each test
 * resets the driver in the constructor, primes it with identity, numbers, areas or events, and
 * then calls Start. WaitFor then polls the queues or properties, because data arrives
 * asynchronously. Dispose stops the connection before deleting the per-test recordings directory,
 * so the connection is shut down before its folder goes away. The driver's state is static, so the
 * tests share it and run one at a time.
 */
using System.Collections.Concurrent;
using Obritec.Core.Nav;
using Obritec.Core.Pmdg;
using Obritec.Core.Sim;
using Obritec.SimConnect;
using Obritec.Stubs;

namespace Obritec.Tests;

/// <summary>
/// Parallelization is off because every test mutates the same static SimulatorDriver, so tests
/// running together would overwrite each other's identity, numbers and areas.
/// </summary>
[CollectionDefinition("simulator", DisableParallelization = true)]
public class SimulatorCollection;

/// <summary>Each test plays the simulator through the stand-in's driver against a real SimConnection.</summary>
[Collection("simulator")]
public sealed class SimConnectionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty recordings
    /// directory, and file counts such as the pruning check see only that test's files.
    /// </summary>
    private readonly string _recordings = Directory.CreateTempSubdirectory("obritec-rec").FullName;
    /// <summary>
    /// The callbacks add to these queues while the test thread reads them inside WaitFor, which is
    /// why concurrent queues are used.
    /// </summary>
    private readonly ConcurrentQueue<AircraftStateFrame> _states = new();
    private readonly ConcurrentQueue<PmdgData777> _pmdg = new();
    private readonly ConcurrentQueue<(int Unit, CduScreenModel Screen)> _screens = new();
    private readonly ConcurrentQueue<Boeing737Frame> _boeing = new();
    private SimConnection? _sim;

    public SimConnectionTests()
    {
        // Reset clears whatever the previous test left in the shared driver before the default
        // aircraft title is set.
        SimulatorDriver.Reset();
        SimulatorDriver.SetText("TITLE", "Boeing 777-200ER");
    }

    public void Dispose()
    {
        Stop();
        Directory.Delete(_recordings, true);
    }

    /// <summary>
    /// With waitForConnection, Start returns only once the connection is up and the aircraft title
    /// has been read. Tests that expect a refusal or absence pass false and wait on their own
    /// condition instead.
    /// </summary>
    private SimConnection Start(bool waitForConnection = true)
    {
        _sim = new SimConnection(_recordings, _states.Enqueue, _pmdg.Enqueue,
            (unit, screen) => _screens.Enqueue((unit, screen)), _boeing.Enqueue);
        _sim.Start();
        if (waitForConnection) WaitFor(() => _sim.Connected && _sim.AircraftTitle is not null);
        return _sim;
    }

    private void Stop()
    {
        _sim?.Dispose();
        _sim = null;
    }

    /// <summary>
    /// Polls every 5 ms and fails through Assert.True once the deadline passes, so a condition that
    /// never becomes true fails the test after the given number of seconds, 5 by default.
    /// </summary>
    private static void WaitFor(Func<bool> condition, int seconds = 5)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(5);
        }
    }

    /// <summary>
    /// Reads the first eight bytes of the control area as an event id followed by its parameter. If
    /// fewer than eight bytes come back, for example when nothing has been written yet, it returns
    /// (0, 0).
    /// </summary>
    private static (uint Event, uint Parameter) Control()
    {
        var block = SimulatorDriver.ReadArea(PmdgSdkConstants.ControlAreaName, 8);
        return block.Length < 8 ? (0, 0) : (BitConverter.ToUInt32(block, 0), BitConverter.ToUInt32(block, 4));
    }

    [Fact]
    public void S1_connects_and_reads_the_simulators_identity()
    {
        SimulatorDriver.SetIdentity("Flight Simulator", 12, 4);
        var sim = Start();
        Assert.Equal(new SimulatorIdentity("Flight Simulator", 12, 4), sim.Identity);
        Assert.Null(sim.Refused);
        Assert.False(sim.SimulatorAbsent);
    }

    [Fact]
    public void S1_an_old_version_is_refused_and_no_simulator_is_absent()
    {
        SimulatorDriver.SetIdentity("Flight Simulator", 11, 0);
        var sim = Start(waitForConnection: false);
        // With major version 11 the connection must set Refused and stay disconnected. The second
        // half checks that a stopped simulator yields SimulatorAbsent instead.
        WaitFor(() => sim.Refused is { Major: 11 });
        Assert.False(sim.Connected);
        Stop();

        SimulatorDriver.SetRunning(false);
        sim = Start(waitForConnection: false);
        WaitFor(() => sim.SimulatorAbsent);
        Assert.False(sim.Connected);
    }

    [Fact]
    public void S1_reconnects_after_quit_and_after_five_seconds_of_silence_and_closes_on_dispose()
    {
        var sim = Start();
        SimulatorDriver.SetIdentity("Flight Simulator", 12, 2);
        // A Quit dispatch makes the connection reconnect, and the new identity with minor 2 shows
        // that the reconnect happened.
        SimulatorDriver.Send((uint)DispatchKind.Quit);
        WaitFor(() => sim.Identity is { Minor: 2 });

        SimulatorDriver.SetIdentity("Flight Simulator", 12, 3);
        // After 4 seconds of silence no reconnect has happened yet, and the wait of up to 4 more
        // seconds expects one. This brackets the silence limit between 4 and 8 seconds.
        Thread.Sleep(4000);
        Assert.Equal(2u, sim.Identity?.Minor);
        WaitFor(() => sim.Identity is { Minor: 3 }, 4);

        Stop();
        Assert.False(sim.Connected);
        // A second Dispose after Stop must not throw.
        sim.Dispose();
    }

    [Fact]
    public void S2_streams_the_cdu_aircraft_737_and_pmdg_data_to_the_callbacks()
    {
        var sim = Start();
        // The payload is column-major, so each row string is spread across the cells by
        // Inputs.CduPayload. The 0 in Unit == 0 matches the Cdu0 area.
        SimulatorDriver.WriteArea(PmdgSdkConstants.Cdu0AreaName, Inputs.CduPayload(true,
            "ACT RTE 1 LEGS       1/1", " 093°       12NM", "KAYEX   250/10000A"));
        WaitFor(() => _screens.Any(s => s.Unit == 0 && LegsPageParser.Parse(s.Screen) is not null));
        var legs = LegsPageParser.Parse(_screens.Last(s => s.Unit == 0).Screen)!.Legs;
        Assert.Equal(("KAYEX", 93, 12.0, 250, 10000), (legs[0].Ident, legs[0].CourseDeg, legs[0].DistanceNm, legs[0].SpeedKt, legs[0].AltitudeFt));

        SimulatorDriver.SetNumber("INDICATED ALTITUDE", 12000);
        WaitFor(() => _states.Any(s => s.AltitudeFt == 12000));

        SimulatorDriver.SetNumber("AUTOPILOT MASTER", 1);
        WaitFor(() => _boeing.Any(b => b.AutopilotOn));

        var block = new byte[PmdgSdkConstants.DataStructSize];
        block[286] = 1;
        SimulatorDriver.WriteArea(PmdgSdkConstants.DataAreaName, block);
        WaitFor(() => _pmdg.Any(d => EfisReader.BaroStdPushed(d) == 1));

        // The count of unit-2 screens is taken before the refresh, so the wait needs a screen that
        // arrives after RefreshCduScreens.
        var seen = _screens.Count(s => s.Unit == 2);
        sim.RefreshCduScreens();
        WaitFor(() => _screens.Count(s => s.Unit == 2) > seen);
    }

    [Fact]
    public void S3_commands_reach_the_control_area()
    {
        var sim = Start();
        sim.SetMcpVertSpeed(-1500);
        // The control area is read after each command, so each wait checks that this command's
        // event and parameter are the latest ones written.
        WaitFor(() => Control() == (84138, 8500));
        Assert.True(sim.SelectFlapLabel(20));
        WaitFor(() => Control() == (PmdgSdkConstants.EVT_CONTROL_STAND_FLAPS_LEVER_20, PmdgSdkConstants.MOUSE_FLAG_LEFTSINGLE));
        sim.PressCduKey(1, PmdgSdkConstants.CduKeyProg);
        WaitFor(() => Control() == (70053, PmdgSdkConstants.MOUSE_FLAG_LEFTSINGLE));
        sim.SetGearLever(false);
        WaitFor(() => Control() == (PmdgSdkConstants.EVT_GEAR_LEVER, PmdgSdkConstants.MOUSE_FLAG_RIGHTSINGLE));
        sim.PressMcpSwitch("vnav");
        WaitFor(() => Control() == (PmdgSdkConstants.EVT_MCP_VNAV_SWITCH, PmdgSdkConstants.MOUSE_FLAG_LEFTSINGLE));
    }

    [Fact]
    public void S3_commands_are_dropped_while_not_connected_and_unknown_ones_send_nothing()
    {
        SimulatorDriver.SetRunning(false);
        var sim = Start(waitForConnection: false);
        WaitFor(() => sim.SimulatorAbsent);
        sim.SetMcpAltitude(10000);
        Assert.False(sim.SelectFlapLabel(20));
        SimulatorDriver.SetRunning(true);
        WaitFor(() => sim.Connected && sim.AircraftTitle is not null, 8);
        // The pause gives any command held back during the absence time to appear. The area must
        // still read (0, 0), so commands issued while disconnected were dropped.
        Thread.Sleep(100);
        Assert.Equal((0u, 0u), Control());

        Assert.False(sim.SelectFlapLabel(2));
        sim.PressMcpSwitch("autoland");
        sim.SetSpeedbrakeLever("half");
        sim.SetMcpSpeed(250);
        // Flap label 2, the autoland switch and the half speedbrake setting come before the speed
        // command. The wait checks that the area ends up holding the speed command.
        WaitFor(() => Control() == (84134, 250));
    }

    [Fact]
    public void S4_sends_sim_events_and_presses_input_events()
    {
        // Registers the input event under a numeric id, and InputEventValue reads the value back
        // by that same id.
        SimulatorDriver.DeclareInputEvent("AUTOPILOT_PUSH", 0xA11CE);
        var sim = Start();
        sim.SendSimEvent("PARKING_BRAKES", 1);
        WaitFor(() => SimulatorDriver.Transmitted().Contains(("PARKING_BRAKES", 1u)));

        // Once the aircraft's input events have been listed, a value set reaches the simulator.
        WaitFor(() =>
        {
            sim.SetInputEvent("AUTOPILOT_PUSH", 0.5);
            return SimulatorDriver.InputEventValue(0xA11CE) == 0.5;
        });
        sim.PressInputEvent("AUTOPILOT_PUSH");
        // A press sets the value to 1 and then back to 0, and the two waits observe each step in
        // turn.
        WaitFor(() => SimulatorDriver.InputEventValue(0xA11CE) == 1);
        WaitFor(() => SimulatorDriver.InputEventValue(0xA11CE) == 0);
    }

    [Fact]
    public void S5_teleports_as_an_initial_position_and_through_the_planes_variables()
    {
        var sim = Start();
        sim.Teleport(47.5, 8.5, 3000, 250, 90, viaStruct: true);
        WaitFor(() => _states.Any(s => (s.LatitudeDeg, s.LongitudeDeg, s.TrueAltitudeFt, s.HeadingDegTrue) == (47.5, 8.5, 3000, 90)));

        sim.Teleport(51.5, -0.5, 2000, 100, 270, viaStruct: false);
        WaitFor(() => _states.Any(s => (s.LatitudeDeg, s.LongitudeDeg, s.TrueAltitudeFt, s.HeadingDegTrue) == (51.5, -0.5, 2000, 270)));
        // The teleport used 100 knots, and 100 knots is 168.781 feet per second, which is the
        // value expected in the body Z velocity.
        Assert.Equal(168.781, SimulatorDriver.GetNumber("VELOCITY BODY Z"), 3);
        Assert.Equal(2, sim.TeleportsSent);
    }

    [Fact]
    public void S6_holds_the_controls_and_counts_masked_axis_traffic()
    {
        var sim = Start();
        sim.SetFlightControls(0.25, null, -0.5);
        // The aileron was passed as null, and the state reports it as 0.
        WaitFor(() => _states.Any(s => (s.ElevatorInput, s.AileronInput, s.RudderInput) == (0.25, 0, -0.5)));

        sim.MaskFlightAxes();
        // MoveAxis is retried until it reports true, because masking takes effect asynchronously.
        // The second move of 1200 makes the count 2 with 1200 as the last value.
        WaitFor(() => SimulatorDriver.MoveAxis("AXIS_ELEVATOR_SET", -5000));
        Assert.True(SimulatorDriver.MoveAxis("AXIS_ELEVATOR_SET", 1200));
        WaitFor(() => sim.AxisTraffic().GetValueOrDefault("AXIS_ELEVATOR_SET") == (2, 1200));
        // The rudder axis was never moved, so it has no entry at all.
        Assert.False(sim.AxisTraffic().ContainsKey("AXIS_RUDDER_SET"));
    }

    [Fact]
    public void S7_reads_an_airports_facility_records_into_its_approaches()
    {
        // The KSEA fix record has parent id 100, which matches the approach's unique id, so it
        // becomes that approach's initial fix. The KPDX record must not appear in the decoded
        // catalog.
        SimulatorDriver.AddFacility("KSEA", 5, 1, 100, CoreJobTests.ApproachPayload(4, 'Z', 16, 2, "CF16R"));
        SimulatorDriver.AddFacility("KSEA", 6, 100, 101, "ALKIA   "u8.ToArray());
        SimulatorDriver.AddFacility("KPDX", 6, 100, 102, "OTHER   "u8.ToArray());
        // Asked before the first connection, the request is dropped and the definition is made once connected.
        SimulatorDriver.SetRunning(false);
        var sim = Start(waitForConnection: false);
        WaitFor(() => sim.SimulatorAbsent);
        // Before any connection, the request returns empty once its 100 ms timeout runs out.
        Assert.Empty(sim.Facility("KSEA", 50, ["OPEN AIRPORT", "OPEN APPROACH"], TimeSpan.FromMilliseconds(100)));
        SimulatorDriver.SetRunning(true);
        WaitFor(() => sim.Connected && sim.AircraftTitle is not null, 8);

        var reply = sim.Facility("KSEA", 50, ["OPEN AIRPORT", "OPEN APPROACH"], TimeSpan.FromSeconds(3));
        var catalog = ApproachCatalog.Decode("KSEA", reply.Select(r => new FacilityRecord(r.Type, r.ParentId, r.UniqueId, r.Data)));
        var only = Assert.Single(catalog.Approaches);
        Assert.Equal((4, 'Z', 16, 2, "CF16R"), (only.Type, only.Suffix, only.RunwayNumber, only.RunwayDesignator, only.FinalApproachFix));
        Assert.Equal(["ALKIA"], only.InitialApproachFixes);
    }

    [Fact]
    public void S8_follows_pause_running_frames_motion_and_what_it_does_not_know()
    {
        SimulatorDriver.SetNumber("MOTION SIMULATION", 1);
        var sim = Start();
        Assert.Equal("Boeing 777-200ER", sim.AircraftTitle);
        WaitFor(() => sim.Motion == true);
        // Paused is null until a pause event has arrived.
        Assert.Null(sim.Paused);

        SimulatorDriver.FireSystemEvent("Pause", 1);
        SimulatorDriver.FireSystemEvent("Sim", 1);
        SimulatorDriver.FireSystemEvent("PauseFrame", 0);
        SimulatorDriver.FireSystemEvent("Frame", 0);
        WaitFor(() => sim.FrameEvents == 1);
        Assert.True(sim.Paused);
        Assert.True(sim.Running);
        // PauseFrame fired and then a Frame fired, and PausedAtVisualFrame is still true after
        // that first Frame. The next Frame clears it.
        Assert.True(sim.PausedAtVisualFrame);
        Assert.NotEqual(DateTime.MinValue, sim.LastPauseFrameUtc);

        SimulatorDriver.FireSystemEvent("Frame", 0);
        WaitFor(() => sim.FrameEvents == 2);
        Assert.False(sim.PausedAtVisualFrame);
        sim.DisprovePause();
        Assert.False(sim.Paused);

        SimulatorDriver.Send((uint)DispatchKind.Exception, 7);
        SimulatorDriver.Send(99);
        SimulatorDriver.Send(99);
        // Kind 99 is not a known dispatch, so it is counted per kind. The exception dispatch
        // carries 7, which Exceptions returns.
        WaitFor(() => sim.UnknownDispatchKinds().GetValueOrDefault(99u) == 2);
        Assert.Equal([7u], sim.Exceptions());
    }

    [Fact]
    public void S9_a_detailed_recording_holds_the_sessions_framed_records()
    {
        var sim = Start();
        sim.SetDetailedRecording(true);
        SimulatorDriver.SetNumber("INDICATED ALTITUDE", 5000);
        WaitFor(() => _states.Any(s => s.AltitudeFt == 5000));
        sim.SetDetailedRecording(false);

        var file = Assert.Single(Directory.GetFiles(_recordings, "session-*.raw"));
        var bytes = File.ReadAllBytes(file);
        var header = System.Text.Encoding.ASCII.GetString(bytes).Split('\n').First(l => l.StartsWith("simvars "));
        // The recording holds a header line starting with "simvars ", and its third
        // space-separated token must equal the simvar payload size.
        Assert.Equal(AircraftSimVars.PayloadSize.ToString(), header.Split(' ')[2]);
    }

    [Fact]
    public void S9_pruning_deletes_the_oldest_sessions_down_to_the_budget_and_keeps_the_newest()
    {
        foreach (var (name, size) in new[] { ("session-20260101T000000000Z.raw", 60), ("session-20260102T000000000Z.raw", 60), ("session-20260103T000000000Z.raw", 200) })
            File.WriteAllBytes(Path.Combine(_recordings, name), new byte[size]);
        // The budget is 100 bytes, and the existing sessions are 60, 60 and 200 bytes. The test
        // expects both 60-byte files to be deleted, while the 200-byte newest one is kept along
        // with the new session, leaving two files.
        using var recorder = new SessionRecorder(_recordings, 100);
        recorder.SetDetailed(true);
        recorder.BeginSession();
        recorder.Note("hello");
        Assert.True(recorder.Active);
        WaitFor(() => !File.Exists(Path.Combine(_recordings, "session-20260102T000000000Z.raw")));
        Assert.False(File.Exists(Path.Combine(_recordings, "session-20260101T000000000Z.raw")));
        Assert.True(File.Exists(Path.Combine(_recordings, "session-20260103T000000000Z.raw")));
        Assert.Equal(2, Directory.GetFiles(_recordings).Length);
    }

    [Fact]
    public void S10_probes_the_configured_path_first_and_starting_keeps_it()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "SimConnect.dll");
        SimConnectDllLocator.Register(dll);
        Start();
        // The registered path is returned first and survives Start. A registered path to a file
        // that does not exist makes ProbePath return null.
        Assert.Equal(dll, SimConnectDllLocator.ProbePath());
        SimConnectDllLocator.Register(Path.Combine(_recordings, "missing.dll"));
        Assert.Null(SimConnectDllLocator.ProbePath());
    }
}
