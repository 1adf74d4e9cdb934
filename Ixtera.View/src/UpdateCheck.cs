/*
 * Starts once after the first scene loads, on a host object kept across scenes, except in the
 * editor, under StoryRunner.AnyTest or with -noupdate. Each frame, Update runs Check to read the
 * site's version.json when its timer is due and no newer version is known yet. Once a newer
 * version is stored in latest, Update builds the card through Show. A NetClient failure whose
 * message contains "out of date" forces a check right away and a card that can't be dismissed. The
 * card's button runs Act, which sends Android to the file, Windows through DownloadAndInstall and
 * every other platform to the site's download page.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ixtera.View
{
    // Knows when there's a new version and can put it on this device itself. On Windows that's a
    // silent installer: it closes the game, replaces the files (the same account and the same
    // progress) and opens the game again. On Android, where the system does not allow an app to
    // install another, it downloads the file and opens the page the file is at: the user installs
    // it there, keeping their data. Asks the site where the installers are for the newest version
    // (a small file version.json, which the publish program writes each time), at start and every
    // so often while it stays open. Never asks whether a version is allowed to play: that's the
    // servers', when you connect; asking beforehand would stop the people with an old version
    // from getting the message that tells them how to get a new one.
    // Skipped in the editor and in story tests; -noupdate skips it too.
    public sealed class UpdateCheck : MonoBehaviour
    {
        /// <summary>
        /// Set only by Begin; the component lives on a DontDestroyOnLoad object, so there is one
        /// for the whole run.
        /// </summary>
        private static UpdateCheck instance;

        /// <summary>
        /// Mirrors version.json for JsonUtility, which fills public fields by name; missing fields
        /// stay 0 or null, so a file without a version never counts as newer.
        /// </summary>
        [Serializable]
        private sealed class Info
        {
            public int version;
            public string date;
            public string windows;
            public string android;
        }

        /// <summary>
        /// Non-null only for a version above this build's; once it is set, Update schedules no more
        /// checks.
        /// </summary>
        private Info latest;
        private bool checking;
        /// <summary>
        /// Set once the server rejected this build; it keeps the card coming back and drops its
        /// Later button.
        /// </summary>
        private bool refused;
        /// <summary>
        /// Set by Later; hides the card until refused is set.
        /// </summary>
        private bool dismissed;
        /// <summary>
        /// Keeps Act from starting a second download while one runs; cleared again when the
        /// download or the installer start fails.
        /// </summary>
        private bool downloading;
        /// <summary>
        /// Unscaled time of the next allowed check: 3 s after start, then every 600 s.
        /// </summary>
        private float nextCheck;
        private Canvas canvas;
        private TMPro.TextMeshProUGUI status;

        // Where to look for the version file and the installers. -updatesite points it somewhere
        // else while trying it out.
        public static string Site
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                int i = Array.IndexOf(args, "-updatesite");
                return i >= 0 && i + 1 < args.Length ? args[i + 1].TrimEnd('/') : "https://game-site.example";
            }
        }

        /// <summary>
        /// Read anew on each use; it makes the card press itself and keeps the download from going
        /// on to install.
        /// </summary>
        private static bool Test => Array.IndexOf(Environment.GetCommandLineArgs(), "-updatetest") >= 0;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Begin()
        {
            if (Application.isEditor || StoryRunner.AnyTest || Array.IndexOf(Environment.GetCommandLineArgs(), "-noupdate") >= 0)
                return;
            GameObject host = new GameObject("Update check");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<UpdateCheck>();
            // Unscaled time, so the first check still comes while the game is paused with
            // timeScale 0.
            instance.nextCheck = Time.unscaledTime + 3f;
        }

        private void Update()
        {
            NetClient net = NetClient.Instance;
            // Acts only once, since refused stays set; resetting dismissed and nextCheck brings
            // back a card closed with Later and checks now if nothing newer is known yet.
            if (net != null && net.Status == NetClient.State.Failed
                && (net.Message ?? "").Contains("out of date") && !refused)
            {
                refused = true;
                dismissed = false;
                nextCheck = 0f;
            }

            // One request at a time, and none once a newer version is known; a failed or unhelpful
            // check leaves latest null, so the next one comes 600 s later.
            if (!checking && Time.unscaledTime >= nextCheck && latest == null)
                StartCoroutine(Check());

            // Rebuilds the card after Close only if it wasn't dismissed or the server refused this
            // build; canvas stays set while it is open, so it is built once.
            if (latest != null && latest.version > 43 && (!dismissed || refused) && canvas == null)
            {
                Show();
                if (Test) StartCoroutine(TestPress());
            }
        }

        private IEnumerator Check()
        {
            checking = true;
            // Moved ahead before the request, so a failing request still spaces retries 10 minutes
            // apart.
            nextCheck = Time.unscaledTime + 600f;
            // The tick count makes each URL unique, so no cache on the way can answer with an
            // older version.json.
            using (UnityWebRequest req = UnityWebRequest.Get(Site + "/version.json?t=" + DateTime.UtcNow.Ticks))
            {
                yield return req.SendWebRequest();
                if (req.result == UnityWebRequest.Result.Success)
                {
                    try
                    {
                        Info info = JsonUtility.FromJson<Info>(req.downloadHandler.text);
                        // Versions not above this build's are dropped, so an equal or older file
                        // never brings up the card.
                        if (info != null && info.version > 43)
                            latest = info;
                        UnityEngine.Debug.Log($"[Ixtera] update check: this {43}, the site's {info?.version}");
                    }
                    catch (Exception e) { UnityEngine.Debug.Log("[Ixtera] update check: " + e.Message); }
                }
            }
            checking = false;
        }

        private void Show()
        {
            canvas = Ui.Canvas("Update", 95);
            RectTransform root = (RectTransform)canvas.transform;

            RectTransform dim = Gui.Block(root, new Color(0.03f, 0.04f, 0.08f, 0.6f), "Dim").rectTransform;
            Ui.Fill(dim);
            dim.GetComponent<Image>().raycastTarget = true;  // swallows taps behind it

            RectTransform box = Gui.Card(root, 980, "Popup_Box_02_DecoLine_Basic", 52, 40, 18);
            Ui.At(box, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(980, 0));
            // Scales the 980-wide card down on narrow canvases, leaving 16 units each side: a
            // canvas 800 wide gives (800 - 32) / 980 ≈ 0.78, and wide ones keep 1.
            float fit = Mathf.Min(1f, (ScreenFit.CanvasWidth - 32f) / 980f);
            box.localScale = new Vector3(fit, fit, 1f);

            RectTransform title = Gui.Spawn("Label_Tapered_01_Yellow", box);
            Gui.SetText(title, "UPDATE AVAILABLE");
            Ui.Size(title, -1, 64);

            // The platform picks the wording here and the button label below; Act branches on the
            // platform the same way.
            string how = Application.platform == RuntimePlatform.WebGLPlayer
                ? "Reload the page to play it."
                : Application.platform == RuntimePlatform.Android
                    ? "Download it and install it over this one: your account and progress stay."
                    : "Download and install it: the game closes, updates itself and opens again. Your account and progress stay.";
            // The date appears only when the file has one, and the line about online play only
            // after the server refused this build.
            Gui.Text(box, $"Version {latest.version} of Ixtera 3D is out" +
                (string.IsNullOrEmpty(latest.date) ? "" : $" ({latest.date})") +
                $"; you have version {43}." +
                (refused ? " This version can no longer play online." : "") + "\n" + how +
                "\nWhat's new: game-site.example/news",
                30, GuiPro.Ink, TMPro.TextAlignmentOptions.Center).textWrappingMode = TMPro.TextWrappingModes.Normal;

            // Starts empty; Say writes download progress and errors into it.
            status = Gui.Text(box, "", 26, GuiPro.InkSoft, TMPro.TextAlignmentOptions.Center);

            RectTransform buttons = Ui.Rect(box, "Buttons");
            Ui.HStack(buttons, 18);
            Ui.Size(buttons, -1, 100);
            string act = Application.platform == RuntimePlatform.WebGLPlayer ? "Reload" : Application.platform == RuntimePlatform.Android ? "Download" : "Download and install";
            Gui.Button(buttons, act, ButtonStyle.Go, Act, 96, 420);
            // A refused build gets no Later button, so the card can only be left by updating.
            if (!refused)
                Gui.Button(buttons, "Later", ButtonStyle.Secondary, () => { dismissed = true; Close(); }, 96, 220);

            Tween.PopIn(box, 0.38f);
        }

        // -updatetest walks the route without anyone tapping: a screenshot of the card, then
        // what its button does (download and install).
        private IEnumerator TestPress()
        {
            // Gives the pop-in tween time to finish before the screenshot.
            yield return new WaitForSecondsRealtime(1.5f);
            ScreenCapture.CaptureScreenshot("shot-update-card.png");
            // CaptureScreenshot writes at the end of the frame, so one frame passes before Act
            // changes the status line.
            yield return null;
            Act();
        }

        private void Close()
        {
            // Clearing canvas lets Update rebuild the card later when dismissed is false or
            // refused becomes set.
            if (canvas != null) Destroy(canvas.gameObject);
            canvas = null;
        }

        private void Act()
        {
            if (downloading) return;
            if (Application.platform == RuntimePlatform.Android)
            {
                // No silent way in at all: the system doesn't let one app install another. So the
                // file is opened; its own installer asks once to allow it and then puts the new
                // version over this one (same account, same progress). The data isn't inside the
                // app here: the file is what it is.
                Application.OpenURL(Absolute(latest.android));
                Say("Downloading in your browser: open the file when it's done to install it.");
                return;
            }
            // Only a Windows player downloads in the game; every other platform but Android, WebGL
            // included, opens the site's download page.
            if (Application.platform == RuntimePlatform.WindowsPlayer) StartCoroutine(DownloadAndInstall());
            else Application.OpenURL(Site + "/download/");
        }

        private static string Absolute(string path)
        {
            // A file with no path falls back to the download page, so the button always opens
            // something.
            if (string.IsNullOrEmpty(path)) return Site + "/download/";
            // A path not starting with http is appended to Site as it is, so it needs its leading
            // slash, e.g. /files/setup.exe.
            return path.StartsWith("http") ? path : Site + path;
        }

        private void Say(string text)
        {
            if (status != null) status.text = text;
        }

        // Gets the installer from the site and runs it: it waits for this game to close, replaces
        // everything (the saved data isn't there: details_* and slot_* stay) and opens the game
        // again. This copy of the game downloads it and quits.
        private IEnumerator DownloadAndInstall()
        {
            downloading = true;
            // The name carries the version number, e.g. version 44 gives Ixtera3D-Setup-44.exe in
            // the system temp folder.
            string file = Path.Combine(Path.GetTempPath(), "Ixtera3D-Setup-" + latest.version + ".exe");
            using (UnityWebRequest req = new UnityWebRequest(Absolute(latest.windows), UnityWebRequest.kHttpVerbGET))
            {
                // The body streams straight to disk, and an aborted request leaves no partial
                // file.
                req.downloadHandler = new DownloadHandlerFile(file) { removeFileOnAbort = true };
                UnityWebRequestAsyncOperation op = req.SendWebRequest();
                while (!op.isDone)
                {
                    // Runs every frame while the request is open: progress 0.374 shows 37%, and
                    // 5,500,000 bytes show 5 MB because the division is on whole numbers.
                    Say($"Downloading... {Mathf.RoundToInt(req.downloadProgress * 100)}%  ({req.downloadedBytes / 1048576} MB)");
                    yield return null;
                }
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Say($"The download failed: {req.error}. Try again, or download it from game-site.example/download.");
                    // Cleared so the button can try again.
                    downloading = false;
                    yield break;
                }
            }
            // In a test the installer never runs: the file size is logged, the status captured and
            // the game quits.
            if (Test)
            {
                UnityEngine.Debug.Log($"[Ixtera] update test: downloaded {file} ({new FileInfo(file).Length / 1048576} MB)");
                ScreenCapture.CaptureScreenshot("shot-update-downloaded.png");
                yield return new WaitForSecondsRealtime(0.5f);
                Application.Quit();
                yield break;
            }
            Say("Installing: the game closes and opens again in a moment...");
            // Leaves half a second for the status line to show before the game quits.
            yield return new WaitForSecondsRealtime(0.5f);
            try
            {
                // Passes this process's id after /update, so the installer can tell which game to
                // wait for.
                ProcessStartInfo start = new ProcessStartInfo(file, "/update " + Process.GetCurrentProcess().Id)
                {
                    UseShellExecute = true
                };
                // Quits only after the installer has started; if Process.Start throws, the game
                // stays open and tells where the file is.
                Process.Start(start);
                Application.Quit();
            }
            catch (Exception e)
            {
                Say("Couldn't start the installer: " + e.Message + ". Open " + file + " yourself.");
                downloading = false;
            }
        }
    }
}
