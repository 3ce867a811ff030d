// Stand-in for the game's network layer, not the real game: one process is one client. Every
// networked object has a ZDO (its synced values) made when its ZNetView wakes, owned by the client
// that made it; objects that another client made are made through StandIn.FromClient. Ownership
// of an object passes on a claim only while its owner's player is not in the world.
using System.Collections.Generic;
using UnityEngine;

public struct ZDOID
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public static ZDOID None => default;

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => UserID.GetHashCode() * 31 + ID.GetHashCode();
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;

    public ZDO(ZDOID uid, long owner)
    {
        m_uid = uid;
        m_owner = owner;
    }

    public ZDOID m_uid;

    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;

    // A ZDOID value is kept under two keys: its user id and its id.
    public static KeyValuePair<int, int> GetHashZDOID(string name) =>
        new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());

    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, int value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public void Set(int hash, long value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, Vector3 value) => m_values[hash] = value;

    public void Set(KeyValuePair<int, int> hash, ZDOID id)
    {
        Set(hash.Key, id.UserID);
        Set(hash.Value, (long)id.ID);
    }

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public ZDOID GetZDOID(KeyValuePair<int, int> hash) => new ZDOID(GetLong(hash.Key), (uint)GetLong(hash.Value));

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T t ? t : defaultValue;
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<long, uint> m_nextIds = new Dictionary<long, uint>();
    internal readonly long m_sessionID;
    internal long m_maker; // the client whose objects are being made

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        m_maker = sessionID;
    }

    internal ZDO CreateNewZDO()
    {
        m_nextIds.TryGetValue(m_maker, out uint last);
        m_nextIds[m_maker] = last + 1;
        ZDO zdo = new ZDO(new ZDOID(m_maker, last + 1), m_maker);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    internal void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo.m_uid);
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO();
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    // A destroyed networked object takes its ZDO with it.
    private void OnDestroy()
    {
        ZNetScene.instance.m_instances.Remove(m_zdo);
        ZDOMan.instance.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.GetOwner() == ZDOMan.instance.m_sessionID;

    public void ClaimOwnership()
    {
        long owner = m_zdo.GetOwner();
        if (!Player.GetAllPlayers().Exists(p => p.m_nview.IsValid() && p.m_nview.GetZDO().GetOwner() == owner))
            m_zdo.SetOwner(ZDOMan.instance.m_sessionID);
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public readonly List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view.gameObject : null;
    }
}

public class ZNet
{
    public static ZNet instance;

    // Network time follows the frame clock.
    public double GetTimeSeconds() => Time.time;
}
