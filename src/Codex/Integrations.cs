/*
 * Watches the game's own discovery calls and builds the detail text for encyclopedia entries. When
 * a material is discovered, a Prefix/Postfix pair makes sure that only the local player's calls
 * refresh the tracker and send the item to the sync layer. A station discovery only refreshes the
 * tracker. NativeDetails reads creature, item and recipe values straight from prefabs, using
 * reflection for fields that may be missing. NativeReference matches an embedded JSON list of
 * source links and placements against the known entries. Both name only targets found among the
 * known entries, and the patches catch and log every exception so none reaches the game.
 */
namespace VikingCodex.Codex;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

// Native game discovery owns KnownMaterial. Cross-client propagation observes
// that single discovery path.
[HarmonyPatch(typeof(Player), "AddKnownItem")]
internal static class MaterialObservation
{
    /// <summary>
    /// Decides before the native call whether this call concerns the local player and has shared
    /// item data, and passes that to Postfix through __state. If an exception is thrown, __state
    /// stays false and Postfix does nothing.
    /// </summary>
    private static void Prefix(Player __instance, ItemDrop.ItemData item, out bool __state)
    {
        __state = false;
        try { __state = __instance == Player.m_localPlayer && item?.m_shared != null; } catch (Exception e) { Plugin.Warn("Discovery observation", e); }
    }

    private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __state)
    {
        // Checks IsMaterialKnown after the native call has run, so the tracker and sync only act
        // when the material actually ended up known.
        try { if (__state && Plugin.Instance && __instance.IsMaterialKnown(item.m_shared.m_name)) { Plugin.Instance.Tracker.Changed(); Plugin.Instance.Sync.Observe(item); } }
        catch (Exception e) { Plugin.Warn("Discovery propagation", e); }
    }
}

// Native values remain the sole authority. A missing member, prefab or object
// skips the detail it would describe.
internal static class NativeDetails
{
    /// <summary>
    /// Returns null when the object is null or has no such field. Callers test the result with is
    /// patterns, so a missing field, or one of an unexpected type, just drops its line.
    /// </summary>
    private static object? Field(object? value, string name) => value == null ? null : AccessTools.Field(value.GetType(), name)?.GetValue(value);

    internal static string Creature(CodexEntry entry, IEnumerable<CodexEntry> known)
    {
        if (!entry.Creature) return "";
        var text = new StringBuilder("\n\nNative creature prefab");
        if (Field(entry.Creature, "m_health") is float health)
            text.Append("\nBase health: ").Append(health.ToString("0.##", CultureInfo.InvariantCulture));
        text.Append("\nBoss: ").Append(entry.Creature.m_boss ? "yes" : "no");
        // Maps each prefab name to the first known entry's display name, so duplicate prefabs
        // collapse into one. Drops whose prefab is not in this map are skipped, which keeps
        // undiscovered drops hidden.
        var catalog = known.GroupBy(e => e.Prefab).ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);
        if (Field(entry.Creature.GetComponent<CharacterDrop>(), "m_drops") is System.Collections.IEnumerable drops)
            foreach (var drop in drops)
            {
                var prefab = Field(drop, "m_prefab") as GameObject;
                if (!prefab || !catalog.TryGetValue(Utils.GetPrefabName(prefab), out var name)) continue;
                var chance = Field(drop, "m_chance"); var min = Field(drop, "m_amountMin"); var max = Field(drop, "m_amountMax");
                text.Append("\nKnown drop: ").Append(Local(name));
                // For example, an amountMin of 1 and an amountMax of 3 give "; base quantity 1–3".
                if (min is int low && max is int high) text.Append("; base quantity ").Append(low).Append('–').Append(high);
                // The chance is stored as a fraction, so 0.25 is shown as "25%".
                if (chance is float odds) text.Append("; base chance ").Append((odds * 100f).ToString("0.##", CultureInfo.InvariantCulture)).Append('%');
            }
        return text.Append("\nBase prefab values only. Stars, world settings, conditional drops and mods can change an actual encounter.").ToString();
    }

    private static string Local(string? text) => Localization.instance.Localize(text ?? "");
    /// <summary>
    /// Removes everything between angle brackets, such as rich-text colour tags, so the tooltip
    /// reads as plain text.
    /// </summary>
    private static string Plain(string? text) => Regex.Replace(text ?? "", "<[^>]+>", "");

    internal static string Item(CodexEntry entry)
    {
        if (!entry.Item) return Local(entry.Description);
        // The drop prefab and quality 1 are set on the value returned by Clone, not on the
        // prefab's m_itemData, and GetTooltip is then asked for quality 1.
        var data = entry.Item.m_itemData.Clone(); data.m_dropPrefab = entry.Item.gameObject; data.m_quality = 1;
        return "Native item details - base prefab, quality 1\n" + Plain(Local(data.GetTooltip(1))) + "\n\nValues use the current game's tooltip and player context. An owned upgraded or enchanted item may differ.";
    }

    internal static string Recipe(Recipe recipe, Player player, bool hideUnknown)
    {
        var text = new StringBuilder();
        // The maximum quality is at least 1, so a prefab reporting 0 still gets a quality 1
        // section.
        var maxQuality = Math.Max(1, recipe.m_item.m_itemData.m_shared.m_maxQuality);
        text.Append("\n\n").Append(recipe.m_noCraftOnlyUpgrade ? "Upgrade-only recipe" : "Crafting recipe").Append(": ").Append(recipe.name);
        if (!recipe.m_noCraftOnlyUpgrade)
        {
            text.Append("\nOutput: ");
            // When only one ingredient is needed, the yield depends on which ingredient is used.
            // The per-ingredient amount is shown only when the player's inventory holds a
            // qualifying item; otherwise the base m_amount is shown with a caveat.
            if (recipe.m_requireOnlyOneIngredient && player != null
                && player.GetFirstRequiredItem(player.GetInventory(), recipe, 1, out _, out _, 1) != null)
            {
                var yield = recipe.GetAmount(1, out _, out _, 1); text.Append(yield).Append(" with the currently selected ingredient");
            }
            else
            {
                text.Append(recipe.m_amount).Append(recipe.m_requireOnlyOneIngredient ? " base; actual output varies with ingredient quality and native bonuses" : "");
            }
        }
        text.Append(recipe.m_requireOnlyOneIngredient ? "\nChoose ONE ingredient option below; do not add them together." : "\nAll listed ingredients are required.");
        // Writes one section per quality level. Upgrade-only recipes skip quality 1, so a
        // maxQuality of 4 gives sections for 2, 3 and 4.
        for (var quality = 1; quality <= maxQuality; quality++)
        {
            if (quality == 1 && recipe.m_noCraftOnlyUpgrade) continue;
            text.Append("\n\n").Append(quality == 1 ? "Craft quality 1" : "Upgrade to quality " + quality);
            var station = recipe.GetRequiredStation(quality);
            text.Append(station ? "\nStation: " + Local(station.m_name) + " (level " + recipe.GetRequiredStationLevel(quality) + ")" : "\nStation: none");
            // The out-of-range warning appears only for recipes the player already knows.
            if (player != null && player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name) && !player.RequiredCraftingStation(recipe, quality, true))
                text.Append("\nRequired station/level is not currently in range.");
            foreach (var requirement in (recipe.m_resources ?? Array.Empty<Piece.Requirement>()).Where(r => r?.m_resItem))
            {
                var amount = requirement.GetAmount(quality);
                // Requirements that cost nothing at this quality are left out of that section.
                if (amount <= 0) continue;
                // With hideUnknown set, an undiscovered material still takes up a line but shows
                // as ???. Without a player, every material is hidden.
                var known = !hideUnknown || (player != null && player.IsMaterialKnown(requirement.m_resItem.m_itemData.m_shared.m_name));
                text.Append("\n").Append(known ? Local(requirement.m_resItem.m_itemData.m_shared.m_name) + " x " + amount : "???");
            }
        }
        return text.ToString();
    }
}

// Versioned natural-source evidence. Missing records show an absent
// relation rather than implying that absence is in-game proof.
internal static class NativeReference
{
    /// <summary>
    /// The lowercase property names match the keys in the embedded JSON.
    /// </summary>
    private sealed class Edge { public string? source { get; set; } public string? product { get; set; } public string? kind { get; set; } }
    private sealed class Placement { public string? prefab { get; set; } public string? biome { get; set; } public string? kind { get; set; } }
    private sealed class Document { public string? game { get; set; } public Edge[]? edges { get; set; } public Placement[]? placements { get; set; } }
    /// <summary>
    /// Loads the resource once, on first use. A missing resource, null edges or a different game
    /// value throws InvalidDataException, and the Lazy rethrows that same exception on every later
    /// access.
    /// </summary>
    private static readonly Lazy<Document> Data = new(() =>
    {
        using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("VikingCodex.native-reference.json")
            ?? throw new InvalidDataException("Missing native reference");
        var document = JsonConvert.DeserializeObject<Document>(new StreamReader(stream).ReadToEnd());
        if (document?.edges == null || document.game != "1.0.20") throw new InvalidDataException("Invalid native reference");
        return document;
    });
    /// <summary>
    /// Only edge kinds listed here appear in the output; any other kind is skipped.
    /// </summary>
    private static readonly Dictionary<string, string> Labels = new()
    {
        ["creature-drop"]="Creature drop", ["pickable"]="Gathering", ["trader"]="Trader inventory", ["CookingStation.conversion"]="Cooking conversion", ["Smelter.conversion"]="Smelting conversion",
        ["Fermenter.conversion"]="Fermenting conversion", ["plant-grown"]="Cultivation", ["Procreation.m_offspring"]="Breeding", ["Growup.m_grownPrefab"]="Growth",
        ["EggGrow.m_grownPrefab"]="Hatching", ["boss-summon"]="Summoning", ["honey"]="Beehive production", ["sap"]="Sap production",
    };

    internal static string Details(CodexEntry entry, IEnumerable<CodexEntry> known)
    {
        var names = known.GroupBy(e => e.Prefab).ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);
        // The ordinal SortedSet drops duplicate lines and sorts them, so the output does not
        // depend on the order of the JSON.
        var lines = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var placement in (Data.Value.placements ?? Array.Empty<Placement>()).Where(p => p.prefab == entry.Prefab))
            lines.Add((placement.kind == "cultivation" ? "Allowed cultivation biomes: " : "Recorded placement biomes: ") + placement.biome);
        foreach (var edge in Data.Value.edges!)
        {
            if (!Labels.TryGetValue(edge.kind!, out var label)) continue;
            // Each edge is read in both directions: as the product, the entry lists its sources,
            // and as the source, it lists its products. In both cases the other end must be a
            // known entry.
            if (edge.product == entry.Prefab && names.TryGetValue(edge.source!, out var source)) lines.Add(label + " from: " + Localization.instance.Localize(source));
            if (edge.source == entry.Prefab && names.TryGetValue(edge.product!, out var product)) lines.Add(label + " produces: " + Localization.instance.Localize(product));
        }
        // Returns an empty string when there is no placement and no linked known entry, so nothing
        // is added to the page.
        return lines.Count == 0 ? "" : "\n\nNative source reference\n" + string.Join("\n", lines)
            + "\nReference: vanilla 1.0.20. Placement records and known-entry links do not guarantee availability; event, world and mod conditions can apply.";
    }
}

[HarmonyPatch(typeof(Player), "AddKnownStation")]
internal static class StationObservation
{
    /// <summary>
    /// Has no Prefix state and refreshes the tracker on every local call, whether or not the
    /// station was new.
    /// </summary>
    private static void Postfix(Player __instance)
    { try { if (__instance == Player.m_localPlayer && Plugin.Instance) Plugin.Instance.Tracker.Changed(); } catch (Exception e) { Plugin.Warn("Station knowledge observation", e); } }
}
