using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VikingCodex.Core;

namespace VikingCodex.Codex.UI;

internal sealed class CodexPanel : IDisposable
{
    private readonly Plugin plugin; private const int RowHeight = 64; private GameObject root; private GameObject menuButton; private InventoryGui inventory;
    private InputField search; private Dropdown biome, category, state, sort; private Text progress, details, title;
    private Image detailIcon;
    private Texture2D fallbackTexture;
    private Sprite fallbackIcon;
    private Button wiki; private ScrollRect scroll; private readonly List<Button> rows = new(); private readonly List<Image> icons = new(); private List<EntryView> views = new(); private RectTransform content; private ScrollRect detailScrollRect;
    private string selected; private bool filtering, opened; private int revision = -1, registryRevision = -1;
    private readonly int[] rowIndices = Enumerable.Repeat(-1, 14).ToArray();
    private string renderedDetail = "";
    private bool lastHide = true, lastPlaceholders = true;
    private float detailAt, nextRefresh;
    private readonly Vector2 topLeft = new Vector2(0, 1);
    internal CodexPanel(Plugin p) => plugin = p;

    internal void Tick()
    {
        if (opened && !root) Close();
        if (!Player.m_localPlayer || !plugin.Settings.Codex.Value)
        {
            if (opened) Close();
            if (menuButton) menuButton.SetActive(false);
            return;
        }
        if (InventoryGui.instance && inventory != InventoryGui.instance)
        {
            inventory = InventoryGui.instance;
            if (menuButton) UnityEngine.Object.Destroy(menuButton);
            menuButton = GUIManager.Instance.CreateButton("Codex", inventory.transform, new Vector2(1, 0), new Vector2(1, 0),
                plugin.Settings.InventoryButtonOffset.Value, 160f, 38f);
            menuButton.name = "VikingCodex.Open";
            menuButton.GetComponent<Button>().onClick.AddListener(Toggle);
        }
        if (menuButton)
        {
            menuButton.SetActive(plugin.Settings.InventoryButton.Value && InventoryGui.IsVisible());
            menuButton.GetComponent<RectTransform>().anchoredPosition = plugin.Settings.InventoryButtonOffset.Value;
        }
        if (plugin.Settings.Shortcut.Value.IsDown()
            && (!Chat.instance || !Chat.instance.HasFocus())) Toggle();
        if (plugin.Registry.Ready)
        {
            plugin.Tracker.SeedHighlights(plugin.Registry.Entries.Values, Player.m_localPlayer);
        }
        if (!root || !root.activeSelf) return;
        if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
        if (!search.isFocused)
        {
            GameObject focused = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            bool dropdownFocused = focused && focused.GetComponentInParent<Dropdown>();
            if (!dropdownFocused && Input.GetKeyDown(KeyCode.DownArrow)) MoveSelection(1);
            else if (!dropdownFocused && Input.GetKeyDown(KeyCode.UpArrow)) MoveSelection(-1);
        }
        if (root.transform.parent is RectTransform canvas)
            root.transform.localScale = Vector3.one * Mathf.Min(1f, Mathf.Min(canvas.rect.width / 1140f, canvas.rect.height / 750f));
        bool refreshChanged = registryRevision != plugin.Registry.Revision || revision != plugin.Tracker.Revision || lastHide != plugin.Settings.HideNames.Value || lastPlaceholders != plugin.Settings.Placeholders.Value;
        if (refreshChanged && Time.unscaledTime >= nextRefresh)
        { nextRefresh = Time.unscaledTime + .15f; Refresh(false); }
        bool refreshDue = Time.unscaledTime >= detailAt;
        if (refreshDue) { detailAt = Time.unscaledTime + 1f; Detail(); }
    }

    private void Toggle()
    {
        if (!plugin.Settings.Codex.Value || !Player.m_localPlayer || !GUIManager.CustomGUIFront) return;
        if (!root)
        {
            try { rows.Clear(); icons.Clear(); Create(); }
            catch (Exception ex) { Close(); if (root) UnityEngine.Object.Destroy(root); root = null; Plugin.Warn("Codex interface creation failed", ex); return; }
        }
        if (root.activeSelf) { Close(); return; }
        root.SetActive(true); opened = true; GUIManager.BlockInput(true); Refresh(); search.Select();
    }
    private void Close() { if (root) root.SetActive(false); if (opened) GUIManager.BlockInput(false); opened = false; }

    private Text Text(Transform parent, string value, float x, float y, float w, float h, int size = 18)
    {
        GameObject go = GUIManager.Instance.CreateText(value, parent, topLeft, topLeft, new Vector2(x, y),
            GUIManager.Instance.AveriaSerif, size, new Color(0.94f, 0.88f, 0.73f), false, Color.black, w, h, false);
        go.GetComponent<RectTransform>().pivot = topLeft;
        Text t = go.GetComponent<Text>(); t.alignment = TextAnchor.UpperLeft; t.supportRichText = false; return t;
    }
    private Button Button(Transform parent, string label, float x, float y, float w, float h, Action action)
    {
        GameObject b = GUIManager.Instance.CreateButton(label, parent, topLeft, topLeft, new Vector2(x, y), w, h);
        b.GetComponent<RectTransform>().pivot = topLeft;
        Button button = b.GetComponent<Button>();
        button.onClick.AddListener(() => action());
        return button;
    }
    private Dropdown Drop(Transform parent, float x, float y, float w, IEnumerable<string> options)
    {
        GameObject d = GUIManager.Instance.CreateDropDown(parent, topLeft, topLeft, new Vector2(x, y), 16, w, 36f);
        d.GetComponent<RectTransform>().pivot = topLeft;
        Dropdown dropdown = d.GetComponent<Dropdown>(); dropdown.ClearOptions(); dropdown.AddOptions(options.ToList());
        dropdown.onValueChanged.AddListener(_ => { if (!filtering) Refresh(); });
        return dropdown;
    }

    private void Create()
    {
        fallbackTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        Color[] px = new Color[32 * 32];
        for (int y = 4; y < 28; y++) for (int x = 7; x < 25; x++) if (x < 21 || y < 24) px[y * 32 + x] = Color.white;
        fallbackTexture.SetPixels(px); fallbackTexture.Apply();
        fallbackIcon = Sprite.Create(fallbackTexture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f));
        root = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, 1120f, 720f, false);
        root.name = "VikingCodex.Panel"; root.SetActive(false);
        title = Text(root.transform, "Viking Codex", 32f, -24f, 600f, 44f, 32);
        Button(root.transform, "Close", 980f, -24f, 104f, 38f, Close);
        search = GUIManager.Instance.CreateInputField(root.transform, topLeft, topLeft, new Vector2(32f, -84), InputField.ContentType.Standard, "Search names or discovery clues…", 18, 410f, 38f).GetComponent<InputField>();
        search.GetComponent<RectTransform>().pivot = topLeft; search.characterLimit = 100; search.onValueChanged.AddListener(_ => { if (!filtering) Refresh(); });
        Text(root.transform, "Biome", 460f, -62f, 190f, 22f, 14);
        Text(root.transform, "Category", 668f, -62f, 220f, 22f, 14);
        biome = Drop(root.transform, 460f, -84f, 190f, new[] { "All" });
        category = Drop(root.transform, 668f, -84f, 220f, new[] { "All" });
        Button(root.transform, "Clear filters", 908f, -84f, 176f, 38f, Clear);
        state = Drop(root.transform, 32f, -138f, 210f, new[] { "All", "Discovered", "Undiscovered" });
        sort = Drop(root.transform, 260, -138f, 220f, new[] { "Progression order", "Alphabetical" });
        progress = Text(root.transform, "", 500f, -140f, 584f, 44f, 17);

        GameObject list = new GameObject("VikingCodex.List", typeof(RectTransform), typeof(Image), typeof(Mask), typeof(ScrollRect));
        list.transform.SetParent(root.transform, false);
        RectTransform listRect = list.GetComponent<RectTransform>();
        listRect.anchorMin = listRect.anchorMax = listRect.pivot = topLeft;
        listRect.anchoredPosition = new Vector2(32f, -194f); listRect.sizeDelta = new Vector2(490f, 480f);
        list.GetComponent<Image>().color = new Color(.08f, .065f, .045f, .8f);
        list.GetComponent<Mask>().showMaskGraphic = true;
        content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        content.SetParent(listRect, false); content.anchorMin = content.anchorMax = content.pivot = topLeft; content.sizeDelta = new Vector2(486f, 480f);
        scroll = list.GetComponent<ScrollRect>(); scroll.viewport = listRect; scroll.content = content;
        scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 132f; scroll.inertia = false;
        GameObject track = new GameObject("VikingCodex.ListScrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        track.transform.SetParent(root.transform, false);
        RectTransform trackRect = track.GetComponent<RectTransform>();
        trackRect.anchorMin = trackRect.anchorMax = trackRect.pivot = topLeft;
        trackRect.anchoredPosition = new Vector2(528f, -194f); trackRect.sizeDelta = new Vector2(20f, 480f);
        track.GetComponent<Image>().color = new Color(.12f, .09f, .05f, .9f);
        Image handle = new GameObject("Handle", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        handle.transform.SetParent(trackRect, false); handle.color = new Color(.72f, .51f, .23f);
        handle.rectTransform.anchorMin = Vector2.zero; handle.rectTransform.anchorMax = Vector2.one;
        handle.rectTransform.pivot = new Vector2(.5f, .5f); handle.rectTransform.sizeDelta = Vector2.zero; handle.rectTransform.anchoredPosition = Vector2.zero;
        Scrollbar scrollbar = track.GetComponent<Scrollbar>(); scrollbar.direction = Scrollbar.Direction.BottomToTop; scrollbar.handleRect = handle.rectTransform; scrollbar.targetGraphic = handle;
        scroll.verticalScrollbar = scrollbar; scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        scroll.onValueChanged.AddListener(_ => RenderRows());
        for (int i = 0; i < 14; i++)
        {
            int slot = i;
            Button rowButton = Button(content, "", 0, -i * RowHeight, 480f, 62f, () => SelectRow(slot));
            Navigation nav = rowButton.navigation; nav.mode = Navigation.Mode.None; rowButton.navigation = nav;
            rowButton.GetComponentInChildren<Text>().supportRichText = false; rowButton.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
            rowButton.GetComponentInChildren<Text>().fontSize = 16; rowButton.GetComponentInChildren<Text>().horizontalOverflow = HorizontalWrapMode.Wrap;
            RectTransform rowText = rowButton.GetComponentInChildren<Text>().rectTransform;
            rowText.offsetMin = new Vector2(46f, 0f); rowText.offsetMax = new Vector2(-12f, 0f);
            Image icon = new GameObject("Icon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            icon.transform.SetParent(rowButton.transform, false);
            RectTransform iconRect = icon.rectTransform; iconRect.anchorMax = iconRect.anchorMin = new Vector2(0f, 0.5f);
            iconRect.pivot = new Vector2(0f, 0.5f); iconRect.anchoredPosition = new Vector2(8f, 0f); iconRect.sizeDelta = new Vector2(30f, 30f);
            icon.preserveAspect = true; icon.raycastTarget = false;
            rows.Add(rowButton); icons.Add(icon);
        }
        detailIcon = new GameObject("EntryIcon", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        detailIcon.transform.SetParent(root.transform, false);
        RectTransform detailIconRect = detailIcon.rectTransform; detailIconRect.anchorMax = detailIconRect.anchorMin = detailIconRect.pivot = topLeft;
        detailIconRect.anchoredPosition = new Vector2(580f, -198f); detailIconRect.sizeDelta = new Vector2(64f, 64f); detailIcon.preserveAspect = true;
        GameObject textScroll = GUIManager.Instance.CreateScrollView(root.transform, false, true, 0, 10, GUIManager.Instance.ValheimScrollbarHandleColorBlock, new Color(.08f, .065f, .045f, .7f), 510f, 350f);
        ScrollRect textScrollRect = textScroll.GetComponentInChildren<ScrollRect>(); detailScrollRect = textScrollRect;
        textScrollRect.scrollSensitivity = 132f; textScrollRect.inertia = false;
        textScrollRect.movementType = ScrollRect.MovementType.Clamped;
        VerticalLayoutGroup detailLayout = textScrollRect.content.GetComponent<VerticalLayoutGroup>();
        if (detailLayout) detailLayout.enabled = false;
        ContentSizeFitter detailFitter = textScrollRect.content.GetComponent<ContentSizeFitter>();
        if (detailFitter) detailFitter.enabled = false;
        RectTransform textScrollRectTransform = textScroll.GetComponent<RectTransform>(); textScrollRectTransform.anchorMax = textScrollRectTransform.anchorMin = textScrollRectTransform.pivot = topLeft;
        textScrollRectTransform.anchoredPosition = new Vector2(574f, -280f);
        details = Text(textScrollRect.content, "Select an entry.", 10f, -10f, 460f, 800f);
        textScrollRect.content.sizeDelta = new Vector2(480f, 800f);
        wiki = Button(root.transform, "Open Wiki", 574f, -642, 180f, 38f, OpenWiki);
        Text(root.transform, "Base-game checklist. Unclassified entries are listed separately; biome coverage is still under review.", 32f, -686f, 1050f, 24f, 15);
    }

    private static string Option(Dropdown d)
        => d.options.Count == 0 ? "All" : d.options[d.value].text.Split(new[] { " | " }, StringSplitOptions.None)[0];
    private void UpdateOptions(Dropdown d, IEnumerable<string> options)
    {
        string old = Option(d);
        List<string> list = new[] { "All" }.Concat(options).Distinct().ToList();
        d.ClearOptions(); d.AddOptions(list); d.value = Math.Max(0, list.FindIndex(x => x.Split(new[] { " | " }, StringSplitOptions.None)[0] == old));
    }
    private void Refresh(bool resetScroll = true)
    {
        if (!root) return;
        if (!plugin.Registry.Ready) { details.text = "Loading the content registry..."; return; }
        filtering = true;
        try
        {
            List<CodexEntry> all = plugin.Registry.Entries.Values.Where(e => !e.Id.StartsWith("recipe.")).ToList();
            UpdateOptions(biome, new[] { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North", "Ocean" }.Concat(all.Select(e => e.Biome)).Distinct());
            UpdateOptions(category, plugin.Registry.Entries.Values.Select(e => e.Category).OrderBy(x => x));
            List<EntryView> allViews = plugin.Registry.Entries.Values.Where(e => !e.Id.StartsWith("recipe.")).Select(e => plugin.Tracker.View(e, Player.m_localPlayer, false)).ToList();
            List<EntryView> biomeViews = allViews.Where(e => Option(biome) == "All" || e.Biome == Option(biome)).ToList();
            progress.text = ProgressionHints.Checklist(biomeViews, Option(biome)) + $"\nKnown recipes: {biomeViews.Count(e => e.RecipeKnown)}/{biomeViews.Count(e => plugin.Registry.Entries[e.Id].Recipes.Count > 0 || e.Id.StartsWith("piece."))}";
            views = CodexQuery.Filter(allViews.Where(e => Option(category) != "Crafting recipes" || plugin.Registry.Entries[e.Id].Recipes.Count > 0), Option(biome), Option(category) == "Crafting recipes" ? "All" : Option(category), (DiscoveryFilter)state.value, search.text, plugin.Settings.HideNames.Value, sort.value == 1)
                .Where(e => plugin.Settings.Placeholders.Value || e.Discovered).ToList();
            if (state.value == 0) views = views.OrderByDescending(e => e.Discovered).ToList();
            content.sizeDelta = new Vector2(486f, Math.Max(480f, views.Count * RowHeight));
            scroll.StopMovement();
            if (resetScroll) { content.anchoredPosition = Vector2.zero; scroll.verticalNormalizedPosition = 1f; }
            else content.anchoredPosition = new Vector2(0f, Mathf.Clamp(content.anchoredPosition.y, 0f, Mathf.Max(0f, content.rect.height - 480f)));
            if (selected != null && !views.Any(v => v.Id == selected)) selected = null;
            string selectedBiome = Option(biome);
            biome.captionText.resizeTextForBestFit = true; biome.captionText.resizeTextMinSize = 11; biome.captionText.resizeTextMaxSize = 16;
            biome.captionText.horizontalOverflow = HorizontalWrapMode.Overflow; biome.captionText.text = selectedBiome;
            registryRevision = plugin.Registry.Revision; revision = plugin.Tracker.Revision; lastHide = plugin.Settings.HideNames.Value; lastPlaceholders = plugin.Settings.Placeholders.Value; RenderRows(); Detail();
        }
        finally { filtering = false; }
    }
    private int First => Math.Max(0, Math.Min(Math.Max(0, views.Count - 1), (int)(content.anchoredPosition.y / RowHeight)));
    private void RenderRows()
    {
        int first = First;
        for (int i = 0; i < rows.Count; i++)
        {
            int index = first + i; rowIndices[i] = index < views.Count ? index : -1;
            rows[i].gameObject.SetActive(index < views.Count);
            if (index >= views.Count) continue;
            EntryView v = views[index]; CodexEntry entry = plugin.Registry.Entries[v.Id];
            rows[i].GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, -index * RowHeight);
            bool hideUnknown = !v.Discovered && plugin.Settings.HideNames.Value;
            string type = entry.Id.StartsWith("recipe.") ? "Recipe" : entry.Piece ? "Building" : entry.Item ? "Item" : "Creature";
            rows[i].GetComponentInChildren<Text>().text = v.RowLabel(plugin.Settings.HideNames.Value, type, plugin.Tracker.IsNew(entry, Player.m_localPlayer));
            icons[i].sprite = entry.Icon ? entry.Icon : fallbackIcon;
            icons[i].enabled = !entry.Creature || entry.Icon;
            icons[i].color = hideUnknown ? new Color(0f, 0f, 0f, 0.85f) : Color.white;
        }
    }
    private void SelectRow(int slot)
    {
        int index = rowIndices[slot];
        if (index < 0 || index >= views.Count) return;
        selected = views[index].Id; plugin.Tracker.MarkViewed(selected); RenderRows();
        renderedDetail = "";
        detailScrollRect.StopMovement(); detailScrollRect.verticalNormalizedPosition = 1f;
        Detail();
    }

    private void MoveSelection(int direction)
    {
        if (views.Count == 0)
        {
            return;
        }

        int index = selected == null ? -1 : views.FindIndex(view => view.Id == selected);
        index = Mathf.Clamp(index + direction, 0, views.Count - 1);
        selected = views[index].Id;
        plugin.Tracker.MarkViewed(selected);
        RenderRows();
        renderedDetail = "";
        float top = content.anchoredPosition.y;
        float itemTop = index * RowHeight;
        if (itemTop < top)
        {
            top = itemTop;
        }
        else if (itemTop + RowHeight > top + 480f)
        {
            top = itemTop + RowHeight - 480f;
        }

        content.anchoredPosition = new Vector2(0f, Mathf.Clamp(
            top, 0f, Mathf.Max(0f, content.rect.height - 480f)));
        RenderRows();
        Detail();
    }

    private void Detail()
    {
        if (!details) return;
        detailIcon.enabled = false;
        wiki.gameObject.SetActive(false);
        if (selected == null || !plugin.Registry.Entries.TryGetValue(selected, out CodexEntry entry))
        { details.text = views.Count == 0 ? "No entries match these filters." : "Select an entry to review your knowledge."; FitDetails(); return; }
        EntryView view = plugin.Tracker.View(entry, Player.m_localPlayer, true);
        if (!view.Discovered && plugin.Settings.HideNames.Value)
        {
            detailIcon.sprite = entry.Icon ? entry.Icon : fallbackIcon;
            detailIcon.enabled = !entry.Creature || entry.Icon;
            detailIcon.color = new Color(0f, 0f, 0f, 0.85f);
            string locked = entry.Creature ? "Encounter this creature to reveal its entry." : entry.Piece ? "Learn its building recipe or build it to reveal its entry." : "Collect this item or learn its recipe to reveal its entry.";
            string[] clues = (!entry.Piece ? entry.Recipes.SelectMany(r => r.m_resources ?? Array.Empty<Piece.Requirement>()) : entry.Piece.m_resources ?? Array.Empty<Piece.Requirement>())
                .Where(r => r?.m_resItem && Player.m_localPlayer.IsMaterialKnown(r.m_resItem.m_itemData.m_shared.m_name))
                .Select(r => Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name)).Distinct().Take(3).ToArray();
            string materials = clues.Length == 0 ? "" : "\n\nClues from materials you know\n" + string.Join(", ", clues);
            details.text = "Undiscovered\n" + entry.Biome + " · " + entry.Category + "\n\nDiscovery clue\n" + view.Hint + materials + "\n\n" + locked;
            FitDetails(); return;
        }
        detailIcon.sprite = entry.Icon ? entry.Icon : fallbackIcon;
        detailIcon.enabled = !entry.Creature || entry.Icon;
        detailIcon.color = Color.white;
        string mastery = plugin.Tracker.Known(entry, Player.m_localPlayer) ? "Discovered" : "Item not collected";
        if (entry.Recipe || entry.Piece) mastery += view.RecipeKnown ? (view.Craftable ? " · Available to craft" : " · Recipe known; requirements not met") : " · Recipe not known";
        string text = $"{view.Name}\n{entry.Biome} · {entry.Category}\n\n{mastery}\n\n{Localization.instance.Localize(entry.Description)}";
        foreach (Recipe recipe in entry.Recipes.Where(r => r && r.m_item && (!plugin.Settings.HideNames.Value || Player.m_localPlayer.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name))))
        {
            text += "\n\nCrafting requirements";
            if (view.RecipeKnown && !Player.m_localPlayer.RequiredCraftingStation(recipe, 1, false)) text += "\nMissing required station or station level (must be in range).";
            if (recipe.m_craftingStation) text += "\nStation: " + Localization.instance.Localize(recipe.m_craftingStation.m_name) + " (level " + recipe.m_minStationLevel + ")";
            foreach (var requirement in recipe.m_resources.Where(r => r.m_resItem))
            {
                bool known = Player.m_localPlayer.IsMaterialKnown(requirement.m_resItem.m_itemData.m_shared.m_name);
                text += "\n" + (known || !plugin.Settings.HideNames.Value ? Localization.instance.Localize(requirement.m_resItem.m_itemData.m_shared.m_name) + " × " + requirement.m_amount : "???");
            }
        }
        if (entry.Piece)
        {
            if (view.RecipeKnown || !plugin.Settings.HideNames.Value)
            {
                text += "\n\nBuilding requirements";
                if (view.RecipeKnown && !Player.m_localPlayer.HaveRequirements(entry.Piece, Player.RequirementMode.CanBuild)) text += "\nCannot build here: check resources, station range, and placement requirements.";
                if (entry.Piece.m_craftingStation) text += "\nStation: " + Localization.instance.Localize(entry.Piece.m_craftingStation.m_name);
                foreach (var requirement in entry.Piece.m_resources.Where(r => r?.m_resItem))
                {
                    bool known = Player.m_localPlayer.IsMaterialKnown(requirement.m_resItem.m_itemData.m_shared.m_name);
                    text += "\n" + (known || !plugin.Settings.HideNames.Value ? Localization.instance.Localize(requirement.m_resItem.m_itemData.m_shared.m_name) + " × " + requirement.m_amount : "???");
                }
            }
        }
        EntryView[] related = plugin.Registry.RelatedTo(entry).Select(r => plugin.Tracker.View(r, Player.m_localPlayer, false)).Where(r => r.Discovered).Take(20).ToArray();
        if (related.Length != 0)
            text += "\n\nUsed in known recipes\n" + string.Join("\n", related.Select(r => r.Name));
        wiki.gameObject.SetActive(view.Discovered && plugin.Settings.Wiki.Value && !string.IsNullOrEmpty(entry.Wiki));
        if (renderedDetail == text) return; renderedDetail = text;
        details.text = text;
        FitDetails(); wiki.gameObject.SetActive(view.Discovered && plugin.Settings.Wiki.Value && !string.IsNullOrEmpty(entry.Wiki));
    }
    private void FitDetails()
    {
        float height = Mathf.Max(detailScrollRect.viewport.rect.height, details.preferredHeight + 30f);
        details.rectTransform.sizeDelta = new Vector2(460f, height);
        detailScrollRect.content.sizeDelta = new Vector2(480f, height);
    }
    private void OpenWiki()
    {
        if (!plugin.Settings.Wiki.Value || selected == null || !plugin.Registry.Entries.TryGetValue(selected, out CodexEntry entry)
            || !plugin.Tracker.View(entry, Player.m_localPlayer, false).Discovered || string.IsNullOrEmpty(entry.Wiki)) return;
        Application.OpenURL("https://valheim.fandom.com/wiki/" + Uri.EscapeDataString(entry.Wiki));
    }
    private void Clear()
    {
        filtering = true;
        search.text = ""; biome.value = category.value = state.value = sort.value = 0;
        filtering = false;
        Refresh();
    }

    internal void RecoverFromError()
    {
        Close();
    }

    public void Dispose()
    {
        if (opened) Close();
        if (root) UnityEngine.Object.Destroy(root);
        if (menuButton) UnityEngine.Object.Destroy(menuButton);
        if (fallbackIcon) UnityEngine.Object.Destroy(fallbackIcon);
        if (fallbackTexture) UnityEngine.Object.Destroy(fallbackTexture);
    }
}
