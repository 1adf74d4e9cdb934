/*
 * Builds the roster of creature models that are not people: Specs walks three monster families,
 * whose names come from the simulation's rosters, then four fixed animals, and yields a Spec for
 * each with a display name, an fbx path under Root, a height and a map from verb to source clip
 * name. The verb constants are the map keys, and each family maps them to what its files call
 * them. ColourOf gives the animals' material tints by name, and Loops says which verbs repeat.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Ixtera.View
{
    // The catalogue of things that are not people.
    public static class Creatures
    {
        /// <summary>
        /// Prefix of every Path built in Specs and Animal.
        /// </summary>
        public const string Root = "Assets/ThirdParty/Quaternius";

        // The clips this roster leans on, named after what they do rather than
        // how the source files spell them.
        public const string Idle = "Idle", Walk = "Walk", Run = "Run", Attack = "Attack",
            Attack2 = "Attack2", Hit = "Hit", Death = "Death",
            Fly = "Fly", Swim = "Swim", Dance = "Dance", Glide = "Glide", Bird = "Bird";

        /// <summary>
        /// Read at each call, so Specs always follows the simulation's current arrays.
        /// </summary>
        public static string[] Big => Ixtera.Sim.Monsters.Big;
        public static string[] Blob => Ixtera.Sim.Monsters.Blob;
        public static string[] Flying => Ixtera.Sim.Monsters.Flying;

        // A creature's name is its family followed by its own name.
        public static string Look(string family, string name) => family + " " + name;

        // One model per creature: its name, source file, height and the clip
        // each verb comes out under.
        public sealed class Spec
        {
            /// <summary>
            /// Name is family and own name joined by a space, e.g. Look("Animal", "Wolf") gives
            /// "Animal Wolf".
            /// </summary>
            public string Name, Path;
            public float Height;
            /// <summary>
            /// Keys are verb constants and values are source clip names; a verb with no key has no
            /// clip for that creature, e.g. a Piranha has only Swim and Attack.
            /// </summary>
            public Dictionary<string, string> Clips;
        }

        // The clip each verb comes out under, per family.
        static readonly Dictionary<string, string>
            BigClips = new() {
                [Idle] = Idle, [Walk] = Walk, [Run] = Run,
                [Attack] = "Punch", [Attack2] = "Weapon",
                [Hit] = "HitReact", [Death] = Death,
            },
            BlobClips = new() {
                [Idle] = Idle, [Walk] = Walk, [Attack] = "Bite_Front",
                [Hit] = "HitRecieve", [Death] = Death, [Dance] = Dance,
            },
            FlyingClips = new() {
                [Idle] = "Flying_Idle", [Walk] = "Fast_Flying", [Attack] = "Headbutt",
                [Attack2] = "Punch", [Hit] = "HitReact", [Death] = Death,
            };

        /// <summary>
        /// Lazy: each enumeration makes new Spec objects in the order Big, Blob, Flying, then the
        /// animals. Every Spec in one monster family shares the same Clips dictionary, so changing
        /// one changes them all.
        /// </summary>
        public static IEnumerable<Spec> Specs()
        {
            foreach (var m in Big)
                yield return new Spec { Name = Look("Big", m), Clips = BigClips,
                    Path = $"{Root}/Monsters/Big/{m}.fbx", Height = 3.4f };
            foreach (var m in Blob)
                yield return new Spec { Name = Look("Blob", m), Clips = BlobClips,
                    Path = $"{Root}/Monsters/Blob/{m}.fbx", Height = 1.8f };
            // Height is 1.3 for Pigeon and 2.6 for every other flier.
            foreach (var m in Flying)
                yield return new Spec { Name = Look("Flying", m), Clips = FlyingClips,
                    Path = $"{Root}/Monsters/Flying/{m}.fbx",
                    Height = m == "Pigeon" ? 1.3f : 2.6f };
            // Each animal gets its own fresh dictionary, unlike the monster families.
            yield return Animal("Wolf", 1.5f, new() { [Idle] = Idle, [Walk] = "Walking" });
            yield return Animal("Dog", 1.3f, new() { [Idle] = Idle, [Walk] = "Walking" });
            yield return Animal("Cat", 0.9f, new() { [Idle] = Idle, [Walk] = "Walking" });
            yield return Animal("Piranha", 0.7f, new() { [Swim] = "Swimming", [Attack] = "Bite" });
        }

        // These spawn as "Animal <name>".
        public static readonly string[] Animals = { "Wolf", "Dog", "Cat", "Piranha" };

        // Tints for the animals' materials, looked up by material name with
        // the instance suffix dropped.
        static readonly Dictionary<string, Color> AnimalColours = new() {
            ["Wolf"] = new(0.88f, 0.88f, 0.84f, 1),
            ["Dog"] = new(0.46f, 0.46f, 0.45f, 1),
            ["Grey"] = new(0.22f, 0.22f, 0.24f, 1),
            ["Pink"] = new(0.95f, 0.62f, 0.72f, 1),
            ["White"] = new(0.95f, 0.95f, 0.93f, 1),
            ["Wings"] = new(0.32f, 0.18f, 0.1f, 1),
            ["Head"] = new(0.96f, 0.96f, 0.94f, 1),
            ["Beak"] = new(1.000f, 0.76f, 0.2f, 1),
            ["Claws"] = new(1.000f, 0.76f, 0.2f, 1),
            ["Brown"] = new(0.82f, 0.47f, 0.42f, 1),
            ["LightYellow"] = new(0.96f, 0.89f, 0.72f, 1),
            ["Black"] = new(0.08f, 0.08f, 0.08f, 1),
        };

        /// <summary>
        /// On a null or unknown name it returns false and leaves colour white. " (Instance)" is
        /// stripped first, so "Wolf (Instance)" finds the Wolf tint.
        /// </summary>
        public static bool ColourOf(string material, out Color colour)
        {
            colour = Color.white;
            if (material == null ||
                !AnimalColours.TryGetValue(material.Replace(" (Instance)", ""), out var found))
                return false;
            colour = found;
            return true;
        }

        /// <summary>
        /// Animal files sit under Animals rather than Monsters.
        /// </summary>
        static Spec Animal(string name, float height, Dictionary<string, string> clips) => new() {
            Name = Look("Animal", name),
            Path = $"{Root}/Animals/{name}.fbx",
            Height = height,
            Clips = clips,
        };

        /// <summary>
        /// Takes a verb, not a source clip name: Loops("Walk") is true but Loops("Walking") is
        /// false. Attack, Attack2, Hit, Death and Bird never loop.
        /// </summary>
        public static bool Loops(string clip) =>
            clip == Idle || clip == Walk || clip == Run || clip == Fly ||
            clip == Swim || clip == Dance || clip == Glide;
    }
}
