/*
 * An Effect that also acts directly on a physics entity through ApplyEffect.
 */
namespace Physics
{
    internal interface PhysicsEffect : Effect
    {
        void ApplyEffect(Entities.Physics.PhysicsE E);
    }
}
