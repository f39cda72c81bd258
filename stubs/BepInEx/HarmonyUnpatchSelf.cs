// Stand-in for HarmonyX's one extra member the plug-in calls (HarmonyX ships with the BepInEx
// loader): Harmony.UnpatchSelf(), handing on to Lib.Harmony's UnpatchAll(Id), which removes
// only the patches made under this instance's id.
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelfExtension
    {
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
