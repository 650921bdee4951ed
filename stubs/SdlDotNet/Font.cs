// Stands in for SdlDotNet's Font: a TrueType font rendered by SDL_ttf through Tao.Sdl.
using System;
using System.Drawing;
using Tao.Sdl;

namespace SdlDotNet
{
    public class Font
    {
        /// <summary>
        /// The font is never closed here, while SdlDotNet's Font is disposable and closes it.
        /// </summary>
        readonly IntPtr handle;

        public Font(string fileName, int pointSize)
        {
            if (SdlTtf.TTF_WasInit() == 0)
                SdlTtf.TTF_Init();
            handle = SdlTtf.TTF_OpenFont(fileName, pointSize);
            if (handle == IntPtr.Zero)
                throw new InvalidOperationException(Sdl.SDL_GetError());
        }

        public Surface Render(string text, Color color, bool antiAlias)
        {
            Sdl.SDL_Color c = new Sdl.SDL_Color(color.R, color.G, color.B);
            return new Surface(antiAlias ? SdlTtf.TTF_RenderText_Blended(handle, text, c)
                                         : SdlTtf.TTF_RenderText_Solid(handle, text, c));
        }
    }
}
