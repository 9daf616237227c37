/*
 * Declares the P/Invoke surface for the native SimConnect library: constants passed as arguments,
 * structs whose field order mirrors native data definitions, and stdcall entry points that return
 * HRESULT-style ints. The handle from SimConnect_Open is the first argument of every other call.
 * Replies are read back through SimConnect_GetNextDispatch. Typed aliases let one native
 * SetDataOnSimObject export accept different payload structs.
 */
using System.Runtime.InteropServices;

namespace Obritec.SimConnect;

/// <summary>
/// Has no StructLayout attribute, but C# structs default to sequential layout, so when passed by
/// ref its fields go out in declaration order. That is six doubles then two uints, 56 bytes, which
/// is the unitSize to pass for it.
/// </summary>
internal struct InitPosition
{
    public double Latitude;
    public double Longitude;
    public double Altitude;
    public double Pitch;
    public double Bank;
    public double Heading;
    public uint OnGround;
    public uint Airspeed;
}

internal static class Native
{
    /// <summary>
    /// The runtime loads this library at the first call, so a missing DLL shows up as
    /// DllNotFoundException then, not when the type loads.
    /// </summary>
    private const string Dll = "SimConnect.dll";

    public const int S_OK = 0;
    /// <summary>
    /// 0x80004005 exceeds int.MaxValue, so the unchecked cast keeps its bit pattern as a negative
    /// int that can be compared with returned codes.
    /// </summary>
    public const int E_FAIL = unchecked((int)0x80004005);
    /// <summary>
    /// This is the all-ones 32-bit value, the same bits as uint.MaxValue; SimConnectUnused shares
    /// it.
    /// </summary>
    public const uint OpenConfigIndexLocal = 0xFFFFFFFF;
    public const uint SimConnectUnused = 0xFFFFFFFF;
    public const uint ObjectIdUser = 0;
    public const uint ClientDataPeriodOnce = 1;
    public const uint ClientDataPeriodOnSet = 3;
    public const uint ClientDataRequestFlagChanged = 0x00000001;
    public const uint PeriodOnce = 1;
    public const uint PeriodSimFrame = 3;
    public const uint PeriodSecond = 4;
    public const uint DataRequestFlagChanged = 0x00000001;
    public const uint DataTypeFloat64 = 4;
    public const uint DataTypeString256 = 9;
    public const uint DataTypeInitPosition = 12;
    /// <summary>
    /// One below uint.MaxValue, so it never collides with the all-ones constants above.
    /// </summary>
    public const uint AirspeedKeep = uint.MaxValue - 1;
    public const uint GroupPriorityHighest = 1;
    public const uint GroupPriorityHighestMaskable = 10000000;
    public const uint EventFlagGroupIdIsPriority = 0x00000010;
    /// <summary>
    /// Multiply knots by this to get feet per second: 100 knots × 1.68781 = 168.781 ft/s.
    /// </summary>
    public const double FeetPerSecondPerKnot = 1.68781;

    /// <summary>
    /// Nine doubles make 72 bytes, written as one block through SimConnect_SetPlanePosition, so the
    /// field order must match the definition registered for it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PlanePosition
    {
        public double Latitude;
        public double Longitude;
        public double Altitude;
        public double Pitch;
        public double Bank;
        public double Heading;
        public double VelocityX;
        public double VelocityY;
        public double VelocityZ;
    }

    /// <summary>
    /// Three doubles make 24 bytes, written through SimConnect_SetControlsOnSimObject.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FlightControls
    {
        public double Elevator;
        public double Aileron;
        public double Rudder;
    }

    /// <summary>
    /// CharSet.Ansi with BestFitMapping off marshals strings as ANSI without swapping in lookalike
    /// characters for ones the code page lacks. Every string-taking import here uses the same
    /// settings. On S_OK, phSimConnect holds the handle that later calls need.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, BestFitMapping = false)]
    public static extern int SimConnect_Open(
        out nint phSimConnect,
        [MarshalAs(UnmanagedType.LPStr)] string szName,
        nint hWnd,
        uint userEventWin32,
        nint hEventHandle,
        uint configIndex);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_Close(nint hSimConnect);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_GetNextDispatch(nint hSimConnect, out nint ppData, out uint pcbData);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, BestFitMapping = false)]
    public static extern int SimConnect_MapClientDataNameToID(nint hSimConnect,
        [MarshalAs(UnmanagedType.LPStr)] string szClientDataName, uint clientDataId);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_AddToClientDataDefinition(nint hSimConnect, uint defineId, uint dwOffset,
        uint dwSizeOrType, float fEpsilon, uint datumId);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_RequestClientData(nint hSimConnect, uint clientDataId, uint requestId,
        uint defineId, uint period, uint flags, uint origin, uint interval, uint limit);

    /// <summary>
    /// pDataSet is a raw pointer, so the caller must keep cbUnitSize bytes valid at that address
    /// for the duration of the call.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_SetClientData(nint hSimConnect, uint clientDataId, uint defineId,
        uint flags, uint reserved, uint cbUnitSize, nint pDataSet);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, BestFitMapping = false)]
    public static extern int SimConnect_AddToDataDefinition(nint hSimConnect, uint defineId,
        [MarshalAs(UnmanagedType.LPStr)] string datumName,
        [MarshalAs(UnmanagedType.LPStr)] string unitsName,
        uint datumType, float fEpsilon, uint datumId);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_RequestDataOnSimObject(nint hSimConnect, uint requestId, uint defineId,
        uint objectId, uint period, uint flags, uint origin, uint interval, uint limit);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_SetDataOnSimObject(nint hSimConnect, uint defineId, uint objectId,
        uint flags, uint arrayCount, uint unitSize, ref InitPosition data);

    /// <summary>
    /// EntryPoint binds this name to the same native export as SimConnect_SetDataOnSimObject,
    /// giving a typed overload for PlanePosition. SimConnect_SetControlsOnSimObject does the same
    /// for FlightControls.
    /// </summary>
    [DllImport(Dll, EntryPoint = "SimConnect_SetDataOnSimObject", CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_SetPlanePosition(nint hSimConnect, uint defineId, uint objectId,
        uint flags, uint arrayCount, uint unitSize, ref PlanePosition data);

    [DllImport(Dll, EntryPoint = "SimConnect_SetDataOnSimObject", CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_SetControlsOnSimObject(nint hSimConnect, uint defineId, uint objectId,
        uint flags, uint arrayCount, uint unitSize, ref FlightControls data);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, BestFitMapping = false)]
    public static extern int SimConnect_SubscribeToSystemEvent(nint hSimConnect, uint clientEventId,
        [MarshalAs(UnmanagedType.LPStr)] string systemEventName);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, BestFitMapping = false)]
    public static extern int SimConnect_AddToFacilityDefinition(nint hSimConnect, uint defineId,
        [MarshalAs(UnmanagedType.LPStr)] string fieldName);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, BestFitMapping = false)]
    public static extern int SimConnect_RequestFacilityData(nint hSimConnect, uint defineId, uint requestId,
        [MarshalAs(UnmanagedType.LPStr)] string icao,
        [MarshalAs(UnmanagedType.LPStr)] string region);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi, BestFitMapping = false)]
    public static extern int SimConnect_MapClientEventToSimEvent(nint hSimConnect, uint eventId,
        [MarshalAs(UnmanagedType.LPStr)] string eventName);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_TransmitClientEvent(nint hSimConnect, uint objectId, uint eventId,
        uint dwData, uint groupId, uint flags);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_EnumerateInputEvents(nint hSimConnect, uint requestId);

    /// <summary>
    /// value is passed by address, and size tells the native side how many bytes to read there: 8
    /// for a double.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_SetInputEvent(nint hSimConnect, ulong hash, uint size, ref double value);

    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_AddClientEventToNotificationGroup(nint hSimConnect, uint groupId, uint eventId,
        int maskable);

    /// <summary>
    /// GroupPriorityHighest and GroupPriorityHighestMaskable above are the priority values declared
    /// for this call.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.StdCall)]
    public static extern int SimConnect_SetNotificationGroupPriority(nint hSimConnect, uint groupId, uint priority);
}
