/*
 * Draws an arrow from a particle's Position to a fixed destination. Update rebuilds the shaft line
 * and the triangular head from the current Position, and Draw renders both in the chosen color.
 */
using System;
using System.Drawing;
using SdlDotNet;
using Physics.Entities;

namespace Physics.Entities.Particles
{
    class LineP : ParticleE
    {
        Triangle tri;
        Line line;
        Vector2 dest;
        public Color color = Color.Green;
        public float LengthScale = 0.5f;
        public float MaxArrowLength = 20f;
        public float MinArrowLength = 0;
        public LineP(Vector2 fromVec, Vector2 toVec, bool canDie) : base(fromVec, canDie)
        {
            // Cloned so that later changes to the caller's vector do not move the arrow head.
            this.dest = toVec.Clone();
        }
        public LineP(Vector2 fromVec, Vector2 toVec, int lifeTime)
            : base(fromVec, lifeTime)
        {
            this.dest = toVec.Clone();
        }
        public override void Update(float timeStep)
        {
            base.Update(timeStep);
            if ((this.Position - this.dest).Length <= 0)
                return;
            // The head length is half the distance, clamped to the Min and Max arrow lengths. A
            // 100-unit arrow gives 50, which is clamped to 20.
            float leng = (this.Position - this.dest).Length*LengthScale;
            if (leng > MaxArrowLength)
                leng = MaxArrowLength;
            else if (leng < MinArrowLength)
                leng = MinArrowLength;
            // shaft points from the tip back toward Position. For (0,0) to (100,0), shaft is
            // (-20,0), arrow1 is (0,-10), and the head's base corners are (80,-10) and (80,10).
            Vector2 shaft = (this.Position - this.dest).Unit * leng;
            Vector2 arrow1 = shaft.Perp / 2;
            Vector2 point2 = dest + shaft + arrow1;
            Vector2 point3 = dest + shaft - arrow1;

            this.line = new Line(this.Position.Point, this.dest.Point);
            this.tri = new Triangle(this.dest.Point, point2.Point, point3.Point);
        }
        public override void Draw(SdlDotNet.Surface target)
        {
            target.DrawLine(line, color);
            // Corners that truncate to the same Point would make a degenerate triangle, so the
            // head is skipped.
            if (!tri.Point2.Equals(tri.Point3))
                target.DrawFilledTriangle(tri, color);
        }
    }
}
