/*
 * Defines the shape of the codex metadata file, checks it before use, and filters and sorts entry
 * views for display. Validate turns a CatalogDocument into a map keyed by id. It replaces null
 * optional strings with empty ones and rejects the whole document on the first bad entry.
 * Shareable decides whether a material discovery may enter shared history. ContentIdentity maps an
 * item's knowledge key back to a content id, and refuses a key that several ids share unless the
 * caller's prefab settles it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VikingCodex.Core
{
    [Serializable] public sealed class CatalogDocument { public int schema; public CatalogMetadata[] entries = Array.Empty<CatalogMetadata>(); }
    [Serializable]
    public sealed class CatalogMetadata
    {
        /// <summary>
        /// These defaults apply when a field is absent from the data. An order of 100000 puts an
        /// entry after every entry with a smaller order in the same biome.
        /// </summary>
        public string id = "", biome = "Unclassified", category = "", wiki = "", displayName = "", description = "", hint = "";
        public string iconPrefab = "", discoveryBehavior = "", sharing = "", source = "", visibility = "";
        public int order = 100000;
        public bool shareMaterial;
    }
    public static class CatalogValidation
    {
        public static Dictionary<string, CatalogMetadata> Validate(CatalogDocument document)
        {
            // Only schema 1 is accepted, and a file with more than 20000 entries is rejected
            // outright.
            if (document == null || document.schema != 1 || document.entries == null || document.entries.Length > 20000)
                throw new InvalidDataException("Unsupported metadata schema or size");
            var result = new Dictionary<string, CatalogMetadata>(StringComparer.Ordinal);
            foreach (var m in document.entries)
            {
                if (m == null) throw new InvalidDataException("Null metadata entry");
                // Replaces nulls with empty strings in the entry object itself, so the checks
                // below can compare optional fields to "". A null id or biome is not replaced and
                // fails validation.
                m.category ??= ""; m.wiki ??= ""; m.displayName ??= ""; m.description ??= ""; m.hint ??= "";
                m.iconPrefab ??= ""; m.discoveryBehavior ??= ""; m.sharing ??= ""; m.source ??= ""; m.visibility ??= "";
                if (m == null || !ContentId(m.id) || !Text(m.biome, 80) || string.IsNullOrWhiteSpace(m.biome) || !Text(m.category, 80) ||
                    m.order < 0 || !Text(m.wiki, 150) || !Text(m.displayName, 160) || !Text(m.description, 4000, true) || !Text(m.source, 200))
                    throw new InvalidDataException("Invalid metadata entry");
                if (m.iconPrefab != "" && !ContentId(m.iconPrefab)) throw new InvalidDataException("Invalid icon source");
                if (!Text(m.hint, 180)) throw new InvalidDataException("Invalid discovery hint");
                // Forbids characters that would turn the slug into a scheme, a path, a query or a
                // fragment.
                if (m.wiki.IndexOfAny(new[] { ':', '\\', '?', '#' }) >= 0) throw new InvalidDataException("Wiki reference must be a page slug");
                if (m.visibility != "" && m.visibility != "exclude") throw new InvalidDataException("Unsupported visibility policy");
                if (m.sharing != "" && m.sharing != "allow" && m.sharing != "deny") throw new InvalidDataException("Unknown sharing policy");
                if (m.discoveryBehavior != "" && m.discoveryBehavior != "native-material" && m.discoveryBehavior != "native-recipe" && m.discoveryBehavior != "encounter") throw new InvalidDataException("Unsupported discovery behavior");
                // Ids compare ordinally, so "Wood" and "wood" are distinct entries, while an exact
                // repeat rejects the whole document.
                if (result.ContainsKey(m.id)) throw new InvalidDataException("Duplicate metadata identifier: " + m.id);
                result.Add(m.id, m);
            }
            return result;
        }
        /// <summary>
        /// An id must not be blank, must be at most 180 characters, must have no surrounding
        /// whitespace or control characters, and must contain none of / \ |.
        /// </summary>
        public static bool ContentId(string id) => !(string.IsNullOrWhiteSpace(id) || id.Length > 180 || id != id.Trim() || id.Any(char.IsControl) || id.Contains('/') || id.Contains('\\') || id.Contains('|'));
        /// <summary>
        /// An empty string passes, so required fields such as biome need a separate non-blank
        /// check. Tab, CR and LF are allowed only when multiline is set.
        /// </summary>
        static bool Text(string value, int maximum, bool multiline = false) => value != null && value.Length <= maximum && value.All(c => !char.IsControl(c) || (multiline && (c == '\n' || c == '\r' || c == '\t')));
        /// <summary>
        /// An explicit deny always blocks sharing, and a discovery behavior other than empty or
        /// native-material blocks it too. Known vanilla content is then shared by default, while
        /// other content needs sharing "allow" or shareMaterial. For example, vanilla content with
        /// null metadata returns true, and non-vanilla content with null metadata returns false.
        /// </summary>
        public static bool Shareable(bool knownVanilla, bool nativeMaterial, CatalogMetadata metadata)
            => nativeMaterial && metadata?.sharing != "deny" &&
               (metadata == null || metadata.discoveryBehavior == "" || metadata.discoveryBehavior == "native-material") &&
               (knownVanilla || metadata?.sharing == "allow" || metadata?.shareMaterial == true);
    }
    public static class CodexQuery
    {
        /// <summary>
        /// When hide is set, search matches the hint instead of the name for undiscovered entries,
        /// so hidden names cannot be found by typing them. Both orderings end on Id, which gives a
        /// stable order when names are equal.
        /// </summary>
        public static IEnumerable<EntryView> Filter(IEnumerable<EntryView> entries, string biome, string category, DiscoveryFilter state, string search, bool hide, bool alphabetical)
        {
            var filtered = entries.Where(e => (biome == "All" || e.Biome == biome) && (category == "All" || e.Category == category))
                .Where(e => state == DiscoveryFilter.All || e.Discovered == (state == DiscoveryFilter.Discovered))
                .Where(e => string.IsNullOrWhiteSpace(search) || (hide && !e.Discovered ? e.Hint : e.Name).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
            return alphabetical ? filtered.OrderBy(e => e.VisibleName(hide), StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Id, StringComparer.Ordinal)
                : filtered.OrderBy(e => BiomeOrder(e.Biome)).ThenBy(e => e.Biome, StringComparer.Ordinal).ThenBy(e => e.Order).ThenBy(e => e.VisibleName(hide), StringComparer.OrdinalIgnoreCase).ThenBy(e => e.Id, StringComparer.Ordinal);
        }
        public static int BiomeOrder(string biome)
        {
            // An unknown biome gets 12, after Unclassified at 11, and such biomes then sort among
            // themselves by name.
            int index = Array.IndexOf(new[] { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North", "Ocean", "Cross-biome", "Special", "Unclassified" }, biome);
            return index < 0 ? 12 : index;
        }
    }

    public sealed class ContentIdentity
    {
        readonly Dictionary<string, string> names;
        readonly Dictionary<string, string> unique;

        public ContentIdentity(IEnumerable<KeyValuePair<string, string>> idsAndKnowledgeKeys)
        {
            // Pairs with an invalid id or an empty knowledge key are dropped. A repeated id makes
            // ToDictionary throw.
            names = idsAndKnowledgeKeys
                .Where(p => Protocol.ValidId(p.Key) &&
                    !string.IsNullOrEmpty(p.Value))
                .ToDictionary(
                    p => p.Key,
                    p => p.Value,
                    StringComparer.Ordinal);
            // Maps each knowledge key to its only id, or to null when two or more ids share it.
            // For example, if ids x and y both have key K, then Resolve("K", null) returns null,
            // while Resolve("K", "x") returns x.
            unique = names
                .GroupBy(p => p.Value, StringComparer.Ordinal)
                .ToDictionary(
                    g => g.Key,
                    g => g.Count() == 1 ? g.First().Key : null,
                    StringComparer.Ordinal);
        }

        public string Resolve(
            string knowledgeKey,
            string preferredPrefab)
        {
            if (string.IsNullOrEmpty(knowledgeKey)) return null;
            // The preferred prefab wins only when it is itself a known id with exactly this
            // knowledge key.
            if (preferredPrefab != null &&
                names.TryGetValue(preferredPrefab, out var name) &&
                name == knowledgeKey)
                return preferredPrefab;
            return unique.TryGetValue(knowledgeKey, out var id) ? id : null;
        }
    }
}
