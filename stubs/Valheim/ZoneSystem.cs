// Stand-in for the game's world height and water (ZoneSystem, Floating, LiquidType): a flat sea at
// ZoneSystem.m_waterLevel, and the ground height read off the terrain colliders.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    protected void Awake()
    {
        instance = this;
    }

    protected void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>The height of the terrain under p, found by a ray straight down from high above.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        RaycastHit hit;
        height = 0f;
        if (!Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out hit, 20000f,
            LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)) return false;
        height = hit.point.y;
        return true;
    }
}

public enum LiquidType
{
    Water,
    All
}

public static class Floating
{
    /// <summary>The liquid surface's height over p; -10000 where there is none (no world). The sea has no waves here.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All)
    {
        return ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : -10000f;
    }
}
