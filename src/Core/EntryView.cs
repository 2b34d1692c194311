/*
 * One catalogue row shown to the player, with fallback biome, category and order for unclassified
 * entries, and labels that mask undiscovered entries when hiding is on.
 */
namespace VikingCodex.Core;

public sealed class EntryView
{
    public string Id = "";
    public string Name = "";
    public string Hint = "";
    public string Biome = "Unclassified";
    public string Category = "Miscellaneous";
    public int Order = 100_000;
    public bool Discovered;
    public bool RecipeKnown;
    public bool Craftable;
    public string VisibleName(bool hide) => hide && !Discovered ? "???" : Name;
    /// <summary>
    /// Hints longer than 86 characters are cut to 83 plus an ellipsis, so a 100-character hint
    /// shows 84 characters.
    /// </summary>
    public string RowLabel(bool hide, string kind, bool isNew) => hide && !Discovered
        ? "Undiscovered · " + kind + "\n" + (Hint.Length > 86 ? Hint[..83] + "…" : Hint)
        : Name + "  ·  " + kind + (isNew ? "  NEW" : "");
}
