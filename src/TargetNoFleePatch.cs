using HarmonyLib;

namespace RevengeDeath;

[HarmonyPatch(typeof(BaseAI), "MoveAwayAndDespawn")]
public static class TargetNoFleePatch
{
    private static bool Prefix(BaseAI __instance)
    {
        // While the ghost is active, the target must not flee and despawn.
        return !(GhostState.Active && RevengeTarget.IsTarget(__instance.m_character));
    }
}
