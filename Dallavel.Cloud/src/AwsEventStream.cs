/*
 * Builds and reads binary frames: a 12-byte prelude with total length, header length and a prelude
 * CRC, then the headers and payload, then a CRC over everything before it, all integers
 * big-endian. AudioEvent wraps one PCM chunk with three fixed headers through Encode, and Decode
 * verifies lengths and both checksums before it reads any header. Both sides accept only header
 * type 7, so Encode output decodes back to the same headers and payload.
 */
using System.Buffers.Binary;
using System.Text;

namespace Dallavel.Cloud;

/// <summary>
/// Payload holds the bytes between the headers and the trailing CRC.
/// </summary>
public sealed record AwsEventMessage(Dictionary<string, string> Headers, byte[] Payload);

public static class AwsEventStream
{
    public static byte[] AudioEvent(byte[] pcm)
    {
        return Encode(new Dictionary<string, string>
        {
            [":message-type"] = "event",
            [":event-type"] = "AudioEvent",
            [":content-type"] = "application/octet-stream"
        }, pcm);
    }

    public static byte[] Encode(IReadOnlyDictionary<string, string> headers, byte[] payload)
    {
        using var headerStream = new MemoryStream();
        foreach (var (name, value) in headers)
        {
            var nameBytes = Encoding.UTF8.GetBytes(name);
            var valueBytes = Encoding.UTF8.GetBytes(value);
            // The limits match the one-byte name length and the two-byte value length written
            // below.
            if (nameBytes.Length > 255 || valueBytes.Length > ushort.MaxValue) throw new ArgumentException("Header too long");
            headerStream.WriteByte((byte)nameBytes.Length);
            headerStream.Write(nameBytes);
            headerStream.WriteByte(7);
            headerStream.WriteByte((byte)(valueBytes.Length >> 8));
            headerStream.WriteByte((byte)valueBytes.Length);
            headerStream.Write(valueBytes);
        }
        var headersBytes = headerStream.ToArray();
        // 16 is the 12-byte prelude plus the 4-byte trailing CRC; no headers and a 100-byte
        // payload give 116 bytes.
        var frame = new byte[16 + headersBytes.Length + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, frame.Length);
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(4), headersBytes.Length);
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(8), Crc(frame.AsSpan(0, 8)));
        headersBytes.CopyTo(frame, 12);
        payload.CopyTo(frame, 12 + headersBytes.Length);
        // The message CRC also covers the prelude CRC, so that value must be written first.
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(frame.Length - 4), Crc(frame.AsSpan(0, frame.Length - 4)));
        return frame;
    }

    public static AwsEventMessage Decode(ReadOnlySpan<byte> frame)
    {
        // The declared length must equal the span exactly, so the caller has to pass exactly one
        // whole frame.
        if (frame.Length < 16 || BinaryPrimitives.ReadInt32BigEndian(frame) != frame.Length) throw new InvalidDataException("Invalid event-stream length");
        var headersLength = BinaryPrimitives.ReadInt32BigEndian(frame[4..]);
        if (headersLength < 0 || headersLength > frame.Length - 16 || BinaryPrimitives.ReadUInt32BigEndian(frame[8..]) != Crc(frame[..8])
            || BinaryPrimitives.ReadUInt32BigEndian(frame[^4..]) != Crc(frame[..^4])) throw new InvalidDataException("Invalid event-stream checksum or headers");
        var headers = new Dictionary<string, string>();
        var offset = 12;
        var end = 12 + headersLength;
        while (offset < end)
        {
            var nameLength = frame[offset++];
            // Room is needed for the name, the type byte and the two-byte value length.
            if (nameLength > end - offset - 3) throw new InvalidDataException("Truncated header");
            var name = Encoding.UTF8.GetString(frame.Slice(offset, nameLength));
            offset += nameLength;
            if (frame[offset++] != 7) throw new InvalidDataException("Unsupported event-stream header type");
            var valueLength = BinaryPrimitives.ReadUInt16BigEndian(frame[offset..]);
            offset += 2;
            if (valueLength > end - offset) throw new InvalidDataException("Truncated value");
            // A repeated header name keeps its last value.
            headers[name] = Encoding.UTF8.GetString(frame.Slice(offset, valueLength));
            offset += valueLength;
        }
        return new AwsEventMessage(headers, frame[end..^4].ToArray());
    }

    /// <summary>
    /// Bitwise reflected CRC-32, starting from all ones and inverted at the end.
    /// </summary>
    private static uint Crc(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var value in bytes)
        {
            crc ^= value;
            for (var index = 0; index < 8; index++) crc = (crc >> 1) ^ ((crc & 1) == 1 ? 0xEDB88320u : 0);
        }
        return ~crc;
    }
}
