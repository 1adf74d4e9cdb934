// The start: does the Unity player's part and no more. It builds each scene's root objects as the
// scene files (not in this repository) would, with the inspector assets that are data made as the
// code's defaults give them and the art left blank, loads World first and runs frames until the
// game quits. Its arguments are the game's own command-line flags.
using System;
using System.IO;
using Ixtera.View;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ixtera.Player
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // -datapath DIR keeps the profile elsewhere; by default it sits beside the program.
            int at = Array.IndexOf(args, "-datapath");
            Application.persistentDataPath = at >= 0 && at + 1 < args.Length ? args[at + 1]
                : Path.Combine(AppContext.BaseDirectory, "data");
            Directory.CreateDirectory(Application.persistentDataPath);
            Scenes.Register();
            SceneManager.LoadScene("World");
            Engine.Run();
        }
    }

    /// <summary>The scenes by name, each building its root objects, and the assets they share.</summary>
    public static class Scenes
    {
        static UiTheme theme;
        static PropLibrary props;
        static Material Blank(string name) => new Material((Shader)null) { name = name };

        public static void Register()
        {
            if (theme != null) return;
            theme = new UiTheme { gui = Kit() };
            props = new PropLibrary();
            // Blank props (a name, no meshes) for the models the jobs look up by name: a few of the
            // editor's first pack, and the weapons the Gallery's grip runs show.
            foreach (var name in new[] { "tree_single_A", "rock_single_A", "Character Weapons/4GTN/4GTN_Katana",
                "Fantasy Weapons/spear_B", "Fantasy Weapons/hammer_B", "Adventurer Props/shield_round_color" })
                props.props.Add(new PropLibrary.Prop { name = name, pack = name.Contains('/') ? name.Substring(0, name.IndexOf('/')) : "Medieval Hexagon",
                    meshes = new Mesh[0], submeshes = new int[0], local = new Matrix4x4[0] });
            Resources.Add("StoryAssets", new StoryAssets { theme = theme, catalog = props, outfits = new OutfitLibrary(), characters = new CharacterLibrary() });
            foreach (var fx in new[] { "Flame", "Spark", "Glow", "Smoke", "Bubble" }) Resources.Add("Fx/" + fx, Blank(fx));
            Engine.RegisterScene("World", () =>
            {
                Camera("Main Camera").gameObject.AddComponent<WorldCamera>();
                var sun = new GameObject("Directional Light").AddComponent<Light>();
                sun.type = LightType.Directional;
                Root<WorldView>(v =>
                {
                    v.props = props; v.catalog = props; v.theme = theme;
                    v.groundMaterial = Blank("Ground"); v.propMaterial = Blank("Props"); v.overlayMaterial = Blank("Overlay");
                });
            });
            Engine.RegisterScene("Battle", () =>
            {
                Camera("Main Camera").gameObject.AddComponent<CameraRig>();
                Root<BattleView>(v =>
                {
                    v.props = props; v.catalog = props; v.theme = theme; v.outfits = new OutfitLibrary();
                    v.kaykitMaterial = Blank("KayKit"); v.flashMaterial = Blank("Flash"); v.projectileMaterial = Blank("Projectile");
                    v.overlayMaterial = Blank("Overlay"); v.groundMaterial = Blank("Ground"); v.groundAltMaterial = Blank("Ground alt");
                    v.edgeMaterial = Blank("Edge"); v.doorMaterial = Blank("Door");
                    v.campMaterials = new[] { Blank("Camp 0"), Blank("Camp 1"), Blank("Camp 2"), Blank("Camp 3"), Blank("Camp 4") };
                });
            });
            Engine.RegisterScene("Editor", () =>
            {
                Camera("Main Camera");
                Root<DesignEditor>(v => { v.catalog = props; v.theme = theme; v.groundMaterial = Blank("Ground"); v.overlayMaterial = Blank("Overlay"); });
            });
            Engine.RegisterScene("Gallery", () =>
            {
                Camera("Main Camera").gameObject.AddComponent<CameraRig>();
                Root<GalleryView>(v =>
                {
                    v.props = props; v.catalog = props; v.theme = theme; v.outfits = new OutfitLibrary(); v.characters = new CharacterLibrary();
                    v.kaykitMaterial = Blank("KayKit"); v.flashMaterial = Blank("Flash"); v.projectileMaterial = Blank("Projectile");
                    v.groundMaterial = Blank("Ground"); v.overlayMaterial = Blank("Overlay");
                    // The heroes' clips, blank, under the names and files the page reads them by.
                    v.clips = new[] { Clip("Idle_A"), Clip("Walking_A"), Clip("Hit_A"), Clip("Death_A") };
                    v.clipFiles = new[] { "General", "MovementBasic", "General", "General" };
                });
            });
        }

        static AnimationClip Clip(string name) => new AnimationClip { name = name };

        static Camera Camera(string name)
        {
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var go = new GameObject(name) { tag = "MainCamera" };
            return go.AddComponent<Camera>();
        }

        // A scene's root behaviour gets its inspector values before it wakes, as Unity's do.
        static void Root<T>(Action<T> inspector) where T : MonoBehaviour
        {
            var go = new GameObject(typeof(T).Name);
            go.SetActive(false);
            inspector(go.AddComponent<T>());
            go.SetActive(true);
        }

        // The UI kit's prefabs by name, blank: each plate an image, with the parts the code
        // looks for (a label, a slider, a tab's states, a frame's icon).
        static GuiPro Kit()
        {
            var kit = new GuiPro();
            string[] labelled = { "Button_01_Blue", "Button_02_Blue", "Button_02_Brown", "Button_02_Gray", "Button_02_Green",
                "Button_02_OffWhite", "Button_02_Orange", "Button_02_Red", "Button_02_Yellow", "Label_Tapered_01_Yellow",
                "Label_Tapered_02_Blue", "Label_Tapered_02_Green", "Label_Tapered_02_Plum", "Label_Tapered_02_Red",
                "Label_Tapered_02_Yellow", "Title_01_NoDeco_LightBrown", "Title_01_NoDeco_Navy", "Title_01_NoDeco_Tangerine",
                "Title_LineDeco_01_s", "Title_LineDeco_02_s", "Slider_01_Green", "Slider_01_Red", "Slider_01_Yellow" };
            string[] plain = { "Popup_Box_01_Basic", "Popup_Box_02_DecoLine_Basic", "BasicFrame_Circle_H96_Border",
                "BasicFrame_Rectangle_04_Border_Beige", "BasicFrame_Rectangle_04_Border_Ivory", "ItemFrame_01_Normal_Blue",
                "ItemFrame_01_Normal_Brown", "ItemFrame_01_Normal_Gray", "ItemFrame_01_Normal_Green", "ItemFrame_01_Normal_Plum",
                "ItemFrame_01_Normal_Red", "ItemFrame_01_Normal_Yellow", "Button_Close_Circle_01", "Button_Plus", "Button_Minus",
                "ArrowButton_01_Prev", "ArrowButton_01_Next" };
            foreach (var name in labelled)
            {
                var plate = Plate(name, null);
                if (name.StartsWith("Slider")) plate.gameObject.AddComponent<Slider>();
                Plate("Text", plate).gameObject.AddComponent<TextMeshProUGUI>();
                Keep(kit, plate);
            }
            foreach (var name in plain) Keep(kit, Plate(name, null));
            var tab = Plate("Tab_01", null);
            Plate("Icon", Plate("Normal", tab));
            Keep(kit, tab);
            var skill = Plate("SkillFrame_01", null);
            Plate("Skill", Plate("Bg", Plate("Normal", skill)));
            Plate("Focus", skill);
            Keep(kit, skill);
            var reward = Plate("GetItem_Reward", null);
            Plate("Icon", reward);
            Keep(kit, reward);
            return kit;
        }

        static RectTransform Plate(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.AddComponent<Image>();
            if (parent != null) go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        // Prefabs live outside every scene, under a holder that is never shown: each wakes only
        // as the copy Instantiate makes.
        static GameObject shelf;
        static void Keep(GuiPro kit, RectTransform plate)
        {
            if (shelf == null) { shelf = new GameObject("Prefabs"); shelf.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(shelf); }
            plate.SetParent(shelf.transform, false);
            kit.prefabs.Add(new GuiPro.NamedPrefab { name = plate.name, prefab = plate.gameObject });
        }
    }
}
