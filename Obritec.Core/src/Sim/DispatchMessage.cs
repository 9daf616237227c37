/*
 * Classifies a raw SimConnect receive buffer by the message ID at byte 8. For each kind it pulls
 * out the fields that kind carries: request and define IDs, event ID and data, an exception code,
 * or the offset and length of a trailing payload. That payload stays in the caller's buffer.
 * Several kinds return null when the buffer is too short for their fields.
 */
namespace Obritec.Core.Sim;

/// <summary>
/// Decodes inbound SimConnect dispatch messages.
/// </summary>
public readonly record struct DispatchMessage(
    DispatchKind Kind,
    uint RequestId,
    uint DefineId,
    uint EventId,
    uint EventData,
    uint ExceptionCode,
    int PayloadOffset,
    int PayloadLength)
{
    /// <summary>
    /// Data-carrying messages put their payload at byte 40, so a 48-byte SimObjectData message
    /// gives offset 40 and length 8.
    /// </summary>
    public const int DataPayloadOffset = 40;
    public const int MinimumSize = 12;           // dwSize + dwVersion + dwID

    public static DispatchMessage? Parse(ReadOnlySpan<byte> message)
    {
        if (message.Length < MinimumSize) return null;
        // IDs not listed here become Unknown rather than failing. They reach the final arm, which
        // returns a message with only its kind set.
        var type = ReadUInt32(message, 8) switch
        {
            1 => DispatchKind.Exception,
            2 => DispatchKind.Open,
            3 => DispatchKind.Quit,
            4 => DispatchKind.Event,
            7 => DispatchKind.EventFrame,
            8 => DispatchKind.SimObjectData,
            16 => DispatchKind.ClientData,
            28 => DispatchKind.FacilityData,
            29 => DispatchKind.FacilityDataEnd,
            34 => DispatchKind.EnumerateInputEvents,
            _ => DispatchKind.Unknown,
        };

        // Payload offset and length are relative to the span passed in, and nothing is copied.
        // Facility and object data need strictly more than 40 bytes, so a message with no payload
        // bytes gives null. Event kinds need 24 bytes to read the event ID and data at bytes 16
        // and 20.
        return type switch
        {
            DispatchKind.Exception => new DispatchMessage(type, 0, 0, 0, 0, ReadUInt32(message, 12), 0, 0),
            DispatchKind.Event or DispatchKind.EventFrame => message.Length >= 24
                ? new DispatchMessage(type, 0, 0, ReadUInt32(message, 16), ReadUInt32(message, 20), 0, 0, 0)
                : null,
            DispatchKind.FacilityData =>
                message.Length > DataPayloadOffset
                    ? new DispatchMessage(type, ReadUInt32(message, 12), 0, 0, 0, 0, DataPayloadOffset, message.Length - DataPayloadOffset)
                    : null,
            DispatchKind.FacilityDataEnd => new DispatchMessage(type, ReadUInt32(message, 12), 0, 0, 0, 0, 0, 0),
            DispatchKind.EnumerateInputEvents =>
                message.Length >= InputEventList.PayloadOffset + InputEventList.HeaderSize
                    ? new DispatchMessage(type, ReadUInt32(message, 12), 0, 0, 0, 0, InputEventList.PayloadOffset,
                        message.Length - InputEventList.PayloadOffset)
                    : null,
            DispatchKind.SimObjectData or DispatchKind.ClientData =>
                message.Length > DataPayloadOffset
                    ? new DispatchMessage(type, ReadUInt32(message, 12), ReadUInt32(message, 20), 0, 0, 0,
                        DataPayloadOffset, message.Length - DataPayloadOffset)
                    : null,
            _ => new DispatchMessage(type, 0, 0, 0, 0, 0, 0, 0),
        };
    }

    /// <summary>
    /// Reads the four bytes at offset in the host's byte order through BitConverter.
    /// </summary>
    private static uint ReadUInt32(ReadOnlySpan<byte> message, int offset) =>
        BitConverter.ToUInt32(message.Slice(offset, 4));
}
