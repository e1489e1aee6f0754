// Stand-in for the mod loader's Harmony fork: the one extension it adds that the plugins call on a Harmony instance.
namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
