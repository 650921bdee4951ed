/*
 * Declares an empty input class with a constructor that does nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Physics
{
    class input
    {
        public input()
        {
        }
    }
}
