using BepInEx.Configuration;
using UnityEngine;

namespace VikingCodex.Configuration;

internal sealed class ModSettings
{
    internal readonly ConfigEntry<bool> Codex, Sharing, CatchUp, Import, Materials, HideNames, Placeholders, Modded, Wiki, Debug;
    internal readonly ConfigEntry<bool> InventoryButton;
    internal readonly ConfigEntry<Vector2> InventoryButtonOffset;
    internal readonly ConfigEntry<KeyboardShortcut> Shortcut;

    internal ModSettings(ConfigFile c)
    {
        InventoryButton = c.Bind("Client", "ShowInventoryButton", true,
            "Show the Codex button when inventory is visible. Disable if another UI mod conflicts.");
        InventoryButtonOffset = c.Bind("Client", "InventoryButtonOffset", new Vector2(-100f, 35f),
            "Button offset from the bottom-right corner; adjust for UI mods.");
        Codex = c.Bind("Client", "EnableCodex", true, "Enable the Codex interface independently of sharing.");
        Sharing = Server(c, "EnableSharedDiscovery", true, "Share new eligible discoveries with this server. Requires compatible clients.");
        CatchUp = Server(c, "OfflineCatchUp", true, "Send previously recorded history to reconnecting characters.");
        Import = Server(c, "ImportExistingDiscoveries", false,
            "Deprecated: ignored. Incoming character knowledge is never imported; only session item encounters contribute.");
        Materials = Server(c, "ShareEligibleMaterials", true, "Share Material-type items registered in the supported registry.");
        Modded = Server(c, "EnableModdedContentDetection", false, "Legacy setting retained for config compatibility. The Codex and material registry now include base-game identifiers only, regardless of this value.");
        HideNames = c.Bind("Client", "HideUndiscoveredNames", true, "Keep unknown identities and recipe details hidden; show discovery clues and icon silhouettes.");
        Placeholders = c.Bind("Client", "ShowUnknownPlaceholders", true, "Show unknown slots in the Codex.");
        Wiki = c.Bind("Client", "EnableWikiLinks", true, "Allow an intentional click to open known entries on the Wiki.");
        Debug = c.Bind("Diagnostics", "EnableDebugLogging", false, "Enable additional diagnostic logs.");
        Shortcut = c.Bind("Client", "CodexShortcut", new KeyboardShortcut(KeyCode.F8), "Open Codex. Set MainKey to None to disable.");
    }

    private static ConfigEntry<bool> Server(ConfigFile c, string key, bool value, string text)
        => c.Bind("Server", key, value,
            new ConfigDescription(text, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
}
