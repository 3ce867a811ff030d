/*
 * Takes over the local player's death. A forced vanilla death or a death while already a ghost
 * passes through, the latter ending the run as a loss. Otherwise a captured revenge target turns
 * the player into a ghost instead of dying.
 */
using HarmonyLib;

namespace RevengeDeath;

[HarmonyPatch(typeof(Player), "OnDeath")]
public static class PlayerOnDeathPatch
{
    private static bool Prefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer || !__instance.m_nview.IsOwner())
        {
            return true;
        }

        Plugin.Log.LogInfo("[RevengeDeath] Player.OnDeath fired for " + __instance.GetPlayerName());

        // Consumed once, letting one real death through without starting a ghost.
        if (GhostState.ConsumeForceVanilla())
        {
            return true;
        }
        if (GhostState.Active)
        {
            GhostState.EndAsLoss("ghost was killed");
            return true;
        }
        if (RevengeTarget.Capture(__instance))
        {
            GhostState.Enter(__instance);
            return false; // suppress vanilla death
        }
        return true;
    }
}
