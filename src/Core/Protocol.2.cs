using System;
using System.IO;
using System.Linq;
using System.Text;

namespace VikingCodex.Core;

public sealed class Message
{
    public MessageKind Kind;
    public long World;
    public long Character;
    public string Epoch = "";
    public int Cursor;
    public bool Enabled;
    public string[] Ids = [];
}

public static class Protocol
{
    public const int Version = 2;
    public const int MaxBytes = 16 * 1024;
    public const int MaxBatch = 64;
    public const int MaxIdLength = 128;

    public static bool ValidId(string? id) => !string.IsNullOrEmpty(id) && id.Length <= MaxIdLength &&
        id.All(ch => ch is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-' or '.');

    public static byte[] Encode(Message message)
    {
        if (message is null || message.Ids is null || message.Ids.Length > MaxBatch || message.Cursor < 0 ||
            !Enum.IsDefined(typeof(MessageKind), message.Kind))
            throw new InvalidDataException("Batch too large");
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
        writer.Write(Version);
        writer.Write((byte)message.Kind);
        writer.Write(message.World);
        writer.Write(message.Character);
        WriteString(writer, message.Epoch, MaxBatch);
        writer.Write(message.Cursor);
        writer.Write(message.Enabled);
        writer.Write(message.Ids.Length);
        foreach (var id in message.Ids)
        {
            if (!ValidId(id)) throw new InvalidDataException("Invalid identifier");
            WriteString(writer, id, MaxIdLength);
        }
        writer.Flush();
        if (stream.Length > MaxBytes) throw new InvalidDataException("Message too large");
        return stream.ToArray();
    }

    public static void ValidateTransportFrame(int availableBytes, int declaredBytes)
    {
        // Identification plus declared protocol-owned bytes is the entire serialized transport message.
        if (availableBytes < 4 || availableBytes > 4 + MaxBytes || declaredBytes < 0 ||
            declaredBytes > MaxBytes || declaredBytes != availableBytes - 4)
        {
            throw new InvalidDataException("Invalid transport frame length");
        }
    }

    public static Message Decode(byte[] bytes)
    {
        if (bytes is null || bytes.Length > MaxBytes) throw new InvalidDataException("Message too large");
        using var stream = new MemoryStream(bytes, false);
        using var reader = new BinaryReader(stream, Encoding.UTF8, true);
        if (reader.ReadInt32() != Version) throw new InvalidDataException("Unsupported protocol");
        var message = new Message { Kind = (MessageKind)reader.ReadByte(), World = reader.ReadInt64(),
            Character = reader.ReadInt64(), Epoch = ReadString(reader, MaxBatch), Cursor = reader.ReadInt32(),
            Enabled = reader.ReadBoolean() };
        if (!Enum.IsDefined(typeof(MessageKind), message.Kind) || message.Cursor < 0) throw new InvalidDataException("Invalid envelope");
        var count = reader.ReadInt32();
        if (count < 0 || count > MaxBatch) throw new InvalidDataException("Invalid count");
        message.Ids = new string[count];
        for (var i = 0; i < count; i++)
        {
            message.Ids[i] = ReadString(reader, MaxIdLength);
            if (!ValidId(message.Ids[i])) throw new InvalidDataException("Invalid identifier");
        }
        if (stream.Position != stream.Length) throw new InvalidDataException("Trailing data");
        return message;
    }

    internal static void WriteString(BinaryWriter w, string? value, int limit)
    {
        var bytes = Encoding.UTF8.GetBytes(value ?? "");
        if (bytes.Length > limit) throw new InvalidDataException("String too long");
        w.Write((ushort)bytes.Length);
        w.Write(bytes);
    }

    internal static string ReadString(BinaryReader r, int limit)
    {
        var count = r.ReadUInt16();
        if (count > limit) throw new InvalidDataException("String too long");
        var bytes = r.ReadBytes(count);
        if (bytes.Length != count) throw new EndOfStreamException();
        return new UTF8Encoding(false, true).GetString(bytes);
    }
}

/// <summary>Deterministic token bucket: 24 messages burst, 4 messages per second sustained.</summary>
public sealed class RateLimit
{
    private double last;
    private double tokens = 24;
    public bool Accept(double now, int cost = 1)
    {
        if (double.IsNaN(now) || double.IsInfinity(now)) return false;
        tokens = Math.Min(24, tokens + Math.Max(0, now - last) * 4);
        last = Math.Max(last, now);
        if (cost < 1 || cost > 24 || tokens < cost) return false;
        tokens -= cost;
        return true;
    }
}
