namespace Physics.Entities.Physics
{
    partial class EPolygon
    {
        /// <summary>
        /// The points turned by Rotation and moved to Position, as CreatePoly places them.
        /// </summary>
        public Vector2[] screenPoints
        {
            get
            {
                Vector2[] screen = new Vector2[pts.Length];
                for (int i = 0; i < pts.Length; i++)
                {
                    screen[i] = pts[i].Clone();
                    screen[i].Rotate(Rotation);
                    screen[i] += Position;
                }
                return screen;
            }
        }

        /// <summary>
        /// Moves Position to the centroid of the area and keeps the points relative to it; with
        /// no area (one or two points, or all in a line) the mean of the points is used.
        /// </summary>
        private void SetCenterOfMass()
        {
            float area = 0;
            Vector2 center = new Vector2(0, 0);
            Vector2 mean = new Vector2(0, 0);
            for (int i = 0; i < pts.Length; i++)
            {
                Vector2 a = pts[i];
                Vector2 b = pts[(i + 1) % pts.Length];
                float cross = a.X * b.Y - b.X * a.Y;
                area += cross;
                center += (a + b) * cross;
                mean += a;
            }
            Position = area != 0 ? center / (3 * area) : mean / pts.Length;

            for (int i = 0; i < pts.Length; i++)
                pts[i] -= Position;
        }
    }
}
