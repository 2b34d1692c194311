// The example's host: it does the game's and the loader's part and nothing more. It loads the
// plugin as the loader does, starts at the main menu, runs frames and applies one command between
// frames: a world, a player, input, the inventory screen, clicks on the UI and the console.
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VikingCodex.Example;

/// <summary>
/// The constructor loads the plugins, Command parses a line and Apply carries it out, and Ready
/// holds further commands back while a wait runs.
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// This gives fifty frames per second: the step Command runs outside real time, and the pause
    /// Main sleeps between frames.
    /// </summary>
    public const double FrameTime = 0.02;
    readonly bool dedicated, realTime;
    readonly string name;
    readonly int port;
    readonly Terminal console;
    GameObject menu, game;
    /// <summary>
    /// Clock time in seconds before which Ready stays false; only the wait command sets it.
    /// </summary>
    double waitUntil;

    public Host(string root, bool dedicated = false, string name = "Viking", int port = 0, bool realTime = false)
    {
        Frames.Reset();
        this.dedicated = dedicated; this.realTime = realTime; this.name = name; this.port = port;
        // This must come before the plugins are added, because the BaseUnityPlugin constructor
        // builds each plugin's config file path from Paths.ConfigPath.
        Paths.ConfigPath = Path.Combine(root, "BepInEx", "config");
        GUIManager.Headless = dedicated;
        new GameObject("EventSystem").AddComponent<EventSystem>();
        console = new GameObject("Console").AddComponent<Terminal>();
        var loader = new GameObject("BepInEx_Manager");
        foreach (var type in typeof(Plugin).Assembly.GetTypes())
            if (type.GetCustomAttribute<BepInPlugin>() is { } metadata)
            {
                // The PluginInfo is registered before AddComponent runs, so the plugin's Awake
                // finds its Metadata in Chainloader.PluginInfos. Instance is set only after
                // AddComponent returns.
                Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata };
                Chainloader.PluginInfos[metadata.GUID].Instance = (BaseUnityPlugin)loader.AddComponent(type);
            }
        if (!dedicated) menu = new GameObject("FejdStartup").AddComponent<FejdStartup>().gameObject;
    }

    public bool Running => !Frames.QuitRequested;
    public bool Ready => Frames.Clock >= waitUntil;

    public void Frame(double seconds) => Frames.Run(seconds);

    /// <summary>Applies one command. Outside real time, a wait runs its frames at once and every
    /// other command is followed by one frame.</summary>
    public void Command(string line)
    {
        // The line splits into at most two parts, the command and the rest: "give Wood 5" gives
        // "give" and "Wood 5".
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0 || parts[0].StartsWith('#')) return;
        var arg = parts.Length > 1 ? parts[1].Trim() : "";
        // A failing command is only printed, and outside real time its frames still run.
        try { Apply(parts[0].ToLowerInvariant(), arg); }
        catch (Exception e) { Console.WriteLine($"example: {line}: {e.Message}"); }
        if (realTime) return;
        while (!Ready) Frame(FrameTime);
        Frame(FrameTime);
    }

    void Apply(string command, string arg)
    {
        // The player is null until a world is loaded or joined on a host with a screen; commands
        // that use it then throw, and Command prints the error.
        var player = Player.m_localPlayer;
        switch (command)
        {
            case "world": Enter(new World { m_name = arg, m_uid = StableId(arg) }, 0); break;
            case "join": Enter(null, int.Parse(arg)); break;
            case "wait": waitUntil = Frames.Clock + double.Parse(arg, System.Globalization.CultureInfo.InvariantCulture); break;
            case "key": Frames.Press(Enum.Parse<KeyCode>(arg, true)); break;
            // Unlike give, pickup also marks the item as a known material, and it adds the
            // prefab's own stack count.
            case "pickup": var found = Item(arg); player.GetInventory().AddItem(found); player.AddKnownItem(found); break;
            // The second word is required; without it the index fails, and Command prints the
            // error.
            case "give": var words = arg.Split(' '); var given = Item(words[0]); given.m_stack = int.Parse(words[1]); player.GetInventory().AddItem(given); break;
            case "learn": Learn(player, arg); break;
            case "near": player.AddKnownStation(Prefab(arg).GetComponent<CraftingStation>() ?? throw new ArgumentException("not a crafting station")); break;
            case "hover": player.m_aim = Prefab(arg); break;
            case "inventory": if (InventoryGui.IsVisible()) InventoryGui.instance.Hide(); else InventoryGui.instance.Show(); break;
            case "click": Click(arg); break;
            case "type": Focus(Visible().Select(g => g.GetComponent<InputField>()).FirstOrDefault(f => f) ?? throw new ArgumentException("no visible input field")).text = arg; break;
            case "choose": Choose(arg); break;
            case "screen": foreach (var text in Screen()) Console.WriteLine("| " + text); break;
            case "console": console.TryRunCommand(arg); break;
            case "quit": Application.Quit(); break;
            default: throw new ArgumentException("unknown command");
        }
    }

    /// <summary>Leaves the menu and loads the fixed world, as its server or, with a port, as a client of one.</summary>
    void Enter(World world, int joinPort)
    {
        if (game) throw new InvalidOperationException("a world is already loaded");
        if (menu) UnityEngine.Object.Destroy(menu);
        game = new GameObject("_GameMain");
        var database = game.AddComponent<ObjectDB>(); var scene = game.AddComponent<ZNetScene>(); game.AddComponent<ZoneSystem>();
        ExampleWorld.Build(database, scene);
        var network = game.AddComponent<ZNet>();
        if (world != null) network.StartServer(world, port); else network.Connect(joinPort);
        if (dedicated) return;
        var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        gui.transform.SetParent(game.transform, false);
        GUIManager.CustomGUIFront = gui;
        new GameObject("InventoryGui", typeof(RectTransform), typeof(InventoryGui)).transform.SetParent(gui.transform, false);
        var player = new GameObject("Player").AddComponent<Player>();
        player.transform.SetParent(game.transform, false);
        player.m_name = name; player.m_playerID = StableId(name);
        Player.m_localPlayer = player;
    }

    /// <summary>
    /// A recipe is known by its item's display token and a piece by its name token. "learn
    /// AxeFlint" adds "$item_axe_flint". "learn Wood" finds an item with no recipe, falls back to
    /// Prefab, finds no Piece and throws.
    /// </summary>
    static void Learn(Player player, string prefab)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab);
        if (item && ObjectDB.instance.m_recipes.Any(r => r.m_item && r.m_item.gameObject == item)) player.m_knownRecipes.Add(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        else player.m_knownRecipes.Add((Prefab(prefab).GetComponent<Piece>() ?? throw new ArgumentException("no recipe")).m_name);
    }

    static ItemDrop.ItemData Item(string prefab)
    {
        var item = ObjectDB.instance.GetItemPrefab(prefab) ?? throw new ArgumentException("no such item");
        // The clone has its own stack and quality fields but shares m_shared with the prefab, so
        // changing m_stack in the inventory leaves the prefab alone.
        var data = item.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = item;
        return data;
    }

    /// <summary>
    /// Scene prefabs are searched before items, so a name in both lists resolves to the scene one.
    /// </summary>
    static GameObject Prefab(string prefab)
        => ZNetScene.instance.m_prefabs.FirstOrDefault(p => p.name == prefab) ?? ObjectDB.instance.GetItemPrefab(prefab) ?? throw new ArgumentException("no such prefab");

    /// <summary>A stable non-zero id for a world or character name, the same from run to run.</summary>
    public static long StableId(string text)
    {
        // This is 64-bit FNV-1a over the UTF-16 characters. The mask clears the sign bit and the
        // final OR sets the lowest bit, so the result is positive, odd and never zero.
        ulong hash = 14695981039346656037;
        foreach (var c in text) hash = (hash ^ c) * 1099511628211;
        return (long)(hash & long.MaxValue) | 1;
    }

    static T Focus<T>(T selectable) where T : Selectable { selectable.Select(); return selectable; }

    void Click(string text)
    {
        // Takes the first visible button, in Visible order, whose label contains the text,
        // ignoring case; "craft" matches a label "Craft / x2".
        var button = Visible().Select(g => g.GetComponent<Button>()).FirstOrDefault(b => b && Label(b.gameObject).Contains(text, StringComparison.OrdinalIgnoreCase));
        if (!button) throw new ArgumentException("no visible button");
        Focus(button).onClick.Invoke();
    }

    void Choose(string option)
    {
        foreach (var dropdown in Visible().Select(g => g.GetComponent<Dropdown>()).Where(d => d))
        {
            var index = dropdown.options.FindIndex(o => string.Equals(o.text, option, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) { Focus(dropdown).value = index; return; }
        }
        throw new ArgumentException("no visible dropdown lists it");
    }

    /// <summary>
    /// Enabled Text children are joined with " / ", and so are line breaks: texts "Craft" and
    /// "x2\nWood" give "Craft / x2 / Wood".
    /// </summary>
    static string Label(GameObject obj) => string.Join(" / ", obj.GetComponentsInChildren<Text>().Where(t => t.enabled).Select(t => t.text.Replace("\n", " / ")));

    /// <summary>Every active object, depth first from the roots in the order they were made.</summary>
    static IEnumerable<GameObject> Visible()
    {
        // A child and its subtree are left out when the child itself is inactive, so checking
        // activeSelf along the path matches being active in the hierarchy.
        IEnumerable<GameObject> Walk(GameObject obj) => new[] { obj }.Concat(obj.transform.Cast<Transform>().Where(t => t.gameObject.activeSelf).SelectMany(t => Walk(t.gameObject)));
        // Resources.FindObjectsOfTypeAll also returns inactive objects, hence the active-root
        // filter. ToList takes a snapshot before the caller acts on it.
        return Resources.FindObjectsOfTypeAll<GameObject>().Where(g => !g.transform.parent && g.activeSelf).SelectMany(Walk).ToList();
    }

    /// <summary>The visible texts of the UI, top to bottom: buttons in brackets, dropdowns with their options, input fields.</summary>
    static List<string> Screen()
    {
        // Visible yields parents before children, so everything below a printed control lands in
        // inside and is skipped; this keeps a button's label from printing twice.
        var lines = new List<string>(); var inside = new HashSet<GameObject>();
        foreach (var obj in Visible())
        {
            if (obj.transform.parent && inside.Contains(obj.transform.parent.gameObject)) { inside.Add(obj); continue; }
            if (obj.GetComponent<Button>() is var button && button) { lines.Add("[" + Label(obj) + "]"); inside.Add(obj); }
            else if (obj.GetComponent<Dropdown>() is var dropdown && dropdown) { lines.Add("<" + dropdown.captionText.text + "> of " + string.Join(", ", dropdown.options.Select(o => o.text))); inside.Add(obj); }
            else if (obj.GetComponent<InputField>() is var field && field) { lines.Add("[input: " + Label(obj) + "]"); inside.Add(obj); }
            else if (obj.GetComponent<Text>() is var text && text && text.enabled && text.text.Length > 0) lines.AddRange(text.text.Split('\n'));
        }
        return lines;
    }

    public void Dispose()
    {
        Frames.Reset();
        Chainloader.PluginInfos.Clear();
        GUIManager.CustomGUIFront = null;
    }

    /// <summary>Runs in real time: a steady frame rate, and one command from standard input between frames.</summary>
    public static int Main(string[] args)
    {
        // The value is the argument after the key; a key that is absent or last gives the
        // fallback, so "--port 2456" gives "2456".
        string Option(string key, string fallback) { var i = Array.IndexOf(args, key); return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback; }
        using var host = new Host(Option("--root", "game"), args.Contains("--dedicated"), Option("--name", "Viking"), int.Parse(Option("--port", "0")), true);
        var input = new System.Collections.Concurrent.BlockingCollection<string>();
        // Reading on a background thread keeps the frame loop from blocking. At end of input the
        // collection is completed, and IsBackground lets the process exit mid-read.
        new Thread(() => { string line; while ((line = Console.ReadLine()) != null) input.Add(line); input.CompleteAdding(); }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew(); var last = 0.0;
        while (host.Running)
        {
            var now = clock.Elapsed.TotalSeconds; host.Frame(now - last); last = now;
            // At most one command runs per loop, and none while a wait runs.
            if (host.Ready && input.TryTake(out var command)) host.Command(command);
            else if (host.Ready && input.IsCompleted) break;
            Thread.Sleep(TimeSpan.FromSeconds(FrameTime));
        }
        return 0;
    }
}
