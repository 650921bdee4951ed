// Stand-in for the game's Utils: the helpers the plug-in calls.
using UnityEngine;

public static class Utils
{
    /// <summary>The object's name less the "(Clone)" an instantiated prefab carries.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)");
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float x = a.x - b.x, z = a.z - b.z;
        return Mathf.Sqrt(x * x + z * z);
    }
}
