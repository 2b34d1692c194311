/*
 * Adds a "Viking Codex" button and an information panel to the start screen, shown only while no
 * local player exists. Tick is meant to be called repeatedly. It builds the overlay canvas on
 * first need, and once a second moves matching buttons from two other named menus into a stack
 * below its own. It also switches between button and panel and shrinks the panel to fit the
 * canvas. Dispose restores the moved buttons' recorded positions and destroys the canvas, and Tick
 * calls it once a player exists or the start screen is gone.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VikingCodex.Codex.UI;

internal sealed class MainMenu : System.IDisposable
{
  private static readonly Vector2 TL = new(0, 1);
  private GameObject root, button, panel;
  /// <summary>
  /// Each moved external button and its anchored position from before the first move, used by
  /// Dispose to put it back.
  /// </summary>
  private readonly Dictionary<RectTransform, Vector2> moved = [];
  private bool open;
  /// <summary>
  /// Next unscaled time for a rescan, so the scan keeps running when the time scale is zero.
  /// </summary>
  private float scanAt;

  internal void Tick()
  {
    if (!FejdStartup.instance || Player.m_localPlayer)
    {
      Dispose();
      return;
    }

    // Waits for the font, which every panel label uses.
    if (!GUIManager.Instance.AveriaSerif) return;
    if (!root) Create();
    if (Time.unscaledTime >= scanAt)
    {
      // Rescanning also catches menus created after this one and moves their buttons back if their
      // offset was changed.
      scanAt = Time.unscaledTime + 1f;
      StackButton("VikingRevival Native UI", "Viking Revival", -78);
      StackButton("VikingMeals UI", "Viking Meals", -132);
    }

    // The button hides while the panel is open, so Escape is the keyboard way to return.
    if (open && Input.GetKeyDown(KeyCode.Escape)) open = false;
    button.SetActive(!open);
    panel.SetActive(open);
    // The panel keeps a 16-unit margin on each side and never grows past its native size: at a
    // canvas height of 540, (540 - 32) / 620 gives about 0.82.
    var c = ((RectTransform)root.transform).rect.size;
    panel.transform.localScale =
      Vector3.one * Mathf.Min(1f, Mathf.Min((c.x - 32f) / 760f, (c.y - 32f) / 620f));
  }

  // External UI offsets are temporary layout only; restored on dispose.
  private void StackButton(string parentName, string label, float y)
  {
    var parent = GameObject.Find(parentName);
    if (!parent) return;
    foreach (Transform t in parent.transform)
    {
      var b = t.GetComponent<Button>();
      var text = t.GetComponentInChildren<Text>(true);
      // A button is matched by its visible text, and only direct children of the named object are
      // checked.
      if (!b || !text || text.text != label) continue;
      var r = (RectTransform)t;
      // Only the first position is kept, so later rescans don't record the already-moved position.
      if (!moved.ContainsKey(r)) moved.Add(r, r.anchoredPosition);
      r.anchoredPosition = new(24, y);
    }
  }

  private void Create()
  {
    root = new("VikingCodex Main Menu", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
    var c = root.GetComponent<Canvas>();
    c.renderMode = RenderMode.ScreenSpaceOverlay;
    c.sortingOrder = 30800;
    var s = root.GetComponent<CanvasScaler>();
    s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
    s.referenceResolution = new(1920, 1080);
    // A value of 0.5 weighs width and height equally when scaling from the 1920x1080 reference.
    s.matchWidthOrHeight = .5f;
    button = GUIManager.Instance.CreateButton("Viking Codex", root.transform, TL, TL, new(24, -24), 200, 42);
    ((RectTransform)button.transform).pivot = TL;
    button.GetComponent<Button>().onClick.AddListener(() => open = true);
    var mid = new Vector2(.5f, .5f);
    panel = GUIManager.Instance.CreateWoodpanel(root.transform, mid, mid, Vector2.zero, 760, 620, false);
    ((RectTransform)panel.transform).pivot = mid;
    Label("Viking Codex", 30, -24, 700, 48, 32);
    Label("Discover every biome", 30, -82, 700, 36, 24);
    Label(
      $"Enter a world, then press {Plugin.Instance.Settings.Shortcut.Value} or click Codex in your inventory.\n\nUnknown entries show clues and silhouettes. Discover an item to reveal its name and details.\n\nChoose a biome to see found, total and remaining entries. Filters and searches do not change the biome checklist total.\n\nOnly base-game entries are included. Some entries remain unclassified; the checklist is not yet a guarantee of complete biome coverage.\n\nServers control shared material knowledge. Your character's discoveries are shown after loading a world.",
      30, -134, 700, 380, 20);
    // At x 530 with width 200, the button ends at 730 inside the 760-wide panel, and it reaches y
    // -596 of 620.
    var close = GUIManager.Instance.CreateButton("Close", panel.transform, TL, TL, new(530, -554), 200, 42);
    ((RectTransform)close.transform).pivot = TL;
    close.GetComponent<Button>().onClick.AddListener(() => open = false);
    panel.SetActive(false);
  }

  private void Label(string value, float x, float y, float w, float h, int size)
  {
    var o = GUIManager.Instance.CreateText(value, panel.transform, TL, TL, new(x, y), GUIManager.Instance.AveriaSerif, size, new(.94f, .88f, .73f), false, Color.black, w, h, false);
    ((RectTransform)o.transform).pivot = TL;
    var t = o.GetComponent<Text>();
    t.alignment = TextAnchor.UpperLeft;
    t.supportRichText = false;
  }

  public void Dispose()
  {
    foreach (var e in moved)
      if (e.Key) e.Key.anchoredPosition = e.Value;
    moved.Clear();
    if (root) Object.Destroy(root);
    // Resetting open matters because Tick sets the panel's visibility from it, so a rebuilt menu
    // starts closed.
    root = null; open = false;
  }
}
