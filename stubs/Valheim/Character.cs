// Stand-in for the game's Character: a body (Rigidbody, CapsuleCollider, ZNetView added before it)
// that the owning peer walks each physics step. A short ray down finds the ground; on it the body
// moves at its move direction times m_speed, carried by the ground body's point velocity, and an
// idle body is sprung back to its kept spot on that body at 10 m/s per metre of offset. In the air
// it keeps only its own speed: ground lost without a jump carries it 0.2 s longer (the ground-force
// timer), a jump (upward speed m_jumpForce) not at all. Ground steeper than the slide angle (45) is
// no footing: the body slides down it. Water comes from Floating.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private const float StepHeight = 0.5f;
    private static readonly List<Character> s_characters = new List<Character>();
    private static int s_groundMask;

    public float m_speed = 5f;
    public float m_jumpForce = 8f;
    public float m_swimDepth = 1.5f;
    public float m_health = 100f;
    public bool m_flying;
    public bool m_tamed;
    public GameObject m_visual;
    public Transform m_eye;
    public int InNumShipVolumes;
    // States the game's input, combat and debug code sets; the host sets them here.
    public bool m_dodging, m_staggering, m_knockedBack, m_attacking, m_sitting, m_debugFlying, m_intro, m_teleporting;

    protected Rigidbody m_body;
    protected ZNetView m_nview;
    private CapsuleCollider m_collider;
    private Vector3 m_moveDir;
    private Vector3 m_currentVel;
    private bool m_groundContact;
    private float m_lastGroundTouch;
    private float m_groundForceTimer;
    private Collider m_lastGroundCollider;
    private Rigidbody m_lastGroundBody;
    private Rigidbody m_lastAttachBody;
    private Vector3 m_lastAttachPos;
    private readonly RaycastHit[] m_groundHits = new RaycastHit[16];

    protected virtual void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_nview = GetComponent<ZNetView>();
        m_eye = new GameObject("EyePos").transform;
        m_eye.SetParent(transform, false);
        m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters()
    {
        return s_characters;
    }

    /// <summary>
    /// Only the peer that owns the character moves it; on the others its body is kinematic, kept
    /// where its owner puts it.
    /// </summary>
    protected virtual void FixedUpdate()
    {
        bool owner = m_nview.IsValid() && m_nview.IsOwner();
        m_body.isKinematic = !owner;
        if (!owner) return;
        float dt = Time.fixedDeltaTime;
        UpdateGroundContact(dt);
        if (!IsDead()) UpdateWalking(dt);
    }

    /// <summary>
    /// The ray starts a step's height above the feet and reaches 0.05 below them, 0.3 while the
    /// body stood on ground the step before, so it keeps to a slope or stair going down. The
    /// nearest surface hit is the last ground collider; it is footing only up to the slide angle,
    /// and not for a body rising off it faster than 1 m/s (a jump). Ground lost without a jump
    /// starts the ground-force timer (0.2 s).
    /// </summary>
    private void UpdateGroundContact(float dt)
    {
        bool wasOnGround = m_groundContact;
        m_groundContact = false;
        m_groundForceTimer -= dt;
        Vector3 feet = m_body.position;
        RaycastHit hit;
        if (FindGround(feet, wasOnGround ? 0.3f : 0.05f, out hit))
        {
            m_lastGroundCollider = hit.collider;
            Rigidbody body = hit.collider.attachedRigidbody;
            Vector3 vel = m_body.linearVelocity;
            bool leaving = vel.y - (body ? body.GetPointVelocity(hit.point).y : 0f) > 1f;
            if (!leaving && Vector3.Angle(hit.normal, Vector3.up) <= GetSlideAngle())
            {
                m_groundContact = true;
                m_lastGroundBody = body;
                feet.y = hit.point.y;
                m_body.position = feet;
            }
            else if (!leaving && hit.point.y > feet.y)
            {
                // Kept out of the steep surface; what pushes into it is taken off, so gravity
                // slides the body down along it.
                feet.y = hit.point.y;
                m_body.position = feet;
                m_body.linearVelocity = vel - hit.normal * Mathf.Min(0f, Vector3.Dot(vel, hit.normal));
            }
        }
        if (m_groundContact) m_groundForceTimer = 0f;
        else if (wasOnGround) m_groundForceTimer = 0.2f;
        m_lastGroundTouch = m_groundContact ? 0f : m_lastGroundTouch + dt;
    }

    private bool FindGround(Vector3 feet, float reach, out RaycastHit ground)
    {
        if (s_groundMask == 0)
        {
            s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle", "blocker");
        }
        ground = default(RaycastHit);
        float best = float.MaxValue;
        int count = Physics.RaycastNonAlloc(new Ray(feet + Vector3.up * StepHeight, Vector3.down), m_groundHits,
            StepHeight + reach, s_groundMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count && i < m_groundHits.Length; i++)
        {
            Collider c = m_groundHits[i].collider;
            // The body's own colliders and those it ignores are no ground.
            if (!c || c.attachedRigidbody == m_body || (m_collider && Physics.GetIgnoreCollision(m_collider, c))) continue;
            if (m_groundHits[i].distance < best)
            {
                best = m_groundHits[i].distance;
                ground = m_groundHits[i];
            }
        }
        return best < float.MaxValue;
    }

    /// <summary>
    /// The body's horizontal speed is the character's own walking speed, over the ground: on the
    /// ground it becomes the move direction times m_speed, in the air it is kept as it was. So a
    /// body leaving a moving deck keeps only its own speed. Gravity is on at every step.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWalking(float dt)
    {
        m_body.useGravity = true;
        Vector3 targetVel = m_moveDir * m_speed;
        if (IsOnGround()) m_currentVel = new Vector3(targetVel.x, 0f, targetVel.z);
        Vector3 vel = new Vector3(m_currentVel.x, IsOnGround() ? 0f : m_body.linearVelocity.y, m_currentVel.z);
        ApplyGroundForce(ref vel, targetVel);
        m_body.linearVelocity = vel;
    }

    /// <summary>
    /// On the ground the body moves with the ground body's point velocity; off it, while the
    /// ground-force timer runs, with its horizontal part. Walking, or on new ground, the kept spot
    /// is where the body stands, in the ground body's space; idle, the body is pulled back to it
    /// horizontally at 10 m/s per metre. Off the ground no spot is kept.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void ApplyGroundForce(ref Vector3 vel, Vector3 targetVel)
    {
        Rigidbody ground = m_lastGroundBody;
        Vector3 position = m_body.position;
        if (!IsOnGround() || !ground)
        {
            m_lastAttachBody = null;
            if (ground && m_groundForceTimer > 0f)
            {
                Vector3 carry = ground.GetPointVelocity(position);
                vel += new Vector3(carry.x, 0f, carry.z);
            }
            return;
        }
        vel += ground.GetPointVelocity(position);
        if (targetVel.magnitude > 0.01f || m_lastAttachBody != ground)
        {
            m_lastAttachBody = ground;
            m_lastAttachPos = ground.transform.InverseTransformPoint(position);
            return;
        }
        Vector3 pull = ground.transform.TransformPoint(m_lastAttachPos) - position;
        pull.y = 0f;
        vel += pull * 10f;
    }

    /// <summary>
    /// From the ground only (an attack takes a forced jump): the upward speed becomes m_jumpForce,
    /// whatever the body had.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (!IsOnGround() || IsDead() || (!force && InAttack())) return;
        Vector3 vel = m_body.linearVelocity;
        vel.y = m_jumpForce;
        LeaveGround(vel);
    }

    /// <summary>A ledge's hop from the ground: upVel up, and forwardVel more along dir.</summary>
    public void OnAutoJump(Vector3 dir, float upVel, float forwardVel)
    {
        if (!IsOnGround() || IsDead()) return;
        m_currentVel += new Vector3(dir.x, 0f, dir.z) * forwardVel;
        Vector3 vel = m_body.linearVelocity;
        vel.y = upVel;
        LeaveGround(vel);
    }

    private void LeaveGround(Vector3 vel)
    {
        m_body.linearVelocity = vel;
        m_groundContact = false;
    }

    /// <summary>The steepest ground, in degrees, a character stands on; players and creatures alike.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSlideAngle()
    {
        return 45f;
    }

    public void SetMoveDir(Vector3 dir) { m_moveDir = dir; }

    public Vector3 GetMoveDir() { return m_moveDir; }

    public bool IsOnGround() { return m_groundContact; }

    public Collider GetLastGroundCollider() { return m_lastGroundCollider; }

    public Ship GetStandingOnShip()
    {
        return IsOnGround() && m_lastGroundBody ? m_lastGroundBody.GetComponent<Ship>() : null;
    }

    public BaseAI GetBaseAI() { return GetComponent<BaseAI>(); }

    public bool IsPlayer() { return this is Player; }

    public virtual bool IsAttached() { return false; }

    /// <summary>A creature with a saddle whose seat a player is attached to.</summary>
    public bool HaveRider()
    {
        Sadle sadle = GetComponentInChildren<Sadle>();
        return sadle && sadle.HaveValidUser();
    }

    public bool IsTamed() { return m_tamed; }

    public bool IsDead() { return m_health <= 0f; }

    public bool IsFlying() { return m_flying; }

    public bool InWater() { return Floating.GetLiquidLevel(transform.position) > transform.position.y; }

    private bool InLiquidSwimDepth() { return Floating.GetLiquidLevel(transform.position) - transform.position.y > m_swimDepth; }

    public bool IsSwimming() { return InLiquidSwimDepth() && !IsOnGround(); }

    public bool InDodge() { return m_dodging; }

    public bool IsStaggering() { return m_staggering; }

    public bool IsKnockedBack() { return m_knockedBack; }

    public bool InAttack() { return m_attacking; }

    public bool IsSitting() { return m_sitting; }

    public bool IsDebugFlying() { return m_debugFlying; }

    public bool InIntro() { return m_intro; }

    public bool IsTeleporting() { return m_teleporting; }
}
