// Stand-in for the game's Ship: a Rigidbody (moved by the host) with a ZNetView, its deck colliders
// and one trigger collider as its volume. Each physics step the characters standing in the volume
// are counted in (Character.InNumShipVolumes) and those that left are counted out.
using System.Collections.Generic;
using UnityEngine;

public class Ship : MonoBehaviour
{
    private static readonly List<Ship> s_ships = new List<Ship>();
    private readonly List<Character> m_inside = new List<Character>();
    private ZNetView m_nview;
    private Collider m_volume;

    protected void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_ships.Add(this);
    }

    protected void OnDestroy()
    {
        s_ships.Remove(this);
        foreach (Character c in m_inside) if (c) c.InNumShipVolumes--;
        m_inside.Clear();
    }

    protected void FixedUpdate()
    {
        if (!m_volume)
        {
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (c.isTrigger) { m_volume = c; break; }
            }
        }
        m_inside.RemoveAll(c => !c);
        foreach (Character c in Character.GetAllCharacters())
        {
            Vector3 p = c.transform.position;
            // ClosestPoint gives the point itself when it lies inside the volume.
            bool inside = m_volume && m_volume.enabled && (m_volume.ClosestPoint(p) - p).sqrMagnitude < 1e-6f;
            if (inside == m_inside.Contains(c)) continue;
            if (inside) m_inside.Add(c);
            else m_inside.Remove(c);
            c.InNumShipVolumes += inside ? 1 : -1;
        }
    }

    public bool IsOwner()
    {
        return m_nview.IsOwner();
    }

    public bool IsPlayerInBoat(Player player)
    {
        return player && m_inside.Contains(player);
    }

    /// <summary>The ship the local player is in.</summary>
    public static Ship GetLocalShip()
    {
        foreach (Ship ship in s_ships)
        {
            if (ship.IsPlayerInBoat(Player.m_localPlayer)) return ship;
        }
        return null;
    }
}
