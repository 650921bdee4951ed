// Stands in for SdlDotNet's Circle, Line, Triangle and Polygon: plain values that Surface draws with SDL_gfx.
using System.Drawing;

namespace SdlDotNet
{
    public struct Circle
    {
        internal short x, y, r;

        public Circle(Point center, short radius)
        {
            x = (short)center.X;
            y = (short)center.Y;
            r = radius;
        }
    }

    public struct Line
    {
        internal short x1, y1, x2, y2;

        public Line(short x1, short y1, short x2, short y2)
        {
            this.x1 = x1;
            this.y1 = y1;
            this.x2 = x2;
            this.y2 = y2;
        }

        public Line(Point from, Point to)
            : this((short)from.X, (short)from.Y, (short)to.X, (short)to.Y)
        {
        }
    }

    public struct Triangle
    {
        internal Point point1, point2, point3;

        public Triangle(Point point1, Point point2, Point point3)
        {
            this.point1 = point1;
            this.point2 = point2;
            this.point3 = point3;
        }

        public Point Point2 { get { return point2; } }
        public Point Point3 { get { return point3; } }
    }

    public struct Polygon
    {
        internal short[] xs, ys;

        public Polygon(short[] xPositions, short[] yPositions)
        {
            xs = xPositions;
            ys = yPositions;
        }
    }
}
