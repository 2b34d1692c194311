using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using VikingCodex.Core;

namespace VikingCodex.Codex
{
    internal sealed class CodexEntry
    {
        internal string Id, Prefab, Name, Description;
        internal string Hint, Biome, Category, Wiki;
        internal string DiscoveryBehavior;
        internal int Order;
        internal bool Shareable;
        internal ItemDrop Item;
        internal readonly List<Recipe> Recipes = new List<Recipe>();
        internal Recipe Recipe;
        internal Piece Piece;
        internal Character Creature;
        internal UnityEngine.Sprite Icon;
    }

    internal sealed class CodexRegistry
    {
        internal bool Ready { get; private set; }
        internal int Revision { get; private set; }
        internal double BuildMilliseconds { get; private set; }
        internal int UnclassifiedCount { get; private set; }

        private static CatalogDocument Read(string json) => JsonConvert.DeserializeObject<CatalogDocument>(json);

        private static CatalogDocument Embedded(string name)
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("VikingCodex." + name);
            if (stream == null) throw new InvalidDataException("Missing embedded catalog " + name);
            using var reader = new StreamReader(stream);
            var doc = Read(reader.ReadToEnd());
            if (doc?.entries == null || doc.entries.Length == 0) throw new InvalidDataException("Embedded catalog is empty: " + name);
            return doc;
        }

        internal void Build(bool includeModded, string directory)
        {
            // One defective discovered object must never erase the rest of the codex.
            void Isolate(string id, Action action)
            {
                try { action(); }
                catch (Exception e) { Plugin.Log.LogWarning($"Content skipped: {id}: {e.Message}"); }
            }
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var vanilla = CatalogValidation.Validate(Embedded("vanilla-content.json"));
            var metadata = new Dictionary<string, CatalogMetadata>(vanilla, StringComparer.Ordinal);
            foreach (var pair in CatalogValidation.Validate(Embedded("progression.json"))) metadata[pair.Key] = pair.Value;
            if (Directory.Exists(directory))
                foreach (var path in Directory.GetFiles(directory, "*.json").OrderBy(p => p, StringComparer.Ordinal))
                    try
                    {
                        if (new FileInfo(path).Length > 4_000_000) throw new InvalidDataException("Metadata exceeds 4MB");
                        foreach (var pair in CatalogValidation.Validate(Read(File.ReadAllText(path)))) metadata[pair.Key] = pair.Value;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning($"Metadata ignored: {Path.GetFileName(path)}: {e.Message}"); }

            CatalogMetadata MetadataFor(string id, string prefab)
            {
                if (metadata.TryGetValue(id, out var exact)) return exact;
                metadata.TryGetValue(prefab, out var byPrefab);
                return byPrefab;
            }
            var entries = new Dictionary<string, CodexEntry>(StringComparer.Ordinal);
            var materials = new Dictionary<string, CodexEntry>(StringComparer.Ordinal);
            var vanillaIds = new HashSet<string>(vanilla.Keys, StringComparer.Ordinal);
            CodexEntry Create(string id, string prefab, string name, string description, string category)
            {
                var m = MetadataFor(id, prefab);
                return new CodexEntry
                {
                    Id = id, Prefab = prefab,
                    Name = string.IsNullOrEmpty(m?.displayName) ? (string.IsNullOrEmpty(name) ? prefab : name) : m.displayName,
                    Description = string.IsNullOrEmpty(m?.description) ? description ?? "" : m.description,
                    DiscoveryBehavior = string.IsNullOrEmpty(m?.discoveryBehavior)
                        ? id.StartsWith("creature.", StringComparison.Ordinal) ? "encounter"
                        : id.StartsWith("piece.", StringComparison.Ordinal) || id.StartsWith("recipe.", StringComparison.Ordinal) ? "native-recipe" : "native-material"
                        : m.discoveryBehavior,
                    Hint = m?.hint ?? "", Biome = m?.biome ?? "Unclassified",
                    Category = string.IsNullOrEmpty(m?.category) ? category : m.category,
                    Order = m?.order ?? 100000, Wiki = m?.wiki ?? ""
                };
            }
            bool IsBaseGame(string id, string prefab)
            {
                return ProgressionHints.IsBaseGame(id, prefab, vanillaIds);
            }
            foreach (var prefab in ObjectDB.instance.m_items.Where(p => p)) Isolate(prefab.name, () =>
            {
                var item = prefab.GetComponent<ItemDrop>();
                if (item == null || item.m_itemData?.m_shared == null || !IsBaseGame(prefab.name, prefab.name)) return;
                static string Classify(ItemDrop item)
                {
                    var s = item.m_itemData.m_shared;
                    switch (s.m_itemType)
                    {
                        case ItemDrop.ItemData.ItemType.Material: return "Raw materials";
                        case ItemDrop.ItemData.ItemType.Consumable: return s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0 ? "Food" : "Consumables";
                        case ItemDrop.ItemData.ItemType.Tool: return "Tools";
                        case ItemDrop.ItemData.ItemType.Helmet: case ItemDrop.ItemData.ItemType.Chest: case ItemDrop.ItemData.ItemType.Legs: case ItemDrop.ItemData.ItemType.Hands: case ItemDrop.ItemData.ItemType.Shoulder: return "Armor";
                        case ItemDrop.ItemData.ItemType.OneHandedWeapon: case ItemDrop.ItemData.ItemType.Bow: case ItemDrop.ItemData.ItemType.Ammo: case ItemDrop.ItemData.ItemType.TwoHandedWeapon: case ItemDrop.ItemData.ItemType.Attach_Atgeir: case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return "Weapons";
                        case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Utility: case ItemDrop.ItemData.ItemType.Trinket: return "Equipment";
                        default: return "Miscellaneous items";
                    }
                }
                var entry = Create(prefab.name, prefab.name, item.m_itemData.m_shared.m_name, item.m_itemData.m_shared.m_description, Classify(item)); entry.Item = item; entry.Icon = GetIcon(item);
                entry.Shareable = !string.IsNullOrWhiteSpace(item.m_itemData.m_shared.m_name)
                    && Protocol.ValidId(entry.Prefab)
                    && CatalogValidation.Shareable(vanilla.ContainsKey(prefab.name), entry.Icon != null, MetadataFor(entry.Id, entry.Prefab));
                if (MetadataFor(entry.Id, entry.Prefab)?.visibility != "exclude") entries[entry.Id] = entry;
                if (entry.Shareable) materials[entry.Prefab] = entry;
            });
            foreach (var recipe in ObjectDB.instance.m_recipes.Where(r => r && r.m_item && r.m_enabled)) Isolate(recipe.name, () =>
            {
                string prefab = recipe.m_item.gameObject.name;
                if (!entries.TryGetValue(prefab, out var result)) return;
                string id = "recipe." + recipe.name;
                var recipeMetadata = MetadataFor(id, prefab);
                if (recipeMetadata?.visibility == "exclude") return;
                if (entries.ContainsKey(id))
                {
                    Plugin.Log.LogWarning($"Duplicate recipe identifier skipped: {id}");
                    return;
                }
                var entry = Create(id, prefab, result.Name, result.Description, "Crafting recipes"); entry.Category = "Crafting recipes"; entry.Recipe = recipe; entry.Recipes.Add(recipe); entry.Item = recipe.m_item; entry.Icon = result.Icon; entries.Add(id, entry); result.Recipes.Add(recipe);
                if (!result.Recipe) result.Recipe = recipe;
            });
            foreach (var prefab in ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs).Where(p => p).Distinct()) Isolate(prefab.name, () =>
            {
                var character = prefab.GetComponent<Character>();
                if (character != null && !(character is Player) && IsBaseGame("creature." + prefab.name, prefab.name))
                {
                    if (MetadataFor("creature." + prefab.name, prefab.name)?.visibility != "exclude")
                    { var e = Create("creature." + prefab.name, prefab.name, character.m_name, "", character.m_boss ? "Bosses" : "Creatures"); e.Creature = character; entries[e.Id] = e; }
                }
                var piece = prefab.GetComponent<Piece>();
                if (piece && piece.m_enabled && piece.m_resources != null && piece.m_resources.Length > 0 && IsBaseGame("piece." + prefab.name, prefab.name))
                {
                    if (MetadataFor("piece." + prefab.name, prefab.name)?.visibility != "exclude")
                    { var e = Create("piece." + prefab.name, prefab.name, piece.m_name, piece.m_description, prefab.GetComponent<CraftingStation>() ? "Crafting stations" : "Building pieces"); e.Piece = piece; e.Icon = piece.m_icon; entries[e.Id] = e; }
                }
            });
            foreach (var entry in entries.Values)
            {
                var m = MetadataFor(entry.Id, entry.Prefab);
                string hint = "";
                if (entry.Item != null)
                {
                    var shared = entry.Item.m_itemData.m_shared;
                    if (entry.Prefab.StartsWith("Trophy", StringComparison.Ordinal)) hint = "A keepsake earned by defeating a creature.";
                    else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet) hint = "Learn protection worn on your head.";
                    else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Chest) hint = "Learn protection worn on your torso.";
                    else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Legs) hint = "Learn protection worn on your legs.";
                    else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder) hint = "Learn a cloak for your shoulders.";
                    else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) hint = "Learn a shield to block incoming attacks.";
                    else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable) hint = "Learn ammunition for a ranged weapon.";
                    else if ((entry.Category == "Weapons" || entry.Category == "Tools")) hint = shared.m_skillType.ToString() switch
                    {
                        "Axes" => "Learn a chopping blade for this stage of your journey.",
                        "Pickaxes" => "Learn a stronger tool for breaking mineral deposits.",
                        "Swords" => "Learn a long blade for close combat.",
                        "Knives" => "Learn a short blade for quick attacks.",
                        "Spears" => "Learn a pointed weapon for thrusting and throwing.",
                        "Polearms" => "Learn a long weapon for keeping enemies at a distance.",
                        "Clubs" => "Learn a weapon that crushes rather than cuts.",
                        "Bows" => "Learn a hunting weapon that sends arrows from afar.",
                        "Crossbows" => "Learn a heavy ranged weapon that fires bolts.",
                        "ElementalMagic" => "Learn a weapon that channels elemental power.",
                        "BloodMagic" => "Learn a weapon that channels life into magic.",
                        _ => ""
                    };
                }
                entry.Hint = ProgressionHints.Resolve(entry.Hint, entry.Biome, entry.Category, hint);
                if (!string.IsNullOrEmpty(m?.iconPrefab))
                {
                    var icon = ObjectDB.instance.GetItemPrefab(m.iconPrefab);
                    var item = icon ? icon.GetComponent<ItemDrop>() : null;
                    if (item) entry.Icon = GetIcon(item);
                }
            }
            var related = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var entry in entries.Values.Where(e => e.Id.StartsWith("recipe.", StringComparison.Ordinal) || e.Piece))
                foreach (var requirement in (entry.Recipe ? entry.Recipe.m_resources : entry.Piece.m_resources) ?? Array.Empty<Piece.Requirement>())
                {
                    if (!requirement?.m_resItem) continue;
                    string item = requirement.m_resItem.gameObject.name;
                    if (!related.TryGetValue(item, out var ids)) related[item] = ids = new List<string>();
                    if (!ids.Contains(entry.Id)) ids.Add(entry.Id);
                }
            var identity = new ContentIdentity(materials.Select(p => new KeyValuePair<string, string>(p.Key, p.Value.Item.m_itemData.m_shared.m_name)));
            Entries = entries; Materials = materials; MaterialIdentity = identity; this.related = related;
            UnclassifiedCount = entries.Values.Count(e => e.Biome == "Unclassified");
            Ready = true; Revision++; timer.Stop(); BuildMilliseconds = timer.Elapsed.TotalMilliseconds;
            Plugin.Log.LogInfo($"Registry: {entries.Count} entries, {materials.Count} materials, {UnclassifiedCount} unclassified, {BuildMilliseconds:F1} ms on this machine.");
        }
        internal Dictionary<string, CodexEntry> Entries { get; private set; } = new Dictionary<string, CodexEntry>(StringComparer.Ordinal);
        internal Dictionary<string, CodexEntry> Materials { get; private set; } = new Dictionary<string, CodexEntry>(StringComparer.Ordinal);
        internal ContentIdentity MaterialIdentity { get; private set; } = new ContentIdentity(Array.Empty<KeyValuePair<string, string>>());
        private Dictionary<string, List<string>> related = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        internal IEnumerable<CodexEntry> RelatedTo(CodexEntry entry) => related.TryGetValue(entry.Prefab, out var ids) ? ids.Where(Entries.ContainsKey).Select(id => Entries[id]) : Enumerable.Empty<CodexEntry>();
        internal static UnityEngine.Sprite GetIcon(ItemDrop item) { try { return item.m_itemData.GetIcon(); } catch (Exception) { return null; } }
    }

    internal sealed class DiscoveryTracker
    {
        const string ObservationKey = "com.vikingcodex.observations.v1";
        const string ViewedKey = "com.vikingcodex.viewed.v1";
        readonly HashSet<string> observed = new HashSet<string>(StringComparer.Ordinal);
        readonly HashSet<string> viewed = new HashSet<string>(StringComparer.Ordinal);
        readonly HashSet<string> baseline = new HashSet<string>(StringComparer.Ordinal);
        Player character;
        bool baselineReady;
        internal int Revision { get; private set; }
        internal void Reset(Player player)
        {
            character = player; observed.Clear(); viewed.Clear(); baseline.Clear(); baselineReady = false;
            if (player && player.m_customData.TryGetValue(ViewedKey, out var saved) && saved != null && saved.Length <= 4_000_000)
                foreach (var id in saved.Split(new[] { '|' }, 20001))
                    if (viewed.Count < 20000 && CatalogValidation.ContentId(id)) viewed.Add(id);
            if (player && player.m_customData.TryGetValue(ObservationKey, out var s) && s != null && s.Length <= 4_000_000)
                foreach (var id in s.Split(new[] { '|' }, 20001))
                    if (observed.Count < 20000 && CatalogValidation.ContentId(id)) observed.Add(id);
            Revision++;
        }
        internal void Changed() { Revision++; }
        internal void SeedHighlights(IEnumerable<CodexEntry> entries, Player player)
        {
            if (baselineReady || !player) return;
            foreach (var entry in entries) if (View(entry, player).Discovered) baseline.Add(entry.Id);
            baselineReady = true;
        }
        internal bool IsNew(CodexEntry entry, Player player) => baselineReady && !baseline.Contains(entry.Id) && !viewed.Contains(entry.Id) && View(entry, player).Discovered;
        internal void MarkViewed(string id) { if (character && viewed.Count < 20000 && viewed.Add(id)) character.m_customData[ViewedKey] = string.Join("|", viewed.OrderBy(x => x, StringComparer.Ordinal)); }
        internal void Observe(string id) { if (!character || !CatalogValidation.ContentId(id) || observed.Count >= 20000 || !observed.Add(id)) return; character.m_customData[ObservationKey] = string.Join("|", observed.OrderBy(x => x, StringComparer.Ordinal)); Revision++; }

        internal bool Known(CodexEntry e, Player p)
        {
            if (!p) return false;
            if (e.DiscoveryBehavior == "encounter") return observed.Contains(e.Id);
            if (e.Piece) return observed.Contains(e.Id) || p.IsRecipeKnown(e.Piece.m_name);
            if (e.DiscoveryBehavior == "native-recipe") return e.Item && p.IsRecipeKnown(e.Item.m_itemData.m_shared.m_name);
            return e.Item && p.IsMaterialKnown(e.Item.m_itemData.m_shared.m_name);
        }

        internal EntryView View(CodexEntry e, Player p, bool evaluateCraftable = false)
        {
            bool discovered = Known(e, p);
            var known = e.Recipes.Where(r => r && r.m_item && p && p.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name)).ToArray();
            bool recipeKnown = known.Length > 0 || (p && e.Piece && p.IsRecipeKnown(e.Piece.m_name));
            bool craftable = evaluateCraftable && recipeKnown && ((known.Any(r => r.m_enabled && !r.m_noCraftOnlyUpgrade && p.RequiredCraftingStation(r, 1, false) && p.HaveRequirements(r, false, 1, 1))) || (e.Piece && p.HaveRequirements(e.Piece, Player.RequirementMode.CanBuild)));
            return new EntryView { Id = e.Id, Name = Localization.instance.Localize(e.Name), Hint = e.Hint, Biome = e.Biome, Category = e.Category, Order = e.Order, Discovered = discovered || recipeKnown, RecipeKnown = recipeKnown, Craftable = craftable };
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), "AddKnownItem")]
    internal static class MaterialObservation
    {
        static void Prefix(Player __instance, ItemDrop.ItemData item, out bool __state)
        { __state = false; try { __state = __instance == Player.m_localPlayer && item?.m_shared != null; } catch (Exception e) { Plugin.Warn("Discovery observation", e); } }
        static void Postfix(Player __instance, ItemDrop.ItemData item, bool __state)
        { try { if (!__state || !Plugin.Instance || !__instance.IsMaterialKnown(item.m_shared.m_name)) return; Plugin.Instance.Tracker.Changed(); Plugin.Instance.Sync.Observe(item); } catch (Exception e) { Plugin.Warn("Discovery propagation", e); } }
    }
}
