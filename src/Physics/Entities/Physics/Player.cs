/*
 * A ball steered from the keyboard through Player_cfg bindings. Held keys add to Force and Torque,
 * which the base Update applies and then clears each step. While the magnet binding is held, a
 * GravityWell that the player ignores is rebuilt at Position every call, and force and mass stay
 * scaled by 50 until it is released.
 */
using System.Collections.Generic;
using Physics.Config.Files;

namespace Physics.Entities.Physics {
	class Player : Ball {
		// Input config
		private Player_cfg cfg;

		// Gravity well
		private GravityWell well;

		// Variables
		public float keyForce = 0.1f;
		public float keyTorque = 5;

		// Constructor

		public Player(Vector2 Position)
			: base(Position) {
			cfg = new Player_cfg();
		}

		// Handles input

		public void Input() {
			if (cfg.up.isPressed())
				Force.Y -= keyForce;
			if (cfg.down.isPressed())
				Force.Y += keyForce;
			if (cfg.left.isPressed())
				Force.X -= keyForce;
			if (cfg.right.isPressed())
				Force.X += keyForce;
			if (cfg.aClockWise.isPressed())
				Torque += keyTorque;
			if (cfg.clockWise.isPressed())
				Torque -= keyTorque;
			if (cfg.magnet.wasPressed()) {
				well = new GravityWell(Position);
				affectedby.AddIgnore(well);
				EffectsManager.Add(well);
				// Scaling both by 50 keeps the key acceleration keyForce/Mass unchanged, for
				// example 0.1/1 becomes 5/50. The release branch divides both back.
				keyForce *= 50;
				Mass *= 50;
			}
			if (cfg.magnet.isPressed()) {
				EffectsManager.Remove(well);
				affectedby.RemoveIgnore(well);
				well = new GravityWell(Position);
				affectedby.AddIgnore(well);
				EffectsManager.Add(well);
			} else if (cfg.magnet.wasReleased()) {
				EffectsManager.Remove(well);
				affectedby.RemoveIgnore(well);
				well = null;
				keyForce /= 50;
				Mass /= 50;
			}
		}
	}
}
