// Stand-in for the game's creature AI (BaseAI, MonsterAI): on the owning peer, each physics step a
// creature follows its m_follow target or, with none, wanders near home (its patrol point when one
// is set, else where it woke) by steering its Character; a ridden one is left to its rider.
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_randomMoveRange = 4f;
    public float m_randomMoveInterval = 5f;

    protected Character m_character;
    protected ZNetView m_nview;
    private bool m_alerted;
    private Vector3 m_spawnPoint;
    private Vector3 m_randomMoveTarget;
    private float m_randomMoveTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_spawnPoint = transform.position;
    }

    /// <summary>A ridden creature goes where its rider steers it (SetMoveDir), not where its AI would.</summary>
    protected virtual void FixedUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_character.HaveRider()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual void UpdateAI(float dt)
    {
        IdleMovement(dt);
    }

    /// <summary>
    /// Every m_randomMoveInterval seconds a new spot within m_randomMoveRange of home is picked and
    /// walked to at half speed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void IdleMovement(float dt)
    {
        ZDO zdo = m_nview.GetZDO();
        Vector3 home = zdo.GetBool(ZDOVars.s_patrol, false) ? zdo.GetVec3(ZDOVars.s_patrolPoint, m_spawnPoint) : m_spawnPoint;
        m_randomMoveTimer -= dt;
        if (m_randomMoveTimer <= 0f)
        {
            m_randomMoveTimer = m_randomMoveInterval;
            m_randomMoveTarget = home + new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f)) * m_randomMoveRange;
        }
        MoveTo(m_randomMoveTarget, 0.5f);
    }

    /// <summary>Steers toward target at the given share of full speed, stopping within 0.5 m.</summary>
    protected void MoveTo(Vector3 target, float speed)
    {
        Vector3 dir = target - transform.position;
        dir.y = 0f;
        if (dir.magnitude < 0.5f) StopMoving();
        else m_character.SetMoveDir(dir.normalized * speed);
    }

    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
    }

    public bool IsAlerted() { return m_alerted; }

    /// <summary>Makes where the creature stands its home: the "stay" order.</summary>
    public void SetPatrolPoint()
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_patrol, true);
        zdo.Set(ZDOVars.s_patrolPoint, transform.position);
    }
}

public class MonsterAI : BaseAI
{
    public GameObject m_follow;

    /// <summary>Keeps within 3 m of the followed object; with nothing to follow, idles.</summary>
    protected override void UpdateAI(float dt)
    {
        if (!m_follow)
        {
            IdleMovement(dt);
            return;
        }
        Vector3 to = m_follow.transform.position - transform.position;
        to.y = 0f;
        if (to.magnitude > 3f) MoveTo(m_follow.transform.position, 1f);
        else StopMoving();
    }
}
