/*
 * Pushes physics entities in the direction of a mouse drag. The start point is fixed at
 * construction, and UpdateTo moves the end point. Each application adds a force of (to −
 * from)/2000 times the entity's mass, so every affected entity gets the same acceleration whatever
 * its mass. It only acts on entities whose affectedby allows MouseAccel and does not ignore this
 * instance.
 */
namespace Physics
{
    class MouseAccel : PhysicsEffect
    {
        Vector2 from;
        Vector2 to;
        public Vector2 fromPosition
        {
            get { return from.Clone(); }
        }

        public MouseAccel(Vector2 fromPosition)
        {
            from = fromPosition.Clone();
            to = fromPosition.Clone();
        }
        public void UpdateTo(Vector2 toPosition)
        {
            to = toPosition.Clone();
        }

        #region IPhysicsEffect Members

        public void ApplyEffect(Entities.Physics.PhysicsE E)
        {
            // to equals from until UpdateTo is called, so applying before then pushes nothing.
            if (E.affectedby.MouseAccel && !E.affectedby.Ignored(this))
            {
                // For example, a drag of 200 pixels to the right gives (200,0)/2000 = (0.1,0). For
                // an entity of mass 5, that becomes a force of (0.5,0).
                Vector2 change = this.to - this.from;
                change /= 2000;

                E.ApplyForce(change * E.Mass);
            }
        }

        #endregion

        #region IEffect Members

        /// <summary>
        /// Entities that are not PhysicsE are ignored. PhysicsE entities go to the overload above.
        /// </summary>
        public void ApplyEffect(Entities.Entity E)
        {
            if(E is Entities.Physics.PhysicsE)
                ApplyEffect((Entities.Physics.PhysicsE)E);
        }

        #endregion
    }
}
