// Stand-in for the game's CharacterAnimEvent: on a character's visual, beside its Animator. In the
// animator's IK pass each foot of a character on the ground is set onto the surface under it: fully
// while the animated sole is at the visual's base, fading out m_footDownMax above it (a lifted foot).
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    public bool m_footIK = true;
    public float m_footOffset = 0.1f;
    public float m_footDownMax = 0.4f;

    private Character m_character;
    private Animator m_animator;
    private static int s_footMask;

    protected void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponent<Animator>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAnimatorIK(int layerIndex)
    {
        if (!m_footIK || !m_character || !m_character.IsOnGround()) return;
        if (s_footMask == 0) s_footMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        FootIK(AvatarIKGoal.LeftFoot);
        FootIK(AvatarIKGoal.RightFoot);
    }

    private void FootIK(AvatarIKGoal goal)
    {
        Vector3 foot = m_animator.GetIKPosition(goal);
        RaycastHit hit;
        // The ray runs from m_footDownMax above the foot to m_footDownMax below it.
        if (!Physics.Raycast(foot + Vector3.up * m_footDownMax, Vector3.down, out hit, m_footDownMax * 2f, s_footMask,
            QueryTriggerInteraction.Ignore)) return;
        float sole = transform.InverseTransformPoint(foot - transform.up * m_footOffset).y;
        m_animator.SetIKPositionWeight(goal, 1f - Mathf.Clamp01(sole / m_footDownMax));
        m_animator.SetIKPosition(goal, new Vector3(foot.x, hit.point.y + m_footOffset, foot.z));
    }
}
