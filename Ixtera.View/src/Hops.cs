using System.Collections.Generic;
using UnityEngine;

namespace Ixtera.View
{
    /// <summary>
    /// Hops move props to their sampled heights with a small arc, so a march reads as moving.
    /// They are cosmetic and only ever chase the current target, so they cannot drift from the simulation.
    /// </summary>
    public sealed class Hops
    {
        // How long any one hop lasts, in seconds.
        const float HopTime = 0.38f;

        // A move smaller than this is not worth hopping.
        const float HopStep = 0.06f;

        // The shallowest arc lifts this much on its own, with no help from the distance travelled.
        const float HopArcFloor = 0.05f;

        // How long a hop not asked for is kept before it is forgotten, and how often that is checked, in seconds.
        const float TidyEvery = 5f;

        struct Hop
        {
            public float From;
            public float To;
            public float Start;
            public float Seen;
        }

        readonly Dictionary<long, Hop> hops = new Dictionary<long, Hop>();
        float tidyAt;

        public float Y(long key, float ground)
        {
            float now = Time.time;
            if (!hops.TryGetValue(key, out Hop step))
            {
                // An unknown key starts already landed at the ground height, with a start long
                // enough ago for the hop to count as finished.
                step = new Hop { From = ground, To = ground, Start = -10f };
            }
            float cur = Current(step, now);
            // Only a move past HopStep starts a new hop, and it starts from the current arc
            // height, so a target changing mid-hop does not cause a jump.
            if (Mathf.Abs(ground - step.To) > HopStep)
            {
                step.From = cur;
                step.To = ground;
                step.Start = now;
                cur = Current(step, now);
            }
            else if (now - step.Start >= HopTime)
            {
                // Once a hop is done, small ground changes are followed straight with no arc.
                step.From = step.To = ground;
                cur = ground;
            }
            step.Seen = now;
            hops[key] = step;
            if (now >= tidyAt)
            {
                Tidy(now);
            }
            return cur;
        }

        // Eased along the straight line, lifted by an arc that grows with the distance travelled.
        static float Current(Hop step, float now)
        {
            // t runs 0 to 1 across HopTime; the term 4t(1-t) peaks at 1 when t is 0.5, so a hop
            // from 0 to 1 is raised by 0.65 halfway, with its eased value at 0.5 for 1.15 in all.
            float t = Mathf.Clamp01((now - step.Start) / HopTime);
            if (t >= 1f)
            {
                return step.To;
            }
            float lift = HopArcFloor + Mathf.Abs(step.To - step.From) * 0.6f;
            return Mathf.Lerp(step.From, step.To, Mathf.SmoothStep(0f, 1f, t)) + 4f * t * (1f - t) * lift;
        }

        // Forgets any hop not asked for lately, so the table does not grow for the life of the session.
        void Tidy(float now)
        {
            // Tidy runs at most once every TidyEvery seconds, and only from inside Y.
            tidyAt = now + TidyEvery;
            // Keys are gathered first and removed after, because a dictionary cannot be changed
            // while it is being enumerated.
            List<long> gone = null;
            foreach (var entry in hops)
            {
                if (now - entry.Value.Seen > TidyEvery)
                {
                    if (gone == null)
                    {
                        gone = new List<long>();
                    }
                    gone.Add(entry.Key);
                }
            }
            if (gone != null)
            {
                foreach (long key in gone)
                {
                    hops.Remove(key);
                }
            }
        }
    }
}
