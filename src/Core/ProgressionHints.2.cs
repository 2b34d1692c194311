using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace VikingCodex.Core;
public static class ProgressionHints
{
    public static bool IsBaseGame(string id, string prefab, ISet<string> vanilla) => vanilla.Contains(id) || vanilla.Contains(prefab);
    public static string Resolve(string? authored, string biome, string category, string? form)
    {
        if (!string.IsNullOrWhiteSpace(authored)) return authored;
        var location = biome is "Unclassified" or "Cross-biome" or "Special" ? "the world" : "the " + biome;
        if (!string.IsNullOrWhiteSpace(form)) return form;
        return category switch { "Bosses" => "Follow the summoning clues in " + location + ".",
            "Creatures" => "Encounter a living inhabitant of " + location + ".", "Raw materials" => "Gather a natural resource from " + location + ".",
            "Processed materials" => "Process resources from " + location + ".", "Food" => "Prepare a meal with resources from " + location + ".",
            "Consumables" => "Prepare a useful consumable for your travels.", "Crafting stations" => "Learn a workshop that opens more crafting options.",
            "Building pieces" => "Learn a construction using this biome's resources.", "Armor" => "Learn protective clothing for this stage of your journey.",
            "Weapons" => "Learn a weapon suited to this stage of your journey.", "Tools" => "Learn a tool that helps you gather or build.",
            "Equipment" => "Learn equipment that helps you survive and explore.",
            _ => "Collect a new object while exploring " + location + "."
        };
    }
    public static string Checklist(IEnumerable<EntryView> entries, string biome)
    {
        var visible = entries.Where(e => biome == "All" || e.Biome == biome).ToArray();
        var total = visible.Length; var found = visible.Count(e => e.Discovered);
        var percent = total == 0 ? "—" : ((int)(found * 100L / total)).ToString(CultureInfo.InvariantCulture) + "%";
        var prefix = biome == "All" ? "Base-game checklist" : biome + " checklist";
        return prefix + ": " + found + "/" + total + " (" + percent + ") · " + (total - found) + " left";
    }
}
