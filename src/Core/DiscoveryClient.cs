/*
 * Client-side discovery state: a deduplicated FIFO queue of local finds awaiting the server, and
 * the world, epoch and cursor learned from the server's first History. Hello and Discover build
 * outgoing messages from that state. Receive validates replies, removes acknowledged and rejected
 * ids, and holds one History batch at a time. Drain applies that batch gradually, advancing Cursor
 * once per applied id.
 */
namespace VikingCodex.Core;

public sealed class DiscoveryClient
{
    private readonly LinkedList<string> pending = new();
    /// <summary>
    /// Maps each id to its list node, so membership checks and removal avoid scanning the list.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<string>> queued = new(StringComparer.Ordinal);
    private Message? pendingHistory;
    private int pendingOffset;
    public long Character { get; }
    public long World { get; private set; }
    public string Epoch { get; private set; } = "";
    public int Cursor { get; private set; }
    public bool Enabled { get; private set; }
    public bool HasHistory => pendingHistory is not null;
    public int PendingCount => queued.Count;

    public DiscoveryClient(long character)
    {
        if (character == 0) throw new ArgumentException("Character ID must be initialized");
        Character = character;
    }
    /// <summary>
    /// Pause keeps the world binding and the queue. RebuildHistory also clears the binding, so the
    /// next Hello asks for replay from cursor 0 and the next History rebinds.
    /// </summary>
    public void Pause() { Enabled = false; pendingHistory = null; pendingOffset = 0; }
    public void RebuildHistory()
    {
        World = 0; Epoch = ""; Cursor = 0; Pause();
    }

    public Message Hello() => Envelope(MessageKind.Hello, Array.Empty<string>());
    /// <summary>
    /// Ids are sent but not dequeued; they leave only on Acknowledge or Rejected, or when applied
    /// from history, so unanswered ids are resent by the next Discover.
    /// </summary>
    public Message Discover() => Envelope(MessageKind.Discover, pending.Take(Protocol.MaxBatch).ToArray());
    private Message Envelope(MessageKind kind, string[] ids) => new()
    {
        Kind = kind, Character = Character, World = World, Epoch = Epoch, Cursor = Cursor, Ids = ids
    };
    public bool Queue(string id)
    {
        // Returns false for an invalid id, an id already queued, or once 100,000 ids are waiting.
        if (!Protocol.ValidId(id) || queued.Count >= 100_000 || queued.ContainsKey(id)) return false;
        queued[id] = pending.AddLast(id);
        return true;
    }
    private void Remove(string id) { if (queued.TryGetValue(id, out var node)) { pending.Remove(node); queued.Remove(id); } }

    public bool Receive(Message message, Action<string> rejected)
    {
        if (message.Character != Character || message.World == 0 || !Guid.TryParseExact(message.Epoch, "N", out _) ||
            message.Cursor < 0 || message.Ids is null || message.Ids.Length > Protocol.MaxBatch)
            return false;
        if (message.Kind != MessageKind.History && message.Kind != MessageKind.Acknowledge &&
            message.Kind != MessageKind.Rejected)
            return false;
        if (World != 0 && (message.World != World || message.Epoch != Epoch)) return false;
        // An unbound client accepts only a History as its first message, and that message fixes
        // the world, epoch and cursor.
        if (World == 0)
        {
            if (message.Kind != MessageKind.History) return false;
            World = message.World; Epoch = message.Epoch; Cursor = message.Cursor;
        }
        if (message.Kind == MessageKind.Acknowledge || message.Kind == MessageKind.Rejected)
        {
            foreach (var id in message.Ids)
            {
                Remove(id);
                if (message.Kind == MessageKind.Rejected) rejected(id);
            }
            return true;
        }
        Enabled = message.Enabled;
        if (!Enabled) { pendingHistory = null; pendingOffset = 0; return true; }
        // A batch is taken only if it continues exactly at Cursor and no earlier batch is still
        // draining. Cursor 10 with five ids at cursor 10 leaves Cursor at 15 once fully drained.
        if (message.Cursor != Cursor || HasHistory) return false;
        if (message.Ids.Length != 0) { pendingHistory = message; pendingOffset = 0; }
        return true;
    }
    public int Drain(Func<string, bool> apply, int maximum)
    {
        if (maximum < 1) throw new ArgumentOutOfRangeException(nameof(maximum));
        int applied = 0;
        while (pendingHistory is not null && applied < maximum)
        {
            var id = pendingHistory.Ids[pendingOffset];
            // If apply refuses an id, draining stops there; that id stays at pendingOffset for the
            // next call and Cursor does not advance.
            if (!apply(id)) break;
            // An id replayed from history is also dropped from the local queue, since the server
            // already holds it.
            Remove(id); Cursor++; pendingOffset++; applied++;
            if (pendingOffset == pendingHistory.Ids.Length) { pendingHistory = null; pendingOffset = 0; }
        }
        return applied;
    }
}
