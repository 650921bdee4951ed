/*
 * Keeps the live entity lists in three groups: players, other physics entities and particles. Add
 * and Remove only queue an entity into a pending list. Update moves the pending entries into or
 * out of the active lists at the start of each step, so callers can add or remove while the active
 * lists are being iterated. Physics runs before particles on each step. Draw paints physics
 * entities, then players, then particles, so particles end up on top.
 */
using System.Collections.Generic;

namespace Physics.Entities
{
    internal static class EntityManager
    {
        private static List<Particles.ParticleE> ParticlesToAdd = new List<Particles.ParticleE>();
        private static List<Particles.ParticleE> ActiveParticles = new List<Particles.ParticleE>();
        private static List<Particles.ParticleE> ParticlesToRemove = new List<Particles.ParticleE>();

        private static List<Physics.PhysicsE> PhysicsEToAdd = new List<Physics.PhysicsE>();
        private static List<Physics.PhysicsE> ActivePhysicsE = new List<Physics.PhysicsE>();
        private static List<Physics.PhysicsE> PhysicsEToRemove = new List<Physics.PhysicsE>();

        private static List<Physics.Player> PlayersToAdd = new List<Physics.Player>();
        private static List<Physics.Player> ActivePlayers = new List<Physics.Player>();
        private static List<Physics.Player> PlayersToRemove = new List<Physics.Player>();

        public static void Add(Entity E)
        {
            // Player is tested before PhysicsE, so a Player that is also a PhysicsE goes only to
            // the player list. An entity matching none of the three types is silently dropped.
            if (E is Physics.Player)
                PlayersToAdd.Add((Physics.Player)E);
            else if(E is Particles.ParticleE)
                ParticlesToAdd.Add((Particles.ParticleE)E);
            else if (E is Physics.PhysicsE)
                PhysicsEToAdd.Add((Physics.PhysicsE)E);
        }
        public static void Remove(Entity E)
        {
            if (E is Physics.Player)
                PlayersToRemove.Add((Physics.Player)E);
            else if (E is Particles.ParticleE)
                ParticlesToRemove.Add((Particles.ParticleE)E);
            else if (E is Physics.PhysicsE)
                PhysicsEToRemove.Add((Physics.PhysicsE)E);
        }


        public static void Draw(SdlDotNet.Surface target)
        {
            foreach (Physics.PhysicsE p in ActivePhysicsE)
                p.Draw(target);
            foreach (Physics.Player p in ActivePlayers)
                p.Draw(target);
            foreach(Particles.ParticleE p in ActiveParticles)
                p.Draw(target);
        }

        public static void HandleInput()
        {
            EffectsManager.Input();

            //player input
            foreach (Physics.Player p in ActivePlayers)
                p.Input();
        }

        /// <summary>
        /// Queued changes apply only here, so an entity added after Update is not drawn or updated
        /// until the next Update call.
        /// </summary>
        public static void Update(float timeStep)
        {
            UpdatePhysics(timeStep);
            UpdateParticles(timeStep);
        }

        private static void UpdatePhysics(float timeStep)
        {
            //physicse and Players
            foreach (Physics.Player p in PlayersToAdd)
                ActivePlayers.Add(p);
            // The pending list is cleared after it is moved, so each entity is applied once.
            // Adding the same entity twice before an Update still puts it in the active list
            // twice.
            PlayersToAdd.Clear();

            foreach (Physics.Player p in PlayersToRemove)
                ActivePlayers.Remove(p);
            PlayersToRemove.Clear();

            foreach (Physics.PhysicsE p in PhysicsEToAdd)
                ActivePhysicsE.Add(p);
            PhysicsEToAdd.Clear();

            foreach (Physics.PhysicsE p in PhysicsEToRemove)
                ActivePhysicsE.Remove(p);
            PhysicsEToRemove.Clear(); 
            
            // PhysicsUpdater gets the current active lists again on each step, after this step's
            // adds and removes.
            Physics.PhysicsUpdater.CreateLists(ActivePlayers, ActivePhysicsE);
            Physics.PhysicsUpdater.Update(timeStep);
        }

        private static void UpdateParticles(float timeStep)
        {

            //particles
            foreach (Particles.ParticleE p in ParticlesToAdd)
                ActiveParticles.Add(p);
            ParticlesToAdd.Clear();

            foreach (Particles.ParticleE p in ParticlesToRemove)
                ActiveParticles.Remove(p);
            ParticlesToRemove.Clear();

            foreach (Particles.ParticleE p in ActiveParticles)
            {
                // Effects are applied before the particle's own update, so this step's update
                // already reflects them.
                EffectsManager.Apply(p);
                p.Update(timeStep);
            }

            // Dead particles are only queued here. They stay in ActiveParticles, and are still
            // drawn, until the start of the next Update removes them.
            foreach (Particles.ParticleE p in ActiveParticles)
                if (p.isDead) ParticlesToRemove.Add(p);
        }


        public static void ClearParticles()
        {
            // Only the active list is emptied. Particles still waiting in ParticlesToAdd join on
            // the next Update, and pending removals become no-ops.
            ActiveParticles.Clear();
        }
    }
}
