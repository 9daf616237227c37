using System.Text;

namespace Obritec.Core.Sim;

/// <summary>
/// One page of the resolved input events.
/// </summary>
/// <param name="Events">Name and hash, in the order they appear on the page.</param>
public readonly record struct InputEventList(
    IReadOnlyList<(string Name, ulong Hash)> Events,
    uint Entry,
    uint OutOf)
{
    public const int PayloadOffset = 16;
    public const int HeaderSize = 12;
    public const int EntrySize = 76;           // 64 name, then the 8-byte hash

    /// <summary>Whether this is the final page.</summary>
    public bool Last => Entry + 1 >= OutOf;

    /// <summary>
    /// Reads one page, or nothing when the payload is too short to hold what it claims.
    ///
    /// Arithmetic is widened before it is used: a count read off the wire is not trusted to keep
    /// an offset from wrapping small.
    /// </summary>
    public static InputEventList? Parse(ReadOnlySpan<byte> payload)
    {
        if (payload.Length < HeaderSize) return null;
        var count = BitConverter.ToUInt32(payload[..4]);
        var entry = BitConverter.ToUInt32(payload.Slice(4, 4));
        var outOf = BitConverter.ToUInt32(payload.Slice(8, 4));

        // The count is widened to ulong so a huge value cannot wrap the total small. For example,
        // a count of 3 needs 12 + 3 × 76 = 240 bytes.
        if (payload.Length < (long)(HeaderSize + (ulong)count * EntrySize)) return null;

        // Passing the check above bounds count by the payload length over 76, so the cast to int
        // cannot overflow.
        var list = new List<(string, ulong)>((int)count);
        for (var i = 0; i < count; i++)
        {
            // Entry i starts at 12 + 76·i, with the name in the first 64 bytes and the hash at
            // +64. The last 4 bytes of each entry are not read.
            var at = HeaderSize + i * EntrySize;
            var name = payload.Slice(at, 64);
            var end = name.IndexOf((byte)0);
            var text = Encoding.ASCII.GetString(end < 0 ? name : name[..end]);
            var hash = BitConverter.ToUInt64(payload.Slice(at + 64, 8));
            list.Add((text, hash));
        }
        return new InputEventList(list, entry, outOf);
    }
}
