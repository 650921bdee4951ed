/*
 * Base for stacked game states: Game calls Input, Update and Draw on each state, passing onTop
 * true only for the last one, and the one-argument Update means not on top.
 */
using SdlDotNet;
using Physics.Config.Files;


namespace Physics.States
{
    internal abstract class GameState
    {
        protected States_cfg cfg = new States_cfg();

        public abstract void Update(float timeStep,bool onTop);
        public void Update(float timeStep)
        {
            Update(timeStep, false);
        }

        public abstract void Input(bool onTop);

        public abstract void Draw(Surface target,bool onTop);
    }
}
