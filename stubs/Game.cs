// Stand-in for the game's own classes (global namespace): the player and its knowledge, items,
// recipes, pieces, creatures, the item and prefab databases, localization, the console and the
// inventory screen. Written from the plugin's calls; the example host fills them with a small world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    public float m_health = 10f;
}

public class Humanoid : Character
{
    protected GameObject m_hovering;
    protected Character m_hoveringCreature;
    public GameObject GetHoverObject() => m_hovering;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public enum RequirementMode { CanBuild }
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public readonly HashSet<string> m_knownMaterial = new HashSet<string>(), m_knownRecipes = new HashSet<string>();
    public readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public long m_playerID;
    /// <summary>What the player aims at; UpdateHover turns it into the hover targets.</summary>
    public GameObject m_aim;
    readonly Inventory inventory = new Inventory();
    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => inventory;
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);
    /// <summary>Called when the player comes to a station; a known station counts as in range.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownStation(CraftingStation station) => m_knownStations[station.m_name] = 1;
    /// <summary>
    /// The hover target is whatever m_aim holds, with no raycast from the camera as in the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHover() { m_hovering = m_aim ? m_aim : null; m_hoveringCreature = m_hovering ? m_hovering.GetComponent<Character>() : null; }
    void Update() { if (this == m_localPlayer) UpdateHover(); }
    void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }
    public Character GetHoverCreature() => m_hoveringCreature;
    public Piece GetHoveringPiece() => m_hovering ? m_hovering.GetComponent<Piece>() : null;
    /// <summary>
    /// Every known station is stored at level 1, so with checkLevel a recipe passes only at quality
    /// 1 with a minimum station level of at most 1; quality 2 asks for level 2. The game checks a
    /// station in range and its actual level.
    /// </summary>
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        CraftingStation station = recipe.GetRequiredStation(qualityLevel);
        return !station || (m_knownStations.TryGetValue(station.m_name, out int level) && (!checkLevel || level >= recipe.GetRequiredStationLevel(qualityLevel)));
    }
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
        => recipe.m_resources.Where(r => r.m_resItem).All(r => discover ? IsMaterialKnown(r.m_resItem.m_itemData.m_shared.m_name)
            : inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel) * amount);
    /// <summary>
    /// mode is ignored here, unlike the game, which branches on it.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation && !m_knownStations.ContainsKey(piece.m_craftingStation.m_name)) return false;
        return piece.m_resources.Where(r => r.m_resItem).All(r => inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(1));
    }
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources.Where(r => r.m_resItem))
        {
            amount = requirement.GetAmount(qualityLevel) * craftMultiplier; extraAmount = 0;
            ItemDrop.ItemData item = inventory.GetItem(requirement.m_resItem.m_itemData.m_shared.m_name);
            if (item != null && item.m_stack >= amount) return item;
        }
        amount = 0; extraAmount = 0;
        return null;
    }
}

public sealed class Inventory
{
    readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    /// <summary>
    /// Same-named items always merge into the first stack, past m_maxStackSize and with no grid
    /// slots; the game's inventory is a grid and caps each stack.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData stack = GetItem(item.m_shared.m_name);
        if (stack != null) stack.m_stack += item.m_stack; else items.Add(item);
    }
    public ItemDrop.ItemData GetItem(string name) => items.FirstOrDefault(i => i.m_shared.m_name == name);
    public int CountItems(string name) => items.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
}

public static class Skills { public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows } }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, Hands, Trophy, TwoHandedWeapon, Misc, Shoulder, Utility, Tool, Attach_Atgeir, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }
        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Skills.SkillType m_skillType;
            public int m_maxQuality = 1, m_maxStackSize = 1;
            public float m_food, m_foodStamina, m_foodEitr, m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
        }
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_quality = 1, m_stack = 1;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons.FirstOrDefault();
        /// <summary>The description, then the values that the item type has, with rich-text colours.</summary>
        public string GetTooltip(int stackOverride = -1)
        {
            var text = new StringBuilder(m_shared.m_description);
            text.Append("\n\nWeight: <color=orange>").Append(m_shared.m_weight).Append("</color>");
            if (m_shared.m_food > 0f) text.Append("\nHealth: <color=orange>").Append(m_shared.m_food).Append("</color>\nStamina: <color=orange>").Append(m_shared.m_foodStamina).Append("</color>");
            if (m_shared.m_maxQuality > 1) text.Append("\nQuality: <color=orange>").Append(m_quality).Append("</color> of ").Append(m_shared.m_maxQuality);
            if (m_shared.m_maxStackSize > 1) text.Append("\nStack: ").Append(stackOverride < 0 ? m_stack : stackOverride).Append('/').Append(m_shared.m_maxStackSize);
            return text.ToString();
        }
    }
}

public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class Piece : MonoBehaviour
{
    public string m_name = "", m_description = "";
    public bool m_enabled = true;
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
        /// <summary>The base amount at quality 1, then the per-level amount for each upgrade.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true, m_requireOnlyOneIngredient, m_noCraftOnlyUpgrade;
    public float m_qualityResultAmountMultiplier = 1f;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation GetRequiredStation(int quality) => m_craftingStation ? m_craftingStation : quality > 1 ? m_repairStation : null;
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + quality - 1;
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = Player.m_localPlayer ? Player.m_localPlayer.GetFirstRequiredItem(Player.m_localPlayer.GetInventory(), this, quality, out need, out _, craftMultiplier) : null;
        int bonus = singleReqItem == null ? 0 : (int)Math.Round(m_amount * (singleReqItem.m_quality - 1) * m_qualityResultAmountMultiplier);
        return (m_amount + bonus) * craftMultiplier;
    }
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; }
}

public class Pickable : MonoBehaviour { public GameObject m_itemPrefab; }

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>(), m_nonNetViewPrefabs = new List<GameObject>();
    void Awake() => instance = this;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    void Awake() => instance = this;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    void Awake() => instance = this;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    bool visible;
    void Awake() => instance = this;
    public static bool IsVisible() => instance && instance.visible;
    public void Show() => visible = true;
    public void Hide() => visible = false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>
    /// Always false here; in the game it reports whether the chat input has focus.
    /// </summary>
    public bool HasFocus() => false;
}

/// <summary>The game's console: it prints its lines and runs the commands registered with Jotunn.</summary>
public class Terminal : MonoBehaviour
{
    public void AddString(string text) => Console.WriteLine("console: " + text);
    /// <summary>
    /// Only commands registered with Jotunn run here; the game's built-in commands are absent.
    /// </summary>
    public void TryRunCommand(string text)
    {
        string[] words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        Jotunn.Entities.ConsoleCommand command = Jotunn.Managers.CommandManager.Instance.Find(words[0]);
        if (command == null) AddString("Unknown command " + words[0]);
        else command.Run(words.Skip(1).ToArray(), this);
    }
}

public sealed class Localization
{
    public static Localization instance { get; } = new Localization();
    readonly Dictionary<string, string> words = new Dictionary<string, string>(StringComparer.Ordinal);
    public void AddWord(string key, string value) => words[key] = value;
    /// <summary>Replaces each $token that has a word; other text stays as it is.</summary>
    public string Localize(string text)
        => Regex.Replace(text ?? "", @"\$([A-Za-z0-9_]+)", m => words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        int clone = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? gameObject.name : gameObject.name.Substring(0, clone);
    }
}

/// <summary>
/// A fixed string here; the game builds it from its version numbers.
/// </summary>
public static class Version { public static string GetVersionString(bool includeMercurialHash = false) => "1.0.20"; }

public static class Heightmap { public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 } }

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnData> m_spawners = new List<SpawnData>();
    public class SpawnData { public bool m_enabled = true, m_devDisabled; public GameObject m_prefab; public Heightmap.Biome m_biome; public string m_requiredGlobalKey = "", m_requiredPersistentEvent = ""; }
}

// Component types that the accuracy capture only tests with "is".
public class DungeonDB : MonoBehaviour { }
public class PickableItem : MonoBehaviour { }
public class Fish : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class SapCollector : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { }
public class SpawnArea : MonoBehaviour { }
public class Plant : MonoBehaviour { }
public class Trader : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class Container : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class DungeonGenerator : MonoBehaviour { }
public class OfferingBowl : MonoBehaviour { }
public class EggGrow : MonoBehaviour { }
public class Growup : MonoBehaviour { }
public class Procreation : MonoBehaviour { }
public class Feast : MonoBehaviour { }
