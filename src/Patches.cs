/*
 * Harmony patches that change hostility, damage, hover names, drops, the enemy HUD and a few
 * player actions while the local player is a ghost fighting its killer. The IsEnemy postfix only
 * narrows a true result. The RPC_Damage prefix cancels a hit by returning false.
 * TargetHudAlwaysPatch raises DrawingBars for the length of EnemyHud.UpdateHuds, and the IsEnemy
 * postfix reads that flag. The Heal, AutoPickup, Pickup, TombStone.Interact and TeleportTo
 * prefixes skip the game method for a ghost; where that method returns a value, they also set it
 * to false.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RevengeDeath
{
    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new[] { typeof(Character), typeof(Character) })]
    public static class GhostIsEnemyPatch
    {
        // While true, the postfix leaves the game's answer as it is.
        public static bool Bypass;

        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // A false answer is never turned into true, so no pair becomes hostile that the game
            // did not already treat as hostile; with no ghost known to GhostSync nothing changes.
            if (!__result || Bypass || !GhostSync.Any)
                return;

            if (GhostSync.TryGet(a, out GhostInfo info)) // the ghost as the aggressor
            {
                // While EnemyHud.UpdateHuds runs, the ghost-to-killer answer stays true; at other
                // times GhostSync.CanFight decides. Toward any other character the ghost keeps the
                // game's answer.
                if (GhostSync.IsKiller(info, b) && !TargetHudAlwaysPatch.DrawingBars)
                    __result = GhostSync.CanFight(info);
                return;
            }

            if (GhostSync.TryGet(b, out GhostInfo info2)) // a creature can attack a ghost
            {
                // The killer may attack the ghost when CanFight allows it; any other creature only
                // when GhostSync counts it as provoked.
                if (GhostSync.IsKiller(info2, a))
                    __result = GhostSync.CanFight(info2);
                else if (!GhostSync.IsProvoked(info2, a))
                    __result = false;
                return;
            }

            // With no ghost on either side, a creature that GhostSync reports as calm toward a
            // player stops counting that player as an enemy.
            if (b is Player player && GhostSync.IsCalmToward(a, player))
                __result = false;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    public static class PlayerHitPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            Player player = Player.m_localPlayer;
            // Only hits dealt by the local player count, matched through the attacker ZDOID stored
            // in the hit; hits on the player itself are ignored.
            if (player == null || ReferenceEquals(__instance, player) || hit.m_attacker != player.GetZDOID())
                return;

            // As a prefix, this runs before the damage is applied. A hit on the revenge target
            // goes to GhostState; a hit on any other non-player character goes to GhostSync.
            if (RevengeTarget.IsTarget(__instance))
                GhostState.OnGhostHitTarget();
            else if (!__instance.IsPlayer())
                GhostSync.OnLocalPlayerHit(__instance);
        }
    }

    /// <summary>Damage is applied on the creature's own client (its zdo owner): refuse what the ghost may not deal or take.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class GhostDamagePatch
    {
        /// <summary>
        /// Returning false skips RPC_Damage, so the hit is dropped entirely on this client.
        /// </summary>
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (!GhostSync.Any)
                return true;

            Character attacker = hit.GetAttacker();
            if (GhostSync.TryGet(__instance, out GhostInfo info)) // the ghost is being hit
            {
                // A hit whose attacker cannot be resolved to a Character still lands on the ghost.
                if (attacker == null)
                    return true;
                // No player can damage a ghost.
                if (attacker.IsPlayer())
                    return false;
                return GhostSync.IsKiller(info, attacker) ? GhostSync.CanFight(info) : GhostSync.IsProvoked(info, attacker);
            }

            // A ghost can never damage a player.
            if (__instance.IsPlayer() && attacker != null && GhostSync.IsGhost(attacker))
                return false;

            return true;
        }
    }

    [HarmonyPatch(typeof(Character), "GetHoverName")]
    public static class TargetNamePatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            // A grudge name replaces the hover name. The red markup then wraps whichever name
            // applies, and only while a ghost fight is active.
            string grudge = Grudge.GetName(__instance);
            if (!string.IsNullOrEmpty(grudge))
                __result = grudge;

            if (GhostState.Active && RevengeTarget.IsTarget(__instance))
                __result = $"<color=#ff4040>{__result}</color>";
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    public static class SpoilsTrophyPatch
    {
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            Spoils.AddTrophy(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "TestShow")]
    public static class TargetHudRangePatch
    {
        private static void Postfix(Character c, ref bool __result)
        {
            if (__result || !GhostState.Active || !RevengeTarget.IsTarget(c) || Player.m_localPlayer == null)
                return;

            // Beyond the game's own rule, the target's HUD shows within twice the leash radius.
            // Squared distances are compared to avoid a square root: with LeashRadius 30, a target
            // 50 m away gives 2500 < 3600, so it is shown.
            float range = Plugin.LeashRadius.Value * 2f;
            __result = (c.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude < range * range;
        }
    }

    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    public static class TargetHudAlwaysPatch
    {
        /// <summary>
        /// True only while EnemyHud.UpdateHuds runs; the IsEnemy postfix reads it.
        /// </summary>
        public static bool DrawingBars;

        private static void Prefix(EnemyHud __instance)
        {
            DrawingBars = true;
            // Each frame of an active fight, this resets the hover timer of the killer's HUD entry
            // if one exists.
            if (GhostState.Active && RevengeTarget.Enemy != null &&
                __instance.m_huds.TryGetValue(RevengeTarget.Enemy, out EnemyHud.HudData hud))
                hud.m_hoverTimer = 0f;
        }

        /// <summary>
        /// Harmony runs a finalizer whether or not the original throws. Clearing the flag here
        /// keeps it from staying true after an exception, and returning __exception passes any
        /// exception on unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            DrawingBars = false;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Character), "Heal")]
    public static class NoGhostHealPatch
    {
        private static bool Prefix(Character __instance)
        {
            return !GhostState.IsGhost(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "Pickup")]
    public static class NoGhostPickupPatch
    {
        /// <summary>
        /// Setting __result to false and returning false reports that nothing was picked up.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            if (!GhostState.IsGhost(__instance))
                return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "AutoPickup")]
    public static class NoGhostAutoPickupPatch
    {
        private static bool Prefix(Player __instance)
        {
            return !GhostState.IsGhost(__instance);
        }
    }

    [HarmonyPatch(typeof(TombStone), "Interact")]
    public static class NoGhostTombstonePatch
    {
        private static bool Prefix(Humanoid character, ref bool __result)
        {
            if (!GhostState.IsGhost(character))
                return true;

            // TombStone interaction is refused for a ghost, with a centered message.
            character.Message(MessageHud.MessageType.Center, "A spirit cannot carry anything");
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "TeleportTo")]
    public static class NoGhostTeleportPatch
    {
        private static bool Prefix(Player __instance, ref bool __result)
        {
            if (!GhostState.IsGhost(__instance))
                return true;

            // A ghost cannot teleport and gets a message instead.
            __instance.Message(MessageHud.MessageType.Center, "A spirit cannot travel");
            __result = false;
            return false;
        }
    }
}
