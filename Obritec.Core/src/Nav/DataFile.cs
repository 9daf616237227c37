using System.Buffers.Binary;
using System.Text;

namespace Obritec.Core.Nav;

/// <summary>
/// One record of a navigation data file.
/// </summary>
public sealed record FacilityRecord(uint Type, uint Parent, uint Unique, byte[] Payload);

/// <summary>
/// Helpers for reading a facility record's payload. A payload is a fixed block of fields, each identified by an offset,
/// and every field that is absent is left at its empty value rather than removed, so a field is found by where it began
/// rather than by whether it is there.
/// </summary>
public static class FacilityFields
{
    /// <summary>The width of an identifier field, in bytes.</summary>
    public const int IdentBytes = 8;

    /// <summary>A four-byte field, little-endian, read with <c>BinaryPrimitives</c>.</summary>
    public const int IntBytes = 4;

    /// <summary>The four-byte little-endian number at <paramref name="at"/>, or null when the payload runs out first.</summary>
    public static int? Number(byte[] payload, int at) =>
        at + IntBytes > payload.Length ? null : BinaryPrimitives.ReadInt32LittleEndian(payload.AsSpan(at, IntBytes));

    /// <summary>
    /// The identifier at <paramref name="at"/>, with the padding it is written into removed from the right. It is the
    /// fixed-length field itself that is padded, with both spaces and zero bytes, so both are taken off; an identifier
    /// made of spaces is nothing and is not returned as one.
    /// </summary>
    public static string? Ident(byte[] payload, int at)
    {
        // The whole fixed-width field must lie inside the payload; a field cut short by the end is
        // treated as absent, not read in part.
        if (at + IdentBytes > payload.Length) return null;

        // ASCII turns any byte above 127 into a question mark, so such an identifier comes back
        // changed rather than failing.
        string text = Encoding.ASCII.GetString(payload, at, IdentBytes).TrimEnd('\0', ' ');
        // An all-padding field trims to nothing and is reported as absent, the same as a field
        // past the end.
        return text.Length == 0 ? null : text;
    }
}
