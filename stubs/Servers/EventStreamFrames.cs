// Stand-in helper: the AWS event-stream frame format the Transcribe streaming and Bedrock
// converse-stream stand-ins speak (big-endian total length, headers length, prelude CRC32, string
// headers of type 7, payload, message CRC32), written here from the wire layout.
using System.Buffers.Binary;
using System.Text;

namespace Dallavel.Stubs.Servers;

internal static class EventStreamFrames
{
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in bytes) crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return ~crc;
    }

    public static byte[] Event(string eventType, byte[] payload) => Encode(new()
    {
        [":message-type"] = "event", [":event-type"] = eventType, [":content-type"] = "application/json",
    }, payload);

    public static byte[] Exception(string exceptionType, string message) => Encode(new()
    {
        [":message-type"] = "exception", [":exception-type"] = exceptionType, [":content-type"] = "application/json",
    }, Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { Message = message })));

    private static byte[] Encode(Dictionary<string, string> headers, byte[] payload)
    {
        var head = new List<byte>();
        foreach (var (name, value) in headers)
        {
            var n = Encoding.UTF8.GetBytes(name);
            var v = Encoding.UTF8.GetBytes(value);
            head.Add((byte)n.Length);
            head.AddRange(n);
            head.Add(7);
            head.Add((byte)(v.Length >> 8));
            head.Add((byte)v.Length);
            head.AddRange(v);
        }
        var frame = new byte[16 + head.Count + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4), head.Count);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(8), Crc(frame.AsSpan(0, 8)));
        head.CopyTo(frame, 12);
        payload.CopyTo(frame, 12 + head.Count);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(frame.Length - 4), Crc(frame.AsSpan(0, frame.Length - 4)));
        return frame;
    }

    /// <summary>Headers and payload of one frame; throws on a bad length or checksum.</summary>
    public static (Dictionary<string, string> Headers, byte[] Payload) Decode(byte[] frame)
    {
        if (frame.Length < 16 || BinaryPrimitives.ReadInt32BigEndian(frame) != frame.Length)
            throw new InvalidDataException("event-stream frame length mismatch");
        var headersLength = BinaryPrimitives.ReadInt32BigEndian(frame.AsSpan(4));
        if (BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(8)) != Crc(frame.AsSpan(0, 8))
            || BinaryPrimitives.ReadUInt32BigEndian(frame.AsSpan(frame.Length - 4)) != Crc(frame.AsSpan(0, frame.Length - 4))
            || headersLength < 0 || headersLength > frame.Length - 16)
            throw new InvalidDataException("event-stream checksum mismatch");
        var headers = new Dictionary<string, string>();
        int offset = 12, end = 12 + headersLength;
        while (offset < end)
        {
            int nameLength = frame[offset++];
            var name = Encoding.UTF8.GetString(frame, offset, nameLength);
            offset += nameLength;
            var type = frame[offset++];
            // Only string headers (type 7) are read here, whereas the event-stream format also
            // defines boolean, integer, byte-array, timestamp and UUID header types.
            if (type != 7) throw new InvalidDataException("event-stream header type " + type + " not handled");
            var valueLength = BinaryPrimitives.ReadUInt16BigEndian(frame.AsSpan(offset));
            offset += 2;
            headers[name] = Encoding.UTF8.GetString(frame, offset, valueLength);
            offset += valueLength;
        }
        return (headers, frame[end..^4]);
    }
}
