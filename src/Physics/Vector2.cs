/*
 * A mutable 2D float vector used for positions, velocities and forces. The arithmetic methods and
 * operators return new instances, while Rotate and Zero change the vector in place, so clone a
 * shared instance before applying either. It also holds geometry helpers: projection onto another
 * vector, the offset to the nearest point on a segment, and the intersection of two segments.
 */
using System;
using System.Drawing;

namespace Physics
{
    internal class Vector2
    {
        public float X, Y;

        /// <summary>
        /// A negative X is moved into the opposite half-plane by adding pi; a positive X keeps the
        /// raw Atan result. X of zero divides by zero.
        /// </summary>
        public float Angel
        {
            get
            {
                if (this.X < 0)
                {
                    return (float)(Math.Atan(this.Y / this.X) + Math.PI);
                }

                return (float)Math.Atan(this.Y / X);
            }
        }
        public float Length
        {
            get
            {
                return (float)Math.Sqrt(this.Dot(this));
            }
        }
        public Vector2 Unit
        {
            get
            {
                // A zero vector divides by a zero length, which gives NaN components.
                return this.Divide(this.Length);
            }
        }
        public Vector2 Perp
        {
            get
            {
                // Turns the vector 90 degrees: (1,0) becomes (0,1).
                return new Vector2(-this.Y, this.X);
            }
        }
        public System.Drawing.Point Point
        {
            get
            {
                // The casts truncate toward zero, so (2.7,-1.5) becomes (2,-1).
                return new Point((int)this.X, (int)this.Y);
            }
        }
        
        public Vector2(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }
        public Vector2(Point p)
        {
            this.X = p.X;
            this.Y = p.Y;
        }
        public Vector2 Clone()
        {
            return new Vector2(X, Y);
        }
        public Vector2 Add(Vector2 vec)
        {
            return new Vector2(this.X + vec.X, this.Y + vec.Y);
        }
        public Vector2 Subtract(Vector2 vec)
        {
            return new Vector2(this.X - vec.X, this.Y - vec.Y);
        }
        public Vector2 Divide(float c)
        {
            return new Vector2(this.X / c, this.Y / c);
        }
        public Vector2 Multiply(float c)
        {
            return new Vector2(this.X * c, this.Y * c);
        }

        public static Vector2 operator +(Vector2 vec1, Vector2 vec2)
        {
            return vec1.Add(vec2);
        }
        public static Vector2 operator -(Vector2 vec1, Vector2 vec2)
        {
            return vec1.Subtract(vec2);
        }
        public static Vector2 operator /(Vector2 vec, float c)
        {
            return vec.Divide(c);
        }
        public static Vector2 operator *(Vector2 vec, float c)
        {
            return vec.Multiply(c);
        }
        public static Vector2 operator *(float c, Vector2 vec)
        {
            return vec.Multiply(c);
        }

        public float Dot(Vector2 vec)
        {
            return this.X * vec.X + this.Y * vec.Y;
        }
        public float ProjectionCoeff(Vector2 ontoY)
        {
            float top = this.Dot(ontoY);
            float bottom = ontoY.Dot(ontoY);

            // The dot product over the squared length of ontoY; a zero ontoY divides by zero. For
            // (3,4) onto (1,0) the result is 3, so Projection gives (3,0).
            return top / bottom;
        }
        public Vector2 Projection(Vector2 ontoY)
        {
            return this.ProjectionCoeff(ontoY) * ontoY;
        }
        public Vector2 VectorToLine(float x1, float y1, float x2, float y2)
        {
            // Returns the offset from this point to the nearest point on the segment
            // (x1,y1)-(x2,y2). A zero-length segment returns the offset to its single point.
            float length = (float)Math.Sqrt((x1 - x2) * (x1 - x2) + (y1 - y2) * (y1 - y2));
            if (length == 0)
                return new Vector2(x1 - this.X, y1 - this.Y);

            // u is the position of the perpendicular foot along the segment, 0 at A and 1 at B.
            // For point (5,5) and segment (0,0)-(10,0), u is 0.5, the nearest point is (5,0) and
            // the result is (0,-5).
            float u = ((this.X - x1) * (x2 - x1) + (this.Y - y1) * (y2 - y1)) / (length * length);
            if (u < 0f)
            {
                // Closest point is A
                return new Vector2(x1 - this.X, y1 - this.Y);
            }
            else if (u > 1f)
            {
                // Closest point is B
                return new Vector2(x2 - this.X, y2 - this.Y);
            }
            else
            {
                // Closest point is in between A & B
                float intersectionX = x1 + u * (x2 - x1);
                float intersectionY = y1 + u * (y2 - y1);
                return new Vector2(intersectionX - this.X, intersectionY - this.Y);
            }
        }

        public void Rotate(float rads)
        {
            // The new X is held in a temporary because the Y line still needs the old X. With rads
            // of pi/2, (1,0) becomes (0,-1).
            float x = (float)(Math.Cos(rads) * this.X + Math.Sin(rads) * this.Y);
            this.Y = (float)(Math.Cos(rads) * this.Y - Math.Sin(rads) * this.X);
            this.X = x;
        }

        //Returns value as string.
        public override string ToString()
        {
            return "Vector2  X: " + X + ", Y: " + Y;
        }
        //Sets it self to zero.
        public void Zero()
        {
            this.X = 0;
            this.Y = 0;
        }
        public static Vector2 LineIntersection(Vector2 aP1, Vector2 aP2, Vector2 bP1, Vector2 bP2)
        {
            float ax1 = aP1.X;
            float ax2 = aP2.X;
            float bx1 = bP1.X;
            float bx2 = bP2.X;

            float ay1 = aP1.Y;
            float ay2 = aP2.Y;
            float by1 = bP1.Y;
            float by2 = bP2.Y;
            // then you got to watch out for vertical lines or dividing by zero
            float Ca = (by2 - by1) * (ax2 - ax1) - (bx2 - bx1) * (ay2 - ay1);
            // Ca is the cross product of the two direction vectors. Zero means the segments are
            // parallel or collinear, which is reported as null.
            if (Ca == 0)
                return null; //return null if the lines intersect in no points or an infinite amount of points

            // so now lets test if the intersection point if between the endpoint of the lines
            float UaUp = (bx2 - bx1) * (ay1 - by1) - (by2 - by1) * (ax1 - bx1);
            float UbUp = (ax2 - ax1) * (ay1 - by1) - (ay2 - ay1) * (ax1 - bx1);

            // Ua and Ub are positions along segments a and b, and both must lie in [0,1],
            // endpoints included. For a (0,0)-(2,2) and b (0,2)-(2,0), Ca is -8, both are 0.5, and
            // the result is (1,1).
            float Ua = UaUp / Ca;
            float Ub = UbUp / Ca;

            if (0 <= Ua && Ua <= 1 && 0 <= Ub && Ub <= 1)
            {
                float x = ax1 + Ua * (ax2 - ax1);
                float y = ay1 + Ua * (ay2 - ay1);
                return new Vector2(x, y);
            }
            else
                return null;

        }
    }
}
