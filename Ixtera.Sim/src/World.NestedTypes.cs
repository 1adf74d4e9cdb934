using System.Collections.Generic;

namespace Ixtera.Sim;

public sealed partial class World
{
    /// <summary>What the harvests of one plot should come to:
    ///   Staff         whoever is on this plot, and who has to be fed for them;
    ///   Need          how many hands a good crop wants, and what Staff multiplies to
    ///                 pull it from the soil (1 per hand up to the plot's own limit);
    ///   LandPct       the soil, and what the place is on;
    ///   ZonePct       whether a zoned place cares for its row;
    ///   ShrinePct     what the place's own shrine is doing for it;
    ///   ShrineLevel   and which of them supplies it;
    ///   Share         how fully the plot is staffed, in thousandths;
    ///   Makes         the yield of every good made there;
    ///   Idle          nobody to work it.
    /// Recipe-side modifiers (recipe, skill, shrine, support) are the
    /// Harvester's job -- they belong to the recipe being made, not to the place.</summary>
    public sealed class PlotOutput
    {
        /// <summary>
        /// SeasonPct alone starts at 100; every other percentage starts at 0 until set.
        /// </summary>
        public int Staff, Need, LandPct, SeasonPct = 100, ZonePct, ShrinePct, ShrineLevel, EraPct, RainPct;
        public int Share;

        public bool Idle;
        public readonly List<(int Good, int Pct)> Makes = new();
        public readonly List<(int Good, int PerMinute)> Burns = new();
    }

    /// <summary>A wall ring laid out round a capital (PlanRing): the plots inside, the wall
    /// edges in order round the centre and the blocked plots on the rim.</summary>
    public sealed class RingPlan
    {
        public int Radius;
        public readonly List<int> Inside = new();
        public readonly List<(int Cell, int Dir)> Edges = new();
        public readonly List<int> Blocked = new();
        /// <summary>
        /// Why the ring can't be built, or null when it can.
        /// </summary>
        public string Why;
    }

    /// <summary>The soldier lines, in their table order, with the name each one is shown by.</summary>
    public static class Line
    {
        public const int Barbarian = 0, Knight = 1, Ranger = 2, Mage = 3, Machine = 4;
        /// <summary>
        /// Count must equal the length of Names and stay one past the highest line constant.
        /// </summary>
        public const int Count = 5;
        public static readonly string[] Names = { "Barbarian", "Knight", "Ranger", "Mage", "Machine" };
    }

    /// <summary>A binary min-heap of cells by priority; of two equal priorities the one
    /// pushed first comes out first, so every client pops in the same order.</summary>
    sealed class MinHeap
    {
        /// <summary>
        /// Seq is a push counter that breaks ties between equal priorities, so equal cells pop in
        /// push order and every client pops in the same order.
        /// </summary>
        readonly List<(int Cell, int Pri, int Seq)> items = new();
        int seq;

        public int Count => items.Count;

        static bool Less((int Cell, int Pri, int Seq) a, (int Cell, int Pri, int Seq) b)
            => a.Pri == b.Pri ? a.Seq < b.Seq : a.Pri < b.Pri;

        /// <summary>
        /// Sifts the new item up while it sorts before its parent. Parent of index i is (i - 1) /
        /// 2, so for i = 5 that is 2.
        /// </summary>
        public void Push(int cell, int pri)
        {
            items.Add((cell, pri, seq++));
            int i = items.Count - 1;
            while (i > 0)
            {
                int parent = (i - 1) / 2;
                if (!Less(items[i], items[parent])) break;
                (items[i], items[parent]) = (items[parent], items[i]);
                i = parent;
            }
        }

        /// <summary>
        /// Popping an empty heap throws, because items[0] does not exist; callers check Count
        /// first.
        /// </summary>
        public int Pop()
        {
            int top = items[0].Cell;
            // The last item moves to the root and sifts down. When it was the only item, the list
            // ends empty and the loop stops at once.
            items[0] = items[items.Count - 1];
            items.RemoveAt(items.Count - 1);
            int i = 0;
            while (true)
            {
                // Children of i sit at 2i + 1 and 2i + 2; best becomes the smaller child only if
                // that child sorts before the current item.
                int left = 2 * i + 1, right = left + 1, best = i;
                if (left < items.Count && Less(items[left], items[best])) best = left;
                if (right < items.Count && Less(items[right], items[best])) best = right;
                if (best == i) break;
                (items[i], items[best]) = (items[best], items[i]);
                i = best;
            }
            return top;
        }
    }
}
