/*
 * Builds a codex registry by walking the game's item, recipe and prefab databases and merging
 * catalog metadata over the results. The embedded vanilla catalog comes first, then the embedded
 * progression catalog, then user JSON files in ordinal file-name order, with later keys overriding
 * earlier ones. Build fills local dictionaries and swaps them in together at the end, so a failed
 * build leaves the previous registry in place. DiscoveryTracker keeps per-character sets of
 * observed and viewed ids in the player's custom data and flags entries discovered after a
 * baseline snapshot. A Harmony postfix on the player's hover update feeds creature, piece and item
 * encounters into the tracker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using VikingCodex.Core;

namespace VikingCodex.Codex
{
    /// <summary>
    /// Entry ids encode their kind: items use the bare prefab name, and other kinds are prefixed
    /// "recipe.", "creature." or "piece.". Only the component fields for that kind are set. Recipes
    /// holds every producing recipe for an item entry, and only its own recipe for a recipe entry.
    /// </summary>
    internal sealed class CodexEntry
    {
        /// <summary>
        /// DiscoveryBehavior is "encounter", "native-recipe" or "native-material" unless metadata
        /// supplies another value; DiscoveryTracker.Known branches on it.
        /// </summary>
        internal string Id, Prefab, Name, Description, Hint, Biome, Category, Wiki, DiscoveryBehavior;
        /// <summary>
        /// Order falls back to 100000 when no metadata provides one. Shareable is only ever set for
        /// item entries.
        /// </summary>
        internal int Order; internal bool Shareable;
        internal ItemDrop Item; internal Recipe Recipe; internal Piece Piece; internal Character Creature; internal Sprite Icon;
        internal readonly List<Recipe> Recipes = new List<Recipe>();
    }

    internal sealed class CodexRegistry
    {
        /// <summary>
        /// Keyed by a requirement's prefab name and listing the ids of recipe and piece entries
        /// that consume it. For example, a recipe entry "recipe.X" needing Wood puts "recipe.X"
        /// into related["Wood"].
        /// </summary>
        private Dictionary<string, List<string>> related = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        internal Dictionary<string, CodexEntry> Entries { get; private set; } = new Dictionary<string, CodexEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by prefab name and holding only shareable items. The visibility "exclude" check
        /// that gates Entries does not gate this map.
        /// </summary>
        internal Dictionary<string, CodexEntry> Materials { get; private set; } = new Dictionary<string, CodexEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Pairs each material prefab name with its item's unlocalized display-name token; it stays
        /// empty until the first Build.
        /// </summary>
        internal ContentIdentity MaterialIdentity { get; private set; } = new ContentIdentity(Enumerable.Empty<KeyValuePair<string,string>>());
        internal bool Ready { get; private set; }
        /// <summary>
        /// Incremented once per completed Build, so consumers can compare against a cached value to
        /// detect a rebuild.
        /// </summary>
        internal int Revision { get; private set; }
        internal double BuildMilliseconds { get; private set; }
        /// <summary>
        /// Counts entries whose Biome fell back to "Unclassified" because no metadata supplied one.
        /// </summary>
        internal int UnclassifiedCount { get; private set; }

        /// <summary>
        /// Deserialization errors propagate to the caller. For user files Build catches them; for
        /// embedded catalogs they abort Build.
        /// </summary>
        private static CatalogDocument Read(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<CatalogDocument>(json);
        }

        /// <summary>
        /// The resource name is prefixed with "VikingCodex.". A missing resource, or a document
        /// with no entries, throws outside any try, so Build stops before touching the published
        /// state.
        /// </summary>
        private static CatalogDocument Embedded(string name)
        {
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("VikingCodex." + name))
            {
                if (stream == null) throw new InvalidDataException("Missing embedded catalog " + name);
                using (StreamReader reader = new StreamReader(stream))
                {
                    CatalogDocument document = Read(reader.ReadToEnd());
                    if (document?.entries == null || document.entries.Length == 0) throw new InvalidDataException("Embedded catalog is empty: " + name);
                    return document;
                }
            }
        }

        internal void Build(bool includeModded, string directory)
        {
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The vanilla keys double as the base-game id set and as the vanilla-membership flag
            // passed to CatalogValidation.Shareable.
            var vanilla = CatalogValidation.Validate(Embedded("vanilla-content.json"));
            var metadata = new Dictionary<string, CatalogMetadata>(vanilla, StringComparer.Ordinal);
            // Progression metadata replaces vanilla metadata for any id both define.
            foreach (KeyValuePair<string, CatalogMetadata> item in CatalogValidation.Validate(Embedded("progression.json"))) metadata[item.Key] = item.Value;
            if (Directory.Exists(directory))
            {
                // Ordinal ordering makes overrides deterministic: if "a.json" and "b.json" define
                // the same key, b.json wins.
                foreach (string path in Directory.GetFiles(directory, "*.json").OrderBy(p => p, StringComparer.Ordinal))
                {
                    try
                    {
                        // Oversized or malformed files are logged and skipped while the remaining
                        // files still apply. Validate runs before merging, so a file that fails
                        // validation contributes nothing.
                        if (new FileInfo(path).Length > 4000000L) throw new InvalidDataException("Metadata exceeds 4MB");
                        foreach (var item in CatalogValidation.Validate(Read(File.ReadAllText(path)))) metadata[item.Key] = item.Value;
                    }
                    catch (Exception error)
                    {
                        Plugin.Log.LogWarning("Metadata ignored: " + Path.GetFileName(path) + ": " + error.Message);
                    }
                }
            }
            // Everything is assembled into these locals so readers never see a half-built
            // registry.
            Dictionary<string, CodexEntry> local = new Dictionary<string, CodexEntry>(StringComparer.Ordinal);
            Dictionary<string, CodexEntry> localMaterials = new Dictionary<string, CodexEntry>(StringComparer.Ordinal);
            HashSet<string> vanillaIds = new HashSet<string>(vanilla.Keys, StringComparer.Ordinal);

            bool Base(string id, string prefab) => ProgressionHints.IsBaseGame(id, prefab, vanillaIds);
            // Looks up metadata by entry id first, then by the fallback key (normally the prefab).
            // A recipe "recipe.R" with no metadata of its own therefore inherits its output item's
            // metadata. The result may be null.
            CatalogMetadata Meta(string id, string key)
            {
                CatalogMetadata value; if (metadata.TryGetValue(id, out value)) return value;
                metadata.TryGetValue(key, out value); return value;
            }
            // Chooses defaults when metadata is silent. "creature.Boar" becomes "encounter",
            // "piece.x" or "recipe.x" becomes "native-recipe", and a bare item id becomes
            // "native-material". A metadata displayName or description overrides the one passed
            // in, a blank name falls back to the prefab, and a metadata category overrides the one
            // passed in.
            CodexEntry Entry(string id, string prefab, string name, string description, string category)
            {
                CatalogMetadata meta = Meta(id, prefab);
                return new CodexEntry {
                    Id = id, Prefab = prefab, Name = !string.IsNullOrEmpty(meta?.displayName) ? meta.displayName : string.IsNullOrEmpty(name) ? prefab : name,
                    Description = !string.IsNullOrEmpty(meta?.description) ? meta.description : description ?? "",
                    DiscoveryBehavior = !string.IsNullOrEmpty(meta?.discoveryBehavior) ? meta.discoveryBehavior
                        : id.StartsWith("creature.", StringComparison.Ordinal) ? "encounter"
                        : id.StartsWith("piece.", StringComparison.Ordinal) || id.StartsWith("recipe.", StringComparison.Ordinal) ? "native-recipe" : "native-material",
                    Hint = meta?.hint ?? "", Biome = meta?.biome ?? "Unclassified",
                    Category = string.IsNullOrEmpty(meta?.category) ? category : meta.category,
                    Order = meta?.order ?? 100000, Wiki = meta?.wiki ?? ""
                };
            }

            // Unity's object truthiness drops null or destroyed prefabs before any component
            // access.
            GameObject[] items = ObjectDB.instance.m_items.Where(p => p).ToArray();
            for (int i = 0; i < items.Length; i++)
            {
                GameObject prefab = items[i];
                // Each prefab runs in isolation, so one that throws is logged and skipped without
                // aborting the whole build.
                ContentIsolation(prefab.name, () =>
                {
                ItemDrop item = prefab.GetComponent<ItemDrop>();
                if (!item || item.m_itemData?.m_shared == null || !Base(prefab.name, prefab.name)) return;
                CodexEntry entry = Entry(prefab.name, prefab.name, item.m_itemData.m_shared.m_name, item.m_itemData.m_shared.m_description, Classify(item));
                entry.Item = item; entry.Icon = IconOf(item);
                // Shareable requires a non-blank display name, a protocol-valid prefab name and
                // CatalogValidation's verdict on vanilla membership, icon presence and metadata.
                entry.Shareable = !string.IsNullOrWhiteSpace(item.m_itemData.m_shared.m_name) && Protocol.ValidId(entry.Prefab) &&
                    CatalogValidation.Shareable(vanilla.ContainsKey(prefab.name), entry.Icon != null, Meta(entry.Id, entry.Prefab));
                if (Meta(entry.Id, entry.Prefab)?.visibility != "exclude") local[entry.Id] = entry;
                if (entry.Shareable) localMaterials[entry.Prefab] = entry;
                });
            }

            Recipe[] recipes = ObjectDB.instance.m_recipes.Where(r => r && r.m_item && r.m_enabled).ToArray();
            for (int i = 0; i < recipes.Length; i++)
            {
                Recipe recipe = recipes[i];
                Isolate(recipe.name, () =>
                {
                string prefabName = recipe.m_item.gameObject.name;
                CodexEntry source;
                // Recipes whose output item has no item entry are dropped, so the item pass must
                // run before this one.
                if (!local.TryGetValue(prefabName, out source)) return;
                string recipeId = "recipe." + recipe.name;
                if (Meta(recipeId, prefabName)?.visibility == "exclude") return;
                // The first recipe with a given name wins. The explicit check avoids the exception
                // Dictionary.Add would throw on a duplicate key.
                if (local.ContainsKey(recipeId))
                {
                    Plugin.Log.LogWarning("Duplicate recipe identifier skipped: " + recipeId);
                    return;
                }
                CodexEntry entry = Entry(recipeId, prefabName, source.Name, source.Description, "Crafting recipes");
                // Category is forced after Entry because the metadata lookup can fall back to the
                // item's metadata and inherit the item's category.
                entry.Category = "Crafting recipes"; entry.Recipe = recipe; entry.Recipes.Add(recipe); entry.Item = recipe.m_item; entry.Icon = source.Icon;
                local.Add(recipeId, entry);
                // The item entry accumulates every producing recipe, and the first one seen
                // becomes its primary Recipe.
                source.Recipes.Add(recipe);
                if (!source.Recipe) source.Recipe = recipe;
                });
            }
            // Networked and non-networked prefabs are concatenated, and Distinct removes any
            // object that appears in both lists.
            GameObject[] prefabs = ZNetScene.instance.m_prefabs.Concat(ZNetScene.instance.m_nonNetViewPrefabs).Where(p => p).Distinct().ToArray();
            for (int i = 0; i < prefabs.Length; i++)
            {
                GameObject prefab = prefabs[i];
                Isolate(prefab.name, () =>
                {
                // A single prefab can yield both a creature entry and a piece entry.
                Character character = prefab.GetComponent<Character>();
                if (character && !(character is Player) && Base("creature." + prefab.name, prefab.name) && Meta("creature." + prefab.name, prefab.name)?.visibility != "exclude")
                {
                    CodexEntry entry = Entry("creature." + prefab.name, prefab.name, character.m_name, "", character.m_boss ? "Bosses" : "Creatures");
                    entry.Creature = character; local[entry.Id] = entry;
                }
                Piece piece = prefab.GetComponent<Piece>();
                // Pieces need to be enabled and have at least one resource; a piece with no build
                // cost gets no entry.
                if (piece && piece.m_enabled && piece.m_resources != null && piece.m_resources.Length > 0 &&
                    Base("piece." + prefab.name, prefab.name) && Meta("piece." + prefab.name, prefab.name)?.visibility != "exclude")
                {
                    CodexEntry entry = Entry("piece." + prefab.name, prefab.name, piece.m_name, piece.m_description,
                        prefab.GetComponent<CraftingStation>() ? "Crafting stations" : "Building pieces");
                    entry.Piece = piece; entry.Icon = piece.m_icon; local[entry.Id] = entry;
                }
                });
            }
            // Hints and icon overrides run as a second pass, after every entry exists, including
            // recipe entries that reuse their item's data.
            foreach (CodexEntry entry in local.Values)
            {
                CatalogMetadata meta = Meta(entry.Id, entry.Prefab);
                string context = "";
                // Recipe entries also carry Item, so they receive the same context text as their
                // item. The "Trophy" prefix is tested first, so trophies get the keepsake text
                // whatever their item type.
                if (entry.Item)
                {
                    ItemDrop.ItemData.SharedData shared = entry.Item.m_itemData.m_shared;
                    if (entry.Prefab.StartsWith("Trophy", StringComparison.Ordinal)) context = "A keepsake earned by defeating a creature.";
                    else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Helmet) context = "Learn protection worn on your head.";
                    else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Chest) context = "Learn protection worn on your torso.";
                    else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Legs) context = "Learn protection worn on your legs.";
                    else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder) context = "Learn a cloak for your shoulders.";
                    else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) context = "Learn a shield to block incoming attacks.";
                    else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo || shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable)
                        context = "Learn ammunition for a ranged weapon.";
                    else if (entry.Category == "Weapons" || entry.Category == "Tools")
                        context = shared.m_skillType.ToString() switch {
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
                entry.Hint = ProgressionHints.Resolve(entry.Hint, entry.Biome, entry.Category, context);
                // An iconPrefab in metadata borrows another item's icon. An unknown prefab, or one
                // without an ItemDrop, leaves the current icon unchanged.
                if (!string.IsNullOrEmpty(meta?.iconPrefab))
                {
                    GameObject iconItem = ObjectDB.instance.GetItemPrefab(meta.iconPrefab);
                    ItemDrop iconSource = iconItem ? iconItem.GetComponent<ItemDrop>() : null;
                    if (iconSource) entry.Icon = IconOf(iconSource);
                }
            }
            Dictionary<string, List<string>> relatedLocal = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // Item entries are excluded even when they carry a Recipe because the filter tests the
            // "recipe." id prefix. Piece entries have no Recipe, so their own resources are read
            // instead.
            foreach (CodexEntry entry in local.Values.Where(e => e.Id.StartsWith("recipe.", StringComparison.Ordinal) || e.Piece))
            {
                Piece.Requirement[] requirements = (entry.Recipe ? entry.Recipe.m_resources : entry.Piece.m_resources) ?? Array.Empty<Piece.Requirement>();
                // Null requirements and requirements without a resource item are skipped.
                foreach (Piece.Requirement requirement in requirements.Where(r => r?.m_resItem))
                {
                    string prefab = requirement.m_resItem.gameObject.name;
                    List<string> links;
                    if (!relatedLocal.TryGetValue(prefab, out links)) links = relatedLocal[prefab] = new List<string>();
                    // The Contains check keeps a recipe from being listed twice when it names the
                    // same resource more than once.
                    if (!links.Contains(entry.Id)) links.Add(entry.Id);
                }
            }
            ContentIdentity identity = new ContentIdentity(localMaterials.Select(p => new KeyValuePair<string,string>(p.Key, p.Value.Item.m_itemData.m_shared.m_name)));
            // All four fields are published together so readers never mix old and new maps.
            Entries = local; Materials = localMaterials; MaterialIdentity = identity; related = relatedLocal;
            UnclassifiedCount = local.Values.Count(e => e.Biome == "Unclassified");
            // Local equivalent of ContentIsolation, used by the recipe and prefab passes.
            void Isolate(string context, Action action)
            {
                try { action(); }
                catch (Exception error) { Plugin.Log.LogWarning("Content skipped: " + context + ": " + error.Message); }
            }
            // Ready and Revision change only after a build that reached this point.
            Ready = true; Revision++;
            stopwatch.Stop(); BuildMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
            Plugin.Log.LogInfo(string.Format("Registry: {0} entries, {1} materials, {2} unclassified, {3:F1} ms on this machine.", local.Count, localMaterials.Count, UnclassifiedCount, BuildMilliseconds));
        }

        /// <summary>
        /// Looks up consumers by the entry's Prefab and drops ids no longer in Entries. The query
        /// is deferred, so it reads whichever Entries is current when it is enumerated. For an
        /// entry with Prefab "Wood" it yields the recipe and piece entries that use Wood.
        /// </summary>
        internal IEnumerable<CodexEntry> RelatedTo(CodexEntry entry)
        {
            List<string> ids;
            return related.TryGetValue(entry.Prefab, out ids) ? ids.Where(id => Entries.ContainsKey(id)).Select(id => Entries[id]) : Enumerable.Empty<CodexEntry>();
        }

        /// <summary>
        /// A consumable counts as "Food" when any of its health, stamina or eitr values exceeds
        /// zero; otherwise it is "Consumables".
        /// </summary>
        private static string Classify(ItemDrop item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material: return "Raw materials";
                case ItemDrop.ItemData.ItemType.Consumable: return shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f ? "Food" : "Consumables";
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder: return "Armor";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable: return "Weapons";
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket: return "Equipment";
                case ItemDrop.ItemData.ItemType.Tool: return "Tools";
                default: return "Miscellaneous items";
            }
        }

        /// <summary>
        /// Any exception yields null. A null icon makes the icon-presence argument to the Shareable
        /// check false.
        /// </summary>
        internal static Sprite IconOf(ItemDrop item)
        {
            try { return item.m_itemData.GetIcon(); }
            catch (Exception) { return null; }
        }

        internal static void ContentIsolation(string id, Action action)
        {
            try { action(); }
            catch (Exception error) { Plugin.Log.LogWarning("Content skipped: " + id + ": " + error.Message); }
        }
    }

    /// <summary>
    /// Per-character discovery state. Sets are persisted in the player's custom data as ordinally
    /// sorted, pipe-joined id lists, and each set is capped at 20000 ids. Reset must run when the
    /// local character changes.
    /// </summary>
    internal sealed class DiscoveryTracker
    {
        private const string ViewedKey = "com.vikingcodex.viewed.v1", ObservationKey = "com.vikingcodex.observations.v1";
        internal int Revision { get; private set; }
        private Player character;
        /// <summary>
        /// observed holds ids met through hovering, viewed holds ids the user has opened, and
        /// baseline holds ids already discovered when highlights were seeded.
        /// </summary>
        private readonly HashSet<string> observed = new HashSet<string>(StringComparer.Ordinal), viewed = new HashSet<string>(StringComparer.Ordinal), baseline = new HashSet<string>(StringComparer.Ordinal);
        private bool baselineReady;

        /// <summary>
        /// Reloads both sets from custom data. Stored strings longer than 4000000 characters are
        /// ignored, and splitting with a limit of 20001 caps the pieces. Ids failing ContentId are
        /// dropped, so "a|b" yields two ids only if both validate. Clearing baselineReady makes the
        /// next SeedHighlights take a fresh snapshot.
        /// </summary>
        internal void Reset(Player player)
        {
            character = player; observed.Clear(); viewed.Clear(); baseline.Clear(); baselineReady = false;
            string stored;
            if (player && player.m_customData.TryGetValue(ViewedKey, out stored) && stored != null && stored.Length <= 4000000)
                foreach (string id in stored.Split(new[] { '|' }, 20001))
                    if (viewed.Count < 20000 && CatalogValidation.ContentId(id)) viewed.Add(id);
            if (player && player.m_customData.TryGetValue(ObservationKey, out stored) && stored != null && stored.Length <= 4000000)
                foreach (string id in stored.Split(new[] { '|' }, 20001))
                    if (observed.Count < 20000 && CatalogValidation.ContentId(id)) observed.Add(id);
            Revision++;
        }

        internal void Changed() => Revision++;

        /// <summary>
        /// Seeds once per Reset and requires a live player. Everything already discovered goes into
        /// the baseline so it is never flagged as new.
        /// </summary>
        internal void SeedHighlights(IEnumerable<CodexEntry> entries, Player player)
        {
            if (baselineReady || !player) return;
            foreach (CodexEntry entry in entries)
                if (View(entry, player, false).Discovered) baseline.Add(entry.Id);
            baselineReady = true;
        }

        /// <summary>
        /// Returns false until the baseline is seeded. After that, only entries discovered since
        /// seeding and never viewed count as new.
        /// </summary>
        internal bool IsNew(CodexEntry entry, Player player) => baselineReady && !baseline.Contains(entry.Id) && !viewed.Contains(entry.Id) && View(entry, player, false).Discovered;

        /// <summary>
        /// Returns early without a character, at the cap, or when the id is already present.
        /// Otherwise it rewrites the whole sorted list and leaves Revision unchanged.
        /// </summary>
        internal void MarkViewed(string id)
        {
            if (!character || viewed.Count >= 20000 || !viewed.Add(id)) return;
            character.m_customData[ViewedKey] = string.Join("|", viewed.OrderBy(x => x, StringComparer.Ordinal));
        }

        /// <summary>
        /// Unlike MarkViewed, this validates the id and bumps Revision, so open views can refresh
        /// after an encounter.
        /// </summary>
        internal void Observe(string id)
        {
            if (!character || !CatalogValidation.ContentId(id) || observed.Count >= 20000 || !observed.Add(id)) return;
            character.m_customData[ObservationKey] = string.Join("|", observed.OrderBy(x => x, StringComparer.Ordinal));
            Revision++;
        }

        /// <summary>
        /// Encounter entries depend only on observation. Pieces count as known when observed or
        /// when their recipe is known. Other entries ask the game whether their item's recipe or
        /// material is known.
        /// </summary>
        internal bool Known(CodexEntry e, Player p)
        {
            if (!p) return false;
            if (e.DiscoveryBehavior == "encounter") return observed.Contains(e.Id);
            if (e.Piece) return observed.Contains(e.Id) || p.IsRecipeKnown(e.Piece.m_name);
            return e.DiscoveryBehavior == "native-recipe" ? e.Item && p.IsRecipeKnown(e.Item.m_itemData.m_shared.m_name) : e.Item && p.IsMaterialKnown(e.Item.m_itemData.m_shared.m_name);
        }

        /// <summary>
        /// With a null player, no recipes pass the filter and known is false, so the short-circuit
        /// keeps Craftable's checks from ever touching the player. Discovered also becomes true
        /// when any producing recipe is known. Craftable is evaluated only on request: an enabled
        /// recipe that is not upgrade-only with its station and requirements met, or a piece the
        /// player can build.
        /// </summary>
        internal EntryView View(CodexEntry e, Player p, bool evaluateCraftable = false)
        {
            bool discovered = Known(e, p);
            Recipe[] recipes = e.Recipes.Where(r => r && r.m_item && p && p.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name)).ToArray();
            bool known = recipes.Length > 0 || (p && e.Piece && p.IsRecipeKnown(e.Piece.m_name));
            return new EntryView { Id = e.Id, Name = Localization.instance.Localize(e.Name), Hint = e.Hint, Biome = e.Biome, Category = e.Category, Order = e.Order,
                Discovered = discovered || known, RecipeKnown = known,
                Craftable = evaluateCraftable && known &&
                    (recipes.Any(r => r.m_enabled && !r.m_noCraftOnlyUpgrade && p.RequiredCraftingStation(r, 1, false) && p.HaveRequirements(r, false, 1, 1)) ||
                     (e.Piece && p.HaveRequirements(e.Piece, Player.RequirementMode.CanBuild))) };
        }
    }

    /// <summary>
    /// Runs after every hover update, but only for the local player and only while the Codex
    /// setting is enabled.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateHover")]
    internal static class EncounterObservation
    {
        /// <summary>
        /// Every exception is caught and logged so a failure here never propagates into the game's
        /// update loop.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer || !Plugin.Instance || !Plugin.Instance.Settings.Codex.Value) return;
                Character creature = __instance.GetHoverCreature();
                // The prefab name gets the same "creature." prefix that Build uses, so observed
                // ids match registry ids.
                if (creature && !(creature is Player)) Plugin.Instance.Tracker.Observe("creature." + Utils.GetPrefabName(creature.gameObject));
                Piece piece = __instance.GetHoveringPiece();
                if (piece) Plugin.Instance.Tracker.Observe("piece." + Utils.GetPrefabName(piece.gameObject));
                // Hovered items are looked up by bare prefab name, and observed only when their
                // entry's behavior is "encounter". Items default to "native-material", so only
                // metadata can opt an item into this path.
                GameObject hover = ((Humanoid)__instance).GetHoverObject();
                ItemDrop item = hover ? hover.GetComponentInParent<ItemDrop>() : null;
                if (item)
                {
                    string id = Utils.GetPrefabName(item.gameObject);
                    CodexEntry entry;
                    if (Plugin.Instance.Registry.Entries.TryGetValue(id, out entry) && entry.DiscoveryBehavior == "encounter") Plugin.Instance.Tracker.Observe(id);
                }
            }
            catch (Exception error) { Plugin.Warn("Encounter observation", error); }
        }
    }
}
