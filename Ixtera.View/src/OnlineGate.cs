/*
 * Puts one full-screen card over the current scene that logs in to the shared world, waits for it,
 * or sends the player offline or to the lobby. `Show` creates the only instance and opens the
 * network client. `Awake` lays down the canvas and an opaque shade. Each `Update` then advances an
 * online world, leaves for the World scene once the player has a capital, handles Tab and Enter,
 * and rebuilds the card whenever the client's status or message changes. A static `open` field
 * keeps a second gate from opening and is cleared before every self-destroy.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Tm = TMPro;

namespace Ixtera.View
{
    // One blocking screen over whatever scene is up: log in, wait for the shared world, or
    // play offline.
    public sealed class OnlineGate : MonoBehaviour
    {
        /// <summary>
        /// The single live gate. Each way out sets this to null before destroying the object, so
        /// `Show` can open a new gate later.
        /// </summary>
        static OnlineGate open;
        RectTransform root, card;
        /// <summary>
        /// Starts at -1 rather than a default status, so the first `Update` finds it unequal to the
        /// client's status and builds the card.
        /// </summary>
        NetClient.State shown = (NetClient.State)(-1);
        /// <summary>
        /// Counts card builds, so only the first build plays the pop-in.
        /// </summary>
        int shownBuilt;
        InputField idField, passwordField;
        string shownMessage;
        /// <summary>
        /// Static, so the scripted login runs once per process even if the gate is closed and shown
        /// again.
        /// </summary>
        static bool testTried;
        /// <summary>
        /// While set and the status is `NeedLogin`, `Build` shows the sign-up form instead of the
        /// login form.
        /// </summary>
        bool signingUp;

        // Whether the gate is up.
        public static bool IsOpen => open != null;

        public static void Show(UiTheme theme)
        {
            if (open != null) return;
            // The theme is set before `AddComponent` because `Awake` runs inside that call and
            // already builds UI.
            Ui.Theme = theme;
            var go = new GameObject("Online gate");
            open = go.AddComponent<OnlineGate>();
            NetClient.Open();
        }

        void Awake()
        {
            var canvas = Ui.Canvas("Gate", 40);
            // The canvas is parented to the gate, so destroying the gate also removes the canvas.
            canvas.transform.SetParent(transform, false);
            root = (RectTransform)canvas.transform;
            var shade = Ui.Rect(root, "Shade").gameObject.AddComponent<Image>();
            shade.color = new Color(0.12f, 0.15f, 0.2f, 1f);
            Ui.Fill(shade.rectTransform);
        }

        void Update()
        {
            var net = NetClient.Instance;
            if (net == null) return;
            // The shared world keeps moving while the screen is up.
            if (WorldSession.Online && WorldSession.World != null) WorldSession.Advance(Time.deltaTime, null);
            // Leaves only when the client is ready, a world exists, `Me` is a valid player index
            // and that player has a capital (index 0 or more).
            if (net.Status == NetClient.State.Ready && WorldSession.World != null && WorldSession.Me >= 0
                && WorldSession.Me < WorldSession.World.Players.Count && WorldSession.World.Players[WorldSession.Me].Capital >= 0)
            {
                open = null;
                Destroy(gameObject);
                SceneManager.LoadScene("World");
                return;
            }
            // Tab between the two fields, Enter logs in.
            if (idField != null && passwordField != null && net.Status == NetClient.State.NeedLogin)
            {
                // From the id field Tab moves to the password field. From anywhere else it moves
                // to the id field.
                if (Input.GetKeyDown(KeyCode.Tab)) (idField.isFocused ? passwordField : idField).ActivateInputField();
                // Enter needs a non-blank id, which is trimmed, and a non-empty password, which is
                // sent as typed.
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                    if (idField.text.Trim().Length > 0 && passwordField.text.Length > 0)
                        net.Login(idField.text.Trim(), passwordField.text);
            }
            // Between status or message changes the card is left alone, so typed text and focus
            // survive.
            if (net.Status == shown && net.Message == shownMessage) return;
            Build(net);
            // Runs after `Build`, because the scripted login reads the fields and buttons it
            // creates.
            if (Profile.OnlineTest != null && net.Status == NetClient.State.NeedLogin && !testTried)
            { testTried = true; StartCoroutine(TestLogin(net)); }
        }

        void Build(NetClient net)
        {
            shown = net.Status;
            shownMessage = net.Message;
            // Unity destroys objects only at the end of the frame, so `idField?.text` below still
            // reads the old field and carries the typed id into the new one. The password is not
            // carried over.
            if (card != null) Destroy(card.gameObject);
            card = Gui.Card(root, 940f, "Popup_Box_02_DecoLine_Basic", 56, 44, 18f);
            Ui.At(card, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(940f, 0f));
            var title = Gui.Spawn("Title_01_NoDeco_Tangerine", card);
            Ui.Size(title, -1f, 110f);
            var name = Gui.SetText(title, "The shared world");
            if (name != null) { if (Gui.Pro != null && Gui.Pro.wordsOutline != null) name.font = Gui.Pro.wordsOutline; name.color = Color.white; name.fontSize = 52f; }
            // Plays the pop-in only on the first build. Rebuilds after a status change appear
            // without it.
            if (shownBuilt++ == 0) Tween.PopIn(card, 0.38f, 0f, 0.82f);

            if (signingUp && net.Status == NetClient.State.NeedLogin)
            {
                // The form's back action clears the flag and rebuilds, which returns to the login
                // form.
                AccountSignUp.Fill(card, () => { signingUp = false; Build(net); });
                return;
            }
            if (net.Status == NetClient.State.NeedLogin || net.Status == NetClient.State.LoggingIn)
            {
                Gui.Text(card, "Log in with your Ixtera 3D email, or your academy.example username or email.", 28, GuiPro.InkSoft, Tm.TextAlignmentOptions.Center);
                idField = Gui.Field(card, "Username or email", idField?.text, 120, false);
                passwordField = Gui.Field(card, "Password", null, 120, true);
                if (!string.IsNullOrEmpty(net.Message))
                    Gui.Text(card, net.Message, 26, UiTheme.Hex("D04040"), Tm.TextAlignmentOptions.Center);
                var row = Row();
                // During `LoggingIn` the button reads "Logging in..." and cannot be pressed. It
                // becomes pressable again once the status returns to `NeedLogin`.
                var login = Gui.Button(row, net.Status == NetClient.State.LoggingIn ? "Logging in..." : "Log in", ButtonStyle.Go, () => net.Login(idField.text.Trim(), passwordField.text), 96f);
                login.Interactable = net.Status == NetClient.State.NeedLogin;
                login.Why = "logging in";
                Gui.Button(row, "Play offline", ButtonStyle.Secondary, PlayOffline, 96f);
                Gui.Button(row, "Lobby", ButtonStyle.Secondary, ToLobby, 96f);
                var signing = Row();
                Gui.Button(signing, "Create account", ButtonStyle.Gold, () => { signingUp = true; Build(net); }, 84f, 320f);
                Gui.Button(signing, "Forgot password", ButtonStyle.Secondary, () => Application.OpenURL(AccountSignUp.ForgotPage), 84f, 320f);
                LanguageRow(net);
                return;
            }
            // Any other status shows only the client's message, in red when it is `Failed`.
            Ui.Size(Gui.Text(card, net.Message, 30, net.Status == NetClient.State.Failed ? UiTheme.Hex("D04040") : GuiPro.InkSoft,
                Tm.TextAlignmentOptions.Center), -1f, 90f);
            var rowB = Row();
            if (net.Status == NetClient.State.Failed)
                Gui.Button(rowB, "Try again", ButtonStyle.Primary, () => { NetClient.Close(); NetClient.Open(); }, 96f);
            Gui.Button(rowB, "Play offline", ButtonStyle.Secondary, PlayOffline, 96f);
            Gui.Button(rowB, "Lobby", ButtonStyle.Secondary, ToLobby, 96f);
        }

        void LanguageRow(NetClient net)
        {
            var row = Row();
            // The current language's button uses the Go style. Choosing a language rebuilds the
            // card so its text changes at once.
            Gui.Button(row, "English", Lang.Current == "en" ? ButtonStyle.Go : ButtonStyle.Secondary,
                () => { Lang.Set("en"); Build(net); }, 72f, 260f);
            Gui.Button(row, "简体中文", Lang.Current == "zh" ? ButtonStyle.Go : ButtonStyle.Secondary,
                () => { Lang.Set("zh"); Build(net); }, 72f, 260f);
        }

        UiButton ButtonCaptioned(string caption)
        {
            // Returns the first button whose caption matches exactly, or null. The scripted drive
            // uses it to press buttons by caption.
            foreach (var b in card.GetComponentsInChildren<UiButton>()) if (b.Caption == caption) return b;
            return null;
        }

        void ToLobby()
        {
            // `open` is cleared before the destroy, so `IsOpen` is already false when the lobby
            // loads.
            open = null;
            Destroy(gameObject);
            Lobby.BackToLobby();
        }

        // Drives the login card for the online test: screenshots of the card and the
        // caret, then either a sign-up (-signuptest with a username) or a login, with
        // the server's answer logged.
        IEnumerator TestLogin(NetClient net)
        {
            yield return new WaitForSeconds(0.5f);
            ScreenCapture.CaptureScreenshot("shot-online-" + Profile.OnlineTest + "-login.png");
            yield return new WaitForSeconds(0.5f);
            // A word typed into the id box, so its caret is on screen.
            if (idField != null)
            {
                idField.ActivateInputField();
                yield return null;
                idField.text = "caret";
                // Caret position 5 is the end of the five-letter "caret", so the caret is drawn
                // after the word.
                idField.caretPosition = 5;
                // Three frames 0.3 s apart, then the word is cleared and the field left, so the
                // real login starts from an empty id.
                for (int i = 0; i < 3; i++)
                {
                    yield return new WaitForSeconds(0.3f);
                    ScreenCapture.CaptureScreenshot($"shot-online-{Profile.OnlineTest}-caret{i}.png");
                }
                yield return new WaitForSeconds(0.3f);
                idField.text = "";
                idField.DeactivateInputField();
            }

            var a = System.Environment.GetCommandLineArgs();
            // The word after "-signuptest" becomes the new username. The first three input fields
            // get that name and the same password twice.
            int signupAt = System.Array.IndexOf(a, "-signuptest");
            if (signupAt >= 0 && signupAt + 1 < a.Length)
            {
                ButtonCaptioned("Create account")?.OnClick?.Invoke();
                yield return new WaitForSeconds(0.5f);
                var fields = card.GetComponentsInChildren<InputField>();
                Debug.Log($"[Ixtera] signup test: {fields.Length} fields");
                if (fields.Length >= 3) { fields[0].text = a[signupAt + 1]; fields[1].text = "testpass1"; fields[2].text = "testpass1"; }
                ScreenCapture.CaptureScreenshot("shot-online-" + Profile.OnlineTest + "-signup.png");
                yield return new WaitForSeconds(0.5f);
                ButtonCaptioned("Sign up")?.OnClick?.Invoke();
                yield return new WaitForSeconds(3f);
                ScreenCapture.CaptureScreenshot("shot-online-" + Profile.OnlineTest + "-signedup.png");
                yield return new WaitForSeconds(0.5f);
                ButtonCaptioned("Back")?.OnClick?.Invoke();
                yield return new WaitForSeconds(0.5f);
                // Stops here, so a sign-up drive never goes on to the login below.
                yield break;
            }
            // Logs in only if the status is still `NeedLogin`. After 5 s it records whatever
            // status and message the client has reached.
            if (net.Status == NetClient.State.NeedLogin) net.Login(Profile.OnlineTest, "test");
            yield return new WaitForSeconds(5f);
            ScreenCapture.CaptureScreenshot("shot-online-" + Profile.OnlineTest + "-answer.png");
            Debug.Log($"[Ixtera] online test login answer: {net.Status} {net.Message}");
        }

        /// <summary>
        /// Each call adds a new horizontal row at the bottom of the card, 100 units tall with 16
        /// units between its children.
        /// </summary>
        RectTransform Row()
        {
            var row = Ui.Rect(card, "Row");
            Ui.HStack(row, 16f);
            Ui.Size(row, -1f, 100f);
            return row;
        }

        /// <summary>
        /// Closes the connection and drops any shared world, so the World scene starts an offline
        /// session.
        /// </summary>
        void PlayOffline()
        {
            NetClient.Close();
            WorldSession.OfflineChosen = true;
            WorldSession.World = null;
            open = null;
            Destroy(gameObject);
            SceneManager.LoadScene("World");
        }
    }
}
