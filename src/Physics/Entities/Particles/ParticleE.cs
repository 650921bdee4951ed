/*
 * Base for short-lived moving points. It records a birth tick and a death tick, and each update
 * marks the particle dead once the death tick is reached, then moves it by its velocity.
 */
using Physics.Entities;

namespace Physics.Entities.Particles
{
    internal abstract class ParticleE : Entity
    {
        private long deathTime;
        private long birthTime;
        public bool isDead;

        private bool canDie;

        /// <summary>
        /// Here the death tick equals the birth tick, so with canDie true the particle is dead on
        /// the first update after the clock advances; false keeps it alive.
        /// </summary>
        public ParticleE(Vector2 position, bool canDie)
        {
            Position = position.Clone();
            birthTime = Game.TickCount;
            deathTime = birthTime;
            this.canDie = canDie;
        }
        public ParticleE(Vector2 position, int lifeTime)
        {
            Position = position.Clone();
            birthTime = Game.TickCount;
            deathTime = birthTime + lifeTime;
            canDie = true;
        }

        public override void Update(float timeStep)
        {
            if (canDie)
            {
                long time = Game.TickCount;
                // Example: born at tick 1000 with lifeTime 500, the particle is dead from tick
                // 1500 on.
                isDead = time > birthTime && time >= deathTime; //ignores negative ticks
            }
            Position += Velo;
        }
    }
}
