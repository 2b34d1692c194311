// Stand-in for the one HarmonyX member that Lib.Harmony lacks and the plugin calls.
namespace HarmonyLib
{
    /// <summary>The loader's Harmony build has UnpatchSelf; this hands it on to UnpatchAll(Id).</summary>
    public static class HarmonyUnpatchSelf { public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id); }
}
