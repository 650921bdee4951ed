/*
 * Two game states. Running passes input and updates to the entity creator and manager only while
 * it is the top state, but always draws the entities; the pause and create-polygon bindings push
 * new states on top of it. CreatingPolygon updates the polygon being built while on top, and a
 * second press of the create-polygon binding finalizes the polygon and removes this state.
 */
using System.Drawing;
using SdlDotNet;
using Physics.Config.Files;
using Physics.Entities;

namespace Physics.States {
	class Running : GameState {
		private static SdlDotNet.Font gameFont = new SdlDotNet.Font("FreeSans.ttf", 14);

		public override void Input(bool onTop) {
			if (onTop) {
				if (cfg.pause.wasPressed())
					Game.AddGameState(new Paused());
				if (cfg.createPoly.wasPressed())
					Game.AddGameState(new CreatingPolygon());
				EntityCreator.HandleInput();
				EntityManager.HandleInput();
				Debugger.HandleInput();
			}
		}

		public override void Update(float timeStep, bool onTop) {
			if (onTop) {
				EntityCreator.Update(timeStep);
				EntityManager.Update(timeStep);
			}
		}

		public override void Draw(SdlDotNet.Surface target, bool onTop) {
			EntityManager.Draw(target);
		}
	}

	class CreatingPolygon : GameState {
		// From GameState

		public override void Input(bool onTop) {
			// This runs whether or not the state is on top.
			if (cfg.createPoly.wasPressed()) {
				EntityCreator.finalizePolygon();
				Game.RemoveGameState(this);
			}
		}

		public override void Update(float timeStep, bool onTop) {
			if(onTop)
				EntityCreator.creatingPolygonUpdate();
		}

		public override void Draw(SdlDotNet.Surface target, bool onTop) {
			EntityCreator.DrawPolygon(target);
		}
	}
}
