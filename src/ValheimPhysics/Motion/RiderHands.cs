using UnityEngine;

namespace ValheimPhysics.Motion
{
    /// <summary>While the local player rides, the hands hold the saddle's reins.</summary>
    internal sealed class RiderHands : MonoBehaviour
    {
        Player player;
        Body body;
        bool holding;

        void Awake()
        {
            player = GetComponent<Player>();
            body = new Body(player);
        }

        /// <summary>
        /// After the game's animation: each hand is put on its side's rein hoop. The body is
        /// claimed like any other motion, so a climb still playing keeps it until it ends.
        /// </summary>
        void LateUpdate()
        {
            SkinnedMeshRenderer r;
            SaddleNoRein reins = Reins(out r);
            if (reins == null || !body.Ready || !body.Claim(this)) { Stop(); return; }
            holding = true;
            body.RestoreBase();
            for (int k = 0; k < 2; k++)
            {
                Vector3 hoop;
                if (!reins.Hoop(k, r.bones, out hoop)) continue;
                // the elbows hang down and out, as in the dismount's grip
                Vector3 bend = -body.visual.up + body.visual.right * (k == 0 ? 0.5f : -0.5f);
                Body.TwoBone(body.seg[k], body.seg[k + 2], body.segChild[k + 2], hoop, bend, 1f);
            }
            body.RecordWritten();
        }

        /// <summary>The reins of the saddle the local player sits in, with HandsOnReins on; else null.</summary>
        SaddleNoRein Reins(out SkinnedMeshRenderer r)
        {
            r = null;
            if (!MotionSettings.HandsOnReins.Value || player != Player.m_localPlayer || !player.IsAttached()) return null;
            Transform seat = player.GetAttachPoint();
            Character mount = seat ? seat.GetComponentInParent<Character>() : null;
            Sadle sadle = mount ? mount.GetComponentInChildren<Sadle>() : null;
            if (!sadle || sadle.m_attachPoint != seat) return null;
            r = sadle.GetComponentInChildren<SkinnedMeshRenderer>();
            return r && r.sharedMesh ? SaddleNoRein.Read(r.sharedMesh) : null;
        }

        internal void Stop()
        {
            if (!holding) return;
            holding = false;
            body.GiveBack();
            body.Unclaim(this);
        }

        void OnDisable() { Stop(); }
    }
}
