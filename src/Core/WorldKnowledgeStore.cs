/*
 * Keeps one world's discovered ids as an append-only ordered list with a membership set, and saves
 * it to disk after every successful commit. List positions are the cursors clients replay from. A
 * saved file is a SHA-256 hash followed by a payload of header fields and ids. Load verifies
 * everything before touching in-memory state. Save writes a temporary file and then swaps it in.
 */
using System.Security.Cryptography;

namespace VikingCodex.Core;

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

    /// <summary>
    /// Opens the world's history file in directory, creating the folder. A newer schema throws
    /// UnsupportedSchemaException; any other failure of the main file falls back to its .bak and
    /// sets Recovered, and where neither loads the constructor throws. With no file yet, a new
    /// epoch starts an empty history, which the first commit writes.
    /// </summary>
    public WorldKnowledgeStore(string directory, long world)
    {
        World = world; entries = new List<string>(); membership = new HashSet<string>(StringComparer.Ordinal);
        System.IO.Directory.CreateDirectory(directory);
        path = System.IO.Path.Combine(directory, world.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".history");
        Epoch = Guid.NewGuid().ToString("N");
        if (!System.IO.File.Exists(path)) return;
        try { Load(path); }
        catch (Exception e) when (e is not UnsupportedSchemaException)
        {
            Load(path + ".bak");
            Recovered = true;
        }
    }
    /// <summary>
    /// The cursor is clamped to the range 0 to Count and at most MaxBatch ids are returned. With
    /// Count 100, cursor 90 yields 10 ids and cursor 200 yields none.
    /// </summary>
    public string[] Since(int cursor) => entries.Skip(Math.Max(0, Math.Min(cursor, Count))).Take(Protocol.MaxBatch).ToArray();

    public bool Commit(string id) => CommitBatch(new[] { id }).Length != 0;
    public string[] CommitBatch(IEnumerable<string> identifiers)
    {
        string[] batch = identifiers.ToArray();
        // One bad id rejects the whole batch before any state changes.
        if (batch.Length > Protocol.MaxBatch || batch.Any(id => !Protocol.ValidId(id)))
            throw new System.IO.InvalidDataException("Invalid discovery batch");
        // Duplicates within the batch and ids already stored drop out; the result keeps first-seen
        // order and holds only new ids.
        string[] committed = batch.Distinct(StringComparer.Ordinal).Where(id => !membership.Contains(id)).ToArray();
        if (committed.Length == 0) return Array.Empty<string>();
        if (Count + committed.Length > MaxEntries) throw new System.IO.InvalidDataException("History capacity exceeded");
        // Entries are appended before Save so they are written out. If saving fails, exactly that
        // appended tail and its membership entries are removed before rethrowing.
        entries.AddRange(committed);
        membership.UnionWith(committed);
        try { Save(); return committed; }
        catch { entries.RemoveRange(entries.Count - committed.Length, committed.Length); membership.ExceptWith(committed); throw; }
    }

    private void Load(string source)
    {
        var file = new System.IO.FileInfo(source);
        // The file must hold at least the 32-byte hash, and a 16,000,000-byte cap applies before
        // anything is read.
        if (file.Length < 32 || file.Length > 16_000_000) throw new System.IO.InvalidDataException("Invalid history size");
        byte[] bytes = System.IO.File.ReadAllBytes(source);
        using (SHA256 sha = SHA256.Create())
        {
            // The hash of every byte after the first 32 must equal those first 32 bytes.
            if (!sha.ComputeHash(bytes, 32, bytes.Length - 32).SequenceEqual(bytes.Take(32)))
                throw new System.IO.InvalidDataException("History checksum mismatch");
        }
        var loaded = new List<string>();
        var loadedMembership = new HashSet<string>(StringComparer.Ordinal);
        using var stream = new System.IO.MemoryStream(bytes, 32, bytes.Length - 32, false);
        using var r = new System.IO.BinaryReader(stream, System.Text.Encoding.UTF8);
        if (r.ReadInt32() != 0x5643C631) throw new System.IO.InvalidDataException("Invalid history header");
        int schema = r.ReadInt32();
        if (schema != Schema) throw new UnsupportedSchemaException();
        if (r.ReadInt64() != World) throw new System.IO.InvalidDataException("Wrong world");
        string epoch = Protocol.ReadString(r, 64);
        if (!Guid.TryParseExact(epoch, "N", out _)) throw new System.IO.InvalidDataException("Invalid epoch");
        int count = r.ReadInt32();
        if (count < 0 || count > MaxEntries) throw new System.IO.InvalidDataException("Invalid history count");
        for (int i = 0; i < count; i++)
        {
            string id = Protocol.ReadString(r, Protocol.MaxIdLength);
            // A file listing the same id twice is rejected.
            if (!Protocol.ValidId(id) || !loadedMembership.Add(id)) throw new System.IO.InvalidDataException("Invalid history entry");
            loaded.Add(id);
        }
        if (stream.Position != stream.Length) throw new System.IO.InvalidDataException("Trailing history data");
        // In-memory state is replaced only after the whole file has parsed, so any failure leaves
        // the current entries untouched.
        Epoch = epoch;
        entries.Clear(); entries.AddRange(loaded);
        membership.Clear(); membership.UnionWith(loadedMembership);
    }

    private void Save()
    {
        byte[] payload;
        using (var stream = new System.IO.MemoryStream())
        using (var w = new System.IO.BinaryWriter(stream, System.Text.Encoding.UTF8, true))
        {
            // Write order must match what Load reads: magic, schema, world, epoch, count, ids.
            w.Write(0x5643C631); w.Write(Schema); w.Write(World); Protocol.WriteString(w, Epoch, 64); w.Write(Count);
            foreach (string id in entries) Protocol.WriteString(w, id, Protocol.MaxIdLength);
            w.Flush(); payload = stream.ToArray();
        }
        string temp = path + ".tmp";
        using (var file = new System.IO.FileStream(temp, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(payload);
            // Flush(true) pushes the temporary file to disk before it replaces the live one.
            file.Write(hash, 0, hash.Length); file.Write(payload, 0, payload.Length); file.Flush(true);
        }
        if (System.IO.File.Exists(path))
        {
            // In the recovered case the existing file is copied aside under a timestamped name,
            // deleted, and the new file moved in, instead of creating a backup.
            if (Recovered)
            {
                System.IO.File.Copy(path, path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"), false);
                System.IO.File.Delete(path);
                System.IO.File.Move(temp, path);
                Recovered = false;
            }
            else
            {
                // File.Replace swaps the new file in and keeps the previous one as the .bak file.
                System.IO.File.Replace(temp, path, path + ".bak");
            }
        }
        else System.IO.File.Move(temp, path);
    }
}
