/*
 * Builds the in-game sign up form and sends its details to the website that sits beside the game
 * server. Endpoint derives the site address from NetClient.Url, and ForgotPage is built from
 * Endpoint in turn. Fill lays out the fields and buttons. Its Sign up handler checks the passwords
 * locally, turns the button off and serializes a SignUpBody. Post sends that body and hands Fill's
 * callback an ok flag and a message to show through Say.
 */
using System;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Ixtera.View
{
    /// <summary>
    /// The sign up form, inside the game. It posts the email and password to the
    /// site's sign up route and shows the server's answer.
    /// </summary>
    public static class AccountSignUp
    {
        /// <summary>Turns our game server address into the site's page address.</summary>
        public static string Endpoint(string route)
        {
            string site = NetClient.Url.Replace("wss://", "https://")
                                       .Replace("ws://", "http://").TrimEnd('/');
            if (!site.EndsWith("/a3d")) site += "/a3d";
            return site + "/" + route;
        }

        /// <summary>The site's own page for getting into an account you can't sign into.</summary>
        public static string ForgotPage => Endpoint("x").Replace("/a3d/x", "/signup/#forgot");

        /// <summary>Fills a card with the sign up form: email, password, go.</summary>
        public static void Fill(RectTransform card, Action back)
        {
            Ui.Size(Gui.Text(card, "Create an account", 44, GuiPro.Ink,
                     TMPro.TextAlignmentOptions.Center, false, false), -1, 60);
            Ui.Size(Gui.Text(card, "Free, with your email. Lorvilor students don't need one: "
                                 + "log in with learn.lorvilor.example.", 24, GuiPro.InkSoft,
                     TMPro.TextAlignmentOptions.Center, false, false), -1, -1);
            InputField email = Gui.Field(card, "Email", null, 120, false);
            email.contentType = InputField.ContentType.EmailAddress;
            InputField pass  = Gui.Field(card, "Password (8 or more)", null, 200, true);
            InputField passAgain = Gui.Field(card, "The same password again", null, 200, true);
            var msg = Gui.Text(card, "", 24, GuiPro.InkSoft, TMPro.TextAlignmentOptions.Center, false, false);
            Ui.Size(msg, -1, 70);
            RectTransform row = Ui.Rect(card, "Row");
            Ui.HStack(row, 16, 0, TextAnchor.MiddleCenter);
            Ui.Size(row, -1, 100);
            // The variable is declared before the button exists so the click handler can refer to
            // the button it belongs to.
            UiButton go = null;
            go = Gui.Button(row, "Sign up", ButtonStyle.Go, () =>
            {
                // The mismatch check runs before the length check, so two short passwords that
                // differ report the mismatch. The email is only trimmed, not checked.
                if (pass.text != passAgain.text) { Say(msg, false, "The two passwords are not the same."); return; }
                if (pass.text.Length < 8) { Say(msg, false, "The password needs at least 8 characters."); return; }
                Say(msg, true, "Sending...");
                // The button stays off until the answer arrives, so repeated clicks cannot send
                // duplicate posts.
                go.Interactable = false;
                string body = JsonUtility.ToJson(new SignUpBody
                    { email = email.text.Trim(), password = pass.text });
                Post("signup", body, (ok, text) =>
                {
                    // Unity objects compare equal to null once destroyed, so this skips the update
                    // when the form has been closed.
                    if (msg == null) return;   // left before the answer came
                    go.Interactable = true;
                    Say(msg, ok, text);
                    // The passwords are cleared only on success, so a failed attempt can be
                    // retried without retyping.
                    if (ok) { pass.text = ""; passAgain.text = ""; }
                });
            }, 96f, 240);
            go.Why = "sending";
            Gui.Button(row, "Back", ButtonStyle.Secondary, back, 96, 200);
        }

        static void Say(TMPro.TextMeshProUGUI msg, bool ok, string text)
        {
            msg.text = text;
            msg.color = ok ? UiTheme.Hex("2E7D32") : UiTheme.Hex("D04040");
        }

        static void Post(string route, string json, Action<bool, string> done)
        {
            var req = new UnityWebRequest(Endpoint(route), "POST")
            {
                uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json)),
                downloadHandler = new DownloadHandlerBuffer(),
                timeout = 30,
            };
            req.SetRequestHeader("Content-Type", "application/json");
            req.SendWebRequest().completed += _ =>
            {
                Answer a = null;
                // A failed request, a body that will not parse, or a missing message all fall back
                // to the fixed text below, with ok false unless the server said ok.
                if (req.result == UnityWebRequest.Result.Success)
                    try { a = JsonUtility.FromJson<Answer>(req.downloadHandler.text); }
                    catch { }
                done(a != null && a.ok, a?.message ?? "Could not reach the server. Try again in a moment.");
                // The request is disposed only after the callback has read its result.
                req.Dispose();
            };
        }

        /// <summary>
        /// JsonUtility matches public field names to JSON keys, so these names must match the
        /// server's keys exactly.
        /// </summary>
        [Serializable] class Answer { public bool ok; public string message; }
        [Serializable] class SignUpBody { public string email, password; }
    }
}
