using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View {

/// <summary>One popup per building kind, all drawn with the same header, upgrade
/// strip and guide. Each kind registers the method that draws its page, and
/// may give a page box of its own instead of the standard 1560x940 one.</summary>
public static class BuildingPopups {
    /// <summary>The standard page: position and size.</summary>
    public const float X = 180, Y = 92, W = 1560, H = 940;
    static readonly Dictionary<int, Action<Popup, int>> windows = new Dictionary<int, Action<Popup, int>>();
    /// <summary>X, Y, W, H and title width of a kind whose page is not the
    /// standard one. A kind with no entry opens in the standard box.</summary>
    static readonly Dictionary<int, float[]> boxes = new Dictionary<int, float[]>();
    /// <summary>Registers the page drawn for one building kind.</summary>
    public static void Register(int type, Action<Popup, int> draw) { windows[type] = draw; }
    public static void Register(int type, Action<Popup, int> draw, float x, float y, float w, float h,
                                float titleWidth = 620) {
        windows[type] = draw;
        boxes[type] = new[] { x, y, w, h, titleWidth };
    }

    static BuildingPopups() {
        BarracksPopup.Register();
        DrillPopup.Register();
        ClinicPopup.Register();
        ForgePopup.Register();
        BarnPopup.Register();
        AltarPopup.Register();
        MarketPopup.Register();
        WallsPopup.Register();
        ShrinePopup.Register();
        HousePopup.Register();
        PlotPopup.Register();
        CapitalPopup.Register();
    }

    public static bool Has(int type) { return windows.ContainsKey(type); }

    /// <summary>Opens the building's window; returns false if there is no
    /// world, no such cell or no page registered for this kind.</summary>
    public static bool Open(int cell) {
        Action<Popup, int> draw;
        World w = Pk.W;
        if (w == null || cell < 0 || w.Buildings == null) return false;
        int type = w.Buildings[cell].Type;
        if (!windows.TryGetValue(type, out draw)) return false;
        BuildingDef def = World.DefOf(type);
        // The standard box unless this kind registered one of its own.
        float[] box = boxes.TryGetValue(type, out var b) ? b : new[] { X, Y, W, H, 620f };
        // The title is set again on every redraw from the live building, so a level or kind that
        // changes while the window is open shows at once; the opening title only covers the first
        // frame.
        Popup.Open($"{def?.Name} Lv.{w.Buildings[cell].Level}", box[0], box[1], box[2], box[3], p => {
            p.SetTitle($"{World.DefOf(w.Buildings[cell].Type)?.Name} Lv.{w.Buildings[cell].Level}");
            // Types 0 and 1 always open their own page, even while not ready; every other kind
            // shows the construction page until World.Ready says it is done.
            if (w.Buildings[cell].Type != World.Hall && w.Buildings[cell].Type != 0 && !w.Ready(cell))
                UnderConstruction(p, cell);
            else draw(p, cell);
        }, cell, box[4]);
        return true;
    }

    /// <summary>What a building's page shows while it is being built or
    /// upgraded: its picture, the time left as a bar, what it will give at the
    /// new level, and the guide and demolish buttons.</summary>
    static void UnderConstruction(Popup p, int cell) {
        World w = Pk.W; RectTransform box = p.Box; Building b = w.Buildings[cell]; BuildingDef def = World.DefOf(b.Type);
        float sw = box.sizeDelta.x;
        bool upgrade = b.Level > 1;
        // Both ends are floored: total at 1 so the division below never divides by zero, left at 0
        // so a finish time already passed gives a full bar rather than one over 1.
        long total = Math.Max(1, World.UpgradeSeconds(b.Type, b.Level) * 1000L), left = Math.Max(0, b.ReadyMs - w.TimeMs);
        // Level 1 means a new building, so its full time comes from the definition's build seconds
        // rather than the upgrade time.
        if (!upgrade) total = Math.Max(1, (def?.BuildS ?? 1) * 1000L);
        // Raising total to at least left keeps the filled part between 0 and 1: with total 60000
        // and left 90000, the bar would otherwise show -0.5.
        total = Math.Max(total, left);
        float cx = sw / 2f;
        Pk.Img(box, def.Icon, cx - 120f, 120f, 240f, 240f);
        Pk.Text(box, upgrade ? $"Upgrading to Lv.{b.Level}" : "Under construction",
            cx - 450f, 380f, 900f, 76f, 56f, Pk.Orange, TextAlignmentOptions.Center);
        Pk.Bar(box, "Slider_01_Green", cx - 450f, 480f, 900f, 56f, 1f - (float)left / total,
            $"{Pk.Clock(left)} left");
        string said = upgrade
            ? $"The builders are at work. While it goes up the {def.Name} does no work: its queues wait and start again at Lv.{b.Level} when it is done."
            : $"The builders are at work. The {def.Name} opens when it is done: come back then to use it.";
        Pk.Text(box, said, cx - 600f, 568f, 1200f, 90f, 28f, Pk.Ink, TextAlignmentOptions.Center, true);
        string gives = RealmGives(def, b.Level);
        if (!string.IsNullOrEmpty(gives))
            Pk.Text(box, Pk.C("#8B5C45", $"At Lv.{b.Level}:") + " " + gives,
                cx - 600f, 670f, 1200f, 70f, 24f, Pk.Ink, TextAlignmentOptions.Center, true);
        Pk.IconButton(box, "Button_01_Blue", "info", 44f, 40f, 56f, 56f, () => Guide(p, def, b.Level),
            def.Name + " guide");
        Pk.DemolishButton(p, box, sw - 250f, 40f, cell, def.Name, b.Level);
    }

    static string RealmGives(BuildingDef d, int level) {
        // Any exception from WorldView.Gives is swallowed and gives null, which the caller takes
        // as nothing to show, so the construction page still draws.
        try { return WorldView.Gives(d, level); } catch { return null; } }

    /// <summary>The box that asks before a new building is placed: what it is,
    /// what it gives, what it costs, whether a builder is free, and the Build
    /// and Cancel buttons. onDone gets the result of the Build command.</summary>
    public static void ConfirmBuild(int cell, BuildingDef d, string gives, Action<string> onDone) {
        if (Pk.W == null || d == null) return;
        const float OX = 460, OY = 300, OW = 1000, OH = 470;
        Popup.Open("Build " + A(d.Name) + "?", OX, OY, OW, OH, q => {
            RectTransform box = q.Box; World w = Pk.W; Realm r = w.RealmOf(Pk.Me);
            string errHere = w.CanBuild(Pk.Me, cell, d.Id);
            // The builder queue is only asked about when the build is allowed; with an error, the
            // error line is shown instead.
            bool waits = errHere == null && w.WouldWait(Pk.Me, d.Id);
            Pk.Img(box, d.Icon, 50f, 70f, 130f, 130f);
            Pk.Text(box, "Do you want to build " + Pk.B(A(d.Name)) + " here?", 210f, 72f, 740f, 50f, 34f, default, TextAlignmentOptions.Left);
            if (!string.IsNullOrEmpty(gives))
                Pk.Text(box, gives, 210f, 126f, 740f, 64f, 22f, Pk.Soft, TextAlignmentOptions.TopLeft, true);
            Pk.Cost(box, w.CostOf(d.Id, 1), 210f, 200f, 44f, 28f, r, d.BuildS * 1000L);
            string said = errHere != null ? Pk.C("#C83A3A", "Can't: " + errHere)
                : waits ? Pk.C("#C25A1C", "Your builders are busy: it waits in the queue and starts by itself (paid now).")
                : "A builder starts at once: ready in " + Pk.Clock(d.BuildS * 1000L) + ".";
            Pk.Text(box, said, 50f, 262f, 900f, 60f, 23f, Pk.Ink, TextAlignmentOptions.TopLeft, true);
            Pk.Button(box, "Button_02_Brown", "Cancel", 50f, 350f, 280f, 80f, q.Close, size: 30f);
            Pk.Button(box, "Button_02_Green", "Build", 620f, 350f, 330f, 80f, () => {
                // The window closes before onDone runs, so the callback may open another popup
                // without this one left on top.
                string why = WorldSession.Do(new Command { Kind = CommandKind.Build, A = cell, B = d.Id });
                q.Close();
                onDone?.Invoke(why);
            }, errHere != null, errHere, size: 32f);
        }, cell, 560f).Every = 0;
    }

    /// <summary>
    /// Only the first letter is checked, and only for upper-case vowels: "Altar" gives "an Altar",
    /// "altar" gives "a altar". An empty name gives "a " with no crash.
    /// </summary>
    static string A(string name) => (name.Length > 0 && "AEIOU".IndexOf(name[0]) >= 0 ? "an " : "a ") + name;

    /// <summary>A troop's display name: its own title if it has one, otherwise
    /// "Troop n" by its order among its owner's armies.</summary>
    public static string TroopName(WorldArmy a) {
        if (a == null) return "a new troop";
        if (!string.IsNullOrEmpty(a.Title)) return a.Title;
        int order = 0;
        // Counting stops at this army, so order is its 1-based place among its owner's armies in
        // list order. If it is not in the list, order ends as its owner's army count.
        foreach (var other in Pk.W.Armies) {
            if (other.Owner != a.Owner) continue;
            order++;
            if (ReferenceEquals(other, a)) break;
        }
        return "Troop " + order;
    }

    /// <summary>The header every building's page has: its picture, its Level,
    /// the guide button, the amounts on hand, the demolish button and a line
    /// about the building. showRes lists the resources shown on hand; null
    /// shows none.</summary>
    public static void Header(Popup p, int cell, string about, int[] showRes, string demolishLoses = null,
                              string demolishKeeps = null) {
        World w = Pk.W; RectTransform box = p.Box; Building b = w.Buildings[cell]; BuildingDef def = World.DefOf(b.Type);
        Pk.Img(box, def.Icon, 44f, 22f, 96f, 96f);
        Pk.Text(box, $"Lv.{b.Level}", 160f, 24f, 160f, 64f, 46f, Pk.Blue, TextAlignmentOptions.Left, bold: true);
        Pk.IconButton(box, "Button_01_Blue", "info", 320f, 28f, 56f, 56f, () => Guide(p, def, b.Level),
            def.Name + " guide");
        Realm mine = w.RealmOf(Pk.Me);
        if (showRes != null && mine != null) {
            RectTransform have = Gui.TopLeft(Ui.Rect(box, "Have"), 800, 30, 560, 56);
            Ui.HStack(have, 10f, align: TextAnchor.MiddleRight);
            // The stack's children keep their own widths, so each icon and amount sits at its set
            // size and the row stays right-aligned.
            have.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = false;
            foreach (int t in showRes) {
                Ui.Size(Gui.Picture(have, WorldView.CostIconOf(t), 44f), 44f, 44f);
                var txt = Gui.Text(have, mine.Amount(t).ToString("N0"), 34f, Pk.Ink, TextAlignmentOptions.Left, true, false);
                // No wrapping, so preferredWidth is the amount's width on one line; 12 units of
                // padding are added to it.
                txt.textWrappingMode = TextWrappingModes.NoWrap;
                Ui.Size(txt, txt.preferredWidth + 12f, 56f);
            }
        }
        Pk.DemolishButton(p, box, 1310f, 80f, cell, def.Name, b.Level,
            demolishLoses, demolishKeeps);
        Pk.Text(box, Pk.C("#2F6FD0", "Your building") + "  ·  " + about,
            160f, 84f, 1120f, 36f, 24f, Pk.Soft, TextAlignmentOptions.Left);
    }

    /// <summary>The page's strip for the next Level: what it gives and costs
    /// and the Upgrade button, or the progress of an upgrade under way. gain
    /// describes what a given level gives.</summary>
    public static void UpgradeStrip(Popup p, int cell, Func<int, string> gain, float y = 130f, float h = 92f) {
        World w = Pk.W; RectTransform box = p.Box; Building b = w.Buildings[cell];
        BuildingDef def = World.DefOf(b.Type);
        Realm mine = w.RealmOf(Pk.Me);
        Pk.Piece(box, "BasicFrame_Rectangle_04_Border_Beige", 40f, y, 1480f, h);
        // While an upgrade is under way the strip shows its progress.
        if (b.ReadyMs > w.TimeMs) {
            // total is floored at 1 against division by zero, and Clamp01 below keeps the bar in
            // range should left be over total.
            long total = Math.Max(1, World.UpgradeSeconds(b.Type, b.Level) * 1000L), left = b.ReadyMs - w.TimeMs;
            Pk.Text(box, $"<b>Going up to Lv.{b.Level}</b>  ·  a builder at work",
                66f, y + 10f, 700f, 38f, 28f, default, TextAlignmentOptions.Left);
            Pk.Text(box, "after it: " + gain(b.Level),
                66f, y + 48f, 700f, 34f, 22f, Pk.Soft, TextAlignmentOptions.Left);
            Pk.Bar(box, "Slider_01_Green", 800f, y + 28f, 520f, 36f, 1f - Mathf.Clamp01((float)left / total),
                Pk.Clock(left));
            return;
        }
        // A job queued for this cell has already been paid for, so the strip shows the wait
        // instead of offering a second Upgrade.
        bool queued = mine != null && mine.BuildQueue.Exists(j => j.Cell == cell);
        // At or over MaxLevel the strip ends here, and no cost or button is drawn.
        if (b.Level >= def.MaxLevel) {
            Pk.Text(box, "<b>Top level</b>  ·  " + gain(b.Level),
                66f, y + 26f, 1100f, 40f, 28f, default, TextAlignmentOptions.Left);
            return;
        }
        int next = b.Level + 1;
        Pk.Text(box, $"<b>Next: Lv.{next}</b>  ·  {gain(next)}",
            66f, y + 10f, 1100f, 38f, 28f, default, TextAlignmentOptions.Left);
        int[] cost = w.CostFor(Pk.Me, b.Type, next);
        Pk.Cost(box, cost, 66f, y + 48f, 34f, 24f, mine, World.UpgradeSeconds(b.Type, next) * 1000L);
        if (queued) {
            Pk.Text(box, "waits for a free builder (paid)", 1040f, y + 26f, 460f, 40f, 24f, Pk.Orange, TextAlignmentOptions.Right);
            return;
        }
        string errup = w.CanUpgrade(Pk.Me, cell);
        Pk.Button(box, "Button_02_Green", "Upgrade", 1260f, y + 12f, 240f, 70f, () => p.Do(
            new Command { Kind = CommandKind.Upgrade, A = cell }, $"{def.Name} going up to Lv.{next}"),
            errup != null && !errup.StartsWith("all") && !errup.Contains("builder"), tip: errup);
    }

    /// <summary>The guide box that explains a building: its picture, its level
    /// range and the player's level, its help text and a note on demolishing.
    /// Opened from the building's own window.</summary>
    public static void Guide(Popup p, BuildingDef d, int level) {
        // The guide opens as a modal over the building's own popup, so closing it goes back to
        // that page.
        p.Modal(1100f, 560f, 240f, d.Name + " · Guide", box => {
            Pk.Img(box, d.Icon, 44f, 50f, 110f, 110f);
            Pk.Text(box, $"{Pk.C("#2F6FD0", d.MaxLevel > 1 ? $"Levels 1 to {d.MaxLevel}" : "One level")}  ·  yours Lv.{level}",
                176f, 56f, 860f, 40f, 26f, Pk.Soft, TextAlignmentOptions.Left);
            Pk.Text(box, d.Help ?? "", 176f, 104f, 880f, 330f, 25f, Pk.Ink, TextAlignmentOptions.TopLeft, true);
            Pk.Text(box, "Can be demolished and rebuilt from Lv.1 (a box asks first: it can't be undone).",
                44f, 460f, 1012f, 40f, 22f, Pk.Soft, TextAlignmentOptions.Left);
        });
    }
}
}
