/*
 * Drives a scripted screenshot run through the battle test screens, and supplies two pieces of
 * battle presentation: a single confirm/cancel modal and runtime particle effects. CaptureShowcase
 * is a coroutine that changes BattleView's test state (step, placement side and pick, zone
 * editing, camera rig, weather, speed), waits for the view to redraw, files a frame through
 * CaptureShot, and finally quits the application. AskPopup keeps its one canvas in a static field,
 * so a new Show first closes any open modal. BattleFx is built through Make, which creates five
 * hand-fed particle systems and an inactive holder for library prefabs; its effect methods are
 * then called per frame or per event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View
{
    public sealed partial class BattleView : MonoBehaviour
    {
        /// Showcase capture run: walks the test setup steps, paints the zones,
        /// fights the battle at speed and saves a shot at each stage, then quits.
        IEnumerator CaptureShowcase()
        {
            // Every frame of the run shares this tag, so files come out as
            // "shot-battletest-<ShotField>-<name>.png".
            string tag = "battletest-" + BattleTest.ShotField;
            void Shot(string name) => CaptureShot(tag, name);
            // The first wait gives the view time to finish building before step 0 is shown.
            yield return new WaitForSeconds(2f);
            foreach (int step in new[] { 0, 1, 2, 3 })
            {
                GoToStep(step);
                // On step 2 the attacker's troop 1 units are taken off the board and troop 1
                // becomes the pick for side 0, so the shot shows a placement still in progress;
                // testDirty marks the setup as changed.
                if (step == 2)
                {
                    placeSide = 0;
                    Setup.attacker.placed.RemoveAll(p => p.troop == 1);
                    placePick = (1, 0);
                    testDirty = true;
                }
                yield return new WaitForSeconds(0.8f);
                Shot("setup" + step);
                // Two frame yields after each shot let the capture finish before the state changes
                // again; every later shot repeats this pattern.
                yield return null;
                yield return null;
            }
            {
                // Paint stage: back on step 2 with attacker troop 1 picked, every grid cell inside
                // the attacker's zone is collected as a paint candidate.
                GoToStep(2);
                placeSide = 0;
                placePick = (1, 0);
                List<int> cells = new List<int>();
                for (int i = 0; i < battle.Grid.Count; i++)
                    if (BattleTest.InZone(battle.Grid.Cells[i], true, testEdge, testRadius, BattleTest.ZoneField(Setup)))
                        cells.Add(i);
                // Candidates are sorted by hex distance to this point, rotated onto the test edge,
                // so painting fills the cells nearest it first.
                Hex aim = BattleTest.Rot(new Hex(-2, testRadius - 3), testEdge - 1);
                cells.Sort((x, y) => Hex.Distance(battle.Grid.Cells[x], aim).CompareTo(Hex.Distance(battle.Grid.Cells[y], aim)));
                foreach (int cell in cells)
                {
                    // The loop ends once placePick has no value; otherwise every candidate cell is
                    // painted in distance order.
                    if (!placePick.HasValue)
                        break;
                    PaintCell(cell, false);
                }
                testOverlay++;
                yield return new WaitForSeconds(0.8f);
                Shot("painted");
                yield return null;
                yield return null;
                // Logs placed units against Units + 1 so the run's output shows how far painting
                // got.
                Debug.Log(string.Format("[Ixtera] painted: attacker placed {0} of {1}", Setup.attacker.placed.Count, Setup.attacker.Units + 1));
            }
            // Zone stage: with zone editing on, cells within one hex of mine are painted with
            // false and those within one hex of theirs with true; because of the else-if, a cell
            // near both goes to mine.
            zoneEdit = true;
            testPageDirty = true;
            Hex mine = BattleTest.Rot(new Hex(0, testRadius - 1), testEdge - 1);
            Hex theirs = BattleTest.Rot(new Hex(-2, testRadius - 9), testEdge - 1);
            for (int i = 0; i < battle.Grid.Count; i++)
            {
                Hex h = battle.Grid.Cells[i];
                if (Hex.Distance(h, mine) <= 1)
                    PaintZone(i, false);
                else if (Hex.Distance(h, theirs) <= 1)
                    PaintZone(i, true);
            }
            yield return new WaitForSeconds(0.8f);
            Shot("zones");
            yield return null;
            yield return null;
            // The ?. leaves the count empty in the log when the attacker has no zone set.
            Debug.Log(string.Format("[Ixtera] zones: attacker green {0}, placed {1}", FormationZones.Get(BattleTest.ZoneField(Setup), true)?.Count, Setup.attacker.placed.Count));
            // The attacker's formation zone is reset to null and the edit flags cleared, so later
            // stages start without the painted zones.
            FormationZones.Set(BattleTest.ZoneField(Setup), true, null);
            zoneEdit = false;
            zoneChanged = false;
            testPageDirty = true;
            testOverlay++;
            GoToStep(1);
            // Setting pickTroop to the first attacker troop shows the troop picker for one shot;
            // it is cleared right after.
            pickTroop = Setup.attacker.troops[0];
            yield return new WaitForSeconds(0.8f);
            Shot("picker");
            yield return null;
            yield return null;
            pickTroop = null;
            GoToStep(2);
            // Side 1 shows the defender's half of the placement step.
            placeSide = 1;
            yield return new WaitForSeconds(0.8f);
            Shot("setup2-defender");
            yield return null;
            yield return null;
            GoToStep(0);
            // Before the fight, the attacker's remaining units are placed with a predicate that
            // accepts any hex.
            BattleTest.PlaceRest(Setup.attacker, true, testRadius, h => true);
            StartTestBattle();
            // The three waits add up, so shots fall 4, 9 and 15 seconds after the start; each is
            // named by the battle clock rounded to seconds, e.g. TimeMs 9000 gives "battle9".
            foreach (float wait in new[] { 4f, 5f, 6f })
            {
                yield return new WaitForSeconds(wait);
                Shot("battle" + Mathf.RoundToInt(battle.TimeMs / 1000f));
                yield return null;
                yield return null;
            }
            // For the close shot the camera is pulled to at most 7 units away and pitched to 45
            // degrees; with no rig the shot just keeps the current view.
            if (testRig != null)
            {
                testRig.distance = Mathf.Min(testRig.distance, 7f);
                testRig.pitch = 45f;
            }
            yield return new WaitForSeconds(1.5f);
            Shot("close");
            yield return null;
            yield return null;
            battle.Weather = WeatherLevel.Storm;
            yield return new WaitForSeconds(3f);
            Shot("storm");
            yield return null;
            yield return null;
            // At speed 4 the battle is polled every half second up to 120 times, at most 60 real
            // seconds, stopping early once it is over; a last half second passes before the end
            // shot.
            speed = 4f;
            for (int i = 0; i < 120 && !battle.Over; i++)
                yield return new WaitForSeconds(0.5f);
            yield return new WaitForSeconds(0.5f);
            Shot("end");
            yield return null;
            yield return null;
            // Quitting ends the capture run; in the Unity editor this call has no effect.
            Application.Quit();
        }

        // One frame of a capture run, filed under the run's tag.
        void CaptureShot(string tag, string name) => Shot("shot-" + tag + "-" + name + ".png");
    }
    /// Confirm/cancel modal with the asker's body under the title.
    public static class AskPopup
    {
        /// <summary>
        /// The open popup's canvas, or null when no popup is shown; IsOpen reads only this field.
        /// </summary>
        static Canvas canvas;
        public static bool IsOpen => canvas != null;
        public static void Show(string title, string text, string yes, Action onYes, string no = "Cancel")
        {
            // Closing first means a second Show replaces the open popup instead of stacking
            // another.
            Close();
            canvas = Ui.Canvas("Ask", 60);
            RectTransform root = (RectTransform)canvas.transform;
            // A translucent dark layer filling the whole canvas behind the box.
            RectTransform dim = Gui.Block(root, new Color(0.05f, 0.04f, 0.03f, 0.6f), "Dim").rectTransform;
            Ui.Fill(dim, 0f);
            dim.GetComponent<Image>().raycastTarget = true; // click-eating by design, not a stray block
            RectTransform stage = Ui.At(Ui.Rect(root, "Fit"), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(1100f, 640f));
            // The 1100×640 stage shrinks to fit narrow canvases with 16 px kept on each side and
            // is never enlarged; e.g. CanvasWidth 800 gives (800 − 32) / 1100 ≈ 0.70.
            float s = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / 1100f, 1.6375f);
            stage.localScale = new Vector3(s, s, 1);
            RectTransform r = Gui.Spawn("Popup_Box_02_DecoLine_Basic", stage);
            Ui.Fill(r, 0f);
            // The title is upper-cased into a yellow label across the top of the box.
            Gui.SetText(Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", r), 250f, 26f, 600f, 62f), title.ToUpperInvariant());
            TextMeshProUGUI body = Gui.Text(r, text, 28, GuiPro.Ink, TextAlignmentOptions.TopLeft, false, false);
            // The body wraps inside a 960×360 area and auto-sizes between 18 and 28 points so
            // longer text still fits.
            body.textWrappingMode = TextWrappingModes.Normal;
            Gui.TopLeft(body.rectTransform, 70f, 120f, 960f, 360f);
            body.enableAutoSizing = true;
            body.fontSizeMin = 18;
            body.fontSizeMax = 28;
            // Yes closes before calling onYes, so a callback that opens another popup isn't
            // destroyed by this popup's close afterwards.
            Button yesButton = Gui.Button(r, yes, ButtonStyle.Danger, () =>
            {
                Close();
                onYes?.Invoke();
            }, 90, 520);
            Gui.TopLeft((RectTransform)yesButton.transform, 70f, 500f, 520f, 90f);
            // No only closes; it runs no callback.
            Button noButton = Gui.Button(r, no, ButtonStyle.Secondary, Close, 90, 340);
            Gui.TopLeft((RectTransform)noButton.transform, 690f, 500f, 340f, 90f);
            Tween.PopIn(r, 0.38f, 0f, 0.82f);
        }
        /// <summary>
        /// With nothing open this only clears the field; the field is nulled straight away, so
        /// IsOpen is false even before Unity destroys the object at frame end.
        /// </summary>
        public static void Close()
        {
            if (canvas != null)
                UnityEngine.Object.Destroy(canvas.gameObject);
            canvas = null;
        }
    }
    /// Battle effect particle systems, built at runtime from soft-dot materials:
    /// one GameObject with a ParticleSystem per kind. FireTrail for a burning unit,
    /// FireBurst for a blast, Toxic* for venom, Poisoned above a venomised tile,
    /// Afflicted for afflicted units.
    public sealed class BattleFx : MonoBehaviour
    {
        /// Named effect prefabs (Resources/Fx/FxLibrary).
        FxLibrary library;
        /// <summary>
        /// Inactive parent for freshly instantiated library prefabs; see Spawn.
        /// </summary>
        Transform spawnHold;
        public static readonly Color FireCore = new Color(1f, 0.85f, 0.35f);
        public static readonly Color FireEdge = new Color(1f, 0.35f, 0.05f);
        public static readonly Color Poison = new Color(0.45f, 0.95f, 0.25f);
        public static readonly Color PoisonDark = new Color(0.25f, 0.55f, 0.1f);
        /// World scale of spawned effect prefabs.
        const float CartoonScale = 0.55f;
        ParticleSystem flame, spark, glow, smoke, bubble;
        /// <summary>
        /// Time.time before which PoisonedWord won't spawn the word again.
        /// </summary>
        float nextWord;
        /// Empty system, emitted into by hand: looping, world simulation space,
        /// gravity and growth per kind, fading in and out over its life.
        ParticleSystem MakeSystem(string name, Material mat, float grow, float gravity)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared while it is set up, then played at the end so
            // it is ready for hand emits.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            // World simulation keeps emitted particles where they were emitted when the effects
            // object moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 3000;
            main.gravityModifier = gravity;
            ParticleSystem.EmissionModule emission = ps.emission;
            // Emission and shape are off, so particles appear only through Emit.
            emission.enabled = false;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = false;
            ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Size runs from 1 to 1 + grow, floored at 0.05: Flame (−0.9) ends at 0.1 of its start
            // size, Spark (−1) at 0.05, Smoke (1.2) at 2.2 times.
            sol.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 1, 1, Mathf.Max(0.05f, 1 + grow)));
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha fades in by 12% of life, eases to 0.7 at 60% and reaches 0 at the end; colour
            // is left white so each particle's start colour shows through.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, 0.12f), new GradientAlphaKey(0.7f, 0.6f), new GradientAlphaKey(0, 1) });
            col.color = g;
            ParticleSystemRenderer psr = go.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = mat;
            psr.renderMode = ParticleSystemRenderMode.Billboard;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;
            psr.sortMode = ParticleSystemSortMode.Distance;
            ps.Play();
            return ps;
        }
        public static BattleFx Make(Transform parent)
        {
            Material flameMat = Resources.Load<Material>("Fx/Flame");
            // Only the Flame material is checked: without it no effects object is made and callers
            // get null.
            if (flameMat == null)
            {
                Debug.LogWarning("[Ixtera] battle effects: no Fx materials (Ixtera > Build Effects)");
                return null;
            }
            GameObject go = new GameObject("Battle effects");
            go.transform.SetParent(parent, false);
            BattleFx f = go.AddComponent<BattleFx>();
            f.flame = f.MakeSystem("Flame", flameMat, -0.9f, -0.25f);
            f.spark = f.MakeSystem("Spark", Resources.Load<Material>("Fx/Spark"), -1, 0.6f);
            f.glow = f.MakeSystem("Glow", Resources.Load<Material>("Fx/Glow"), 0.6f, 0);
            f.smoke = f.MakeSystem("Smoke", Resources.Load<Material>("Fx/Smoke"), 1.2f, -0.08f);
            f.bubble = f.MakeSystem("Bubble", Resources.Load<Material>("Fx/Bubble"), 0.4f, -0.35f);
            // The library may be missing; Spawn then reports false and callers fall back to
            // particles.
            f.library = Resources.Load<FxLibrary>("Fx/FxLibrary");
            // Inactive holder: prefabs instantiated under it stay asleep until set up
            GameObject hold = new GameObject("Spawn hold");
            hold.SetActive(false);
            hold.transform.SetParent(go.transform, false);
            f.spawnHold = hold.transform;
            return f;
        }
        static void Emit(ParticleSystem ps, Vector3 at, Vector3 velocity, float size, float life, Color colour)
        {
            // A null system is skipped, so a missing system never throws here.
            if (ps == null)
                return;
            ParticleSystem.EmitParams p = new ParticleSystem.EmitParams
            {
                position = at, velocity = velocity, startSize = size, startLifetime = life,
                startColor = colour, rotation = UnityEngine.Random.Range(0f, 360f), applyShapeToPosition = false
            };
            ps.Emit(p, 1);
        }
        static bool Due(float perSecond)
        {
            // Gives about perSecond events per second at any frame rate while the product stays
            // under 1, e.g. 45 at 60 fps is a 0.75 chance per frame; beyond that it fires every
            // frame.
            return UnityEngine.Random.value < Time.deltaTime * perSecond;
        }
        static Vector3 Jitter(float r)
        {
            return new Vector3(UnityEngine.Random.Range(-r, r), UnityEngine.Random.Range(-r, r), UnityEngine.Random.Range(-r, r));
        }
        /// Continuous fire trail behind a burning unit (heavier and bigger with a ball).
        public void FireTrail(Vector3 at, Vector3 dir, bool ball)
        {
            if (!Due(ball ? 70 : 45))
                return;
            float scale = ball ? 1.6f : 1;
            // Flames drift back against the direction of travel, coloured from 40% to fully toward
            // the edge colour.
            Emit(flame, at + Jitter(0.02f), -dir.normalized * 0.3f + Jitter(0.1f), 0.26f * scale, 0.28f, Color.Lerp(FireCore, FireEdge, 0.4f + 0.6f * UnityEngine.Random.value));
            if (UnityEngine.Random.value < 0.5f)
                Emit(spark, at, Jitter(0.6f) + Vector3.up * 0.3f, 0.12f * scale, 0.4f, FireCore);
            if (ball)
                Emit(glow, at, Vector3.zero, 0.5f, 0.12f, new Color(1, 0.6f, 0.2f, 0.8f));
        }
        /// Soft venom trail at a venomised unit (green-black, no sparks).
        public void ToxicTrail(Vector3 at, Vector3 dir)
        {
            if (!Due(30))
                return;
            // Smoke colour is a random green between the two poison shades, with alpha cut to 0.6.
            Emit(smoke, at + Jitter(0.02f), -dir.normalized * 0.15f + Jitter(0.06f), 0.11f, 0.3f, Color.Lerp(Poison, PoisonDark, UnityEngine.Random.value) * new Color(1, 1, 1, 0.6f));
            if (UnityEngine.Random.value < 0.35f)
                Emit(bubble, at, Jitter(0.15f) + Vector3.up * 0.2f, 0.07f, 0.5f, Poison);
        }
        /// Instantiate the library's named effect at `at`, scaled; returns whether
        /// the library served one.
        bool Spawn(string name, Vector3 at, float scale = 1)
        {
            GameObject prefab = library != null ? library.Get(name) : null;
            if (prefab == null)
                return false; // caller falls back
            GameObject go = Instantiate(prefab, spawnHold);
            // No camera shake or lights; particle systems scale with the hierarchy.
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Through reflection, any behaviour with a public field named cameraShake has that
                // object's public enabled field set false; behaviours without such fields are left
                // alone.
                object shake = b.GetType().GetField("cameraShake")?.GetValue(b);
                shake?.GetType().GetField("enabled")?.SetValue(shake, false);
            }
            foreach (Light light in go.GetComponentsInChildren<Light>(true))
                light.enabled = false;
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = p.main;
                // Hierarchy scaling makes the localScale set below shrink the particles as well as
                // the transforms.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            // Moving the clone out of the inactive holder under this object wakes it, only after
            // the edits above are done.
            go.transform.SetParent(transform, false);
            go.transform.SetPositionAndRotation(at, Quaternion.identity);
            // The effect's size is CartoonScale times the caller's scale, e.g. FireBlast at 0.8
            // gives 0.44.
            go.transform.localScale = Vector3.one * (CartoonScale * scale);
            // Each spawned effect is destroyed after 5 seconds.
            Destroy(go, 5);
            return true;
        }
        /// Blast: the library's FireBlast for a ball if it has one, else particles.
        public void FireBurst(Vector3 at, bool ball)
        {
            // Non-ball bursts, and ball bursts the library can't serve, use the particle version
            // below.
            if (ball && Spawn("FireBlast", at, 0.8f))
                return;
            float scale = ball ? 1.5f : 1;
            Emit(glow, at, Vector3.zero, 0.9f * scale, 0.25f, new Color(1, 0.55f, 0.15f, 0.9f));
            // A ball doubles the burst: 14 flames and 12 sparks against 7 and 6, at 1.5 times the
            // size.
            for (int i = 0; i < (ball ? 14 : 7); i++)
                Emit(flame, at + Jitter(0.08f), Jitter(0.7f) + Vector3.up * 0.6f, UnityEngine.Random.Range(0.18f, 0.3f) * scale, UnityEngine.Random.Range(0.3f, 0.5f), Color.Lerp(FireCore, FireEdge, UnityEngine.Random.value));
            for (int i = 0; i < (ball ? 12 : 6); i++)
                Emit(spark, at, Jitter(1.6f) + Vector3.up * 1.1f, 0.1f, UnityEngine.Random.Range(0.35f, 0.6f), FireCore);
        }
        /// Venom burst: a green-black cloud over the struck tile.
        public void ToxicBurst(Vector3 at)
        {
            for (int i = 0; i < 6; i++)
                Emit(smoke, at + Jitter(0.08f), Jitter(0.35f) + Vector3.up * 0.15f, UnityEngine.Random.Range(0.25f, 0.4f), UnityEngine.Random.Range(0.6f, 0.9f), Color.Lerp(Poison, PoisonDark, UnityEngine.Random.value) * new Color(1, 1, 1, 0.75f));
            for (int i = 0; i < 5; i++)
                Emit(bubble, at + Jitter(0.12f), Jitter(0.2f) + Vector3.up * 0.4f, UnityEngine.Random.Range(0.06f, 0.1f), UnityEngine.Random.Range(0.5f, 0.8f), Poison);
        }
        /// The "Poisoned" word above a venomised tile, at most every 1.5 seconds.
        public void PoisonedWord(Vector3 at)
        {
            if (Time.time < nextWord)
                return;
            // nextWord advances only when a spawn succeeded, so without the library the check
            // repeats each call but nothing is shown.
            if (Spawn("Poisoned", at + Vector3.up * 1.1f, 0.8f))
                nextWord = Time.time + 1.5f;
        }
        public void Afflicted(Vector3 at, bool poison, float dt)
        {
            // A chance of dt × 10 gives roughly ten particles per second, rising from 0.2 to 0.7
            // above the unit: bubbles for poison, flames otherwise.
            if (UnityEngine.Random.value > dt * 10)
                return;
            Vector3 p = at + new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f), UnityEngine.Random.Range(0.2f, 0.7f), UnityEngine.Random.Range(-0.15f, 0.15f));
            if (poison)
                Emit(bubble, p, Vector3.up * 0.35f + Jitter(0.05f), UnityEngine.Random.Range(0.05f, 0.09f), 0.7f, Poison);
            else
                Emit(flame, p, Vector3.up * 0.45f + Jitter(0.05f), UnityEngine.Random.Range(0.12f, 0.2f), 0.45f, Color.Lerp(FireCore, FireEdge, UnityEngine.Random.value));
        }
    }
}
