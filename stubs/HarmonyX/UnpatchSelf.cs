// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which BepInEx ships and Lib.Harmony lacks: it hands on to
// Lib.Harmony's unpatching of this instance's id.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
