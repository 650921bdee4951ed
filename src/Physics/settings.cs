/*
 * Holds static startup values: screen size, full-screen flag, window title, debug switch and
 * gravity.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Physics
{
    public class settings
    {
        public settings()
        {
        }
       public static int width=800;
        public static int height=600;
        public static bool isfullscreen = false;

        /// <summary>
        /// The title lists the key bindings that handleinput reads.
        /// </summary>
        public static string windowtitle = "Exit-ESC |Restart-space |Cam-arrows+RCTRL+RSHIFT |Sun-WASD+Q+E Sunpower: , . |Tab-multiplier";
        public static bool showdebug = true;
        public static float gravity = 1;
    }
}
