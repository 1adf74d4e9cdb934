using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Ixtera.Sim;

namespace Ixtera.View
{
    public sealed partial class WorldView : MonoBehaviour
    {
        static readonly string[] TroopFrames = { "ItemFrame_01_Normal_Yellow", "ItemFrame_01_Normal_Blue", "ItemFrame_01_Normal_Plum", "ItemFrame_01_Normal_Gray" };

        /// <summary>The right-hand bar's seven entries: tip, icon and kind.</summary>
        static readonly (string tip, string icon, int kind)[] RightEntries =
        {
            ("Recruit", "Gear_Weapons_Sword_01", World.Barracks),
            ("Train", "UI_ETC_Target_01", World.DrillGround),
            ("Forge", "Item_Anvil_01_Dark", World.Blacksmith),
            ("Equip", "Gear_Shield_03_Blue", 0),
            ("Heal", "Consumable_Healing_Bandage_01", World.Clinic),
            ("Breed", "Item_Horseshoe_01_Silver", World.Barn),
            ("Heroes", "UI_Rewards_Medal_01_Gold", World.Altar),
        };
        static readonly Vector3[] fitCorners = new Vector3[4];
        static readonly string[] BuildingKinds = { "Town", "Food and resources", "Goods", "Army", "Great works" };
        static int plotCardBarracks = -1;
        static readonly string[] CostIcons = { "Consumable_Food_Bread_01", "Material_Wood_01", "Material_Ore_01", "Gold_1", "Item_Anvil_01_Dark", "Item_Book_02_Blue", "Economy_Energy_01_Yellow", "Economy_Gem_03_Blue", "Material_Ore_02_01", "Item_Anvil_01_Light", "Gear_Boots_01", "Item_Bag_02_Brown", "Gear_Weapons_Hammer_01", "Item_Book_01_Brown", "Item_Scroll_01_Blue", "Material_Wood_01" };
        static int saddleQ = -1;
        static readonly Color[] ZoneColours = { Color.clear, new Color(0.95f, 0.8f, 0.25f), new Color(0.35f, 0.65f, 1f), new Color(0.6f, 0.5f, 0.4f), new Color(0.75f, 0.45f, 0.95f) };
        static readonly string[] SlotTitles = { "Weapon 1", "Weapon 2", "Head", "Body", "Cape" };
        static readonly string[] PieceSlotTitles = { "Weapon 1", "Weapon 2" };

        static int wallTestGate = -1;

        static int testRadius = 4;

        public static float StoryProgress = -1f;
        static readonly Vector3[] goalCorners = new Vector3[4];
        static readonly Vector3[] saidCorners = new Vector3[4];
        private static readonly string[] MarkNames = { "Your home", "Your armies", "Battles", "Ruins and special places", "Robbers' camps", "Pirate landings", "Monster lairs (challenges)", "Lords' castles", "Other players", "Hills", "Water" };
        private static readonly string[] MarkIcons = { "UI_Common_Home_01_Blue", "Gear_Helmet_04", "UI_Play_Battle_01", "Item_Artifact_01_Gold", "Gear_Weapons_Axe_01", "Item_Chest_01_Wood", "UI_Play_Skull_01", "Economy_Crown_01_Silver", "Item_Flag_02_Green", null, "drop" };
        static readonly float[] MarkSizes = { 46, 34, 34, 36, 30, 30, 38, 38, 32, 30, 24 };
        static readonly bool[] markShown = { true, true, true, true, true, true, true, true, true, true, true };
        static readonly Color32 Unseen = new Color32(58, 50, 40, 255);
        static readonly int[] PaintLands = { Land.Lake, Land.Sea, Land.Beach, Land.Mountain, Land.Cliff, Land.Crop, Land.Wood, Land.Stone, Land.Pass };
        static readonly float Sqrt3 = Mathf.Sqrt(3f);

        static readonly Color[] PlayerColours =
        {
            new Color(0.25f, 0.55f, 1f), new Color(0.95f, 0.25f, 0.2f), new Color(0.3f, 0.8f, 0.3f),
            new Color(0.95f, 0.8f, 0.20f), new Color(0.70f, 0.4f, 0.95f),
            new Color(1f, 0.55f, 0.15f), new Color(0.2f, 0.85f, 0.85f), new Color(0.92f, 0.92f, 0.92f)
        };
        static readonly string[] KitColour = { "blue", "red", "green", "yellow" };

        static readonly Color Grass = new Color(0.753f, 0.773f, 0.216f);

        static readonly string[] SmallTrees = { "tree_single_A", "tree_single_B" };
        static readonly string[] TreesS = { "trees_A_small", "trees_B_small" };
        static readonly string[] TreesM = { "trees_A_medium", "trees_B_medium" };
        static readonly string[] TreesL = { "trees_A_large", "trees_B_large" };
        static readonly string[] Rocks = { "rock_single_A", "rock_single_B", "rock_single_C", "rock_single_D", "rock_single_E" };
        static readonly string[] Hills = { "hill_single_A", "hill_single_B", "hill_single_C" };
        static readonly string[] HillsBig = { "hills_A", "hills_B", "hills_C" };
        static readonly string[] Mountains = { "mountain_A", "mountain_B", "mountain_C", "mountain_A_grass", "mountain_B_grass_trees", "mountain_C_grass" };

        /// <summary>The colours for your own, your allies' and your foes' things.</summary>
        public static readonly Color OwnColour = new Color(0.1f, 0.85f, 0.25f), AllyColour = new Color(0.15f, 0.45f, 1f), EnemyColour = new Color(1f, 0.1f, 0.1f);

        /// <summary>Maps the sim's neighbour edge to the props' direction.</summary>
        static readonly int[] EdgeToDirection = { 1, 2, 3, 4, 5, 0 };

        static float returnDistance = 100f * 4f / 30f;

        static int siegeCell = -1;
        static readonly int[] DrillTypes = { PawnType.Pikeman, PawnType.Peltast, PawnType.Archer, PawnType.Sowar };

        // What a body carries, and the tool it holds, by the animation it plays.
        static readonly Dictionary<string, string> FolkCarries = new Dictionary<string, string>
        {
            ["Digging"] = "Resource Bits/Food_Flour", ["Working_A"] = "Resource Bits/Food_Flour",
            ["Chopping"] = "Resource Bits/Wood_Log_A",
            ["Pickaxing"] = "Resource Bits/Stone_Chunks_Small",
            ["Fishing_Idle"] = "Resource Bits/Food_Barrel_Fish"
        };
        static readonly Dictionary<string, (string model, float fit)> FolkTools = new Dictionary<string, (string, float)>
        {
            ["Digging"] = ("Medieval Hexagon/units/neutral/shovel", 0.55f),
            ["Chopping"] = ("Adventurer Props/axe_1handed", 0f),
            ["Pickaxing"] = ("Dungeon/pickaxe", 0.4f),
            ["Hammering"] = ("Medieval Hexagon/units/neutral/hammer", 0.3f)
        };
        static readonly string[] FolkNames = { "Folk Farmer", "Folk Farmhand", "Folk Engineer", "Folk Hiker", "Folk Helper", "Folk Trader" };
        public static float CloudLift, CloudScale = 1f;
        static readonly Color[] CloudTint =
        {
            new Color(1, 1, 1), new Color(1, 1, 1),
            new Color(0.84f, 0.85f, 0.88f), new Color(0.68f, 0.70f, 0.75f), new Color(0.54f, 0.56f, 0.62f), new Color(0.38f, 0.39f, 0.45f)
        };

        /// <summary>The blueprint with that key, or null.</summary>
        internal static Items.Blueprint BlueprintByKey(string key) => Items.All.Find(x => x.Key == key);

        // What the rigs' helpers below are handed: the realm, the plots near home and the tallies.
        struct HomePlots { public Realm r; public List<int> near; }
        struct StockedPlots { public Realm r; public List<int> near; }
        struct MarkTally { public int[] counts; }
        struct BuildRun { public List<int> near; public int built; public bool done; }

        /// <summary>Grants a building's tech, then raises it ready-built on the first free plot near home that will take it.</summary>
        void RaiseAtHome(int type, ref HomePlots home)
        {
            var def = World.DefOf(type);
            // The tech is granted before the build so CanBuild does not refuse for want of it; a
            // tech of 0 grants nothing.
            if (def.Tech != 0) home.r.Techs |= 1L << def.Tech;              // its tech learned
            // Only the first plot near home that the player owns, is unprotected, empty and
            // accepted by CanBuild is used; if none is, nothing is built.
            foreach (var near in home.near)
                if (world.Owner[near] == Me && !world.Protected(near) && world.Buildings[near].Type == 0 && world.CanBuild(Me, near, type) == null)
                { world.Build(Me, near, type); var b = world.Buildings[near]; b.ReadyMs = world.TimeMs; world.Buildings[near] = b; break; }
        }

        /// <summary>How many conquered buildings of a limit group the player holds.</summary>
        int CountConquered(int group)
        {
            int n = 0;
            for (int c = 0; c < map.Count; c++)
                if (world.Owner[c] == Me && world.Buildings[c].Conquered && World.LimitGroup(world.Buildings[c].Type) == group) n++;
            return n;
        }

        /// <summary>A building type's tier: 0 for the special ones, 1 outside any limit group, 2 inside one.</summary>
        internal static int BuildTier(int t)
        {
            // Types 7 and 9 count as tier 0 along with the special-two types.
            if (World.IsSpecialTwo(t) || t == World.Market || t == World.Walls) return 0;
            return World.LimitGroup(t) == 0 ? 1 : 2;
        }

        /// <summary>Fills the stores, then raises a building ready-built on the first free plot near home that will take it — its cell, or -1.</summary>
        int PlaceFree(int type, ref StockedPlots plots)
        {
            // All 16 stores are filled first so cost never stops the build.
            for (int s = 0; s < Res.Count; s++) plots.r.Stock[s] = 500000L;
            foreach (var near in plots.near)
                if (world.Owner[near] == Me && !world.Protected(near) && world.Buildings[near].Type == 0 && world.CanBuild(Me, near, type) == null)
                { world.Build(Me, near, type); var b = world.Buildings[near]; b.ReadyMs = world.TimeMs; world.Buildings[near] = b; return near; }
            // -1 when no plot near home will take the building.
            return -1;
        }

        /// <summary>Raises the base building ready-built near home as PlaceFree does, then makes it the kind and level asked for — its cell, or -1.</summary>
        int PlaceFree(int type, int level, int from, ref StockedPlots plots)
        {
            int at = PlaceFree(from, ref plots);
            if (at < 0) return -1;
            var b = world.Buildings[at]; b.Type = type; b.Level = level; b.ReadyMs = world.TimeMs; world.Buildings[at] = b;
            return at;
        }

        /// <summary>Counts a seen cell's mark and, if its kind is shown, lays its icon on the map — with its name once zoomed in.</summary>
        void AddMark(Mark kind, int cell, ref MarkTally tally, string name = null)
        {
            // A negative cell or one the player has not seen is neither counted nor drawn.
            if (cell < 0 || !SeenCell(cell)) return;
            // Counting comes before the hidden-kind check so the legend's totals include kinds the
            // player has switched off.
            tally.counts[(int)kind]++;                                  // counted before the choice to hide them
            if (!markShown[(int)kind]) return;
            var at = MapPoint(cell);
            float size = MarkSizes[(int)kind];
            var pic = MarkPicture(mapMarks, kind, size);
            pic.rectTransform.anchorMin = pic.rectTransform.anchorMax = at;
            pic.rectTransform.anchoredPosition = Vector2.zero;
            // Sizes are divided by the zoom so an icon keeps the same size on screen however far
            // the map is zoomed; at zoom 2 a 46 home mark is laid out 23 wide.
            pic.rectTransform.sizeDelta = new Vector2(size, size) / mapZoom;
            // Names show only from zoom 1.6 up, where there is room for them between marks.
            if (name != null && mapZoom >= 1.6f)
            {
                var lab = Gui.Text(mapMarks, name, 20 / mapZoom, Color.white, TextAlignmentOptions.Center, false, true);
                lab.rectTransform.anchorMin = lab.rectTransform.anchorMax = at;
                // The label hangs half the icon's size plus 10 below its centre, scaled like the
                // icon.
                lab.rectTransform.anchoredPosition = new Vector2(0, -(size / 2 + 10) / mapZoom);
                lab.rectTransform.sizeDelta = new Vector2(260, 30) / mapZoom;
                lab.textWrappingMode = TextWrappingModes.NoWrap;
                lab.raycastTarget = false;
            }
        }

        /// <summary>
        /// The material argument is not used; the prop is added as it is.
        /// </summary>
        void AddTintedProp(PropLibrary.Prop p, in Matrix4x4 m, Material over) => AddProp(p, m);
        void AddFadedProp(PropLibrary.Prop p, in Matrix4x4 m, Material over) => AddProp(p, m);

        /// <summary>Builds up to count of a building on the player's free plots near home, logging why a plot of its land refused.</summary>
        void BuildMany(int type, int count, ref BuildRun run)
        {
            foreach (var near in run.near)
            {
                // The count is checked before each plot, so a count of zero or less builds
                // nothing.
                if (count <= 0) return;
                if (world.Owner[near] != Me || world.Buildings[near].Type != 0) continue;
                var why = world.Build(Me, near, type);
                // When the run asks for finished buildings, ReadyMs 0 makes each one built at
                // once.
                if (why == null) { count--; run.built++; if (run.done) world.Buildings[near].ReadyMs = 0; }
                else if (map.Type[near] == World.DefOf(type).Land || World.DefOf(type).Land == 0)
                    Debug.Log($"[Ixtera] village test: {World.DefOf(type).Name} at {near}: {why}");
            }
        }
        /// <summary>The front of that kind nearest the home cell.</summary>
        Ixtera.Sim.WeatherFront NearestFront(Sky k)
        {
            // Distances are compared squared, which keeps the same order without a square root;
            // null when no front of that kind exists.
            Ixtera.Sim.WeatherFront best = null; var home = Pos(HomeCell);
            float bd = float.MaxValue;
            foreach (var f in world.Fronts) if (f.Kind == k) { float d = (FrontPos(f) - home).sqrMagnitude; if (d < bd) { bd = d; best = f; } }
            return best;
        }

        /// <summary>Marks a front's ground, and a margin round it, as seen.</summary>
        void RevealFront(Ixtera.Sim.WeatherFront f)
        {
            if (f == null) return;
            var near = new List<int>();
            // Front positions are in thousandths of a cell; dividing by 1000 and clamping to the
            // map's width and height keeps the row-major index on the map even for a front lying
            // past an edge, e.g. X 250400 gives column 250.
            map.Around(map.IndexOf(map.HexOf(Mathf.Clamp(f.Y / 1000, 0, map.Height - 1) * map.Width + Mathf.Clamp(f.X / 1000, 0, map.Width - 1))), f.Radius + 12, near);
            foreach (var c in near)
            {
                world.Players[Me].Seen[c] = 1;
                // The fog texture and the player's seen flags are set together so the map and the
                // sim agree on what is seen.
                fogPixels[c] = 255;
                Dirty(c, true, true);
            }
            // One flag for the whole fog texture, set after the loop, so the texture is refreshed
            // once rather than once per cell.
            fogDirty = true;
        }

        /// <summary>A front of that kind lying well inside the map's edges, or null.</summary>
        Ixtera.Sim.WeatherFront FrontInMap(Sky k)
        {
            // Fronts are taken in list order, so this gives the first match, not the nearest; it
            // returns null on an empty list or when no front of that kind is that far in.
            foreach (var f in world.Fronts)
                if (f.Kind == k && f.X > 60000 && f.Y > 60000 && f.X < (map.Width - 60) * 1000 && f.Y < (map.Height - 60) * 1000)
                    return f;
            return null;
        }

        /// <summary>A front of that kind set down over home, with the size the weather test gives it.</summary>
        Ixtera.Sim.WeatherFront SpawnFront(Sky k)
            => world.AddFront(HomeCell, k == Sky.Storm ? WeatherLevel.Storm : WeatherLevel.HeavyRain, k == Sky.Storm ? 5 : 6);

        sealed class DutyKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                if (View == null || !View.DutyOpen) return;
                if (Keys.Down(KeyCode.Escape)) View.CloseDuty();
                else if (Time.unscaledTime >= View.dutyRefreshAt) View.RefreshDuty();
            }
        }
        /// <summary>Closes the duty box when tapped.</summary>
        sealed class DutyTapToClose : MonoBehaviour, IPointerClickHandler
        { public WorldView View; public void OnPointerClick(PointerEventData e) { View?.CloseDuty(); } }
        sealed class ArmiesKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                if (View == null || !View.ArmiesBoxOpen) return;
                // Escape does not close the box while a text field has focus, so leaving the field
                // does not also shut the box.
                if (Keys.Down(KeyCode.Escape) && !(UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject?.GetComponent<InputField>()?.isFocused ?? false)) View.CloseArmiesBox();
                else View.RefreshArmiesBox();
            }
        }
        sealed class BuildListKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                if (View == null || !View.BuildListOpen) return;
                if (Keys.Down(KeyCode.Escape)) { View.CloseBuildList(); return; }
                // No rebuild while a finger or button is down.
                bool held = Input.touchCount > 0 || Input.GetMouseButton(0);
                if (Time.unscaledTime >= View.buildListAt && !held) View.BuildBuildList();
            }
        }
        sealed class DoorKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                if (View == null || !View.DoorOpen) return;
                if (Keys.Down(KeyCode.Escape)) View.CloseDoor();
                else if (Time.unscaledTime >= View.doorRefreshAt) View.RefreshDoor();
            }
        }
        /// <summary>A model piece with its offset, turn and fitted size.</summary>
        struct EraPart { public string Model; public Vector3 At; public float Yaw, Fit; public EraPart(string model, float fit = 0.8f, float x = 0, float z = 0, float yaw = 0) { Model = model; Fit = fit; At = new Vector3(x, 0, z); Yaw = yaw; } }
        sealed class MarchListKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                if (View == null || !View.MarchListOpen) return;
                if (Keys.Down(KeyCode.Escape)) { View.CloseMarchList(); return; }
                bool held = Input.touchCount > 0 || Input.GetMouseButton(0);
                if (Time.unscaledTime >= View.marchListAt && !held) View.BuildMarchList();
            }
        }
        sealed class MarchKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                if (View == null || !View.MarchPickerOpen) return;
                if (Keys.Down(KeyCode.Escape)) View.CloseMarchPicker();
                else if (Keys.Down(KeyCode.Return) && View.marchPicked.Count > 0) View.MarchPicked();
            }
        }
        sealed class MarketKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                if (View == null || !View.MarketOpen) return;
                if (Keys.Down(KeyCode.Escape)) View.CloseMarket();
                else if (Time.unscaledTime >= View.marketRefreshAt) View.RefreshMarket();
            }
        }
        /// <summary>Closes the realms box on Escape or R, and keeps it fresh otherwise.</summary>
        sealed class RealmKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                if (View == null || !View.RealmPanelOpen) return;
                if (Keys.Down(KeyCode.Escape) || Keys.Down(KeyCode.R)) View.CloseRealm();
                else if (Time.unscaledTime >= View.realmRefreshAt) View.RefreshRealm();
            }
        }
        /// <summary>A tap beyond the realms box dismisses it.</summary>
        sealed class RealmTapToClose : MonoBehaviour, IPointerClickHandler { public WorldView View; public void OnPointerClick(PointerEventData e) => View?.CloseRealm(); }
        /// <summary>Closes the research box on Escape, and keeps it fresh otherwise.</summary>
        sealed class ResearchKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                if (View == null || !View.ResearchOpen) return;
                if (Keys.Down(KeyCode.Escape)) View.CloseResearch();
                else if (Time.unscaledTime >= View.researchRefreshAt) View.RefreshResearch();
            }
        }
        /// <summary>A tap beyond the research box dismisses it.</summary>
        sealed class ResearchTapToClose : MonoBehaviour, IPointerClickHandler { public WorldView View; public void OnPointerClick(PointerEventData e) => View?.CloseResearch(); }
        /// <summary>Keeps the troop card fresh and closes it on Escape, while neither the forge card nor the unit card is open over it.</summary>
        sealed class TroopKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                // While the forge or unit card is open over the troop card, Escape and refresh
                // belong to that card.
                if (View == null || !View.TroopCardOpen || View.ForgeCardOpen || View.UnitCardOpen) return;
                if (Keys.Down(KeyCode.Escape)) View.CloseTroopCard();
                else if (Time.unscaledTime >= View.troopRefreshAt) View.RefreshTroopCard();
            }
        }
        sealed class ForgeKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                if (View == null || !View.ForgeCardOpen) return;
                if (Keys.Down(KeyCode.Escape)) View.CloseForgeCard();
                else if (Time.unscaledTime >= View.forgeRefreshAt) View.RefreshForgeCard();
            }
        }
        /// <summary>Closes the troop card when tapped.</summary>
        sealed class TroopTapToClose : MonoBehaviour, IPointerClickHandler
        { public WorldView View; public void OnPointerClick(PointerEventData e) { View?.CloseTroopCard(); } }

        sealed class UnitKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                if (View == null || !View.UnitCardOpen) return;
                if (Keys.Down(KeyCode.Escape)) View.CloseUnitCard();
                else if (Time.unscaledTime >= View.unitRefreshAt) View.RefreshUnitCard();
            }
        }

        sealed class RingKeys : MonoBehaviour
        {
            public WorldView View;
            void Update()
            {
                // While an ask popup is open, Escape is left to it and the ring card is not
                // refreshed under it.
                if (View == null || View.ringCanvas == null || AskPopup.IsOpen) return;
                if (Keys.Down(KeyCode.Escape)) View.CloseRingCard();
                else if (Time.unscaledTime >= View.ringRefreshAt) View.RefreshRingCard(false);
            }
        }

        /// <summary>Shows what an icon is called while the pointer rests on it.</summary>
        sealed class HoverName : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            public string Text;
            /// <summary>Hangs the tip off the icon's left edge, on the root canvas, rather than below it.</summary>
            public bool Left;
            RectTransform tip;
            public void OnPointerEnter(PointerEventData e)
            {
                // A second enter without an exit keeps the tip already shown.
                if (tip != null) return;
                var canvas = Left ? GetComponentInParent<Canvas>()?.rootCanvas : null;
                tip = Ui.Rect(canvas != null ? canvas.transform : transform, "Name");
                if (canvas != null)
                {
                    // Beside the icon's left edge, mid-height.
                    var r = (RectTransform)transform; var c = new Vector3[4];
                    r.GetWorldCorners(c);
                    tip.pivot = new Vector2(1, 0.5f);
                    // The midpoint of the bottom-left and top-left world corners is the middle of
                    // the icon's left edge.
                    tip.position = (c[0] + c[1]) * 0.5f;
                    tip.anchoredPosition += new Vector2(-10, 0); // A little out past the icon's edge.
                }
                else
                {
                    tip.anchorMin = tip.anchorMax = new Vector2(0.5f, 0);
                    tip.pivot = new Vector2(0.5f, 1);
                    tip.anchoredPosition = new Vector2(0, -6);
                }
                var box = tip.gameObject.AddComponent<Image>();
                box.sprite = Ui.Rounded;
                box.type = Image.Type.Sliced;
                box.color = new Color(0.08f, 0.07f, 0.06f, 0.92f);
                box.raycastTarget = false;
                var lab = Gui.Text(tip, Text, 26f, Color.white, TextAlignmentOptions.Center, false, false);
                lab.textWrappingMode = TextWrappingModes.NoWrap;
                lab.raycastTarget = false;
                // The box is the text's preferred width plus 28 for padding, so it never wraps.
                float width = lab.GetPreferredValues(Text).x + 28;
                tip.sizeDelta = new Vector2(width, 42);
                Ui.Fill(lab.rectTransform, 0);
                // The tip ignores any layout group so it is not moved into the icon's row.
                tip.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            }
            public void OnPointerExit(PointerEventData e)
            {
                if (tip != null) Destroy(tip.gameObject);
                tip = null;
            }
            /// <summary>
            /// The tip is removed when the icon is hidden, since no exit event will come then.
            /// </summary>
            void OnDisable() { if (tip != null) Destroy(tip.gameObject); tip = null; }
        }

        /// <summary>A short message, shown until its time runs out.</summary>
        sealed class Toast : MonoBehaviour { public float Until; }

        /// <summary>Turns a map drag into a pan, a wheel turn or a pinch into a zoom — about the fingers — and a tap into a look.</summary>
        sealed class MapInput : MonoBehaviour, IPointerClickHandler, IDragHandler, IScrollHandler, IBeginDragHandler
        {
            public WorldView View;
            bool dragged;
            float pinch;
            public void OnBeginDrag(PointerEventData e) { dragged = true; }
            public void OnDrag(PointerEventData e)
            {
                // With two fingers down the Update pinch zooms instead, so the drag must not pan
                // as well.
                if (Input.touchCount >= 2) return; // the pinch owns a two-touch
                // The sheet's own units, whatever the screen they get drawn at.
                var canvas = GetComponentInParent<Canvas>();
                // The drag delta is in screen pixels; dividing by the canvas scale and the sheet's
                // scale relative to the canvas turns it into the sheet's own units. The 1e-4 floor
                // keeps a zero scale from dividing by zero.
                float unit = canvas != null ? canvas.scaleFactor * transform.lossyScale.x / Mathf.Max(1e-4f, canvas.transform.lossyScale.x) : 1;
                View.MapPan(e.delta / Mathf.Max(1e-4f, unit));
            }
            /// <summary>
            /// Each wheel notch zooms by 1.25 in or 0.8 out, so one notch in and one out return to
            /// the same zoom.
            /// </summary>
            public void OnScroll(PointerEventData e) { View.MapZoomAt(e.scrollDelta.y > 0 ? 1.25f : 0.8f, e.position); }
            public void OnPointerClick(PointerEventData e)
            {
                // The flag is cleared here, so only the one release after a drag or pinch is
                // swallowed.
                if (dragged) { dragged = false; return; } // the drag was the pan; its release is not a tap
                View.MapTap(e.position);
            }
            void Update()
            {
                if (Input.touchCount == 2)
                {
                    var a = Input.GetTouch(0); var b = Input.GetTouch(1);
                    float d = Vector2.Distance(a.position, b.position);
                    // The zoom step is the ratio of this frame's finger spacing to the last; on
                    // the first frame of a pinch the last spacing is 0 and no zoom is applied.
                    if (pinch > 0 && d > 0) View.MapZoomAt(d / pinch, (a.position + b.position) / 2f);
                    pinch = d; dragged = true; // so the pinch's release is not a tap
                }
                else pinch = 0;
            }
        }
        sealed class MapKeys : MonoBehaviour
        {
            public WorldView View;
            float openedAt;
            void Start() { openedAt = Time.unscaledTime; }
            void Update()
            {
                if (View == null || !View.WorldMapOpen) return;
                // G may have opened it too, so G only closes it a moment after opening.
                if (Keys.Down(KeyCode.Escape) ||
                    (Keys.Down(KeyCode.G) && Time.unscaledTime > openedAt + 0.1f)) View.CloseWorldMap();
                else View.RefreshWorldMap();
            }
        }
        /// <summary>Closes the map on any tap of its backdrop.</summary>
        sealed partial class MapTapToClose : MonoBehaviour, IPointerClickHandler
        {
            public WorldView View;
            public void OnPointerClick(PointerEventData e) => View?.CloseWorldMap();
        }
    }
}
