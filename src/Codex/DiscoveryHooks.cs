using HarmonyLib;

namespace VikingCodex.Codex
{
    [HarmonyPatch(typeof(Player), "UpdateHover")]
    internal static class EncounterObservation
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer || !Plugin.Instance || !Plugin.Instance.Settings.Codex.Value) return;

                var character = __instance.GetHoverCreature();
                if (character && character is not Player)
                    Plugin.Instance.Tracker.Observe("creature." + Utils.GetPrefabName(character.gameObject));

                var piece = __instance.GetHoveringPiece();
                if (piece)
                    Plugin.Instance.Tracker.Observe("piece." + Utils.GetPrefabName(piece.gameObject));

                var hover = __instance.GetHoverObject();
                var item = hover != null ? hover.GetComponentInParent<ItemDrop>() : null;
                if (item)
                {
                    var id = Utils.GetPrefabName(item.gameObject);
                    if (Plugin.Instance.Registry.Entries.TryGetValue(id, out var entry) && entry.DiscoveryBehavior == "encounter")
                        Plugin.Instance.Tracker.Observe(id);
                }
            }
            catch (System.Exception e) { Plugin.Warn("Encounter observation", e); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownStation))]
    internal static class StationObservation
    {
        private static void Postfix(Player __instance)
        {
            try { if (__instance == Player.m_localPlayer && Plugin.Instance) Plugin.Instance.Tracker.Changed(); }
            catch (System.Exception e) { Plugin.Warn("Station knowledge observation", e); }
        }
    }
}
