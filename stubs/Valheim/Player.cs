// Stand-in for the game's Player: a Character the local peer steers (Player.m_localPlayer, set by
// the host) that can attach to a seat. Attached, the body is kinematic and kept on the attach point;
// AttachStop sets it down at the seat's detach offset.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Character
{
    public static Player m_localPlayer;

    private bool m_attached;
    private bool m_attachedToBed;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;

    protected override void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        base.OnDestroy();
    }

    protected override void FixedUpdate()
    {
        if (m_attached)
        {
            FollowAttachPoint();
            return;
        }
        base.FixedUpdate();
    }

    private void FollowAttachPoint()
    {
        if (!m_attachPoint) return;
        transform.position = m_attachPoint.position;
        transform.rotation = m_attachPoint.rotation;
    }

    /// <summary>Sits the player on attachPoint; detachOffset, in its space, is where AttachStop sets him down.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStart(Transform attachPoint, bool isBed, Vector3 detachOffset)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachedToBed = isBed;
        m_detachOffset = detachOffset;
        m_body.linearVelocity = Vector3.zero;
        m_body.isKinematic = true;
        FollowAttachPoint();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        m_attached = false;
        m_attachedToBed = false;
        m_attachPoint = null;
        m_body.isKinematic = false;
        m_body.linearVelocity = Vector3.zero;
    }

    public override bool IsAttached() { return m_attached; }

    public Transform GetAttachPoint() { return m_attachPoint; }

    public bool InBed() { return m_attached && m_attachedToBed; }
}
