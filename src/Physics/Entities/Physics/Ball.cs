/*
 * Represents a solid disc. Draw fills a circle of Radius at Position, adds an anti-aliased outline
 * when the shared antiAliasingOn flag is set, and draws a cross turned by Rotation when Rotates is
 * set so that spin is visible. RMass returns Mass·Radius²/2, the disc's moment of inertia, which
 * the base motion equations divide torque by.
 */
using SdlDotNet;
using System.Drawing;
using Physics.Config.Files;

namespace Physics.Entities.Physics {
	class Ball : PhysicsE {
		// Variables

		public short Radius = 20;
		public Color color = Color.Blue;
		public Color CrossColor = Color.Pink;
		public bool Rotates = false;

		// Getters

		public override float RMass { get { return Mass * Radius*Radius / 2; } }

		// Update

		public override void Update(float timeStep) {
			base.Update(timeStep);
		}

		// Constructor

		public Ball(Vector2 position) {
			Position = position.Clone();
			affectedby = new EffectBools(true);
		}

		// Display

		public override void Draw(SdlDotNet.Surface target) {
			target.DrawFilledCircle(new SdlDotNet.Circle(Position.Point, Radius), color);
			if (antiAliasingOn)
				target.DrawCircle(new SdlDotNet.Circle(Position.Point, Radius), color, true);
			if (Rotates)
				DrawCross(target);
		}

		private void DrawCross(SdlDotNet.Surface target) {
			// Each endpoint is an offset from the centre, rotated about the origin before Position
			// is added. A radius of 20 gives a 40-pixel line through the centre.
			Vector2 rightPoint = new Vector2(Radius, 0);
			rightPoint.Rotate(Rotation);
			Vector2 leftPoint = new Vector2(-Radius, 0);
			leftPoint.Rotate(Rotation);

			target.DrawLine(new SdlDotNet.Line((rightPoint + Position).Point, (leftPoint + Position).Point), CrossColor, true);

			Vector2 upPoint = new Vector2(0, Radius);
			upPoint.Rotate(Rotation);
			Vector2 downPoint = new Vector2(0, -Radius);
			downPoint.Rotate(Rotation);

			target.DrawLine(new SdlDotNet.Line((upPoint + Position).Point, (downPoint + Position).Point), CrossColor, true);
		}
	}
}
