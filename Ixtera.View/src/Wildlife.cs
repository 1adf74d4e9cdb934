using System;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;

namespace Ixtera.View
{
    // The animals that wander your land, drawn out of the same shared bank as everyone
    // else, so huge packs stay cheap.
    //
    // In a pack the runner goes a little ahead and the rest follow up close.
    public sealed class Wildlife
    {
        private enum State { Rest, Sniff, Walk, Flee }

        private sealed class Critter
        {
            public CrowdLibrary.Look Look;
            public string Animal;
            public bool Swims;       // lives in the water: circles, never comes ashore
            public State State;
            public Vector3 Pos, Home, Target;
            public float Yaw, Timer, Phase, Leap = -1f, CheckAt;
            public float Nod, Gait;     // head sniffing the ground, and the step so far
            public Critter Leader;      // the pack's runner, if this one follows
            public int Id;              // its own offset, so no two move in step
        }

        private sealed class Bird
        {
            public Vector3 Centre;
            public float Radius, Height, Angle, Speed;
        }

        // A flock moves through the land as one thing: every bird holds its place in a
        // V as the whole arrow carries on across the map. When it reaches the far side
        // the flock is gone.
        private sealed class Flock
        {
            public Vector3 Pos, Dir;
            public float Speed, Height, Left;
            public Vector3[] Places;    // each bird's spot in the V, relative to the lead
            public float[] Beat;        // each bird's own phase, so they do not flap as one
        }

        private readonly CrowdLibrary lib;
        private readonly Crowd crowd;
        private readonly float scale;
        private readonly float step;        // world size of a tile, so legs and hops match
        private readonly Func<Vector3, bool> land;
        private readonly Func<Vector3, bool> water;
        private readonly Func<Vector3, float> ground;
        private readonly Func<Vector3, float, Vector3?> danger;     // nearest threat within a range, or null
        private readonly List<Critter> critters = new List<Critter>();
        private readonly Hops hops = new Hops();
        private readonly List<Bird> birds = new List<Bird>();
        private readonly List<Flock> flocks = new List<Flock>();
        /// <summary>
        /// A fixed seed makes spawn layouts and behaviour repeat from one run to the next for the
        /// same sequence of calls.
        /// </summary>
        private System.Random rng = new System.Random(7);
        private int nextId;

        // How big each model is drawn.
        private const float AnimalSize = 0.3f;
        private const float EagleSize = 1f;
        private const float FlockSize = 0.5f;

        private const float FleeWithin = 3.5f;
        private const float FleeTo = 6f;

        public const string Pack = "Wildlife";

        public Wildlife(CrowdLibrary lib, Crowd crowd, Transform parent, float scale, float cell,
            Func<Vector3, bool> land, Func<Vector3, bool> water, Func<Vector3, float> ground,
            Func<Vector3, float, Vector3?> danger = null)
        {
            this.lib = lib; this.crowd = crowd; this.scale = scale; step = cell;
            this.land = land; this.water = water; this.ground = ground; this.danger = danger;
        }

        public int Count => critters.Count;
        public int Birds => birds.Count;
        public int Flocks => flocks.Count;
        public Vector3? First => critters.Count > 0 ? critters[0].Pos : (Vector3?)null;

        // Where the first flock is now, up where it flies: for aiming at it in a picture.
        public Vector3? FirstFlock =>
            flocks.Count > 0 ? flocks[0].Pos + Vector3.up * flocks[0].Height : (Vector3?)null;
        private float R(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

        private CrowdLibrary.Look Look(string animal)
        {
            return lib == null ? null : lib.Get(Creatures.Look("Animal", animal));
        }

        // A pack: one to run, the rest to follow close behind and keep up.
        public void AddPack(Vector3 at)
        {
            Critter leader = null;
            int n = rng.Next(3, 6);
            for (int i = 0; i < n; i++)
            {
                Critter c = Add("Wolf", at + new Vector3(R(-1f, 1f), 0f, R(-1f, 1f)) * step);
                // When the model is missing, Add returns null and the pack stops early. The
                // members already added stay in the list.
                if (c == null) return;
                if (leader == null) leader = c; else c.Leader = leader;
            }
        }

        public void AddPlay(Vector3 at)
        {
            Critter a = Add("Dog", at);
            Critter b = Add("Dog", at + new Vector3(R(-1f, 1f), 0f, R(-1f, 1f)) * step * 0.6f);
            if (b != null) b.Leader = a;
        }

        // Anything else wanders on its own, on the same routine as any wolf.
        public void AddProwl(Vector3 at, string animal = "Cat") { Add(animal, at); }

        // Three fish, offset so they are never in step with one another, from one given spot.
        public void AddShoal(Vector3 at)
        {
            // The phases differ by 2.1 radians, so the three fish sit at spread points of the same
            // loop.
            for (int i = 0; i < 3; i++) { var f = Add("Piranha", at); if (f == null) return; f.Swims = true; f.Phase = i * 2.1f; }
        }

        // Which animal a drawn tile is, from its model name alone; null for any model
        // that is not one of the wildlife.
        public static string AnimalOf(string model)
        {
            // A model counts as wildlife only with the "Wildlife/" prefix, and the rest of the
            // name is the animal. "Wildlife/Wolf" gives "Wolf".
            return model != null && model.StartsWith(Pack + "/") ? model.Substring(Pack.Length + 1) : null;
        }

        public void AddPlaced(string animal, Vector3 at)
        {
            switch (animal)
            {
                case "Wolf":   AddPack(at);  break;
                case "Dog":    AddPlay(at);  break;
                case "Piranha": AddShoal(at); break;
                default:       AddProwl(at, animal); break;
            }
        }

        private Critter Add(string animal, Vector3 at)
        {
            CrowdLibrary.Look look = Look(animal);
            if (look == null) return null;
            at.y = ground(at);
            Critter c = new Critter
            {
                Look = look, Animal = animal, Pos = at, Home = at, Target = at,
                Yaw = R(0f, 360f), Id = nextId++, State = State.Rest,
                Timer = R(0.5f, 4f), Gait = R(0f, 1f)
            };
            critters.Add(c);
            return c;
        }

        // A bird of prey: a circling line high over one spot.
        public void AddBird(Vector3 centre, float height)
        {
            if (Look("Bird") == null) return;
            birds.Add(new Bird { Centre = centre, Radius = R(3f, 7f) * step,
                Height = height * R(0.8f, 1.2f), Angle = R(0f, 6.28f),
                Speed = R(0.15f, 0.3f) * (rng.Next(2) == 0 ? 1f : -1f) });
        }

        // A flock: birds in a V, crossing the whole land on one heading.
        public void AddFlock(Vector3 centre, float across, float height)
        {
            if (Look("Bird") == null) return;
            float a = R(0f, 6.28f);
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            int n = rng.Next(9, 31);
            Flock f = new Flock { Dir = dir, Speed = R(1.2f, 2f) * step, Height = height * R(0.8f, 1.3f),
                Pos = centre - dir * across + Vector3.Cross(Vector3.up, dir) * R(-across, across) * 0.4f,
                Places = new Vector3[n], Beat = new float[n] };
            // The flock starts one `across` behind the centre and travels two, so the time left is
            // distance over speed. With across 10 and speed 1.5, that is about 13.3 seconds.
            f.Left = (across * 2f) / f.Speed;
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            for (int i = 0; i < n; i++)
            {
                // Rank r holds the 2r+1 birds numbered r*r up to (r+1)*(r+1)-1, so bird 0 is the
                // lead, birds 1 to 3 are rank one, and birds 4 to 8 are rank two.
                int row = (int)Mathf.Sqrt(i);           // birds nest in growing V ranks
                // Within a rank this runs from -row to +row, so bird 4 sits at -2 and bird 8 at
                // +2, and each rank spreads wider than the one before it.
                float off = (i - row * row - row);      // alternate either side of the lead
                f.Places[i] = -dir * row * 0.35f * step + side * off * 0.3f * step
                              + new Vector3(R(-0.1f, 0.1f), R(-0.15f, 0.15f), R(-0.1f, 0.1f)) * step;
                f.Beat[i] = R(0f, 1f);
            }
            flocks.Add(f);
        }

        public void Clear() { critters.Clear(); birds.Clear(); flocks.Clear(); }

        // Let go of every animal and bird of prey whose home lies further than `range`
        // from `centre`.
        public void Forget(Vector3 centre, float range)
        {
            // Distances are compared squared to avoid a square root. Flocks are not affected here,
            // because they remove themselves once their time runs out.
            critters.RemoveAll(c => (c.Home - centre).sqrMagnitude > range * range);
            birds.RemoveAll(b => (b.Centre - centre).sqrMagnitude > range * range);
        }

        public void Update(float dt, float time)
        {
            foreach (var c in critters)
            {
                Live(c, dt, time);
            }
            DrawBirds(dt, time);
        }

        // How fast each kind walks, in tiles a second.
        private static float Pace(string animal) { return animal == "Wolf" ? 0.45f : animal == "Dog" ? 0.4f : 0.28f; }

        private void Live(Critter c, float dt, float time)
        {
            if (c.Swims) { Swim(c, dt, time); return; }
            // Threat checks are spread over 0.4 to 0.7 seconds at random, so a big pack does not
            // query `danger` every frame or all on the same frame.
            if (danger != null && time >= c.CheckAt)
            {
                c.CheckAt = time + R(0.4f, 0.7f);
                Vector3? threat = danger(c.Pos, FleeWithin * step);
                // A critter already fleeing keeps its current target, so a fresh threat check does
                // not turn it around mid-run.
                if (threat != null && c.State != State.Flee) Flee(c, threat.Value);
                if (c.Leader != null && c.Leader.State == State.Flee && c.State != State.Flee)
                    Flee(c, c.Pos - (c.Leader.Target - c.Leader.Pos));
            }
            switch (c.State)
            {
                case State.Rest:
                case State.Sniff:
                    c.Timer -= dt;
                    if (c.Timer <= 0f)
                    {
                        // From Rest it sniffs half the time. A finished Sniff always moves on to
                        // walking, so a critter never sniffs twice in a row.
                        if (c.State == State.Rest && rng.NextDouble() < 0.5) { c.State = State.Sniff; c.Timer = R(2f, 4.5f); }
                        else PickSpot(c);
                    }
                    break;
                case State.Walk:
                case State.Flee:
                    Go(c, dt);
                    break;
            }
            // While it stands there it sniffs: down to the ground now and again, the way a
            // dog at a scent actually does.
            float nod = c.State == State.Sniff ? 14f + 6f * Mathf.Sin(time * 4f + c.Id) : 0f;
            c.Nod = Mathf.Lerp(c.Nod, nod, Mathf.Clamp01(dt * 4f));
            CrowdLibrary.Clip clip = c.Look.Get("Walk");
            float gait;
            if (c.State == State.Walk || c.State == State.Flee)
            {
                // A run plays the walk faster.
                float speed = c.State == State.Flee ? 2.4f : 1f;
                c.Gait += dt * speed;
                gait = c.Look.Row(clip, c.Gait);
            }
            else
            {
                clip = c.Look.Get("Idle");
                gait = c.Look.Row(clip, time + c.Id * 0.37f);
            }
            Quaternion rot = Quaternion.Euler(0f, c.Yaw, 0f) * Quaternion.Euler(c.Nod, 0f, 0f)
                             * Quaternion.Euler(0f, -c.Look.facing, 0f);
            Vector3 here = c.Pos; here.y = hops.Y(c.Id, c.Pos.y);
            crowd.Add(c.Look, Matrix4x4.TRS(here, rot, Vector3.one * scale * AnimalSize),
                      gait, Color.clear);
        }

        // A patch of ground near the pack's runner, or, for a runner, near its own
        // home: a little bolder than the rest so leads show up.
        private void PickSpot(Critter c)
        {
            Vector3 centre = c.Leader != null ? c.Leader.Pos : c.Home;
            float reach = (c.Leader != null ? 1.2f : 2.5f) * step;
            // The walker gets up to eight tries at a land spot. When all of them fail it rests for
            // 1 to 3 seconds and then picks again.
            for (int tries = 0; tries < 8; tries++)
            {
                Vector3 go = centre + new Vector3(R(-reach, reach), 0f, R(-reach, reach));
                if (!land(go)) continue;
                c.Target = go; c.State = State.Walk;
                // A runner now and again shifts its home towards where it is going.
                if (c.Leader == null && rng.NextDouble() < 0.3) c.Home = Vector3.Lerp(c.Home, go, 0.5f);
                return;
            }
            c.State = State.Rest; c.Timer = R(1f, 3f);
        }

        private void Flee(Critter c, Vector3 from)
        {
            Vector3 away = c.Pos - from; away.y = 0f;
            if (away.sqrMagnitude < 0.0001f) away = new Vector3(R(-1f, 1f), 0f, R(-1f, 1f));
            away.Normalize();
            // a run that fans out a little until it finds land to stand on
            for (int i = 0; i < 6; i++)
            {
                // The tries go 0, -35, +35, -70, +70 and -105 degrees, always fanning further out
                // from straight away. When all six land on water, the state is left as it was.
                Vector3 dir = Quaternion.Euler(0f, ((i % 2 == 0 ? 1 : -1) * (i / 2)) * 35f, 0f) * away;
                Vector3 go = c.Pos + dir * FleeTo * step;
                if (!land(go)) continue;
                c.Target = go; c.State = State.Flee;
                return;
            }
        }

        private void Go(Critter c, float dt)
        {
            Vector3 to = c.Target - c.Pos; to.y = 0f;
            float left = to.magnitude;
            bool fast = c.State == State.Flee;
            if (left < step * 0.2f)
            {
                // Only a run moves home. After a flee the critter settles where it stopped, but an
                // ordinary walk leaves home where it was.
                c.Home = fast ? c.Pos : c.Home;    // the run ends wherever it got to
                c.State = fast || rng.NextDouble() < 0.4 ? State.Rest : State.Sniff;
                c.Timer = fast ? R(1.5f, 3f) : R(2f, 6f);
                return;
            }
            float want = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float turn = (fast ? 260f : 90f) * dt;
            float d = Mathf.DeltaAngle(c.Yaw, want);
            c.Yaw += Mathf.Clamp(d, -turn, turn);
            // A walker facing more than 40 degrees off its target turns on the spot and does not
            // step. Gait winds back a little so the legs do not cycle in place.
            if (Mathf.Abs(d) > 40f && !fast) { c.Gait -= dt * 0.5f; return; }  // turn first, the way a dog does
            // A flee reuses FleeWithin (3.5) as its speed factor. A wolf then runs 0.45 * 3.5,
            // which is about 1.6 tiles a second.
            float speed = Pace(c.Animal) * (fast ? FleeWithin : 1f) * step;
            Vector3 ahead = Quaternion.Euler(0f, c.Yaw, 0f) * Vector3.forward;
            Vector3 next = c.Pos + ahead * Mathf.Min(left, speed * dt);
            // At the edge of the land it rests for a little and chooses again, rather
            // than standing still staring at the sea until its timer comes round.
            if (!land(next)) { c.State = State.Rest; c.Timer = R(1f, 2f); return; }
            next.y = ground(next);
            c.Pos = next;
        }

        // A fish: circles where it lives and never comes ashore, with the odd leap.
        private void Swim(Critter c, float dt, float time)
        {
            c.Phase += dt * 0.8f;
            Vector3 want = c.Home + new Vector3(Mathf.Cos(c.Phase), 0f, Mathf.Sin(c.Phase * 0.7f)) * step * 0.8f;
            // Leap is -1 when the fish is not leaping. Leaps start at a chance of dt*0.08 each
            // frame, which comes to about one every 12 seconds.
            if (c.Leap < 0f && rng.NextDouble() < dt * 0.08f) c.Leap = 0f;
            float lift = -0.04f * step;
            if (c.Leap >= 0f)
            {
                c.Leap += dt;
                // A leap lasts 0.9 seconds and follows a half sine up to 0.6 tiles above the
                // water. The fish otherwise sits 0.04 tiles below the surface.
                float t = Mathf.Clamp01(c.Leap / 0.9f);
                lift += Mathf.Sin(t * Mathf.PI) * 0.6f * step;
                if (c.Leap > 0.9f) c.Leap = -1f;
            }
            Vector3 to = want - c.Pos; to.y = 0f;
            if (to.sqrMagnitude > 0.000001f) c.Yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            // Position is set straight from the circle and is never integrated. A fish therefore
            // cannot drift from home or leave the water.
            c.Pos = new Vector3(want.x, c.Home.y + lift, want.z);
            Quaternion rot = Quaternion.Euler(0f, c.Yaw - c.Look.facing, 0f);
            crowd.Add(c.Look, Matrix4x4.TRS(c.Pos, rot, Vector3.one * scale * AnimalSize),
                      c.Look.Row(c.Look.Get("Swim"), time + c.Id * 0.37f), Color.clear);
        }

        private void DrawBirds(float dt, float time)
        {
            CrowdLibrary.Look look = Look("Bird");
            if (look == null) return;
            CrowdLibrary.Clip flap = look.Get("Fly");
            CrowdLibrary.Clip glide = look.Get("Glide");
            DrawEagles(look, flap, glide, dt, time);
            DrawFlocks(look, flap, glide, dt, time);
        }

        // The king of the land from up high: a circling line, flap and glide on its own
        // count, drawn bigger than anything on the ground.
        private void DrawEagles(CrowdLibrary.Look eagle, CrowdLibrary.Clip flap, CrowdLibrary.Clip glide, float dt, float time)
        {
            Quaternion facing = Quaternion.Euler(0f, -eagle.facing, 0f);
            foreach (var b in birds)
            {
                b.Angle += b.Speed * dt;
                Vector3 p = b.Centre + new Vector3(Mathf.Cos(b.Angle), 0f, Mathf.Sin(b.Angle)) * b.Radius;
                p.y = b.Height + Mathf.Sin(time * 0.7f + b.Radius) * 0.15f * step;
                // The heading is the circle's tangent, flipped for clockwise birds. The 15 degree
                // roll banks the bird into the turn.
                Quaternion rot = Quaternion.LookRotation(new Vector3(-Mathf.Sin(b.Angle), 0f, Mathf.Cos(b.Angle)) * Mathf.Sign(b.Speed))
                                 * Quaternion.Euler(0f, 0f, 15f * Mathf.Sign(b.Speed)) * facing;
                // A bird flaps only while this sine is above 0.7, which is a short part of each
                // slow cycle. The rest of the time it glides.
                bool beat = Mathf.Sin(time * 0.35f + b.Radius * 3f) > 0.7f;
                CrowdLibrary.Clip clip = beat ? flap : glide;
                float gait = eagle.Row(clip, time * (beat ? 0.8f : 1f) + b.Radius);
                crowd.Add(eagle, Matrix4x4.TRS(p, rot, Vector3.one * scale * EagleSize), gait, Color.clear);
            }
        }

        private void DrawFlocks(CrowdLibrary.Look bird, CrowdLibrary.Clip flap, CrowdLibrary.Clip glide, float dt, float time)
        {
            // The loop goes backwards so that RemoveAt does not skip the flock after the one
            // removed.
            for (int f = flocks.Count - 1; f >= 0; f--)
            {
                var fl = flocks[f];
                fl.Pos += fl.Dir * fl.Speed * dt; fl.Left -= dt;
                if (fl.Left <= 0f) { flocks.RemoveAt(f); continue; }
                Vector3 wind = Vector3.Cross(Vector3.up, fl.Dir) * Mathf.Sin(time * 0.6f + f) * 0.4f * step;
                Quaternion facing = Quaternion.LookRotation(fl.Dir) * Quaternion.Euler(0f, -bird.facing, 0f);
                for (int i = 0; i < fl.Places.Length; i++)
                {
                    Vector3 p = fl.Pos + fl.Places[i] + wind;
                    p.y = fl.Height + fl.Places[i].y + Mathf.Sin(time * 1.3f + i) * 0.05f * step;
                    // Here the sense is reversed from the eagles: a high sine means glide and the
                    // rest of the cycle means flap.
                    bool gliding = Mathf.Sin(time * 0.9f + fl.Beat[i] * 9f) > 0.55f;
                    CrowdLibrary.Clip clip = gliding ? glide : flap;
                    // Adding Beat times the clip length shifts each bird into its clip by a
                    // fraction of one cycle.
                    float gait = bird.Row(clip, time + fl.Beat[i] * clip.length);
                    crowd.Add(bird, Matrix4x4.TRS(p, facing, Vector3.one * scale * FlockSize), gait, Color.clear);
                }
            }
        }
    }
}
