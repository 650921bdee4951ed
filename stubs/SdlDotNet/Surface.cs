// Stands in for SdlDotNet's Surface: an SDL 1.2 surface, drawn on with SDL_gfx through Tao.Sdl.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Tao.Sdl;

namespace SdlDotNet
{
    public class Surface : IDisposable
    {
        // The head of SDL_Surface as laid out natively; Tao's Sdl.SDL_Surface (Pack=4) misplaces it on 64-bit.
        [StructLayout(LayoutKind.Sequential)]
        struct Header
        {
            public uint flags;
            public IntPtr format;
            public int w, h;
        }

        readonly IntPtr handle;
        bool alphaBlending;
        byte alpha = 255;

        internal Surface(IntPtr handle)
        {
            this.handle = handle;
        }

        public Surface(Size size)
            : this(Sdl.SDL_CreateRGBSurface(Sdl.SDL_SWSURFACE, size.Width, size.Height, 32, 0xff0000, 0xff00, 0xff, 0))
        {
        }

        Header Head
        {
            get { return (Header)Marshal.PtrToStructure(handle, typeof(Header)); }
        }

        public int Width { get { return Head.w; } }
        public int Height { get { return Head.h; } }
        public Size Size { get { return new Size(Width, Height); } }

        public bool AlphaBlending
        {
            // Write-only here, whereas SdlDotNet's Surface can read AlphaBlending and Alpha back;
            // each set reapplies both through SDL_SetAlpha.
            set { alphaBlending = value; SetAlpha(); }
        }

        public byte Alpha
        {
            set { alpha = value; SetAlpha(); }
        }

        void SetAlpha()
        {
            Sdl.SDL_SetAlpha(handle, alphaBlending ? Sdl.SDL_SRCALPHA : 0, alpha);
        }

        public void Fill(Color color)
        {
            Sdl.SDL_Rect all = new Sdl.SDL_Rect(0, 0, (short)Width, (short)Height);
            Sdl.SDL_FillRect(handle, ref all, Sdl.SDL_MapRGB(Head.format, color.R, color.G, color.B));
        }

        public void Blit(Surface source, Point destination)
        {
            Sdl.SDL_Rect from = new Sdl.SDL_Rect(0, 0, (short)source.Width, (short)source.Height);
            Sdl.SDL_Rect to = new Sdl.SDL_Rect((short)destination.X, (short)destination.Y, 0, 0);
            Sdl.SDL_BlitSurface(source.handle, ref from, handle, ref to);
        }

        public void Flip()
        {
            Sdl.SDL_Flip(handle);
        }

        public void DrawPixel(int x, int y, Color color)
        {
            SdlGfx.pixelRGBA(handle, (short)x, (short)y, color.R, color.G, color.B, color.A);
        }

        public void DrawLine(Line line, Color color)
        {
            DrawLine(line, color, false);
        }

        public void DrawLine(Line line, Color color, bool antiAlias)
        {
            if (antiAlias)
                SdlGfx.aalineRGBA(handle, line.x1, line.y1, line.x2, line.y2, color.R, color.G, color.B, color.A);
            else
                SdlGfx.lineRGBA(handle, line.x1, line.y1, line.x2, line.y2, color.R, color.G, color.B, color.A);
        }

        public void DrawCircle(Circle circle, Color color, bool antiAlias)
        {
            if (antiAlias)
                SdlGfx.aacircleRGBA(handle, circle.x, circle.y, circle.r, color.R, color.G, color.B, color.A);
            else
                SdlGfx.circleRGBA(handle, circle.x, circle.y, circle.r, color.R, color.G, color.B, color.A);
        }

        public void DrawFilledCircle(Circle circle, Color color)
        {
            SdlGfx.filledCircleRGBA(handle, circle.x, circle.y, circle.r, color.R, color.G, color.B, color.A);
        }

        public void DrawFilledTriangle(Triangle triangle, Color color)
        {
            Point a = triangle.point1, b = triangle.Point2, c = triangle.Point3;
            SdlGfx.filledTrigonRGBA(handle, (short)a.X, (short)a.Y, (short)b.X, (short)b.Y, (short)c.X, (short)c.Y,
                color.R, color.G, color.B, color.A);
        }

        public void DrawPolygon(Polygon polygon, Color color, bool antiAlias)
        {
            if (antiAlias)
                SdlGfx.aapolygonRGBA(handle, polygon.xs, polygon.ys, polygon.xs.Length, color.R, color.G, color.B, color.A);
            else
                SdlGfx.polygonRGBA(handle, polygon.xs, polygon.ys, polygon.xs.Length, color.R, color.G, color.B, color.A);
        }

        public void DrawFilledPolygon(Polygon polygon, Color color)
        {
            SdlGfx.filledPolygonRGBA(handle, polygon.xs, polygon.ys, polygon.xs.Length, color.R, color.G, color.B, color.A);
        }

        public void Dispose()
        {
            Sdl.SDL_FreeSurface(handle);
        }
    }
}
