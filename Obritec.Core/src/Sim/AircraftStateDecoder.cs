/*
 * Turns a raw byte snapshot of aircraft telemetry into an AircraftStateFrame by checking its exact
 * length and then reading consecutive 8-byte doubles, one per slot.
 */
namespace Obritec.Core.Sim;

/// <summary>Decodes the aircraft telemetry snapshot in <see cref="AircraftSimVars"/> order.</summary>
public static class AircraftStateDecoder
{
    public static AircraftStateFrame Decode(ReadOnlySpan<byte> payload)
    {
        // The length check protects the fixed offsets below: a short payload would otherwise fail
        // inside Slice partway through, and a long one would have its extra bytes silently
        // ignored.
        if (payload.Length != AircraftSimVars.PayloadSize)
            throw new ArgumentException(
                $"aircraft state payload must be exactly {AircraftSimVars.PayloadSize} bytes " +
                $"({AircraftSimVars.Set.Count} doubles), got {payload.Length}", nameof(payload));
        // Slot i covers bytes i*8 to i*8+7, so slot 3 is read from bytes 24 through 31, in the
        // machine's byte order.
        double At(ReadOnlySpan<byte> p, int i) => BitConverter.ToDouble(p.Slice(i * 8, 8));

        // Slots 6 and 21 become booleans when nonzero.
        return new AircraftStateFrame(
            At(payload, 0), At(payload, 1), At(payload, 2), At(payload, 3),
            At(payload, 4), At(payload, 5), At(payload, 6) != 0, At(payload, 7),
            At(payload, 8), At(payload, 9), At(payload, 10), At(payload, 11),
            At(payload, 12), At(payload, 13), At(payload, 14), At(payload, 15),
            At(payload, 16), At(payload, 17), At(payload, 18), At(payload, 19),
            At(payload, 20), At(payload, 21) != 0, At(payload, 22), At(payload, 23),
            At(payload, 24), At(payload, 25), At(payload, 26), At(payload, 27),
            At(payload, 28), At(payload, 29), At(payload, 30), At(payload, 31),
            At(payload, 32), At(payload, 33), At(payload, 34), At(payload, 35),
            At(payload, 36), At(payload, 37), At(payload, 38), At(payload, 39));
    }
}
