// Stand-in for Valheim's world objects (ZNetView, ZDO, ZNetScene): not the game's code, and no network. A ZDO
// holds a placed object's saved data; the scene keeps every ZDO and makes its object again on login.
using System.Collections.Generic;
using UnityEngine;

public class ZDO
{
    internal const long LocalOwner = 1L;
    internal readonly string m_prefab;
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();
    private Vector3 m_position;
    private long m_owner = LocalOwner;

    internal ZDO(string prefab, Vector3 position)
    {
        m_prefab = prefab;
        m_position = position;
    }

    public string GetString(string name, string defaultValue = "")
    {
        return m_strings.TryGetValue(name, out string value) ? value : defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return m_floats.TryGetValue(name, out float value) ? value : defaultValue;
    }

    public void Set(string name, string value)
    {
        m_strings[name] = value;
    }

    public void Set(string name, float value)
    {
        m_floats[name] = value;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
    }

    /// <summary>The owner is this client until another is set.</summary>
    public void SetOwner(long uid)
    {
        m_owner = uid;
    }

    public bool IsOwner()
    {
        return m_owner == LocalOwner;
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>Set while the placement ghost is made: an instance without a ZDO.</summary>
    internal static bool m_forceDisableInit;
    /// <summary>The saved ZDO that the next object is being made from.</summary>
    internal static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit) { return; }
        m_zdo = m_initZDO;
        m_initZDO = null;
        if (m_zdo == null)
        {
            m_zdo = new ZDO(name.Replace("(Clone)", ""), transform.position);
            ZNetScene.instance.m_zdos.Add(m_zdo);
        }
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) { ZNetScene.instance.m_instances.Remove(m_zdo); }
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal readonly List<ZDO> m_zdos = new List<ZDO>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) { instance = null; }
    }

    public GameObject GetPrefab(string name)
    {
        return m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    }

    internal void AddPrefab(GameObject prefab)
    {
        m_namedPrefabs[prefab.name] = prefab;
    }
}
