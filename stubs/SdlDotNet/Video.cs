// Stands in for SdlDotNet's Video: opens the real SDL 1.2 window through Tao.Sdl.
using System;
using Tao.Sdl;

namespace SdlDotNet
{
    public static class Video
    {
        static Surface screen;

        public static Surface Screen
        {
            get { return screen; }
        }

        public static Surface SetVideoModeWindow(int width, int height, int bitsPerPixel)
        {
            if (Sdl.SDL_WasInit(Sdl.SDL_INIT_VIDEO) == 0 && Sdl.SDL_Init(Sdl.SDL_INIT_VIDEO) != 0)
                throw new InvalidOperationException(Sdl.SDL_GetError());
            IntPtr handle = Sdl.SDL_SetVideoMode(width, height, bitsPerPixel, Sdl.SDL_SWSURFACE);
            if (handle == IntPtr.Zero)
                throw new InvalidOperationException(Sdl.SDL_GetError());
            screen = new Surface(handle);
            return screen;
        }

        public static string WindowCaption
        {
            // Set-only here, while SdlDotNet's Video.WindowCaption can also be read.
            set { Sdl.SDL_WM_SetCaption(value, value); }
        }
    }
}
