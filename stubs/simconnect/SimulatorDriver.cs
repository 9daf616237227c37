// The driver of the SimConnect stand-in (simconnect.c beside this file): through these calls a test or the
// example plays the simulator and its add-ons. Compiled into the projects that import SimConnect.targets.
using System.Runtime.InteropServices;
using System.Text;

namespace Obritec.Stubs;

public static class SimulatorDriver
{
    private const string Dll = "SimConnect.dll";

    [DllImport(Dll, EntryPoint = "Stub_Reset")]
    public static extern void Reset();

    [DllImport(Dll, EntryPoint = "Stub_SetIdentity")]
    public static extern void SetIdentity([MarshalAs(UnmanagedType.LPStr)] string name, uint major, uint minor);

    [DllImport(Dll, EntryPoint = "Stub_SetRunning")]
    public static extern void SetRunning([MarshalAs(UnmanagedType.Bool)] bool running);

    [DllImport(Dll, EntryPoint = "Stub_WriteArea")]
    private static extern void WriteArea([MarshalAs(UnmanagedType.LPStr)] string name, byte[] data, uint size);

    public static void WriteArea(string name, byte[] data) => WriteArea(name, data, (uint)data.Length);

    [DllImport(Dll, EntryPoint = "Stub_ReadArea")]
    private static extern uint ReadArea([MarshalAs(UnmanagedType.LPStr)] string name, byte[] into, uint size);

    public static byte[] ReadArea(string name, int size)
    {
        var data = new byte[size];
        return data[..(int)ReadArea(name, data, (uint)size)];
    }

    [DllImport(Dll, EntryPoint = "Stub_SetNumber")]
    public static extern void SetNumber([MarshalAs(UnmanagedType.LPStr)] string name, double value);

    [DllImport(Dll, EntryPoint = "Stub_SetText")]
    public static extern void SetText([MarshalAs(UnmanagedType.LPStr)] string name,
        [MarshalAs(UnmanagedType.LPStr)] string text);

    [DllImport(Dll, EntryPoint = "Stub_GetNumber")]
    public static extern double GetNumber([MarshalAs(UnmanagedType.LPStr)] string name);

    [DllImport(Dll, EntryPoint = "Stub_FireSystemEvent")]
    public static extern void FireSystemEvent([MarshalAs(UnmanagedType.LPStr)] string name, uint data);

    [DllImport(Dll, EntryPoint = "Stub_MoveAxis")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool MoveAxis([MarshalAs(UnmanagedType.LPStr)] string simEventName, int value);

    [DllImport(Dll, EntryPoint = "Stub_DeclareInputEvent")]
    public static extern void DeclareInputEvent([MarshalAs(UnmanagedType.LPStr)] string name, ulong hash);

    [DllImport(Dll, EntryPoint = "Stub_InputEventValue")]
    public static extern double InputEventValue(ulong hash);

    [DllImport(Dll, EntryPoint = "Stub_AddFacility")]
    private static extern void AddFacility([MarshalAs(UnmanagedType.LPStr)] string icao, uint type, uint parent,
        uint unique, byte[] data, uint size);

    public static void AddFacility(string icao, uint type, uint parent, uint unique, byte[] data) =>
        AddFacility(icao, type, parent, unique, data, (uint)data.Length);

    [DllImport(Dll, EntryPoint = "Stub_Transmitted")]
    private static extern int Transmitted(int index, byte[] name, int capacity, out uint data);

    /// <summary>The client events transmitted so far, in order.</summary>
    public static List<(string Name, uint Data)> Transmitted()
    {
        var sent = new List<(string, uint)>();
        var name = new byte[64];
        for (var i = 0; i < Transmitted(i, name, name.Length, out var data); i++)
        {
            sent.Add((Encoding.ASCII.GetString(name, 0, Array.IndexOf(name, (byte)0)), data));
        }
        return sent;
    }

    /// <summary>A bare message of the given kind, with word at byte 12 (an exception's code).</summary>
    [DllImport(Dll, EntryPoint = "Stub_Send")]
    public static extern void Send(uint kind, uint word = 0);
}
