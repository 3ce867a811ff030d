/*
 * Before Game.Shutdown runs, kills an active ghost for real and resets ghost sync, unless
 * m_shuttingDown is already set.
 */
using HarmonyLib;

namespace RevengeDeath;

[HarmonyPatch(typeof(Game), "Shutdown")]
public static class GhostLogoutPatch
{
    private static void Prefix(Game __instance)
    {
        if (__instance.m_shuttingDown)
        {
            return;
        }
        if (GhostState.Active)
        {
            GhostState.DieNow("logged out or quit as a ghost");
        }
        GhostSync.Reset();
    }
}
