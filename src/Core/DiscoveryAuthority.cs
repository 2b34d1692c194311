/*
 * Server-side gatekeeper for client messages: it drops malformed or over-budget requests, answers
 * a Hello with a slice of recorded history, and turns a Discover into commits on the shared store
 * plus acknowledgements. Each sender id has a Peer record holding the handshaked character, a
 * replay floor, a handshake flag and its own token bucket. A Discover counts only after a Hello
 * for the same character. RemoveDisconnected prunes records for senders that are no longer
 * connected. Exceptions from CommitBatch propagate out of Handle.
 */
namespace VikingCodex.Core;

public sealed class DiscoveryAuthority
{
    private sealed class Peer
    {
        internal long Character;
        /// <summary>
        /// Lowest history index replay may start from; when catch-up is off it is set to the store
        /// size at handshake, so the character only receives finds made after it joined.
        /// </summary>
        internal int Floor;
        internal bool Handshake;
        internal readonly RateLimit Limit = new();
    }

    private readonly WorldKnowledgeStore store;
    private readonly Func<string, bool> eligible;
    private readonly Dictionary<long, Peer> peers = new();
    public int PeerCount => peers.Count;

    public DiscoveryAuthority(WorldKnowledgeStore store, Func<string, bool> eligible)
    {
        this.store = store; this.eligible = eligible;
    }
    public void RemoveDisconnected(IEnumerable<long> connected)
    {
        var active = new HashSet<long>(connected);
        // Keys are copied with ToArray first because removing from a dictionary while enumerating
        // it throws.
        foreach (var id in peers.Keys.Where(id => !active.Contains(id)).ToArray()) peers.Remove(id);
    }
    public ServerResult Handle(long sender, bool connectionReady, Message request, double now, bool enabled, bool catchUp)
    {
        var result = new ServerResult();
        if (!connectionReady || sender == 0 || request.Character == 0 || request.Ids is null || request.Ids.Length > Protocol.MaxBatch)
            return result;
        if (!peers.TryGetValue(sender, out var peer))
            peers[sender] = peer = new Peer();
        // A Discover costs one token per started group of eight ids: 20 ids give (20+7)/8 = 3
        // tokens, a full 64-id batch gives 8, and an empty one still costs 1.
        int cost = request.Kind == MessageKind.Discover ? Math.Max(1, (request.Ids.Length + 7) / 8) : 1;
        if (!peer.Limit.Accept(now, cost)) return result;

        if (request.Kind == MessageKind.Hello)
        {
            if (request.Ids.Length != 0 || request.Cursor < 0) return result;
            // The floor is set only on the first handshake or a character change, so repeated
            // Hellos cannot push it back.
            if (!peer.Handshake || peer.Character != request.Character)
            {
                peer.Character = request.Character;
                peer.Floor = catchUp ? 0 : store.Count;
                peer.Handshake = true;
            }
            // The client's cursor is honoured only if world and epoch match and it does not exceed
            // Count; otherwise replay restarts at 0. It is then raised to the floor. For example,
            // cursor 10 with floor 0 starts at 10, and Since returns at most MaxBatch ids.
            int start = request.World == store.World && request.Epoch == store.Epoch && request.Cursor <= store.Count
                ? request.Cursor : 0;
            start = Math.Max(start, peer.Floor);
            result.Replies.Add(Envelope(MessageKind.History, request.Character, enabled, enabled ? store.Since(start) : Array.Empty<string>(), start));
            return result;
        }

        if (request.Kind != MessageKind.Discover || !peer.Handshake || peer.Character != request.Character ||
            request.World != store.World || request.Epoch != store.Epoch || request.Ids.Length == 0)
            return result;
        // With sharing off, the History reply carries Enabled false so the client pauses, and
        // nothing is committed.
        if (!enabled)
        {
            result.Replies.Add(Envelope(MessageKind.History, request.Character, false, Array.Empty<string>(), 0));
            return result;
        }

        // Ids that are invalid or ineligible end up in the Except result and are rejected. Except
        // is set-based, so each distinct rejected id is reported once.
        string[] eligibleIds = request.Ids.Where(id => Protocol.ValidId(id) && eligible(id)).Distinct(StringComparer.Ordinal).ToArray();
        string[] rejectedIds = request.Ids.Except(eligibleIds, StringComparer.Ordinal).ToArray();
        // Committed holds only ids that were new to the store, but every eligible id is
        // acknowledged so the client can drop it from its queue.
        result.Committed = store.CommitBatch(eligibleIds);
        if (eligibleIds.Length != 0)
            result.Replies.Add(Envelope(MessageKind.Acknowledge, request.Character, true, eligibleIds, 0));
        if (rejectedIds.Length != 0)
            result.Replies.Add(Envelope(MessageKind.Rejected, request.Character, true, rejectedIds, 0));
        return result;
    }
    private Message Envelope(MessageKind kind, long character, bool enabled, string[] ids, int cursor) => new()
    {
        Kind = kind, Character = character, World = store.World, Epoch = store.Epoch, Enabled = enabled,
        Ids = ids, Cursor = cursor
    };
}
