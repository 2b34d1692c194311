/*
 * Builds and drives a catalogue window that lists registry entries, filters and sorts them, and
 * shows details for the selected one. Tick runs every frame: it keeps an inventory button and a
 * shortcut key wired to Toggle, handles arrow keys and Escape, scales the window, and calls
 * Refresh when the registry, the tracker or the naming settings change. Refresh rebuilds the
 * filter options and the filtered view list, then calls RenderRows and Detail. The list is
 * virtualized: fourteen reusable row buttons are moved to the positions of whichever views are in
 * the scroll window, and rowIndices maps each button back to its view. Detail rebuilds the
 * right-hand text from the selected id, and it also runs on a one-second timer so that
 * craftability stays current.
 */
namespace VikingCodex.Codex.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using global::VikingCodex.Core;

internal sealed class CodexPanel : IDisposable {
    private readonly Plugin plugin;
    private GameObject root;
    private GameObject menuButton;
    private InventoryGui inventory;
    private Text progress, details, title;
    private Image detailIcon;
    private Texture2D fallbackTexture;
    private Sprite fallbackIcon;
    private Button wiki;
    private Dropdown biome, category, state, sort;
    private InputField search;
    private ScrollRect scroll, detailScrollRect;
    private RectTransform content;
    private readonly List<Button> rows = new();
    private readonly List<Image> icons = new();
    /// <summary>
    /// Maps each of the fourteen row slots to an index in views, with -1 marking an empty slot that
    /// SelectRow ignores.
    /// </summary>
    private readonly int[] rowIndices = Enumerable.Repeat(-1, 14).ToArray();
    private string selected, renderedDetail = string.Empty;
    /// <summary>
    /// lastHide and lastPlaceholders hold the setting values used by the last Refresh, so Tick can
    /// tell when a toggled setting needs a rebuild.
    /// </summary>
    private bool filtering, opened, lastHide = true, lastPlaceholders = true;
    private float detailAt, nextRefresh;
    private const int RowHeight = 64;
    /// <summary>
    /// Index of the first view in the scroll window, from the content offset. An offset of 200
    /// gives 200 / 64 = 3. The result is clamped to the range 0 to views.Count - 1, and it is 0
    /// when views is empty.
    /// </summary>
    private int First => Math.Max(0, Math.Min(Math.Max(0, views.Count - 1), (int)(content.anchoredPosition.y / RowHeight)));
    private List<EntryView> views = new();
    /// <summary>
    /// These start at -1 so that they can't match a live revision until Refresh has recorded one.
    /// </summary>
    private int revision = -1, registryRevision = -1;
    private readonly Vector2 topLeft = new(0, 1);

    internal CodexPanel(Plugin p) => plugin = p;

    /// <summary>
    /// Per-frame driver. It returns early when there is no local player or the Codex setting is
    /// off. In that case it closes the window and hides the button, so input is never left blocked.
    /// </summary>
    internal void Tick() {
        // The panel object can be destroyed under an open window. Close then releases the input
        // block that Toggle took.
        if (opened && !root) Close();
        if (!Player.m_localPlayer || !plugin.Settings.Codex.Value) {
            if (opened) Close();
            if (menuButton) menuButton.SetActive(false);
            return;
        }

        // A different InventoryGui instance means the old button went with the old inventory, so a
        // fresh button is built under the new one. The stale button is destroyed so two can't
        // exist.
        if (InventoryGui.instance && inventory != InventoryGui.instance) {
            inventory = InventoryGui.instance;
            if (menuButton) UnityEngine.Object.Destroy(menuButton);
            menuButton = GUIManager.Instance.CreateButton("Codex", inventory.transform, new(1, 0), new(1, 0), plugin.Settings.InventoryButtonOffset.Value, 160, 38);
            menuButton.name = "VikingCodex.Open";
            menuButton.GetComponent<Button>().onClick.AddListener(Toggle);
        }
        if (menuButton) {
            menuButton.SetActive(plugin.Settings.InventoryButton.Value && InventoryGui.IsVisible());
            // The offset is reapplied every frame so that a changed setting moves the button
            // without a rebuild.
            menuButton.GetComponent<RectTransform>().anchoredPosition = plugin.Settings.InventoryButtonOffset.Value;
        }
        // The shortcut is ignored while chat has focus, so typing its key in chat doesn't open or
        // close the window.
        if (plugin.Settings.Shortcut.Value.IsDown() && (!Chat.instance || !Chat.instance.HasFocus()))
            Toggle();

        // Runs whether or not the window is open, once the registry is ready.
        if (plugin.Registry.Ready) plugin.Tracker.SeedHighlights(plugin.Registry.Entries.Values, Player.m_localPlayer);
        if (!root || !root.activeSelf) return;
        if (Input.GetKeyDown(KeyCode.Escape)) { Close(); return; }
        // Arrow keys move the list selection only when neither the search box nor any part of a
        // dropdown is focused. Otherwise those controls get the keys.
        if (!search.isFocused) {
            var focused = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
            var dropdownFocused = focused && focused.GetComponentInParent<Dropdown>();
            if (!dropdownFocused && Input.GetKeyDown(KeyCode.DownArrow)) MoveSelection(1);
            else if (!dropdownFocused && Input.GetKeyDown(KeyCode.UpArrow)) MoveSelection(-1);
        }
        var parent = root.transform.parent as RectTransform;
        // Scales the 1120×720 window down to fit its parent but never above 1. A parent of 912×600
        // gives min(0.8, 0.8) = 0.8.
        if (parent) root.transform.localScale = Vector3.one * Mathf.Min(1f, Mathf.Min(parent.rect.width / 1140f, parent.rect.height / 750f));
        // Refreshes at most every 0.15 seconds, and only when a revision or a naming setting
        // differs from what the last Refresh recorded. Passing false keeps the scroll position.
        if (Time.unscaledTime >= nextRefresh && ((registryRevision != plugin.Registry.Revision || revision != plugin.Tracker.Revision) || lastHide != plugin.Settings.HideNames.Value || lastPlaceholders != plugin.Settings.Placeholders.Value)) {
            nextRefresh = Time.unscaledTime + .15f;
            Refresh(false);
        }
        // Redraws the details once a second, so craftable and buildable status follows changes in
        // the player's inventory.
        if (Time.unscaledTime >= detailAt) { detailAt = Time.unscaledTime + 1; Detail(); }
    }

    private void Toggle() {
        // A UI failure must not leave the player unable to reopen the menu.
        if (!plugin.Settings.Codex.Value || !Player.m_localPlayer || !GUIManager.CustomGUIFront) return;
        // The window is built lazily on first open. rows and icons are emptied first so a retry
        // after a failed build doesn't keep slots from the broken one.
        if (!root) {
            try { rows.Clear(); icons.Clear(); Create(); }
            catch (Exception ex) { Close(); if (root) UnityEngine.Object.Destroy(root); root = null; Plugin.Warn("Codex interface creation failed", ex); return; }
        }
        if (root.activeSelf) { Close(); return; }
        // BlockInput(true) is paired with the BlockInput(false) in Close through the opened flag.
        root.SetActive(true); opened = true; GUIManager.BlockInput(true);
        // A fresh open resets the list scroll to the top.
        Refresh(true);
        search.Select();
    }

    private void Close() {
        if (root) root.SetActive(false);
        // Input is unblocked only if this window blocked it, so repeated Close calls don't release
        // a block twice.
        if (opened) GUIManager.BlockInput(false);
        opened = false;
    }

    /// <summary>
    /// Creates a label anchored and pivoted at its parent's top-left corner. x and y are offsets
    /// from that corner, so y is negative going down. Rich text is off so that markup characters in
    /// names are shown as typed.
    /// </summary>
    private Text Text(Transform parent, string value, float x, float y, float w, float h, int size = 18) {
        var obj = GUIManager.Instance.CreateText(value, parent, topLeft, topLeft, new(x, y), GUIManager.Instance.AveriaSerif, size, new(.94f, .88f, .73f), false, Color.black, w, h, false);
        obj.GetComponent<RectTransform>().pivot = topLeft;
        var text = obj.GetComponent<Text>();
        text.alignment = TextAnchor.UpperLeft;
        text.supportRichText = false;
        return text;
    }

    private Button Button(Transform parent, string label, float x, float y, float w, float h, Action action) {
        var obj = GUIManager.Instance.CreateButton(label, parent, topLeft, topLeft, new(x, y), w, h);
        obj.GetComponent<RectTransform>().pivot = topLeft;
        var button = obj.GetComponent<Button>();
        // The lambda wraps the Action so any Action can be used as a click handler.
        button.onClick.AddListener(() => action());
        return button;
    }

    /// <summary>
    /// Builds a 36-high dropdown at a top-left offset and fills it with the given options. Its
    /// change handler is skipped while filtering is set, so option rebuilds inside Refresh don't
    /// start another Refresh.
    /// </summary>
    private Dropdown Drop(Transform parent, float x, float y, float w, IEnumerable<string> options) {
        var obj = GUIManager.Instance.CreateDropDown(parent, topLeft, topLeft, new(x, y), 16, w, 36);
        obj.GetComponent<RectTransform>().pivot = topLeft;
        var d = obj.GetComponent<Dropdown>();
        d.ClearOptions(); d.AddOptions(options.ToList());
        d.onValueChanged.AddListener(_ => { if (!filtering) Refresh(true); });
        return d;
    }

    /// <summary>
    /// Builds the whole widget tree once per root. It must run before Refresh, RenderRows or Detail
    /// touch the fields it assigns.
    /// </summary>
    private void Create() {
        fallbackTexture = new(32, 32, TextureFormat.RGBA32, false);
        var pixels = new Color[32 * 32];
        // Paints a white block on a transparent 32×32 texture: columns 7 to 24 and rows 4 to 27,
        // except where x ≥ 21 and y ≥ 24. It is used as the icon for entries that have none.
        for (var y = 4; y < 28; y++) for (var x = 7; x < 25; x++) if (x < 21 || y < 24) pixels[y * 32 + x] = Color.white;
        fallbackTexture.SetPixels(pixels); fallbackTexture.Apply();
        fallbackIcon = Sprite.Create(fallbackTexture, new(0, 0, 32, 32), new(.5f, .5f));
        root = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, new(.5f, .5f), new(.5f, .5f), Vector2.zero, 1120, 720, false);
        root.name = "VikingCodex.Panel"; root.SetActive(false);
        title = Text(root.transform, "Viking Codex", 32, -24, 600, 44, 32);
        Button(root.transform, "Close", 980, -24, 104, 38, Close);
        search = GUIManager.Instance.CreateInputField(root.transform, topLeft, topLeft, new(32, -84), InputField.ContentType.Standard, "Search names or discovery clues…", 18, 410, 38).GetComponent<InputField>();
        search.GetComponent<RectTransform>().pivot = topLeft; search.characterLimit = 100;
        search.onValueChanged.AddListener(_ => { if (!filtering) Refresh(true); });
        Text(root.transform, "Biome", 460, -62, 190, 22, 14);
        Text(root.transform, "Category", 668, -62, 220, 22, 14);
        biome = Drop(root.transform, 460, -84, 190, new[] { "All" });
        category = Drop(root.transform, 668, -84, 220, new[] { "All" });
        Button(root.transform, "Clear filters", 908, -84, 176, 38, Clear);
        state = Drop(root.transform, 32, -138, 210, new[] { "All", "Discovered", "Undiscovered" });
        sort = Drop(root.transform, 260, -138, 220, new[] { "Progression order", "Alphabetical" });
        progress = Text(root.transform, "", 500, -140, 584, 44, 17);

        // The list is a hand-built ScrollRect whose Mask clips the 490×480 viewport, with Content
        // as the scrolled child.
        var listObject = new GameObject("VikingCodex.List", typeof(RectTransform), typeof(Image), typeof(Mask), typeof(ScrollRect));
        listObject.transform.SetParent(root.transform, false);
        var list = listObject.GetComponent<RectTransform>();
        list.pivot = topLeft;
        list.anchorMin = list.anchorMax = topLeft;
        list.anchoredPosition = new(32, -194); list.sizeDelta = new(490, 480);
        listObject.GetComponent<Image>().color = new(.08f, .065f, .045f, .8f);
        listObject.GetComponent<Mask>().showMaskGraphic = true;
        content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        content.SetParent(list, false);
        // Content starts one viewport high. Refresh later sets its height to the number of views
        // times RowHeight.
        content.pivot = topLeft; content.anchorMin = content.anchorMax = topLeft; content.sizeDelta = new(486, 480);

        scroll = listObject.GetComponent<ScrollRect>();
        scroll.viewport = list; scroll.content = content;
        scroll.horizontal = false; scroll.vertical = true; scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 132;
        // Inertia is off, so the content stops where the wheel or bar leaves it and the rows
        // rendered by RenderRows line up with First.
        scroll.inertia = false;
        var barObject = new GameObject("VikingCodex.ListScrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        barObject.transform.SetParent(root.transform, false);
        var bar = barObject.GetComponent<RectTransform>();
        bar.pivot = topLeft; bar.anchorMin = bar.anchorMax = topLeft;
        bar.anchoredPosition = new(528, -194); bar.sizeDelta = new(20, 480);
        barObject.GetComponent<Image>().color = new(.12f, .09f, .05f, .9f);
        var handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image));
        var handle = handleObject.GetComponent<Image>(); handle.transform.SetParent(bar, false);
        handle.color = new(.72f, .51f, .23f);
        handle.rectTransform.anchorMin = Vector2.zero;
        handle.rectTransform.anchorMax = Vector2.one;
        handle.rectTransform.pivot = new(.5f, .5f);
        handle.rectTransform.sizeDelta = Vector2.zero;
        handle.rectTransform.anchoredPosition = Vector2.zero;
        var scrollbar = barObject.GetComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.handleRect = handle.rectTransform;
        scrollbar.targetGraphic = handle;
        scroll.verticalScrollbar = scrollbar;
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        // Any scroll change re-renders the rows, because the fourteen buttons must be moved to
        // whichever views are now in the window.
        scroll.onValueChanged.AddListener(_ => RenderRows());
        // Fourteen slots cover the 480-pixel viewport, which shows 7.5 rows of 64, with rows to
        // spare during scrolling.
        for (var i = 0; i < 14; i++) {
            // slot is copied so each click handler captures its own slot number rather than the
            // loop variable.
            var slot = i;
            var row = Button(content, "", 0, -i * RowHeight, 480, 62, () => SelectRow(slot));
            // Unity navigation is turned off so arrow keys reach MoveSelection instead of moving
            // button focus.
            var nav = row.navigation; nav.mode = Navigation.Mode.None; row.navigation = nav;
            // Match native list rows: labels and a marker belong inside the row corners.
            row.GetComponentInChildren<Text>().supportRichText = false;
            row.GetComponentInChildren<Text>().alignment = TextAnchor.MiddleLeft;
            row.GetComponentInChildren<Text>().fontSize = 16;
            row.GetComponentInChildren<Text>().horizontalOverflow = HorizontalWrapMode.Wrap;
            var label = row.GetComponentInChildren<Text>().rectTransform;
            // The 46-pixel left inset clears the 30-wide icon placed 8 pixels from the row edge.
            label.offsetMin = new(46, 0); label.offsetMax = new(-12, 0);
            var iconObject = new GameObject("Icon", typeof(RectTransform), typeof(Image));
            var icon = iconObject.GetComponent<Image>(); icon.transform.SetParent(row.transform, false);
            var iconRect = icon.rectTransform;
            iconRect.anchorMin = iconRect.anchorMax = new(0, .5f);
            iconRect.pivot = new(0, .5f);
            iconRect.anchoredPosition = new(8, 0); iconRect.sizeDelta = new(30, 30);
            // The icon doesn't take raycasts, so clicks on it fall through to the row button.
            icon.preserveAspect = true; icon.raycastTarget = false;
            rows.Add(row); icons.Add(icon);
        }

        var entryIconObject = new GameObject("EntryIcon", typeof(RectTransform), typeof(Image));
        detailIcon = entryIconObject.GetComponent<Image>(); detailIcon.transform.SetParent(root.transform, false);
        var entryIconRect = detailIcon.rectTransform;
        entryIconRect.pivot = topLeft; entryIconRect.anchorMin = entryIconRect.anchorMax = topLeft;
        entryIconRect.anchoredPosition = new(580, -198); entryIconRect.sizeDelta = new(64, 64); detailIcon.preserveAspect = true;
        // Give the native-patterned scroller contiguous space above navigation.
        var detailHolder = Jotunn.Managers.GUIManager.Instance.CreateScrollView(
            root.transform,
            false,
            true,
            0f,
            10f,
            Jotunn.Managers.GUIManager.Instance.ValheimScrollbarHandleColorBlock,
            new Color(.08f, .065f, .045f, .7f),
            510,
            350
        );
        detailScrollRect = detailHolder.GetComponentInChildren<ScrollRect>();
        detailScrollRect.scrollSensitivity = 132;
        detailScrollRect.inertia = false;
        detailScrollRect.movementType = ScrollRect.MovementType.Clamped;
        // The scroll view's layout group and size fitter are disabled so that the sizes FitDetails
        // sets by hand are not overwritten.
        var verticalLayout = detailScrollRect.content.GetComponent<UnityEngine.UI.VerticalLayoutGroup>();
        if (verticalLayout) verticalLayout.enabled = false;
        var contentFitter = detailScrollRect.content.GetComponent<UnityEngine.UI.ContentSizeFitter>();
        if (contentFitter) contentFitter.enabled = false;
        var detailRect = detailHolder.GetComponent<RectTransform>();
        detailRect.pivot = topLeft; detailRect.anchorMin = detailRect.anchorMax = topLeft;
        detailRect.anchoredPosition = new(574, -280);
        details = Text(detailScrollRect.content, "Select an entry.", 10, -10, 460, 800);
        // A starting content size. FitDetails replaces it whenever the detail text changes.
        detailScrollRect.content.sizeDelta = new(480, 800);
        wiki = Button(root.transform, "Open Wiki", 574, -642, 180, 38, OpenWiki);
        Text(root.transform, "Base-game checklist. Unclassified entries are listed separately; biome coverage is still under review.", 32, -686, 1050, 24, 15);
    }

    /// <summary>
    /// Returns the dropdown's selected label up to the first " | ", so "Swamp | 12" reads as
    /// "Swamp". A dropdown with no options reads as "All".
    /// </summary>
    private static string Option(Dropdown d) => d.options.Count == 0 ? "All" : d.options[d.value].text.Split(" | ")[0];

    /// <summary>
    /// Rebuilds the options behind a leading "All", with duplicates removed. It then reselects the
    /// option whose label matches the old selection up to the first " | ". If none matches,
    /// FindIndex returns -1 and the Math.Max clamp falls back to index 0, "All".
    /// </summary>
    private void UpdateOptions(Dropdown d, IEnumerable<string> options) {
        var old = Option(d);
        var list = new[] { "All" }.Concat(options).Distinct().ToList();
        d.ClearOptions(); d.AddOptions(list);
        d.value = Math.Max(0, list.FindIndex(x => x.Split(" | ")[0] == old));
    }

    /// <summary>
    /// Rebuilds the filter options, the progress text and the filtered view list. filtering is set
    /// for the whole call, so dropdown and search changes made here don't re-enter. The finally
    /// block clears it even if a step throws.
    /// </summary>
    private void Refresh(bool resetScroll = true) {
        if (!root) return;
        if (!plugin.Registry.Ready) { details.text = "Loading the content registry..."; return; }
        filtering = true;
        try {
            // Entries with an id starting with "recipe." are left out of the list and the progress
            // counts.
            var all = plugin.Registry.Entries.Values.Where(e => !e.Id.StartsWith("recipe.")).ToList();
            // The fixed biome names come first in this order. Biomes that appear only on entries
            // are added after them, and Distinct drops names that appear in both.
            UpdateOptions(biome, new[] { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands", "Deep North", "Ocean" }.Concat(all.Select(e => e.Biome)));
            UpdateOptions(category, plugin.Registry.Entries.Values.Select(e => e.Category).OrderBy(x => x));
            var entriesByView = all.Select(e => plugin.Tracker.View(e, Player.m_localPlayer, false)).ToList();
            // Completion should not change when the row category filter does.
            var biomeEntries = entriesByView.Where(e => Option(biome) == "All" || e.Biome == Option(biome)).ToList();
            // The recipe count's denominator is the biome's entries that have recipes or whose id
            // starts with "piece.".
            progress.text = ProgressionHints.Checklist(biomeEntries, Option(biome))
                + $"\nKnown recipes: {biomeEntries.Count(e => e.RecipeKnown)}/{biomeEntries.Count(e => plugin.Registry.Entries[e.Id].Recipes.Count > 0 || e.Id.StartsWith("piece."))}";
            // "Crafting recipes" is not a real category for the filter. It keeps only entries with
            // recipes and passes "All" as the category. The state index is cast straight to
            // DiscoveryFilter, so the state options must keep the enum's order. Sort index 1 means
            // alphabetical.
            views = CodexQuery.Filter(entriesByView.Where(e => Option(category) != "Crafting recipes" || plugin.Registry.Entries[e.Id].Recipes.Count > 0), Option(biome), Option(category) == "Crafting recipes" ? "All" : Option(category), (DiscoveryFilter)state.value, search.text, plugin.Settings.HideNames.Value, sort.value == 1)
                .Where(e => plugin.Settings.Placeholders.Value || e.Discovered).ToList();
            // With no discovery filter, discovered entries are moved to the top. LINQ ordering is
            // stable, so each group keeps the order the filter produced.
            if (state.value == 0) views = views.OrderByDescending(e => e.Discovered).ToList();
            // Content height is at least the viewport. For example, 20 views give 20 × 64 = 1280.
            content.sizeDelta = new(486, Math.Max(480, views.Count * RowHeight));
            scroll.StopMovement();
            if (resetScroll) { content.anchoredPosition = Vector2.zero; scroll.verticalNormalizedPosition = 1; }
            else content.anchoredPosition = new(0, Mathf.Clamp(content.anchoredPosition.y, 0, Mathf.Max(0, content.rect.height - 480)));
            // A selection that the new filters exclude is dropped, so Detail falls back to its
            // prompt text.
            if (selected != null && views.All(v => v.Id != selected)) selected = null;
            var selectedBiome = Option(biome);
            biome.captionText.resizeTextForBestFit = true;
            biome.captionText.resizeTextMinSize = 11;
            biome.captionText.resizeTextMaxSize = 16;
            biome.captionText.horizontalOverflow = HorizontalWrapMode.Overflow;
            biome.captionText.text = selectedBiome;
            // Records the revisions and settings just applied, so Tick stops seeing a change until
            // one happens.
            registryRevision = plugin.Registry.Revision; revision = plugin.Tracker.Revision;
            lastHide = plugin.Settings.HideNames.Value; lastPlaceholders = plugin.Settings.Placeholders.Value;
            RenderRows(); Detail();
        } finally { filtering = false; }
    }

    /// <summary>
    /// Fills each slot with the view at First plus the slot number, placed at that view's absolute
    /// position in the content. With First at 3, slot 0 shows view 3 at y = -192. Slots past the
    /// end are hidden and marked -1.
    /// </summary>
    private void RenderRows() {
        var first = First;
        for (var i = 0; i < rows.Count; i++) {
            var index = first + i;
            rowIndices[i] = index < views.Count ? index : -1;
            rows[i].gameObject.SetActive(index < views.Count);
            if (index >= views.Count) continue;
            var view = views[index];
            var entry = plugin.Registry.Entries[view.Id];
            rows[i].GetComponent<RectTransform>().anchoredPosition = new(0, -index * RowHeight);
            var redacted = !view.Discovered && plugin.Settings.HideNames.Value;
            // The group is chosen in this order: a "recipe." id, then a piece, then an item.
            // Anything else is labelled a creature.
            var group = entry.Id.StartsWith("recipe.") ? "Recipe" : entry.Piece ? "Building" : entry.Item ? "Item" : "Creature";
            rows[i].GetComponentInChildren<Text>().text = view.RowLabel(plugin.Settings.HideNames.Value, group, plugin.Tracker.IsNew(entry, Player.m_localPlayer));
            icons[i].sprite = entry.Icon ? entry.Icon : fallbackIcon;
            // Creatures without their own icon show no icon. Other entries fall back to the
            // generated icon.
            icons[i].enabled = !entry.Creature || entry.Icon;
            // Undiscovered entries with hidden names show a dark silhouette of the icon.
            icons[i].color = redacted ? new(0, 0, 0, .85f) : Color.white;
        }
    }

    /// <summary>
    /// Resolves a clicked slot through rowIndices as filled by the last RenderRows. A slot marked
    /// -1 does nothing.
    /// </summary>
    private void SelectRow(int slot) {
        var index = rowIndices[slot];
        if (index < 0 || index >= views.Count) return;
        selected = views[index].Id; plugin.Tracker.MarkViewed(selected); RenderRows();
        // Clearing renderedDetail makes Detail rewrite and resize the text. The detail scroll is
        // sent back to the top for the new entry.
        renderedDetail = string.Empty;
        detailScrollRect.StopMovement();
        detailScrollRect.verticalNormalizedPosition = 1;
        Detail();
    }

    /// <summary>
    /// Moves the selection by direction within views. With nothing selected the index starts at -1,
    /// so both Down and Up land on the first view after clamping.
    /// </summary>
    private void MoveSelection(int direction) {
        if (views.Count == 0) return;
        var index = selected == null ? -1 : views.FindIndex(e => e.Id == selected);
        index = Mathf.Clamp(index + direction, 0, views.Count - 1);
        selected = views[index].Id; plugin.Tracker.MarkViewed(selected); RenderRows();
        renderedDetail = string.Empty;
        // Keep keyboard selection reachable in the custom list.
        var top = content.anchoredPosition.y;
        // Scrolls just enough to bring the selected row into view. At offset 0, row 8 has its top
        // at 512, and 512 + 64 exceeds 0 + 480, so the offset becomes 96.
        var rowTop = index * RowHeight;
        if (rowTop < top) top = rowTop;
        else if (rowTop + RowHeight > top + 480) top = rowTop + RowHeight - 480;
        content.anchoredPosition = new(0, Mathf.Clamp(top, 0, Mathf.Max(0, content.rect.height - 480)));
        // Renders again so the slots match the new scroll offset.
        RenderRows();
        Detail();
    }

    /// <summary>
    /// Builds the detail text for the selected id. It runs on selection, on Refresh and every
    /// second from Tick. The icon and wiki button are hidden first, and each branch below turns
    /// them back on as needed.
    /// </summary>
    private void Detail() {
        if (!details) return;
        detailIcon.enabled = false;
        wiki.gameObject.SetActive(false);
        if (selected == null || !plugin.Registry.Entries.TryGetValue(selected, out var entry)) { details.text = views.Count == 0 ? "No entries match these filters." : "Select an entry to review your knowledge."; FitDetails(); return; }
        var view = plugin.Tracker.View(entry, Player.m_localPlayer, true);
        // Undiscovered entries with hidden names show only the biome, the category, the tracker's
        // hint and up to three known-material clues. The name and details stay hidden.
        if (!view.Discovered && plugin.Settings.HideNames.Value) {
            detailIcon.sprite = entry.Icon ? entry.Icon : fallbackIcon;
            detailIcon.enabled = !entry.Creature || entry.Icon;
            detailIcon.color = new(0, 0, 0, .85f);
            var kind = entry.Creature ? "Encounter this creature to reveal its entry." : entry.Piece ? "Learn its building recipe or build it to reveal its entry." : "Collect this item or learn its recipe to reveal its entry.";
            // Buildings take their clues from the piece's resources. Other entries use the
            // resources of all their recipes, with null lists read as empty.
            var clueRequirements = entry.Piece == null ? entry.Recipes.SelectMany(r => r.m_resources ?? System.Array.Empty<Piece.Requirement>()).ToArray() : entry.Piece.m_resources;
            clueRequirements ??= System.Array.Empty<Piece.Requirement>();
            // Only materials the player already knows are named, as localized names. Duplicates
            // are removed and at most three are shown.
            var clues = clueRequirements.Where(r => r?.m_resItem && Player.m_localPlayer.IsMaterialKnown(r.m_resItem.m_itemData.m_shared.m_name)).Select(r => Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name)).Distinct().Take(3).ToArray();
            var clueBlock = clues.Length == 0 ? "" : "\n\nClues from materials you know\n" + string.Join(", ", clues);
            details.text = $"Undiscovered\n{entry.Biome} · {entry.Category}\n\nDiscovery clue\n{view.Hint}{clueBlock}\n\n" + kind;
            // Clearing renderedDetail makes the full text be written again once it is shown.
            renderedDetail = string.Empty; FitDetails();
            return;
        }
        detailIcon.sprite = entry.Icon ? entry.Icon : fallbackIcon;
        detailIcon.enabled = !entry.Creature || entry.Icon;
        detailIcon.color = Color.white;
        var status = plugin.Tracker.Known(entry, Player.m_localPlayer) ? "Discovered" : "Item not collected";
        // Recipe status applies only to entries with a recipe or a piece. It reports whether the
        // recipe is unknown, known and craftable, or known with requirements not met.
        if (entry.Recipe || entry.Piece) status += !view.RecipeKnown ? " · Recipe not known" : view.Craftable ? " · Available to craft" : " · Recipe known; requirements not met";
        var text = $"{view.Name}\nProgression group: {entry.Biome} · {entry.Category}\n\n{status}\n\n" + NativeDetails.Item(entry);
        // Both reference sections receive only the entries the player has discovered.
        text += NativeReference.Details(entry, plugin.Registry.Entries.Values.Where(e => plugin.Tracker.View(e, Player.m_localPlayer, false).Discovered));
        text += NativeDetails.Creature(entry, plugin.Registry.Entries.Values.Where(e => plugin.Tracker.View(e, Player.m_localPlayer, false).Discovered));
        // With hidden names on, only recipes the player already knows are listed.
        foreach (var recipe in entry.Recipes.Where(r => r && r.m_item && (!plugin.Settings.HideNames.Value || Player.m_localPlayer.IsRecipeKnown(r.m_item.m_itemData.m_shared.m_name))))
            text += NativeDetails.Recipe(recipe, Player.m_localPlayer, plugin.Settings.HideNames.Value);
        // Building requirements are shown once the recipe is known, or always when names are not
        // hidden.
        if (entry.Piece && (view.RecipeKnown || !plugin.Settings.HideNames.Value)) {
            text += "\n\nBuilding requirements";
            if (view.RecipeKnown && !Player.m_localPlayer.HaveRequirements(entry.Piece, Player.RequirementMode.CanBuild)) text += "\nCannot build here: check resources, station range, and placement requirements.";
            if (entry.Piece.m_craftingStation) text += "\nStation: " + Localization.instance.Localize(entry.Piece.m_craftingStation.m_name);
            foreach (var resource in entry.Piece.m_resources.Where(r => r?.m_resItem)) {
                var known = Player.m_localPlayer.IsMaterialKnown(resource.m_resItem.m_itemData.m_shared.m_name);
                // GetAmount(1) gives the amount for level 1. Materials the player doesn't know
                // show as "???" when names are hidden.
                text += "\n" + (known || !plugin.Settings.HideNames.Value ? Localization.instance.Localize(resource.m_resItem.m_itemData.m_shared.m_name) + " × " + resource.GetAmount(1) : "???");
            }
        }
        // Lists up to 20 discovered entries that the registry relates to this one.
        var related = plugin.Registry.RelatedTo(entry).Select(r => plugin.Tracker.View(r, Player.m_localPlayer, false)).Where(r => r.Discovered).Take(20).ToArray();
        if (related.Length > 0) text += "\n\nUsed in known recipes\n" + string.Join("\n", related.Select(r => r.Name));
        wiki.gameObject.SetActive(view.Discovered && plugin.Settings.Wiki.Value && !string.IsNullOrEmpty(entry.Wiki));
        // The text is replaced and resized only when it changed. The once-a-second call therefore
        // doesn't resize the content on every tick.
        if (renderedDetail != text) {
            renderedDetail = text; details.text = text; FitDetails();
            wiki.gameObject.SetActive(view.Discovered && plugin.Settings.Wiki.Value && !string.IsNullOrEmpty(entry.Wiki));
        }
    }

    /// <summary>
    /// Sizes the detail text and content to the text's preferred height plus 30 pixels, but never
    /// less than the viewport. A 600-pixel text in a 350-pixel viewport gives 630.
    /// </summary>
    private void FitDetails() {
        var minimum = detailScrollRect.viewport.rect.height;
        var height = Mathf.Max(minimum, details.preferredHeight + 30);
        details.rectTransform.sizeDelta = new(460, height);
        detailScrollRect.content.sizeDelta = new(480, height);
    }

    /// <summary>
    /// Repeats the checks that decide whether the button is shown. The setting or the entry's state
    /// may have changed since it appeared. The page title is percent-encoded by
    /// Uri.EscapeDataString before the page is opened in the system browser.
    /// </summary>
    private void OpenWiki() {
        if (!plugin.Settings.Wiki.Value || selected == null || !plugin.Registry.Entries.TryGetValue(selected, out var entry) || !plugin.Tracker.View(entry, Player.m_localPlayer, false).Discovered || string.IsNullOrEmpty(entry.Wiki)) return;
        Application.OpenURL("https://valheim.fandom.com/wiki/" + Uri.EscapeDataString(entry.Wiki));
    }

    /// <summary>
    /// Every control is reset while filtering is set, so their change handlers stay quiet. One
    /// Refresh then applies the combined result.
    /// </summary>
    private void Clear() { filtering = true; search.text = string.Empty; biome.value = category.value = state.value = sort.value = 0; filtering = false; Refresh(true); }

    internal void RecoverFromError() => Close();
    /// <summary>
    /// The generated sprite and texture are not children of root, so they are destroyed separately
    /// from the panel and the button.
    /// </summary>
    public void Dispose() {
        if (opened) Close();
        if (root) UnityEngine.Object.Destroy(root);
        if (menuButton) UnityEngine.Object.Destroy(menuButton);
        if (fallbackIcon) UnityEngine.Object.Destroy(fallbackIcon);
        if (fallbackTexture) UnityEngine.Object.Destroy(fallbackTexture);
    }
}
