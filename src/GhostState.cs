/*
 * Runs the local player's one revenge attempt. Enter keeps a dying player alive as a ghost with
 * capped health, and a grave is made only if some unequipped items would go into it. Update,
 * called with the frame's elapsed time, picks the outcome. A killed target leads to Win, which
 * revives the player at the death spot, returns the grave's contents and stores a cooldown in the
 * player's custom data. A despawned or far-off target, or an empty timer, leads to
 * FallBackToVanilla. All state is static, so there is only one ghost per process, and Cleanup
 * resets it together with the target.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RevengeDeath;

public static class GhostState
{
    public static bool Active;
    public static Player Ghost;
    public static ZNetView Tombstone;
    public static float TimeLeft;
    private static bool s_forceVanillaDeath; // so our own forced death doesn't loop back into us

    /// <summary>
    /// Key in the player's m_customData. Its value is the absolute network time in seconds at which
    /// the cooldown ends, stored as a round-trip string.
    /// </summary>
    private const string CooldownKey = "RevengeDeath_SpiritSpentUntil";

    public static bool IsGhost(Character c)
    {
        // Compares by reference, so this is false once Cleanup has nulled Ghost.
        return Active && c != null && c == Ghost;
    }

    // The ghost counts as out of the arena once it wanders further than the leash radius from the grave
    public static bool GhostInArena()
    {
        // Both distances ignore height. A null Ghost counts as outside the arena.
        return Ghost != null && Utils.DistanceXZ(Ghost.transform.position, RevengeTarget.DeathPosition) <= Plugin.LeashRadius.Value;
    }

    public static bool CanFight()
    {
        // The ghost and the target both have to be inside the leash radius of the death position.
        return Active && GhostInArena() && RevengeTarget.InArena();
    }

    public static void Enter(Player player)
    {
        Active = true;
        Ghost = player;
        TimeLeft = Plugin.GhostTimeout.Value;
        // The grave is made before the player is un-killed. It is null when a global key forbids
        // graves or when nothing unequipped would go into it.
        Tombstone = CreateTombStoneKeepEquipped(player);
        player.m_isDead = false;
        player.m_zanim.SetBool(Character.s_dead, false);
        // Health is capped by max health. For example, a GhostHealth of 50 with a max of 25 gives
        // 25.
        player.SetHealth(Mathf.Min(Plugin.GhostHealth.Value, player.GetMaxHealth()));
        // Publishes the fight so peers calm bystanders and show this ghost.
        GhostSync.Publish(player, RevengeTarget.EnemyId, RevengeTarget.DeathPosition);
        GhostVisuals.Begin(player, RevengeTarget.Enemy, RevengeTarget.Name);

        Plugin.Log.LogInfo($"[RevengeDeath] Ghost state entered. HP {player.GetHealth()}, timeout {TimeLeft}s, tombstone: {(Tombstone != null ? "yes" : "none")}");
    }

    private static ZNetView CreateTombStoneKeepEquipped(Player player)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs.GetGlobalKey(GlobalKeys.DeathsDontDropGrave))
        {
            return null;
        }

        if (player.m_hiddenLeftItem != null || player.m_hiddenRightItem != null)
        {
            player.ShowHandItems(false, false);
        }

        if (zs.GetGlobalKey(GlobalKeys.KeepOnlyEquipOnDeath) || zs.GetGlobalKey(GlobalKeys.NoUnequippedDeathItems))
        {
            player.m_inventory.RemoveUnequipped();
        }

        // Only the graved (unequipped) items go into the tomb - equipped gear follows the ghost
        List<string> equipped = new();
        // Quest items are neither kept nor counted. An inventory holding only equipped and quest
        // items therefore makes no grave.
        int graveCount = 0;
        foreach (ItemDrop.ItemData item in player.m_inventory.GetAllItems())
        {
            if (item.m_equipped)
            {
                equipped.Add(item.m_shared.m_name);
            }
            else if (!item.m_shared.m_questItem)
            {
                graveCount++;
            }
        }
        Plugin.Log.LogInfo($"[RevengeDeath] Ghost keeps equipped: [{string.Join(", ", equipped)}]; {graveCount} item(s) go to the grave");

        // A null result means no tombstone, so Win and MoveKeptGearToGrave skip their grave steps.
        if (graveCount == 0)
        {
            return null;
        }

        GameObject tomb = Object.Instantiate(player.m_tombstone, player.GetCenterPoint(), player.transform.rotation);
        // The count above only decides whether a grave is made. MoveInventoryToGrave decides which
        // items actually move.
        tomb.GetComponent<Container>().GetInventory().MoveInventoryToGrave(player.m_inventory);
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        tomb.GetComponent<TombStone>().Setup(profile.GetName(), profile.GetPlayerID());
        return tomb.GetComponent<ZNetView>();
    }

    public static void OnGhostHitTarget()
    {
        float add = Plugin.BloodlustSeconds.Value;
        // A bloodlust value of zero or less turns the feature off. Hits while either body is
        // outside the arena add nothing.
        if (!Active || add <= 0f || !CanFight())
        {
            return;
        }

        float before = TimeLeft;
        // The timer never goes past the full timeout. With a timeout of 60, 55s left and 10s
        // added, the timer is 60 and the gain is 5. With 59.8s left the gain is 0.2, so nothing is
        // shown or logged.
        TimeLeft = Mathf.Min(TimeLeft + add, Plugin.GhostTimeout.Value);
        if (TimeLeft - before >= 0.5f)
        {
            Plugin.Log.LogInfo($"[RevengeDeath] Bloodlust: +{TimeLeft - before:0.#}s (now {TimeLeft:0}s left)");
            GhostVisuals.ShowBloodlust(Ghost, TimeLeft - before);
        }
    }

    public static void Win()
    {
        // These are copied first because Cleanup nulls the fields and clears RevengeTarget.
        Player ghost = Ghost;
        ZNetView tombstone = Tombstone;
        Vector3 grave = RevengeTarget.DeathPosition;
        Plugin.Log.LogInfo("[RevengeDeath] Revenge! Target killed -> reviving player");

        // Clear the ghost state first
        Cleanup(won: true);

        MovePlayerTo(ghost, grave);

        // ReviveHealth is a fraction of max health, and health is only ever raised. With a max of
        // 100 and 0.25 the floor is 25, so a ghost at 40 stays at 40.
        float reviveHealth = ghost.GetMaxHealth() * Plugin.ReviveHealth.Value;
        ghost.SetHealth(Mathf.Max(ghost.GetHealth(), reviveHealth));

        // Pull the grave's contents back into inventory
        if (tombstone != null && tombstone.IsValid())
        {
            tombstone.GetComponent<Container>().TakeAll(ghost);
        }

        StartCooldown(ghost);
        Spoils.GiveVengeful(ghost, GhostVisuals.TargetIcon);
        GhostVisuals.PlayWin(ghost);
    }

    private static void MovePlayerTo(Player player, Vector3 pos)
    {
        // Within 3m horizontally the player is left in place. Otherwise the transform and the
        // rigidbody are both moved and velocity is zeroed so leftover motion doesn't carry the
        // body off.
        if (player == null || Utils.DistanceXZ(player.transform.position, pos) <= 3f)
        {
            return;
        }
        player.transform.position = pos;
        player.m_body.position = pos;
        player.m_body.linearVelocity = Vector3.zero;
    }

    // Remaining cooldown in seconds, 0 if not on cooldown
    public static double CooldownLeft(Player player)
    {
        // A missing key, a null player or an unparsable value all count as no cooldown.
        if (player == null || !player.m_customData.TryGetValue(CooldownKey, out string raw) || !double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double until))
        {
            return 0;
        }
        double left = until - ZNet.instance.GetTimeSeconds();
        // A deadline further away than the configured cooldown is ignored. For example, with a
        // cooldown of 300, a stored value that leaves 500s gives 0.
        if (left <= 0 || left > Plugin.RevengeCooldown.Value)
        {
            return 0;
        }
        return left;
    }

    private static void StartCooldown(Player player)
    {
        float seconds = Plugin.RevengeCooldown.Value;
        if (seconds <= 0f)
        {
            // A cooldown of 0 is off: nothing is stored and no icon is shown.
            return;
        }
        double until = ZNet.instance.GetTimeSeconds() + seconds;
        // The "R" format with the invariant culture keeps the value exact and readable by
        // CooldownLeft in any locale.
        player.m_customData[CooldownKey] = until.ToString("R", CultureInfo.InvariantCulture);
        GhostVisuals.ShowSpiritSpent(player, seconds);
    }

    public static void FallBackToVanilla(string reason, string playerMessage)
    {
        Player ghost = Ghost;
        // Ghost is read before EndAsLoss clears it.
        EndAsLoss(reason);
        if (ghost == null)
        {
            return;
        }

        ghost.Message(MessageHud.MessageType.Center, playerMessage);
        // The flag is set just before health hits zero, so that one death is reported once by
        // ConsumeForceVanilla.
        s_forceVanillaDeath = true;
        ghost.SetHealth(0f);
    }

    // Ends the ghost state as a loss and kills the player right away the vanilla way
    public static void DieNow(string reason)
    {
        Player ghost = Ghost;
        EndAsLoss(reason);
        if (ghost == null)
        {
            return;
        }

        s_forceVanillaDeath = true;
        ghost.SetHealth(0f);
        // Unlike FallBackToVanilla, this marks the player dead and calls OnDeath right away.
        ghost.m_isDead = true;
        ghost.OnDeath();
    }

    public static void EndAsLoss(string reason)
    {
        Plugin.Log.LogInfo($"[RevengeDeath] Revenge failed: {reason} -> vanilla respawn");
        Player ghost = Ghost;
        Character target = RevengeTarget.Enemy;

        if (ghost != null)
        {
            // This must run before Cleanup, because MoveKeptGearToGrave reads Tombstone and
            // Cleanup nulls it.
            MoveKeptGearToGrave(ghost);
            MovePlayerTo(ghost, RevengeTarget.DeathPosition);
        }

        Cleanup();
        // The target was captured before Cleanup cleared RevengeTarget.
        Grudge.Apply(target, ghost);
    }

    // The equipped gear the ghost wore goes back into the vanilla grave on a failed revenge. Falls back to vanilla behavior (2nd grave) if we can't
    private static void MoveKeptGearToGrave(Player player)
    {
        if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoDeathPenalty))
        {
            return;
        }
        // Items are moved only when this client owns a live tombstone. Otherwise the gear stays in
        // the inventory.
        if (Tombstone == null || !Tombstone.IsValid() || !Tombstone.IsOwner())
        {
            return;
        }

        player.UnequipAllItems();
        Inventory grave = Tombstone.GetComponent<Container>().GetInventory();
        Inventory inv = player.GetInventory();
        int moved = 0;
        int overflow = 0;
        // ToArray takes a snapshot because items are removed while looping. Quest items stay with
        // the player.
        foreach (ItemDrop.ItemData item in inv.GetAllItems().ToArray())
        {
            if (item.m_shared.m_questItem)
            {
                continue;
            }
            if (grave.AddItem(item))
            {
                inv.RemoveItem(item);
                moved++;
            }
            else
            {
                overflow++; // wouldn't fit - whatever's still in the inventory gets its own grave the way vanilla would do it anyway
            }
        }
        Plugin.Log.LogInfo($"[RevengeDeath] Moved {moved} kept item(s) into the grave" + (overflow > 0 ? $", {overflow} didn't fit (vanilla makes a 2nd grave for them)" : ""));
    }

    public static void Cleanup(bool won = false)
    {
        // Visuals and the unpublish step use Ghost before it is nulled.
        GhostVisuals.End(Ghost);
        GhostSync.Unpublish(Ghost, won);
        Active = false;
        Ghost = null;
        Tombstone = null;
        TimeLeft = 0f;
        RevengeTarget.Clear();
    }

    // Returns true once for our own SetHealth(0) so it skips our takeover and dies the vanilla way
    public static bool ConsumeForceVanilla()
    {
        // Reads the flag and clears it, so only the first check after it is set sees true.
        bool value = s_forceVanillaDeath;
        s_forceVanillaDeath = false;
        return value;
    }

    public static void Update(float dt)
    {
        if (!Active)
        {
            return;
        }
        // If the local player is gone or is another player, the state is dropped without a win or
        // a loss.
        if (Player.m_localPlayer == null || Player.m_localPlayer != Ghost)
        {
            Plugin.Log.LogInfo("[RevengeDeath] Ghost player gone (logout or world exit), clearing ghost state");
            Cleanup();
            return;
        }

        // The target's status is checked before distance and time, so a kill in the same frame the
        // timer runs out still wins.
        switch (RevengeTarget.GetStatus())
        {
            case TargetStatus.Killed:
                Win();
                return;
            case TargetStatus.Despawned:
                FallBackToVanilla("target despawned", $"{RevengeTarget.TheNameCap} has escaped");
                return;
            default:
                RevengeTarget.ControlTick(Ghost, CanFight());
                break;
        }

        // The target got too far from the grave and couldn't be pulled back
        float grave = RevengeTarget.DistanceFromGrave();
        // The limit is twice the leash radius. With a radius of 30, the target escapes beyond 60m.
        if (grave > Plugin.LeashRadius.Value * 2f)
        {
            FallBackToVanilla($"target is {grave:0}m from the grave and couldn't be pulled back", $"{RevengeTarget.TheNameCap} has escaped");
            return;
        }

        // A timer that reaches exactly zero counts as a loss.
        TimeLeft -= dt;
        if (TimeLeft <= 0f)
        {
            FallBackToVanilla("ghost timer ran out", "Your spirit fades");
            return;
        }

        GhostVisuals.Tick(Ghost, TimeLeft, GhostInArena());
    }
}
