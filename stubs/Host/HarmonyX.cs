// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which the mod loader's Harmony has and the served
// Lib.Harmony has not: it removes every patch made under this instance's id.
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
