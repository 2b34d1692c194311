// The example's small base-game world: items, recipes, creatures, pieces and a pickable, with their
// localized names. Icons are blank placeholder sprites.
using UnityEngine;

namespace VikingCodex.Example;

public static class ExampleWorld
{
    /// <summary>
    /// Keys carry no "$"; the items, pieces and creatures below store "$" plus the key, and
    /// Localization.Localize swaps each such token for its word. All items share item_description,
    /// and all pieces share piece_description.
    /// </summary>
    static readonly Dictionary<string, string> Words = new()
    {
        ["item_wood"] = "Wood", ["item_stone"] = "Stone", ["item_flint"] = "Flint", ["item_resin"] = "Resin",
        ["item_leatherscraps"] = "Leather scraps", ["item_deerhide"] = "Deer hide", ["item_meat_raw"] = "Boar meat",
        ["item_hardantler"] = "Hard antler", ["item_raspberries"] = "Raspberries", ["item_meat_cooked"] = "Cooked boar meat",
        ["item_axe_flint"] = "Flint axe", ["item_chest_leather"] = "Leather tunic", ["item_trophy_deer"] = "Deer trophy",
        ["item_relic"] = "Strange relic", ["item_description"] = "A thing of the world.",
        ["enemy_boar"] = "Boar", ["enemy_deer"] = "Deer", ["enemy_eikthyr"] = "Eikthyr",
        ["piece_workbench"] = "Workbench", ["piece_woodwall"] = "Wood wall", ["piece_description"] = "Something to build.",
    };

    /// <summary>Fills the databases; the prefabs stand under an inactive root, as assets do.</summary>
    public static void Build(ObjectDB database, ZNetScene scene)
    {
        foreach (var word in Words) Localization.instance.AddWord(word.Key, word.Value);
        // The root is made inactive before any child is parented to it, so every prefab is
        // inactive in the hierarchy. Host.Visible starts only from active roots, so none of these
        // objects reach the screen, click or choose commands.
        var prefabs = new GameObject("Prefabs"); prefabs.SetActive(false);
        // Each call makes a new 32 by 32 texture, so every item and piece gets its own sprite.
        Sprite Blank() => Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0, 0, 32, 32), new Vector2(.5f, .5f));
        GameObject Prefab(string name) { var obj = new GameObject(name); obj.transform.SetParent(prefabs.transform, false); return obj; }
        // The first argument becomes the GameObject name, which ObjectDB.GetItemPrefab and the
        // host's commands look up; the token only sets the displayed name. For example, "give
        // RawMeat 3" finds the item shown as "Boar meat".
        ItemDrop Item(string name, string token, ItemDrop.ItemData.ItemType type, int stack = 50, Skills.SkillType skill = Skills.SkillType.None, int quality = 1, float food = 0, float stamina = 0)
        {
            var drop = Prefab(name).AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            shared.m_name = "$" + token; shared.m_description = "$item_description"; shared.m_itemType = type; shared.m_maxStackSize = stack;
            shared.m_skillType = skill; shared.m_maxQuality = quality; shared.m_food = food; shared.m_foodStamina = stamina;
            shared.m_icons = new[] { Blank() };
            database.m_items.Add(drop.gameObject);
            return drop;
        }
        var M = ItemDrop.ItemData.ItemType.Material;
        var wood = Item("Wood", "item_wood", M); Item("Stone", "item_stone", M); var flint = Item("Flint", "item_flint", M); Item("Resin", "item_resin", M);
        var scraps = Item("LeatherScraps", "item_leatherscraps", M); var hide = Item("DeerHide", "item_deerhide", M);
        var meat = Item("RawMeat", "item_meat_raw", M); var antler = Item("HardAntler", "item_hardantler", M);
        var berries = Item("Raspberry", "item_raspberries", ItemDrop.ItemData.ItemType.Consumable, food: 7, stamina: 20);
        Item("CookedMeat", "item_meat_cooked", ItemDrop.ItemData.ItemType.Consumable, food: 30, stamina: 10);
        // Stack size 1 and maximum quality 4, so its tooltip shows a quality line but no stack
        // line.
        var axe = Item("AxeFlint", "item_axe_flint", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, Skills.SkillType.Axes, 4);
        var tunic = Item("ArmorLeatherChest", "item_chest_leather", ItemDrop.ItemData.ItemType.Chest, 1, quality: 4);
        var trophy = Item("TrophyDeer", "item_trophy_deer", ItemDrop.ItemData.ItemType.Trophy);
        Item("ModdedRelic", "item_relic", ItemDrop.ItemData.ItemType.Misc);

        // The prefab name equals the token, so the host command "near piece_workbench" finds it
        // among the scene prefabs.
        var workbench = Prefab("piece_workbench");
        var station = workbench.AddComponent<CraftingStation>(); station.m_name = "$piece_workbench";
        // Through Piece.Requirement.GetAmount, quality 1 needs amount, and each higher quality q
        // needs (q - 1) times perLevel.
        Piece.Requirement Need(ItemDrop item, int amount, int perLevel = 1) => new() { m_resItem = item, m_amount = amount, m_amountPerLevel = perLevel };
        void Piece(GameObject obj, string token, CraftingStation at, params Piece.Requirement[] resources)
        {
            var piece = obj.AddComponent<Piece>();
            piece.m_name = "$" + token; piece.m_description = "$piece_description"; piece.m_craftingStation = at; piece.m_resources = resources;
            piece.m_icon = Blank();
            scene.m_prefabs.Add(obj);
        }
        // The workbench needs no station. The wall needs this workbench, which
        // Player.HaveRequirements accepts only once the player knows it.
        Piece(workbench, "piece_workbench", null, Need(wood, 10));
        Piece(Prefab("wood_wall"), "piece_woodwall", station, Need(wood, 2));

        void Recipe(string name, ItemDrop item, params Piece.Requirement[] resources)
        {
            var recipe = new Recipe { name = name, m_item = item, m_craftingStation = station, m_resources = resources };
            database.m_recipes.Add(recipe);
        }
        // Traced: quality 1 takes 4 wood and 6 flint, quality 2 takes 2 and 3, and quality 3 takes
        // 4 and 6.
        Recipe("Recipe_AxeFlint", axe, Need(wood, 4, 2), Need(flint, 6, 3));
        Recipe("Recipe_ArmorLeatherChest", tunic, Need(hide, 6, 6), Need(scraps, 2, 2));

        // Each drop tuple becomes one CharacterDrop.Drop with its amount range and chance. The
        // creature goes to the scene prefabs, not to the item list.
        void Creature(string name, string token, float health, bool boss, params (ItemDrop item, int min, int max, float chance)[] drops)
        {
            var obj = Prefab(name);
            var character = obj.AddComponent<Humanoid>(); character.m_name = "$" + token; character.m_health = health; character.m_boss = boss;
            obj.AddComponent<CharacterDrop>().m_drops = drops.Select(d => new CharacterDrop.Drop { m_prefab = d.item.gameObject, m_amountMin = d.min, m_amountMax = d.max, m_chance = d.chance }).ToList();
            scene.m_prefabs.Add(obj);
        }
        Creature("Boar", "enemy_boar", 20, false, (meat, 1, 2, .5f), (scraps, 1, 1, 1f));
        Creature("Deer", "enemy_deer", 10, false, (hide, 1, 2, 1f), (meat, 1, 1, .5f), (trophy, 1, 1, .5f));
        Creature("Eikthyr", "enemy_eikthyr", 500, true, (antler, 3, 3, 1f));

        var bush = Prefab("RaspberryBush");
        // The bush points at the raspberry item prefab; like the creatures, it is listed only in
        // the scene.
        bush.AddComponent<Pickable>().m_itemPrefab = berries.gameObject;
        scene.m_prefabs.Add(bush);
    }
}
