namespace Physics
{
    /// <summary>
    /// Adds an overload for physics bodies, chosen when the argument is typed as PhysicsE.
    /// </summary>
    interface PhysicsEffect : Effect
    {
        void ApplyEffect(Entities.Physics.PhysicsE E);
    }
}
