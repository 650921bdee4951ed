/*
 * Detects and resolves contacts between balls, polygons and the screen edges. The public entry
 * points dispatch on runtime type. Each GetInfoAt or ScreenInfoAt routine returns a contact point
 * and normal, or null when there is no contact, and a handler then applies an impulse. The static
 * path treats the other side as immovable and moves only one body. Static counters tally checks
 * and resolved contacts, and two flags change how balls are tested.
 */
namespace Physics.Entities.Physics {
	static class CollisionHandler {
		/// <summary>
		/// CollisionChecks is raised by every GetInfoAt and ScreenInfoAt call; ValidCollisions is
		/// raised for each contact that reaches a handler.
		/// </summary>
		public static int CollisionChecks = 0;
		public static int ValidCollisions = 0;
		/// <summary>
		/// When set, ball–ball tests use positions and velocities predicted one timeStep ahead
		/// instead of the current ones.
		/// </summary>
		public static bool futureCollisions = false;
		/// <summary>
		/// When set, ball–polygon tests are split into sub-steps according to how far the ball
		/// moves in the step.
		/// </summary>
		public static bool subDivideOnSpeed = false;

		// Entity Collision Chooser

		public static void HandleCollisionAt(PhysicsE E1, PhysicsE E2, float timeStep) {
			// The checks are separate ifs rather than a chain. Mixed pairs are reordered so the
			// ball is always the first argument, and pairs of any other types do nothing.
			if (E1 is Ball && E2 is Ball)
				HandleCollisionAt((Ball)E1, (Ball)E2, timeStep);
			if (E1 is Ball && E2 is EPolygon)
				HandleCollisionAt((Ball)E1, (EPolygon)E2, timeStep);
			if (E2 is Ball && E1 is EPolygon)
				HandleCollisionAt((Ball)E2, (EPolygon)E1, timeStep);
			if (E1 is EPolygon && E2 is EPolygon)
				HandleCollisionAt((EPolygon)E1, (EPolygon)E2, timeStep);
		}

		public static void HandleScreenCollisionAt(PhysicsE E, float timeStep) {
			// ScreenInfoAt returns null while the entity is inside the screen, and the static
			// handler returns early on null.
			if (E is Ball)
				HandleStaticCollisionAt((Ball)E, ScreenInfoAt((Ball)E, timeStep), timeStep);
			if (E is EPolygon)
				HandleStaticCollisionAt((EPolygon)E, ScreenInfoAt((EPolygon)E, timeStep), timeStep);
		}

		// Collision Handling

		private static void HandleCollisionAt(Ball Ball1, Ball Ball2, float timeStep) {
			// Just handle the one that is static if one is static
			if (Ball1.StaticCollisions && Ball2.StaticCollisions && !(Ball1 is Player) && !(Ball2 is Player))
				return;

			// The returned normal is Pos1 − Pos2, pointing from ball 2 toward ball 1.
			CollisionInfo info = GetInfoAt(Ball1, Ball2, timeStep);
			if (info == null)
				return;
			ValidCollisions++;

			// Ball 1 is static
			if (Ball1.StaticCollisions) {
				// And ball 2 is as well
				if (Ball1 is Player && Ball2.StaticCollisions) {
					// A Player among two static balls bounces off the other one as if it were a
					// wall, and the other ball is left untouched.
					HandleStaticCollisionAt(Ball1, info, timeStep);
					return;
				} else {
					// The normal is flipped to point toward ball 2, because ball 2 is now the one
					// pushed away from ball 1.
					info.Normal = -1 * info.Normal;
					HandleStaticCollisionAt(Ball2, info, timeStep);
					return;
				}
			}
			// Ball 2 is static
			else if (Ball2.StaticCollisions) {
				// And ball 1 is as well
				if (Ball2 is Player && Ball1.StaticCollisions) {
					info.Normal = -1 * info.Normal;
					HandleStaticCollisionAt(Ball2, info, timeStep);
					return;
				} else {
					HandleStaticCollisionAt(Ball1, info, timeStep);
					return;
				}
			}

			float m1 = Ball1.Mass;
			float m2 = Ball2.Mass;
			float CoR = (Ball1.CoR + Ball2.CoR) / 2;
			Vector2 Pn = info.Normal;
			Vector2 V1 = Ball1.VelocityAt(timeStep);
			Vector2 V2 = Ball2.VelocityAt(timeStep);

			// Standard two-body impulse, with the unnormalised normal cancelled by dividing by
			// Pn·Pn. For masses 1 and 1, CoR 0.6, V1 = (−1,0), V2 = (1,0) and Pn = (10,0): Vj = 32
			// and j = 0.16, so V1 becomes (0.6,0) and V2 becomes (−0.6,0).
			float Vj = -(CoR + 1) * (V1 - V2).Dot(Pn);
			float j = Vj / (Pn.Dot(Pn) * (1 / m1 + 1 / m2));

			// ApplyImpulse adds straight to velocity without using mass, so the division by each
			// mass happens here.
			Ball1.ApplyImpulse((j / m1) * Pn, info.Point);
			Ball2.ApplyImpulse((-j / m2) * Pn, info.Point);
		}

		private static void HandleCollisionAt(Ball Ball, EPolygon Poly, float timeStep) {
			if (Ball.StaticCollisions && Poly.StaticCollisions && !(Ball is Player)) {
				return;
			}

			if (subDivideOnSpeed) {
				// Sub-steps are the distance moved in the step divided by the radius, plus one,
				// truncated. A radius of 20 moving 50 gives 3 checks, at one third, two thirds and
				// the full step.
				int splits = (int)((Ball.Position - Ball.PositionAt(timeStep)).Length / Ball.Radius + 1);
				for (int i = 1; i <= splits; i++) {
					HandleStaticCollisionAt(Ball, GetInfoAt(Ball, Poly, timeStep * i / splits), timeStep * i / splits);
				}
			} else
				HandleStaticCollisionAt(Ball, GetInfoAt(Ball, Poly, timeStep), timeStep);
		}

		private static void HandleCollisionAt(EPolygon Poly1, EPolygon Poly2, float timeStep) {
			if (Poly1.StaticCollisions && Poly2.StaticCollisions)
				return;
		}

		// Collision Calculations

		private static CollisionInfo GetInfoAt(Ball Ball1, Ball Ball2, float timeStep) {
			CollisionChecks++;

			float r1 = Ball1.Radius;
			float r2 = Ball2.Radius;

			Vector2 Pos1;
			Vector2 Pos2;
			Vector2 Vel1;
			Vector2 Vel2;
			if (futureCollisions) {
				Pos1 = Ball1.PositionAt(timeStep);
				Pos2 = Ball2.PositionAt(timeStep);
				Vel1 = Ball1.VelocityAt(timeStep);
				Vel2 = Ball2.VelocityAt(timeStep);
			} else {
				Pos1 = Ball1.Position;
				Pos2 = Ball2.Position;
				Vel1 = Ball1.Velocity;
				Vel2 = Ball2.Velocity;
			}

			// A bounding-box test rejects distant pairs before the square root is taken.
			if ((Pos1.X - r1 > Pos2.X + r2) || (Pos1.X + r1 < Pos2.X - r2) ||
				(Pos1.Y - r1 > Pos2.Y + r2) || (Pos1.Y + r1 < Pos2.Y - r2))
				return null;

			double distance = (Pos1 - Pos2).Length;
			// Balls that exactly touch count as not colliding.
			if (distance >= r1 + r2)
				return null;

			// Pairs already moving apart, or with no relative motion, are skipped so that
			// overlapping balls are not bounced again while they separate.
			if ((Vel1 - Vel2).Dot(Pos1 - Pos2) >= 0)
				return null;

			// The contact lies between the centres at the fraction r1/(r1+r2) from ball 1. For r1
			// = 10, r2 = 30, Pos1 = (0,0) and Pos2 = (36,0), the point is (9,0).
			return new CollisionInfo(Pos1 - (Pos1 - Pos2) * r1 / (r1+r2), Pos1 - Pos2);
		}

		private static CollisionInfo GetInfoAt(Ball Ball, EPolygon Poly, float timeStep) {
			CollisionChecks++;

			// Ball–polygon tests always use the predicted state, whatever futureCollisions is set
			// to.
			Vector2 Velo = Ball.VelocityAt(timeStep);
			Vector2 Pos = Ball.PositionAt(timeStep);
			float r = Ball.Radius;

			float maxX = Poly.maxX;
			float minX = Poly.minX;
			float maxY = Poly.maxY;
			float minY = Poly.minY;

			if ((Pos.X - r > maxX) || (Pos.X + r < minX) ||
				(Pos.Y - r > maxY) || (Pos.Y + r < minY))
				return null;

			Vector2[] screenPoints = Poly.screenPoints;
			int numSPs = screenPoints.Length;

			Vector2 sumOfNormals = new Vector2(0, 0);
			int numCollisions = 0;

			// Find if it is colliding with any lines
			for (int i = 0; i < numSPs; i++) {
				// Edge i runs from vertex i to the next one, and the modulo closes the last edge
				// back to vertex 0. A returned vector counts as a contact when it is no longer
				// than the radius and the velocity has a positive component along it.
				Vector2 N = Pos.VectorToLine(screenPoints[i].X, screenPoints[i].Y,
												screenPoints[(i + 1) % numSPs].X, screenPoints[(i + 1) % numSPs].Y);
				if ((N.Length <= Ball.Radius) && Velo.Dot(N) > 0) {
					sumOfNormals += N;
					numCollisions++;
				}
			}
			if (numCollisions <= 0)
				return null;

			// Each vector is used as an offset from the centre to the contact. Averaging them
			// places a corner hit between the edges: offsets (0,15) and (15,0) average to
			// (7.5,7.5), and the normal points back from that spot to the centre.
			Vector2 contactPoint = sumOfNormals / numCollisions + Pos;
			Vector2 Normal = Pos - contactPoint;
			return new CollisionInfo(contactPoint, Normal);
		}

		private static CollisionInfo GetInfoAt(EPolygon Poly1, EPolygon Poly2, float timeStep) {
			CollisionChecks++;

			Vector2[] screenPoints1 = Poly1.screenPoints;
			Vector2[] screenPoints2 = Poly2.screenPoints;

			int numSPs1 = screenPoints1.Length;
			int numSPs2 = screenPoints2.Length;

			for (int i = 0; i < numSPs1; i++) {
				for (int u = 0; u < numSPs2; u++) {
					Vector2 intersectPoint = Vector2.LineIntersection(screenPoints1[i], screenPoints1[(i + 1) % numSPs1],
																	  screenPoints2[u], screenPoints2[(u + 1) % numSPs2]);
					if (intersectPoint != null) {
						Particles.PointP point = new Particles.PointP(intersectPoint, 1000);
						EntityManager.Add(point);
					}
				}
			}
			return null;
		}

		// Deals with the screen and collisions

		private static void HandleScreenCollision(Ball Ball) {
			int right = SdlDotNet.Video.Screen.Width - Ball.Radius;
			int left = 0 + Ball.Radius;
			int down = SdlDotNet.Video.Screen.Height - Ball.Radius;
			int up = 0 + Ball.Radius;

			// Bounce off right of screen
			if (Ball.Position.X > right && Ball.Velocity.X > 0) {
				if(Ball.CoR < 1)
					Ball.Position.X = right;
				Ball.Velocity.X *= -Ball.CoR;
			}
			// Bounce off left of screen
			if (Ball.Position.X < left && Ball.Velocity.X < 0) {
				if (Ball.CoR < 1)
					Ball.Position.X = left;
				Ball.Velocity.X *= -Ball.CoR;
			}
			// Bounce off bottom of screen
			if (Ball.Position.Y > down && Ball.Velocity.Y > 0) {
				if (Ball.CoR < 1)
					Ball.Position.Y = down;
				Ball.Velocity.Y *= -Ball.CoR;
			}
			// Bounce off top of screen
			if (Ball.Position.Y < up && Ball.Velocity.Y < 0) {
				if (Ball.CoR < 1)
					Ball.Position.Y = up;
				Ball.Velocity.Y *= -Ball.CoR;
			}
		}

		private static void HandleStaticCollisionAt(Ball Ball, CollisionInfo Info, float timeStep) {
			if (Info == null)
				return;
			ValidCollisions++;

			float CoR = Ball.CoR;
			Vector2 Pn = Info.Normal;
			Vector2 V = Ball.VelocityAt(timeStep);

			// This is the one-sided impulse against an immovable surface, added straight to
			// velocity. For V = (0,5), Pn = (0,−1) and CoR 0.6: j = 8, so the velocity becomes
			// (0,−3).
			float Vj = -(CoR + 1) * V.Dot(Pn);
			float j = Vj / Pn.Dot(Pn);

			Vector2 Friction = new Vector2(0, 0);
			// V.Projection(Pn) − V is minus the tangential part of the velocity, so the friction
			// term opposes sliding along the surface.
			if (Ball.Rotates) {
				// Friction of a spinning ball
				Friction = V.Projection(Pn) - V;
			}
			// Make sure friction doesn't exceed a certain value.
			float FrictionThreshold = 0.1f;
			if (Friction.Length > FrictionThreshold) {
				Friction = Friction.Unit * FrictionThreshold;
			}

			// The impulse acts at the contact rather than the centre, so ApplyImpulse also changes
			// the spin.
			Ball.ApplyImpulse(j * Pn + Friction, Info.Point);

			// The centre is set one radius from the contact along the normal, which removes any
			// overlap. A zero-length normal would make this division fail.
			Vector2 slightPush = Pn / Pn.Length * Ball.Radius;

			Ball.Position = Info.Point + slightPush;
		}

		private static void HandleStaticCollisionAt(EPolygon Poly, CollisionInfo Info, float timeStep) {
			if (Info == null) {
				return;
			}
			ValidCollisions++;
			// A point particle is added at the contact for every polygon screen hit.
			Particles.PointP point = new Particles.PointP(Info.Point, 1000);
			EntityManager.Add(point);

			Vector2 PolyPos = Poly.PositionAt(timeStep);
			Vector2 PolyVel = Poly.VelocityAt(timeStep);
			float m = Poly.Mass;
			float CoR = Poly.CoR;
			Vector2 Pn = Info.Normal;
			Vector2 r = Info.Point - PolyPos;
			// u is the velocity of the contact point: the linear velocity plus the part from
			// rotation about the predicted centre.
			Vector2 u = PolyVel - Poly.RVelocity * r.Perp;

			float Vj = -(1 + CoR) * u.Dot(Pn);
			float toPoly = Pn.Dot(Pn) * (1 / m);
			// Rotation enters the denominator and makes the impulse smaller, but only the linear
			// velocity is changed below.
			float torotation = r.Perp.Dot(Pn) * r.Perp.Dot(Pn) / Poly.RMass;
			float j = Vj / (toPoly + torotation);

			// Don't change rotational velocity
			Poly.Velocity = Poly.Velocity + (j * Pn / m);
		}

		private static CollisionInfo ScreenInfoAt(Ball Ball, float timeStep) {
			CollisionChecks++;

			int right = SdlDotNet.Video.Screen.Width - Ball.Radius;
			int left = 0 + Ball.Radius;
			int down = SdlDotNet.Video.Screen.Height - Ball.Radius;
			int up = 0 + Ball.Radius;

			Vector2 position = Ball.Position;
			Vector2 velocity = Ball.Velocity;

			// Only the current position is tested. The order is right, left, bottom, top, and the
			// first match wins, so a corner hit resolves one axis per call. Each normal is a unit
			// vector pointing into the screen.
			if (position.X > right && velocity.X > 0)
				return new CollisionInfo(new Vector2(SdlDotNet.Video.Screen.Width, position.Y), new Vector2(-1, 0));
			if (position.X < left && velocity.X < 0)
				return new CollisionInfo(new Vector2(0, position.Y), new Vector2(1, 0));
			if (position.Y > down && velocity.Y > 0)
				return new CollisionInfo(new Vector2(position.X, SdlDotNet.Video.Screen.Height), new Vector2(0, -1));
			if (position.Y < up && velocity.Y < 0)
				return new CollisionInfo(new Vector2(position.X, 0), new Vector2(0, 1));
			return null;
		}

		private static CollisionInfo ScreenInfoAt(EPolygon Poly, float timeStep) {
			CollisionChecks++;

			Vector2[] points = Poly.screenPoints;

			int numPoints = points.Length;
			// The first vertex found outside the screen decides the contact, and its normal points
			// back inward.
			for (int i = 0; i < numPoints; i++) {
				if (points[i].X < 0)
					return new CollisionInfo(points[i], new Vector2(1, 0));
				if (points[i].X > SdlDotNet.Video.Screen.Width)
					return new CollisionInfo(points[i], new Vector2(-1, 0));
				if (points[i].Y < 0)
					return new CollisionInfo(points[i], new Vector2(0, 1));
				if (points[i].Y > SdlDotNet.Video.Screen.Height)
					return new CollisionInfo(points[i], new Vector2(0, -1));
			}
			return null;
		}

		private static void Test(EPolygon Poly1, EPolygon Poly2) {
			Vector2 Vel1 = Poly1.Velocity;
			Vector2 Vel2 = Poly2.Velocity;
			float m1 = Poly1.Mass;
			float m2 = Poly2.Mass;
			float CoR = (Poly1.CoR + Poly2.CoR) / 2;
			Vector2 ContactPoint = Poly1.Position - Poly2.Position;
			Vector2 r1 = 0 * ContactPoint;
			Vector2 r2 = 0 * ContactPoint;
			Vector2 u = (Vel1 + Poly1.RVelocity * r1 - (Vel2 + Poly2.RVelocity * r2));

			float Vj = -(1 + CoR) * u.Dot(ContactPoint);
			float toPoly = ContactPoint.Dot(ContactPoint) * (1 / m1 + 1 / m2);
			float torotation1 = r1.Dot(ContactPoint) * r1.Dot(ContactPoint) / Poly1.RMass;
			float torotation2 = r2.Dot(ContactPoint) * r2.Dot(ContactPoint) / Poly2.RMass;
			float j = Vj / (toPoly + torotation1 + torotation2);

			// Only change velocity
			Poly1.Velocity = Poly1.Velocity + (j * ContactPoint / m1);
			Poly2.Velocity = Poly2.Velocity + (-j * ContactPoint / m2);
		}
	}

	// A class that stores the information of a collision for use in HandleCollision()
	class CollisionInfo {
		public Vector2 Point;
		/// <summary>
		/// Normal need not be unit length; the handlers divide by its squared length or by its
		/// length.
		/// </summary>
		public Vector2 Normal;

		public CollisionInfo(Vector2 point, Vector2 normal) {
			this.Point = point;
			this.Normal = normal;
		}
	}
}
