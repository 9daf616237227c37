using System.Runtime.InteropServices;

namespace Obritec.Core.Pmdg;

/// <summary>
/// Decodes the PMDG 777 data block.
/// </summary>
public static class PmdgDataDecoder
{
    /// <summary>
    /// Decodes one snapshot. The payload size is checked here, not trusted: a short or
    /// stale capture throws instead of being read into a struct.
    /// </summary>
    public static PmdgData777 Decode(ReadOnlySpan<byte> payload)
    {
        // The length must match the struct layout exactly; both shorter and longer spans are
        // rejected.
        if (payload.Length != PmdgSdkConstants.DataStructSize)
        {
            throw new ArgumentException($"PMDG data payload must be exactly {PmdgSdkConstants.DataStructSize} bytes, got {payload.Length}", nameof(payload));
        }
        // Reads the bytes as they lie, with no endianness conversion, so field order and packing
        // must match the add-on's layout.
        return MemoryMarshal.Read<PmdgData777>(payload);
    }
}
