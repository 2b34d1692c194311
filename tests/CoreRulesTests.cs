/*
 * Exercises the pure rules in VikingCodex.Core without a game host. These cover message encoding
 * and its size limits, catalog metadata validation and the sharing decision, prefab-key
 * resolution, list filtering and checklist text, hint fallback, and the rate limit. Each test
 * builds its own inputs and asserts on return values or thrown exceptions.
 */
using System.IO;
using VikingCodex.Core;
using Xunit;

namespace VikingCodex.Tests;

public class CoreRulesTests
{
    [Fact]
    public void ProtocolRoundTripsAndRejectsBrokenFrames()
    {
        var message = new Message { Kind = MessageKind.History, World = 7, Character = 9, Epoch = Guid.NewGuid().ToString("N"), Cursor = 3, Enabled = true, Ids = new[] { "Wood", "piece.wood_wall" } };
        var bytes = Protocol.Encode(message);
        var decoded = Protocol.Decode(bytes);
        Assert.Equal((message.Kind, message.World, message.Character, message.Epoch, message.Cursor, message.Enabled), (decoded.Kind, decoded.World, decoded.Character, decoded.Epoch, decoded.Cursor, decoded.Enabled));
        Assert.Equal(message.Ids, decoded.Ids);
        // One extra trailing byte must be refused, so Decode has to consume the buffer exactly; a
        // changed leading byte is refused as well.
        Assert.Throws<InvalidDataException>(() => Protocol.Decode(bytes.Concat(new byte[] { 0 }).ToArray()));
        var wrongVersion = (byte[])bytes.Clone(); wrongVersion[0] = 1;
        Assert.Throws<InvalidDataException>(() => Protocol.Decode(wrongVersion));
        // A frame two bytes short must surface as a read past the end; ThrowsAny also accepts
        // subclasses of EndOfStreamException.
        Assert.ThrowsAny<EndOfStreamException>(() => Protocol.Decode(bytes.Take(bytes.Length - 2).ToArray()));
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new Message { Ids = new[] { "bad id" } }));
        Assert.Throws<InvalidDataException>(() => Protocol.Encode(new Message { Ids = Enumerable.Repeat("Wood", Protocol.MaxBatch + 1).ToArray() }));
        // A 104-byte frame passes against 100 but not against 99, so the check leaves four bytes
        // of headroom over the limit.
        Protocol.ValidateTransportFrame(104, 100);
        Assert.Throws<InvalidDataException>(() => Protocol.ValidateTransportFrame(104, 99));
        Assert.False(Protocol.ValidId(new string('a', Protocol.MaxIdLength + 1)));
    }

    [Fact]
    public void CatalogValidationRejectsWholeDocumentsAndDecidesSharing()
    {
        CatalogDocument Doc(params CatalogMetadata[] entries) => new() { schema = 1, entries = entries };
        var valid = CatalogValidation.Validate(Doc(new CatalogMetadata { id = "Wood", hint = null, wiki = "Wood" }));
        Assert.Equal("", valid["Wood"].hint);
        // A duplicate id, a full URL as the wiki value, an unknown visibility word or schema 2
        // each reject the whole document, not only the bad entry.
        Assert.Throws<InvalidDataException>(() => CatalogValidation.Validate(Doc(new CatalogMetadata { id = "Wood" }, new CatalogMetadata { id = "Wood" })));
        Assert.Throws<InvalidDataException>(() => CatalogValidation.Validate(Doc(new CatalogMetadata { id = "Wood", wiki = "https://x" })));
        Assert.Throws<InvalidDataException>(() => CatalogValidation.Validate(Doc(new CatalogMetadata { id = "Wood", visibility = "hide" })));
        Assert.Throws<InvalidDataException>(() => CatalogValidation.Validate(new CatalogDocument { schema = 2, entries = new CatalogMetadata[0] }));
        Assert.False(CatalogValidation.ContentId("a|b"));
        // With no metadata, both flags must be true. Sharing "allow" lifts a false first flag,
        // while "deny" or discoveryBehavior "encounter" blocks sharing even when both flags are
        // true.
        Assert.True(CatalogValidation.Shareable(true, true, null));
        Assert.False(CatalogValidation.Shareable(true, true, new CatalogMetadata { sharing = "deny" }));
        Assert.False(CatalogValidation.Shareable(true, false, null));
        Assert.False(CatalogValidation.Shareable(false, true, null));
        Assert.True(CatalogValidation.Shareable(false, true, new CatalogMetadata { sharing = "allow" }));
        Assert.False(CatalogValidation.Shareable(true, true, new CatalogMetadata { discoveryBehavior = "encounter" }));
    }

    [Fact]
    public void ContentIdentityRefusesSharedKeysUnlessThePrefabSettlesIt()
    {
        // Wood and FineWood share $item_wood, so that key resolves only when a prefab name picks
        // one of them; "bad id" is not a valid id, so $x never resolves.
        var identity = new ContentIdentity(new Dictionary<string, string> { ["Wood"] = "$item_wood", ["FineWood"] = "$item_wood", ["Flint"] = "$item_flint", ["bad id"] = "$x" });
        Assert.Equal("Flint", identity.Resolve("$item_flint", null));
        Assert.Null(identity.Resolve("$item_wood", null));
        Assert.Equal("FineWood", identity.Resolve("$item_wood", "FineWood"));
        Assert.Null(identity.Resolve("$x", null));
    }

    [Fact]
    public void QueriesHideUndiscoveredNamesAndOrderByProgression()
    {
        var views = new[]
        {
            new EntryView { Id = "b", Name = "Wood", Hint = "Chop a tree", Biome = "Black Forest", Order = 1 },
            new EntryView { Id = "a", Name = "Flint", Hint = "Shore", Biome = "Meadows", Order = 5, Discovered = true },
            new EntryView { Id = "c", Name = "Stone", Hint = "Rocks", Biome = "Meadows", Order = 2 },
        };
        // Entry b is named Wood but is undiscovered, so with names hidden a search for wood finds
        // nothing, while text from its hint still matches.
        Assert.Empty(CodexQuery.Filter(views, "All", "All", DiscoveryFilter.All, "wood", true, false));
        Assert.Equal("b", CodexQuery.Filter(views, "All", "All", DiscoveryFilter.All, "tree", true, false).Single().Id);
        // Biome ranks before Order: the Meadows entries c (2) and a (5) come before the Black
        // Forest entry b, even though b has Order 1.
        Assert.Equal(new[] { "c", "a", "b" }, CodexQuery.Filter(views, "All", "All", DiscoveryFilter.All, "", true, false).Select(v => v.Id));
        Assert.Equal(new[] { "a", "c", "b" }, CodexQuery.Filter(views, "All", "All", DiscoveryFilter.All, "", false, true).Select(v => v.Id));
        // With names hidden, b (Chop a tree) sorts before c (Rocks), which matches their hints
        // rather than their names Wood and Stone.
        Assert.Equal(new[] { "b", "c" }, CodexQuery.Filter(views, "All", "All", DiscoveryFilter.Undiscovered, "", true, true).Select(v => v.Id));
        // Meadows has one of two entries discovered, giving 50%; all three entries give 1/3, shown
        // as 33%.
        Assert.Equal("Meadows checklist: 1/2 (50%) · 1 left", ProgressionHints.Checklist(views, "Meadows"));
        Assert.Equal("Base-game checklist: 1/3 (33%) · 2 left", ProgressionHints.Checklist(views, "All"));
        // A 100-character hint is cut to 83 characters plus an ellipsis.
        Assert.Equal("Undiscovered · Item\n" + new string('h', 83) + "…", new EntryView { Hint = new string('h', 100) }.RowLabel(true, "Item", false));
    }

    [Fact]
    public void HintsFallBackFromAuthoredToFormToCategory()
    {
        Assert.Equal("authored", ProgressionHints.Resolve("authored", "Meadows", "Food", "form"));
        // A whitespace-only authored hint counts as missing; when the form hint is empty too, the
        // sentence is built from the biome and category.
        Assert.Equal("form", ProgressionHints.Resolve(" ", "Meadows", "Food", "form"));
        Assert.Equal("Prepare a meal with resources from the Meadows.", ProgressionHints.Resolve("", "Meadows", "Food", ""));
        Assert.Equal("Collect a new object while exploring the world.", ProgressionHints.Resolve("", "Unclassified", "Other", ""));
    }

    [Fact]
    public void RateLimitAllowsABurstThenRefillsFourPerSecond()
    {
        var limit = new RateLimit();
        // A burst of 24 empties the bucket. By 0.1 s only 0.4 of a token has refilled at four per
        // second, but by 1.5 s there are 6, enough for a cost of 5.
        Assert.True(limit.Accept(0, 24));
        Assert.False(limit.Accept(0));
        Assert.False(limit.Accept(0.1, 1));
        Assert.True(limit.Accept(1.5, 5));
        // A NaN time is refused, and a cost of 25 never fits, consistent with a capacity of 24.
        Assert.False(limit.Accept(double.NaN));
        Assert.False(limit.Accept(100, 25));
    }
}
