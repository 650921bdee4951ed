using Physics.Entities.Physics;
using Physics.Entities;

namespace Physics
{
    /// <summary>
    /// Pulls entities toward a point with a force of 10 times mass over distance squared.
    /// </summary>
    internal class GravityWell : PhysicsEffect, Effect
    {
        Vector2 Position;

        public GravityWell(Vector2 position)
        {
            Position = position;
        }

        public GravityWell(System.Drawing.Point position)
        {
            Position = new Vector2(position);
        }

        public void ApplyEffect(PhysicsE E) //for PhysicsE's
        {
            if (E.affectedby.GravityWell && !E.affectedby.Ignored(this))
            {
                float d = (Position - E.Position).Length;
                // Distance is a length and so never negative; the check skips distances of half a
                // pixel or less, where division by d squared would explode.
                if (d > .5f || d < -.5f) //so when they are inside them they dont do something messed up
                {
                    // Dividing by d three times both normalizes the direction and applies 1/d
                    // squared; at d 10, mass 1, the force is 0.1.
                    E.ApplyForce((Position - E.Position) / d / d / d * E.Mass*10);
                }
            }
        }

        /// <summary>
        /// Non-physics entities are ignored.
        /// </summary>
        public void ApplyEffect(Entity E) //for all entities
        {
            if (E is PhysicsE)
                ApplyEffect((PhysicsE)E);
        }
    }
}
