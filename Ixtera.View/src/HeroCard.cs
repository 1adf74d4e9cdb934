/*
 * Shows one army's hero as a pop-up page and lets the owner change the hero's portrait, Expertise
 * and job. Open instantly closes any card already showing, adds this component to a new canvas,
 * builds the page and records it as Current. Build lays down a dimmed backdrop and a scaled card,
 * then fills the card from the loadout: header, hero stage with XP bar and gear, stat tiles,
 * skills and Expertise. The Escape key, the backdrop and the close button all end in Close. Change
 * opens the chooser, whose local Form rebuilds itself on every pick; Lead sends a hero command and
 * reopens the card shortly after.
 */
using System;
using System.Collections.Generic;
using Ixtera.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Ixtera.View {
  /// <summary>
  /// The hero's page, as the design has it: name and class over the decorated boxes, a stage
  /// holding the hero, weapon, armour and trinket in three boxes, stat tiles, an active and two
  /// passive skill boxes with their skill frames, and the Expertise boxes with a Change button.
  /// </summary>
  public sealed class HeroCard : MonoBehaviour {
    /// <summary>
    /// The one card on screen, or null. Close clears it before the fade starts, so a card that is
    /// fading out ignores Escape and a second Close does nothing.
    /// </summary>
    public static HeroCard Current { get; private set; }
    /// <summary>
    /// Indexed by the hero's position in Heroes.All and clamped to 0..3, so a hero missing from
    /// that list (index -1) shows the first entry; WeaponIcons is read the same way.
    /// </summary>
    static readonly string[] Roles = { "Tank · Leader", "Bruiser", "Ranged damage", "Control · Support" };
    static readonly string[] WeaponIcons = { "FA_WP_Main_Sword_001_Silver", "FA_WP_Main_Axe_001_WoodGray", "FA_WP_Main_Bow_001_WoodGreen", "FA_WP_Main_Staff_001_Wood" };
    /// <summary>
    /// Design size of the card; every position below is a top-left offset inside this box, and
    /// Build scales the whole box down to fit the screen.
    /// </summary>
    const float W = 1640f, H = 960f;
    RectTransform card, dim;
    /// <summary>
    /// Invoked only by an animated Close, so the instant close done by Open replacing a card does
    /// not fire the old callback.
    /// </summary>
    Action closed;
    /// <summary>
    /// The chooser pop-up over the card, or null; Chooser destroys any earlier one so repeated
    /// presses do not stack.
    /// </summary>
    RectTransform chooser;

    public static HeroCard Open(WorldArmy army, Action closed = null) {
      // A null army or hero returns null and leaves any open card as it is.
      if (army?.Hero == null) return null;
      Close(true);
      HeroCard c = Ui.Canvas("Hero card", 45).gameObject.AddComponent<HeroCard>();
      // Current is set only after Build, so anything Build calls still sees the previous value.
      c.closed = closed; c.Build(army); Current = c; return c;
    }

    public static void Close(bool instant = false) {
      HeroCard hc = Current; if (hc == null) return;
      Current = null;
      if (instant) { Destroy(hc.gameObject); return; }
      Tween.Fade(hc.dim, 0f, 0.18f);
      // The callback checks hc again in case the object is destroyed before the pop-out ends;
      // Unity reports destroyed objects as null.
      Tween.PopOut(hc.card, () => { if (hc != null) Destroy(hc.gameObject); }, 0.16f);
      // Fires at once, not when the animation finishes.
      hc.closed?.Invoke();
    }

    void Update() { if (Current == this && Keys.Down(KeyCode.Escape)) Close(); }

    void Build(WorldArmy army) {
      HeroLoadout l = army.Hero;
      int kind = Array.IndexOf(Heroes.All, l.HeroId);
      HeroState state = new HeroState(l, Heroes.Get(l.HeroId));
      PawnDef def = state.BuildDef();
      RectTransform page = (RectTransform)transform;
      // The backdrop fills the page and takes raycasts, so presses outside the card go nowhere
      // except to TapToClose. It is created before Fit, so the card draws above it.
      dim = Gui.Block(page, new Color(0.05f, 0.04f, 0.03f, 0.6f), "Dim").rectTransform; Ui.Fill(dim);
      dim.GetComponent<Image>().raycastTarget = true;
      dim.gameObject.AddComponent<TapToClose>();
      Tween.Fade(dim, 1f, 0.25f);
      RectTransform fit = Ui.At(Ui.Rect(page, "Fit"), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(W, H));
      // Never scales up; height is measured against a fixed 1080. Example: canvas width 1600 gives
      // (1600-32)/1640 ≈ 0.956, height gives 1048/960 ≈ 1.09, so the scale is 0.956.
      float sc = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / W, (1080f - 32f) / H);
      fit.localScale = new Vector3(sc, sc, 1f);
      card = Gui.Spawn("Popup_Box_02_DecoLine_Basic", fit); Ui.Fill(card);
      // An invisible Image still receives raycasts, so presses on the card hit it rather than the
      // backdrop behind it and do not close the card.
      card.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0f);
      Tween.PopIn(card, 0.38f, 0f, 0.82f);

      Header(l, kind, def);
      LeftColumn(army, l, kind, state);
      Stats(def);
      Skills(l, state);
      Expertise(army, l);
    }

    void Header(HeroLoadout l, int kind, PawnDef def) {
      RectTransform role = Gui.TopLeft(Gui.Spawn("Label_Tapered_01_Yellow", card), 650, 30, 340, 62);
      // Invariant upper-casing keeps the label the same in every culture.
      Gui.SetText(role, Roles[Mathf.Clamp(kind, 0, 3)].ToUpperInvariant());
      Tween.Bounce(role, 0.4f, 0.12f);
      Gui.TopLeft(Gui.Text(card, def.Name, 68, GuiPro.Ink, TextAlignmentOptions.Center).rectTransform, 0, 92, W, 80);
      Gui.OnlyStates(Gui.TopLeft(Gui.Spawn("Title_LineDeco_02_s", card), 343, 160, 954, 40), "LineDeco");

      Gui.Pressable(Gui.TopLeft(Gui.Spawn("Button_Close_Circle_01", card), 1504, 26, 103, 105), () => Close());
    }

    void LeftColumn(WorldArmy army, HeroLoadout l, int kind, HeroState state) {
      RectTransform stage = Gui.TopLeft(Ui.Panel(card, GuiPro.SandDark, 30, "Stage").rectTransform, 52, 200, 560, 400);
      RawImage view = Ui.Rect(stage, "Hero").gameObject.AddComponent<RawImage>();
      Ui.Fill(view.rectTransform, 8);
      StoryAssets assets = StoryAssets.Load();
      // A prefab is used only when kind is a valid index into heroPrefabs; otherwise the empty
      // RawImage is disabled rather than shown blank.
      GameObject hero = assets != null && assets.heroPrefabs != null && kind >= 0 && kind < assets.heroPrefabs.Length ? assets.heroPrefabs[kind] : null;
      if (hero != null) HeroStage.Make(view, hero, kind, GuiPro.SandDark);
      else view.enabled = false;

      int level = state.Level;
      TextMeshProUGUI levelText = Gui.Text(card, $"Lv.{level}", 60, GuiPro.InkWarm, TextAlignmentOptions.Center);
      Gui.TopLeft(levelText.rectTransform, 52, 604, 560, 70);
      RectTransform barFrame = Gui.TopLeft(Gui.Spawn("Slider_01_Yellow", card), 82, 680, 500, 49);
      Slider xp = barFrame.GetComponent<Slider>();
      TextMeshProUGUI xpText = barFrame.GetComponentInChildren<TextMeshProUGUI>(true);
      float fill; string xpCaption;
      // At MaxLevel the bar is full and reads MASTERY, and LevelXp[level + 1] is never read.
      if (level >= HeroKit.MaxLevel) { fill = 1f; xpCaption = "MASTERY"; }
      else {
        int floor = HeroKit.LevelXp[level], next = HeroKit.LevelXp[level + 1];
        // Progress within the current level. Example: floor 100, next 250, Xp 175 gives 75/150 =
        // 0.5 and the caption "75 / 150 XP". Max(1, …) avoids dividing by zero when two thresholds
        // are equal.
        fill = Mathf.Clamp01((float)(l.Xp - floor) / Mathf.Max(1, next - floor));
        xpCaption = $"{l.Xp - floor:N0} / {next - floor:N0} XP";
      }
      if (xp != null) {
        // The bar is read-only and normalised to 0..1, and it starts empty so Tween.Fill animates
        // up to the fill; its callback punches the level label.
        xp.interactable = false; xp.minValue = 0f; xp.maxValue = 1f; xp.value = 0f;
        Tween.Fill(xp, fill, 0.9f, 0.35f, () => Tween.Punch(levelText.rectTransform, 0.22f, 0.45f, 0f));
      }
      if (xpText != null) xpText.text = xpCaption;

      (string icon, string name)[] kit = {
        (WeaponIcons[Mathf.Clamp(kind, 0, 3)], NameOf(HeroKit.Weapons, l.Weapon)),
        (ArmourIcon(l.Armour), NameOf(HeroKit.Armours, l.Armour)),
        (TrinketIcon(l.Trinket), l.Trinket == HeroKit.NoTrinket ? "No trinket" : NameOf(HeroKit.Trinkets, l.Trinket)),
      };
      // One frame colour per slot, in the order weapon, armour, trinket.
      string[] frames = { "ItemFrame_01_Normal_Yellow", "ItemFrame_01_Normal_Blue", "ItemFrame_01_Normal_Plum" };
      // A third of the 560-wide stage, ≈186.7. Each 120-wide box is centred in its slot, about
      // 33.3 in from the slot's edge.
      float slot = 560 / 3f;
      for (int i = 0; i < 3; i++) {
        float x = 52 + i * slot;
        // Only TrinketIcon can return null (for any id it does not list); that slot then gets a
        // grey frame and no picture, but it keeps its label.
        bool empty = kit[i].icon == null;
        RectTransform box = Gui.TopLeft(Gui.Spawn(empty ? "ItemFrame_01_Normal_Gray" : frames[i], card), x + (slot - 120) / 2f, 756, 120, 120);
        if (!empty) {
          RectTransform glyph = Ui.At(Gui.Picture(box, kit[i].icon, 92).rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(92, 92));
        }
        // Boxes and labels are staggered by 0.08 s per slot.
        Tween.Bounce(box, 0.45f, 0.45f + i * 0.08f);
        TextMeshProUGUI label = Gui.Text(card, kit[i].name, 26, GuiPro.InkSoft, TextAlignmentOptions.Center);
        Gui.TopLeft(label.rectTransform, x, 880, slot, 34);
        Tween.Fade(label, 1f, 0.3f, 0.55f + i * 0.08f);
      }
    }

    void Stats(PawnDef def) {
      // Four tiles share the right column with three 18-wide gaps: (1640-664-52-54)/4 = 217.5. The
      // last tile ends at 1588, which is W-52.
      float w = (W - 664 - 52 - 3 * 18) / 4f;
      (string icon, string name, int value, Func<int, string> text)[] t = {
        ("Stat_Attack_01", "Attack", def.Attack, v => v.ToString("N0")),
        ("Economy_Heart_Red", "HP", def.Hp, v => v.ToString("N0")),
        ("Stat_MoveSpeed_01", "Speed", def.Velocity, v => v.ToString("N0")),
        ("UI_ETC_Target_01", "Range", def.Range, v => v == 1 ? "Melee" : v + " tiles"),
      };
      for (int i = 0; i < 4; i++) {
        RectTransform tile = Gui.TopLeft(Gui.Spawn("BasicFrame_Rectangle_04_Border_Ivory", card), 664 + i * (w + 18), 200, w, 160);
        Gui.TopLeft(Gui.Picture(tile, t[i].icon, 80).rectTransform, w / 2 - 40, 12, 80, 80);
        Gui.TopLeft(Gui.Text(tile, t[i].name, 26, GuiPro.InkFaint, TextAlignmentOptions.Center).rectTransform, 0, 90, w, 30);
        // Starts at "0" and CountUp runs it to the value through that stat's formatter, with a
        // 0.06 s stagger per tile.
        TextMeshProUGUI n = Gui.Text(tile, "0", 38, GuiPro.InkSoft, TextAlignmentOptions.Center, true);
        Gui.TopLeft(n.rectTransform, 0, 116, w, 42);
        Tween.SlideIn(tile, new Vector2(0, -40), 0.4f, 0.12f + i * 0.06f);
        Tween.CountUp(n, t[i].value, t[i].text, 0.8f, 0.2f + i * 0.06f);
      }
    }

    void Skills(HeroLoadout l, HeroState state) {
      // 64+600 = 664 lines the skills up with the stat tiles.
      Gui.TopLeft(Gui.Text(card, "Skills", 40, GuiPro.InkWarm, TextAlignmentOptions.Left).rectTransform, 64 + 600, 376, 400, 48);
      HeroKit.Skill active = HeroKit.GetSkill(l.Active);
      RectTransform box = Gui.TopLeft(Gui.Block(card, GuiPro.Cream, "Active").rectTransform, 64 + 600, 428, W - 664 - 52, 170);
      RectTransform frame = SkillFrame(box, active, true, 132);
      Gui.TopLeft(frame, 20, 19, 132, 132);
      RectTransform focus = Gui.Child(frame, "Focus");
      // Only the active skill's frame shows its Focus child; a CanvasGroup is added because that
      // is what Tween.Glow drives.
      if (focus != null) { focus.gameObject.SetActive(true); Tween.Glow(focus.gameObject.AddComponent<CanvasGroup>(), 0.35f, 1f, 1.6f); }
      // When the lookup gives no name, the job part is left off the meta line.
      string jobName = PawnTable.Get(state.Loadout.Job, 1)?.Name;
      // Rank[0] is the active skill; Rank[1] and Rank[2] are the two passives.
      SkillTexts(box, active, state.Rank[0], $"Active  ·  rank {state.Rank[0]} of 3  ·  at {state.RageNeeded} rage"
        + (jobName != null ? "  ·  job: " + jobName : ""), 194, 710, 40, 28);
      Tween.SlideIn(box, new Vector2(60, 0), 0.4f, 0.30f);

      for (int n = 0; n < 2; n++) {
        HeroKit.Skill passive = HeroKit.GetSkill(l.Passives[n]);
        int rank = state.Rank[n + 1];
        // 1640-664-52-18 = 906, so each passive box is 453 wide. They sit at 664 and 1135, and the
        // second ends at 1588.
        float tileW = W - 664 - 52 - 18;
        float half = tileW / 2f;
        RectTransform p = Gui.TopLeft(Gui.Block(card, GuiPro.Cream, "Passive").rectTransform, 64 + 600 + n * (half + 18), 614, half, 150);
        // A passive at rank 0 counts as unlearnt, so its glyph is drawn at 45% alpha.
        Gui.TopLeft(SkillFrame(p, passive, rank > 0, 104), 16, 23, 104, 104);
        SkillTexts(p, passive, rank, rank > 0 ? $"Passive  ·  rank {rank} of 3" : "Passive  ·  first point at level 2+",
          140, half - 154, 32, 24);
        Tween.SlideIn(p, new Vector2(60, 0), 0.4f, 0.38f + n * 0.07f);
      }
    }

    /// <summary>
    /// The frame's background is tinted by skill type (active or passive) in place of a sprite. A
    /// null skill gets the passive tint and the fallback icon from IconOf.
    /// </summary>
    static RectTransform SkillFrame(RectTransform parent, HeroKit.Skill skill, bool learnt, float size) {
      RectTransform root = Gui.Spawn("SkillFrame_01", parent);
      Gui.OnlyStates(root, "Normal");
      RectTransform mask = Gui.Child(root, "Normal/Bg(Mask)/Skill");
      if (mask != null) {
        Image field = mask.GetComponent<Image>();
        field.sprite = null; field.color = skill != null && skill.Active ? UiTheme.Hex("F2B45C") : UiTheme.Hex("A9C98B");
        Image glyph = Gui.Picture(mask, IconOf(skill), size * 0.62f);
        // The glyph is 62% of the frame: 132 gives ≈81.8, and 104 gives ≈64.5.
        Ui.At(glyph.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(size, size) * 0.62f);
        if (!learnt) glyph.color = new Color(1, 1, 1, 0.45f);
      }
      return root;
    }

    /// <summary>One skill box: the name, its trigger line, and what it does at the shown rank.</summary>
    static void SkillTexts(RectTransform row, HeroKit.Skill skill, int rank, string meta, float x, float w, float nameSize, float bodySize) {
      Gui.TopLeft(Gui.Text(row, skill?.Name ?? "-", nameSize, GuiPro.Ink, TextAlignmentOptions.Left).rectTransform, x, 12, w, nameSize + 8);
      // Rows stack from the font sizes. For the active box (40, 28) the meta line sits at y 60 and
      // the description at y 98.
      Gui.TopLeft(Gui.Text(row, meta, bodySize - 2, GuiPro.InkSoft, TextAlignmentOptions.Left).rectTransform, x, 14 + nameSize + 6, w, bodySize + 4);
      // Max(1, rank) makes a rank-0 passive still describe its rank-1 effect.
      TextMeshProUGUI line = Gui.Text(row, Describe(skill, Mathf.Max(1, rank)), bodySize, GuiPro.Ink, TextAlignmentOptions.Left);
      Gui.TopLeft(line.rectTransform, x, 14 + nameSize + bodySize + 16, w, 80);
      line.textWrappingMode = TextWrappingModes.Normal;
      // Auto-sizing between 70% and 100% of the body size lets long descriptions fit the 80-high
      // area.
      line.enableAutoSizing = true; line.fontSizeMin = bodySize * 0.7f; line.fontSizeMax = bodySize;
    }

    void Expertise(WorldArmy army, HeroLoadout l) {
      Gui.TopLeft(Gui.Text(card, "Expertise", 36, GuiPro.InkWarm, TextAlignmentOptions.Left).rectTransform, 664, 782, 400, 44);
      // At most four chips are shown; a null Expertise array shows none.
      int count = l.Expertise != null ? Mathf.Min(4, l.Expertise.Length) : 0;
      // More than two chips get 222 width on a 234 pitch, so four end at 664+3·234+222 = 1588. Two
      // get 282 on 300 and end at 1246.
      float chipW = count > 2 ? 222 : 282, pitch = count > 2 ? 234 : 300;
      for (int i = 0; i < count; i++) {
        RectTransform chip = Gui.TopLeft(Gui.Spawn(i % 2 == 0 ? "Label_Tapered_02_Green" : "Label_Tapered_02_Blue", card), 664 + i * pitch, 832, chipW, 60);
        Gui.SetText(chip, HeroKit.ExpertiseName(l.Expertise[i]));
        Tween.Bounce(chip, 0.4f, 0.55f + i * 0.08f);
      }
      World world = WorldSession.World;
      // Change is enabled only when a world exists and the army is the local player's, not
      // marching, not in battle, and on its owner's capital cell.
      bool home = world != null && army.Owner == WorldSession.Me && !army.Marching && army.BattleId == 0 && army.Cell == world.Players[army.Owner].Capital;
      UiButton change = Gui.Button(card, "Change", ButtonStyle.Primary, () => Chooser(army), 56, 200);
      Gui.TopLeft(change.transform as RectTransform, 1388, 774, 200, 56);
      change.Interactable = home;
      // The reason text separates a foreign army from one that is merely away from home.
      change.Why = army.Owner != WorldSession.Me ? "not your army" : "only at home in your capital";

      // Battle outranks marching when both hold.
      string state = army.BattleId != 0 ? "fighting" : army.Marching ? "on the march" : "ready";
      TextMeshProUGUI led = Gui.Text(card, $"Leads Army {army.Id}  ·  {army.Troops.Count} soldiers  ·  {state}.  Heroes level up by fighting.", 26, GuiPro.InkSoft, TextAlignmentOptions.Left);
      Gui.TopLeft(led.rectTransform, 664, 900, W - 664 - 52, 34);
    }

    /// <summary>The icon a skill shows.</summary>
    internal static string IconOf(HeroKit.Skill s) {
      // A null skill maps to id 0, so it shares the default icon with every unlisted id.
      switch (s?.Id ?? 0) {
        case 101: return "Gear_Shield_03_Blue";
        case 102: return "Gear_Weapons_Spear_01";
        case 103: return "Item_Flag_02_Blue";
        case 111: return "Gear_Chest_01";
        case 112: return "Economy_Crown_01_Gold";
        case 113: return "Gear_Weapons_Sword_01";
        case 114: return "Gear_Boots_01";
        case 201: return "Gear_Weapons_Axe_01";
        case 202: return "Consumable_Potion_01_Red";
        case 203: return "Gear_Boots_02";
        case 211: return "Economy_Heart_02_Red";
        case 212: return "Misc_Fist_01_Brown";
        case 213: return "Gear_Weapons_Hammer_01";
        case 214: return "Gear_Shield_02";
        case 301: return "Gear_Bow_01";
        case 302: return "Item_Feather_02_Red";
        case 303: return "UI_ETC_Target_01";
        case 311: return "Item_Eye_01";
        case 312: return "Stat_AttackSpeed_01";
        case 313: return "UI_Play_Skull_01";
        case 314: return "Stat_Dodge_01";
        case 401: return "Misc_Fire_01_Red";
        case 402: return "Misc_Snowflake_01";
        case 403: return "Consumable_Potion_02_Green";
        case 411: return "Item_Hourglass_01_Blue";
        case 412: return "Economy_Gem_03_Blue";
        case 413: return "Economy_Energy_01_Red";
        case 414: return "Item_Book_02_Purple";
        default: return "Stat_Power_01";
      }
    }

    /// <summary>
    /// Unlisted armour ids fall back to the chest icon.
    /// </summary>
    static string ArmourIcon(int id) {
      switch (id) {
        case HeroKit.SpikedMail: return "Gear_Shield_01";
        case HeroKit.WardedRobe: return "Item_Scarf_01_Red";
        case HeroKit.Leather: return "Gear_Glove_02_Red";
        case HeroKit.Plate: return "Gear_Helmet_02";
        default: return "Gear_Chest_01";
      }
    }

    /// <summary>
    /// Null here marks an empty slot for LeftColumn.
    /// </summary>
    static string TrinketIcon(int id) {
      switch (id) {
        case HeroKit.WarHorn: return "Item_Horn_01_Wood";
        case HeroKit.BannerOfTheFallen: return "Item_Flag_02_Red";
        case HeroKit.LuckyCoin: return "Misc_Clover_01_Green";
        case HeroKit.Hourglass: return "Item_Hourglass_01_Gold";
        case HeroKit.HealingCharm: return "Consumable_Potion_01_Red";
        default: return null;
      }
    }

    internal static string Describe(HeroKit.Skill s, int rank = 1) {
      // Values are tenths of a percent and milliseconds: 125 becomes "12.5%", 100 becomes "10%"
      // and 1500 becomes "1.5 s". The "0.#" format drops a zero decimal.
      string P(int v) => (v / 10f).ToString("0.#") + "%";
      string Sec(int ms) => (ms / 1000f).ToString("0.#") + " s";
      if (s == null) return "";
      // v is the skill's main value at the rank, and w is the second value; the texts use w only
      // as a duration.
      int v = s.At(rank), w = s.At2(rank);
      switch (s.Id) {
        case 101: return $"The hero and allies within 2 take -{P(v)} damage for {Sec(w)}.";
        case 102: return $"Leaps at an enemy 2-4 tiles away for {P(v)} attack and stuns it for {Sec(w)}.";
        case 103: return $"Heals allies within 3 by {P(v)} of their max hp.";
        case 111: return $"Takes -{P(v)} damage.";
        case 112: return $"Soldiers within 2 deal +{P(v)} damage.";
        case 113: return $"{P(v)} chance to strike back at a melee attacker.";
        case 114: return $"+{v} speed.";
        case 201: return $"Hits every adjacent enemy for {P(v)} attack.";
        case 202: return $"Swings {P(v)} faster for {Sec(w)}.";
        case 203: return $"Jumps into the thickest crowd within 4 and hits all around for {P(v)}.";
        case 211: return $"Heals {P(v)} of the damage it deals.";
        case 212: return $"+{P(v)} attack below half hp.";
        case 213: return $"Melee blows splash {P(v)} onto enemies next to the target.";
        case 214: return $"+{P(v)} max hp.";
        case 301: return $"Arrows on the target and every enemy next to it, {P(v)} each.";
        case 302: return $"Hits every enemy in a line to the target and beyond for {P(v)}.";
        case 303: return $"The target takes +{P(v)} damage from everyone for {Sec(w)}.";
        case 311: return $"+{v} range.";
        case 312: return $"-{P(v)} attack time.";
        case 313: return $"+{P(v)} damage to heroes and riders.";
        case 314: return $"{P(v)} chance to dodge a blow or an arrow.";
        case 401: return $"{P(v)} to the target, half that to enemies next to it.";
        case 402: return $"Enemies within 2 take 50% attack and slow down for {Sec(w)}.";
        case 403: return $"Heals the most hurt ally within 4 by {P(v)} of its max hp.";
        case 411: return $"-{P(v)} rage needed.";
        case 412: return $"-{P(v)} damage from arrows and bolts.";
        case 413: return $"Bolts burn for {P(v)} attack a second for 3 s.";
        case 414: return $"Rangers within 3 deal +{P(v)} damage.";
        default:
          // The fallback text is capitalised and gets a rank note. Rank 3 adds " (rank 3: +50%)",
          // and a null text gives "".
          string key = HeroSkills.Text(s.Id);
          return key == null ? "" : char.ToUpper(key[0]) + key.Substring(1) + (rank > 1 ? $" (rank {rank}: +{(rank - 1) * 25}%)" : "") + ".";
      }
    }

    /// <summary>Closes on any press of the dimmed backdrop.</summary>
    sealed class TapToClose : MonoBehaviour, IPointerClickHandler {
      /// <summary>
      /// Uses the animated close, so the closed callback fires.
      /// </summary>
      public void OnPointerClick(PointerEventData e) { Close(); }
    }

    /// <summary>
    /// Linear search; the first match wins and an unknown id gives "-".
    /// </summary>
    static string NameOf((int, string)[] list, int id) {
      foreach ((int key, string name) in list) if (key == id) return name;
      return "-";
    }

    internal void Chooser(WorldArmy army) {
      if (chooser != null) Destroy(chooser.gameObject);
      HeroLoadout l = army.Hero;
      int cls = HeroKit.ClassOf(l.HeroId);
      // Falls back to TestMine when no network profile exists. The result may still be null, and
      // the plain portrait is then the only choice.
      PlayerProfile mine = (NetClient.Instance != null ? NetClient.Instance.Mine : null) ?? TestMine;
      int portrait = l.PortraitId;
      // portrait, picked and job are local copies that the button lambdas change and Form and Lead
      // read; nothing reaches the hero until Lead sends its command.
      List<int> picked = new List<int>(l.Expertise ?? new int[0]);
      int job = HeroSkills.Effective(l).Job;
      chooser = Gui.Spawn("Popup_Box_01_Basic", card);
      Gui.TopLeft(chooser, 120, 150, 1400, 730);
      chooser.gameObject.AddComponent<Image>().color = new Color(1, 1, 1, 0f);
      Tween.PopIn(chooser, 0.38f, 0f, 0.82f);
      RectTransform body = Ui.Rect(chooser, "Body");
      Gui.TopLeft(body, 40, 30, 1320, 670);
      Ui.VStack(body, 14, 0, TextAnchor.UpperLeft);
      Form();

      // Tier 0 means the plain portrait, or a portrait the profile does not hold.
      int Tier(int id) { return id == 0 ? 0 : (mine?.Portraits.Find(r => r.Id == id)?.Tier ?? 0); }
      // The plain portrait always has 2 slots; a worn portrait's count comes from its tier.
      int Slots() { return portrait == 0 ? 2 : Portraits.ExpertiseSlots(Tier(portrait)); }

      void Form() {
        // Form tears the body down and rebuilds it on every pick. It then trims picked from the
        // end when a newly chosen portrait offers fewer slots.
        for (int i = body.childCount - 1; i >= 0; i--) Destroy(body.GetChild(i).gameObject);
        while (picked.Count > Slots()) picked.RemoveAt(picked.Count - 1);
        // The portrait the hero wears: their own rolled page, with its Expertise and its
        // strength, or the plain character any player can be.
        Ui.Size(Gui.Text(body, "Portrait", 34, GuiPro.InkWarm, TextAlignmentOptions.Left), -1, 44);
        RectTransform row = null;
        int inRow = 0;
        void Portrait(int id, string label, int tier) {
          // A new horizontal row starts every five tiles.
          if (row == null || inRow == 5) {
            row = Ui.Rect(body, "Portraits");
            Ui.HStack(row, 14, 0, TextAnchor.MiddleLeft);
            Ui.Size(row, -1, 128);
            inRow = 0;
          }
          inRow++;
          RectTransform tile = Ui.Rect(row, label);
          Ui.Size(tile, 230, 128);
          RectTransform figure = Ui.Rect(tile, "Pic");
          Gui.TopLeft(figure, 75, 0, 80, 80);
          Lobby.Avatar(figure, id == 0 ? "Characters_01_Head" : "portrait:" + id, tier, 80,
            id == portrait ? Lobby.Selected : (Color?)null);
          Gui.TopLeft(Gui.Text(tile, id == 0 ? label : label + "\n" + Lobby.TierWord(tier), 20, GuiPro.Ink,
            TextAlignmentOptions.Top).rectTransform, 0, 82, 230, 46);
          int pick = id;
          // A press selects this tile's portrait and rebuilds the form.
          Gui.Pressable(tile, () => { portrait = pick; Form(); });
        }
        Portrait(0, "Plain " + Heroes.Get(l.HeroId).Name, 0);
        if (mine != null)
          foreach (HeroKit.Portrait p in HeroKit.Portraits) {
            // Lists only portraits of the hero's class that the profile holds at a tier above 0.
            if (p.Class != cls) continue;
            int tier = Tier(p.Id);
            if (tier == 0) continue;
            Portrait(p.Id, p.Name, tier);
          }
        if (mine == null)
          Ui.Size(Gui.Text(body, "Log in to lead with your repaired portraits.", 22, GuiPro.InkSoft,
            TextAlignmentOptions.Left), -1, 30);

        if (portrait != 0) {
          // Worn: its own Expertise and its own strength, shown not chosen.
          PortraitRecord record = mine?.Portraits.Find(r => r.Id == portrait);
          // A worn portrait replaces picked with its record's Expertise, shown without toggles. A
          // missing record leaves picked empty, and that disables Lead.
          picked.Clear();
          if (record?.Expertise != null) picked.AddRange(record.Expertise);
          Ui.Size(Gui.Text(body, $"Its Expertise  ({Portraits.TierName[Tier(portrait)]}: HP and attack +{Portraits.StatBonus(Tier(portrait))}%)", 30,
            GuiPro.InkWarm, TextAlignmentOptions.Left), -1, 44);
          RectTransform traits = Ui.Rect(body, "Its Expertise");
          Ui.HStack(traits, 12, 0, TextAnchor.MiddleLeft);
          Ui.Size(traits, -1, 66);
          for (int i = 0; i < picked.Count; i++) {
            RectTransform chip = Gui.Spawn(i % 2 == 0 ? "Label_Tapered_02_Green" : "Label_Tapered_02_Blue", traits);
            Ui.Size(chip, 260, 60);
            Gui.SetText(chip, HeroKit.ExpertiseName(picked[i]));
          }
          Ui.Size(Gui.Text(body, "Reroll a portrait's Expertise on its page (Portraits, in the Lobby).", 22,
            GuiPro.InkSoft, TextAlignmentOptions.Left), -1, 34);
          Buttons();
          return;
        }

        Ui.Size(Gui.Text(body, $"Expertise: {picked.Count} of {Slots()}", 30, GuiPro.InkWarm, TextAlignmentOptions.Left), -1, 44);
        RectTransform grid = Ui.Rect(body, "Expertise");
        GridLayoutGroup gg = grid.gameObject.AddComponent<GridLayoutGroup>();
        gg.cellSize = new Vector2(236, 40); gg.spacing = new Vector2(10, 4);
        // Five fixed columns of 236×40 cells.
        gg.constraint = GridLayoutGroup.Constraint.FixedColumnCount; gg.constraintCount = 5;
        List<(int id, string name)> options = new List<(int, string)>();
        foreach ((int id, string name) in HeroKit.CommonExpertise) options.Add((id, name));
        Realm realm = WorldSession.World?.RealmOf(army.Owner);
        // Job Expertise is offered only for lines the owner's realm has unlocked, and for none
        // when there is no world.
        foreach ((int id, string name, int line) in HeroKit.JobExpertise)
          if (realm != null && realm.Unlocked.Contains(line)) options.Add((id, name));
        // Drops picked ids that are no longer offered, so the count and the command carry only
        // listed options.
        picked.RemoveAll(e => !options.Exists(x => x.id == e));
        foreach ((int e, string label) in options) {
          bool on = picked.Contains(e);
          // Toggles the option. An add is ignored once picked has reached the slot count.
          UiButton b = Gui.Button(grid, label, on ? ButtonStyle.Go : ButtonStyle.Secondary, () => {
            if (picked.Contains(e)) picked.Remove(e);
            else if (picked.Count < Slots()) picked.Add(e);
            Form();
          }, 60);
          TextMeshProUGUI text = b.GetComponentInChildren<TextMeshProUGUI>();
          if (text != null) { text.enableAutoSizing = true; text.fontSizeMin = 14; text.fontSizeMax = 22; }
        }
        RectTransform jobs = Ui.Rect(body, "Jobs");
        Ui.HStack(jobs, 10, 0, TextAnchor.MiddleLeft);
        Ui.Size(jobs, -1, 50);
        Ui.Size(Gui.Text(jobs, "Job", 26, GuiPro.InkWarm, TextAlignmentOptions.Left), 70, 46);
        // One button per job of the class's line; a press sets job and rebuilds.
        foreach (int k in Jobs.JobsOf(HeroSkills.LineOf(cls))) {
          UiButton b = Gui.Button(jobs, PawnTable.Get(k, 1)?.Name ?? "Job", k == job ? ButtonStyle.Go : ButtonStyle.Secondary, () => { job = k; Form(); }, 46, 196);
          TextMeshProUGUI text = b.GetComponentInChildren<TextMeshProUGUI>();
          if (text != null) { text.enableAutoSizing = true; text.fontSizeMin = 14; text.fontSizeMax = 22; }
        }
        Buttons();
      }

      // Lead or Cancel, at the foot of the chooser.
      void Buttons() {
        // Added last, so the buttons sit at the foot of the vertical stack.
        RectTransform row = Ui.Rect(body, "Go");
        Ui.HStack(row, 16, 0, TextAnchor.MiddleCenter);
        Ui.Size(row, -1, 96);
        UiButton go = Gui.Button(row, "Lead with these", ButtonStyle.Go, Lead, 90, 320);
        go.Interactable = picked.Count > 0; go.Why = "pick at least one Expertise";
        // Cancel throws away the local choices and leaves the hero unchanged.
        Gui.Button(row, "Cancel", ButtonStyle.Secondary, () => { Destroy(chooser.gameObject); chooser = null; }, 90, 220);
      }

      void Lead() {
        // S carries the comma-joined Expertise ids, plus "|job" only for the plain portrait.
        // Example: picks 3 and 7 with job 12 give "3,7|12"; a worn portrait gives "3,7".
        WorldSession.Do(new Command { Kind = CommandKind.Hero, A = army.Id, B = portrait, C = Tier(portrait), S = string.Join(",", picked) + (portrait == 0 ? "|" + job : "") });
        // Runs on this card, so it is dropped if the card is destroyed first.
        StartCoroutine(Reopen(army));
      }
    }

    /// <summary>Editor check: the chooser over this hero, without a world behind it.</summary>
    internal static PlayerProfile TestMine;

    System.Collections.IEnumerator Reopen(WorldArmy army) {
      // Real-time wait, so a paused time scale does not hold the reopen back.
      yield return new WaitForSecondsRealtime(0.6f);
      WorldArmy fresh = WorldSession.World?.Armies.Find(a => a.Id == army.Id);
      // Looks the army up again by id in the current world and reopens with the same callback. If
      // the army is not found, nothing reopens.
      if (fresh != null) Open(fresh, closed);
    }
  }
}
