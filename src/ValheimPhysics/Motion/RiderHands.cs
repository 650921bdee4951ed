using UnityEngine;

namespace ValheimPhysics.Motion
{
    /// <summary>While the local player rides, the hands hold the saddle's reins.</summary>
    internal sealed class RiderHands : MonoBehaviour
    {
        internal void Stop()
        {
        }
    }
}
