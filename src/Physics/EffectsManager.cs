/*
 * Keeps the global list of active effects and applies each of them to an entity in the order they
 * were added. Initalize loads the bindings, builds the wind, gravity and velocity-drawing effects,
 * and adds those whose switches start on. It must run before Input, because Input's handlers read
 * the loaded bindings. Input, called once per update, turns key and mouse edges into changes:
 * toggles add or remove a shared effect or flip the anti-aliasing flag, and the mouse handlers
 * create force, wind and gravity-well effects at the cursor.
 */
using System;
using System.Collections.Generic;
using Physics.Entities;
using Physics.Config.Files;
using Physics.Entities.Particles;
using System.Drawing;

namespace Physics
{
    static class EffectsManager
    {
        /// <summary>
        /// Add allows duplicates and Remove drops only the first match, so the toggles below pair
        /// each Add with a Remove through their own flags.
        /// </summary>
        static List<Effect> Effects = new List<Effect>();

        static MouseWind Wind;
        static Gravity WorldGravity;
        static GravityWell well;
        static MouseAccel mForce;
        static VelocityDraw veloDraw;
        static Effects_cfg cfg;

        static bool WindIsOn = true;
        static bool GravityIsOn = true;
        static bool DrawVelocity = false;

        /// <summary>
        /// Set when Return is held during a drag. A locked force or wind keeps its last direction
        /// and outlives the mouse release.
        /// </summary>
        static bool wasForceLocked = false, wasWindLocked = false;


        public static void Add(Effect E)
        {
            Effects.Add(E);
        }
        public static void Remove(Effect E)
        {
            Effects.Remove(E);
        }

        public static void Initalize()
        {
            cfg = new Effects_cfg();

            Wind = new MouseWind();
            WorldGravity = new Gravity();
            veloDraw = new VelocityDraw();

            if (WindIsOn)
                Add(Wind);
            if (GravityIsOn)
                Add(WorldGravity);
            if (DrawVelocity)
                Add(veloDraw);
        }

        public static void Apply(Entity E)
        {
            foreach (Effect effect in Effects)
            {
                effect.ApplyEffect(E);
            }
        }

        public static void Input()
        {
            GravInput();
            GravWellInput();
            DrawVeloInput();
            MouseForceInput();
            MouseWindInput();
            AntiAliasingInput();
        }
        static void GravInput()
        {
            if (cfg.gravity.wasPressed())
            {
                if (GravityIsOn)
                {
                    Remove(WorldGravity);
                    Console.WriteLine("Gravity turned Off");
                }
                else
                {
                    Add(WorldGravity);
                    Console.WriteLine("Gravity turned On");
                }
                GravityIsOn = !GravityIsOn;
            }
        }
        static void GravWellInput()
        {
            // While the button is held, each call replaces the well with a new one at the current
            // cursor, so the well follows the mouse. Releasing the button removes it.
            if (cfg.gravWell.isPressed())
            {
                if (well != null)
                    Remove(well);
                well = new GravityWell(SdlDotNet.Mouse.MousePosition);
                Add(well);
            }
            else
            {
                if (well != null)
                {
                    Remove(well);
                    well = null;
                }
            }
        }
        static void DrawVeloInput()
        {
            if (cfg.drawVelocity.wasPressed())
            {
                if (DrawVelocity)
                    Remove(veloDraw);
                else
                    EffectsManager.Add(veloDraw);
                DrawVelocity = !DrawVelocity;
            }
        }
        static void MouseForceInput()
        {
            // wasPressed also counts as isPressed, so on the press frame the new force is created
            // here and then aimed at once in the block below.
            if (cfg.mouseForce.wasPressed())
            {
                EffectsManager.Remove(mForce);
                mForce = new MouseAccel(new Vector2(SdlDotNet.Mouse.MousePosition));
                EffectsManager.Add(mForce);
            }
            if (cfg.mouseForce.isPressed())
            {
                if (!wasForceLocked)
                {
                    // Holding Return freezes the drag: this is the last update, and the release
                    // branch then leaves the force in place.
                    if (InputMonitor.isPressed(SdlDotNet.Key.Return))
                        wasForceLocked = true;
                    Vector2 F = mForce.fromPosition;
                    Vector2 T = new Vector2(SdlDotNet.Mouse.MousePosition);
                    mForce.UpdateTo(T);
                    // A new arrow entity is added on every held frame, running from the drag start
                    // to the cursor.
                    LineP line = new LineP(F, T, true);
                    line.color = Color.Brown;
                    EntityManager.Add(line);
                }
            }
            else if (cfg.mouseForce.wasReleased())
            {
                if (!wasForceLocked)
                {

                    // An unlocked force lasts only while the button is held.
                    EffectsManager.Remove(mForce);
                }
                wasForceLocked = false;
            }
        }
        static void MouseWindInput()
        {
            // This key switches the shared MouseWind on and off. Because that effect also supplies
            // the drag on balls, turning it off removes air friction.
            if (cfg.airFriction.wasPressed())
            {
                WindIsOn = !WindIsOn;
                if (WindIsOn)
                {
                    Console.WriteLine("AirFriction turned On");
                    EffectsManager.Add(Wind);
                }
                else
                {
                    Console.WriteLine("AirFriction turned Off");
                    EffectsManager.Remove(Wind);
                }
            }
            if (cfg.mouseWind.wasPressed())
            {
                // A new drag start replaces the wind instance, and it is re-added only when the
                // switch is on.
                EffectsManager.Remove(Wind);
                Wind = new MouseWind(new Vector2(SdlDotNet.Mouse.MousePosition));
                if (WindIsOn)
                    EffectsManager.Add(Wind);
            }
            if (cfg.mouseWind.isPressed())
            {
                if (!wasWindLocked)
                {
                    if (InputMonitor.isPressed(SdlDotNet.Key.Return))
                        wasWindLocked = true;
                    Vector2 F = Wind.fromPosition;
                    Vector2 T = new Vector2(SdlDotNet.Mouse.MousePosition);
                    Wind.UpdateTo(T);
                    LineP line = new LineP(F, T, true);
                    line.color = Color.DarkSeaGreen;
                    EntityManager.Add(line);
                }
            }
            else if (cfg.mouseWind.wasReleased())
            {
                if (!wasWindLocked)
                {
                    // Zero clears both points, so the wind velocity drops to zero while the effect
                    // stays in the list as plain air drag.
                    Wind.Zero();
                }
                wasWindLocked = false;
            }
        }
        static void AntiAliasingInput()
        {
            if (cfg.antiAliasing.wasPressed())
            {
                Entities.Physics.PhysicsE.antiAliasingOn = !Entities.Physics.PhysicsE.antiAliasingOn;
            }
        }

    }
}
