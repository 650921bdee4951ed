/*
 * Base for world objects: a position, a velocity, effect switches that all start off, and Update
 * and Draw steps that each subclass supplies.
 */
namespace Physics.Entities
{
    internal abstract class Entity
    {
        protected Vector2 Velo = new Vector2(0, 0);
        public Vector2 Velocity { get { return Velo; } set { Velo = value; } }

        public Vector2 Position;
        public EffectBools affectedby = new EffectBools(false);

        public abstract void Update(float timeStep);
        public abstract void Draw(SdlDotNet.Surface target);
    }
}
