// Stand-in for the mod loader's own Harmony build, not the real one: Lib.Harmony has no
// UnpatchSelf, so this hands on to UnpatchAll with the instance's id, which removes only the
// patches made under that id.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
