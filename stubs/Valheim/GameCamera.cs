// Stand-in for the game's GameCamera: each frame, after the bodies moved, a base point follows the
// local player with a lag (a critically damped spring of m_smoothness seconds), and the camera
// stands m_distance behind the eye above it, pulled in front of anything in between.
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f;
    public float m_smoothness = 0.1f;

    private Vector3 m_playerPos;
    private Vector3 m_playerVel;
    private static int s_blockMask;

    protected void Awake()
    {
        instance = this;
    }

    protected void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    protected void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        UpdateBaseOffset(player, Time.deltaTime);
        Vector3 eyePos = m_playerPos + GetCameraBaseOffset(player);
        Vector3 end = eyePos - player.transform.forward * m_distance;
        CollideRay2(eyePos, ref end);
        transform.position = end;
        transform.rotation = player.transform.rotation;
    }

    /// <summary>A jump of more than 10 m (the first frame, a teleport) is taken at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBaseOffset(Player player, float dt)
    {
        Vector3 target = player.transform.position;
        if (Vector3.Distance(m_playerPos, target) > 10f)
        {
            m_playerPos = target;
            m_playerVel = Vector3.zero;
            return;
        }
        m_playerPos = new Vector3(
            Mathf.SmoothDamp(m_playerPos.x, target.x, ref m_playerVel.x, m_smoothness, 999f, dt),
            Mathf.SmoothDamp(m_playerPos.y, target.y, ref m_playerVel.y, m_smoothness, 999f, dt),
            Mathf.SmoothDamp(m_playerPos.z, target.z, ref m_playerVel.z, m_smoothness, 999f, dt));
    }

    /// <summary>The eye above the player's feet.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetCameraBaseOffset(Player player)
    {
        return player.m_eye.position - player.transform.position;
    }

    /// <summary>Moves end to just short (0.2 m) of the first solid surface between eyePos and end.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CollideRay2(Vector3 eyePos, ref Vector3 end)
    {
        if (s_blockMask == 0) s_blockMask = LayerMask.GetMask("Default", "static_solid", "piece", "terrain", "vehicle");
        Vector3 dir = end - eyePos;
        float distance = dir.magnitude;
        RaycastHit hit;
        if (distance < 0.01f || !Physics.Raycast(eyePos, dir / distance, out hit, distance, s_blockMask,
            QueryTriggerInteraction.Ignore)) return false;
        end = eyePos + dir / distance * Mathf.Max(0f, hit.distance - 0.2f);
        return true;
    }
}
