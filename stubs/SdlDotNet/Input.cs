// Stands in for SdlDotNet's Keyboard, Mouse, Key and MouseButton: state kept from the SDL 1.2 events Events.Poll drains.
using System.Drawing;

namespace SdlDotNet
{
    public static class Keyboard
    {
        internal static bool[] pressed = new bool[323]; // SDLK_LAST

        public static bool IsKeyPressed(Key key)
        {
            // Reads only what Events.Poll recorded, whereas SdlDotNet asks SDL for the current key
            // state; a key value of 323 or more throws here.
            return pressed[(int)key];
        }
    }

    public static class Mouse
    {
        internal static bool[] pressed = new bool[5];
        internal static Point position;

        public static Point MousePosition
        {
            get { return position; }
        }

        public static bool IsButtonPressed(MouseButton button)
        {
            return pressed[(int)button];
        }
    }

    // SDL button number less one.
    public enum MouseButton
    {
        PrimaryButton = 0,
        MiddleButton = 1,
        SecondaryButton = 2,
        WheelUp = 3,
        WheelDown = 4,
    }

    // SDL 1.2 key codes (SDLKey).
    public enum Key
    {
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Quote = 39,
        Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Zero = 48, One, Two, Three, Four, Five, Six, Seven, Eight, Nine,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        CapsLock = 301, RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        RightAlt = 307, LeftAlt = 308, RightMeta = 309, LeftWindows = 311, RightWindows = 312,
    }
}
