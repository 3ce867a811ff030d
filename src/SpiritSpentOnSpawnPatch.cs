using HarmonyLib;

namespace RevengeDeath;

// Shows the ghost cooldown icon right after the player loads in.
[HarmonyPatch(typeof(Player), "OnSpawned")]
public static class SpiritSpentOnSpawnPatch
{
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        // The cooldown outlives a logout, so the icon is shown again on spawn.
        double left = GhostState.CooldownLeft(__instance);
        if (left > 0)
        {
            GhostVisuals.ShowSpiritSpent(__instance, (float)left);
        }
    }
}
