/*
 * Each application adds an arrow particle from the entity's position to its position plus 25 times
 * its velocity.
 */
using Physics.Entities;
using Physics.Entities.Particles;

namespace Physics
{
    class VelocityDraw : PhysicsEffect, Effect
    {
        public void ApplyEffect(Physics.Entities.Physics.PhysicsE E)
        {
            ApplyEffect((Entity)E);
        }
        public void ApplyEffect(Entity E)
        {
            if (E.affectedby.VelocityDraw && !E.affectedby.Ignored(this))
            {
                EntityManager.Add(new LineP(E.Position, E.Position + E.Velocity * 25, -1));
            }
        }
    }
}
