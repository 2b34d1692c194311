/*
 * Checks the on-disk store end to end: each test opens a store in a fresh temporary folder,
 * commits ids, then reopens or alters the files to test persistence, epoch separation, backup
 * recovery, schema refusal and batch validation.
 */
using System.IO;
using System.Security.Cryptography;
using VikingCodex.Core;
using Xunit;

namespace VikingCodex.Tests;

public class WorldKnowledgeStoreTests
{
    /// <summary>
    /// A new directory per call keeps tests from seeing each other's files.
    /// </summary>
    static string Folder() => Directory.CreateTempSubdirectory("codex-store").FullName;

    [Fact]
    public void CommitsSurviveAReopenWithTheSameEpoch()
    {
        var folder = Folder();
        var store = new WorldKnowledgeStore(folder, 42);
        // The repeated Wood is dropped, and only newly added ids come back, in first-seen order.
        Assert.Equal(new[] { "Wood", "Flint" }, store.CommitBatch(new[] { "Wood", "Flint", "Wood" }));
        Assert.Empty(store.CommitBatch(new[] { "Flint" }));
        Assert.True(store.Commit("Stone"));
        var reopened = new WorldKnowledgeStore(folder, 42);
        Assert.Equal(store.Epoch, reopened.Epoch);
        Assert.Equal(new[] { "Wood", "Flint", "Stone" }, reopened.Entries);
        Assert.False(reopened.Recovered);
        // The same folder opened with a different number gives an empty store with a different
        // epoch.
        var other = new WorldKnowledgeStore(folder, 43);
        Assert.Equal(0, other.Count);
        Assert.NotEqual(store.Epoch, other.Epoch);
    }

    [Fact]
    public void ADamagedFileReopensFromItsBackupAndIsKeptAside()
    {
        var folder = Folder();
        var store = new WorldKnowledgeStore(folder, 5);
        store.Commit("Wood"); store.Commit("Flint");
        var file = Directory.GetFiles(folder).Single(f => !f.EndsWith(".bak"));
        // Inverting every bit of the byte at offset 40 makes the file fail its check.
        File.WriteAllBytes(file, File.ReadAllBytes(file).Select((b, i) => i == 40 ? (byte)(b ^ 0xFF) : b).ToArray());
        var recovered = new WorldKnowledgeStore(folder, 5);
        Assert.True(recovered.Recovered);
        // Only Wood comes back, so the backup holds the state from before the last commit.
        Assert.Equal(new[] { "Wood" }, recovered.Entries);
        recovered.Commit("Stone");
        Assert.Single(Directory.GetFiles(folder, "*.corrupt-*"));
        Assert.Equal(new[] { "Wood", "Stone" }, new WorldKnowledgeStore(folder, 5).Entries);
        // With both the file and its backup cut to ten zero bytes, neither can be read, so opening
        // throws.
        File.WriteAllBytes(file, new byte[10]); File.WriteAllBytes(file + ".bak", new byte[10]);
        Assert.Throws<InvalidDataException>(() => new WorldKnowledgeStore(folder, 5));
    }

    [Fact]
    public void ANewerSchemaIsRefused()
    {
        var folder = Folder();
        new WorldKnowledgeStore(folder, 8).Commit("Wood");
        var file = Directory.GetFiles(folder).Single();
        var payload = File.ReadAllBytes(file).Skip(32).ToArray();
        BitConverter.GetBytes(WorldKnowledgeStore.Schema + 1).CopyTo(payload, 4);
        // The file is a 32-byte SHA-256 of the payload followed by the payload, so the hash is
        // recomputed and only the schema check can fail.
        File.WriteAllBytes(file, SHA256.HashData(payload).Concat(payload).ToArray());
        Assert.Throws<UnsupportedSchemaException>(() => new WorldKnowledgeStore(folder, 8));
    }

    [Fact]
    public void OneBadIdRejectsTheWholeBatchAndSinceClamps()
    {
        var store = new WorldKnowledgeStore(Folder(), 1);
        // The space in "bad id" fails validation, and Wood is not kept either.
        Assert.Throws<InvalidDataException>(() => store.CommitBatch(new[] { "Wood", "bad id" }));
        Assert.Equal(0, store.Count);
        store.CommitBatch(Enumerable.Range(0, 64).Select(i => "Item" + i));
        store.CommitBatch(new[] { "Last" });
        // A negative start is clamped rather than rejected, while a start past the end gives an
        // empty result.
        Assert.Equal(64, store.Since(-5).Length);
        Assert.Equal(new[] { "Item63", "Last" }, store.Since(63));
        Assert.Empty(store.Since(500));
    }
}
