/*
 * Binary wire format for Message: a versioned fixed layout, size limits, an identifier character
 * check, and length-prefixed UTF-8 strings. Encode and Decode mirror each other field for field,
 * and any violation throws InvalidDataException, or EndOfStreamException on short input.
 * ValidateTransportFrame checks a frame made of a 4-byte length prefix plus the payload.
 */
namespace VikingCodex.Core;

public static class Protocol
{
    public const int Version = 2;
    public const int MaxBytes = 16 * 1024;
    public const int MaxBatch = 64;
    public const int MaxIdLength = 128;

    /// <summary>
    /// Accepts 1 to 128 characters drawn only from ASCII letters, digits, underscore, hyphen and
    /// dot.
    /// </summary>
    public static bool ValidId(string? id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength) return false;
        foreach (char c in id)
        {
            if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-' || c == '.'))
                return false;
        }
        return true;
    }

    public static void ValidateTransportFrame(int availableBytes, int declaredBytes)
    {
        // The declared length must equal the bytes after the 4-byte prefix: 104 available bytes
        // require a declared length of 100.
        if (availableBytes < 4 || availableBytes > 4 + MaxBytes ||
            declaredBytes < 0 || declaredBytes > MaxBytes || declaredBytes != availableBytes - 4)
            throw new System.IO.InvalidDataException("Invalid transport frame length");
    }

    public static byte[] Encode(Message m)
    {
        // Envelope checks run before anything is written.
        if (m is null || m.Ids is null || m.Ids.Length > MaxBatch || m.Cursor < 0 || !Enum.IsDefined(typeof(MessageKind), m.Kind))
            throw new System.IO.InvalidDataException("Batch too large");
        using var stream = new System.IO.MemoryStream();
        using var w = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, true);
        // Field order is version, kind byte, world, character, epoch, cursor, enabled, id count,
        // then the ids; Decode must read in this same order. MaxBatch doubles as the 64-byte epoch
        // limit.
        w.Write(Version); w.Write((byte)m.Kind); w.Write(m.World); w.Write(m.Character); WriteString(w, m.Epoch, MaxBatch);
        w.Write(m.Cursor); w.Write(m.Enabled); w.Write(m.Ids.Length);
        foreach (string id in m.Ids)
        {
            if (!ValidId(id)) throw new System.IO.InvalidDataException("Invalid identifier");
            WriteString(w, id, MaxIdLength);
        }
        w.Flush();
        // The full size is checked after writing. A full batch of 64 maximum-length ids plus
        // header and a 64-byte epoch comes to about 8.4 KB, within the 16 KB cap.
        if (stream.Length > MaxBytes) throw new System.IO.InvalidDataException("Message too large");
        return stream.ToArray();
    }

    public static Message Decode(byte[] bytes)
    {
        if (bytes is null || bytes.Length > MaxBytes) throw new System.IO.InvalidDataException("Message too large");
        using var stream = new System.IO.MemoryStream(bytes, false);
        using var r = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8, true);
        var schema = r.ReadInt32();
        // A version mismatch is rejected before any other field is read.
        if (schema != Version) throw new System.IO.InvalidDataException("Unsupported protocol");
        var m = new Message { Kind = (MessageKind)r.ReadByte(), World = r.ReadInt64(), Character = r.ReadInt64(), Epoch = ReadString(r, MaxBatch), Cursor = r.ReadInt32(), Enabled = r.ReadBoolean() };
        if (!Enum.IsDefined(typeof(MessageKind), m.Kind) || m.Cursor < 0) throw new System.IO.InvalidDataException("Invalid envelope");
        int count = r.ReadInt32();
        if (count < 0 || count > MaxBatch) throw new System.IO.InvalidDataException("Invalid count");
        m.Ids = new string[count];
        for (int i = 0; i < count; i++)
        {
            m.Ids[i] = ReadString(r, MaxIdLength);
            if (!ValidId(m.Ids[i])) throw new System.IO.InvalidDataException("Invalid identifier");
        }
        // Leftover bytes are rejected, so each accepted message has exactly one encoded length.
        if (stream.Position != stream.Length) throw new System.IO.InvalidDataException("Trailing data");
        return m;
    }

    internal static void WriteString(System.IO.BinaryWriter w, string value, int limit)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value ?? "");
        if (bytes.Length > limit) throw new System.IO.InvalidDataException("String too long");
        // Lengths are checked against the limit before writing, so the ushort prefix is never
        // truncated.
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    internal static string ReadString(System.IO.BinaryReader r, int limit)
    {
        int length = r.ReadUInt16();
        if (length > limit) throw new System.IO.InvalidDataException("String too long");
        byte[] bytes = r.ReadBytes(length);
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so a short
        // read is turned into an exception here.
        if (bytes.Length != length) throw new System.IO.EndOfStreamException();
        // Uses a throwing UTF-8 decoder, so invalid byte sequences fail instead of being replaced.
        return new System.Text.UTF8Encoding(false, true).GetString(bytes);
    }
}
