using System;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;

namespace Ixtera.View
{
    // One unit. A soldier on foot, or on horse, so a test can line up exactly what it means to.
    [Serializable]
    public sealed class TestUnit
    {
        public int kind = 3101;
        public int level = 1;
        public int count = 5;
        public bool horse;

        /// <summary>
        /// A field copy is enough, since every field is a value.
        /// </summary>
        public TestUnit Copy() => (TestUnit)MemberwiseClone();     // shallow; it holds no lists
    }

    // One troop: a hero, a weapon and its units.
    [Serializable]
    public sealed class TestTroop
    {
        public int hero;
        public int heroLevel = 1;
        public int heroTier = 1;
        public int portrait;
        public int weapon;
        public int weaponTier = 2;
        public int weaponSeed = 1;
        public int gameFormation = World.FormLine;
        public List<TestUnit> units = new List<TestUnit>();

        /// <summary>
        /// The sum of count over all units; 0 when the list is empty.
        /// </summary>
        public int Units
        {
            get { int n = 0; foreach (var unit in units) n += unit.count; return n; }
        }

        public TestTroop Copy()
        {
            var copy = (TestTroop)MemberwiseClone();
            // Units are copied one by one so that editing the copy does not change this troop.
            copy.units = units.ConvertAll(unit => unit.Copy());
            return copy;
        }
    }

    // A troop placed on the pitch, in axial coordinates.
    [Serializable]
    public sealed class TestPlace
    {
        public int troop;
        public int unit;
        public int q, r;
    }

    // One side of a battle, as the whole editor holds it.
    [Serializable]
    public sealed class TestSide
    {
        public List<TestTroop> troops = new List<TestTroop>();
        public List<TestPlace> placed = new List<TestPlace>();
        public int formation;
        public int priority;
        public int skins;
        /// <summary>
        /// hold, holdSeconds and holdMin are copied as values along with the rest.
        /// </summary>
        public int hold = FormationHold.Always;
        public int holdSeconds = 10;
        public int holdMin = 5;
        public bool garrison;
        public bool wallTop = true;

        public int Units
        {
            get { int n = 0; foreach (var troop in troops) n += troop.Units; return n; }
        }

        public TestSide Copy()
        {
            // A field copy carries the plain fields; both lists are rebuilt below so no entry is
            // shared with the original.
            var copy = (TestSide)MemberwiseClone();
            copy.troops = troops.ConvertAll(troop => troop.Copy());
            // Places are rebuilt field by field, so the copy shares none of them.
            copy.placed = placed.ConvertAll(place => new TestPlace { troop = place.troop, unit = place.unit, q = place.q, r = place.r });
            return copy;
        }
    }

    // A battle to test: where it is fought and both sides.
    [Serializable]
    public sealed class TestSetup
    {
        public string name = "";
        public int wallLevel = 1;
        public int doorLevel = 1;
        public int guards = -1;
        public string design = "";
        public int edge = 1;
        public int seed = 1;
        public int weather;
        public int radius;
        public int field;
        /// <summary>
        /// Each new setup builds its own default sides rather than sharing one.
        /// </summary>
        public TestSide attacker = BattleTest.DefaultSide(true);
        public TestSide defender = BattleTest.DefaultSide(false);

        public TestSetup Copy()
        {
            // The field copy already shares nothing through the strings, since strings cannot
            // change; both sides are copied deep.
            var copy = (TestSetup)MemberwiseClone();
            copy.attacker = attacker.Copy();
            copy.defender = defender.Copy();
            return copy;
        }
    }
}
