using System;
using SdlDotNet;

namespace Physics.Entities.Physics {
	abstract class PhysicsE : Entity {
		// Static Variables

		public static bool antiAliasingOn = false;

		// Protected Variables

		protected Vector2 Force = new Vector2(0, 0);
		// Rotational variables
		protected float RVelo;
		protected float Torque;

		// Public Variables

		public float Mass = 1;
		public float CoR = 0.6f;
		public float Rotation;
		public bool StaticCollisions = false;

		// Getters/Setters

		public float RVelocity { get { return RVelo; } }
		/// <summary>
		/// The base returns 0, so Torque / RMass is infinite or NaN unless a subclass overrides
		/// RMass.
		/// </summary>
		public virtual float RMass { get { return 0; } }   // Normal Masses

		// Update

		public override void Update(float timeStep) {
			// All four values use the Force and Torque from before they are cleared, so clearing
			// them must come last.
			Position = PositionAt(timeStep);
			Rotation = RotationAt(timeStep);

			Velo = VelocityAt(timeStep);
			RVelo = RVelocityAt(timeStep);

			Force *= 0;
			Torque = 0;
		}

		// Membership

		public void ApplyForce(Vector2 Force) {
			ApplyForce(Force, this.Position);
		}

		/// <summary>
		/// The torque is added as the perpendicular component of the force over a unit lever arm;
		/// the distance from the center is ignored.
		/// </summary>
		public void ApplyForce(Vector2 Force, Vector2 Location) {
			this.Force += Force;
			// Only if we aren't trying to find the center of mass
			if (!Location.Equals(this.Position)) {
				Vector2 line = (Location - this.Position).Unit;
				this.Torque += line.Dot(Force.Perp);
			}
		}

		public void ApplyImpulse(Vector2 Impulse) {
			ApplyImpulse(Impulse, Position);
		}

		// Used for collisions, just doesn't take mass into consideration, save a calculation.
		public void ApplyImpulse(Vector2 Impulse, Vector2 Location) {
			Velo += Impulse;
			// Only if we aren't trying to find the center of mass
			if (!Location.Equals(this.Position)) {
				Vector2 line = (Location - this.Position).Unit;
				this.RVelo += line.Dot(Impulse.Perp);
			}
		}

		public Vector2 GetVelocityOfPoint(Vector2 ScreenPoint) {
			return Velo - (ScreenPoint - Position).Perp * RVelocity;
		}

		// Equations of motion

		public Vector2 PositionAt(float timeStep) {
			Vector2 acceleration = Force / Mass;
			// Constant acceleration over the step: x + v·t + a·t²/2.
			return acceleration / 2 * timeStep * timeStep + Velo * timeStep + Position;
		}

		public float RotationAt(float timeStep) {
			float rAcceleration = Torque / RMass;
			return rAcceleration / 2 * timeStep * timeStep + RVelo * timeStep + Rotation;
		}

		public Vector2 VelocityAt(float timeStep) {
			Vector2 acceleration = Force / Mass;
			return acceleration * timeStep + Velo;
		}

		public float RVelocityAt(float timeStep) {
			float rAcceleration = Torque / RMass;
			return rAcceleration * timeStep + RVelo;
		}
	}
}
