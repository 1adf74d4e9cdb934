/*
 * Holds the editor's saved data and how the game reads it. Tile designs and hand-painted world
 * cells are Json, read from shipped resources and from a writable folder, merged into one cached,
 * sorted list, and written back by Save, Delete and SavePaint. The world then flows through
 * ApplyPaint, which writes painted land and level into the map, then Table or ForCell, which pick
 * each cell's design. ForCell reads the map, so ApplyPaint should run first. EditorGate guards the
 * editor behind a sign-in, FormationZones loads and saves the defender zone table, and FxLibrary
 * maps effect names to prefabs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    /// <summary>
    /// One propped model in a design's block of the world, placed by an
    /// offset from the tile's centre and turned about the vertical axis.
    /// </summary>
    [Serializable]
    public sealed class Placement
    {
        public string model;
        /// <summary>
        /// Offset from the tile's centre in x, y and z, and yaw in degrees about the vertical axis,
        /// as Matrix feeds them to Quaternion.Euler.
        /// </summary>
        public float x, y, z, yaw;

        /// <summary>A multiple of the model's own size; 1 leaves it as it is.</summary>
        public float scale = 1f;

        /// <summary>
        /// TRS scales first, then turns about Y, then moves by the offset. So with scale 2, yaw 90
        /// and x 1, a point one unit along x ends two units along the turned axis, then shifted one
        /// unit in x.
        /// </summary>
        public Matrix4x4 Matrix
            => Matrix4x4.TRS(new Vector3(x, y, z), Quaternion.Euler(0f, yaw, 0f), Vector3.one * scale);

        /// <summary>
        /// Every field is a float or a string, so the memberwise copy can be edited without
        /// touching the original.
        /// </summary>
        public Placement Copy() => (Placement)MemberwiseClone();
    }

    /// <summary>One kind of monster stood on a tile: which, at what level, and how many.
    /// </summary>
    [Serializable]
    public sealed class Defender
    {
        /// <summary>
        /// Defaults for a newly added defender. The monster string is resolved by Monsters.IdOf
        /// when the design is planned.
        /// </summary>
        public string monster = "Blob GreenBlob";
        public int level = 1, count = 3;
    }

    /// <summary>
    /// What a design says about one cell: open, blocked, or slowed.
    /// </summary>
    [Serializable]
    public sealed class CellFlag
    {
        /// <summary>
        /// Axial coordinates of the cell and one of TileDesign's Open, Blocked or Slow values, kept
        /// as an int for Json.
        /// </summary>
        public int q, r, flag;
    }

    /// <summary>
    /// A palette design made editable. Its world, field and cell markings travel
    /// together, so what you save is what the game reads back.
    /// </summary>
    [Serializable]
    public sealed class TileDesign
    {
        public const int AnyLevel = -1;

        /// <summary>
        /// Empty means never saved; DesignStore.Save then makes one from the name, and
        /// DesignStore.All drops any file whose id is empty.
        /// </summary>
        public string id = "";
        public string name = "New design";
        public int land = 3;

        /// <summary>The level this design is for, or <see cref="AnyLevel"/>,
        /// meaning any level that matches its land.</summary>
        public int level = 1;

        /// <summary>How often it turns up, against all the other designs for
        /// the same land and level. A design with no weight counts as 1.</summary>
        public int weight = 1;

        /// <summary>A design that may only be put down by hand, that the
        /// random ground never draws.</summary>
        public bool special;
        public const byte Open = 0, Blocked = 1, Slow = 2;
        /// <summary>
        /// world holds the props shown on the tile in the world; field holds those of its field.
        /// Both are lists so JsonUtility can write them.
        /// </summary>
        public List<Placement> world = new List<Placement>(), field = new List<Placement>();
        public List<CellFlag> cells = new List<CellFlag>();
        /// <summary>
        /// Sent to the game's field as FieldPlan.Radius by DesignStore.PlanOf.
        /// </summary>
        public int fieldRadius = 12;

        /// <summary>What is stood on this tile once it is committed.</summary>
        public List<Defender> defenders = new List<Defender>();

        /// <summary>
        /// Linear scan that returns the first matching entry, and Open for any cell with no entry.
        /// </summary>
        public byte FlagAt(int q, int r)
        {
            foreach (var c in cells)
                if (c.q == q && c.r == r) return (byte)c.flag;
            return Open;
        }

        public void SetFlag(int q, int r, byte flag)
        {
            // Drops every entry for this cell first, so cells keeps at most one entry per cell and
            // stores no Open cells; clearing a flag is the same as setting Open.
            cells.RemoveAll(c => c.q == q && c.r == r);
            if (flag != Open) cells.Add(new CellFlag { q = q, r = r, flag = flag });
        }

        /// <summary>A design's own editable copy, with no id until it is saved.</summary>
        public TileDesign Copy()
        {
            // A Json round trip copies the nested lists too, so editing the copy's placements or
            // cells leaves the original alone.
            TileDesign copy = JsonUtility.FromJson<TileDesign>(JsonUtility.ToJson(this));
            // Clearing the id makes DesignStore.Save give the copy its own new id instead of
            // overwriting the original.
            copy.id = "";
            return copy;
        }
    }

    /// <summary>One cell of the world painted by hand: its land, level and design.
    /// </summary>
    [Serializable]
    public sealed class PaintedCell
    {
        /// <summary>
        /// cell is an index into the world map; DesignStore checks it against map.Count before
        /// using it. land 0 or less leaves the map's own land in place.
        /// </summary>
        public int cell, land, level;
        public string design = "";
    }

    /// <summary>Every cell of the world that was painted by hand.
    /// </summary>
    [Serializable]
    public sealed class WorldPaint
    {
        public List<PaintedCell> cells = new List<PaintedCell>();
        public PaintedCell At(int cell)
        {
            // First match wins, and null when the cell was never painted.
            foreach (var c in cells) if (c.cell == cell) return c;
            return null;
        }
    }

    /// <summary>
    /// The saved designs, and what the editor works from: a design is a
    /// Json file under Assets/Resources so that it ships with the build,
    /// and on disk so that the editor can write it.
    /// </summary>
    public static class DesignStore
    {
        /// <summary>
        /// Resolved once and then kept for the rest of the run.
        /// </summary>
        static string folder;
        public static string Folder
        {
            get
            {
                if (folder != null) return folder;
                // A built player looks for the project's folder beside it; if
                // there is none, the designs go with the player's own data.
                string inBuild = Application.isEditor
                    ? Path.Combine(Application.dataPath, "Resources", "Designs")
                    : Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "..",
                        "unity", "Assets", "Resources", "Designs"));
                // Only the parent Resources folder must exist for the project path to be chosen.
                // Designs itself is created on the next line either way.
                folder = Directory.Exists(Path.GetDirectoryName(inBuild))
                    ? inBuild : Path.Combine(Application.persistentDataPath, "Designs");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// The one shared list that All returns. Save and Delete change it in place, so every
        /// caller sees their edits.
        /// </summary>
        static List<TileDesign> cache;
        static WorldPaint paint;
        const string PaintFile = "world-paint";

        public static List<TileDesign> All()
        {
            // After the first call, files changed on disk are not read again.
            if (cache != null) return cache;
            // The shipped designs, then the ones made here. Both may have the
            // same id, and the one made here is the one that should win.
            var byId = new Dictionary<string, TileDesign>();
            // The paint file shares the folder but is not a design, so it is skipped by name here
            // and below.
            foreach (var asset in Resources.LoadAll<TextAsset>("Designs"))
                if (asset.name != PaintFile) Add(byId, asset.text);
            foreach (string path in Directory.GetFiles(Folder, "*.json"))
                if (Path.GetFileNameWithoutExtension(path) != PaintFile)
                    Add(byId, File.ReadAllText(path));
            // byId[id] = d in Add means the later read wins, so a local file replaces a shipped
            // design with the same id.
            cache = new List<TileDesign>(byId.Values);
            // Ordered by land, then level (AnyLevel, -1, comes before level 0 and up), then name
            // by ordinal comparison.
            cache.Sort((a, b) => a.land != b.land ? a.land.CompareTo(b.land)
                : a.level != b.level ? a.level.CompareTo(b.level)
                : string.CompareOrdinal(a.name, b.name));
            return cache;
        }

        static void Add(Dictionary<string, TileDesign> byId, string json)
        {
            try
            {
                TileDesign d = JsonUtility.FromJson<TileDesign>(json);
                // A file that parses to null or has no id is left out quietly, without a warning.
                if (d != null && !string.IsNullOrEmpty(d.id)) byId[d.id] = d;
            }
            catch (Exception e)
            {
                // One bad file must not take out every other design with it.
                Debug.LogWarning("[Ixtera] a design would not read: " + e.Message);
            }
        }

        public static TileDesign Get(string id) => All().Find(d => d.id == id);

        public static event Action Changed;

        /// <summary>
        /// A design with no id gets one before writing. It is then removed from the cached list by
        /// id and appended at the end, and listeners hear of it through Changed.
        /// </summary>
        public static void Save(TileDesign d)
        {
            if (string.IsNullOrEmpty(d.id)) d.id = NewId(d.name);
            File.WriteAllText(Path.Combine(Folder, d.id + ".json"), JsonUtility.ToJson(d, true));
            var o = All();
            // Removing by id first keeps one entry per id even when d is a new object for an
            // existing id.
            o.RemoveAll(x => x.id == d.id); o.Add(d);
            Changed?.Invoke();
        }

        public static void Delete(TileDesign d)
        {
            string path = Path.Combine(Folder, d.id + ".json");
            // The file is removed only if it exists, and the cache entry is removed either way, so
            // deleting a design with no file still drops it from the list.
            if (File.Exists(path)) File.Delete(path);
            All().RemoveAll(x => x.id == d.id);
            Changed?.Invoke();
        }

        /// <summary>
        /// Turns the name into a lower-case id, with '-' for every other character, trimmed at both
        /// ends. "My Tile!" becomes "my-tile-" and then "my-tile". If that id is taken, it becomes
        /// "my-tile-2", then "my-tile-3", and so on.
        /// </summary>
        static string NewId(string name)
        {
            string id = "";
            foreach (char c in name.ToLowerInvariant())
                id += char.IsLetterOrDigit(c) ? c : '-';
            id = id.Trim('-');
            if (id.Length == 0) id = "design";
            string unique = id;
            // Get goes through All, so this also loads the cache when it has not been read yet.
            for (int n = 2; Get(unique) != null; n++) unique = id + "-" + n;
            return unique;
        }

        public static WorldPaint Paint
        {
            get
            {
                if (paint != null) return paint;
                string path = Path.Combine(Folder, "world-paint.json");
                // A local file wins over the shipped one. If neither exists, json is null and the
                // paint starts out empty.
                string json = File.Exists(path) ? File.ReadAllText(path)
                    : Resources.Load<TextAsset>("Designs/world-paint")?.text;
                paint = !string.IsNullOrEmpty(json) ? JsonUtility.FromJson<WorldPaint>(json) : new WorldPaint();
                return paint;
            }
        }

        /// <summary>
        /// Reaches the Paint property, so saving before anything was read still writes the loaded
        /// or empty paint, not null.
        /// </summary>
        public static void SavePaint()
            => File.WriteAllText(Path.Combine(Folder, "world-paint.json"), JsonUtility.ToJson(Paint));

        /// <summary>
        /// What a design sends to the game's field: its radius, its marked
        /// cells and the monsters that defend it.
        /// </summary>
        public static FieldPlan PlanOf(TileDesign d)
        {
            // Flags and defenders are copied into the plan. Cells with q and r become Hex values.
            var plan = new FieldPlan { Radius = d.fieldRadius };
            foreach (var c in d.cells)
                plan.Cells.Add((new Hex(c.q, c.r), (byte)c.flag));
            if (d.defenders != null)
                foreach (var m in d.defenders)
                {
                    int id = Monsters.IdOf(m.monster);
                    // Entries whose monster resolves to id 0, or whose count is zero or less, are
                    // left out of the plan.
                    if (id != 0 && m.count > 0) plan.Defenders.Add((id, m.level, m.count));
                }
            return plan;
        }

        /// <summary>Every design as the game's table, with the hand-painted
        /// cells as indices into its designs.
        /// </summary>
        public static DesignTable Table(WorldMap map)
        {
            var table = new DesignTable();
            var designs = All();
            // Entries are added in the same order as All(), so an index into designs is also an
            // index into table.Entries.
            foreach (var d in designs)
                table.Entries.Add(new DesignTable.Entry
                {
                    Id = d.id, Land = d.land, Level = d.level == -1 ? -1 : d.level,
                    Weight = d.weight, Special = d.special, Plan = PlanOf(d),
                });

            // Hand-painted, but an id that no longer (or not yet) names a design
            // changes nothing: the cell goes on dealing from the table.
            foreach (var p in Paint.cells)
            {
                // Blank design ids and cells outside the map are skipped before the lookup.
                if (string.IsNullOrEmpty(p.design) || p.cell < 0 || p.cell >= map.Count) continue;
                int at = designs.FindIndex(d => d.id == p.design);
                if (at >= 0) table.Painted[p.cell] = at;
            }
            return table;
        }

        // --- The world ------------------------------------------------------
        //
        // Land and level painted by hand are written into the world map itself,
        // so the game runs on the same world the editor shows.

        public static void ApplyPaint(WorldMap map)
        {
            foreach (var p in Paint.cells)
            {
                // Only cells painted with a land above zero change the map; level is clamped to
                // 0..7 before the byte cast, so 9 becomes 7 and -2 becomes 0.
                if (p.cell < 0 || p.cell >= map.Count || p.land <= 0) continue;
                map.Type[p.cell] = (byte)p.land;
                map.Level[p.cell] = (byte)Mathf.Clamp(p.level, 0, 7);
            }
        }

        /// <summary>
        /// Which design to show on a land tile. A cell painted by hand gets the
        /// design it was painted with; otherwise one is drawn by a deterministic,
        /// weighted roll between the designs for its land and level.
        /// </summary>
        /// <param name="turn">Which turn the tile faces, from the same hash.</param>
        public static TileDesign For(int cell, int land, int level, uint hash, out int turn)
        {
            // The low bits of the hash choose the turn, and the roll below shifts them off with
            // hash >> 3.
            turn = (int)(hash % 6u);    // flat tiles, so any of the six turns fits
            PaintedCell p = paint?.At(cell);
            // The painted id is returned through Get without falling back to the weighted roll.
            if (p != null && !string.IsNullOrEmpty(p.design)) return Get(p.design);

            // One weighted pick between every design that stands on this land
            // and level. The total is counted twice on purpose, rather than
            // kept: a design's weight does not move out from under this loop.
            int total = 0;
            foreach (var d in All())
                if (!d.special && d.land == land
                    && (d.level == TileDesign.AnyLevel || d.level == level))
                    total += Mathf.Max(1, d.weight);
            // No design matches this land and level, so the tile has none.
            if (total == 0) return null;

            // A worked pick: weights 3, 0 and 2 count as 3, 1 and 2, for a total of 6. If (hash >>
            // 3) % 6 is 4, then 4-3 leaves 1, 1-1 leaves 0, and 0-2 goes below zero, so the third
            // design is chosen.
            int pick = (int)((hash >> 3) % (uint)total);
            foreach (var d in All())
            {
                if (d.special || d.land != land
                    || (d.level != TileDesign.AnyLevel && d.level != level)) continue;
                pick -= Mathf.Max(1, d.weight);
                if (pick < 0) return d;
            }
            return null;
        }

        public static uint CellHash(int cell)
        {
            // Multiplying in int wraps on overflow. The cast through unchecked lets the unsigned
            // constant be used as an int.
            uint h = (uint)(cell * unchecked((int)2654435761u));
            // Mixes the bits with xor-shift and multiply rounds, so the same cell always gives the
            // same hash, and with it the same design and turn on every run.
            h ^= h >> 15; h *= 0x2C1B3C6Du; h ^= h >> 12; h *= 0x297A2D39u; h ^= h >> 15;
            return h;
        }

        /// <summary>
        /// Reads land and level from the map, so hand-painted land and level count only after
        /// ApplyPaint.
        /// </summary>
        public static TileDesign ForCell(WorldMap map, int cell, out int turn)
            => For(cell, map.Type[cell], map.Level[cell], CellHash(cell), out turn);
    }

    /// <summary>The sign-in in front of the editor: only admins get through,
    /// everybody else gets a note saying why and a way back to the game.</summary>
    public sealed class EditorGate : MonoBehaviour
    {
        /// <summary>
        /// The gate's canvas is set to null once the gate opens; GateShots reads that to report
        /// whether the editor opened.
        /// </summary>
        Canvas canvas;
        InputField nameField, passField;
        TMPro.TextMeshProUGUI note;
        /// <summary>
        /// True while a saved session is being checked without a new sign-in, so a NeedLogin answer
        /// asks the user to sign in rather than showing an error.
        /// </summary>
        bool refreshing;
        /// <summary>
        /// Held until the net asks for a login, then sent once by Update and cleared.
        /// </summary>
        string pendingId, pendingPw;

        /// <summary>
        /// The command-line switches of automated test runs, which reach the
        /// editor without signing in.
        /// </summary>
        static readonly string[] TestArgs = { "-autoshot", "-lookstest",
            "-editortest", "-heroshots", "-headsheet", "-shieldtest", "-gripsheet" };
        /// <summary>
        /// True if any one of TestArgs appears among the process's command-line arguments.
        /// </summary>
        static bool TestRun
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                foreach (string a in TestArgs) if (Array.IndexOf(args, a) >= 0) return true;
                return false;
            }
        }

        public static bool Allowed
        {
            get
            {
                // The order matters: the Unity editor, a local admin, or a test run pass before
                // any network answer is asked for.
                if (Application.isEditor || Profile.Current.localAdmin) return true;
                if (TestRun) return true;
                // A live lobby session knows for sure; otherwise the saved
                // profile says what the last answer was.
                NetClient net = NetClient.Instance;
                // The server's live answer overrides whatever the profile last saved.
                if (net != null && net.Status == NetClient.State.Lobby) return net.Admin;
                return Profile.Current.admin && !string.IsNullOrEmpty(Profile.Current.session);
            }
        }

        /// <summary>A saved session that has not been confirmed as an admin's
        /// is asked about again before the editor opens.</summary>
        static bool NeedsRefresh => !Profile.Current.admin && !string.IsNullOrEmpty(Profile.Current.session);

        /// <summary>Puts the gate up unless the editor may open straight away.</summary>
        public static void Require()
        {
            if (Application.isEditor || TestRun) return;
            // && binds tighter than ||, so a profile that still needs its session checked gets the
            // gate even when Allowed is true.
            if (Profile.Current.localAdmin || Allowed && !NeedsRefresh) return;
            // The new component's Start builds the gate's UI.
            new GameObject("Editor gate").AddComponent<EditorGate>();
        }
        const string LocalName = "game-admin";
        const string LocalPassword = "game-admin";

        void Start()
        {
            canvas = Ui.Canvas("Editor gate", 90);
            var root = (RectTransform)canvas.transform;

            var dim = Gui.Block(root, new Color(0.08f, 0.07f, 0.06f, 0.92f), "Dim");
            // Stretched over the whole canvas, so the darkened panel covers everything behind it.
            Ui.Fill(dim.rectTransform);
            // The dim panel catches every click, so nothing behind the gate
            // can be reached.
            dim.GetComponent<Image>().raycastTarget = true;

            var card = Gui.Card(root, 760, "Popup_Box_02_DecoLine_Basic", 44, 36);
            Ui.At(card, new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                Vector2.zero, new Vector2(760, 0));

            Ui.Size(Gui.Text(card, "Ixtera 3D Editor", 44, GuiPro.Ink, TMPro.TextAlignmentOptions.Center), -1, 60);
            Ui.Size(Gui.Text(card,
                "For admins only. Sign in "
                + "with your accounts.example admin account, or the local admin login on this device.", 24,
                GuiPro.InkSoft, TMPro.TextAlignmentOptions.Center), -1, -1);

            nameField = Gui.Field(card, "Username or email");
            passField = Gui.Field(card, "Password", "", 200, true);

            // Holds every message the gate shows; its colour switches between Ed.Bad and Ed.Soft
            // by what it says.
            note = Gui.Text(card, "", 22, Ed.Bad, TMPro.TextAlignmentOptions.Center);
            Ui.Size(note, -1, 34);

            var buttons = Ui.Rect(card, "Buttons");
            Ui.HStack(buttons, 16);
            Ui.Size(buttons, -1, 90);
            Gui.Button(buttons, "Sign in", ButtonStyle.Go, SignIn, 84, 260);
            Gui.Button(buttons, "Back to the game", ButtonStyle.Secondary,
                () => UnityEngine.SceneManagement.SceneManager.LoadScene("World"), 84, 300);

            // A gate test signs in on its own and takes a picture of the result.
            if (Profile.GateTest != null) StartCoroutine(GateShots());

            // A saved session is checked with the server before the user is asked to type
            // anything.
            if (NeedsRefresh || Profile.Current.admin)
            {
                refreshing = true;
                note.text = "Checking your account...";
                Connect();
            }
        }

        /// <summary>Into the lobby, only to learn who is signed in.</summary>
        static void Connect()
        {
            // WantRoom is set before Open, so the connection stops at the lobby.
            NetClient.WantRoom = -1;
            NetClient.Open();
        }

        void SignIn()
        {
            // Only the name is trimmed; the password is used exactly as typed.
            string who = nameField.text.Trim(), pass = passField.text;
            if (who.Length == 0 || pass.Length == 0)
            {
                note.text = "Your username and password, please.";
                return;
            }
            // The local admin login is checked here, not by the server.
            if (who == LocalName && pass == LocalPassword)
            {
                Profile.Current.localAdmin = true;
                Profile.Current.Save();
                if (canvas != null) Destroy(canvas.gameObject);
                canvas = null;
                // In a gate test the object stays, because destroying it would stop the GateShots
                // coroutine before its screenshot.
                if (Profile.GateTest == null) Destroy(gameObject);
                return;
            }

            // A live session is signed out first, so the new sign-in is the
            // one that gets answered.
            NetClient net = NetClient.Instance;
            // Clearing the saved session and admin flag first means a stale answer from the old
            // session cannot open the gate.
            if (net != null && net.Status == NetClient.State.Lobby)
            {
                Profile.Current.session = "";
                Profile.Current.admin = false;
                Profile.Current.Save();
                NetClient.Close();
            }
            // A typed sign-in is no longer a silent refresh, so NeedLogin is not shown as a prompt
            // from now on.
            refreshing = false;
            Connect();
            // The net keeps the last failed answer until the new one comes in.
            askedAt = Time.unscaledTime;
            note.color = Ed.Soft;
            note.text = "Signing in...";
            pendingId = who; pendingPw = pass;
        }

        /// <summary>Signs in, waits, takes a screenshot of the result and quits.</summary>
        System.Collections.IEnumerator GateShots()
        {
            yield return new WaitForSeconds(1f);
            nameField.text = Profile.GateTest;
            // The local login gets its real password; any other test name gets "test".
            passField.text = Profile.GateTest == LocalName ? LocalPassword : "test";
            SignIn();
            yield return new WaitForSeconds(5f);
            ScreenCapture.CaptureScreenshot("shot-gate-" + Profile.GateTest + ".png");
            Debug.Log("[Ixtera] gate test " + Profile.GateTest + ": "
                + (canvas == null ? "the editor opened" : "kept out: " + note.text));
            yield return new WaitForSeconds(.5f);
            Application.Quit();
        }

        /// <summary>
        /// Stays -1 until the first typed sign-in, so the message branch in Update cannot fire
        /// before one.
        /// </summary>
        float askedAt = -1f;

        void Update()
        {
            NetClient net = NetClient.Instance;
            if (net == null) return;

            // The login is sent only once the net reaches NeedLogin, and the pending values are
            // cleared, so each sign-in is sent once.
            if (pendingId != null && net.Status == NetClient.State.NeedLogin)
            {
                net.Login(pendingId, pendingPw);
                pendingId = pendingPw = null;
            }

            if (net.Status == NetClient.State.Lobby)
            {
                // Admin: the gate comes down. Outside a gate test the object is destroyed. In one
                // it stays enabled so GateShots can finish.
                if (net.Admin)
                {
                    if (canvas != null) Destroy(canvas.gameObject);
                    canvas = null;
                    if (Profile.GateTest == null) Destroy(gameObject);
                    enabled = Profile.GateTest != null;
                }
                else
                {
                    note.color = Ed.Bad;
                    note.text = net.AccountName + " is not an admin: the editor is for admins only.";
                    refreshing = false;
                }
            }
            else if (net.Status == NetClient.State.NeedLogin && refreshing)
            {
                refreshing = false;
                note.color = Ed.Soft;
                note.text = "Sign in to go on.";
            }
            else if (net.Status == NetClient.State.Failed
                     || !string.IsNullOrEmpty(net.Message) && askedAt > 0f
                        && Time.unscaledTime - askedAt > 1f && net.Status == NetClient.State.NeedLogin)
            {
                note.color = Ed.Bad;
                note.text = net.Message;
            }
        }
    }

    /// <summary>
    /// Where a hand-placed defender may stand, per field and side.
    /// It is the same table the game checks (<see cref="Ixtera.Sim.ZoneTable"/>),
    /// and it lives with the editor's data because the files are written here.
    /// </summary>
    public static class FormationZones
    {
        /// <summary>
        /// Chosen the same way as DesignStore.Folder, but the Formations folder is created only
        /// when Save runs.
        /// </summary>
        public static string Folder
        {
            get
            {
                if (folder != null) return folder;
                string inBuild = Application.isEditor
                    ? Path.Combine(Application.dataPath, "Resources", "Formations")
                    : Path.GetFullPath(Path.Combine(Application.dataPath, "..", "..", "..",
                        "unity", "Assets", "Resources", "Formations"));
                folder = Directory.Exists(Path.GetDirectoryName(inBuild))
                    ? inBuild : Path.Combine(Application.persistentDataPath, "Formations");
                return folder;
            }
        }

        static string FilePath => Path.Combine(Folder, "zones.txt");
        static ZoneTable table;
        static string folder;

        public static ZoneTable Table
        {
            get
            {
                // Cached after the first read; a local zones.txt wins over the shipped
                // Formations/zones resource.
                if (table != null) return table;
                try
                {
                    if (File.Exists(FilePath)) table = ZoneTable.Parse(File.ReadAllText(FilePath));
                    else table = ZoneTable.Parse(Resources.Load<TextAsset>("Formations/zones")?.text);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Ixtera] formation zones: " + e.Message);
                    // If reading fails, an empty table is used, so the editor and game still run
                    // with no zones.
                    table = new ZoneTable();
                }
                return table;
            }
        }

        public static long Key(int q, int r) => ZoneTable.Key(q, r);

        /// <summary>
        /// Both read and write go straight through to the shared table, so a change shows at once
        /// and reaches disk only through Save.
        /// </summary>
        public static HashSet<long> Get(string field, bool attacker) => Table.Get(field, attacker);
        public static void Set(string field, bool attacker, HashSet<long> cells) => Table.Set(field, attacker, cells);
        public static void Save() { Directory.CreateDirectory(Folder); File.WriteAllText(FilePath, Table.ToText()); }
    }

    /// <summary> The effects a game can play, by the name a scenario gives.
    /// </summary>
    public sealed class FxLibrary : ScriptableObject
    {
        [Serializable]
        public sealed class Entry
        {
            public string name;
            public GameObject prefab;
        }
        public List<Entry> effects = new List<Entry>();

        Dictionary<string, GameObject> byName;
        public GameObject Get(string name)
        {
            // Built once, on the first Get, from effects. Entries with no prefab are skipped, and
            // a later entry with the same name replaces an earlier one.
            if (byName == null)
            {
                byName = new Dictionary<string, GameObject>();
                foreach (var e in effects)
                    if (e.prefab != null) byName[e.name] = e.prefab;
            }
            // A null name, or one not in the table, gives null.
            return name != null && byName.TryGetValue(name, out var p) ? p : null;
        }
    }
}
