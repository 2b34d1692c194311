using System;
using System.Collections.Generic;
using System.Linq;

namespace VikingCodex.Core;

public sealed class DiscoveryAuthority
{
    private readonly WorldKnowledgeStore store;
    private readonly Func<string, bool> eligible;
    private readonly Dictionary<long, Peer> peers = new();

    public DiscoveryAuthority(WorldKnowledgeStore store, Func<string, bool> eligible)
    {
        this.store = store;
        this.eligible = eligible;
    }

    public void RemoveDisconnected(IEnumerable<long> connected)
    {
        var active = new HashSet<long>(connected);
        foreach (var id in peers.Keys.Where(id => !active.Contains(id)).ToArray())
        {
            peers.Remove(id);
        }
    }

    public int PeerCount => peers.Count;

    public ServerResult Handle(long sender, bool connectionReady, Message request, double now, bool enabled, bool catchUp)
    {
        var result = new ServerResult();
        if (!connectionReady || sender == 0 || request.Character == 0 || request.Ids is null || request.Ids.Length > Protocol.MaxBatch)
        {
            return result;
        }

        if (!peers.TryGetValue(sender, out var peer)) peers[sender] = peer = new Peer();
        var cost = request.Kind == MessageKind.Discover ? Math.Max(1, (request.Ids.Length + 7) / 8) : 1;
        if (!peer.Limit.Accept(now, cost)) return result;

        if (request.Kind == MessageKind.Hello)
        {
            if (request.Ids.Length != 0 || request.Cursor < 0) return result;
            if (!peer.Handshake || peer.Character != request.Character)
            {
                peer.Character = request.Character;
                peer.Floor = catchUp ? 0 : store.Count;
                peer.Handshake = true;
            }
            var cursor = request.World == store.World && request.Epoch == store.Epoch && request.Cursor <= store.Count
                ? request.Cursor : 0;
            cursor = Math.Max(cursor, peer.Floor);
            result.Replies.Add(Envelope(MessageKind.History, request.Character, enabled,
                enabled ? store.Since(cursor) : [], cursor));
            return result;
        }
        if (request.Kind != MessageKind.Discover || !peer.Handshake || peer.Character != request.Character ||
            request.World != store.World || request.Epoch != store.Epoch || request.Ids.Length == 0) return result;
        if (!enabled)
        {
            result.Replies.Add(Envelope(MessageKind.History, request.Character, false, [], 0));
            return result;
        }
        var accepted = request.Ids.Where(id => Protocol.ValidId(id) && eligible(id)).Distinct(StringComparer.Ordinal).ToArray();
        var rejected = request.Ids.Except(accepted, StringComparer.Ordinal).ToArray();
        result.Committed = store.CommitBatch(accepted);
        if (accepted.Length != 0) result.Replies.Add(Envelope(MessageKind.Acknowledge, request.Character, true, accepted, 0));
        if (rejected.Length != 0) result.Replies.Add(Envelope(MessageKind.Rejected, request.Character, true, rejected, 0));
        return result;
    }

    private Message Envelope(MessageKind kind, long character, bool enabled, string[] ids, int cursor)
        => new() { Kind = kind, Character = character, World = store.World, Epoch = store.Epoch, Enabled = enabled, Ids = ids, Cursor = cursor };

    private sealed class Peer { internal long Character; internal int Floor; internal bool Handshake; internal readonly RateLimit Limit = new(); }
}

public sealed class DiscoveryClient
{
    private readonly LinkedList<string> pending = new();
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

    public void Pause()
    {
        Enabled = false;
        pendingHistory = null;
        pendingOffset = 0;
    }

    public void RebuildHistory()
    {
        World = 0;
        Epoch = "";
        Cursor = 0;
        Pause();
    }

    public Message Hello() => Envelope(MessageKind.Hello, []);

    public Message Discover() => Envelope(MessageKind.Discover, pending.Take(Protocol.MaxBatch).ToArray());

    private Message Envelope(MessageKind kind, string[] ids) => new()
    {
        Kind = kind,
        Character = Character,
        World = World,
        Epoch = Epoch,
        Cursor = Cursor,
        Ids = ids
    };

    public bool Queue(string id)
    {
        if (!Protocol.ValidId(id) || queued.Count >= 100000 || queued.ContainsKey(id)) return false;
        queued.Add(id, pending.AddLast(id));
        return true;
    }

    private void Remove(string id)
    {
        if (queued.TryGetValue(id, out var node))
        {
            pending.Remove(node);
            queued.Remove(id);
        }
    }

    public bool Receive(Message message, Action<string> rejected)
    {
        if (message.Character != Character || message.World == 0 || !Guid.TryParseExact(message.Epoch, "N", out _) ||
            message.Cursor < 0 || message.Ids is null || message.Ids.Length > Protocol.MaxBatch) return false;
        if (message.Kind is not (MessageKind.History or MessageKind.Acknowledge or MessageKind.Rejected)) return false;

        if (World != 0)
        {
            if (message.World != World || message.Epoch != Epoch) return false;
        }

        if (World == 0)
        {
            if (message.Kind != MessageKind.History) return false;
            World = message.World;
            Epoch = message.Epoch;
            Cursor = message.Cursor;
        }

        if (message.Kind is MessageKind.Acknowledge or MessageKind.Rejected)
        {
            foreach (var id in message.Ids)
            {
                Remove(id);
                if (message.Kind == MessageKind.Rejected) rejected(id);
            }
            return true;
        }

        Enabled = message.Enabled;
        if (!Enabled)
        {
            pendingHistory = null;
            pendingOffset = 0;
            return true;
        }
        if (message.Cursor != Cursor || HasHistory) return false;

        if (message.Ids.Length != 0)
        {
            pendingHistory = message;
            pendingOffset = 0;
        }
        return true;
    }

    /// <summary>Applies at most maximum history identifiers and returns the number actually applied.</summary>
    public int Drain(Func<string, bool> apply, int maximum)
    {
        if (maximum < 1) throw new ArgumentOutOfRangeException(nameof(maximum));
        var count = 0;
        while (pendingHistory is not null && count < maximum)
        {
            var id = pendingHistory.Ids[pendingOffset];
            if (!apply(id)) break;
            Remove(id);
            Cursor++;
            pendingOffset++;
            count++;
            if (pendingOffset == pendingHistory.Ids.Length)
            {
                pendingHistory = null;
                pendingOffset = 0;
            }
        }
        return count;
    }
}
