/*
 * Runs the look editor and a set of command-line screenshot runs. LookTargets builds one cached
 * list of hero classes, their portraits and soldier looks, and lookAt indexes into it. GoTo moves
 * to a target and clears the working design. Each cast then reloads the stored design into
 * `looking`, builds a dressed actor and rebuilds the panels. Every edit writes to `looking` and
 * calls LookChanged, which sets lookDirty and casts again; SaveLook hands a copy to LookStore. The
 * screenshot coroutines drive the same GoTo and Cast path, strip the panels with Bare, call Shoot
 * and quit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Ixtera.View {
	public sealed partial class GalleryView : MonoBehaviour {
		/// <summary>
		/// Checks for an exact, case-sensitive match anywhere in the argument array, which also
		/// holds the program path at index 0.
		/// </summary>
		static bool HasArg(string a) { return Array.IndexOf(Environment.GetCommandLineArgs(), a) >= 0; }

		/// <summary> Hides the look panels and puts the camera where the shot wants it. </summary>
		void Bare(Vector3 focus, float distance, float pitch) {
			// Must run after Cast, because the cast rebuilds the look panels and may move the rig;
			// Bare removes both effects again, closes the picker and leaves the rig's yaw as it
			// was.
			HideLookPanels(); rig.focus = focus; rig.distance = distance; rig.pitch = pitch;
		}

		/// <summary> Every hero portrait, front and side. "-only id,id" shoots only those; "-close" frames the head. </summary>
		IEnumerator HeroShots() {
			// Waits before the first shot, then turns off the table and the spin so each portrait
			// stays still at the yaw set below.
			yield return new WaitForSeconds(1.5f);
			lookTable = false; spin = false;
			string[] argv = Environment.GetCommandLineArgs();
			int onlyAt = Array.IndexOf(argv, "-only");
			// "-only" must be followed by another argument; if it is the last one, the list stays
			// null and every portrait is shot. Ids are matched as strings, so "-only 3,7" picks
			// portraits 3 and 7.
			List<string> only = onlyAt >= 0 && onlyAt + 1 < argv.Length ? new List<string>(argv[onlyAt + 1].Split(',')) : null;
			foreach (HeroKit.Portrait p in HeroKit.Portraits) if (only == null || only.Contains(p.Id.ToString())) {
				// If no target has this portrait, FindIndex gives -1 and GoTo wraps it to the last
				// target: with 30 targets, (-1 % 30 + 30) % 30 = 29.
				GoTo(LookTargets().FindIndex(delegate (LookTarget t) { return t.Portrait == p.Id; }));
				foreach ((float yaw, string side) in new (float, string)[] { (180f, "front"), (140f, "side") }) {
					// spinYaw is set before Cast so the new actor is built facing 180 (front) or
					// 140 (side).
					spinYaw = yaw; Cast(); Bare(new Vector3(0f, 0.48f, 0f), 2f, 6f);
					if (HasArg("-close")) {
						// Waits one frame so the head position is read from the doll after a frame
						// has run on it.
						yield return null;
						GameObject doll = actors.Count > 0 ? actors[0].Go : null;
						Transform head = null;
						if (doll != null) foreach (Transform t in doll.GetComponentsInChildren<Transform>(true))
							if (t.name == "head") { head = t; break; }
						// Frames just below the head bone when one named "head" exists, otherwise
						// a fixed height of 0.70.
						Bare(head != null ? head.position + Vector3.down * 0.02f : new Vector3(0f, 0.70f, 0f), 1.1f, 2f);
					}
					yield return new WaitForSeconds(0.6f);
					// Gives names such as "hero-3-side" or "hero-3-side-close"; the extra frame
					// lets the capture run before the next pose.
					Shoot("hero-" + p.Id + "-" + side + (HasArg("-close") ? "-close" : "")); yield return null;
				}
			}
			Debug.Log("[Ixtera] hero shots done");
			Application.Quit();
		}

		/// <summary> Every shield-bearing soldier look and the hero knight, one at a time, then the shield grip at each turn. </summary>
		IEnumerator ShieldShots() {
			yield return new WaitForSeconds(1.5f);
			lookTable = false; spin = false;
			foreach (string look in new[] { "Knight", "Guardian", "Hoplite", "Crusader", "Sentinel" }) {
				// The inner shot is stepped by hand with MoveNext, and each value it yields is
				// passed on, so its waits run inside this coroutine. A look name with no target
				// gives -1, which GoTo wraps to the last target.
				var ci = LookTargets().FindIndex(delegate (LookTarget t) { return t.Spec != null && t.Spec.Name == look; });
				IEnumerator<object> shot = ShootShield(ci, look.ToLowerInvariant());
				while (shot.MoveNext()) yield return shot.Current;
			}
			// Kind 0 with Portrait 0 also fits every soldier entry, but class entries come first
			// in LookTargets, so this finds the first hero class's own entry.
			int knight = LookTargets().FindIndex(delegate (LookTarget t) { return t.Kind == 0 && t.Portrait == 0; });
			IEnumerator<object> heroShot = ShootShield(knight, "hero");
			while (heroShot.MoveNext()) yield return heroShot.Current;
			// Grip turn check: same rider, same shield, turns on each axis, so "which way up" is visible.
			Vector3[] turns = { Vector3.zero, new Vector3(0f, 90f, 0f), new Vector3(0f, -90f, 0f), new Vector3(0f, 180f, 0f),
				new Vector3(90f, 0f, 0f), new Vector3(-90f, 0f, 0f), new Vector3(0f, 0f, 90f), new Vector3(0f, 0f, -90f) };
			for (int n = 0; n < turns.Length; n++) {
				// Each pass sets a trial grip on the round shield with one of the eight turns and
				// size 1, before the knight is rebuilt.
				WeaponGrips.Trying = new WeaponGrips.Grip { model = "Adventurer Props/shield_round_color", turn = turns[n], size = 1f };
				GoTo(knight);
				// Must come after GoTo, which clears `looking`; the second Cast on the next line
				// then dresses the knight with the shield in the left hand.
				looking.Left = "Adventurer Props/shield_round_color";
				spinYaw = 180f; Cast(); Bare(new Vector3(0f, 0.42f, 0f), 1.6f, 6f);
				yield return new WaitForSeconds(0.6f);
				Debug.Log("[Ixtera] shield test turn " + n + ": " + turns[n]);
				Shoot("shield-turn-" + n); yield return null;
			}
			// Clears the trial grip once all eight turns are shot.
			WeaponGrips.Trying = null;
			Debug.Log("[Ixtera] shield test done");
			Application.Quit();
		}

		/// <summary> Every Head group, one at a time on the Knight, for seeing what each looks like. </summary>
		IEnumerator HeadSheet() {
			yield return new WaitForSeconds(1.5f);
			lookTable = false; spin = false;
			int n = 0;
			// GoTo inside the loop reloads the knight's stored design each time, so every head is
			// shown on the same base look.
			foreach (OutfitLibrary.Group g in outfits.InSlot(OutfitSlot.Head)) {
				GoTo(LookTargets().FindIndex(delegate (LookTarget t) { return t.Kind == 0 && t.Portrait == 0; }));
				// Headwear and Face are set to "" (none) so only the head group being shown is
				// visible.
				looking[OutfitSlot.Head] = g.id; looking[OutfitSlot.Headwear] = ""; looking[OutfitSlot.Face] = "";
				spinYaw = 160f; LookChanged();
				Bare(new Vector3(0f, 1.05f, 0f), 1.1f, 4f);
				yield return new WaitForSeconds(0.5f);
				Debug.Log("[Ixtera] head sheet " + n + ": " + g.id);
				// Post-increment numbers the files "head-00", "head-01" and so on, in the order of
				// InSlot.
				Shoot("head-" + (n++).ToString("00")); yield return null;
			}
			Debug.Log("[Ixtera] head sheet done");
			Application.Quit();
		}

		/// <summary> The table of looks, a hero and a soldier in the editor, a resized look, and a part picker. </summary>
		IEnumerator LooksShots() {
			yield return new WaitForSeconds(1.5f);
			// lookTable is left as it stands, so the first shot shows the table only if the run
			// starts in table view.
			spin = false;
			Shoot("looks-table"); yield return null;
			// Turned off before GoTo so the cast builds the editor panels and not the table.
			lookTable = false;
			GoTo(LookTargets().FindIndex(delegate (LookTarget t) { return t.Kind == 0 && t.Portrait == 0; }));
			yield return new WaitForSeconds(1f);
			Shoot("looks-hero"); yield return null;
			// The first target with a Spec is the first soldier look, since all soldier entries
			// follow the heroes.
			GoTo(LookTargets().FindIndex(delegate (LookTarget t) { return t.Spec != null; }));
			yield return new WaitForSeconds(1f);
			Shoot("looks-soldier"); yield return null;
			// Sets height to 120% and head to 130% of normal, then recasts so the sizes show on
			// the soldier.
			looking.height = 1.2f; looking.head = 1.3f; LookChanged();
			yield return new WaitForSeconds(1f);
			Shoot("looks-sized"); yield return null;
			OpenPicker(nameof(OutfitSlot.Body));
			yield return new WaitForSeconds(3f);
			Shoot("looks-pick-body"); yield return null;
			ClosePicker();
			Debug.Log("[Ixtera] looks test done");
			Application.Quit();
		}

		/// <summary> Each hero class, then its portraits, then every soldier look. Built once. </summary>
		List<LookTarget> LookTargets() {
			// Built on first use and then kept, so lookAt and copyFrom stay valid indexes for the
			// rest of the run.
			if (lookTargets != null) return lookTargets;
			lookTargets = new List<LookTarget>();
			for (int k = 0; k < Heroes.All.Length; k++) {
				lookTargets.Add(new LookTarget { Id = LookDesign.ClassId(Heroes.All[k]), Label = HeroNames[k] + " (any " + HeroNames[k] + " without a portrait)", Kind = k });
				// Portrait classes are matched as k + 1, so a portrait with Class 1 is listed
				// under Heroes.All[0].
				foreach (HeroKit.Portrait p in HeroKit.Portraits)
					if (p.Class - 1 == k)
						lookTargets.Add(new LookTarget { Id = LookDesign.PortraitId(p.Id), Label = p.Name + " (" + HeroNames[k] + ")", Kind = k, Portrait = p.Id });
			}
			// Soldier entries leave Kind and Portrait at 0 and are told apart from heroes only by
			// a non-null Spec.
			foreach (SoldierLooks.LookSpec s in SoldierLooks.Looks)
				lookTargets.Add(new LookTarget { Id = LookDesign.SoldierId(s.Name), Label = "Soldiers: " + s.Name + (s.Mounted ? " (rider)" : ""), Spec = s });
			return lookTargets;
		}

		/// <summary>
		/// Assumes lookAt is in range; GoTo wraps every index it stores.
		/// </summary>
		LookTarget LookNow { get { return LookTargets()[lookAt]; } }

		void CastLooks() {
			LookTarget target = LookNow;
			// The stored design is loaded only when the target changes. Recasts from LookChanged
			// keep the working design, so unsaved edits survive a rebuild.
			if (looking == null || looking.id != target.Id) {
				LookDesign stored = LookStore.Get(target.Id);
				if (stored == null) stored = new LookDesign { id = target.Id };
				// The editor works on the copy returned by Copy, and lookBase goes back to -1 so
				// the character picker shows no choice.
				looking = stored.Copy();
				lookDirty = false;
				lookBase = -1;
			}
			Actor actor = MakeLookActor(target, looking);
			// A null actor, when its prefab or character is missing, is left out of the list and
			// the panels are still built.
			if (actor != null) actors.Add(actor);
			// Resets the camera only when switching between table and editor, and not while the
			// attachment view faces the camera. The table view moves the focus 0.95 to the left.
			if ((!lookAttach || !faceCam) && lookView != lookTable) {
				lookView = lookTable;
				rig.focus = lookTable ? new Vector3(-0.95f, 0.42f, 0f) : new Vector3(0f, 0.42f, 0f);
				rig.distance = 2.2f;
				rig.pitch = 12f;
				rig.yaw = 0f;
			}
			BuildLookPanels();
		}

		/// <summary> The hero or soldier being edited, dressed in the look as it stands. </summary>
		Actor MakeLookActor(LookTarget t, LookDesign design) {
			if (t.Spec == null) {
				// Returns null when no hero prefab exists for this class index.
				if (heroPrefabs == null || t.Kind >= heroPrefabs.Length) return null;
				Actor hero = new Actor { Def = Heroes.Get(Heroes.All[t.Kind]), Kind = t.Kind, Home = Vector3.zero, Outfit = true };
				hero.Go = Instantiate(heroPrefabs[t.Kind], transform);
				hero.Go.transform.localScale = Vector3.one * 0.325f;
				hero.Anim = hero.Go.GetComponent<Animator>();
				HeroOutfit heroWear = design.AsOutfit(Heroes.All[t.Kind]);
				// A chosen texture of 0 to 3 wins; -1 means the portrait's texture, or texture 0
				// for a class entry with no portrait.
				if (design.texture >= 0) heroWear.look = design.texture;
				else {
					HeroKit.Portrait portrait = t.Portrait == 0 ? null : HeroKit.GetPortrait(t.Portrait);
					heroWear.look = portrait != null ? portrait.Texture : 0;
				}
				Material[] skins = null;
				// heroSkins holds four materials per class: class 2 takes indexes 8 to 11 and
				// needs at least 12 entries, otherwise skins stays null.
				if (heroSkins != null && heroSkins.Length >= (t.Kind + 1) * 4) {
					skins = new Material[4];
					Array.Copy(heroSkins, t.Kind * 4, skins, 0, 4);
				}
				// The outfit is applied first, then the attachments, the tints and finally the
				// sizes.
				OutfitDresser.Apply(hero.Go, heroWear, outfits, catalog, skins);
				LookDresser.Attach(hero.Go, design, catalog);
				LookDresser.Tint(hero.Go, design, outfits);
				LookSizer.Put(hero.Go, design);
				return hero;
			}
			// Soldiers are matched to a library character by pack and name; with no character
			// library the result is null and no actor is made.
			CharacterLibrary.Character body = characters?.characters.Find(x => x.pack == t.Spec.Pack && x.name == t.Spec.Character);
			if (body == null) return null;
			Actor soldier = new Actor { Kind = 0, Home = Vector3.zero, LookSoldier = true, Character = body, Spec = t.Spec };
			soldier.Go = Instantiate(body.prefab, transform);
			soldier.Go.transform.localScale = Vector3.one * 0.325f * t.Spec.Size;
			Animator anim = soldier.Go.GetComponent<Animator>();
			// The Animator is turned off because UpdateLookSoldier samples clips onto SampleOn
			// directly.
			if (anim != null) anim.enabled = false;
			// The sample root is a child path; if it is not found, the soldier's own root is used.
			Transform root = string.IsNullOrEmpty(body.sampleRoot) ? soldier.Go.transform : soldier.Go.transform.Find(body.sampleRoot);
			soldier.SampleOn = (root != null ? root : soldier.Go.transform).gameObject;
			foreach (Renderer r in soldier.Go.GetComponentsInChildren<Renderer>(true))
				if (Array.IndexOf(t.Spec.Hide, r.gameObject.name) >= 0) r.enabled = false;
			SoldierLooks.Kit kit = KitOf(t.Spec.Name);
			HeroOutfit soldierWear = design.AsOutfit(0);
			// A design hand of null means "own", so the kit's weapon is used; "" means none and is
			// kept as it is.
			soldierWear.right = design.Right ?? (kit != null ? kit.Right : null) ?? "";
			soldierWear.left = design.Left ?? (kit != null ? kit.Left : null) ?? "";
			OutfitDresser.Apply(soldier.Go, soldierWear, outfits, catalog, null);
			// The hide list is applied again after dressing, so it covers the renderers the
			// dressed model ends up with.
			foreach (Renderer r in soldier.Go.GetComponentsInChildren<Renderer>(true))
				if (Array.IndexOf(t.Spec.Hide, r.gameObject.name) >= 0) r.enabled = false;
			LookDresser.Attach(soldier.Go, design, catalog);
			LookDresser.Tint(soldier.Go, design, outfits);
			LookSizer.Put(soldier.Go, design);
			return soldier;
		}

		/// <summary> The kit of the first pawn that wears this look, if any. </summary>
		static SoldierLooks.Kit KitOf(string look) {
			// Searches the pawns in table order and returns the first kit whose Look matches.
			foreach (PawnDef d in PawnTable.All) {
				SoldierLooks.Kit kit = SoldierLooks.For(d);
				if (kit != null && kit.Look == look) return kit;
			}
			return null;
		}

		AnimationClip ClipNamed(string name) {
			// Filled once. The medium clip is preferred over the large one, and the first clip
			// with a given name wins. With no library it stays empty and is not rebuilt later.
			if (clipByName == null) {
				clipByName = new Dictionary<string, AnimationClip>();
				if (characters != null)
					foreach (CharacterLibrary.Clip c in characters.clips) {
						AnimationClip clip = c.medium ?? c.large;
						if (clip != null && !clipByName.ContainsKey(clip.name)) clipByName[clip.name] = clip;
					}
			}
			AnimationClip found;
			return name != null && clipByName.TryGetValue(name, out found) ? found : null;
		}

		/// <summary> Plays the chosen pose (stand, attack or walk) on a soldier and turns it with the spin. </summary>
		void UpdateLookSoldier(Actor a) {
			// Turns at 25 degrees per second, scaled by speed, unless spin is off or the view is
			// paused.
			if (spin && !paused) spinYaw += Time.deltaTime * 25f * speed;
			SoldierLooks.LookSpec spec = a.Spec ?? LookNow.Spec;
			string clipName;
			// Pose 1 uses the spec's first attack, pose 2 its walk clip and any other value its
			// idle clip, with the "_A" clips as fallbacks.
			if (outfitPose == 1) clipName = spec != null && spec.Attacks != null && spec.Attacks.Length != 0 ? spec.Attacks[0] : "Idle_A";
			else if (outfitPose == 2) clipName = (spec != null ? spec.WalkClip : null) ?? "Walking_A";
			else clipName = (spec != null ? spec.IdleClip : null) ?? "Idle_A";
			AnimationClip clip = ClipNamed(clipName) ?? ClipNamed("Idle_A");
			// When SampleGripClip returns true for this character's rig, no clip is sampled this
			// frame.
			if (a.Character != null && SampleGripClip(a.SampleOn, a.Character.rig)) clip = null;
			// The sample time loops inside the clip's length, which is held at 0.05 or more so
			// Repeat never gets zero.
			if (clip != null) clip.SampleAnimation(a.SampleOn, Mathf.Repeat(now / HitCycleMs, Mathf.Max(0.05f, clip.length)));
			// Only yaw is applied, and the actor stays at its Home position.
			a.Go.transform.SetPositionAndRotation(a.Home, Quaternion.Euler(0f, spinYaw, 0f));
		}

		void HideLookPanels(bool keepPicker = false) {
			if (lookLeft != null) Destroy(lookLeft.gameObject);
			if (lookRight != null) Destroy(lookRight.gameObject);
			lookLeft = lookRight = null;
			// The table passes false so the picker closes there; the editor passes true so an open
			// picker stays across rebuilds.
			if (!keepPicker) ClosePicker();
		}

		/// <summary> Own weapon, none, then every weapon of the kind. </summary>
		List<string> LookWeapons(int kind) {
			// Index 0 (null) is the soldier's own weapon and index 1 ("") is none; the weapons of
			// the kind start at index 2.
			List<string> list = new List<string> { null, "" };
			list.AddRange(WeaponSort.Of(catalog, kind, true));
			return list;
		}

		void BuildLookPanels() {
			// Every rebuild tears down both panels first, so this can be called after any change.
			HideLookPanels(!lookTable);
			RectTransform root = (RectTransform)labels.parent;
			LookTarget target = LookNow;
			if (lookTable) { BuildLookTable(); return; }

			lookLeft = EdPanel(root, UiTheme.Paper, 22f, "Look parts").rectTransform;
			Ui.At(lookLeft, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(12f, -104f), new Vector2(800f, 0f));
			Ui.VStack(lookLeft, 3f, 12, TextAnchor.UpperLeft);
			Ui.FitContent(lookLeft, false, true);
			EditTools(lookLeft);
			// The step buttons move by 1 and 10 targets, and GoTo wraps past either end.
			LookRow(lookLeft, "Look of", target.Label + (lookDirty ? " *" : ""),
				() => GoTo(lookAt + 1), () => GoTo(lookAt - 1), () => GoTo(lookAt + 10), () => GoTo(lookAt - 10));

			// Uses the same filter as WearAll, so lookBase points at the same character in both.
			List<CharacterLibrary.Character> bases = characters != null
				? characters.characters.FindAll(c => outfits != null && outfits.groups.Exists(g => g.character == c.name && g.pack == c.pack))
				: new List<CharacterLibrary.Character>();
			// From lookBase -1, ">" gives 0 and "<" gives -2, which WearAll wraps to the
			// second-to-last character.
			LookRow(lookLeft, PickWearAll, lookBase >= 0 && lookBase < bases.Count ? bases[lookBase].name.Replace('_', ' ') : "(pick a character)",
				() => WearAll(lookBase + 1), () => WearAll(lookBase - 1), null, null, () => OpenPicker(PickWearAll));

			// Only heroes get this row. Texture cycles -1, 0, 1, 2, 3 and back to -1, shown as
			// "Look 1 of 4" to "Look 4 of 4".
			if (target.Spec == null)
				LookRow(lookLeft, "Colours", looking.texture < 0 ? (target.Portrait != 0 ? "The portrait's" : "Own") : "Look " + (looking.texture + 1) + " of 4",
					() => { looking.texture = looking.texture >= 3 ? -1 : looking.texture + 1; LookChanged(); },
					() => { looking.texture = looking.texture < 0 ? 3 : looking.texture - 1; LookChanged(); });

			// A skinned look uses the index of its matching colour, at least 1, so a colour with
			// no match shows as entry 1; an unskinned look shows entry 0.
			int sk = looking.Skinned ? Mathf.Max(1, Array.FindIndex(SkinPaint.Colours, c => Approximately(c.Item2, looking.skin))) : 0;
			RectTransform skinRow = LookRow(lookLeft, "Skin", SkinPaint.Colours[sk].Name,
				() => { looking.skin = SkinPaint.Colours[(sk + 1) % SkinPaint.Colours.Length].Colour; LookChanged(); },
				() => { looking.skin = SkinPaint.Colours[(sk + SkinPaint.Colours.Length - 1) % SkinPaint.Colours.Length].Colour; LookChanged(); });
			Ui.Size(Ui.Rect(skinRow, "Gap"), 84f, RowH, -1f);
			if (looking.Skinned) Ui.Size(EdPanel(skinRow, looking.skin, 8f, "Swatch").rectTransform, 44f, 44f, -1f);

			foreach (OutfitSlot s in Enum.GetValues(typeof(OutfitSlot))) {
				List<string> choices = Choices(s);
				// A part id not in the list counts as index 0 (own), so ">" moves to the next
				// choice after it.
				int at = Mathf.Max(0, choices.IndexOf(looking[s]));
				RectTransform row = LookRow(lookLeft, s.ToString(), PartName(looking[s]),
					() => { looking[s] = choices[(at + 1) % choices.Count]; LookChanged(); },
					() => { looking[s] = choices[(at + choices.Count - 1) % choices.Count]; LookChanged(); },
					null, null, () => OpenPicker(s.ToString()));
				Color tint = looking.Tint(s);
				// With no matching tint, ti is -1 and the Tint button moves to Tints[0].
				int ti = Array.FindIndex(Tints, c => Approximately(c, tint));
				Ed.Button(row, "Tint", ButtonStyle.Secondary, () => { looking.SetTint(s, Tints[(ti + 1) % Tints.Length]); LookChanged(); }, RowH, 84f);
				Ui.Size(EdPanel(row, tint, 8f, "Swatch").rectTransform, 44f, 44f, -1f);
			}

			// The attachment view takes the place of the right-hand panel and returns before it is
			// built.
			if (lookAttach) {
				FaceCam(true);
				BuildAttachPanel(root);
				ShowPicker();
				return;
			}
			FaceCam(false);

			lookRight = EdPanel(root, UiTheme.Paper, 22f, "Look sizes").rectTransform;
			Ui.At(lookRight, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-12f, -104f), new Vector2(740f, 0f));
			Ui.VStack(lookRight, 3f, 12, TextAnchor.UpperLeft);
			Ui.FitContent(lookRight, false, true);
			foreach (bool right in new[] { true, false }) {
				// Hand 0 is right and hand 1 is left; handKind remembers the weapon kind for each
				// hand across rebuilds.
				int h = right ? 0 : 1;
				string cur = right ? looking.Right : looking.Left;
				// Finds the kind by the first kind whose words appear in the weapon's name; an
				// empty hand keeps the last kind.
				if (!string.IsNullOrEmpty(cur))
					handKind[h] = Array.FindIndex(WeaponSort.Kinds, k => Array.Exists(k.words, w => cur.Contains(w)));
				List<string> weapons = LookWeapons(handKind[h]);
				int at = Mathf.Max(0, weapons.IndexOf(cur));
				Action<string> hold = v => { if (right) looking.Right = v; else looking.Left = v; LookChanged(); };
				// The count leaves out the own and none entries: with 7 entries and the first
				// weapon worn (at 2), it shows "1/5".
				LookRow(lookRight, right ? PickRight : PickLeft,
					WeaponSort.Name(cur) + (string.IsNullOrEmpty(cur) ? "" : " <size=15>" + (at - 1) + "/" + (weapons.Count - 2) + "</size>"),
					() => hold(weapons[(at + 1) % weapons.Count]),
					() => hold(weapons[(at + weapons.Count - 1) % weapons.Count]),
					() => {
						// The far buttons change the weapon kind and put the first weapon of the
						// new kind in the hand, or none if that kind has no weapons.
						handKind[h] = (handKind[h] + 1) % WeaponSort.Kinds.Length;
						List<string> kind = LookWeapons(handKind[h]);
						hold(kind.Count > 2 ? kind[2] : "");
					},
					() => {
						handKind[h] = (handKind[h] + WeaponSort.Kinds.Length - 1) % WeaponSort.Kinds.Length;
						List<string> kind = LookWeapons(handKind[h]);
						hold(kind.Count > 2 ? kind[2] : "");
					},
					() => OpenPicker(right ? PickRight : PickLeft));
				SizeRow(right ? "Right size" : "Left size",
					() => right ? looking.rightSize : looking.leftSize,
					v => { if (right) looking.rightSize = v; else looking.leftSize = v; });
			}
			SizeRow("Height", () => looking.height, v => looking.height = v);
			SizeRow("Width", () => looking.width, v => looking.width = v);
			SizeRow("Head", () => looking.head, v => looking.head = v);
			SizeRow("Headwear", () => looking.headwear, v => looking.headwear = v);
			SizeRow("Body", () => looking.body, v => looking.body = v);
			SizeRow("Arms", () => looking.arms, v => looking.arms = v);
			SizeRow("Hands", () => looking.hands, v => looking.hands = v);
			SizeRow("Legs", () => looking.legs, v => looking.legs = v);
			SizeRow("Feet", () => looking.feet, v => looking.feet = v);

			// A pending note, such as "Saved." or an unsaved-change warning, shows in place of the
			// default text.
			string note = lookNote ?? (target.Spec != null
				? "Soldiers show a saved look after the next Set Up (the crowd is baked again)."
				: "Heroes wear a saved look at once, in battle and on their cards.");
			Ui.Size(EdLabel(lookRight, note + "\nTap a blue name for pictures. Faces are painted on: take another Head.", 19f, UiTheme.InkSoft, TextAnchor.MiddleLeft, false, false), -1f, 66f, -1f);

			RectTransform buttons = Ui.Rect(lookRight, "Buttons");
			Ui.HStack(buttons, 6f, 0, TextAnchor.MiddleLeft);
			Ui.Size(buttons, -1f, 64f, -1f);
			EdButton(buttons, "Save", null, ButtonStyle.Gold, () => SaveLook(), 64f);
			// Revert clears the working design so the cast reloads the stored one. Default starts
			// a fresh design with this id and marks it changed.
			EdButton(buttons, "Revert", null, ButtonStyle.Secondary, () => { looking = null; lookDirty = false; lookNote = null; Cast(); }, 64f);
			EdButton(buttons, "Default", null, ButtonStyle.Secondary, () => { looking = new LookDesign { id = LookNow.Id }; LookChanged(); }, 64f);
			// Pose and spin are read each frame in UpdateLookSoldier, so these buttons only
			// rebuild the panels for their labels.
			EdButton(buttons, Pose(), null, ButtonStyle.Secondary, () => { outfitPose = (outfitPose + 1) % 3; BuildLookPanels(); }, 64f);
			EdButton(buttons, spin ? "Spin" : "Still", null, ButtonStyle.Secondary, () => { spin = !spin; BuildLookPanels(); }, 64f);

			int worn = looking.attachments?.Count ?? 0;
			Ed.Button(lookRight, worn > 0 ? "Attachments: hair, beards, crowns (" + worn + " worn)" : "Attachments: hair, beards, crowns",
				ButtonStyle.Primary, () => { lookAttach = true; BuildLookPanels(); }, 60f, -1f);
			ShowPicker();
		}

		void SaveLook() {
			// Stores Copy() of the working design, so the editor keeps editing its own instance.
			LookStore.Save(looking.Copy());
			lookDirty = false;
			// The note lasts until the next edit, when LookChanged clears any note that starts
			// with "Saved".
			lookNote = "Saved.";
			BuildLookPanels();
		}

		/// <summary> The pose button's name: the soldier and hero stand, attack or walk. </summary>
		string Pose() { return outfitPose == 1 ? "Attacking" : outfitPose == 2 ? "Walking" : "Standing"; }

		/// <summary>
		/// Does the same as the pose button: cycles 0, 1, 2 and rebuilds the panels.
		/// </summary>
		void NextPose() { outfitPose = (outfitPose + 1) % 3; BuildLookPanels(); }

		/// <summary> Own part first, then none where the slot may be bare, then every group the library has for the slot. </summary>
		List<string> Choices(OutfitSlot s) {
			List<string> list = new List<string> { null };
			// "" (none) is offered only for slots the library does not mark as required.
			if (!OutfitLibrary.Required(s)) list.Add("");
			if (outfits != null) foreach (OutfitLibrary.Group g in outfits.InSlot(s)) list.Add(g.id);
			return list;
		}

		/// <summary> Back to the table of looks, and another look's saved design to copy into this one. </summary>
		void EditTools(RectTransform panel) {
			Ed.Button(panel, "< All looks", ButtonStyle.Secondary, () => { lookTable = true; Cast(); }, RowH, 220f);
			List<LookTarget> targets = LookTargets();
			// From copyFrom -1, ">" gives 0 and "<" gives Count - 2.
			RectTransform row = LookRow(panel, "Copy from", copyFrom >= 0 ? targets[copyFrom].Label : "(another look)",
				() => { copyFrom = (copyFrom + 1) % targets.Count; BuildLookPanels(); },
				() => { copyFrom = (copyFrom + targets.Count - 1) % targets.Count; BuildLookPanels(); });
			Ed.Button(row, "Copy", ButtonStyle.Primary, () => {
				LookDesign other = copyFrom >= 0 ? LookStore.Get(targets[copyFrom].Id) : null;
				if (other == null) { lookNote = "That look was never saved: there is nothing to copy."; BuildLookPanels(); return; }
				LookDesign copy = other.Copy();
				// Keeps this look's id on the copy, so a later save goes under this look and not
				// the one copied from.
				copy.id = looking.id;
				looking = copy;
				LookChanged();
			}, RowH, 110f);
		}

		/// <summary> Every look target in a table (saved, name, sizes, hands, attachments); a row opens that look. </summary>
		void BuildLookTable() {
			RectTransform root = (RectTransform)labels.parent;
			lookLeft = EdPanel(root, UiTheme.Paper, 22f, "Looks").rectTransform;
			// Anchored to the left edge and stretched top to bottom, 12 from the bottom and 104
			// below the top.
			lookLeft.anchorMin = new Vector2(0f, 0f); lookLeft.anchorMax = new Vector2(0f, 1f); lookLeft.pivot = new Vector2(0f, 1f);
			lookLeft.offsetMin = new Vector2(12f, 12f); lookLeft.offsetMax = new Vector2(1290f, -104f);
			Ui.VStack(lookLeft, 6f, 12, TextAnchor.UpperLeft);
			RectTransform tabs = Ui.Rect(lookLeft, "Filters");
			Ui.HStack(tabs, 6f, 0, TextAnchor.MiddleLeft);
			Ui.Size(tabs, -1f, RowH, -1f);
			foreach (LookFilter f in Enum.GetValues(typeof(LookFilter))) {
				// The copy gives each tab's click handler its own filter value.
				LookFilter on = f;
				Ed.Tab(tabs, f.ToString(), f == lookFilter, () => { lookFilter = on; BuildLookPanels(); }, RowH, 180f);
			}
			RectTransform Row(RectTransform into, string[] cells, Color ink, Action open) {
				RectTransform line = Ui.Rect(into, "Row");
				Ui.HStack(line, 4f, 0, TextAnchor.MiddleLeft);
				Ui.Size(line, -1f, RowH, -1f);
				// Each cell takes its width from Cols by column position, so cells and Cols must
				// line up.
				for (int c = 0; c < cells.Length; c++) Ui.Size(Ed.Label(line, cells[c], 20f, ink, TextAlignmentOptions.MidlineLeft, c == 1), Cols[c], RowH, -1f);
				if (open != null) {
					UiButton press = line.gameObject.AddComponent<UiButton>();
					// A clear Image is added as the click target, so the whole row responds to a
					// tap.
					press.Background = line.gameObject.AddComponent<Image>();
					press.Background.color = new Color(1f, 1f, 1f, 0f);
					press.OnClick = open;
				}
				return line;
			}
			Row(lookLeft, new[] { "", "Look of", "Height", "Head", "Right hand", "Left hand", "Attachments" }, Ed.Soft, null);
			RectTransform area = Ui.Rect(lookLeft, "Area");
			area.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
			RectTransform list = Ed.Scroll(area, 2f);
			List<LookTarget> targets = LookTargets();
			for (int i = 0; i < targets.Count; i++) {
				LookTarget t = targets[i];
				// Heroes hides entries that have a Spec and Soldiers hides those without one; any
				// other filter shows every entry.
				if (lookFilter == LookFilter.Heroes && t.Spec != null || lookFilter == LookFilter.Soldiers && t.Spec == null) continue;
				LookDesign d = LookStore.Get(t.Id);
				// The for loop's variable is shared by every closure, so the index is copied per
				// row for the click handler.
				int at = i;
				RectTransform line = Row(list, new[] { "", t.Label,
					d != null ? Mathf.RoundToInt(d.height * 100f) + "%" : "", d != null ? Mathf.RoundToInt(d.head * 100f) + "%" : "",
					d != null ? WeaponSort.Name(d.Right) : "", d != null ? WeaponSort.Name(d.Left) : "",
					d != null && d.attachments != null && d.attachments.Count > 0 ? d.attachments.Count + " worn" : "" },
					i == lookAt ? Ed.Accent : Ed.Ink, () => { lookTable = false; GoTo(at); });
				// A dot in the first column marks a look that has been saved.
				if (d != null) Ed.Dot(line.GetChild(0), Ed.Good, 16f);
			}
		}

		static bool Approximately(Color a, Color b) {
			// Compares only red, green and blue within 0.01, so alpha is ignored.
			return Mathf.Abs(a.r - b.r) < 0.01f && Mathf.Abs(a.g - b.g) < 0.01f && Mathf.Abs(a.b - b.b) < 0.01f;
		}

		string PartName(string choice) {
			if (choice == null) return "Own";
			if (choice == "") return "None";
			OutfitLibrary.Group g = outfits?.Get(choice);
			// An id the library does not know shows as "?".
			return g == null ? "?" : g.Label + " <size=15>(" + g.pack + ")</size>";
		}

		void GoTo(int i) {
			List<LookTarget> targets = LookTargets();
			// The warning is set before the working design is thrown away; the cast below then
			// clears lookDirty.
			if (lookDirty) lookNote = "The last look was not saved.";
			// Wraps any integer into range: with 30 targets, -1 gives 29 and 32 gives 2.
			lookAt = (i % targets.Count + targets.Count) % targets.Count;
			looking = null;
			ClosePicker();
			Cast();
		}

		/// <summary> Puts on every part a character's own outfit has, slot by slot. </summary>
		void WearAll(int i) {
			List<CharacterLibrary.Character> bases = characters?.characters.FindAll(
				c => outfits != null && outfits.groups.Exists(g => g.character == c.name && g.pack == c.pack));
			// Does nothing, not even moving lookBase, when no character has outfit groups.
			if (bases == null || bases.Count == 0 || outfits == null) return;
			lookBase = (i % bases.Count + bases.Count) % bases.Count;
			CharacterLibrary.Character b = bases[lookBase];
			foreach (OutfitSlot s in Enum.GetValues(typeof(OutfitSlot))) {
				// Group ids are built as pack/name/slot. A slot with no group goes back to own if
				// the slot is required, otherwise to none.
				OutfitLibrary.Group group = outfits.Get(b.pack + "/" + b.name + "/" + s);
				looking[s] = group != null ? group.id : OutfitLibrary.Required(s) ? null : "";
			}
			LookChanged();
		}

		void LookChanged() {
			lookDirty = true;
			// Only a "Saved" note is cleared, so a warning about an unsaved look stays shown.
			if (lookNote != null && lookNote.StartsWith("Saved")) lookNote = null;
			Cast();
		}

		void SizeRow(string label, Func<float> get, Action<float> set) {
			// Steps of 5% and 25% with a floor of 5% and no upper limit: 0.08 minus 0.05 stays at
			// 0.05.
			LookRow(lookRight, label, Mathf.RoundToInt(get() * 100f) + "%",
				() => { set(get() + 0.05f); LookChanged(); },
				() => { set(Mathf.Max(0.05f, get() - 0.05f)); LookChanged(); },
				() => { set(get() + 0.25f); LookChanged(); },
				() => { set(Mathf.Max(0.05f, get() - 0.25f)); LookChanged(); });
		}

		/// <summary> One editor row: label, the back and forward steps, and the value, a button when it can be picked. </summary>
		RectTransform LookRow(RectTransform panel, string label, string value, Action next, Action prev, Action far = null, Action farBack = null, Action pick = null) {
			RectTransform row = Ui.Rect(panel, label);
			Ui.HStack(row, 4f, 0, TextAnchor.MiddleLeft);
			Ui.Size(row, -1f, RowH, -1f);
			Ui.Size(Ed.Label(row, label, 22f, Ed.Soft, TextAlignmentOptions.MidlineLeft, false), 150f, RowH, -1f);
			// Lays out the row as label, "<<", "<", value, ">", ">>", with the far buttons only
			// when given. The value is 40 narrower when they are present.
			if (farBack != null) Ed.Button(row, "<<", ButtonStyle.Secondary, farBack, RowH, 62f);
			Ed.Button(row, "<", ButtonStyle.Secondary, prev, RowH, 56f);
			float width = farBack != null ? 250f : 290f;
			Transform holder = row;
			// A pickable value sits in a clickable box. The text ignores the layout and fills the
			// box with a 4 inset, so it auto-sizes between 14 and 22.
			if (pick != null) {
				Image box = Ed.Panel(row, Ed.PaperDeep, "Pick", true);
				Ui.Size(box, width, RowH, -1f);
				UiButton button = box.gameObject.AddComponent<UiButton>();
				button.Background = box;
				button.OnClick = pick;
				holder = box.rectTransform;
			}
			TextMeshProUGUI text = Ed.Label(holder, value, 22f, pick != null ? Ed.Accent : Ed.Ink, TextAlignmentOptions.Center, true);
			text.enableAutoSizing = true;
			text.fontSizeMin = 14f;
			text.fontSizeMax = 22f;
			if (pick != null) {
				text.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
				Ui.Fill(text.rectTransform, 4f);
			} else Ui.Size(text, width, RowH, -1f);
			Ed.Button(row, ">", ButtonStyle.Secondary, next, RowH, 56f);
			if (far != null) Ed.Button(row, ">>", ButtonStyle.Secondary, far, RowH, 62f);
			return row;
		}
	}
}
