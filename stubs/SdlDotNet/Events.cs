// Stands in for SdlDotNet's Events: drains the SDL 1.2 event queue, keeping keyboard and mouse state and raising Quit.
using System;
using Tao.Sdl;

namespace SdlDotNet
{
    public delegate void QuitEventHandler(object sender, QuitEventArgs e);

    public class QuitEventArgs : EventArgs
    {
    }

    public static class Events
    {
        public static event QuitEventHandler Quit;

        public static void Poll()
        {
            Sdl.SDL_Event e;
            while (Sdl.SDL_PollEvent(out e) != 0)
            {
                // Only Quit is raised; SdlDotNet's Events also raises keyboard, mouse and other
                // events, which here only update Keyboard and Mouse state or are dropped.
                switch (e.type)
                {
                    case Sdl.SDL_KEYDOWN:
                    case Sdl.SDL_KEYUP:
                        if (e.key.keysym.sym >= 0 && e.key.keysym.sym < Keyboard.pressed.Length)
                            Keyboard.pressed[e.key.keysym.sym] = e.type == Sdl.SDL_KEYDOWN;
                        break;
                    case Sdl.SDL_MOUSEMOTION:
                        Mouse.position = new System.Drawing.Point(e.motion.x, e.motion.y);
                        break;
                    case Sdl.SDL_MOUSEBUTTONDOWN:
                    case Sdl.SDL_MOUSEBUTTONUP:
                        Mouse.position = new System.Drawing.Point(e.button.x, e.button.y);
                        if (e.button.button >= 1 && e.button.button <= Mouse.pressed.Length)
                            Mouse.pressed[e.button.button - 1] = e.type == Sdl.SDL_MOUSEBUTTONDOWN;
                        break;
                    case Sdl.SDL_QUIT:
                        if (Quit != null)
                            Quit(null, new QuitEventArgs());
                        break;
                }
            }
        }
    }
}
