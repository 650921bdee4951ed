/*
 * Per-entity switches saying which world effects act on an entity, plus a list of specific effect
 * instances the entity ignores even when the matching switch is on.
 */
using System;
using System.Collections.Generic;

namespace Physics
{
    internal struct EffectBools
    {
        public bool Gravity;
        public bool GravityWell;
        public bool VelocityDraw;
        public bool MouseWind;
        public bool MouseAccel;

        /// <summary>
        /// Only the parameterized constructor creates this list, so a default struct has it null;
        /// copies of the struct share one list.
        /// </summary>
        private List<Effect> Ignores;

        public EffectBools(bool setAllTo)
        {
            Gravity = setAllTo;
            GravityWell = setAllTo;
            VelocityDraw = setAllTo;
            MouseWind = setAllTo;
            MouseAccel = setAllTo;

            Ignores = new List<Effect>();
        }

        public void AddIgnore(Effect E)
        {
            Ignores.Add(E);
        }
        public void RemoveIgnore(Effect E)
        {
            Ignores.Remove(E);
        }
        public bool Ignored(Effect E)
        {
            return Ignores.Contains(E);
        }
    }
}
