/*
 * Draws the battle screen's immediate-mode GUI and its weather. OnGUI decides which mode owns the
 * frame. A live session, test mode, tile shaping or an opened map hex each leave only the floating
 * hero labels. Otherwise it draws a left-hand panel for starting battles, game speed, backup,
 * targeting priorities and a hero loadout editor. DrawSky dims the directional light and rebuilds
 * rain and lightning geometry on each call, and CapitalFieldInsideShots runs a timed screenshot
 * sequence before returning to the map. Styles and label arrays are cached in static fields and
 * built on first use from GUI.skin.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Ixtera.View
{
    public sealed partial class BattleView : MonoBehaviour
    {
        /// <summary>
        /// GUILayout needs every Begin call matched by an End in the same pass. The mode checks
        /// therefore return before BeginArea, and the Heroes tab closes the area itself before
        /// returning.
        /// </summary>
        private void OnGUI()
        {
            // While leaving is set, nothing at all is drawn, not even hero labels.
            if (leaving) return;

            // Everything below is sized for a 1280x720 window; scale the whole GUI
            // matrix so the panel, toolbars and labels track the real resolution.
            GUI.matrix = Matrix4x4.Scale(new Vector3(UiScale, UiScale, 1f));

            // A live session suppresses the panel entirely, and hero labels also disappear once
            // resultShown is set.
            if (live != null)
            {
                if (!resultShown) HeroLabels();
                return;
            }
            // Editor test: the panel stays out of the way.
            if (testMode) { HeroLabels(); return; }
            // The tile being shaped owns the screen.
            if (shapeArmy >= 0) { HeroLabels(); return; }
            // Opening an army from a hex on the map owns the screen until it is closed.
            if (lookCell >= 0) { if (!AreaArmies.IsOpen) HeroLabels(); return; }
            // Height is in scaled GUI units. With UiScale 1.5 on a 1080-pixel screen it is
            // 1080/1.5 - 16 = 704, which fills the screen less an 8-unit margin top and bottom.
            GUILayout.BeginArea(new Rect(8, 8, 324, Screen.height / UiScale - 16), Panel());
            // TimeMs is shown in seconds to one decimal, so 12345 reads as t=12.3s.
            GUILayout.Label($"<b>{scenarioName}</b>  r{scenarioRadius}  t={battle.TimeMs / 1000f:F1}s", Rich());
            // The door part is added only when the battle has a door. Otherwise it is an empty
            // string and the line ends after the waiting count.
            string door = battle.Door != null ? $"  Door {battle.Door.Hp}/{battle.Door.MaxHp}" : "";
            GUILayout.Label($"<color=#6af>Defender {Alive(1)}</color>  <color=#f66>Attacker {Alive(2)}</color>  waiting {battle.PendingArrivals}{door}", Rich());
            GUILayout.Label($"FPS {fpsAvg:F0}   sim {simMsAvg:F2} ms/frame", Rich());
            // Winner 2 reads as attacker, 1 as defender, and any other value as no winner.
            if (battle.Over) GUILayout.Label(battle.Winner == 2 ? "<b><color=#f66>Attacker wins</color></b>" : battle.Winner == 1 ? "<b><color=#6af>Defender holds</color></b>" : "<b>No winner</b>", Rich());

            GUILayout.Space(4);
            tab = GUILayout.Toolbar(tab, new[] { "Battle", "Heroes" });
            // Tab 1 replaces the rest of the panel. EndArea must come before HeroLabels, which
            // resets GUI.matrix and draws in full-screen coordinates.
            if (tab == 1)
            {
                HeroPanel();
                GUILayout.EndArea();
                HeroLabels();
                return;
            }

            GUILayout.Label("New battle");
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Siege 40v60")) StartSiege(12, 40, 60);
            if (GUILayout.Button("Siege 150v200")) StartSiege(18, 150, 200);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Field 150v150")) StartField(16, 150);
            if (GUILayout.Button("Field 300v300")) StartField(22, 300);
            if (GUILayout.Button("Field 500v500")) StartField(28, 500);
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Speed", GUILayout.Width(48));
            foreach (float s in new[] { 1f, 2f, 4f, 8f })
            {
                // Each speed is a toggle drawn as a button and shows as pressed only when unpaused
                // at that speed. Clicking an unpressed one sets the speed and unpauses. Clicking
                // the pressed one returns false and changes nothing, so a speed can only be
                // replaced or paused.
                if (GUILayout.Toggle(!paused && Mathf.Approximately(speed, s), "x" + s, GUI.skin.button)) { speed = s; paused = false; }
            }
            // Pausing leaves speed untouched, so pressing the same speed button again resumes at
            // it.
            paused = GUILayout.Toggle(paused, "||", GUI.skin.button);
            GUILayout.EndHorizontal();

            // Replacements arrive from a map edge, and you can see where.
            GUILayout.Space(6);
            GUILayout.Label("Backup comes in from edge");
            // Toolbar returns the current index unless clicked, so the edge and its timer change
            // only on a real click.
            int chosen = GUILayout.Toolbar(backupEdge, new[] { "0", "1", "2", "3", "4", "5" });
            if (chosen != backupEdge)
            {
                backupEdge = chosen;
                // Stamped in unscaled time, so the 2.5 s window is not stretched or frozen by
                // Time.timeScale.
                edgeShownUntil = Time.unscaledTime + 2.5f;
            }
            GUILayout.BeginHorizontal();
            // Backup buttons are greyed out once the battle is over. GUI.enabled is restored
            // straight after so the controls below stay usable.
            GUI.enabled = !battle.Over;
            if (GUILayout.Button("+30 Attacker")) SendBackup(2, 30);
            if (GUILayout.Button("+30 Defender")) SendBackup(1, 30);
            GUI.enabled = true;
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            GUILayout.Label("Attacker targets");
            int a = GUILayout.SelectionGrid(attackerPrio, Labels(), 3);
            GUILayout.Label("Defender targets");
            int d = GUILayout.SelectionGrid(defenderPrio, Labels(), 3);
            // Priorities are applied only when either grid selection changes, not on every GUI
            // pass.
            if (a != attackerPrio || d != defenderPrio) { attackerPrio = a; defenderPrio = d; ApplyPriorities(); }

            GUILayout.Space(6);
            if (Observe.Battle != null && GUILayout.Button("Back to the editor")) Observe.BackToEditor();
            if (Observe.Battle != null && GUILayout.Button("Again")) StartObserve();
            if (DesignEditor.Testing != null && GUILayout.Button("Back to the editor"))
                SceneManager.LoadScene("Editor");
            if (DesignEditor.Testing != null && GUILayout.Button("Test again"))
                TestDesign(DesignEditor.Testing);
            // Testing is cleared before the World scene loads, so no design test is still marked
            // as running there.
            if (GUILayout.Button("World map")) { DesignEditor.Testing = null; SceneManager.LoadScene("World"); }

            showGrid = GUILayout.Toggle(showGrid, " Show hex grid");

            // Guards against -1 (no selection) and indexes past the current grid's cell count.
            if (selectedCell >= 0 && selectedCell < battle.Grid.Count)
            {
                Hex h = battle.Grid.Cells[selectedCell];
                // OccupantOf gives -1 for an empty tile, which leaves f null and the description
                // "empty".
                int occ = battle.OccupantOf(selectedCell);
                Fighter f = occ >= 0 ? battle.Get(occ) : null;
                string camp = f == null ? "" : f.Camp == 2 ? "<color=#f66>Attacker</color>" : f.Camp == 1 ? "<color=#6af>Defender</color>" : "Camp " + f.Camp;
                // A door occupant is shown as castle with its hit points. A camp other than 1 or 2
                // is labelled by its number.
                string desc = f == null ? "empty" : f.IsDoor ? $"castle {f.Hp}/{f.MaxHp}" : $"{camp} {f.Def.Name} {f.Hp}/{f.MaxHp}";
                GUILayout.Label($"Tile {h}: {desc}", Rich());
            }
            GUILayout.EndArea();

            HeroLabels();
        }

        /// <summary>
        /// Edits the loadout of one side at a time, chosen by editSide, and offers the same
        /// quick-start buttons as the Battle tab.
        /// </summary>
        private void HeroPanel()
        {
            GUILayout.Label("Heroes for the next battle: <color=#f66>attacker</color>, <color=#6af>defender</color>", Rich());
            attackerHero = GUILayout.Toolbar(attackerHero, HeroChoices);
            defenderHero = GUILayout.Toolbar(defenderHero, HeroChoices);
            GUILayout.BeginHorizontal();
            GUILayout.Label($"Start at level {startLevel}", GUILayout.Width(110));
            // The slider yields a float, which is rounded to a whole start level between 1 and
            // HeroKit.MaxLevel.
            startLevel = Mathf.RoundToInt(GUILayout.HorizontalSlider(startLevel, 1, HeroKit.MaxLevel));
            GUILayout.EndHorizontal();

            // Maps side numbers to toolbar slots: side 2 (attacker) is slot 0 and side 1 is slot
            // 1. Side 2 therefore gives slot 0, which maps back to 2 if untouched.
            editSide = GUILayout.Toolbar(editSide == 2 ? 0 : 1, new[] { "Edit attacker", "Edit defender" }) == 0 ? 2 : 1;
            // Loadout returns null when that side has no hero, which shows a message instead of
            // the editor.
            HeroLoadout l = Loadout(editSide);

            heroScroll = GUILayout.BeginScrollView(heroScroll);
            if (l == null) GUILayout.Label("No hero on this side.");
            else LoadoutEditor(l);
            GUILayout.EndScrollView();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Siege 40v60")) StartSiege(12, 40, 60);
            if (GUILayout.Button("Field 150v150")) StartField(16, 150);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Changes every field of the loadout in place as controls are used, then shows Check's
        /// message if the result is not valid.
        /// </summary>
        private void LoadoutEditor(HeroLoadout l)
        {
            int kind = HeroKit.ClassOf(l.HeroId);
            var active = HeroKit.SkillsOf(kind, true);
            var passives = HeroKit.SkillsOf(kind, false);

            // Only portraits of the hero's own class are offered. Slot 0 is the hero's own name
            // and stands for PortraitId 0, meaning no portrait.
            var portraits = new List<HeroKit.Portrait>();
            foreach (var p in HeroKit.Portraits) if (p.Class == kind) portraits.Add(p);
            string[] portraitNames = new string[portraits.Count + 1];
            portraitNames[0] = Heroes.Get(l.HeroId).Name;
            for (int i = 0; i < portraits.Count; i++) portraitNames[i + 1] = portraits[i].Name;
            // FindIndex gives -1 when no portrait matches, and +1 turns that into slot 0. A match
            // on the second filtered portrait gives slot 2.
            int portraitChoice = portraits.FindIndex(p => p.Id == l.PortraitId) + 1;
            int portraitNow = GUILayout.SelectionGrid(portraitChoice, portraitNames, 2);
            if (portraitNow != portraitChoice)
            {
                l.PortraitId = portraitNow == 0 ? 0 : portraits[portraitNow - 1].Id;
                // Picking a portrait lifts Tier from 0 to 1, so the 1–8 tier slider starts in
                // range.
                if (portraitNow > 0 && l.Tier == 0) l.Tier = 1;
            }
            if (l.PortraitId != 0)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Portrait", GUILayout.Width(60));
                // Tier is kept to 1–8 and indexes TierColour and TierName.
                l.Tier = Mathf.RoundToInt(GUILayout.HorizontalSlider(l.Tier, 1, 8));
                GUILayout.Label("<color=" + Portraits.TierColour[l.Tier] + ">" + Portraits.TierName[l.Tier] + "</color>", Rich(), GUILayout.Width(60));
                GUILayout.EndHorizontal();
            }

            GUILayout.Label("<b>Active skill</b>", Rich());
            // If l.Active is not one of the class's active skills, ai is -1 and no button shows
            // pressed until one is clicked.
            int ai = active.FindIndex(s => s.Id == l.Active);
            int av = GUILayout.Toolbar(ai, active.ConvertAll(s => s.Name).ToArray());
            if (av != ai) l.Active = active[av].Id;

            GUILayout.Label("<b>Two passives</b>", Rich());
            GUILayout.BeginHorizontal();
            for (int i = 0; i < passives.Count; i++)
            {
                // Only i == 2 breaks the row, so the first two passives share a row and all the
                // rest share the second.
                if (i == 2) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                bool on = Array.IndexOf(l.Passives, passives[i].Id) >= 0;
                bool now = GUILayout.Toggle(on, passives[i].Name, GUI.skin.button);
                // Turning a new passive on drops the older slot and appends the new one, so {A,B}
                // plus C gives {B,C}. Turning one off returns false with on true and changes
                // nothing, so two stay chosen. This indexes l.Passives[1], so the array needs at
                // least two entries.
                if (now && !on) l.Passives = new[] { l.Passives[1], passives[i].Id };   // only two stay on
            }
            GUILayout.EndHorizontal();

            GUILayout.Label("<b>Gear</b>", Rich());
            // Each Pick returns the id of the chosen option, replacing the stored id on every
            // pass.
            l.Weapon = Pick(l.Weapon, HeroKit.Weapons, 4);
            l.Armour = Pick(l.Armour, HeroKit.Armours, 3);
            l.Trinket = Pick(l.Trinket, HeroKit.Trinkets, 3);

            GUILayout.Label("<b>Two Expertise</b>", Rich());
            // A portrait's own Signature line joins the list, marked *.
            var expertise = new List<(int id, string name)>(HeroKit.CommonExpertise);
            if (l.PortraitId != 0)
            {
                var p = HeroKit.GetPortrait(l.PortraitId);
                expertise.Add((p.Signature, "* " + p.SignatureName));
            }
            GUILayout.BeginHorizontal();
            for (int i = 0; i < expertise.Count; i++)
            {
                // Rows break every three buttons: after items 0–2, 3–5, and so on.
                if (i > 0 && i % 3 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                bool on = Array.IndexOf(l.Expertise, expertise[i].id) >= 0;
                bool now = GUILayout.Toggle(on, expertise[i].name, GUI.skin.button);
                // Uses the same two-slot shift as passives: the older choice drops out and a click
                // on an active one does nothing.
                if (now && !on) l.Expertise = new[] { l.Expertise[1], expertise[i].id };
            }
            GUILayout.EndHorizontal();
            // A signature line belongs only to its own portrait.
            for (int i = 0; i < 2; i++)
            {
                // Ids of 600 and up are treated as signature lines. One that does not match the
                // current portrait's signature, including when no portrait is set, is swapped for
                // 508. If the other slot already holds 508 it becomes 505 instead, so both slots
                // never hold 508.
                if (l.Expertise[i] >= 600 && (l.PortraitId == 0 || HeroKit.GetPortrait(l.PortraitId).Signature != l.Expertise[i]))
                    l.Expertise[i] = l.Expertise[1 - i] == 508 ? 505 : 508;
            }

            // Check returns null for a valid loadout or a message, which is shown in red.
            string problem = l.Check(null);
            if (problem != null) GUILayout.Label("<color=#f66>" + problem + "</color>", Rich());
        }

        /// <summary>
        /// Draws a selection grid over the options and returns the chosen id. An unknown current id
        /// gives -1, which is clamped to slot 0, so the first option's id comes back and replaces
        /// it. options must not be empty.
        /// </summary>
        private static int Pick(int current, (int Id, string Name)[] options, int columns)
        {
            int i = Array.FindIndex(options, o => o.Id == current);
            var names = new string[options.Length];
            for (int k = 0; k < names.Length; k++) names[k] = options[k].Name;
            int now = GUILayout.SelectionGrid(Mathf.Max(0, i), names, columns);
            return options[now].Id;
        }

        /// <summary>
        /// Draws hero names over each living, active hero actor, and spell callouts over their
        /// casters. Nothing is drawn without a main camera or while lineup is set.
        /// </summary>
        private void HeroLabels()
        {
            var cam = Camera.main;
            if (cam == null || lineup) return;
            // Positions come from WorldToScreenPoint in real pixels, so the UiScale matrix is
            // dropped. Text size is scaled in Label() instead.
            GUI.matrix = Matrix4x4.identity;
            var style = Label();
            foreach (var kv in heroActors)
            {
                Fighter f = battle.Get(kv.Key);
                if (f == null || f.Dead || !kv.Value.Go.activeSelf) continue;
                // A point behind the camera gets z <= 0 and is skipped.
                Vector3 s = cam.WorldToScreenPoint(kv.Value.Go.transform.position + Vector3.up * 0.95f);
                if (s.z <= 0) continue;
                // The camp's kit tint is lightened 35% toward white.
                string col = "#" + ColorUtility.ToHtmlStringRGB(Color.Lerp(KitTint[Kit(f.Camp)], Color.white, 0.35f));
                // Screen y runs up from the bottom while GUI y runs down from the top, hence
                // Screen.height - s.y. The 160-wide rect is centred on the hero.
                Shadowed(new Rect(s.x - 80, Screen.height - s.y - 12, 160, 22), $"<color={col}>{f.Def.Name}</color> Lv{f.Hero.Level}", style);
            }
            // Spell callouts rise above the unit they belong to.
            foreach (var e in effects)
            {
                // p runs from 0 at the effect's start to 1 at the end of its life, lifting the
                // callout 0.5 units over that time.
                float p = (Time.time - e.Start) / e.Life;
                Fighter caster = battle.Get(e.FollowId);
                // The callout follows the caster's actor while one exists, and otherwise stays at
                // the fixed point e.At.
                Vector3 anchor = caster != null && heroActors.TryGetValue(caster.Id, out HeroActor actor) ? actor.Go.transform.position : e.At;
                Vector3 s = cam.WorldToScreenPoint(anchor + Vector3.up * (WallHeight + p * 0.5f));
                if (s.z <= 0) continue;
                Shadowed(new Rect(s.x - 90, Screen.height - s.y - 12, 180, 24), "<b><color=#" + ColorUtility.ToHtmlStringRGB(e.Colour) + ">" + e.Label + "</color></b>", style);
            }
        }

        private static void Shadowed(Rect r, string text, GUIStyle style)
        {
            // Colour tags are stripped from the shadow so it draws as one translucent black copy,
            // one pixel down and right. Bold tags are kept, so it matches the text's shape.
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), "<color=#000000aa>" + System.Text.RegularExpressions.Regex.Replace(text, "<color=[^>]*>|</color>", "") + "</color>", style);
            GUI.Label(r, text, style);
        }

        /// <summary>
        /// The font size is taken from UiScale once, on first use. Later changes to UiScale do not
        /// resize the cached style.
        /// </summary>
        private static GUIStyle Label()
        {
            if (label == null)
            {
                label = new GUIStyle(GUI.skin.label) { richText = true, alignment = TextAnchor.MiddleCenter,
                    fontSize = Mathf.RoundToInt(13 * UiScale) };
            }
            return label;
        }

        /// <summary>
        /// Cached names of Priorities, in the same order as the attackerPrio and defenderPrio
        /// indexes.
        /// </summary>
        private static string[] Labels()
        {
            if (labels == null)
            {
                labels = new string[Priorities.Length];
                for (int i = 0; i < labels.Length; i++) labels[i] = Priorities[i].name;
            }
            return labels;
        }

        private static GUIStyle Panel()
        {
            if (panel == null)
            {
                // DontUnloadUnusedAsset keeps the 1x1 background texture from being freed by
                // unused-asset unloading while the static style still points at it.
                var t = new Texture2D(1, 1) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                t.SetPixel(0, 0, new Color(0.08f, 0.09f, 0.11f, 0.92f));
                t.Apply();
                panel = new GUIStyle(GUI.skin.box) { padding = new RectOffset(8, 8, 6, 6) };
                panel.normal.background = t;
            }
            return panel;
        }

        private static GUIStyle Rich()
        {
            if (rich == null) rich = new GUIStyle(GUI.skin.label) { richText = true };
            return rich;
        }

        /// <summary>
        /// Called by name through Invoke so the quit can be delayed.
        /// </summary>
        private void Quit()
        {
            Application.Quit();
        }

        /// <summary>
        /// Each call updates the sun's brightness for the battle's weather. From light rain upward
        /// it also rebuilds and submits a rain mesh, with lightning in a storm.
        /// </summary>
        private void DrawSky()
        {
            // -weathertest takes one screenshot of the battle's weather a few seconds in, then quits.
            if (weatherShotAt < 0 && Array.IndexOf(Environment.GetCommandLineArgs(), "-weathertest") >= 0)
                weatherShotAt = Time.time + 4f;
            // After firing, weatherShotAt becomes float.MaxValue. That is neither negative nor
            // ever passed, so the shot is taken only once. The one-second delay before quitting
            // gives the capture time to be written.
            if (weatherShotAt > 0f && Time.time > weatherShotAt)
            {
                ScreenCapture.CaptureScreenshot("shot-weather-battle.png");
                Debug.Log($"[Ixtera] shot shot-weather-battle.png ({battle?.Weather})");
                weatherShotAt = float.MaxValue;
                Invoke(nameof(Quit), 1f);
            }
            if (battle == null || overlayMaterial == null) return;
            WeatherLevel weather = battle.Weather;

            // The sun dims as the sky closes; lightning flashes over it.
            if (skySun == null)
            {
                foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    if (l.type == LightType.Directional) { skySun = l; break; }
                if (skySun != null) skySunBase = skySun.intensity;
            }
            if (skySun != null && skySunBase > 0f)
            {
                // Each weather level gets a brightness multiplier. Any level not listed, Storm
                // included, gets 0.5.
                float want = weather == WeatherLevel.HeavyRain ? 0.6f : weather == WeatherLevel.Raining ? 0.72f
                           : weather == WeatherLevel.LightRain ? 0.85f : weather == WeatherLevel.Cloudy ? 0.95f
                           : weather == WeatherLevel.None ? 1.08f : 0.5f;
                // On first use skyDim jumps straight to the target. After that it eases at 0.2 per
                // second, so going from 1.08 to 0.6 takes 2.4 s.
                skyDim = skyDim <= 0f ? want : Mathf.MoveTowards(skyDim, want, Time.deltaTime * 0.2f);
                // A flash decays at 6 per second, so 1.1 fades out in about 0.18 s. It is added on
                // top of the dimmed intensity.
                skyFlash = Mathf.Max(0f, skyFlash - Time.deltaTime * 6f);
                skySun.intensity = skySunBase * skyDim + skyFlash;
            }

            // Lighter weather than light rain dims the sun but draws no rain.
            if (weather < WeatherLevel.LightRain) return;
            bool storm = weather == WeatherLevel.Storm;

            // The rain geometry is rebuilt from nothing on every call.
            skyRain.Clear();
            var cam = Camera.main;
            // The camera's right vector is flattened and normalised so streaks widen horizontally
            // toward the viewer. Without a camera, world right is used.
            Vector3 right = cam != null ? cam.transform.right : Vector3.right;
            right.y = 0;
            right.Normalize();
            // This is the radius of the rain disc around the world origin. A grid radius of 12
            // gives 15 × 0.5 × √3 ≈ 13.0.
            float half = (battle.Grid.Radius + 3) * 0.5f * Sqrt3;
            int count = storm ? 1400 : weather == WeatherLevel.HeavyRain ? 1200 : weather == WeatherLevel.Raining ? 900 : 300;
            Color lit = new Color(0.82f, 0.88f, 0.98f, storm ? 0.75f : 0.62f);
            Color clear = new Color(lit.r, lit.g, lit.b, 0f);
            Vector3 slant = new Vector3(0.45f, 0f, 0.2f) * (storm ? 0.3f : 0.1f);
            float drop = storm ? 11f : 8f;
            float streak = storm ? 0.6f : 0.45f;
            for (int i = 0; i < count; i++)
            {
                // Each drop's index is hashed, so its values stay the same from frame to frame.
                // Bits 0–9 set the angle, bits 10–19 the distance, and bits 20–29 the phase
                // offset.
                uint hsh = (uint)(i * 2654435761L) ^ 1540483477u;
                hsh ^= hsh >> 13; hsh *= 1540483477u; hsh ^= hsh >> 15;
                float angle = (hsh & 1023u) / 1023f * Mathf.PI * 2f;
                // Taking the square root spreads drops evenly over the disc's area instead of
                // bunching them at the centre.
                float dist = Mathf.Sqrt((hsh >> 10 & 1023u) / 1023f) * half;
                // Phase cycles from 0 to 1 every 5/drop seconds: 0.625 s at 8, about 0.45 s in a
                // storm. Each drop falls from 5 units high to the ground over one cycle.
                float phase = (Time.time * drop / 5f + (hsh >> 20 & 1023u) / 1023f) % 1f;
                Vector3 low = new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist) + Vector3.up * (5f * (1f - phase));
                // The top point is pushed back along the slant in proportion to height, so drops
                // drift sideways as they fall.
                Vector3 high = low - slant * (5f * (1f - phase));
                // Each streak fades from transparent at its top end to the lit colour at the
                // bottom.
                skyRain.Streak(high + Vector3.up * streak + slant * streak, high, right, 0.04f, clear, lit);
            }
            if (storm)
            {
                // Once the current bolt's 0.18 s showing window has passed, the next bolt is
                // scheduled 3–8 s ahead. Its strike point is picked within 90% of the rain disc.
                if (Time.time > skyNextBolt + 0.18f) { skyNextBolt = Time.time + UnityEngine.Random.Range(3f, 8f); float a = UnityEngine.Random.value * Mathf.PI * 2f, d = UnityEngine.Random.value * half * 0.9f; skyBoltAt = new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d); }
                if (Time.time >= skyNextBolt)
                {
                    // The flash is retriggered only once it has mostly faded, so one bolt gives
                    // one flash.
                    if (skyFlash < 0.1f) skyFlash = 1.1f;
                    // Seeding from the bolt time keeps the jagged shape the same on every frame
                    // the bolt is shown.
                    var rnd = new System.Random((int)(skyNextBolt * 100));
                    Vector3 top = skyBoltAt + Vector3.up * 7f, prev = top;
                    Color b = new Color(0.95f, 0.97f, 1f, 1f);
                    int segs = 7;
                    for (int s = 1; s <= segs; s++)
                    {
                        // Seven segments run from 7 units up down to the strike point. Inner
                        // points are jittered by up to ±0.3 on each horizontal axis, and the last
                        // point lands exactly on the strike point.
                        Vector3 at = Vector3.Lerp(top, skyBoltAt, s / (float)segs) + (s < segs ? new Vector3((float)rnd.NextDouble() - 0.5f, 0, (float)rnd.NextDouble() - 0.5f) * 0.6f : Vector3.zero);
                        skyRain.Streak(prev, at, right, 0.08f, b, b);
                        prev = at;
                    }
                }
            }

            // The mesh object is reused between calls. It is drawn with the identity matrix, so
            // vertex positions are world coordinates.
            skyRain.Build(ref skyRainMesh, "Battle rain");
            var rp = new RenderParams(overlayMaterial) { shadowCastingMode = ShadowCastingMode.Off, receiveShadows = false };
            Graphics.RenderMesh(rp, skyRainMesh, 0, Matrix4x4.identity);
        }

        /// <summary>
        /// A timed screenshot run inside a town's field. Each building is opened by selecting its
        /// hex, and the screenshots and logs record the result.
        /// </summary>
        private IEnumerator CapitalFieldInsideShots()
        {
            // Give the field time to settle before the first shot.
            yield return new WaitForSeconds(2f);
            ScreenCapture.CaptureScreenshot("shot-capitalfield.png");
            Debug.Log($"[Ixtera] shot shot-capitalfield.png; plaques {townPlaques.Count}");
            // A building opened as you stand inside it.
            yield return new WaitForSeconds(0.5f);
            Ixtera.Sim.World w = WorldSession.World;
            // The Barracks is the building opened first and the Lumber Camp the second. Either step is skipped
            // when the town has no building of that type.
            int barracksAt = townCells != null ? townCells.FindIndex(c => w.Buildings[c].Type == World.Barracks) : -1;
            if (barracksAt >= 0)
            {
                selectedCell = battle.Grid.IndexOf(townLayout[barracksAt].at);
                yield return new WaitForSeconds(1.5f);
                ScreenCapture.CaptureScreenshot("shot-capitalfield-barracks.png");
                Debug.Log($"[Ixtera] shot shot-capitalfield-barracks.png; window open {Popup.IsOpen}");
                yield return new WaitForSeconds(0.5f);
                Popup.CloseAll();
                yield return new WaitForSeconds(0.3f);
            }
            // Then a second building, still inside the field.
            int lumberCampAt = townCells != null ? townCells.FindIndex(c => w.Buildings[c].Type == World.LumberCamp) : -1;
            if (lumberCampAt >= 0) selectedCell = battle.Grid.IndexOf(townLayout[lumberCampAt].at);
            // The one-second wait runs even when there is no Lumber Camp, before the popups are
            // closed.
            yield return new WaitForSeconds(1f);
            // A land plot's window opens in here too; the run goes on back on the map, at that building.
            Popup.CloseAll(); if (lumberCampAt >= 0) WorldSession.OpenTileOnReturn = townCells[lumberCampAt]; BackToMap();
        }
    }
}
