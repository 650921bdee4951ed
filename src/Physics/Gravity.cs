using Physics.Entities;

namespace Physics
{
    class Gravity : PhysicsEffect, Effect
    {
        /// <summary>
        /// Acceleration in pixels per step squared; positive Y points down the screen.
        /// </summary>
        public static Vector2 Force = new Vector2(0.0f, 0.05f);

        public void ApplyEffect(Physics.Entities.Physics.PhysicsE E)
        {
            if (E.affectedby.Gravity && !E.affectedby.Ignored(this))
            {
                //Just O*M, as oppossed to O*M*D
                //because being higher up shouldn't apply extra
                //force - it will hit the ground at the same speed.
                E.ApplyForce(E.Mass*Force);
            }
        }

        public void ApplyEffect(Entity E)
        {
            if (E is Physics.Entities.Physics.PhysicsE)
            {
                ApplyEffect((Physics.Entities.Physics.PhysicsE)E);
            }
        }
    }
}
