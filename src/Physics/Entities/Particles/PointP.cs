/*
 * PointP draws a particle as a filled circle in its color, or as a single pixel when the radius is
 * 0. WindParticle is a PointP that responds to mouse wind and wraps around the window edges before
 * each move.
 */
using Physics.Entities;
using SdlDotNet;
using Physics.Entities.Physics;

namespace Physics.Entities.Particles
{
    internal class PointP: ParticleE
    {
        public short radius;
        public System.Drawing.Color color = System.Drawing.Color.Green;

        public PointP(Vector2 position, int lifeTime) : base(position, lifeTime) 
        {
            radius = 2; 
        }
        
        /// <summary>
        /// Rebuilt from the position on every Update, so Draw shows where the last update left the
        /// particle; a nonzero radius needs one Update before Draw.
        /// </summary>
        Circle circle;

        public override void Update(float timeStep)
        {
            base.Update(timeStep);
            circle = new Circle(Position.Point,radius);
        }

        public override void Draw(Surface target)
        {
            if (radius == 0)
            {
                target.DrawPixel((int)(Position.X), (int)(Position.Y), color); //drawing a single pixel
                return;
            }
            target.DrawFilledCircle(circle, color); //drawin a circle with radius
        }
    }

    internal class WindParticle : PointP
    {
        public WindParticle(Vector2 position, int lifeTime) : base(position, lifeTime)
        {
            radius = 2;
            color = System.Drawing.Color.DarkSeaGreen;
            affectedby.MouseWind = true;
        }
        
        public override void Update(float timeStep)
        {
            // C# % keeps the sign of the left side, so a negative value stays negative and the
            // window size is added to it: with width 800, X -5 becomes 795, and X 805 becomes 5.
            Position.X = Position.X % Game.videoSize.X;
            if (Position.X < 0)
                Position.X += Game.videoSize.X;
            
            Position.Y = Position.Y % Game.videoSize.Y;
            if (Position.Y < 0)
                Position.Y += Game.videoSize.Y;
            
            // Wrapping runs before the base move, so a particle can sit just outside the window
            // until its next update.
            base.Update(timeStep);
        }
        
        public override void Draw(Surface target)
        {
            base.Draw(target);
        }
    }
}
