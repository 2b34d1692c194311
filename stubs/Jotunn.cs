// Stand-in for the Jotunn library: its GUI builders (which make the stand-in UI objects), input
// blocking, console commands, custom RPCs carried by the stand-in network, and the attributes the
// plugin carries.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Entities;

namespace Jotunn
{
    public static class Main { public const string ModGuid = "com.jotunn.jotunn"; }
}

namespace Jotunn.Configs
{
    /// <summary>Holds the namespace that the plugin imports; nothing in it is called.</summary>
    internal static class Namespace { }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped here, so nothing compares mod versions between peers; Jotunn
        /// keeps them and checks them when a client connects.
        /// </summary>
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public virtual void Run(string[] args, Terminal context) => Run(args);
    }

    public sealed class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);
        internal CustomRPC(string name, CoroutineHandler server, CoroutineHandler client) { Name = name; Server = server; Client = client; }
        public string Name { get; }
        internal CoroutineHandler Server, Client;
        /// <summary>Sends the package's bytes and this RPC's name to the peer with that uid.</summary>
        public void SendPackage(long target, ZPackage package) { if (ZNet.instance) ZNet.instance.Send(target, Name, package.GetArray()); }
    }
}

namespace Jotunn.Managers
{
    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Commands are only kept in this table, looked up by name in any letter case; Jotunn also
        /// registers them with the game's terminal.
        /// </summary>
        public void AddConsoleCommand(ConsoleCommand command) => commands[command.Name] = command;
        internal ConsoleCommand Find(string name) => commands.TryGetValue(name, out ConsoleCommand command) ? command : null;
    }

    public sealed class NetworkManager
    {
        public static NetworkManager Instance { get; } = new NetworkManager();
        readonly Dictionary<string, CustomRPC> rpcs = new Dictionary<string, CustomRPC>(StringComparer.Ordinal);
        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
            => rpcs[name] = new CustomRPC(name, serverReceive, clientReceive);
        /// <summary>Runs the server handler on the server, else the client handler, as a coroutine.</summary>
        internal void Receive(string name, long sender, byte[] data)
        {
            if (!rpcs.TryGetValue(name, out CustomRPC rpc)) return;
            CustomRPC.CoroutineHandler handler = ZNet.instance && ZNet.instance.IsServer() ? rpc.Server : rpc.Client;
            if (handler != null) Frames.StartCoroutine(handler(sender, new ZPackage(data)));
        }
    }

    public sealed class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();
        /// <summary>A server with no graphics; set by the host.</summary>
        public static bool Headless { get; set; }
        public static bool IsHeadless() => Headless;
        /// <summary>The canvas that the game's GUI stands on; set by the host when a world loads.</summary>
        public static GameObject CustomGUIFront { get; set; }
        public static bool InputBlocked { get; private set; }
        /// <summary>
        /// Only this flag is set, and the last call wins; Jotunn also stops the player's game input
        /// while input is blocked.
        /// </summary>
        public static void BlockInput(bool block) => InputBlocked = block;
        Font averia;
        public Font AveriaSerif => averia ? averia : averia = new Font { name = "AveriaSerifLibre-Bold" };
        public ColorBlock ValheimScrollbarHandleColorBlock => new ColorBlock();

        static GameObject Place(GameObject obj, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            obj.transform.SetParent(parent, false);
            var rect = (RectTransform)obj.transform;
            rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.anchoredPosition = position; rect.sizeDelta = new Vector2(width, height);
            return obj;
        }
        static Text Label(Transform parent, string value, int size, float width, float height)
        {
            Text text = Place(new GameObject("Text", typeof(RectTransform), typeof(Text)), parent, Vector2.zero, Vector2.one, Vector2.zero, width, height).GetComponent<Text>();
            text.text = value; text.fontSize = size;
            return text;
        }
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject button = Place(new GameObject("Button", typeof(RectTransform), typeof(Image), typeof(Button)), parent, anchorMin, anchorMax, position, width, height);
            Label(button.transform, text, 16, width, height);
            return button;
        }
        /// <summary>
        /// The font, outline, outlineColor and addContentSizeFitter arguments are ignored here;
        /// Jotunn sets the font, adds an Outline when asked and a ContentSizeFitter when
        /// addContentSizeFitter is true.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject obj = Place(new GameObject("Text", typeof(RectTransform), typeof(Text)), parent, anchorMin, anchorMax, position, width, height);
            Text label = obj.GetComponent<Text>(); label.text = text; label.fontSize = fontSize; label.color = color;
            return obj;
        }
        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, int fontSize, float width, float height)
        {
            GameObject obj = Place(new GameObject("Dropdown", typeof(RectTransform), typeof(Image), typeof(Dropdown)), parent, anchorMin, anchorMax, position, width, height);
            obj.GetComponent<Dropdown>().captionText = Label(obj.transform, "", fontSize, width, height);
            return obj;
        }
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            GameObject obj = Place(new GameObject("InputField", typeof(RectTransform), typeof(Image), typeof(InputField)), parent, anchorMin, anchorMax, position, width, height);
            InputField field = obj.GetComponent<InputField>();
            field.placeholder = Label(obj.transform, placeholderText, fontSize, width, height);
            field.textComponent = Label(obj.transform, "", fontSize, width, height);
            return obj;
        }
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
            => Place(new GameObject("Woodpanel", typeof(RectTransform), typeof(Image)), parent, anchorMin, anchorMax, position, width, height);
        /// <summary>
        /// No scrollbars are made and their arguments are ignored here; Jotunn builds the
        /// scrollbars asked for. The view is anchored at its parent's lower left corner.
        /// </summary>
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar, float handleSize, float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor, float width, float height)
        {
            GameObject view = Place(new GameObject("Scroll View", typeof(RectTransform), typeof(Image), typeof(ScrollRect)), parent, Vector2.zero, Vector2.zero, Vector2.zero, width, height);
            GameObject viewport = Place(new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask)), view.transform, Vector2.zero, Vector2.one, Vector2.zero, width, height);
            GameObject content = Place(new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter)), viewport.transform, Vector2.zero, Vector2.one, Vector2.zero, width, height);
            ScrollRect scroll = view.GetComponent<ScrollRect>();
            scroll.viewport = (RectTransform)viewport.transform; scroll.content = (RectTransform)content.transform;
            return view;
        }
    }
}
