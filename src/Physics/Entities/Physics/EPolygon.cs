/*
 * A polygon physics entity whose shape is a set of local points placed on screen by rotating them
 * by Rotation and then offsetting by Position. Draw picks how to render from the point count: one
 * point is a pixel, two are a line, and three or more are a filled polygon. The bounding-box
 * fields are refreshed in CreatePoly, which Draw calls only for three or more points.
 */
namespace Physics.Entities.Physics
{
    partial class EPolygon : PhysicsE
    {
        public System.Drawing.Color color;
        private Vector2[] pts;

        #region Collision Control Variables
        public float maxX;
        public float minX;
        public float maxY;
        public float minY;
        #endregion

        public EPolygon(Vector2[] screenPoints, System.Drawing.Color color)
        {
            Initalize(screenPoints, color);

            // This constructor leaves the position to SetCenterOfMass. The other one sets Position
            // from the center it is given.
            SetCenterOfMass();
        }

        public EPolygon(Vector2[] points, System.Drawing.Color color, Vector2 center)
        {
            Initalize(points, color);

            Position = center.Clone();
        }

        private void Initalize(Vector2[] points, System.Drawing.Color color)
        {
            // pts is a new array, so replacing entries in the caller's array later does not change
            // this shape.
            pts = new Vector2[points.Length];
            for (int i = 0; i < points.Length; i++)
                pts[i] = points[i].Clone();

            this.color = color;
            StaticCollisions = true;
        }

        public override float RMass
        {
            get
            {
                // A fixed value, the same for every polygon whatever its size or points.
                return 1000;
            }
        }

        private SdlDotNet.Polygon CreatePoly()
        {
            short[] xPts = new short[pts.Length];
            short[] yPts = new short[pts.Length];
            Vector2 pos = new Vector2(0, 0);

            for (int i = 0; i < xPts.Length; i++)
            {
                // Each point is rotated about the local origin before the offset. For example,
                // with zero rotation and Position (100,50), local point (10,-5) lands at (110,45).
                // The cast to short then truncates any fractional part.
                pos = pts[i].Clone();
                pos.Rotate(Rotation);
                pos += Position;

                xPts[i] = (short)pos.X;
                yPts[i] = (short)pos.Y;
            }
            // The box is refreshed here as a side effect, so it is only current after this polygon
            // has been drawn with three or more points.
            CreateBindingBox();
            return new SdlDotNet.Polygon(xPts, yPts);
        }
        private void CreateBindingBox()
        {
            Vector2[] screen = screenPoints;
            
            // With no points the box keeps its previous values.
            if(screen.Length == 0) return;

            this.maxX = screen[0].X;
            this.minX = screen[0].X;
            this.maxY = screen[0].Y;
            this.minY = screen[0].Y;

            foreach (Vector2 v in screen)
            {
                if (maxX < v.X)    maxX = v.X;
                if (minX > v.X)    minX = v.X;
                if (maxY < v.Y)    maxY = v.Y;
                if (minY > v.Y)    minY = v.Y;
            }
        }
        public override void Draw(SdlDotNet.Surface target)
        {
            Vector2[] screen = screenPoints;
            if (this.pts == null) return;
            else if (this.pts.Length == 1)
                target.DrawPixel((int)screen[0].X, (int)screen[0].Y, color);
            else if(this.pts.Length == 2)
                target.DrawLine(new SdlDotNet.Line((short)screen[0].X,(short)screen[0].Y,(short)screen[1].X,(short)screen[1].Y),color,true);
            else 
            {
                SdlDotNet.Polygon poly = CreatePoly();
                target.DrawFilledPolygon(poly, this.color);

                // When antiAliasingOn is set, the polygon is drawn again as an outline on top of
                // the fill.
                if(antiAliasingOn)
                    target.DrawPolygon(poly, this.color, true);
            }
        }
    }
}
