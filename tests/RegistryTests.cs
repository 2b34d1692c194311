/*
 * Writes two user metadata files before startup and checks how the registry merges them with the
 * embedded catalogues. The valid file changes entries, materials, names and sharing, while the
 * file holding a bad id is ignored whole and logged.
 */
using System.IO;
using Xunit;

namespace VikingCodex.Tests;

public class RegistryTests : HostSession
{
    [Fact]
    public void RegistryBuildsFromTheEmbeddedCataloguesAndUserMetadata()
    {
        var metadata = Directory.CreateDirectory(Path.Combine(Config, "VikingCodex", "metadata")).FullName;
        File.WriteAllText(Path.Combine(metadata, "a.json"), """
            {"schema":1,"entries":[{"id":"Stone","biome":"Meadows","visibility":"exclude"},
             {"id":"Resin","biome":"Meadows","category":"Raw materials","sharing":"deny"},
             {"id":"Raspberry","biome":"Meadows","category":"Food","displayName":"Wild berries"}]}
            """);
        File.WriteAllText(Path.Combine(metadata, "b.json"), """{"schema":1,"entries":[{"id":"bad|id","biome":"Meadows"}]}""");
        Start();
        var log = Run("world Meadows");
        Assert.Contains("Metadata ignored: b.json: Invalid metadata entry", log);
        // Starting from 20 entries and 13 materials, excluding Stone drops one entry and Resin's
        // sharing deny drops one material, giving 19 and 12.
        Assert.Contains("Registry: 19 entries, 12 materials, 0 unclassified", log);
        var registry = Plugin.Instance.Registry;
        Assert.False(registry.Entries.ContainsKey("Stone"));
        // Visibility exclude hides Stone from the entries yet keeps it as a material.
        Assert.True(registry.Materials.ContainsKey("Stone"));
        Assert.False(registry.Materials.ContainsKey("Resin"));
        Assert.False(registry.Entries.ContainsKey("ModdedRelic"));
        Assert.Equal("Wild berries", registry.Entries["Raspberry"].Name);

        var rows = Run("key F8", "screen").Split('\n').Where(l => l.StartsWith("| [Undiscovered")).Take(4).ToArray();
        Assert.Equal(new[] { "Chop down a tree.", "Look along the shoreline.", "Craft a better axe at the workbench.", "Offer deer trophies at the sacrificial stones." },
            rows.Select(r => r.Split(" / ")[1].TrimEnd(']')));
        var detail = Run("pickup RawMeat", "hover Boar", "pickup DeerHide", "wait 0.2", "click Boar meat", "screen");
        Assert.Contains("| Native source reference\n| Creature drop from: Boar\n| Reference: vanilla 1.0.20.", detail);
        // After reload the count is still 19, not the default 20.
        Assert.Contains("Registry: 19 entries", Run("console vikingcodex reload"));
    }
}
