// Stand-in for the game's world, session and HUD, not the real game: the game instance and
// profile, zones (flat ground, a water level, global keys), the HUD parts the plugin touches, and
// StandIn, which does the game's part for whatever drives the stand-ins (the example, the tests):
// it starts a fresh world, steps frames and makes players, creatures and items.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.UI;

public class Game
{
    public static Game instance;
    public bool m_shuttingDown;
    private readonly PlayerProfile m_profile = new PlayerProfile("Player", 1);

    public PlayerProfile GetPlayerProfile() => m_profile;

    public void Shutdown() => m_shuttingDown = true;
}

public class PlayerProfile
{
    private readonly string m_playerName;
    private readonly long m_playerID;

    public PlayerProfile(string name, long id)
    {
        m_playerName = name;
        m_playerID = id;
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;
}

public enum GlobalKeys { DeathsDontDropGrave, KeepOnlyEquipOnDeath, NoUnequippedDeathItems, NoDeathPenalty }

public class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public float m_groundHeight = 32f; // the stand-in's ground is flat
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
    public float GetGroundHeight(Vector3 p) => m_groundHeight;
}

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

public static class StringExtensionMethods
{
    // The same value on every run and every client.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = 17;
            foreach (char c in text)
                hash = hash * 31 + c;
            return hash;
        }
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Hud
{
    public static Hud instance;
    public Image m_damageScreen;
}

public class DamageText
{
    public static DamageText instance;

    public enum TextType { Normal, Bonus }

    public void ShowText(TextType type, Vector3 pos, string text, bool mySelf = false) => Console.WriteLine($"[{type}] {text}");
}

/// <summary>Per-object material overrides: the value each shader property is shown with.</summary>
public class MaterialMan
{
    public static MaterialMan instance;
    public readonly Dictionary<GameObject, Dictionary<int, Color>> m_overrides = new Dictionary<GameObject, Dictionary<int, Color>>();

    public void SetValue(GameObject go, int nameID, Color value, bool update = false)
    {
        if (!m_overrides.TryGetValue(go, out Dictionary<int, Color> values))
            m_overrides[go] = values = new Dictionary<int, Color>();
        values[nameID] = value;
    }

    public void ResetValue(GameObject go, int nameID)
    {
        if (m_overrides.TryGetValue(go, out Dictionary<int, Color> values))
            values.Remove(nameID);
    }
}

/// <summary>
/// Enemy bars: each frame a bar is added for every character that TestShow lets through and that
/// is the player's enemy; a bar's hover timer grows each frame and the bar goes after a few seconds.
/// </summary>
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 10f;
    public float m_hoverShowDuration = 5f;
    public readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    public class HudData
    {
        public Character m_character;
        public float m_hoverTimer;
    }

    private void Awake() => instance = this;

    private void Update() => UpdateHuds(Player.m_localPlayer, Time.deltaTime);

    public bool TestShow(Character c, bool isVisible) =>
        isVisible && Player.m_localPlayer != null &&
        Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) < m_maxShowDistance;

    public void UpdateHuds(Player player, float dt)
    {
        if (player == null)
            return;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c != player && !m_huds.ContainsKey(c) && TestShow(c, true) && BaseAI.IsEnemy(player, c))
                m_huds[c] = new HudData { m_character = c };
        }
        foreach (KeyValuePair<Character, HudData> pair in new List<KeyValuePair<Character, HudData>>(m_huds))
        {
            pair.Value.m_hoverTimer += dt;
            if (pair.Key == null || pair.Key.IsDead() || pair.Value.m_hoverTimer > m_hoverShowDuration)
                m_huds.Remove(pair.Key);
        }
    }
}

public static class StandIn
{
    /// <summary>Ends the last world, if any, and starts a fresh one in which this client has the given id.</summary>
    public static void Start(long sessionID = 1)
    {
        foreach (GameObject go in GameObject.s_scene.ToArray())
            Object.Destroy(go);
        Time.time = 0f;
        Time.deltaTime = 0f;
        Player.m_localPlayer = null;
        ZDOMan.instance = new ZDOMan(sessionID);
        ZNet.instance = new ZNet();
        ZNetScene.instance = new ZNetScene();
        ZoneSystem.instance = new ZoneSystem();
        ObjectDB.instance = new ObjectDB();
        Game.instance = new Game();
        DamageText.instance = new DamageText();
        MaterialMan.instance = new MaterialMan();
        Image damage = new GameObject("DamageScreen").AddComponent<Image>();
        damage.transform.SetParent(new GameObject("Hud").transform);
        Hud.instance = new Hud { m_damageScreen = damage };
        new GameObject("EnemyHud", typeof(EnemyHud));
    }

    /// <summary>One frame: the clock advances and every live behaviour updates.</summary>
    public static void Step(float dt = 0.1f)
    {
        Time.deltaTime = dt;
        Time.time += dt;
        foreach (MonoBehaviour behaviour in MonoBehaviour.s_live.ToArray())
        {
            if (behaviour != null && behaviour.enabled)
                behaviour.Call("Update");
        }
    }

    public static void Run(float seconds, float dt = 0.1f)
    {
        for (int i = (int)Math.Round(seconds / dt); i > 0; i--)
            Step(dt);
    }

    /// <summary>An asset object: nothing on it wakes or updates; instances of it do.</summary>
    public static GameObject Prefab(string name, params Type[] components) => new GameObject(name, true, components);

    /// <summary>Objects made inside belong to another client, which made them and owns them.</summary>
    public static T FromClient<T>(long userID, Func<T> make)
    {
        ZDOMan.instance.m_maker = userID;
        try
        {
            return make();
        }
        finally
        {
            ZDOMan.instance.m_maker = ZDOMan.instance.m_sessionID;
        }
    }

    public static GameObject Item(string name, ItemDrop.ItemData.ItemType type)
    {
        GameObject prefab = Prefab(name, typeof(ItemDrop));
        ItemDrop.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_itemType = type;
        shared.m_icons = new[] { new Sprite { name = name } };
        return prefab;
    }

    /// <summary>A copy of the item, for an inventory.</summary>
    public static ItemDrop.ItemData ItemData(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material) =>
        Item(name, type).GetComponent<ItemDrop>().m_itemData.Clone();

    /// <summary>A player; this client's own player becomes the local player.</summary>
    public static Player NewPlayer(string name, Vector3 position)
    {
        GameObject prefab = Body(Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(ZSyncAnimation), typeof(Player)));
        Player template = prefab.GetComponent<Player>();
        template.m_name = name;
        template.m_health = 100f;
        template.m_tombstone = Prefab("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
        StatusEffect loot = ScriptableObject.CreateInstance<StatusEffect>();
        loot.m_icon = new Sprite { name = "tombstone" };
        template.m_tombstone.GetComponent<TombStone>().m_lootStatusEffect = loot;
        template.m_deathEffects.m_effectPrefabs = new[]
        {
            new EffectList.EffectData { m_prefab = Prefab("vfx_player_death") },
            new EffectList.EffectData { m_prefab = Prefab("player_ragdoll", typeof(Ragdoll)) }
        };
        template.m_spawnEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Prefab("vfx_spawn") } };
        Player player = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<Player>();
        if (player.m_nview.IsOwner())
            Player.m_localPlayer = player;
        return player;
    }

    /// <summary>A wild creature that drops the given trophy by the given chance.</summary>
    public static Character NewCreature(string name, Vector3 position, float health = 100f, GameObject trophy = null, float trophyChance = 1f)
    {
        GameObject prefab = Body(Prefab(name, typeof(ZNetView), typeof(Rigidbody), typeof(ZSyncAnimation),
            typeof(Character), typeof(MonsterAI), typeof(CharacterDrop)));
        Character template = prefab.GetComponent<Character>();
        template.m_name = name;
        template.m_health = health;
        if (trophy != null)
            prefab.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy, m_chance = trophyChance });
        return Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<Character>();
    }

    public static void Hit(Character attacker, Character target, float damage) =>
        target.Damage(new HitData { m_damage = damage, m_attacker = attacker.GetZDOID(), m_hitType = HitData.HitType.EnemyHit });

    // A skinned body: a readable box mesh, 1 x 2 x 1, with normals pointing out from its middle.
    private static GameObject Body(GameObject prefab)
    {
        Vector3[] vertices = new Vector3[8];
        Vector3[] normals = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            vertices[i] = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) * 2f, (i >> 2 & 1) - 0.5f);
            normals[i] = vertices[i] - new Vector3(0f, 1f, 0f);
            normals[i].Normalize();
        }
        GameObject body = Prefab("Body", typeof(SkinnedMeshRenderer));
        body.transform.SetParent(prefab.transform, false);
        body.GetComponent<SkinnedMeshRenderer>().sharedMesh = new Mesh { name = "body", vertices = vertices, normals = normals };
        return prefab;
    }
}
