/*
 * Handles a console command whose first argument selects one of three actions: a status report, a
 * reload of the local catalog, or an export of the loaded catalog. Both Run overloads pass their
 * arguments to Execute, which checks for a plugin instance and then chooses the action. Every
 * message goes to the log, and also to the terminal when one is given. The export writes a
 * tab-separated file only when the exact word "confirm" follows "export" and the registry is
 * ready. It sorts the entries by id and passes each text column through Cell.
 */
using System;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using UnityEngine;
using VikingCodex.Codex;

namespace VikingCodex.Compatibility
{
    internal sealed class DiagnosticsCommand : ConsoleCommand
    {
        public override string Name
        {
            get { return "vikingcodex"; }
        }

        public override string Help
        {
            get { return "status | reload | export confirm (export contains catalog spoilers)"; }
        }

        public override void Run(string[] args)
        {
            Execute(args, null);
        }

        public override void Run(string[] args, Terminal terminal)
        {
            Execute(args, terminal);
        }

        /// <summary>
        /// The terminal is null when the one-argument Run calls this, so messages then go only to
        /// the log.
        /// </summary>
        static void Execute(string[] args, Terminal terminal)
        {
            Action<string> print = delegate(string value)
            {
                if (terminal != null)
                    terminal.AddString(value);
                Plugin.Log.LogInfo(value);
            };

            Plugin plugin = VikingCodex.Plugin.Instance;
            if (!plugin)
            {
                print("Viking Codex is not initialized.");
                return;
            }

            try
            {
                // Only the first argument is lowercased, so "export Confirm" fails the exact check
                // below.
                string operation = args.Length == 0 ? "status" : args[0].ToLowerInvariant();
                switch (operation)
                {
                    case "status":
                        print(string.Format("Viking Codex {0}; protocol {1}; {2}",
                            Plugin.Version, Core.Protocol.Version, plugin.Sync.Status));
                        print(plugin.Sync.Diagnostics);
                        print(string.Format("Registry: {0} entries, {1} eligible materials, {2} unclassified; last build {3:F1} ms.",
                            plugin.Registry.Entries.Count, plugin.Registry.Materials.Count,
                            plugin.Registry.UnclassifiedCount, plugin.Registry.BuildMilliseconds));
                        break;
                    case "reload":
                        plugin.ReloadRegistry();
                        print("Local catalog metadata reloaded. Existing character knowledge was not imported or revoked.");
                        break;
                    case "export":
                        // A bare "export" or any third argument prints this warning and writes no
                        // file.
                        if (args.Length != 2 || args[1] != "confirm")
                        {
                            print("Export includes undiscovered identities. Use: vikingcodex export confirm");
                            break;
                        }
                        // Refuses while the registry is not ready, so a file is never written from
                        // an unbuilt catalog.
                        if (!plugin.Registry.Ready)
                        {
                            print("Enter a world before exporting its loaded registry.");
                            break;
                        }
                        string directory = Path.Combine(Paths.ConfigPath, "VikingCodex", "diagnostics");
                        Directory.CreateDirectory(directory);
                        // The name uses UTC time down to milliseconds, so two exports in the same
                        // second get different files.
                        string path = Path.Combine(directory,
                            "catalog-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + ".tsv");
                        // UTF8Encoding(false) writes no byte-order mark, and append false replaces
                        // any file with the same name.
                        using (StreamWriter writer = new StreamWriter(path, false, new UTF8Encoding(false)))
                        {
                            writer.WriteLine("id\tlocalized_name\tbiome\tcategory\torder\tshareable\thas_native_icon");
                            // Ordinal ordering by Id gives the same row order under any culture.
                            foreach (CodexEntry entry in plugin.Registry.Entries.Values.OrderBy(
                                delegate(CodexEntry value) { return value.Id; }, StringComparer.Ordinal))
                            {
                                // Order is formatted with the invariant culture, and the booleans
                                // print as "True" or "False".
                                writer.WriteLine(string.Join("\t", new string[] {
                                    Cell(entry.Id), Cell(Localization.instance.Localize(entry.Name)),
                                    Cell(entry.Biome), Cell(entry.Category),
                                    entry.Order.ToString(CultureInfo.InvariantCulture),
                                    entry.Shareable.ToString(), (entry.Icon != null).ToString()
                                }));
                            }
                        }
                        print("Full loaded-content catalog exported to " + path);
                        break;
                    default:
                        print("Usage: vikingcodex status | reload | export confirm");
                        break;
                }
            }
            catch (Exception error)
            {
                // Any exception, such as an IO failure during export, is reduced to its message
                // here rather than escaping the console.
                print("Viking Codex diagnostic failed: " + error.Message);
            }
        }

        static string Cell(string text)
        {
            // A null value becomes empty, and tabs and line breaks become spaces, so "a\tb" yields
            // "a b" and each row keeps seven columns on one line.
            return (text ?? string.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        }
    }
}
