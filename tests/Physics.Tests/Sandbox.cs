using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Physics;
using Physics.Entities;
using Physics.Entities.Physics;
using Physics.Entities.Particles;
using SdlDotNet;
using Tao.Sdl;
using Xunit;

// The sandbox keeps its world in static classes, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Physics.Tests
{
    /// <summary>
    /// Starts the sandbox once, as Game.Main does, on SDL's dummy video driver, and drives it a
    /// frame at a time the way Game.Run does: real SDL events in, console, entities and screen out.
    /// </summary>
    static class Sandbox
    {
        static readonly Type game = typeof(Game);

        static Sandbox()
        {
            Environment.SetEnvironmentVariable("SDL_VIDEODRIVER", "dummy");
            Directory.SetCurrentDirectory(Path.GetDirectoryName(new Uri(typeof(Game).Assembly.CodeBase).LocalPath));
            Call("Initalize");
            Set(game, "target_ups", 125); // each update then steps the world by 1
            Frames(1);
        }

        public static void Start() { }

        public static object Call(string method)
        {
            return game.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        public static T Get<T>(Type type, string field)
        {
            return (T)type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        public static void Set(Type type, string field, object value)
        {
            type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        /// <summary>
        /// One update (input, events, states) and one draw.
        /// </summary>
        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Call("UpdateWorld");
                Call("DrawWorld");
            }
        }

        static void Push(Sdl.SDL_Event e)
        {
            Sdl.SDL_PushEvent(out e);
        }

        public static void KeyDown(Key key, bool down = true)
        {
            Sdl.SDL_Event e = new Sdl.SDL_Event();
            e.type = (byte)(down ? Sdl.SDL_KEYDOWN : Sdl.SDL_KEYUP);
            e.key.state = (byte)(down ? 1 : 0);
            e.key.keysym.sym = (int)key;
            Push(e);
        }

        public static void KeyUp(Key key)
        {
            KeyDown(key, false);
        }

        /// <summary>Press, hold for two frames, release and let two frames pass.</summary>
        public static void Tap(params Key[] keys)
        {
            foreach (Key key in keys)
            {
                KeyDown(key);
                Frames(2);
                KeyUp(key);
                Frames(2);
            }
        }

        public static void MoveMouse(int x, int y)
        {
            Sdl.SDL_Event e = new Sdl.SDL_Event();
            e.type = Sdl.SDL_MOUSEMOTION;
            e.motion.x = (short)x;
            e.motion.y = (short)y;
            Push(e);
            Frames(1);
        }

        public static void Button(MouseButton button, bool down)
        {
            Sdl.SDL_Event e = new Sdl.SDL_Event();
            e.type = (byte)(down ? Sdl.SDL_MOUSEBUTTONDOWN : Sdl.SDL_MOUSEBUTTONUP);
            e.button.button = (byte)((int)button + 1);
            e.button.state = (byte)(down ? 1 : 0);
            e.button.x = (short)Mouse.MousePosition.X;
            e.button.y = (short)Mouse.MousePosition.Y;
            Push(e);
        }

        public static void Click(MouseButton button)
        {
            Button(button, true);
            Frames(2);
            Button(button, false);
            Frames(2);
        }

        public static void Quit()
        {
            Sdl.SDL_Event e = new Sdl.SDL_Event();
            e.type = Sdl.SDL_QUIT;
            Push(e);
        }

        /// <summary>What the program writes to the console while the action runs.</summary>
        public static string Output(Action action)
        {
            TextWriter old = Console.Out;
            StringWriter text = new StringWriter();
            Console.SetOut(text);
            try { action(); }
            finally { Console.SetOut(old); }
            return text.ToString();
        }

        public static List<PhysicsE> Bodies { get { return Get<List<PhysicsE>>(typeof(EntityManager), "ActivePhysicsE"); } }
        public static List<Player> Players { get { return Get<List<Player>>(typeof(EntityManager), "ActivePlayers"); } }
        public static List<ParticleE> Particles { get { return Get<List<ParticleE>>(typeof(EntityManager), "ActiveParticles"); } }

        public static Player PlayerBall { get { return Players[0]; } }
        public static Ball BlackBall { get { return (Ball)Bodies.Find(b => b is Ball && ((Ball)b).color == Color.Black); } }

        /// <summary>Puts a ball somewhere at rest.</summary>
        public static void Place(PhysicsE body, float x, float y)
        {
            body.Position = new Vector2(x, y);
            body.Velocity = new Vector2(0, 0);
        }

        // The head of SDL_Surface as laid out natively.
        [StructLayout(LayoutKind.Sequential)]
        struct SurfaceHead
        {
            public uint flags;
            public IntPtr format;
            public int w, h;
            public ushort pitch;
            public IntPtr pixels;
        }

        /// <summary>The colour of one pixel of the screen as last drawn.</summary>
        public static Color Pixel(int x, int y)
        {
            SurfaceHead s = (SurfaceHead)Marshal.PtrToStructure(Sdl.SDL_GetVideoSurface(), typeof(SurfaceHead));
            int bytes = Marshal.ReadByte(s.format, IntPtr.Size + 1);
            int value = 0;
            for (int i = 0; i < bytes; i++)
                value |= Marshal.ReadByte(s.pixels, y * s.pitch + x * bytes + i) << (8 * i);
            byte r, g, b;
            Sdl.SDL_GetRGB(value, s.format, out r, out g, out b);
            return Color.FromArgb(r, g, b);
        }

        public static bool Near(Color a, Color b)
        {
            return Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B) < 12;
        }
    }
}
