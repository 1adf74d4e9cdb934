using Ixtera.Sim;
using UnityEngine;

namespace Ixtera.View
{
    /// <summary>Draws soldiers, horses and arrows from the prop kit.</summary>
    public sealed class SoldierKit
    {
        /// <summary>Where each drawn piece goes.</summary>
        public delegate void Sink(PropLibrary.Prop p, in Matrix4x4 world, Material over);

        // The kit colours: 0 for the wild and the garrisons, then the players' four.
        static readonly string[] Colours = { "neutral", "blue", "red", "green", "yellow" };

        readonly PropLibrary props;

        public SoldierKit(PropLibrary props) { this.props = props; }

        /// <summary>The arrow in flight; null when the kit has none.</summary>
        public PropLibrary.Prop Arrow => props.Get("arrow");

        public static string CampColour(int camp) => Colours[Mathf.Clamp(camp, 0, Colours.Length - 1)];

        /// <summary>A figure of a troop type in its kit colour; a strike (0..1) leans it into the blow,
        /// pivoting at its feet. A beast is its own prop when the kit has one.</summary>
        public void Draw(int type, int camp, int beastLook, Matrix4x4 root, float strike, Material over, Sink sink)
        {
            string colour = CampColour(camp);
            PropLibrary.Prop body = null;
            if (type == PawnType.Machine) body = props.Get(camp == 0 ? "catapult" : "catapult_" + colour + "_full");
            else if (type == PawnType.Beast) body = props.Get(PawnTable.Get(beastLook)?.Name.ToLowerInvariant() ?? "");
            else if (camp != 0) body = props.Get("unit_" + colour + "_full");
            if (body == null) body = props.Get("unit");
            if (body == null) return;
            var world = root * Matrix4x4.Rotate(Quaternion.Euler(strike * 25f, 0f, 0f));
            sink(body, in world, over);
        }

        /// <summary>A horse in the kit colour; where it stands, for the rider's saddle.</summary>
        public Matrix4x4 DrawHorse(int camp, Matrix4x4 root, Material over, Sink sink)
        {
            var horse = props.Get("horse_" + CampColour(camp) + "_full") ?? props.Get("horse_A");
            if (horse != null) sink(horse, in root, over);
            return root;
        }

        /// <summary>Topples onto its side over k (0..1), settling a little into the ground.</summary>
        public static void Fall(float k, ref Vector3 pos, ref Quaternion rot)
        {
            float e = Mathf.Clamp01(k);
            e = 1f - (1f - e) * (1f - e);
            rot *= Quaternion.Euler(0f, 0f, 90f * e);
            pos.y -= 0.05f * e;
        }

        /// <summary>The lift of a marching step: two hops over a move's progress t (0..1).</summary>
        public static float Hop(float t) => Mathf.Abs(Mathf.Sin(t * Mathf.PI * 2f)) * 0.06f;

        /// <summary>A blow's reach from its progress t, 1 at the hit: it gathers speed into the hit,
        /// then recovers over the next half.</summary>
        public static float Strike(float t) => t <= 0f ? 0f : t <= 1f ? t * t * t : Mathf.Max(0f, 1f - (t - 1f) * 2f);
    }
}
