/*
 * Shares ghost fights between peers through fields on each ghost player's ZDO. Only the owning
 * client writes these fields, and every client rebuilds its own view of all ghosts from them.
 * Update, run each frame, refreshes that view and starts a local Fight for every fight id it has
 * not seen yet. It also ends fights that are no longer published once their grace time has passed,
 * and keeps outlines on other players' ghosts. A nonzero fight value means a ghost is active, a
 * fresh random value marks a new fight, and 0 marks the end. Starting a fight calms hostile
 * creatures this client owns near the grave and moves their spawn points away; ending restores
 * them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RevengeDeath;

/// <summary>
/// A per-client snapshot of one published ghost, rebuilt by RefreshGhosts. KillerChar is null when
/// the killer is not loaded here. Provoked is reparsed only when ProvokedRaw changes.
/// </summary>
public class GhostInfo
{
    public Player Player;
    public int Fight;
    public ZDOID Killer;
    public Character KillerChar;
    public Vector3 Grave;
    public float Radius;
    public readonly HashSet<ZDOID> Provoked = new();
    public string ProvokedRaw = "";
}

// Everything a client needs to know about a ghost is published on the player's own ZDO instead of being pushed with RPCs.
// The ZDO layer replicates this to every peer and resends it for late joiners.
// Each client then decides for itself which creatures to calm and which ghosts to show.
public static class GhostSync
{
    /// <summary>
    /// Keys use a stable hash so every peer reads the same ints. KillerKey is the pair of keys a
    /// ZDOID value needs.
    /// </summary>
    private static readonly int FightKey = "RevengeDeath_Fight".GetStableHashCode();
    private static readonly KeyValuePair<int, int> KillerKey = ZDO.GetHashZDOID("RevengeDeath_Killer");
    private static readonly int GraveKey = "RevengeDeath_Grave".GetStableHashCode();
    private static readonly int RadiusKey = "RevengeDeath_Radius".GetStableHashCode();
    private static readonly int ProvokedKey = "RevengeDeath_Provoked".GetStableHashCode(); // "userid:id;" list of creatures the ghost hit
    private static readonly int GraceKey = "RevengeDeath_GraceUntil".GetStableHashCode(); // time in ms until the crowd goes back to normal
    /// <summary>
    /// s_ghosts is keyed by Player reference and s_fights by fight id. s_gone and s_finished are
    /// reused scratch lists, so dictionaries are never changed while they are being iterated.
    /// </summary>
    private static readonly Dictionary<Player, GhostInfo> s_ghosts = new();
    private static readonly List<Player> s_gone = new();
    private static readonly Dictionary<int, Fight> s_fights = new();
    /// <summary>
    /// Keeps a creature from being sent away by two overlapping fights, which would save an
    /// already-moved spawn point as the original.
    /// </summary>
    private static readonly HashSet<BaseAI> s_alreadySent = new();
    private static readonly List<int> s_finished = new();

    /// <summary>
    /// Stays true through a won fight's grace period, because the Fight is kept until CalmUntil.
    /// </summary>
    public static bool Any => s_ghosts.Count > 0 || s_fights.Count > 0;

    public static void Publish(Player player, ZDOID killer, Vector3 grave)
    {
        // OwnZdo is null unless this client owns the player, so only the owner writes.
        ZDO zdo = OwnZdo(player);
        if (zdo == null)
        {
            return;
        }
        zdo.Set(KillerKey, killer);
        zdo.Set(GraveKey, grave);
        zdo.Set(RadiusKey, Plugin.LeashRadius.Value);
        zdo.Set(ProvokedKey, "");
        // Clears any grace left from an earlier win and any provoked list from an earlier fight.
        zdo.Set(GraceKey, 0L);
        // Range with int bounds excludes the upper bound and starts at 1, so the value is never 0,
        // which means no fight.
        zdo.Set(FightKey, UnityEngine.Random.Range(1, int.MaxValue)); // force a sync even if this same player fought before
        RefreshGhosts();
    }

    public static void Unpublish(Player player, bool won)
    {
        ZDO zdo = OwnZdo(player);
        if (zdo == null)
        {
            return;
        }
        // Won: creatures keep leaving the player alone for the grace period. Lost: no grace
        long grace = won ? (long)((ZNet.instance.GetTimeSeconds() + Plugin.WinGracePeriod.Value) * 1000d) : 0;
        zdo.Set(GraceKey, grace);
        // A fight value of 0 tells every peer this ghost is gone.
        zdo.Set(FightKey, 0);
        RefreshGhosts();
    }

    // Anything the ghost attacks becomes fair game mid-fight
    public static void OnLocalPlayerHit(Character c)
    {
        Player me = Player.m_localPlayer;
        ZDO zdo = OwnZdo(me);
        if (zdo == null || c == null || c.m_nview == null || c.m_nview.GetZDO() == null)
        {
            return;
        }
        // Hits only count during an active ghost or the grace after a win.
        if (!GhostState.Active && !InGrace(me))
        {
            return;
        }
        ZDOID id = c.GetZDOID();
        string raw = zdo.GetString(ProvokedKey, "");
        if (ListHas(raw, id))
        {
            return;
        }
        // Appends one "userid:id;" entry. ListHas above keeps each creature from being listed
        // twice.
        zdo.Set(ProvokedKey, raw + $"{id.UserID}:{id.ID};");
        Plugin.Log.LogInfo($"[RevengeDeath] Player attacked a bystander ({c.m_name}); it can fight back now");
    }

    private static ZDO OwnZdo(Player player)
    {
        return player != null && player.m_nview != null && player.m_nview.IsValid() && player.m_nview.IsOwner() ? player.m_nview.GetZDO() : null;
    }

    public static bool TryGet(Character c, out GhostInfo info)
    {
        info = null;
        return c is Player p && s_ghosts.TryGetValue(p, out info);
    }

    public static bool IsGhost(Character c)
    {
        return c is Player p && s_ghosts.ContainsKey(p);
    }

    public static bool IsKiller(GhostInfo g, Character c)
    {
        return c != null && c.m_nview != null && c.m_nview.GetZDO() != null && c.GetZDOID() == g.Killer;
    }

    // Both bodies have to be inside the arena for a fight to be running
    public static bool CanFight(GhostInfo g)
    {
        if (g.Player == null || g.KillerChar == null)
        {
            return false;
        }
        return Utils.DistanceXZ(g.Player.transform.position, g.Grave) <= g.Radius
            && Utils.DistanceXZ(g.KillerChar.transform.position, g.Grave) <= g.Radius;
    }

    public static bool IsProvoked(GhostInfo g, Character c)
    {
        return c != null && c.m_nview != null && c.m_nview.GetZDO() != null && g.Provoked.Contains(c.GetZDOID());
    }

    private static bool InGrace(Player player)
    {
        ZDO zdo = player != null && player.m_nview != null ? player.m_nview.GetZDO() : null;
        // Converts the stored milliseconds back to seconds before comparing.
        return zdo != null && zdo.GetLong(GraceKey, 0) / 1000d > ZNet.instance.GetTimeSeconds();
    }

    public static void RefreshGhosts()
    {
        s_gone.Clear();
        foreach (KeyValuePair<Player, GhostInfo> pair in s_ghosts)
        {
            // Drops entries whose player was destroyed or whose fight id changed. A changed id is
            // then rebuilt below with fresh data.
            if (pair.Key == null || GetFight(pair.Key) != pair.Value.Fight)
            {
                s_gone.Add(pair.Key); // dissolved, or a new fight for the same player
            }
        }
        foreach (Player p in s_gone)
        {
            s_ghosts.Remove(p);
        }

        // Every player with a nonzero fight is tracked. The grave falls back to the player's
        // position and the radius to the local setting.
        foreach (Player p in Player.GetAllPlayers())
        {
            int fight = GetFight(p);
            if (fight == 0)
            {
                continue;
            }
            ZDO zdo = p.m_nview.GetZDO();
            if (!s_ghosts.TryGetValue(p, out GhostInfo info))
            {
                info = new GhostInfo
                {
                    Player = p,
                    Fight = fight,
                    Killer = zdo.GetZDOID(KillerKey),
                    Grave = zdo.GetVec3(GraveKey, p.transform.position),
                    Radius = zdo.GetFloat(RadiusKey, Plugin.LeashRadius.Value)
                };
                s_ghosts[p] = info;
            }
            // The killer is looked up again on every refresh because its instance can load or
            // unload at any time.
            GameObject km = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(info.Killer) : null;
            info.KillerChar = km != null ? km.GetComponent<Character>() : null;
            string raw = zdo.GetString(ProvokedKey, "");
            if (raw != info.ProvokedRaw)
            {
                info.ProvokedRaw = raw;
                ParseProvoked(raw, info.Provoked);
            }
        }
    }

    private static int GetFight(Player p)
    {
        ZDO zdo = p != null && p.m_nview != null ? p.m_nview.GetZDO() : null;
        return zdo == null ? 0 : zdo.GetInt(FightKey, 0);
    }

    private static void ParseProvoked(string raw, HashSet<ZDOID> into)
    {
        into.Clear();
        // For example, "5:12;7:3;" gives (5,12) and (7,3). The empty piece after the last ';' and
        // any entry with no user id before the colon are skipped, as are entries whose numbers
        // don't parse.
        foreach (string part in raw.Split(new[] { ';' }))
        {
            int colon = part.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }
            if (long.TryParse(part.Substring(0, colon), out long uid) && uint.TryParse(part.Substring(colon + 1), out uint id))
            {
                into.Add(new ZDOID(uid, id));
            }
        }
    }

    // A creature calmed for a fight against this player stays calm unless the player has hit it
    public static bool IsCalmToward(Character creature, Player player)
    {
        // The first fight for this player that calmed the creature decides the answer.
        foreach (Fight f in s_fights.Values)
        {
            if (f.Player != player || !f.Calm.Contains(creature))
            {
                continue;
            }
            // Reads the live ZDO string rather than the parsed set, so a hit shows up before the
            // next refresh.
            return !TryGetProvokedAfter(player, creature);
        }
        return false;
    }

    private static bool TryGetProvokedAfter(Player player, Character creature)
    {
        ZDO zdo = player != null && player.m_nview != null ? player.m_nview.GetZDO() : null;
        if (zdo == null || creature.m_nview == null || creature.m_nview.GetZDO() == null)
        {
            return false;
        }
        return ListHas(zdo.GetString(ProvokedKey, ""), creature.GetZDOID());
    }

    private static bool ListHas(string raw, ZDOID id)
    {
        // The leading ';' lets the first entry match and stops partial matches. For example, 1:2
        // needs ";1:2;", so it does not match inside "11:2;".
        return (";" + raw).Contains($";{id.UserID}:{id.ID};");
    }

    // Runs on each client the first time it sees a ghost's fight. Only creatures whose ZDO this client owns are changed.
    private static void StartFight(GhostInfo g)
    {
        // The fight is registered even if no creature is sent away, so Update does not start it
        // again.
        Fight f = new()
        {
            Id = g.Fight,
            Player = g.Player,
            Grave = g.Grave
        };
        s_fights[g.Fight] = f;

        // Creatures near the grave get their spawn point moved out to BystanderDistance from it
        float lose = Plugin.BystanderDistance.Value;
        // The scan reaches 10m past the larger of the two radii. With a radius of 30 and a
        // bystander distance of 50, that is 60m.
        float scanRadius = Mathf.Max(g.Radius, lose) + 10f;
        foreach (BaseAI ai in BaseAI.GetAllInstances())
        {
            Character c = ai.m_character;
            if (c == null || c.IsTamed() || c.IsDead() || IsKiller(g, c) || s_alreadySent.Contains(ai))
            {
                continue;
            }
            if (Utils.DistanceXZ(c.transform.position, g.Grave) > scanRadius)
            {
                continue;
            }
            if (ai.m_nview == null || !ai.m_nview.IsOwner())
            {
                continue; // not ours to change
            }
            GhostIsEnemyPatch.Bypass = true;
            bool isEnemy = BaseAI.IsEnemy(c, g.Player);
            GhostIsEnemyPatch.Bypass = false;
            if (!isEnemy)
            {
                continue;
            }

            // Drop its current targets and alert, then park it outside the arena on the side it was already on
            if (ai is MonsterAI monster)
            {
                monster.m_targetCreature = null;
                monster.m_targetStatic = null;
            }
            ai.SetAlerted(false);
            // The new spawn point lies on the same horizontal line from the grave as the creature.
            // A creature 10m east ends up with a spawn point BystanderDistance east of the grave.
            Vector3 delta = c.transform.position - g.Grave;
            delta.y = 0f;
            if (delta.sqrMagnitude < 0.01f)
            {
                // The random vector can have height, so y is zeroed again before normalizing.
                delta = UnityEngine.Random.insideUnitSphere; // standing right on the grave, direction's irrelevant
            }
            delta.y = 0f;
            delta.Normalize();

            // The original spawn point is saved before it is overwritten so EndFight can restore
            // it.
            f.SentAway.Add(new KeyValuePair<BaseAI, Vector3>(ai, ai.m_spawnPoint));
            f.Calm.Add(c);
            s_alreadySent.Add(ai);
            ai.m_spawnPoint = g.Grave + delta * lose;
        }
        if (f.SentAway.Count > 0)
        {
            Plugin.Log.LogInfo($"[RevengeDeath] Sent {f.SentAway.Count} creature(s) away from {g.Player.GetPlayerName()}'s grave");
        }
    }

    private static void EndFight(Fight f)
    {
        foreach (KeyValuePair<BaseAI, Vector3> entry in f.SentAway)
        {
            BaseAI ai = entry.Key;
            // Only the owner restores the spawn point, but the creature is released from
            // s_alreadySent either way.
            if (ai != null && ai.m_nview != null && ai.m_nview.IsOwner())
            {
                ai.m_spawnPoint = entry.Value; // restore the original spawn point
            }
            s_alreadySent.Remove(ai);
        }
        if (f.SentAway.Count > 0)
        {
            Plugin.Log.LogInfo("[RevengeDeath] Creatures sent away can roam home again");
        }
    }

    // The owner's own ghost visuals are handled by GhostVisuals; other players' ghosts get an outline here
    private static readonly Dictionary<Player, Outline> s_remoteOutlines = new();
    private static readonly List<Player> s_removeOutlines = new();

    private static void UpdateRemoteVisuals()
    {
        Player me = Player.m_localPlayer;
        foreach (GhostInfo info in s_ghosts.Values)
        {
            // The local player's own ghost is skipped here.
            if (info.Player == me)
            {
                continue;
            }
            if (!s_remoteOutlines.TryGetValue(info.Player, out Outline outline))
            {
                outline = new Outline();
                outline.Apply(info.Player, info.Player.GetPlayerName(), Plugin.GhostOutlineColor.Value, Plugin.GhostOutlineWidth.Value, GhostVisuals.GhostGlowColor, true);
                s_remoteOutlines[info.Player] = outline;
                // The announcement is made once, when the outline is created, and only within
                // 100m.
                if (me != null && Vector3.Distance(me.transform.position, info.Player.transform.position) < 100f)
                {
                    me.Message(MessageHud.MessageType.Center, info.Player.GetPlayerName() + " seeks vengeance");
                }
            }
            else
            {
                outline.Refresh(Plugin.GhostOutlineColor.Value, Plugin.GhostOutlineWidth.Value, GhostVisuals.GhostGlowColor);
            }
        }
        s_removeOutlines.Clear();
        foreach (KeyValuePair<Player, Outline> pair in s_remoteOutlines)
        {
            // Outlines go away when their ghost is no longer published or the player object was
            // destroyed.
            if (pair.Key == null || !s_ghosts.ContainsKey(pair.Key))
            {
                s_removeOutlines.Add(pair.Key);
            }
        }
        foreach (Player p in s_removeOutlines)
        {
            s_remoteOutlines[p].Remove();
            s_remoteOutlines.Remove(p);
        }
    }

    public static void Update()
    {
        if (ZNet.instance == null || ZNetScene.instance == null)
        {
            return;
        }
        RefreshGhosts();
        foreach (GhostInfo info in s_ghosts.Values)
        {
            if (!s_fights.ContainsKey(info.Fight))
            {
                StartFight(info);
            }
        }

        double now = ZNet.instance.GetTimeSeconds();
        s_finished.Clear();
        foreach (Fight f in s_fights.Values)
        {
            // A fight is still running while its player is published with the same fight id.
            bool running = f.Player != null && s_ghosts.TryGetValue(f.Player, out GhostInfo ghost) && ghost.Fight == f.Id;
            if (running)
            {
                continue;
            }
            if (!f.Over)
            {
                // The fight just ended - stay calm until the grace period published by the player runs out
                f.Over = true;
                ZDO zdo = f.Player != null && f.Player.m_nview != null ? f.Player.m_nview.GetZDO() : null;
                // CalmUntil is read once, when the end is first seen. A lost fight publishes 0, so
                // it finishes on this same pass.
                f.CalmUntil = zdo != null ? zdo.GetLong(GraceKey, 0) / 1000d : 0d;
            }
            if (now >= f.CalmUntil)
            {
                s_finished.Add(f.Id);
            }
        }
        foreach (int id in s_finished)
        {
            EndFight(s_fights[id]);
            s_fights.Remove(id);
        }

        UpdateRemoteVisuals();
    }

    public static void Reset()
    {
        // Restores spawn points this client owns and removes every outline, leaving no ghost or
        // fight tracked.
        foreach (Fight f in s_fights.Values)
        {
            EndFight(f);
        }
        s_fights.Clear();
        s_alreadySent.Clear();
        foreach (Outline outline in s_remoteOutlines.Values)
        {
            outline.Remove();
        }
        s_remoteOutlines.Clear();
        s_ghosts.Clear();
    }

    /// <summary>
    /// This client's record of one fight: the creatures it sent away with their original spawn
    /// points, and the creatures it calmed.
    /// </summary>
    private class Fight
    {
        public int Id;
        public Player Player;
        public Vector3 Grave;
        public readonly List<KeyValuePair<BaseAI, Vector3>> SentAway = new();
        public readonly HashSet<Character> Calm = new();

        // Set once the ghost's fight is no longer published; creatures stay calm until CalmUntil
        public bool Over;
        public double CalmUntil; // seconds, read from the player's grace value when the fight ends
    }
}
