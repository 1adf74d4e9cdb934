using System.Collections.Generic;

namespace Ixtera.Sim;

/// <summary>The first chapter's places, found on the map around a starting point.</summary>
public static class Chapter1
{
    public struct Sites { public int Start, Meadow, Camp; }

    /// <summary>The nearest holdable start, ring by ring, beside a level-1 meadow with a holdable camp next to it two steps from the start; all -1 if there is none.</summary>
    public static Sites Find(World w, int near)
    {
        var m = w.Map;
        // Searches at most 60 rings outward; past that it gives up and returns all -1.
        for (int ring = 0; ring < 60; ring++)
        {
            var cells = new List<int>();
            m.Around(near, ring, cells);
            foreach (var s in cells)
            {
                // Around may hand back cells nearer than the ring, so those are skipped to keep
                // the first hit the nearest.
                if (m.Distance(s, near) != ring || !m.Holdable(s)) continue;
                for (int d = 0; d < 6; d++)
                {
                    int meadow = m.Neighbor(s, d);
                    // Only a land type 3 cell at level 1 counts as the meadow; -1 means off the
                    // map.
                    if (meadow < 0 || m.Type[meadow] != Land.Crop || m.Level[meadow] != 1) continue;
                    for (int e = 0; e < 6; e++)
                    {
                        int camp = m.Neighbor(meadow, e);
                        // The camp borders the meadow but must not border the start, keeping it
                        // exactly two steps away.
                        if (camp < 0 || camp == s || m.Distance(camp, s) != 2 || !m.Holdable(camp)) continue;
                        return new Sites { Start = s, Meadow = meadow, Camp = camp };
                    }
                }
            }
        }
        return new Sites { Start = -1, Meadow = -1, Camp = -1 };
    }

    /// <summary>Seats the hero's camp at the start and garrisons the meadow and the robbers' camp.</summary>
    public static WorldArmy Begin(World w, WorldPlayer p, Sites s, int heroId)
    {
        // No wild threats and no weather while the chapter runs.
        w.Threats = false; w.WeatherOn = false;
        // Garrisons are placed around SeatCamp; Defs repeats the id list cyclically, so MeadowFoes
        // gives one foe.
        w.StoryGarrisons[s.Meadow] = Defs(MeadowFoes, MeadowFoes.Length);
        var a = w.SeatCamp(p, s.Start, heroId, Soldiers, Spearman);
        // CampBand takes only the first six of Robbers; raising it draws further down the list,
        // wrapping after 24.
        w.StoryGarrisons[s.Camp] = Defs(Robbers, CampBand);
        return a;
    }

    static List<PawnDef> Defs(int[] ids, int count)
    {
        var list = new List<PawnDef>();
        // Every story foe is built at level 1.
        for (int i = 0; i < count; i++) list.Add(PawnTable.Old(ids[i % ids.Length], 1));
        return list;
    }

    public const int Spearman = 3101, Soldiers = 2;

    public const int Militia = 8;
    public const int CampBand = 6;

    public static readonly int[] MeadowFoes = [4101];
    public static readonly int[] Robbers =
    {
        4201, 4201, 4202, 4202, 4204, 4201, 4202, 4201,
        4204, 4202, 4201, 4202, 4204, 4201, 4202, 4201,
        4202, 4204, 4201, 4202, 4201, 4204, 4202, 4201,
    };
}
