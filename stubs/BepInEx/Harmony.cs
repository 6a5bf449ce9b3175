// Stand-in for the loader's Harmony build, which has Harmony.UnpatchSelf (Lib.Harmony 2.4.3 lacks it).
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelfExtension
    {
        /// <summary>Removes every patch owned by this Harmony instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
