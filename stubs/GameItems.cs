// Stand-in for the game's items, containers, graves, loot drops and effects, not the real game:
// plain rules that let the plugin run. An inventory holds width x height items; a grave takes
// every unequipped, non-quest item however many there are.
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// Counts whole items against width x height, with no stacking or slot positions, whereas the
    /// game's inventory adds to existing stacks and places items in grid slots.
    /// </summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (m_inventory.Count >= m_width * m_height)
            return false;
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public void RemoveUnequipped() => m_inventory.RemoveAll(item => !item.m_equipped && !item.m_shared.m_questItem);

    public void MoveInventoryToGrave(Inventory original)
    {
        foreach (ItemDrop.ItemData item in original.m_inventory.ToArray())
        {
            if (item.m_equipped || item.m_shared.m_questItem)
                continue;
            m_inventory.Add(item);
            original.m_inventory.Remove(item);
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    internal static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();

    // Each item in the world is its own item.
    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        s_instances.Add(this);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public class ItemData
    {
        public enum ItemType { None, Material, OneHandedWeapon, Shield, Trophy }

        public SharedData m_shared = new SharedData();
        public bool m_equipped;

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    public class SharedData
    {
        public string m_name = "";
        public bool m_questItem;
        public ItemData.ItemType m_itemType;
        public Sprite[] m_icons = new Sprite[0];
    }
}

public class Container : MonoBehaviour
{
    public int m_width = 4;
    public int m_height = 2;
    private Inventory m_inventory;

    private void Awake() => m_inventory = new Inventory(m_width, m_height);

    public Inventory GetInventory() => m_inventory;

    public bool TakeAll(Humanoid character)
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (character.GetInventory().AddItem(item))
                m_inventory.RemoveItem(item);
        }
        return m_inventory.GetAllItems().Count == 0;
    }
}

public class TombStone : MonoBehaviour
{
    public StatusEffect m_lootStatusEffect;
    public string m_ownerName = "";
    public long m_ownerId;

    public void Setup(string ownerName, long ownerUID)
    {
        m_ownerName = ownerName;
        m_ownerId = ownerUID;
    }

    public bool Interact(Humanoid character, bool hold, bool alt) => GetComponent<Container>().TakeAll(character);
}

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    private void Awake() => m_character = GetComponent<Character>();

    // Each drop is rolled by its chance.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (Random.value < drop.m_chance)
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, Random.Range(drop.m_amountMin, drop.m_amountMax + 1)));
        }
        return list;
    }

    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }
}

public class ObjectDB
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();

    public GameObject GetItemPrefab(string name) => m_items.Find(item => item.name == name);
}

public class Ragdoll : MonoBehaviour { }

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null)
    {
        List<GameObject> created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null)
                continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            // Every created effect is parented to baseParent when one is given, whereas the game
            // parents only the effects marked to attach.
            if (baseParent != null)
                go.transform.SetParent(baseParent);
            created.Add(go);
        }
        return created.ToArray();
    }

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}
