using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Entities;
using VikingCodex.Codex;

namespace VikingCodex.Compatibility;

internal sealed class DiagnosticsCommand : ConsoleCommand
{
    public override string Name => "vikingcodex";
    public override string Help => "status | reload | export confirm (export contains catalog spoilers)";

    public override void Run(string[] args) => Execute(args, null);
    public override void Run(string[] args, Terminal terminal) => Execute(args, terminal);

    private static void Execute(string[] args, Terminal terminal)
    {
        void Print(string value) { if (terminal != null) terminal.AddString(value); Plugin.Log!.LogInfo(value); }
        static string Cell(string? text) => (text ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        var plugin = Plugin.Instance;
        if (!plugin) { Print("Viking Codex is not initialized."); return; }
        try
        {
            var action = args.Length == 0 ? "status" : args[0].ToLowerInvariant();
            if (action == "status")
            {
                Print($"Viking Codex {Plugin.Version}; protocol {Core.Protocol.Version}; {plugin.Sync.Status}");
                Print(plugin.Sync.Diagnostics);
                Print($"Registry: {plugin.Registry.Entries.Count} entries, {plugin.Registry.Materials.Count} eligible materials, {plugin.Registry.UnclassifiedCount} unclassified; last build {plugin.Registry.BuildMilliseconds:F1} ms.");
            }
            else if (action == "reload")
            {
                plugin.ReloadRegistry();
                Print("Local catalog metadata reloaded. Existing character knowledge was not imported or revoked.");
            }
            else if (action == "export")
            {
                if (args.Length != 2 || args[1] != "confirm") { Print("Export includes undiscovered identities. Use: vikingcodex export confirm"); return; }
                if (!plugin.Registry.Ready) { Print("Enter a world before exporting its loaded registry."); return; }
                var directory = Path.Combine(BepInEx.Paths.ConfigPath, "VikingCodex", "diagnostics");
                Directory.CreateDirectory(directory);
                // Unique, lexicographically chronological names avoid same-second overwrite without pre-deleting an earlier report.
                var file = Path.Combine(directory,
                    "catalog-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + ".tsv");
                using var output = new StreamWriter(file, false, new UTF8Encoding(false));
                output.WriteLine("id\tlocalized_name\tbiome\tcategory\torder\tshareable\thas_native_icon");
                foreach (var entry in plugin.Registry.Entries.Values.OrderBy(e => e.Id, StringComparer.Ordinal))
                    output.WriteLine(string.Join("\t", Cell(entry.Id), Cell(Localization.instance.Localize(entry.Name)),
                        Cell(entry.Biome), Cell(entry.Category), entry.Order.ToString(CultureInfo.InvariantCulture),
                        entry.Shareable.ToString(), (entry.Icon != null).ToString()));
                Print("Full loaded-content catalog exported to " + file);
            }
            else Print("Usage: vikingcodex status | reload | export confirm");
        }
        catch (Exception ex) { Print("Viking Codex diagnostic failed: " + ex.Message); }
    }
}
