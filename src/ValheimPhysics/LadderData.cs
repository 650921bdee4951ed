using System.Collections.Generic;
using UnityEngine;

namespace ValheimPhysics
{
    /// <summary>Measured profile of one tread collider under a generated ramp.</summary>
    internal sealed class Tread
    {
        /// <summary>
        /// Near and Far are positions along the ramp forward, Top is a height, Side a lateral
        /// offset, and Half half the width.
        /// </summary>
        internal float Near, Far, Top, Side, Half;
        internal float Center { get { return (Near + Far) * 0.5f; } }
    }

    internal sealed class RampData : MonoBehaviour
    {
        internal Vector3 Forward, Right;
        /// <summary>
        /// Written once, in LadderRamp.Ensure.
        /// </summary>
        internal float Side, HalfTread, Slope, Intercept;
        internal List<Tread> Treads;
    }
}
