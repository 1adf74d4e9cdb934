/*
 * Builds the info popup for every building kind that stands on land and has no popup page of its
 * own. Register hooks Draw in for those kinds. Draw reads the building and its output from the
 * world in Pk.W and draws four things: a header with the worker count and an idle flag, an upgrade
 * strip, a framed panel with the factors behind the per-minute output, and what the plot makes and
 * burns. A null output means the plot is not working, and then only a short note is drawn.
 */
using System.Collections.Generic;
using TMPro;
using Ixtera.Sim;

namespace Ixtera.View
{
    /// <summary>The land plots (farms, camps, quarries and what they become): who works
    /// the plot and what it makes and burns a minute.</summary>
    public static class PlotPopup
    {
        public static void Register()
        {
            // Every kind that stands on a land plot and has no page of its own.
            foreach (var d in World.BuildingDefs)
                if (d != null && d.Land > 0 && !BuildingPopups.Has(d.Id)) BuildingPopups.Register(d.Id, Draw);
        }

        static void Draw(Popup p, int cell)
        {
            World w = Pk.W;
            var box = p.Box;
            Building b = w.Buildings[cell];
            BuildingDef d = World.DefOf(b.Type);
            World.PlotOutput o = w.OutputOf(cell);
            var shown = new List<int>();
            // A negative good id means the kind makes or uses nothing, so no icon is added to the
            // header.
            if (d.Makes >= 0) shown.Add(d.Makes);
            if (d.Uses >= 0) shown.Add(d.Uses);
            BuildingPopups.Header(p, cell, o == null ? "not at work"
                : $"<b>{Pk.C(Pk.INK, $"{o.Staff} / {o.Need}")}</b> at work" + (o.Idle ? "  ·  " + Pk.C(Pk.RED, "idle") : ""),
                shown.ToArray());
            BuildingPopups.UpgradeStrip(p, cell, n => WorldView.Gives(d, n));

            Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Ivory", 40, 250, 1480, 400);
            if (o == null)
            {
                Pk.Text(box, "The plot works once it is built, on your land.", 66, 280, 1400, 40, 26, Pk.Soft, TextAlignmentOptions.Left);
                return;
            }
            Pk.Text(box, $"<b>Workers {o.Staff} / {o.Need}</b>  ·  villagers from your houses"
                + (o.Staff < o.Need ? "  ·  " + Pk.C(Pk.RED, "short of villagers: build houses, keep them happy") : ""),
                66, 270, 1400, 40, 26, null, TextAlignmentOptions.Left);
            var factors = new List<string> { $"level {b.Level}" };
            if (o.LandPct > 0) factors.Add($"land Lv.{w.Map.Level[cell]} +{o.LandPct}%");
            if (o.ShrinePct > 0) factors.Add($"Shrine Lv.{o.ShrineLevel} +{o.ShrinePct}%");
            if (o.ZonePct > 0) factors.Add($"zoned +{o.ZonePct}%");
            // EraPct and SeasonPct are percents where 100 is neutral, so they are listed only when
            // they differ from 100. For example, 150 shows as "era x1.5".
            if (o.EraPct != 100) factors.Add($"era x{o.EraPct / 100f:0.##}");
            if (o.RainPct > 0) factors.Add($"rain +{o.RainPct}%");
            if (o.SeasonPct != 100) factors.Add($"{World.SeasonNames[w.Season].ToLowerInvariant()} {o.SeasonPct}%");
            // Share counts tenths of a percent, and the integer division drops the remainder, so
            // 857 shows as "workers 85%".
            if (o.Need > 0) factors.Add($"workers {o.Share / 10}%");
            Pk.Text(box, "<b>A minute</b>: " + string.Join("  ·  ", factors), 66, 320, 1400, 36, 22, Pk.Soft, TextAlignmentOptions.Left);
            float y = 380;
            // The local function shares y with Draw. Each non-empty list moves y down 60, so the
            // Burns row sits under Makes and the idle line sits under both.
            void Amounts(string word, List<(int Good, int Amount)> amounts, UnityEngine.Color colour)
            {
                if (amounts.Count == 0) return;
                var perMinute = new int[Res.Count];
                // Amounts for the same good are summed into one slot, indexed by good id.
                foreach (var (good, amount) in amounts) perMinute[good] += amount;
                Pk.Text(box, word, 66, y, 140, 44, 26, colour, TextAlignmentOptions.Left);
                Pk.Cost(box, perMinute, 220, y, 44, 28);
                y += 60;
            }
            Amounts("Makes", o.Makes, Pk.Green);
            Amounts("Burns", o.Burns, Pk.Orange);
            // The missing good shown is Uses, or the first entry of AlsoUses when Uses is
            // negative.
            if (o.Idle)
                Pk.Text(box, $"Idle: it needs {Res.Names[d.Uses >= 0 ? d.Uses : d.AlsoUses[0].Good].ToLowerInvariant()} in store.",
                    66, y, 1400, 40, 24, Pk.Red, TextAlignmentOptions.Left);
        }
    }
}
