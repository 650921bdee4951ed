/*
 * Overlay state that removes itself from Game's stack when the pause binding is pressed while it
 * is on top. It draws a translucent gray sheet and a centered PAUSED label over the states below,
 * and its update does nothing.
 */
using SdlDotNet;
using System.Drawing;

namespace Physics.States
{
    internal class Paused :GameState
    {
        /// <summary>
        /// Loaded once for all Paused instances from a font file in the working directory.
        /// </summary>
        private static SdlDotNet.Font pausedFont = new SdlDotNet.Font("FreeSans.ttf", 100);

        public override void Input(bool onTop)
        {
            if (onTop && cfg.pause.wasPressed())
            {
                Game.RemoveGameState(this);
            }
        }
        public override void Update(float timeStep, bool onTop)
        {
        }
        public override void Draw(Surface target, bool onTop)
        {
            // A fresh surface is made and disposed on each draw; alpha 100 of 255 lets the states
            // drawn earlier show through.
            Surface grayPlane = new Surface(target.Size);
            grayPlane.Fill(Color.Gray);
            grayPlane.AlphaBlending = true;
            grayPlane.Alpha = 100;
            target.Blit(grayPlane, new Point(0, 0));
            grayPlane.Dispose();

            Surface pausedTextSurface = pausedFont.Render("PAUSED", Color.Gold, true);
            // Centering example: on an 800-wide target with a 300-wide label, x is 250.
            int x = (target.Width - pausedTextSurface.Width) / 2;
            int y = (target.Height - pausedTextSurface.Height) / 2;
            target.Blit(pausedTextSurface, new Point(x, y));
            pausedTextSurface.Dispose();
        }
    }
}
