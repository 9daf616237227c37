/*
 * Checks that the payload has exactly the expected size, then reads it as consecutive 8-byte
 * doubles and passes each slot, by position, to the Boeing737Frame constructor. Flags are any
 * nonzero double, and three slots are rounded to whole numbers.
 */
namespace Obritec.Core.Sim;

/// <summary>
/// Turns one Boeing 737 sample — the flat doubles that
/// <see cref="Boeing737SimVars.Set"/> describes — into the typed frame the
/// panels consume.
/// </summary>
public static class Boeing737Decoder
{
    public static Boeing737Frame Decode(ReadOnlySpan<byte> payload)
    {
        // A payload of any other length throws instead of being decoded as a partial or padded
        // sample.
        if (payload.Length != Boeing737SimVars.PayloadSize)
            throw new ArgumentException(
                $"737 payload must be exactly {Boeing737SimVars.PayloadSize} bytes " +
                $"({Boeing737SimVars.Set.Count} doubles), got {payload.Length}", nameof(payload));

        // Slot i starts at byte i * 8, so slot 28 reads bytes 224 to 231, in the host's byte
        // order.
        static double At(ReadOnlySpan<byte> p, int i) =>
            BitConverter.ToDouble(p.Slice(i * 8, 8));
        // Any nonzero value counts as set, including negatives and NaN.
        static bool On(ReadOnlySpan<byte> p, int i) => At(p, i) != 0;

        // The arguments are positional, so the slot order must follow the layout that
        // Boeing737SimVars.Set describes. Rounded slots use Math.Round's halves-to-even rule, so
        // 2.5 gives 2.
        return new Boeing737Frame(
            On(payload, 0),
            At(payload, 1),
            At(payload, 2),
            On(payload, 3),
            At(payload, 4),
            At(payload, 5),
            On(payload, 6),
            At(payload, 7),
            On(payload, 8),
            On(payload, 9),
            On(payload, 10),
            On(payload, 11),
            On(payload, 12),
            On(payload, 13),
            On(payload, 14),
            On(payload, 15),
            On(payload, 16),
            On(payload, 17),
            On(payload, 18),
            On(payload, 19),
            On(payload, 20),
            On(payload, 21),
            On(payload, 22),
            On(payload, 23),
            On(payload, 24),
            On(payload, 25),
            At(payload, 26),
            On(payload, 27),
            (int)Math.Round(At(payload, 28)),
            On(payload, 29),
            On(payload, 30),
            At(payload, 31),
            On(payload, 32),
            At(payload, 33),
            At(payload, 34),
            At(payload, 35),
            On(payload, 36),
            On(payload, 37),
            On(payload, 38),
            On(payload, 39),
            On(payload, 40),
            On(payload, 41),
            (int)Math.Round(At(payload, 42)),
            (int)Math.Round(At(payload, 43)));
    }
}
