// An application's use of the libraries, against the simulator stand-in in stubs/simconnect.
using Obritec.Core.Pmdg;
using Obritec.Core.Sim;
using Obritec.SimConnect;
using Obritec.Stubs;

// The simulator's part, played through the stand-in's driver: the aircraft and a few of its variables.
SimulatorDriver.SetText("TITLE", "PMDG 777-200ER");
SimulatorDriver.SetNumber("INDICATED ALTITUDE", 11000);
SimulatorDriver.SetNumber("AIRSPEED INDICATED", 280);

AircraftStateFrame? state = null;
LegsPage? legs = null;
using var sim = new SimConnection(Path.Combine(Path.GetTempPath(), "obritec-example"),
    frame => state = frame, _ => { }, (unit, screen) => legs = unit == 0 ? LegsPageParser.Parse(screen) ?? legs : legs, _ => { });
sim.Start();
Wait("the connection", () => sim.Connected && state is not null && sim.AircraftTitle is not null);
Console.WriteLine($"connected to {sim.Identity}, flying {sim.AircraftTitle}");
Console.WriteLine($"altitude {state!.Value.AltitudeFt} ft, airspeed {state.Value.IasKt} kt");

// The add-on writes the captain's CDU screen: cells column by column, three bytes each, then Powered.
string[] rows = ["ACT RTE 1 LEGS       1/1", " 093°       12NM", "KAYEX   250/10000A", " 120°        4NM", "ALKIA       /FL350"];
var screen = new byte[PmdgSdkConstants.CduScreenStructSize];
for (var row = 0; row < rows.Length; row++)
    for (var col = 0; col < rows[row].Length; col++)
        screen[(col * PmdgSdkConstants.CduRows + row) * 3] = (byte)rows[row][col];
screen[^1] = 1;
SimulatorDriver.WriteArea(PmdgSdkConstants.Cdu0AreaName, screen);
Wait("the LEGS page", () => legs is not null);
foreach (var leg in legs!.Legs)
    Console.WriteLine($"leg {leg.Ident}: course {leg.CourseDeg}°, {leg.DistanceNm} NM, {leg.SpeedKt} kt, {leg.AltitudeFt} ft");

sim.PressMcpSwitch("lnav");
var control = Array.Empty<byte>();
Wait("the command", () => (control = SimulatorDriver.ReadArea(PmdgSdkConstants.ControlAreaName, 8)).Length == 8);
Console.WriteLine($"PMDG_777X_Control received event {BitConverter.ToUInt32(control, 0)}, parameter 0x{BitConverter.ToUInt32(control, 4):X8}");
return 0;

static void Wait(string what, Func<bool> done)
{
    var deadline = DateTime.UtcNow.AddSeconds(10);
    while (!done())
    {
        if (DateTime.UtcNow > deadline) throw new TimeoutException("no answer for " + what);
        Thread.Sleep(10);
    }
}
