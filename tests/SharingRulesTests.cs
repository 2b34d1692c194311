/*
 * Unit-tests the handshake between DiscoveryAuthority, which holds a WorldKnowledgeStore and
 * answers each peer's messages, and DiscoveryClient, which queues discoveries and applies the
 * history it receives. Store makes a store for world 77 in a fresh temp folder. Handle returns
 * both the replies and the committed ids, so the tests check what is answered and what is stored.
 */
using System.IO;
using VikingCodex.Core;
using Xunit;

namespace VikingCodex.Tests;

public class SharingRulesTests
{
    static WorldKnowledgeStore Store(params string[] ids)
    {
        var store = new WorldKnowledgeStore(Directory.CreateTempSubdirectory("codex-sharing").FullName, 77);
        if (ids.Length > 0) store.CommitBatch(ids);
        return store;
    }

    /// <summary>
    /// Single fails the test unless exactly one reply of that kind came back.
    /// </summary>
    static Message Only(ServerResult result, MessageKind kind) => result.Replies.Single(r => r.Kind == kind);

    [Fact]
    public void HelloRepliesFromTheClientsCursorButNeverBelowTheHandshakeFloor()
    {
        var store = Store("Wood", "Flint");
        var authority = new DiscoveryAuthority(store, _ => true);
        var client = new DiscoveryClient(5);
        var history = Only(authority.Handle(1, true, client.Hello(), 0, true, catchUp: true), MessageKind.History);
        Assert.Equal(0, history.Cursor);
        Assert.Equal(new[] { "Wood", "Flint" }, history.Ids);
        Assert.True(client.Receive(history, _ => { }));
        // Drain applies both ids and moves the client to the store's world, its epoch and cursor
        // 2.
        Assert.Equal(2, client.Drain(_ => true, 4));
        Assert.Equal((store.World, store.Epoch, 2), (client.World, client.Epoch, client.Cursor));
        var late = new DiscoveryAuthority(store, _ => true);
        // With catch-up off, a new peer's history starts at the current cursor 2 with no ids, and
        // that cursor becomes its floor.
        var fresh = Only(late.Handle(2, true, new DiscoveryClient(6).Hello(), 0, true, catchUp: false), MessageKind.History);
        Assert.Equal((2, 0), (fresh.Cursor, fresh.Ids.Length));
        store.Commit("Stone");
        // Even with catch-up on and a hello from cursor 0, peer 2 is answered from its floor of 2,
        // so only Stone is sent.
        var after = Only(late.Handle(2, true, new Message { Kind = MessageKind.Hello, Character = 6, Cursor = 0 }, 1, true, catchUp: true), MessageKind.History);
        Assert.Equal(2, after.Cursor);
        Assert.Equal(new[] { "Stone" }, after.Ids);
        // With sharing disabled the reply is still a history, but it is marked not enabled and
        // carries no ids.
        var disabled = Only(authority.Handle(3, true, new DiscoveryClient(7).Hello(), 0, false, true), MessageKind.History);
        Assert.False(disabled.Enabled);
        Assert.Empty(disabled.Ids);
    }

    [Fact]
    public void ClientTakesOnlyHistoryThatContinuesAtItsCursor()
    {
        var epoch = Guid.NewGuid().ToString("N");
        Message History(int cursor, params string[] ids) => new() { Kind = MessageKind.History, Character = 5, World = 9, Epoch = epoch, Cursor = cursor, Enabled = true, Ids = ids };
        var client = new DiscoveryClient(5);
        // Before any history the client takes nothing, and it refuses a history whose epoch is not
        // a GUID.
        Assert.False(client.Receive(new Message { Kind = MessageKind.Acknowledge, Character = 5, World = 9, Epoch = epoch }, _ => { }));
        var badEpoch = History(0, "Wood"); badEpoch.Epoch = "not-a-guid";
        Assert.False(client.Receive(badEpoch, _ => { }));
        Assert.True(client.Receive(History(3, "Wood", "Flint"), _ => { }));
        // The cursor moves only as Drain applies ids, so while it is still 3, a history starting
        // at 5 does not continue and is refused.
        Assert.False(client.Receive(History(5, "Stone"), _ => { }));
        var applied = new List<string>();
        // The callback refuses the second id, Flint, so Drain stops after one and the cursor
        // reaches 4; the next Drain applies Flint.
        Assert.Equal(1, client.Drain(id => { applied.Add(id); return applied.Count < 2; }, 4));
        Assert.Equal(4, client.Cursor);
        Assert.Equal(1, client.Drain(id => { applied.Add(id); return true; }, 4));
        Assert.False(client.HasHistory);
        // At cursor 5 only a history starting exactly at 5 is taken, and only for world 9.
        Assert.False(client.Receive(History(4, "Stone"), _ => { }));
        Assert.True(client.Receive(History(5, "Stone"), _ => { }));
        Assert.False(client.Receive(new Message { Kind = MessageKind.History, Character = 5, World = 10, Epoch = epoch, Cursor = 5 }, _ => { }));
        client.RebuildHistory();
        Assert.Equal((0L, 0, false), (client.World, client.Cursor, client.HasHistory));
    }

    [Fact]
    public void DiscoveriesAreAcknowledgedOrRejectedAndOnlyAfterAHandshake()
    {
        var store = Store();
        var authority = new DiscoveryAuthority(store, id => id != "ModdedRelic");
        var client = new DiscoveryClient(5);
        client.Queue("Wood"); client.Queue("ModdedRelic");
        Assert.False(client.Queue("Wood"));
        // A Discover sent before the hello, or from a character that has not said hello on that
        // peer, gets no reply.
        Assert.Empty(authority.Handle(1, true, client.Discover(), 0, true, true).Replies);
        client.Receive(Only(authority.Handle(1, true, client.Hello(), 0, true, true), MessageKind.History), _ => { });
        Assert.Empty(authority.Handle(1, true, new DiscoveryClient(8).Discover(), 0, true, true).Replies);
        var result = authority.Handle(1, true, client.Discover(), 0, true, true);
        // ModdedRelic fails the authority's predicate, so only Wood is committed. The rejection
        // comes back through the client's callback, and nothing stays pending.
        Assert.Equal(new[] { "Wood" }, result.Committed);
        Assert.Equal(new[] { "Wood" }, store.Entries);
        var rejected = new List<string>();
        foreach (var reply in result.Replies) Assert.True(client.Receive(reply, rejected.Add));
        Assert.Equal(new[] { "ModdedRelic" }, rejected);
        Assert.Equal(0, client.PendingCount);
        client.Queue("Flint");
        var off = authority.Handle(1, true, client.Discover(), 1, false, true);
        Assert.Empty(off.Committed);
        Assert.False(Only(off, MessageKind.History).Enabled);
        // An empty list of connected peers removes peer 1.
        authority.RemoveDisconnected(new long[0]);
        Assert.Equal(0, authority.PeerCount);
    }

    [Fact]
    public void EachSenderIsRateLimitedByBatchSize()
    {
        var authority = new DiscoveryAuthority(Store(), _ => true);
        var client = new DiscoveryClient(5);
        client.Receive(Only(authority.Handle(1, true, client.Hello(), 0, true, true), MessageKind.History), _ => { });
        foreach (var i in Enumerable.Range(0, 64)) client.Queue("Item" + i);
        Assert.NotEmpty(authority.Handle(1, true, client.Discover(), 0, true, true).Replies);
        Assert.NotEmpty(authority.Handle(1, true, client.Discover(), 0, true, true).Replies);
        // A third batch from peer 1 at the same time gets nothing, while peer 2 at that time is
        // still answered. Peer 1 with the fourth argument at 2 is answered, and the second
        // argument false gives no replies.
        Assert.Empty(authority.Handle(1, true, client.Discover(), 0, true, true).Replies);
        Assert.NotEmpty(authority.Handle(2, true, new DiscoveryClient(6).Hello(), 0, true, true).Replies);
        Assert.NotEmpty(authority.Handle(1, true, client.Hello(), 2, true, true).Replies);
        Assert.Empty(authority.Handle(1, false, client.Hello(), 10, true, true).Replies);
    }
}
