/*
 * Contract for anything that acts on an entity when it is applied.
 */
namespace Physics
{
    interface Effect
    {
        void ApplyEffect(Entities.Entity E);
    }
}
