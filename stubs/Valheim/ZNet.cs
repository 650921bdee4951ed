// Stand-in for the game's network classes (ZNet, ZDOMan, ZDO, ZNetView, ZDOVars): one peer's view
// of the shared objects. Each networked object has a ZDO holding its owner's session id and its
// synced values; this peer owns what carries its own session id. Other peers are stood in by
// setting a ZDO's owner to their session id.
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Opens this peer's session: a new ZDOMan with a session id of its own.</summary>
    protected void Awake()
    {
        instance = this;
        new ZDOMan(new System.Random().Next(1, int.MaxValue));
    }

    protected void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    /// <summary>A new object is owned by the peer that creates it.</summary>
    public ZDO CreateNewZDO()
    {
        ZDO zdo = new ZDO();
        zdo.SetOwner(s_sessionID);
        return zdo;
    }
}

public class ZDO
{
    private long m_owner;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public long GetOwner() { return m_owner; }

    public void SetOwner(long uid) { m_owner = uid; }

    public bool IsOwner() { return m_owner == ZDOMan.GetSessionID(); }

    public void Set(string name, long value) { m_values[name] = value; }

    public void Set(string name, int value) { m_values[name] = value; }

    public void Set(string name, bool value) { m_values[name] = value; }

    public void Set(string name, Vector3 value) { m_values[name] = value; }

    public long GetLong(string name, long defaultValue) { return Get(name, defaultValue); }

    public int GetInt(string name, int defaultValue) { return Get(name, defaultValue); }

    public bool GetBool(string name, bool defaultValue) { return Get(name, defaultValue); }

    public Vector3 GetVec3(string name, Vector3 defaultValue) { return Get(name, defaultValue); }

    /// <summary>A value stored under the name with another type reads as unset.</summary>
    private T Get<T>(string name, T defaultValue)
    {
        object value;
        return m_values.TryGetValue(name, out value) && value is T ? (T)value : defaultValue;
    }
}

/// <summary>The names of the synced values the game's classes share.</summary>
public static class ZDOVars
{
    public static readonly string s_patrol = "patrol";
    public static readonly string s_patrolPoint = "patrolPoint";
}

/// <summary>
/// Ties a GameObject to its ZDO. Awake makes a new ZDO owned by this peer, once a session is open
/// (ZNet added first); without one the view is not valid.
/// </summary>
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    protected void Awake()
    {
        if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO();
    }

    public bool IsValid() { return m_zdo != null; }

    public ZDO GetZDO() { return m_zdo; }

    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }

    public void ClaimOwnership()
    {
        if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
}
