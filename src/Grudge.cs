/*
 * Gives a creature that kills a player a lasting grudge. Its network ZDO stores a generated name,
 * a count of player kills and a marked flag. Apply levels the creature up to a configured cap, and
 * OnCreatureDied announces its death to a nearby local player. GetName and HasGrudge read the
 * stored name, and MarkedKey is public so other code can read the flag.
 */
using UnityEngine;

namespace RevengeDeath;

public static class Grudge
{
    /// <summary>
    /// Keys are stable hashes of fixed strings, so every client reads the same ZDO fields.
    /// </summary>
    private static readonly int NameKey = "RevengeDeath_GrudgeName".GetStableHashCode();
    private static readonly int WinsKey = "RevengeDeath_GrudgeWins".GetStableHashCode();
    public static readonly int MarkedKey = "RevengeDeath_Marked".GetStableHashCode();

    private static readonly string[] Epithets =
    {
        "Gravemaker", "Bonebreaker", "Skullsplitter", "Soulreaver", "Widowmaker",
        "Oathbreaker", "Deathbringer", "Hearthbane", "Ravenfeeder", "Shieldbreaker",
        "Corpsemaker", "Dreadborn", "Unforgiven", "Wraithmaker", "Spiritbane"
    };

    public static string GetName(Character c)
    {
        var zdo = c != null && c.m_nview != null ? c.m_nview.GetZDO() : null;
        // No view or ZDO reads as "", the same as an unnamed creature.
        return zdo == null ? "" : zdo.GetString(NameKey, "");
    }

    public static bool HasGrudge(Character c)
    {
        return !string.IsNullOrEmpty(GetName(c));
    }

    public static void Apply(Character enemy, Player player)
    {
        // Bosses, dead or missing creatures and a disabled setting get no grudge.
        if (!Plugin.GrudgeEnabled.Value || enemy == null || enemy.IsDead() || enemy.IsBoss())
        {
            return;
        }
        var nview = enemy.m_nview;
        if (nview == null || !nview.IsValid())
        {
            return;
        }
        // ZDO writes are made only by the owner. If claiming ownership does not take effect at
        // once, the grudge is skipped.
        if (!nview.IsOwner())
        {
            nview.ClaimOwnership();
        }
        if (!nview.IsOwner())
        {
            return;
        }
        var zdo = nview.GetZDO();
        int wins = zdo.GetInt(WinsKey, 0) + 1;
        zdo.Set(WinsKey, wins);
        zdo.Set(MarkedKey, true);

        string name = zdo.GetString(NameKey, "");
        // The name is chosen once, on the first win, for example "Troll the Widowmaker". Later
        // wins keep it.
        if (string.IsNullOrEmpty(name))
        {
            name = enemy.GetHoverName() + " the " + Epithets[Random.Range(0, Epithets.Length)];
            zdo.Set(NameKey, name);
        }

        // The level is one above the star count, so the cap is GrudgeMaxStars + 1. With a setting
        // of 2 the cap is level 3, and a level 3 creature only "remembers you".
        int ceiling = Plugin.GrudgeMaxStars.Value + 1;
        bool grew = enemy.GetLevel() < ceiling;
        if (grew)
        {
            enemy.SetLevel(enemy.GetLevel() + 1);
            // Raising the level is followed by a full heal to the new maximum health.
            enemy.SetHealth(enemy.GetMaxHealth());
        }
        if (player != null)
        {
            player.Message(MessageHud.MessageType.TopLeft,
                grew ? name + " grows stronger" : name + " remembers you");
        }
        Plugin.Log.LogInfo(string.Format(
            "[RevengeDeath] Grudge: {0} has beaten a player {1} time(s), now level {2}", name, wins, enemy.GetLevel()));
    }

    public static void OnCreatureDied(Character c)
    {
        string name = GetName(c);
        // Only creatures with a stored grudge name are reported.
        if (string.IsNullOrEmpty(name))
        {
            return;
        }
        Plugin.Log.LogInfo("[RevengeDeath] Grudge settled: " + name + " died");
        var player = Player.m_localPlayer;
        // The message shows only when the local player is within 50 metres, while the log entry is
        // written regardless.
        if (player != null && Vector3.Distance(player.transform.position, c.transform.position) < 50f)
        {
            player.Message(MessageHud.MessageType.TopLeft, name + " has fallen. The grudge is settled");
        }
    }
}
