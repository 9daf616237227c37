using System.Text;

namespace Obritec.Core.Sim;

/// <summary>
/// What the product at the other end of a connection calls itself, and which version of it is talking.
/// </summary>
/// <param name="Application">What it calls itself.</param>
/// <param name="Major">The supported version line. What the connection is built against.</param>
/// <param name="Minor">The point release within it.</param>
public readonly record struct SimulatorIdentity(string Application, uint Major, uint Minor)
{
    /// <summary>
    /// The oldest line this suite can use.
    /// </summary>
    public const uint FirstSupportedMajor = 12;

    /// <summary>
    /// The announcement starts with the name field at byte 12, the major version follows it at 268,
    /// and the minor version at 272.
    /// </summary>
    const int NameOffset = 12;
    const int NameBytes = 256;
    const int MajorOffset = NameOffset + NameBytes;
    const int MinorOffset = MajorOffset + 4;

    /// <summary>Whether the supported range covers the announced version.</summary>
    public bool Supported => Major >= FirstSupportedMajor;

    public override string ToString() => $"{Application} {Major}.{Minor}";

    /// <summary>
    /// Parses the announcement out of the first message on a data port.
    ///
    /// Null when the message is too short to carry one.
    /// </summary>
    public static SimulatorIdentity? Read(ReadOnlySpan<byte> message)
    {
        // The message must reach the end of the minor version, 276 bytes in all. Anything shorter
        // is treated as carrying no announcement.
        if (message.Length < MinorOffset + 4) return null;
        var name = message.Slice(NameOffset, NameBytes);
        var end = name.IndexOf((byte)0);
        // The name ends at its first zero byte, or fills all 256 bytes if there is none. Trim
        // drops any surrounding whitespace.
        var text = Encoding.ASCII.GetString(end < 0 ? name : name[..end]).Trim();
        return new SimulatorIdentity(
            text,
            BitConverter.ToUInt32(message.Slice(MajorOffset, 4)),
            BitConverter.ToUInt32(message.Slice(MinorOffset, 4)));
    }
}
