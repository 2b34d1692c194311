using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace VikingCodex.Core;

public sealed class UnsupportedSchemaException : Exception
{
    public UnsupportedSchemaException() : base("History schema is newer than this plugin; refusing downgrade") { }
}

/// <summary>
/// Durable per-world authority. Latest and backup files are committed atomically with a checksum,
/// preserve acknowledgement order, and reject identities that are unsafe.
/// </summary>
public sealed class WorldKnowledgeStore
{
    public const int Schema = 1;
    public const int MaxEntries = 100_000;
    private readonly string path;
    private readonly List<string> entries;
    private readonly HashSet<string> membership;

    public long World { get; }
    public string Epoch { get; private set; }
    public int Count => entries.Count;
    public IReadOnlyList<string> Entries => entries;
    public bool Recovered { get; private set; }

    public bool Contains(string id) => membership.Contains(id);
    public string[] Since(int cursor) => entries.Skip(Math.Max(0, Math.Min(cursor, Count))).Take(64).ToArray();

    public bool Commit(string id) => CommitBatch([id]).Length != 0;

    /// <summary>
    /// Verifies a complete batch and persists it, restoring memory if persisting fails. New identifiers keep their order,
    /// and already-known identifiers are ignored as duplicates.
    /// </summary>
    public string[] CommitBatch(IEnumerable<string> identifiers)
    {
        var proposed = identifiers.ToArray();
        if (proposed.Length > Protocol.MaxBatch || proposed.Any(id => !Protocol.ValidId(id)))
            throw new InvalidDataException("Invalid discovery batch");
        var added = proposed.Distinct(StringComparer.Ordinal).Where(id => !membership.Contains(id)).ToArray();
        if (added.Length == 0) return [];
        if (Count + added.Length > MaxEntries) throw new InvalidDataException("History capacity exceeded");
        entries.AddRange(added);
        membership.UnionWith(added);
        try { Save(); return added; }
        catch { entries.RemoveRange(entries.Count - added.Length, added.Length); membership.ExceptWith(added); throw; }
    }

    private void Load(string source)
    {
        var info = new FileInfo(source);
        if (info.Length is < 32 or > 16000000) throw new InvalidDataException("Invalid history size");
        var all = File.ReadAllBytes(source);
        using (var sha = SHA256.Create())
            if (!sha.ComputeHash(all, 32, all.Length - 32).SequenceEqual(all.Take(32)))
                throw new InvalidDataException("History checksum mismatch");
        var loaded = new List<string>(); var seen = new HashSet<string>(StringComparer.Ordinal);
        using (var stream = new MemoryStream(all, 32, all.Length - 32, false))
        using (var reader = new BinaryReader(stream, System.Text.Encoding.UTF8))
        {
            if (reader.ReadInt32() != 1447250737) throw new InvalidDataException("Invalid history header");
            if (reader.ReadInt32() != Schema) throw new UnsupportedSchemaException();
            if (reader.ReadInt64() != World) throw new InvalidDataException("Wrong world");
            var epoch = Protocol.ReadString(reader, 64);
            if (!Guid.TryParseExact(epoch, "N", out _)) throw new InvalidDataException("Invalid epoch");
            var n = reader.ReadInt32(); if (n is < 0 or > MaxEntries) throw new InvalidDataException("Invalid history count");
            for (var i = 0; i < n; i++)
            {
                var id = Protocol.ReadString(reader, 128);
                if (!Protocol.ValidId(id) || !seen.Add(id)) throw new InvalidDataException("Invalid history entry");
                loaded.Add(id);
            }
            if (stream.Position != stream.Length) throw new InvalidDataException("Trailing history data");
            Epoch = epoch;
        }
        entries.Clear(); entries.AddRange(loaded); membership.Clear(); membership.UnionWith(seen);
    }

    private void Save()
    {
        var write = new MemoryStream();
        using (var writer = new BinaryWriter(write, System.Text.Encoding.UTF8, true))
        {
            writer.Write(1447250737); writer.Write(Schema); writer.Write(World); Protocol.WriteString(writer, Epoch, 64);
            writer.Write(Count); foreach (var id in entries) Protocol.WriteString(writer, id, 128);
            writer.Flush();
        }
        var payload = write.ToArray(); var temp = path + ".tmp";
        using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var sha = SHA256.Create()) { var hash = sha.ComputeHash(payload); output.Write(hash, 0, hash.Length); output.Write(payload, 0, payload.Length); output.Flush(true); }
        if (File.Exists(path))
        {
            if (Recovered)
            {
                File.Copy(path, path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), false);
                File.Delete(path);
                File.Move(temp, path);
                Recovered = false;
            }
            else File.Replace(temp, path, path + ".bak");
        }
        else File.Move(temp, path);
    }
}
