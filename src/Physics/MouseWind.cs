/*
 * Applies Stokes-style drag to balls relative to a wind velocity set by a mouse drag. The wind
 * velocity is a tenth of the vector from the drag start to the current point, and it is zero until
 * both points are set. Non-physics entities that accept the wind simply take that velocity.
 */
using System;
using Physics.Entities;

namespace Physics
{
    class MouseWind : PhysicsEffect, Effect
    {
        public float AirViscosity = 0.00002f;
        private Vector2 from = null, to = null;
        public Vector2 fromPosition { get { return from.Clone(); } }
        public MouseWind()
        {
            this.Zero();
        }
        public MouseWind(Vector2 fromPosition)
        {
            this.from = fromPosition.Clone();
        }
        public void UpdateTo(Vector2 toPosition)
        {
            this.to = toPosition.Clone();
        }
        public void Zero()
        {
            this.to = null;
            this.from = null;
        }
        public void ApplyEffect(Physics.Entities.Physics.PhysicsE E)
        {
            if (E.affectedby.MouseWind && !E.affectedby.Ignored(this) && E is Physics.Entities.Physics.Ball)
            {
                Physics.Entities.Physics.Ball P = (Physics.Entities.Physics.Ball)E;
                // The drag is -6·π·radius·AirViscosity times the ball's velocity relative to the
                // wind, so with no wind it acts as plain air friction. A PhysicsE that is not a
                // Ball is left unchanged.
                P.ApplyForce(-(6.0f * (float)Math.PI) * P.Radius * AirViscosity * (P.Velocity - getVelocity()));
            }
        }
        public void ApplyEffect(Entity E)
        {
            if (E is Physics.Entities.Physics.PhysicsE)
            {
                ApplyEffect((Physics.Entities.Physics.PhysicsE)E);
            }
            else if (E.affectedby.MouseWind && !E.affectedby.Ignored(this))
            {
                E.Velocity = getVelocity();
            }
        }
        private Vector2 getVelocity()
        {
            if (to == null || from == null)
                return new Vector2(0, 0);
            // Dragging from (0,0) to (50,20) gives a wind velocity of (5,2).
            return (to - from) / 10;
        }
    }
}
