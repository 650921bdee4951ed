// Stand-in for the game's building pieces (Piece, AutoJumpLedge). A ledge trigger, under a piece
// such as a ladder, hops the local player that walks into it along its forward up onto the step.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public class AutoJumpLedge : MonoBehaviour
{
    public bool m_forwardOnly = true;
    public float m_upVel = 3f;
    public float m_forwardVel = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider collider)
    {
        Character character = collider.GetComponent<Character>();
        if (!character || character != Player.m_localPlayer) return;
        if (m_forwardOnly && Vector3.Dot(character.GetMoveDir(), transform.forward) <= 0f) return;
        character.OnAutoJump(transform.forward, m_upVel, m_forwardVel);
    }
}
