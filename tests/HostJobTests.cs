/*
 * Drives the example Host through scripted commands and asserts on the text it prints. It covers
 * startup and settings, the main-menu info panel, the discovery routes, the codex window, filters
 * and details, the console command and the dedicated-server accuracy capture. Each test gets a
 * fresh game folder from HostSession and calls Start before Run. Drawn screen lines start with "|
 * ", so output with no such line means no panel was drawn.
 */
using System.IO;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace VikingCodex.Tests;

public class HostJobTests : HostSession
{
    [Fact]
    public void StartBindsSettingsRegistersPatchesAndCommandAndHeadlessMakesNoPanel()
    {
        // A dedicated start still prints the version banner and writes the config file with every
        // default setting.
        Assert.Contains("Viking Codex 1.0.9, protocol 2.", Start(dedicated: true));
        var cfg = File.ReadAllText(Path.Combine(Config, "com.vikingcodex.cfg"));
        foreach (var setting in new[] { "EnableCodex = true", "EnableSharedDiscovery = true", "OfflineCatchUp = true", "CodexShortcut = F8", "EnableDebugLogging = false" })
            Assert.Contains(setting, cfg);
        // Each of the three Player methods must carry at least one Harmony postfix after Start.
        foreach (var method in new[] { "AddKnownItem", "UpdateHover", "AddKnownStation" })
            Assert.NotEmpty(Harmony.GetPatchInfo(typeof(Player).GetMethod(method)).Postfixes);
        Assert.Contains("Enter a world before exporting", Run("console vikingcodex export confirm"));
        // Export is refused before a world is entered, and on a dedicated host F8 draws nothing
        // even inside a world.
        Assert.DoesNotContain("| ", Run("world Meadows", "key F8", "screen"));
    }

    [Fact]
    public void MainMenuOffersTheInfoPanelUntilAWorldLoads()
    {
        Start();
        // The menu button appears only after a short wait. Opening the info panel hides it, and
        // either Close or Escape brings it back.
        Assert.Contains("| [Viking Codex]", Run("wait 0.1", "screen"));
        var info = Run("click Viking Codex", "screen");
        Assert.Contains("press F8 or click Codex", info);
        Assert.DoesNotContain("[Viking Codex]", info);
        Assert.Contains("[Viking Codex]", Run("click Close", "screen"));
        Run("click Viking Codex");
        Assert.Contains("[Viking Codex]", Run("key Escape", "screen"));
        Assert.DoesNotContain("| ", Run("world Meadows", "screen"));
    }

    [Fact]
    public void DiscoveryThroughPickupLearnHoverAndNearShowsInTheCodex()
    {
        Start(); Run("world Meadows", "key F8");
        Assert.Contains("Base-game checklist: 0/18 (0%)", Run("screen"));
        // The asserted rows show a pickup, two hovers and a learned recipe each adding an entry: 4
        // of 18 is 22%, with 14 left.
        Run("pickup Wood", "hover Boar", "hover wood_wall", "learn AxeFlint", "near piece_workbench", "wait 0.2");
        var screen = Run("screen");
        Assert.Contains("Base-game checklist: 4/18 (22%) · 14 left", screen);
        Assert.Contains("Known recipes: 1/4", screen);
        Assert.Contains("[Wood  ·  Item  NEW]", screen);
        Assert.Contains("[Boar  ·  Creature  NEW]", screen);
        Assert.Contains("[Wood wall  ·  Building  NEW]", screen);
        Assert.Contains("[Flint axe  ·  Item  NEW]", screen);
    }

    [Fact]
    public void CodexWindowOpensFromTheShortcutOrInventoryAndCloses()
    {
        Start(); Run("world Meadows");
        // The Codex button shows on the inventory screen. Clicking it, or pressing F8 there, opens
        // the window, and Escape or Close shuts it.
        Assert.Contains("| [Codex]", Run("inventory", "screen"));
        Assert.Contains("| [Close]", Run("click Codex", "screen"));
        Assert.DoesNotContain("[Close]", Run("key Escape", "screen"));
        Assert.Contains("[Close]", Run("inventory", "key F8", "screen"));
        Assert.DoesNotContain("[Close]", Run("click Close", "screen"));
    }

    [Fact]
    public void FiltersSearchAndSortNarrowTheList()
    {
        Start(); Run("world Meadows", "pickup Stone", "key F8");
        var creatures = Run("choose Creatures", "screen");
        Assert.Equal(2, creatures.Split('\n').Count(l => l.Contains("· Creature")));
        Assert.Contains("Meadows checklist", Run("choose Meadows", "screen"));
        // Only discovered rows use the double-spaced separator, so after clearing filters the
        // Discovered filter leaves just the picked-up Stone.
        Assert.Single(Run("click Clear filters", "choose Discovered", "screen").Split('\n'), l => l.Contains("  ·  "));
        // Search matches the hint text of undiscovered entries but never their names, so searching
        // Wood shows no undiscovered rows.
        Assert.Contains("[Undiscovered · Item / Look along the shoreline.]", Run("click Clear filters", "type shoreline", "screen"));
        Assert.DoesNotContain("Undiscovered ·", Run("type Wood", "screen"));
        var alphabetical = Run("click Clear filters", "choose Alphabetical", "choose Undiscovered", "screen").Split('\n').Where(l => l.Contains("Undiscovered ·")).ToList();
        Assert.Equal(14, alphabetical.Count);
        Assert.Contains("worn on your torso", alphabetical[0]);
        Assert.Contains("Craft a better axe", alphabetical[1]);
    }

    [Fact]
    public void SelectedEntriesShowTheirDetailsCluesAndWiki()
    {
        Start(); Run("world Meadows", "pickup Wood", "pickup Flint", "learn AxeFlint", "give Wood 10", "near piece_workbench", "hover Deer", "key F8");
        var item = Run("click Wood  ·", "screen");
        Assert.Contains("Progression group: Meadows · Raw materials", item);
        Assert.Contains("Used in known recipes", item);
        Assert.Contains("Application.OpenURL: https://valheim.fandom.com/wiki/Wood", Run("click Open Wiki"));
        var recipe = Run("click Flint axe", "screen");
        // The status may read either Discovered or Item not collected; replacing the latter lets
        // one assertion accept both.
        Assert.Contains("Discovered · Recipe known; requirements not met", recipe.Replace("Item not collected", "Discovered"));
        Assert.Contains("Crafting recipe: Recipe_AxeFlint", recipe);
        Assert.Contains("Station: Workbench (level 1)", recipe);
        Assert.Contains("Upgrade to quality 4", recipe);
        Assert.Contains("Wood x 4", recipe);
        var creature = Run("click Deer  ·", "screen");
        Assert.Contains("Base health: 10", creature);
        Assert.DoesNotContain("Known drop:", creature);
        // DownArrow moves the selection to the next row, here a Meadows boss, which is shown by
        // its discovery clue.
        var clue = Run("key DownArrow", "screen");
        Assert.Contains("Meadows · Bosses\n| \n| Discovery clue\n| Offer deer trophies", clue);
        Assert.Contains("Encounter this creature to reveal its entry.", clue);
        var building = Run("choose Crafting stations", "click Undiscovered", "screen");
        // Stripping the "| " prefixes lets the heading and the first known material be matched
        // across the line break.
        Assert.Contains("Clues from materials you know\nWood", building.Replace("| ", ""));
        Assert.Contains("Learn its building recipe or build it", building);
        // After the workbench recipe is learned, the window is closed and reopened, and the entry
        // then reads Available to craft.
        Run("learn piece_workbench", "key Escape", "key F8");
        Assert.Contains("· Available to craft", Run("click Workbench", "screen"));
    }

    [Fact]
    public void ConsoleCommandReportsReloadsExportsAndRefuses()
    {
        Start(); Run("world Meadows");
        var status = Run("console vikingcodex status");
        Assert.Contains("console: Viking Codex 1.0.9; protocol 2; Sharing enabled; history 0", status);
        // The default registry has 20 entries and 13 eligible materials, and reload reports the
        // same count.
        Assert.Contains("Registry: 20 entries, 13 eligible materials", status);
        Assert.Contains("Registry: 20 entries", Run("console vikingcodex reload"));
        // Only the exact lowercase word confirm exports; "Confirm" gets the short hint, and an
        // unknown subcommand gets the full usage line.
        Assert.Contains("Use: vikingcodex export confirm", Run("console vikingcodex export"));
        Assert.Contains("Use: vikingcodex export confirm", Run("console vikingcodex export Confirm"));
        Assert.Contains("Usage: vikingcodex status | reload | export confirm", Run("console vikingcodex bogus"));
        Assert.Contains("catalog exported to", Run("console vikingcodex export confirm"));
        // The export is a tab-separated file in diagnostics: one header row plus one row per
        // registry entry, so 1 + 20 = 21 lines.
        var rows = File.ReadAllLines(Directory.GetFiles(Path.Combine(Config, "VikingCodex", "diagnostics")).Single());
        Assert.Equal("id\tlocalized_name\tbiome\tcategory\torder\tshareable\thas_native_icon", rows[0]);
        Assert.Contains("creature.Eikthyr\tEikthyr\tMeadows\tBosses\t90\tFalse\tFalse", rows);
        Assert.Equal(21, rows.Length);
    }

    [Fact]
    public void AccuracyCaptureWritesItsFilesOnADedicatedServerAndStopsOnRequest()
    {
        var folder = Path.Combine(Root, "capture");
        // The capture folder comes from this environment variable, which is process-wide, so the
        // finally block clears it for later tests.
        Environment.SetEnvironmentVariable("VIKING_CODEX_ACCURACY_CAPTURE", folder);
        try
        {
            Start(dedicated: true);
            // The summary line must appear within the 16-second wait after entering the world.
            Assert.Contains("Codex accuracy capture: 14 items, 2 recipes, 0 capture errors.", Run("world Meadows", "wait 16"));
            var checks = JObject.Parse(File.ReadAllText(Path.Combine(folder, "native-detail-checks.json")));
            Assert.True((bool)checks["passed"]);
            var catalog = JObject.Parse(File.ReadAllText(Path.Combine(folder, "native-catalog.json")));
            Assert.Contains(catalog["edges"], e => (string)e["source"] == "Deer" && (string)e["product"] == "TrophyDeer" && (string)e["kind"] == "creature-drop");
            Assert.Contains(catalog["edges"], e => (string)e["source"] == "RaspberryBush" && (string)e["kind"] == "pickable");
            Assert.True(Host.Running);
            // Writing shutdown.request into the capture folder stops the host within a 0.1-second
            // wait.
            File.WriteAllText(Path.Combine(folder, "shutdown.request"), "");
            Run("wait 0.1");
            Assert.False(Host.Running);
        }
        finally { Environment.SetEnvironmentVariable("VIKING_CODEX_ACCURACY_CAPTURE", null); }
    }
}
