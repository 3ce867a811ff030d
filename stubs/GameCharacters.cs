// Stand-in for the game's characters, AI and status effects, not the real game: plain rules that
// let the plugin run. A hit is applied at once where it lands; health at zero means death, checked
// on the hit and on every frame by the owner. A creature's death drops its loot and removes it; a
// player's normal death graves what is left in its inventory. Status effects are kept as data:
// they do not run out by their ttl, and hits do not apply their modifiers.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit }

    public float m_damage;
    public ZDOID m_attacker;
    public HitType m_hitType;

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public static readonly int s_dead = "dead".GetStableHashCode();

    public string m_name = "";
    public float m_health = 10f; // max health at level 1
    public bool m_boss;
    public bool m_tamed;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public HitData m_lastHit;
    public bool m_isDead;
    private int m_level = 1;
    private float m_currentHealth;
    private SEMan m_seman;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan();
        m_currentHealth = GetMaxHealth();
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update()
    {
        if (!m_isDead && m_currentHealth <= 0f && m_nview.IsOwner())
            OnDeath();
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public ZDOID GetZDOID() => m_nview.GetZDO().m_uid;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_isDead;
    public float GetHealth() => m_currentHealth;
    public void SetHealth(float health) => m_currentHealth = health;
    public float GetMaxHealth() => m_health * m_level;
    public int GetLevel() => m_level;
    public void SetLevel(int level) => m_level = level;
    public string GetHoverName() => m_name;
    public SEMan GetSEMan() => m_seman;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * 2f;

    public virtual void Message(MessageHud.MessageType type, string msg) { }

    // The hit goes to the client that applies it; in this one-process world that is here.
    public void Damage(HitData hit) => RPC_Damage(ZDOMan.instance.m_sessionID, hit);

    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_isDead)
            return;
        m_lastHit = hit;
        m_currentHealth -= hit.m_damage;
        if (m_currentHealth <= 0f)
            OnDeath();
    }

    public void Heal(float hp, bool showText = true) => m_currentHealth = Mathf.Min(m_currentHealth + hp, GetMaxHealth());

    public virtual void OnDeath()
    {
        m_isDead = true;
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null)
        {
            foreach (KeyValuePair<GameObject, int> pair in drop.GenerateDropList())
            {
                for (int i = 0; i < pair.Value; i++)
                    Object.Instantiate(pair.Key, transform.position, Quaternion.identity);
            }
        }
        Object.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;
    public ItemDrop.ItemData m_hiddenLeftItem;
    public ItemDrop.ItemData m_hiddenRightItem;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public void EquipItem(ItemDrop.ItemData item) => item.m_equipped = true;

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            item.m_equipped = false;
    }

    // Sheathing: the equipped weapon and shield are put away and remembered as hidden.
    public void HideHandItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            if (item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon)
                m_hiddenRightItem = item;
            else if (item.m_equipped && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                m_hiddenLeftItem = item;
            else
                continue;
            item.m_equipped = false;
        }
    }

    public void ShowHandItems(bool onlyRightHand, bool duringAttack)
    {
        if (m_hiddenRightItem != null)
            m_hiddenRightItem.m_equipped = true;
        m_hiddenRightItem = null;
        if (onlyRightHand)
            return;
        if (m_hiddenLeftItem != null)
            m_hiddenLeftItem.m_equipped = true;
        m_hiddenLeftItem = null;
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null || !m_inventory.AddItem(drop.m_itemData))
            return false;
        Object.Destroy(go);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData;
    public GameObject m_tombstone;
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_spawnEffects = new EffectList();
    public float m_autoPickupRange = 2f;

    protected override void Awake()
    {
        base.Awake();
        m_customData = new Dictionary<string, string>();
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    protected override void Update()
    {
        base.Update();
        if (this == m_localPlayer)
            AutoPickup(Time.deltaTime);
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_name;

    // What the local player is shown is printed, e.g. "[Center] text".
    public override void Message(MessageHud.MessageType type, string msg)
    {
        if (this == m_localPlayer)
            Console.WriteLine($"[{type}] {msg}");
    }

    // Items on the ground within reach are pulled in and picked up.
    public void AutoPickup(float dt)
    {
        if (IsDead())
            return;
        foreach (ItemDrop item in ItemDrop.s_instances.ToArray())
        {
            if (Vector3.Distance(item.transform.position, transform.position) > m_autoPickupRange)
                continue;
            item.transform.position = transform.position;
            Pickup(item.gameObject);
        }
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    // Called by the game once the player has loaded in.
    public void OnSpawned() { }

    // The normal death: what is left in the inventory, but quest items, goes into a tombstone.
    public override void OnDeath()
    {
        m_isDead = true;
        if (m_inventory.GetAllItems().Exists(item => !item.m_shared.m_questItem))
        {
            UnequipAllItems();
            GameObject tomb = Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
            tomb.GetComponent<Container>().GetInventory().MoveInventoryToGrave(m_inventory);
            PlayerProfile profile = Game.instance.GetPlayerProfile();
            tomb.GetComponent<TombStone>().Setup(profile.GetName(), profile.GetPlayerID());
        }
        Message(MessageHud.MessageType.Center, "You died");
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

    public void SetBool(int hash, bool value) => m_bools[hash] = value;
}

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> s_instances = new List<BaseAI>();

    public Character m_character;
    public ZNetView m_nview;
    public Vector3 m_spawnPoint;
    private bool m_alerted;

    private void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public static List<BaseAI> GetAllInstances() => s_instances;

    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAlerted() => m_alerted;

    // Wild creatures and players are enemies; a tamed creature is no player's enemy.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b || a.IsPlayer() == b.IsPlayer())
            return false;
        Character creature = a.IsPlayer() ? b : a;
        return !creature.IsTamed();
    }

    // The creature leaves the world.
    public void MoveAwayAndDespawn(float dt, bool run) => Object.Destroy(gameObject);
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
}

public class StaticTarget : MonoBehaviour { }

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public string m_tooltip = "";
    public bool m_flashIcon;
    public bool m_isNew = true;

    public int NameHash() => name.GetStableHashCode();
}

public class SE_Stats : StatusEffect
{
    public Skills.SkillType m_modifyAttackSkill;
    public float m_damageModifier = 1f;
}

public class Skills
{
    public enum SkillType { None = 0, All = 999 }
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    // A copy of the template is added, in place of any effect of the same name.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        RemoveStatusEffect(statusEffect.NameHash(), true);
        StatusEffect copy = Object.Instantiate(statusEffect);
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) =>
        m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;
}
