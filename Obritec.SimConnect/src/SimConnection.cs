/*
 * Runs one background thread that owns a SimConnect handle. The thread opens the connection, waits
 * for the simulator's opening message, and registers data definitions, requests and event
 * subscriptions. It then loops: it sends queued commands and pumps incoming dispatches. Public
 * methods run on other threads and do not call SimConnect themselves; they push onto concurrent
 * queues or set interlocked flags, and the loop drains them on its own thread. Each dispatch is
 * matched by kind and by request or event id, then recorded and decoded for the constructor's
 * callbacks or kept in a property. A quit, a silence or a failed setup drops the handle and clears
 * per-session state, and the loop reconnects after a delay.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using Obritec.Core.Pmdg;
using Obritec.Core.Sim;

namespace Obritec.SimConnect;

/// <summary>
/// Talks to the simulator through SimConnect on a thread of its own.
/// </summary>
public sealed class SimConnection : IDisposable
{
    /// <summary>
    /// The name passed to SimConnect_Open for this client.
    /// </summary>
    private const string ClientName = "OBRITEC";

    /// <summary>
    /// How long WaitForHandshake pumps for the opening message before the new handle is given up.
    /// </summary>
    private static readonly TimeSpan HandshakeTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Wait between failed connection attempts when the last answer was not a refusal.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Longer wait used while Refused is set, so a simulator that keeps saying no is not asked
    /// every two seconds.
    /// </summary>
    private static readonly TimeSpan RefusedDelay = TimeSpan.FromSeconds(10);

    // A connected session that says nothing for this long gets its handle dropped.
    private static readonly TimeSpan SilenceAfter = TimeSpan.FromSeconds(5);

    // A button is a press and a release, not a value. The release is queued behind
    // every press.
    private static readonly TimeSpan ReleaseAfter = TimeSpan.FromMilliseconds(120);

    // PMDG flap events by detent.
    private static readonly Dictionary<int, uint> FlapEvents = new()
    {
        [0] = PmdgSdkConstants.EVT_CONTROL_STAND_FLAPS_LEVER_0,
        [1] = PmdgSdkConstants.EVT_CONTROL_STAND_FLAPS_LEVER_1,
        [5] = PmdgSdkConstants.EVT_CONTROL_STAND_FLAPS_LEVER_5,
        [15] = PmdgSdkConstants.EVT_CONTROL_STAND_FLAPS_LEVER_15,
        [20] = PmdgSdkConstants.EVT_CONTROL_STAND_FLAPS_LEVER_20,
        [25] = PmdgSdkConstants.EVT_CONTROL_STAND_FLAPS_LEVER_25,
        [30] = PmdgSdkConstants.EVT_CONTROL_STAND_FLAPS_LEVER_30,
    };

    // The identity last reported, so the same one is said once.
    private SimulatorIdentity? _saidLast;

    /// <summary>
    /// Callbacks run on the simconnect thread, inside Handle, each time the matching block arrives.
    /// </summary>
    private readonly Action<AircraftStateFrame> _onAircraftState;
    private readonly Action<PmdgData777> _onPmdgData;
    private readonly Action<int, CduScreenModel> _onCduScreen;
    private readonly Action<Boeing737Frame> _onBoeing737;
    /// <summary>
    /// Owns the recording sessions; BeginSession runs on each connect and EndSession on each
    /// Disconnect.
    /// </summary>
    private readonly SessionRecorder _recorder;
    /// <summary>
    /// Request id for the input-event enumeration, set in Register and matched in Handle when pages
    /// arrive.
    /// </summary>
    private uint _inputEventsRequest;
    // Whether the next pass asks the sim what input events this aircraft declares.
    // It is asked once per aircraft rather than once per pass.
    private int _refreshInputEvents;
    // Input events the current aircraft declares, by name.
    private readonly Dictionary<string, ulong> _inputEvents = [];

    // (name, value, not before) where the timestamp is the release moment for a press.
    private readonly ConcurrentQueue<(string Name, double Value, DateTime Due)> _inputEventsOut = new();
    /// <summary>
    /// Created in Start; Dispose waits on it for a short while.
    /// </summary>
    private Thread? _thread;
    /// <summary>
    /// Zero means no connection; Connected reads only this field.
    /// </summary>
    private nint _handle = nint.Zero;
    /// <summary>
    /// Shared counter behind NextId. Disconnect does not reset it, so ids keep growing across
    /// reconnects and no id from an old session is reused.
    /// </summary>
    private uint _nextId;

    /// <summary>
    /// Request and definition ids below are filled by Register on each connect and compared in
    /// Handle to route incoming blocks.
    /// </summary>
    private uint _aircraftRequest;
    private uint _boeing737Request;
    /// <summary>
    /// Second request id over the same 737 definition, used for one-shot reads so its answers reach
    /// the same case in Handle as the per-frame ones.
    /// </summary>
    private uint _boeing737OnceRequest;
    private uint _boeing737Definition;
    /// <summary>
    /// Set to 1 by Handle when the aircraft title changes; SendQueued exchanges it back to 0 and
    /// asks for one 737 read.
    /// </summary>
    private int _refreshBoeing737;
    // A block that does not match its declared size is said once rather than every pump.
    private bool _boeing737SizeNoted;

    /// <summary>
    /// Request id for the changed-only subscription to the aircraft's broadcast data area.
    /// </summary>
    private uint _pmdgRequest;

    /// <summary>
    /// Fixed request id for every facility request; Handle only keeps FacilityData and
    /// FacilityDataEnd carrying it.
    /// </summary>
    private const uint FacilityRequestId = 901;
    /// <summary>
    /// Facility records for the current Facility call. This list also serves as the lock for
    /// _facilityDone, _unknownKinds, _exceptions and _axisTraffic, which are written on the
    /// simconnect thread and read from others.
    /// </summary>
    private readonly List<(uint Type, uint ParentId, uint UniqueId, byte[] Data)> _facility = [];
    /// <summary>
    /// Set by the FacilityDataEnd dispatch; the Facility method polls it to stop waiting.
    /// </summary>
    private bool _facilityDone;
    /// <summary>
    /// Facility definition ids already sent on this connection, so the fields of a definition are
    /// added once; cleared on Disconnect.
    /// </summary>
    private readonly HashSet<uint> _facilityDefined = [];
    /// <summary>
    /// Facility asks queued by the Facility method and sent by SendQueued.
    /// </summary>
    private readonly ConcurrentQueue<(string Icao, uint DefineId, IReadOnlyList<string> Definition)> _facilityRequests = new();

    /// <summary>
    /// Event ids for the Pause, Sim, PauseFrame and Frame system events, assigned in Register.
    /// </summary>
    private uint _pauseEvent;
    private uint _simEvent;
    private uint _pauseFrameEvent;
    private uint _frameEvent;
    /// <summary>
    /// Request ids for the changed-only motion and title reads.
    /// </summary>
    private uint _motionRequest;
    private uint _titleRequest;

    /// <summary>
    /// Definition used with an InitPosition struct when Teleport is called with viaStruct.
    /// </summary>
    private uint _positionDefinition;
    /// <summary>
    /// Definition of nine float64 variables, in the order the PlanePosition struct is sent in.
    /// </summary>
    private uint _planePositionDefinition;
    /// <summary>
    /// Definition of the three control-surface positions written each pass while _controls is set.
    /// </summary>
    private uint _controlsDefinition;
    /// <summary>
    /// Held controls; while non-null SendQueued writes them on every pass, not once.
    /// </summary>
    private Native.FlightControls? _controls;
    /// <summary>
    /// Interlocked flags, 1 meaning the next Run pass should act; the loop exchanges each back to 0
    /// so a request is served once.
    /// </summary>
    private int _refreshCdus;
    private int _maskAxes;
    /// <summary>
    /// Client data area and definition for the command block that SendQueued writes each queued
    /// event into.
    /// </summary>
    private uint _controlArea;
    private uint _controlDefinition;
    /// <summary>
    /// PauseFrame events counted since the last Frame event; Handle turns it into
    /// PausedAtVisualFrame and resets it.
    /// </summary>
    private int _pauseFramesThisFrame;

    /// <summary>
    /// Queued commands for the command block: event id and parameter.
    /// </summary>
    private readonly ConcurrentQueue<(uint EventId, uint Parameter)> _outbound = new();
    private readonly ConcurrentQueue<(string Name, uint Data)> _simEvents = new();
    private readonly ConcurrentQueue<InitPosition> _teleports = new();
    private readonly ConcurrentQueue<Native.PlanePosition> _planeMoves = new();
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>
    /// Counts of dispatch kinds not known to DispatchMessage, keyed by the raw kind field.
    /// </summary>
    private readonly Dictionary<uint, int> _unknownKinds = [];
    private readonly List<uint> _exceptions = [];
    /// <summary>
    /// Client event id to event name for axes masked on this connection; a non-empty map stops
    /// MaskAxes from running again.
    /// </summary>
    private readonly Dictionary<uint, string> _maskedAxes = [];
    /// <summary>
    /// Per masked axis name, how many events were heard and the last value.
    /// </summary>
    private readonly Dictionary<string, (int Seen, int Last)> _axisTraffic = [];
    /// <summary>
    /// Per CDU area index: the changed-only request, the one-shot request, the client area id and
    /// the definition. The index is also the unit number handed to the screen callback.
    /// </summary>
    private readonly uint[] _cduRequests = new uint[PmdgSdkConstants.CduAreaNames.Count];
    private readonly uint[] _cduOnceRequests = new uint[PmdgSdkConstants.CduAreaNames.Count];
    private readonly uint[] _cduAreas = new uint[PmdgSdkConstants.CduAreaNames.Count];
    private readonly uint[] _cduDefinitions = new uint[PmdgSdkConstants.CduAreaNames.Count];
    /// <summary>
    /// Sim event names already mapped to client event ids on this connection, so each name is
    /// mapped once.
    /// </summary>
    private readonly Dictionary<string, uint> _mappedSimEvents = [];

    // PauseFrame keeps firing while paused, so a gap in it says the sim is running.
    // The frame event fires once per drawn frame.
    public DateTime LastPauseFrameUtc { get; private set; } = DateTime.MinValue;
    /// <summary>
    /// Time of the last dispatch of any kind; Run drops the handle once it is more than
    /// SilenceAfter old.
    /// </summary>
    private DateTime _lastDispatchUtc = DateTime.MinValue;
    /// <summary>
    /// Time of the last Frame event, or DateTime.MinValue before the first and after a disconnect.
    /// </summary>
    public DateTime LastFrameEventUtc { get; private set; } = DateTime.MinValue;

    /// <summary>
    /// Stores the four callbacks and creates the recorder; nothing is opened until Start.
    /// </summary>
    public SimConnection(
        string recordingDirectory,
        Action<AircraftStateFrame> onAircraftState,
        Action<PmdgData777> onPmdgData,
        Action<int, CduScreenModel> onCduScreen,
        Action<Boeing737Frame> onBoeing737)
    {
        _onAircraftState = onAircraftState;
        _onPmdgData = onPmdgData;
        _onCduScreen = onCduScreen;
        _onBoeing737 = onBoeing737;
        // Five gigabytes of recordings at most.
        _recorder = new SessionRecorder(recordingDirectory, 5L * 1024 * 1024 * 1024);
    }

    /// <summary>
    /// True from the moment TryConnect stores a handle, which is before the handshake and Register
    /// finish.
    /// </summary>
    public bool Connected => _handle != nint.Zero;

    // A missing library is a different answer from a refused connection.
    public bool SimulatorAbsent { get; private set; }

    // Null until a pause event has been heard; after that it is whether present.
    public bool? Paused { get; private set; }

    // Whether any PauseFrame arrived since the previous Frame.
    public bool PausedAtVisualFrame { get; private set; }
    /// <summary>
    /// Count of Frame events since the last disconnect; Disconnect does not reset it.
    /// </summary>
    public long FrameEvents { get; private set; }

    // A caller that learns the sim was unpaused without an event saying so calls this,
    // so the next Status does not hand the old reading straight back.
    public void DisprovePause()
    {
        // Only a true reading is overturned; null stays null, so an unknown state is not turned
        // into a known one.
        if (Paused == true)
        {
            Paused = false;
            _recorder.Note("pause report disproved by silence from the pause frames");
        }
    }
    /// <summary>
    /// Counts teleports and variable moves handed to SimConnect, whether or not the call was
    /// accepted.
    /// </summary>
    public long TeleportsSent { get; private set; }

    // Read from the MOTION SIMULATION variable.
    public bool? Motion { get; private set; }
    // The aircraft package's own title.
    public string? AircraftTitle { get; private set; }

    // What the simulator said it is. Null until the handshake arrives.
    public SimulatorIdentity? Identity { get; private set; }

    // What the simulator said it is when the answer was no, so a client can be told
    // plainly why the app will not work.
    public SimulatorIdentity? Refused { get; private set; }

    // Whether the sim is running, as the Sim event last said.
    public bool? Running { get; private set; }

    public void Start()
    {
        // Before the thread opens a connection, because opening one is what binds the
        // library.
        SimConnectDllLocator.Register(null);
        // Background, so a running loop does not keep the process alive at exit.
        _thread = new Thread(Run) { Name = "simconnect", IsBackground = true };
        _thread.Start();
    }

    // Every outbound value is dropped while there is no open handle, and the drop is
    // recorded.
    private bool CanSend(string what)
    {
        // Checked on the calling thread when a value is queued; the handle can still close before
        // the loop sends it, and then Disconnect clears the queue.
        if (Connected)
        {
            return true;
        }
        _recorder.Note($"dropped {what}: not connected");
        return false;
    }

    // Presses the event for one flap detent. A detent with no event listed in
    // FlapEvents is refused rather than guessed at.
    public bool SelectFlapLabel(int label)
    {
        // Only the keys in FlapEvents are accepted; for example 10 finds no entry and is refused
        // and noted, while 15 queues its lever event.
        if (!FlapEvents.TryGetValue(label, out var eventId))
        {
            _recorder.Note($"refused flaps {label}: no such detent on this aircraft");
            return false;
        }
        if (!CanSend($"flaps {label}"))
        {
            return false;
        }
        // The event goes through the command block with a left-click parameter, as a lever click
        // rather than a value.
        _outbound.Enqueue((eventId, PmdgSdkConstants.MOUSE_FLAG_LEFTSINGLE));
        return true;
    }

    // Presses one key on one CDU's keypad.
    public void PressCduKey(int unit, int key)
    {
        if (CanSend($"cdu {unit} key {key}"))
        {
            // PmdgSdkConstants.CduKeyEvent picks the event id from the unit and the key.
            _outbound.Enqueue((PmdgSdkConstants.CduKeyEvent(unit, key), PmdgSdkConstants.MOUSE_FLAG_LEFTSINGLE));
        }
    }

    /// <summary>
    /// The value itself is the event parameter; the int is cast to uint unchecked.
    /// </summary>
    public void SetMcpAltitude(int feet)
    {
        if (CanSend($"mcp altitude {feet}"))
        {
            _outbound.Enqueue((PmdgSdkConstants.EVT_MCP_ALT_SET, (uint)feet));
        }
    }

    /// <summary>
    /// The speed in knots is sent as the parameter, cast the same way as the altitude.
    /// </summary>
    public void SetMcpSpeed(int knots)
    {
        if (CanSend($"mcp speed {knots}"))
        {
            _outbound.Enqueue((PmdgSdkConstants.EVT_MCP_IAS_SET, (uint)knots));
        }
    }

    // A button takes any value it is sent, so a press is sent as a left click.
    public void PushMcpSpeedSwitch()
    {
        if (CanSend("mcp speed window"))
        {
            _outbound.Enqueue((PmdgSdkConstants.EVT_MCP_SPEED_PUSH_SWITCH, PmdgSdkConstants.MOUSE_FLAG_LEFTSINGLE));
        }
    }

    /// <summary>
    /// Turns detailed recording on or off, and starts a session when one is wanted
    /// while connected and none is running.
    /// </summary>
    public void SetDetailedRecording(bool on)
    {
        // Detailed mode is set first, whether or not connected, so a later BeginSession in
        // TryConnect takes it up.
        _recorder.SetDetailed(on);
        // A session is started here only when none is active; once connected, TryConnect has
        // already begun one.
        if (on && Connected && !_recorder.Active)
        {
            _recorder.BeginSession();
        }
    }

    // The masking itself runs on the simconnect thread, which owns the handle and _maskedAxes.
    public void MaskFlightAxes()
    {
        // While not connected the request is dropped without a note, and each new connection
        // starts with no axes masked.
        if (Connected)
        {
            Interlocked.Exchange(ref _maskAxes, 1);
        }
    }

    /// <summary>
    /// Runs only on the simconnect thread, from Run, after the flag set by MaskFlightAxes.
    /// </summary>
    private void MaskAxes()
    {
        string[] events = [
            "AXIS_ELEVATOR_SET", "ELEVATOR_SET",
            "ELEV_UP", "ELEV_DOWN",
            "AXIS_AILERONS_SET", "AILERON_SET",
            "AILERONS_LEFT", "AILERONS_RIGHT",
            "AXIS_RUDDER_SET", "RUDDER_SET",
            "RUDDER_LEFT", "RUDDER_RIGHT",
            "RUDDER_CENTER"];
        // Once any axis is masked on this connection further calls do nothing; if every mapping
        // failed the map stays empty and a later call tries again.
        if (!Connected || _maskedAxes.Count > 0)
        {
            return;
        }
        foreach (var name in events)
        {
            // Each name gets a fresh client id, which is the key Handle matches incoming axis
            // events against.
            var id = NextId();
            // Mapping and adding to notification group 7000 must both succeed for the name to
            // count as masked; && skips the add when the map call failed.
            if (Call($"map {name}", Native.SimConnect_MapClientEventToSimEvent(_handle, id, name)) &&
                Call($"mask {name}", Native.SimConnect_AddClientEventToNotificationGroup(_handle, 7000, id, 1)))
            {
                // Recorded as the id-to-name pair Handle later uses to fill _axisTraffic.
                _maskedAxes[id] = name;
            }
        }
        // The highest priority a group can have and still mask.
        Call("axis group priority", Native.SimConnect_SetNotificationGroupPriority(_handle, 7000, Native.GroupPriorityHighestMaskable));
        // The count is of axes that were mapped and added, not of the thirteen names tried.
        _recorder.Note($"masking {_maskedAxes.Count} flight-control events");
    }

    // All three null releases the controls; otherwise a null axis is held at zero.
    public void SetFlightControls(double? elevator, double? aileron, double? rudder)
    {
        // For example (0.2, null, null) holds elevator at 0.2 and aileron and rudder at 0; (null,
        // null, null) stores null and SendQueued stops writing controls.
        _controls = elevator is null && aileron is null && rudder is null
            ? null
            : new Native.FlightControls { Elevator = elevator ?? 0, Aileron = aileron ?? 0, Rudder = rudder ?? 0 };
        // A released state is noted as three zeros followed by "released".
        _recorder.Note($"controls {(_controls?.Elevator ?? 0):F3} {(_controls?.Aileron ?? 0):F3} {(_controls?.Rudder ?? 0):F3}{(_controls is null ? " released" : "")}");
    }

    /// <summary>
    /// What the sim sent against each masked axis: how often, and the last value.
    /// </summary>
    public IReadOnlyDictionary<string, (int Seen, int Last)> AxisTraffic()
    {
        // Copied under the shared lock so the caller gets a snapshot while Handle keeps counting.
        lock (_facility)
        {
            return new Dictionary<string, (int, int)>(_axisTraffic);
        }
    }

    public void SetMcpHeading(int degrees)
    {
        if (CanSend($"mcp heading {degrees}"))
        {
            // The heading in degrees is the event parameter.
            _outbound.Enqueue((PmdgSdkConstants.EVT_MCP_HDGTRK_SET, (uint)degrees));
        }
    }

    public void SetMcpVertSpeed(int fpm)
    {
        if (CanSend($"mcp vertical speed {fpm}"))
        {
            // The parameter is the rate plus 10000, so -1500 fpm is sent as 8500 and +2000 as
            // 12000; any rate down to -10000 stays non-negative before the uint cast.
            _outbound.Enqueue((PmdgSdkConstants.EVT_MCP_VS_SET, (uint)(fpm + 10000)));
        }
    }

    /// <summary>
    /// Pushes one named flight-mode control. An unknown name sends nothing.
    /// </summary>
    public void PressMcpSwitch(string name)
    {
        // Names are matched exactly and case-sensitively; anything else maps to 0.
        var id = name switch
        {
            "ap" => PmdgSdkConstants.EVT_MCP_AP_L_SWITCH,
            "at" => PmdgSdkConstants.EVT_MCP_AT_ARM_SWITCH_L,
            "lnav" => PmdgSdkConstants.EVT_MCP_LNAV_SWITCH,
            "vnav" => PmdgSdkConstants.EVT_MCP_VNAV_SWITCH,
            "flch" => PmdgSdkConstants.EVT_MCP_LVL_CHG_SWITCH,
            "hdgHold" => PmdgSdkConstants.EVT_MCP_HDG_HOLD_SWITCH,
            "altHold" => PmdgSdkConstants.EVT_MCP_ALT_HOLD_SWITCH,
            "vs" => PmdgSdkConstants.EVT_MCP_VS_SWITCH,
            "loc" => PmdgSdkConstants.EVT_MCP_LOC_SWITCH,
            "app" => PmdgSdkConstants.EVT_MCP_APP_SWITCH,
            "headingWindow" => PmdgSdkConstants.EVT_MCP_HEADING_PUSH_SWITCH,
            "altitudeWindow" => PmdgSdkConstants.EVT_MCP_ALTITUDE_PUSH_SWITCH,
            "disengage" => PmdgSdkConstants.EVT_MCP_DISENGAGE_BAR,
            _ => 0u,
        };
        // A zero id means the name was unknown, and nothing is queued or noted.
        if (id != 0 && CanSend($"mcp {name}"))
        {
            _outbound.Enqueue((id, PmdgSdkConstants.MOUSE_FLAG_LEFTSINGLE));
        }
    }

    public void PressBaroStandard()
    {
        if (CanSend("baro std"))
        {
            _outbound.Enqueue((PmdgSdkConstants.EVT_EFIS_CPT_BARO_STD, PmdgSdkConstants.MOUSE_FLAG_LEFTSINGLE));
        }
    }

    public void SetSpeedbrakeLever(string detent)
    {
        // Four named detents; any other text maps to 0 and queues nothing.
        var id = detent switch
        {
            "down" => PmdgSdkConstants.EVT_CONTROL_STAND_SPEED_BRAKE_LEVER_DOWN,
            "arm" => PmdgSdkConstants.EVT_CONTROL_STAND_SPEED_BRAKE_LEVER_ARM,
            "50" => PmdgSdkConstants.EVT_CONTROL_STAND_SPEED_BRAKE_LEVER_50,
            "flight" => PmdgSdkConstants.EVT_CONTROL_STAND_SPEED_BRAKE_LEVER_UP,
            _ => 0u,
        };
        if (id != 0 && CanSend($"speedbrake {detent}"))
        {
            _outbound.Enqueue((id, PmdgSdkConstants.MOUSE_FLAG_LEFTSINGLE));
        }
    }

    public void SetGearLever(bool down)
    {
        if (CanSend(down ? "gear down" : "gear up"))
        {
            // The same gear event in both directions; a left click for down and a right click for
            // up.
            _outbound.Enqueue((PmdgSdkConstants.EVT_GEAR_LEVER, down
                ? PmdgSdkConstants.MOUSE_FLAG_LEFTSINGLE
                : PmdgSdkConstants.MOUSE_FLAG_RIGHTSINGLE));
        }
    }

    // Ask for a fresh round of screen images.
    public void RefreshCduScreens() => Interlocked.Exchange(ref _refreshCdus, 1);

    /// <summary>
    /// Queued by name; the loop maps the name to a client event the first time it is seen on a
    /// connection.
    /// </summary>
    public void SendSimEvent(string name, uint data = 0)
    {
        if (CanSend($"sim event {name}"))
        {
            _simEvents.Enqueue((name, data));
        }
    }

    // A declared input event takes a float64.
    public void SetInputEvent(string name, double value)
    {
        if (CanSend($"input event {name}"))
        {
            // Due now, so SendQueued sends it on its next pass unless an earlier item in the queue
            // is not yet due.
            _inputEventsOut.Enqueue((name, value, DateTime.UtcNow));
        }
    }

    // A momentary push is a value and the release behind it.
    public void PressInputEvent(string name)
    {
        if (CanSend($"input event {name}"))
        {
            // One timestamp for both entries, so the release is due exactly ReleaseAfter after the
            // press.
            var now = DateTime.UtcNow;
            _inputEventsOut.Enqueue((name, 1.0, now));
            // Queued behind the press; SendQueued sends items in order and waits for each due
            // time, so the release goes out on the first pass at least 120 ms later.
            _inputEventsOut.Enqueue((name, 0.0, now + ReleaseAfter));
        }
    }

    // Without viaStruct the position is written through the plane's own variables;
    // with it, as an initial position.
    public void Teleport(double lat, double lon, double altFt, double? speedKt, double headingDeg, bool viaStruct)
    {
        // Both paths are refused together while not connected.
        if (!CanSend("teleport"))
        {
            return;
        }
        // The variable path sends a PlanePosition with level attitude, zero sideways and vertical
        // body speed, and forward body speed from the knots given.
        if (!viaStruct)
        {
            // Body velocity is in feet per second.
            _planeMoves.Enqueue(new Native.PlanePosition
            {
                Latitude = lat, Longitude = lon, Altitude = altFt,
                Pitch = 0, Bank = 0, Heading = headingDeg,
                VelocityX = 0, VelocityY = 0, VelocityZ = (speedKt ?? 0) * Native.FeetPerSecondPerKnot,
            });
            // The struct path is skipped, so one call queues one move only.
            return;
        }
        // The struct path sends an InitPosition through the definition set up in Register.
        _teleports.Enqueue(new InitPosition
        {
            Latitude = lat,
            Longitude = lon,
            Altitude = altFt,
            Pitch = 0,
            Bank = 0,
            Heading = headingDeg,
            OnGround = 0,
            Airspeed = speedKt is null ? Native.AirspeedKeep : (uint)(int)Math.Round(speedKt.Value),
        });
    }

    /// <summary>
    /// The loop runs until Dispose cancels the token; cancelling also wakes every WaitOne below at
    /// once.
    /// </summary>
    private void Run()
    {
        while (!_stopping.IsCancellationRequested)
        {
            // A pass with no handle only tries to connect; nothing is sent or pumped until
            // TryConnect returns true.
            if (!Connected && !TryConnect())
            {
                // A refused identity waits RefusedDelay; a missing library or other failure waits
                // RetryDelay.
                _stopping.Token.WaitHandle.WaitOne(Refused is null ? RetryDelay : RefusedDelay);
                continue;
            }
            // Flags are cleared as they are read, so several requests made between passes cause
            // one action.
            if (Interlocked.Exchange(ref _refreshCdus, 0) == 1)
            {
                RequestCduScreens();
            }
            if (Interlocked.Exchange(ref _maskAxes, 0) == 1)
            {
                MaskAxes();
            }
            // Commands go out before pumping, so replies to this pass's requests can come back in
            // the same Pump.
            SendQueued();
            // Sleeps 10 ms only when nothing was received, so a busy stream is drained without
            // pausing.
            if (Pump() == 0)
            {
                _stopping.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(10));
            }

            // The silence check uses the time of the last dispatch of any kind; Frame events
            // normally keep it fresh.
            if (Connected && DateTime.UtcNow - _lastDispatchUtc > SilenceAfter)
            {
                var note = $"nothing received for {(int)SilenceAfter.TotalSeconds}s; " +
                           "dropping the handle to reconnect";
                Console.WriteLine("sim: " + note);
                _recorder.Note(note);
                // Disconnect leaves Refused alone, so the next TryConnect starts after the next
                // pass with no wait.
                Disconnect();
            }
        }
        // Reached after cancellation, so a live handle is closed and the session ended on the way
        // out.
        Disconnect();
    }

    private bool TryConnect()
    {
        int result;
        nint handle;
        try
        {
            // A load failure of the native library surfaces here as an exception rather than a
            // result code.
            result = Native.SimConnect_Open(
                out handle, ClientName, nint.Zero, 0, nint.Zero, Native.OpenConfigIndexLocal);
        }
        catch (Exception e) when (e is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        {
            // No usable library on this machine.
            Absent();
            return false;
        }
        if (result != Native.S_OK)
        {
            // E_FAIL is treated as no simulator present; other failure codes return false without
            // changing SimulatorAbsent or Refused.
            if (result == Native.E_FAIL)
            {
                Absent();
            }
            return false;
        }
        SimulatorAbsent = false;
        // The native handle is committed only here, where it is known to be a live
        // connection.
        _handle = handle;

        // The handshake settles whether this handle is worth anything before anything
        // is asked of it.
        if (!WaitForHandshake())
        {
            // No opening message within HandshakeTimeout, or a stop request, closes the handle
            // again.
            Disconnect();
            return false;
        }
        // An identity that was read and is not supported is kept in Refused for clients; a null
        // identity lets setup go on.
        if (Identity is { } identity && !identity.Supported)
        {
            Refused = identity;
            Disconnect();
            return false;
        }
        // A supported or unread identity clears an earlier refusal.
        Refused = null;

        // Starts the silence clock now, so Register and the first dispatches have SilenceAfter to
        // arrive.
        _lastDispatchUtc = DateTime.UtcNow;
        // The session begins before Register so its failures are noted in the new session.
        _recorder.BeginSession();
        // If any counted registration step failed the whole connection is dropped and retried, and
        // Disconnect ends the session just begun.
        if (!Register())
        {
            Disconnect();
            return false;
        }
        return true;
    }

    /// <summary>
    /// A missing simulator clears Refused, so Run waits RetryDelay, not RefusedDelay.
    /// </summary>
    private void Absent()
    {
        SimulatorAbsent = true;
        Refused = null;
    }

    // Only the handshake's own response counts.
    private bool WaitForHandshake()
    {
        // Pumps every 20 ms until the deadline; other messages that arrive meanwhile are still
        // handled.
        var deadline = DateTime.UtcNow + HandshakeTimeout;
        while (DateTime.UtcNow < deadline && !_stopping.IsCancellationRequested)
        {
            // True only when a dispatch of kind Open was seen in this Pump, not just any message.
            if (Pump(DispatchKind.Open))
            {
                return true;
            }
            _stopping.Token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(20));
        }
        return false;
    }

    /// <summary>
    /// Passes S_OK through as true; any other code is noted with its name, for example -1 shown as
    /// 0xFFFFFFFF, and returns false.
    /// </summary>
    private bool Call(string what, int result)
    {
        if (result != Native.S_OK)
        {
            _recorder.Note($"{what} refused, 0x{result:X8}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Every definition and request gets a new id from NextId, so the ids stored in fields are
    /// valid for this connection only. Steps joined with &amp;= count toward the result; the loops
    /// and most calls run on after a failure so every failure is noted in one pass.
    /// </summary>
    private bool Register()
    {
        var ok = true;
        var aircraftDefinition = NextId();
        // Each aircraft variable is added as float64 in the order of AircraftSimVars.Set, which is
        // the order AircraftStateDecoder reads from the block.
        foreach (var (name, unit) in AircraftSimVars.Set)
        {
            ok &= Call(name, Native.SimConnect_AddToDataDefinition(
                _handle, aircraftDefinition, name, unit, Native.DataTypeFloat64, 0.0f, Native.SimConnectUnused));
        }
        _aircraftRequest = NextId();
        // Sent every sim frame with no changed flag, so an aircraft state block arrives each
        // frame.
        ok &= Call("request aircraft state",
            Native.SimConnect_RequestDataOnSimObject(
                _handle, _aircraftRequest, aircraftDefinition, Native.ObjectIdUser, Native.PeriodSimFrame, 0, 0, 0, 0));

        _boeing737Definition = NextId();
        foreach (var (name, unit) in Boeing737SimVars.Set)
        {
            ok &= Call(name, Native.SimConnect_AddToDataDefinition(
                _handle, _boeing737Definition, name, unit, Native.DataTypeFloat64, 0.0f, Native.SimConnectUnused));
        }
        _boeing737Request = NextId();
        _boeing737OnceRequest = NextId();
        // Per-frame but with the changed flag, so 737 blocks arrive only when a value in them
        // changes.
        ok &= Call("request 737 state",
            Native.SimConnect_RequestDataOnSimObject(
                _handle, _boeing737Request, _boeing737Definition, Native.ObjectIdUser, Native.PeriodSimFrame,
                Native.DataRequestFlagChanged, 0, 0, 0));

        // The broadcast area is read as one raw block of DataStructSize bytes from offset 0.
        var clientAreaId = NextId();
        var receiveDefinition = NextId();
        _pmdgRequest = NextId();

        ok &= Call("PMDG_777X_Data",
            Native.SimConnect_MapClientDataNameToID(_handle, PmdgSdkConstants.DataAreaName, clientAreaId));
        ok &= Call("define broadcast block",
            Native.SimConnect_AddToClientDataDefinition(_handle, receiveDefinition,
                0, PmdgSdkConstants.DataStructSize, 0.0f, Native.SimConnectUnused));
        // On-set and changed-only, so a block arrives when the aircraft writes its area and the
        // content differs.
        ok &= Call("request broadcast",
            Native.SimConnect_RequestClientData(_handle, clientAreaId, _pmdgRequest, receiveDefinition,
                Native.ClientDataPeriodOnSet, Native.ClientDataRequestFlagChanged, 0, 0, 0));

        _positionDefinition = NextId();
        // One field of the InitPosition data type, matching the struct SendQueued writes for
        // struct teleports.
        ok &= Call("define position", Native.SimConnect_AddToDataDefinition(_handle, _positionDefinition,
            "Initial Position", null, Native.DataTypeInitPosition, 0.0f, Native.SimConnectUnused));

        _planePositionDefinition = NextId();
        // The order here must match the field order of Native.PlanePosition, since the struct is
        // sent as a single block.
        foreach (var (name, unit) in new (string, string)[]
        {
            ("PLANE LATITUDE", "degrees"), ("PLANE LONGITUDE", "degrees"), ("PLANE ALTITUDE", "feet"),
            ("PLANE PITCH DEGREES", "degrees"), ("PLANE BANK DEGREES", "degrees"),
            ("PLANE HEADING DEGREES TRUE", "degrees"),
            ("VELOCITY BODY X", "feet per second"), ("VELOCITY BODY Y", "feet per second"),
            ("VELOCITY BODY Z", "feet per second"),
        })
        {
            ok &= Call("define " + name, Native.SimConnect_AddToDataDefinition(_handle,
                _planePositionDefinition, name, unit, Native.DataTypeFloat64, 0.0f, Native.SimConnectUnused));
        }

        _controlsDefinition = NextId();
        // Order must match Native.FlightControls: elevator, aileron, rudder.
        foreach (var slot in new[] { "ELEVATOR POSITION", "AILERON POSITION", "RUDDER POSITION" })
        {
            ok &= Call("define " + slot, Native.SimConnect_AddToDataDefinition(_handle, _controlsDefinition,
                slot, "position", Native.DataTypeFloat64, 0.0f, Native.SimConnectUnused));
        }

        // The four system events; Handle routes Event and EventFrame dispatches by these ids.
        _pauseEvent = NextId();
        ok &= Call("subscribe pause", Native.SimConnect_SubscribeToSystemEvent(_handle, _pauseEvent, "Pause"));
        _simEvent = NextId();
        ok &= Call("subscribe sim", Native.SimConnect_SubscribeToSystemEvent(_handle, _simEvent, "Sim"));
        _pauseFrameEvent = NextId();
        ok &= Call("subscribe pause frame", Native.SimConnect_SubscribeToSystemEvent(_handle, _pauseFrameEvent, "PauseFrame"));
        _frameEvent = NextId();
        ok &= Call("subscribe frame", Native.SimConnect_SubscribeToSystemEvent(_handle, _frameEvent, "Frame"));

        var motionDefinition = NextId();
        _motionRequest = NextId();
        // Motion and title are outside the &= chain, so a failure here is only noted and does not
        // drop the connection.
        if (Call("define motion", Native.SimConnect_AddToDataDefinition(_handle, motionDefinition,
            "MOTION SIMULATION", "Bool", Native.DataTypeFloat64, 0.0f, Native.SimConnectUnused)))
        {
            Call("request motion", Native.SimConnect_RequestDataOnSimObject(_handle, _motionRequest,
                motionDefinition, Native.ObjectIdUser, Native.PeriodSimFrame, Native.DataRequestFlagChanged, 0, 0, 0));
        }

        // Allocated here but used only when a title change sets _refreshInputEvents.
        _inputEventsRequest = NextId();
        var titleDefinition = NextId();
        _titleRequest = NextId();
        if (Call("define title", Native.SimConnect_AddToDataDefinition(_handle, titleDefinition,
            "TITLE", null, Native.DataTypeString256, 0.0f, Native.SimConnectUnused)))
        {
            // A changed-only title read; each new title in Handle sets off the 737 and input-event
            // refreshes.
            Call("request title", Native.SimConnect_RequestDataOnSimObject(_handle, _titleRequest,
                titleDefinition, Native.ObjectIdUser, Native.PeriodSimFrame, Native.DataRequestFlagChanged, 0, 0, 0));
        }

        // Each CDU area is mapped, defined as one raw block of CduScreenStructSize bytes and
        // subscribed to on-set changes, with the area index standing for the unit.
        for (var area = 0; area < PmdgSdkConstants.CduAreaNames.Count; area++)
        {
            var name = PmdgSdkConstants.CduAreaNames[area];
            var clientId = NextId();
            _cduAreas[area] = clientId;
            _cduDefinitions[area] = NextId();
            _cduRequests[area] = NextId();
            _cduOnceRequests[area] = NextId();

            ok &= Call(name, Native.SimConnect_MapClientDataNameToID(_handle, name, clientId));
            ok &= Call("define " + name,
                Native.SimConnect_AddToClientDataDefinition(_handle, _cduDefinitions[area],
                    0, PmdgSdkConstants.CduScreenStructSize, 0.0f, Native.SimConnectUnused));
            ok &= Call("request " + name,
                Native.SimConnect_RequestClientData(_handle, clientId, _cduRequests[area],
                    _cduDefinitions[area],
                    Native.ClientDataPeriodOnSet, Native.ClientDataRequestFlagChanged, 0, 0, 0));
        }

        // The screens are also read once straight away, so each unit has an image
        // before it next changes.
        RequestCduScreens();

        _controlArea = NextId();
        _controlDefinition = NextId();
        // The command area is mapped and defined but not read; SendQueued writes each queued
        // command into it.
        ok &= Call("PMDG_777X_Control",
            Native.SimConnect_MapClientDataNameToID(_handle, PmdgSdkConstants.ControlAreaName, _controlArea));
        ok &= Call("define control block",
            Native.SimConnect_AddToClientDataDefinition(_handle, _controlDefinition,
                0, PmdgSdkConstants.ControlStructSize, 0.0f, Native.SimConnectUnused));
        return ok;
    }

    /// <summary>
    /// One-shot reads of every CDU area using the ids filled in by Register, so it must not run
    /// before Register.
    /// </summary>
    private void RequestCduScreens()
    {
        for (var area = 0; area < _cduOnceRequests.Length; area++)
        {
            Call("read " + PmdgSdkConstants.CduAreaNames[area],
                Native.SimConnect_RequestClientData(_handle, _cduAreas[area],
                    _cduOnceRequests[area], _cduDefinitions[area],
                    Native.ClientDataPeriodOnce, 0, 0, 0, 0));
        }
    }

    /// <summary>
    /// Returns the unit index whose changed-only or one-shot request matches, or -1 when neither
    /// array holds the id.
    /// </summary>
    private int CduUnitFor(uint requestId)
    {
        var i = Array.IndexOf(_cduRequests, requestId);
        return i >= 0 ? i : Array.IndexOf(_cduOnceRequests, requestId);
    }

    /// <summary>
    /// Runs only on the simconnect thread and drains every queue in a fixed order: commands,
    /// teleports, moves, controls, one-shot reads, input events, facility asks, sim events.
    /// </summary>
    private void SendQueued()
    {
        while (_outbound.TryDequeue(out var command))
        {
            // A fresh zeroed block of the full control size per command; only the first eight
            // bytes are filled, as event id then parameter in machine byte order.
            var buffer = new byte[PmdgSdkConstants.ControlStructSize];
            BitConverter.TryWriteBytes(buffer.AsSpan(0, 4), command.EventId);
            BitConverter.TryWriteBytes(buffer.AsSpan(4, 4), command.Parameter);

            // Pinned so the address handed to SetClientData stays fixed while native code reads
            // it; freed in finally even if the call throws.
            var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                _recorder.Note($"command {command.EventId} {command.Parameter}");
                Call("send command", Native.SimConnect_SetClientData(_handle, _controlArea, _controlDefinition,
                    0, 0, (uint)buffer.Length, pin.AddrOfPinnedObject()));
            }
            finally
            {
                pin.Free();
            }
        }

        while (_teleports.TryDequeue(out var pose))
        {
            _recorder.Note($"teleport {pose.Latitude:F5} {pose.Longitude:F5} {pose.Altitude:F0}ft " +
                           $"hdg {pose.Heading:F0} spd {pose.Airspeed}");
            // The pose is passed by ref with its marshalled size, going through the InitPosition
            // definition.
            Call("teleport", Native.SimConnect_SetDataOnSimObject(_handle, _positionDefinition,
                Native.ObjectIdUser, 0, 0, (uint)Marshal.SizeOf<InitPosition>(), ref pose));
            TeleportsSent++;
        }

        // Position through the variables themselves.
        while (_planeMoves.TryDequeue(out var move))
        {
            _recorder.Note($"move {move.Latitude:F5} {move.Longitude:F5} {move.Altitude:F0}ft " +
                           $"hdg {move.Heading:F0} vz {move.VelocityZ:F0}ft/s by variables");
            Call("move", Native.SimConnect_SetPlanePosition(_handle, _planePositionDefinition,
                Native.ObjectIdUser, 0, 0, (uint)Marshal.SizeOf<Native.PlanePosition>(), ref move));
            TeleportsSent++;
        }

        // Copied into a local so the same value is used even if SetFlightControls replaces the
        // field meanwhile.
        if (_controls is { } controls)
        {
            Call("controls", Native.SimConnect_SetControlsOnSimObject(_handle, _controlsDefinition,
                Native.ObjectIdUser, 0, 0, (uint)Marshal.SizeOf<Native.FlightControls>(), ref controls));
        }

        // A one-shot read after an aircraft change, answered under _boeing737OnceRequest and
        // handled like the per-frame 737 blocks.
        if (Interlocked.Exchange(ref _refreshBoeing737, 0) == 1)
        {
            Call("read 737 state",
                Native.SimConnect_RequestDataOnSimObject(_handle, _boeing737OnceRequest,
                    _boeing737Definition, Native.ObjectIdUser, Native.PeriodOnce, 0, 0, 0, 0));
        }

        if (Interlocked.Exchange(ref _refreshInputEvents, 0) == 1)
        {
            // Names are cleared before asking again, so input events sent before the new pages
            // arrive find no name and are dropped.
            _inputEvents.Clear();
            Call("enumerate input events",
                Native.SimConnect_EnumerateInputEvents(_handle, _inputEventsRequest));
        }

        // Peeks first so an item not yet due stays at the head; everything queued behind it also
        // waits, keeping order.
        while (_inputEventsOut.TryPeek(out var pending) && pending.Due <= DateTime.UtcNow)
        {
            _inputEventsOut.TryDequeue(out pending);
            // An unknown name is dropped with a note, not retried.
            if (!_inputEvents.TryGetValue(pending.Name, out var hash))
            {
                _recorder.Note($"no input event called {pending.Name} on {AircraftTitle}");
                Console.WriteLine("sim: " + AircraftTitle + " declares no input event called " + pending.Name);
                continue;
            }
            var value = pending.Value;
            _recorder.Note($"input event {pending.Name} {value}");
            // The value is sent by ref as eight bytes of float64.
            Call("set " + pending.Name, Native.SimConnect_SetInputEvent(
                _handle, hash, sizeof(double), ref value));
        }

        while (_facilityRequests.TryDequeue(out var ask))
        {
            // HashSet.Add is false for a definition already sent this connection, so its fields
            // are not added twice.
            if (_facilityDefined.Add(ask.DefineId))
            {
                foreach (var field in ask.Definition)
                {
                    Call("facility " + field, Native.SimConnect_AddToFacilityDefinition(_handle, ask.DefineId, field));
                }
            }
            // Every ask uses FacilityRequestId, so replies to overlapping asks land in the same
            // _facility list.
            Call("request facility",
                Native.SimConnect_RequestFacilityData(_handle, ask.DefineId, FacilityRequestId, ask.Icao, ""));
        }

        while (_simEvents.TryDequeue(out var simEvent))
        {
            // The first send of a name maps it to a new client id; later sends reuse the cached
            // id.
            if (!_mappedSimEvents.TryGetValue(simEvent.Name, out var mapped))
            {
                mapped = NextId();
                if (!Call("map " + simEvent.Name,
                    Native.SimConnect_MapClientEventToSimEvent(_handle, mapped, simEvent.Name)))
                {
                    // A failed mapping drops this event and caches nothing, so the next send of
                    // the name tries the mapping again.
                    continue;
                }
                _mappedSimEvents[simEvent.Name] = mapped;
            }
            _recorder.Note($"sim event {simEvent.Name} {simEvent.Data}");
            // The group id is taken as a priority, the highest.
            Call("transmit " + simEvent.Name,
                Native.SimConnect_TransmitClientEvent(_handle, Native.ObjectIdUser, mapped, simEvent.Data,
                    Native.GroupPriorityHighest,
                    Native.EventFlagGroupIdIsPriority));
        }
    }

    /// <summary>
    /// Returns 1 when at least one message was handled, 0 when none was.
    /// </summary>
    private int Pump(int limit = 64) => Pump(null, limit) ? 1 : 0;

    /// <summary>
    /// Handles up to limit messages. With a kind to watch for, the result is true only if that kind
    /// arrived; without one, true if any message arrived.
    /// </summary>
    private bool Pump(DispatchKind? watchFor, int limit = 64)
    {
        var saw = false;
        for (var i = 0; i < limit; i++)
        {
            // Stops at the first failed call, null pointer or block shorter than the minimum
            // dispatch size; none is an error.
            if (Native.SimConnect_GetNextDispatch(_handle, out var data, out var size) != Native.S_OK
                || data == nint.Zero || size < DispatchMessage.MinimumSize)
            {
                break;
            }

            // Copied into managed memory, since the returned pointer belongs to SimConnect and
            // Handle works on the copy.
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, (int)size);
            // A block DispatchMessage cannot parse is skipped, not counted and not handled.
            if (DispatchMessage.Parse(bytes) is not { } message)
            {
                continue;
            }
            if (message.Kind == DispatchKind.Unknown)
            {
                // The raw kind is read from bytes 8 to 11 of the dispatch to count kinds
                // DispatchMessage does not know.
                var kind = BitConverter.ToUInt32(bytes, 8);
                lock (_facility)
                {
                    _unknownKinds[kind] = _unknownKinds.GetValueOrDefault(kind) + 1;
                }
            }
            if (watchFor is { } wanted && message.Kind == wanted)
            {
                saw = true;
            }
            // Unknown kinds still reach Handle, which refreshes the silence clock and matches no
            // case.
            Handle(in message, bytes);
            if (watchFor is null)
            {
                saw = true;
            }
        }
        return saw;
    }

    /// <summary>
    /// Runs on the simconnect thread only. Case order matters: the when guards pick the first
    /// matching id, so pause and sim events are tested before the masked-axis lookup.
    /// </summary>
    private void Handle(in DispatchMessage message, byte[] bytes)
    {
        // Set for every dispatch, including ones no case handles.
        _lastDispatchUtc = DateTime.UtcNow;
        switch (message.Kind)
        {
            case DispatchKind.Open:
                // Read from the whole dispatch; the property may be null when the opening message
                // does not name the simulator.
                Identity = SimulatorIdentity.Read(bytes);
                // A refused connection repeats on a loop, so the same identity is said
                // once, and a message that changes is still said.
                var identity = Identity;
                // Compared with the last identity printed, so a reconnect loop against the same
                // refusing simulator prints once while a new or changed answer prints again.
                if (identity != _saidLast)
                {
                    _saidLast = identity;
                    Console.WriteLine(identity is { } named
                        ? $"sim: connected to {named}" +
                          (named.Supported ? "" : ", which Galdenex does not work with")
                        : "sim: connected, and the opening message did not say what to");
                    _recorder.Note($"simulator identity: {Identity}");
                }
                break;
            case DispatchKind.Quit:
                // The simulator quitting drops the handle; Run reconnects on a later pass.
                Disconnect();
                break;
            case DispatchKind.Exception:
                _recorder.Note($"simulator rejected a call, exception {message.ExceptionCode}");
                // Exception codes are kept under the shared lock for Exceptions to copy.
                lock (_facility)
                {
                    _exceptions.Add(message.ExceptionCode);
                }
                break;
            case DispatchKind.Event when message.EventId == _pauseEvent:
                // Nonzero event data means paused.
                Paused = message.EventData != 0;
                _recorder.Note($"simulator paused: {Paused}");
                break;
            case DispatchKind.EventFrame when message.EventId == _pauseFrameEvent:
                LastPauseFrameUtc = DateTime.UtcNow;
                // Counts pause frames until the next Frame event consumes the count.
                _pauseFramesThisFrame++;
                break;
            case DispatchKind.EventFrame when message.EventId == _frameEvent:
                // True when at least one PauseFrame came since the previous Frame, for example two
                // pause frames then a frame gives true and resets the count.
                PausedAtVisualFrame = _pauseFramesThisFrame > 0;
                _pauseFramesThisFrame = 0;
                LastFrameEventUtc = DateTime.UtcNow;
                FrameEvents++;
                break;
            case DispatchKind.Event when message.EventId == _simEvent:
                Running = message.EventData != 0;
                _recorder.Note($"simulator running: {Running}");
                break;
            // An event id found in _maskedAxes is counted under its axis name with its data kept
            // as the last value.
            case DispatchKind.Event when _maskedAxes.TryGetValue(message.EventId, out var heardAxis):
                lock (_facility)
                {
                    var (seen, _) = _axisTraffic.GetValueOrDefault(heardAxis);
                    _axisTraffic[heardAxis] = (seen + 1, (int)message.EventData);
                }
                break;
            case DispatchKind.SimObjectData when message.RequestId == _motionRequest:
                var payload = bytes.AsSpan(message.PayloadOffset, message.PayloadLength);
                // The first eight bytes hold the float64 Bool; any nonzero value means motion is
                // on.
                Motion = BitConverter.ToDouble(payload[..8]) != 0;
                _recorder.Note($"motion simulation: {Motion}");
                break;
            case DispatchKind.SimObjectData when message.RequestId == _titleRequest:
                var titleBytes = bytes.AsSpan(message.PayloadOffset, message.PayloadLength);
                // The 256-byte string field is cut at its first zero byte and decoded as UTF-8;
                // with no zero byte the whole payload is used.
                var terminator = titleBytes.IndexOf((byte)0);
                var title = Encoding.UTF8.GetString(terminator < 0 ? titleBytes : titleBytes[..terminator]);
                // Only a different title counts, so repeated reports of the same aircraft ask for
                // nothing again.
                if (title != AircraftTitle)
                {
                    AircraftTitle = title;
                    _recorder.Note($"aircraft title: {title}");
                    Interlocked.Exchange(ref _refreshBoeing737, 1);
                    Interlocked.Exchange(ref _refreshInputEvents, 1);
                }
                break;
            // The is var pattern binds the unit from CduUnitFor and matches only when it is zero
            // or more.
            case DispatchKind.ClientData when CduUnitFor(message.RequestId) is var unit and >= 0:
                var screenBytes = bytes.AsSpan(message.PayloadOffset, message.PayloadLength);
                // Raw screen bytes are recorded under "cdu" plus the unit before decoding.
                _recorder.Write($"cdu{unit}", screenBytes);
                _onCduScreen(unit, CduScreenDecoder.Decode(screenBytes));
                break;
            case DispatchKind.SimObjectData when message.RequestId == _aircraftRequest:
                var sim = bytes.AsSpan(message.PayloadOffset, message.PayloadLength);
                _recorder.Write("simvars", sim);
                // Decoded and handed on with no size check, unlike the 737 block.
                _onAircraftState(AircraftStateDecoder.Decode(sim));
                break;
            case DispatchKind.ClientData when message.RequestId == _pmdgRequest:
                var data = bytes.AsSpan(message.PayloadOffset, message.PayloadLength);
                _recorder.Write("pmdg", data);
                _onPmdgData(PmdgDataDecoder.Decode(data));
                break;
            case DispatchKind.SimObjectData when message.RequestId == _boeing737Request
                                            || message.RequestId == _boeing737OnceRequest:
                var boeing = bytes.AsSpan(message.PayloadOffset, message.PayloadLength);
                // A block whose length differs from the declared payload size is not decoded or
                // recorded; only the first such block on a connection is noted.
                if (boeing.Length != Boeing737SimVars.PayloadSize)
                {
                    if (!_boeing737SizeNoted)
                    {
                        _boeing737SizeNoted = true;
                        _recorder.Note($"737 block is {boeing.Length} bytes, expected {Boeing737SimVars.PayloadSize}");
                    }
                }
                else
                {
                    _recorder.Write("b737", boeing);
                    _onBoeing737(Boeing737Decoder.Decode(boeing));
                }
                break;
            case DispatchKind.EnumerateInputEvents when message.RequestId == _inputEventsRequest:
                // An enumeration arrives as pages; the last one says so.
                if (InputEventList.Parse(bytes.AsSpan(message.PayloadOffset, message.PayloadLength)) is not { } page)
                {
                    _recorder.Note("input events: a page that did not hold its entries");
                    break;
                }
                foreach (var (eventName, eventHash) in page.Events)
                {
                    // Later pages overwrite earlier entries with the same name.
                    _inputEvents[eventName] = eventHash;
                }
                // The note is written once the page marked last arrives, with the total gathered
                // so far.
                if (page.Last)
                {
                    _recorder.Note($"input events: {_inputEvents.Count} declared by {AircraftTitle}");
                }
                break;
            case DispatchKind.FacilityData when message.RequestId == FacilityRequestId:
                lock (_facility)
                {
                    // Type, parent id and unique id are read from bytes 24, 20 and 16 of the
                    // dispatch; the data is a copy of everything from the payload offset to the
                    // end.
                    _facility.Add((BitConverter.ToUInt32(bytes, 24), BitConverter.ToUInt32(bytes, 20),
                        BitConverter.ToUInt32(bytes, 16), bytes[message.PayloadOffset..]));
                }
                break;
            case DispatchKind.FacilityDataEnd when message.RequestId == FacilityRequestId:
                lock (_facility)
                {
                    // Set under the lock the Facility method polls, which ends its wait.
                    _facilityDone = true;
                }
                break;
        }
    }

    /// <summary>
    /// Requests one facility's data and waits up to the given time for all of it.
    /// Each entry is the record's type, parent and own request ids, and its data.
    /// </summary>
    public IReadOnlyList<(uint Type, uint ParentId, uint UniqueId, byte[] Data)> Facility(
        string icao, uint defineId, IReadOnlyList<string> definition, TimeSpan wait)
    {
        // Clears earlier results first, so only replies after this point are gathered, on the
        // caller's thread.
        lock (_facility)
        {
            _facility.Clear();
            _facilityDone = false;
        }
        // The definition and the request are made by SendQueued on the simconnect thread, which owns
        // the handle.
        if (CanSend($"facility {icao}"))
        {
            // When not connected nothing is queued, so the loop below waits out the whole time and
            // returns an empty list.
            _facilityRequests.Enqueue((icao, defineId, definition));
        }

        var deadline = DateTime.UtcNow + wait;
        // Polls every 50 ms; if the end marker has not come by the deadline, whatever records
        // arrived so far are returned.
        while (DateTime.UtcNow < deadline)
        {
            lock (_facility)
            {
                if (_facilityDone)
                {
                    break;
                }
            }
            Thread.Sleep(50);
        }
        lock (_facility)
        {
            // A copy made under the lock, so later replies do not change the returned list.
            return [.. _facility];
        }
    }

    /// <summary>How many dispatches carried a kind this build does not know, by kind.</summary>
    public IReadOnlyDictionary<uint, int> UnknownDispatchKinds()
    {
        // A copy under the shared lock, since Pump writes the counts on the simconnect thread.
        lock (_facility)
        {
            return new Dictionary<uint, int>(_unknownKinds);
        }
    }

    /// <summary>Exception codes the simulator reported after this process's own calls were accepted.</summary>
    public IReadOnlyList<uint> Exceptions()
    {
        // Codes are kept for the whole life of the object; Disconnect does not clear them.
        lock (_facility)
        {
            return [.. _exceptions];
        }
    }

    /// <summary>
    /// Pre-increment, so the first id handed out is 1.
    /// </summary>
    private uint NextId() => ++_nextId;

    /// <summary>
    /// Clears every per-connection cache, so the next connection maps, defines and masks from
    /// scratch, and resets pause, frame, motion, running, identity and title to unknown. Queues are
    /// cleared so commands meant for the old session are not sent on the new one. Refused is left
    /// as it is, which Run uses to choose its delay.
    /// </summary>
    private void Disconnect()
    {
        _mappedSimEvents.Clear();
        _facilityDefined.Clear();
        _maskedAxes.Clear();
        Paused = null;
        LastPauseFrameUtc = DateTime.MinValue;
        PausedAtVisualFrame = false;
        LastFrameEventUtc = DateTime.MinValue;
        _pauseFramesThisFrame = 0;
        Motion = null;
        Running = null;
        Identity = null;
        AircraftTitle = null;
        _boeing737SizeNoted = false;
        if (_handle != nint.Zero)
        {
            // Closed only when a handle exists, so calling this with no connection only resets
            // state and ends the session.
            Call("close", Native.SimConnect_Close(_handle));
            _handle = nint.Zero;
        }
        _outbound.Clear();
        _simEvents.Clear();
        _facilityRequests.Clear();
        _inputEventsOut.Clear();
        _inputEvents.Clear();
        _teleports.Clear();
        _planeMoves.Clear();
        _recorder.EndSession();
    }

    public void Dispose()
    {
        // A second call finds the token cancelled and does nothing.
        if (_stopping.IsCancellationRequested)
        {
            return;
        }
        // Cancelling makes the Run loop leave and wakes its waits, so it can close the handle
        // itself.
        _stopping.Cancel();
        // Waits at most two seconds for the thread before disposing the token source and the
        // recorder.
        _thread?.Join(TimeSpan.FromSeconds(2));
        _stopping.Dispose();
        _recorder.Dispose();
    }
}
