/*
 * Stateless text helpers for the catalogue: a base-game membership test, a fallback chain for hint
 * text, and a one-line checklist summary.
 */
namespace VikingCodex.Core;

public static class ProgressionHints
{
    /// <summary>
    /// True if either the entry id or its prefab name appears in the supplied set.
    /// </summary>
    public static bool IsBaseGame(string id, string prefab, ISet<string> vanilla)
        => vanilla.Contains(id) || vanilla.Contains(prefab);

    /// <summary>
    /// Precedence is the authored hint, then the form text, then a category template with a generic
    /// template as the last resort. place is only used by the templates.
    /// </summary>
    public static string Resolve(string authored, string biome, string category, string form)
    {
        if (!string.IsNullOrWhiteSpace(authored)) return authored;
        // Aggregate biome labels become "the world"; any other biome is prefixed, so "Meadows"
        // becomes "the Meadows".
        string place = biome is "Unclassified" or "Cross-biome" or "Special" ? "the world" : "the " + biome;
        if (!string.IsNullOrWhiteSpace(form)) return form;
        return category switch
        {
            "Bosses" => "Follow the summoning clues in " + place + ".",
            "Creatures" => "Encounter a living inhabitant of " + place + ".",
            "Raw materials" => "Gather a natural resource from " + place + ".",
            "Processed materials" => "Process resources from " + place + ".",
            "Food" => "Prepare a meal with resources from " + place + ".",
            "Consumables" => "Prepare a useful consumable for your travels.",
            "Crafting stations" => "Learn a workshop that opens more crafting options.",
            "Building pieces" => "Learn a construction using this biome's resources.",
            "Armor" => "Learn protective clothing for this stage of your journey.",
            "Weapons" => "Learn a weapon suited to this stage of your journey.",
            "Tools" => "Learn a tool that helps you gather or build.",
            "Equipment" => "Learn equipment that helps you survive and explore.",
            _ => "Collect a new object while exploring " + place + ".",
        };
    }

    public static string Checklist(IEnumerable<EntryView> entries, string biome)
    {
        // "All" counts every entry; any other value keeps only entries with exactly that biome.
        var rows = entries.Where(e => biome == "All" || e.Biome == biome).ToArray();
        int total = rows.Length, done = rows.Count(e => e.Discovered);
        // Integer division floors the percentage, and the long product avoids overflow: 2 of 3
        // gives 66%. An empty selection shows a dash instead of dividing by zero.
        string percent = total == 0 ? "—" : ((done * 100L) / total).ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        string label = biome == "All" ? "Base-game checklist" : biome + " checklist";
        return label + ": " + done + "/" + total + " (" + percent + ") · " + (total - done) + " left";
    }
}
