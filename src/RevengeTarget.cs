/*
 * Static state for the single revenge target: the killer, its ZDOID, its display names and the
 * grave position. Capture runs at the local player's death. It clears any earlier target, records
 * the position and accepts the killer only if every rejection check passes. While the fight lasts,
 * ControlTick takes network ownership of the killer. Once this client owns it, the method marks
 * its ZDO, moves its spawn point to the grave, pulls it back if it strays and points its monster
 * AI at the ghost. GetStatus reports whether the killer is alive, killed or despawned. Clear hands
 * the spawn point back through ReleaseControl and resets everything.
 */
using UnityEngine;

namespace RevengeDeath
{
    public enum TargetStatus
    {
        Alive,
        Killed,
        /// <summary>
        /// Despawned means the creature is gone from the scene without being counted as killed.
        /// </summary>
        Despawned,
    }

    public static class RevengeTarget
    {
        /// <summary>
        /// May turn null when the object is destroyed; EnemyId is kept so the network record can
        /// still be looked up.
        /// </summary>
        public static Character Enemy;
        public static ZDOID EnemyId;
        public static Vector3 DeathPosition;
        public static string Name = "";
        public static string TheName = "";
        public static bool HasTarget;
        /// <summary>
        /// Once true, GetStatus reports Killed whatever the state of Enemy.
        /// </summary>
        public static bool Killed;

        /// <summary>
        /// Makes the spawn-point swap happen once per target, so s_originalHome is never
        /// overwritten by the grave position.
        /// </summary>
        private static bool s_homeSet;
        private static Vector3 s_originalHome;
        /// <summary>
        /// Last ownership result from ControlTick; GetStatus uses it when both the object and its
        /// ZDO are gone.
        /// </summary>
        private static bool s_weOwnIt;

        /// <summary>
        /// Capitalizes only the first character: "the Troll" becomes "The Troll", and an empty name
        /// stays empty.
        /// </summary>
        public static string TheNameCap => TheName.Length > 0 ? char.ToUpper(TheName[0]) + TheName.Substring(1) : TheName;

        public static bool IsTarget(Character c)
        {
            // Reference equality matches only the exact captured instance; with HasTarget false, a
            // leftover Enemy never matches.
            return HasTarget && c != null && ReferenceEquals(c, Enemy);
        }

        /// <summary>
        /// Checks run in order: the Killed flag first, then a loaded Enemy that is dead or at zero
        /// health. An unloaded enemy whose ZDO still exists counts as Despawned. With no ZDO
        /// either, the result is Despawned if this client last owned the enemy, otherwise Killed.
        /// </summary>
        public static TargetStatus GetStatus()
        {
            if (Killed)
                return TargetStatus.Killed;

            if (Enemy != null)
            {
                if (Enemy.IsDead() || Enemy.GetHealth() <= 0f)
                    return TargetStatus.Killed;

                return TargetStatus.Alive;
            }

            if (ZDOMan.instance.GetZDO(EnemyId) != null)
                return TargetStatus.Despawned;

            return s_weOwnIt ? TargetStatus.Despawned : TargetStatus.Killed;
        }

        public static float DistanceFromGrave()
        {
            // Horizontal distance only, so height is ignored; -1 marks a missing enemy.
            return Enemy == null ? -1f : Utils.DistanceXZ(Enemy.transform.position, DeathPosition);
        }

        public static bool InArena()
        {
            float d = DistanceFromGrave();
            // The d >= 0 test excludes the -1 result. With LeashRadius 30, a distance of 29.5 is
            // inside the arena and 31 is outside.
            return d >= 0f && d <= Plugin.LeashRadius.Value;
        }

        public static bool Capture(Player player)
        {
            // Clearing first means a rejected capture leaves no target from an earlier death,
            // while DeathPosition is still recorded.
            Clear();
            DeathPosition = player.transform.position;

            if (!Plugin.ModEnabled.Value)
                return Reject("mod disabled in config");

            HitData hit = player.m_lastHit;
            if (hit == null)
                return Reject("no last hit recorded");

            Character attacker = hit.GetAttacker();
            Plugin.Log.LogInfo($"[RevengeDeath] Death at {DeathPosition}, hit type {hit.m_hitType}, attacker: {(attacker != null ? attacker.GetHoverName() + " (" + attacker.m_name + ")" : "none")}");

            if (attacker == null)
                return Reject("no attacker (environment death or attacker gone)");
            if (attacker.IsPlayer())
                return Reject("killed by a player");
            if (attacker.IsTamed())
                return Reject("killed by a tame");
            // A killer already dead at the moment of capture is rejected.
            if (attacker.IsDead() || attacker.GetHealth() <= 0f)
                return Reject("killer died at the same moment");
            if (attacker.IsBoss() && !Plugin.AllowBosses.Value)
                return Reject("killer is a boss and bosses are disabled in config");
            if (Plugin.SkipAtSea.Value && IsAtSea(DeathPosition))
            {
                player.Message(MessageHud.MessageType.TopLeft, "The sea claims your spirit");
                return Reject("died at sea");
            }

            // Any cooldown time left makes this death an ordinary one.
            double left = GhostState.CooldownLeft(player);
            if (left > 0d)
            {
                player.Message(MessageHud.MessageType.TopLeft, "Your spirit is too weak to linger");
                return Reject($"spirit spent ({left:0}s of cooldown left)");
            }

            Enemy = attacker;
            // The id is taken from the hit record, so it matches the attacker ZDOID that HitData
            // stores.
            EnemyId = hit.m_attacker;
            Name = attacker.GetHoverName();
            // A grudge creature keeps its name bare; any other creature gets "the " in front, as
            // in "the Greyling".
            TheName = Grudge.HasGrudge(attacker) ? Name : "the " + Name;
            HasTarget = true;

            Plugin.Log.LogInfo($"[RevengeDeath] Revenge target set: {Name} (id {EnemyId})");
            return true;
        }

        /// <summary>
        /// Each tick returns early until this client owns the killer's network object. Only then
        /// does it change the spawn point, position or AI.
        /// </summary>
        public static void ControlTick(Player ghost, bool canFight)
        {
            if (Enemy == null)
                return;

            ZNetView nview = Enemy.m_nview;
            if (nview == null || !nview.IsValid())
                return;

            if (!nview.IsOwner())
                nview.ClaimOwnership();

            // Ownership is read again after the claim, and the rest runs only on ticks where this
            // client is the owner.
            s_weOwnIt = nview.IsOwner();

            if (!s_weOwnIt)
                return;

            BaseAI ai = Enemy.GetBaseAI();
            // Writes the mark only when it is missing, which avoids a ZDO write on every tick.
            if (!nview.GetZDO().GetBool(Grudge.MarkedKey, false))
                nview.GetZDO().Set(Grudge.MarkedKey, true);

            if (!s_homeSet && ai != null)
            {
                s_originalHome = ai.m_spawnPoint;
                ai.m_spawnPoint = DeathPosition;
                s_homeSet = true;
                Plugin.Log.LogInfo($"[RevengeDeath] {Name}'s home point moved to the grave");
            }

            float dist = DistanceFromGrave();

            // The pull-back starts at 1.5 times the leash: with LeashRadius 30 that is beyond 45
            // m, so between 30 and 45 m the killer is only outside the arena. The transform and
            // the rigidbody are both moved and the velocity is zeroed.
            if (dist > Plugin.LeashRadius.Value * 1.5f)
            {
                Enemy.transform.position = DeathPosition;
                if (Enemy.m_body != null)
                {
                    Enemy.m_body.position = DeathPosition;
                    Enemy.m_body.linearVelocity = Vector3.zero;
                }
                Plugin.Log.LogInfo($"[RevengeDeath] {Name} was {dist:0}m away, teleported back to the grave");
            }

            MonsterAI monster = ai as MonsterAI;
            if (monster != null)
            {
                // When fighting is allowed, the ghost becomes the creature's target, any static
                // target is dropped and the creature is alerted. Otherwise the target is cleared
                // only if it was the ghost.
                if (canFight)
                {
                    if (monster.m_targetCreature != ghost)
                    {
                        monster.m_targetCreature = ghost;
                        monster.m_targetStatic = null;
                    }
                    if (!monster.IsAlerted())
                        monster.SetAlerted(true);
                }
                else if (monster.m_targetCreature == ghost)
                {
                    monster.m_targetCreature = null;
                }
            }
        }

        private static void ReleaseControl()
        {
            // The spawn point is restored only while this client still owns the enemy. s_homeSet
            // is reset in every case, so the next capture saves a fresh home point.
            if (s_homeSet && Enemy != null && Enemy.m_nview != null && Enemy.m_nview.IsOwner())
            {
                BaseAI ai = Enemy.GetBaseAI();
                if (ai != null)
                    ai.m_spawnPoint = s_originalHome;
            }
            s_homeSet = false;
        }

        public static void Clear()
        {
            ReleaseControl();
            Enemy = null;
            EnemyId = ZDOID.None;
            Name = "";
            TheName = "";
            HasTarget = false;
            Killed = false;
            s_weOwnIt = false;
        }

        private static bool IsAtSea(Vector3 pos)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            float ground = ZoneSystem.instance.GetGroundHeight(pos);
            // At sea means the ground lies more than SeaDepth below the water and the player is
            // less than 10 m above it. With water at 30 and SeaDepth 4: ground 25 < 26 and a
            // player height of 35 < 40, so the death counts as at sea.
            return ground < water - Plugin.SeaDepth.Value && pos.y < water + 10f;
        }

        private static bool Reject(string reason)
        {
            // Logs the reason and returns false, so Capture can return its result directly.
            Plugin.Log.LogInfo($"[RevengeDeath] No revenge: {reason} -> vanilla respawn");
            return false;
        }
    }
}
