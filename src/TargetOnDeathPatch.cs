/*
 * Before any character dies, flags the revenge target as killed if it is the one dying, then lets
 * Grudge report a named creature's death.
 */
using HarmonyLib;

namespace RevengeDeath;

[HarmonyPatch(typeof(Character), "OnDeath")]
public static class TargetOnDeathPatch
{
    private static void Prefix(Character __instance)
    {
        if (RevengeTarget.IsTarget(__instance))
        {
            RevengeTarget.Killed = true;
            Plugin.Log.LogInfo("[RevengeDeath] Target " + RevengeTarget.Name + " died");
        }
        Grudge.OnCreatureDied(__instance);
    }
}
