/*
 * Runs the shell form against prepared cookie and state files to check the unlock flow. It covers
 * sign-ins found in cookies.txt at start, the fifth sign-in unlocking and showing a toast, the
 * debug cookie export and simulated state, and the animation overlay that ends on the Bellevio
 * site. SignedIn builds tab-separated host, name, value and expiry lines from each rule's first
 * domain and required cookies. WriteUnlockedState writes a state file that is already unlocked,
 * with or without the animation marked as watched.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ALNOTIX.Tests
{
    public class EggTests
    {
        /// <summary>
        /// Thirty days after the tests start, in UTC ISO text, so every generated cookie stays
        /// unexpired while the tests run.
        /// </summary>
        private static readonly string Later = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-ddTHH:mm:ssZ");

        private static void WriteCookies(params string[] lines)
        {
            Directory.CreateDirectory(EggConfig.WebViewDataDirectory);
            File.WriteAllLines(Path.Combine(EggConfig.WebViewDataDirectory, "cookies.txt"), lines);
        }

        private static string[] SignedIn(params string[] sites)
        {
            // Yields one line per required cookie of each site, with the host taken from the
            // rule's first domain and the value v; a rule with two required cookies gives two
            // lines.
            return sites.SelectMany(site => EggConfig.LoginRules.Single(r => r.Id == site).RequiredCookies
                .Select(name => EggConfig.HostOf(EggConfig.LoginRules.Single(r => r.Id == site).Domains[0]) + "\t" + name + "\tv\t" + Later)).ToArray();
        }

        private static void WriteUnlockedState(bool watched)
        {
            File.WriteAllText(EggConfig.StateFilePath, "{\"version\":1,\"loggedIn\":[\"chatgpt\",\"gemini\",\"claude\",\"grok\",\"doubao\"],"
                + "\"unlocked\":true,\"unlockToastShown\":true,\"animationWatched\":" + (watched ? "true" : "false") + "}");
        }

        private static WebView2 OpenOverlay(ShellForm form)
        {
            Ui.Post(form, "egg-open");
            // The overlay is the only view with an empty Name; Single fails if there is none or
            // more than one.
            WebView2 overlay = Ui.Views(form).Single(v => v.Name == "");
            Ui.Until(() => overlay.Visible && Ui.Loaded(overlay));
            return overlay;
        }

        /// <summary>
        /// Hosts are compared ignoring case, so the check does not depend on how the address was
        /// written.
        /// </summary>
        private static bool ShowsBellevio(WebView2 view)
        {
            return view.Source != null && string.Equals(view.Source.Host, EggConfig.HostOf(EggConfig.BellevioUrl), StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void SignInIsFoundFromCookiesAtStart()
        {
            Ui.FreshState();
            // Adds an expired SID line and a session SSID line for google.com; only chatgpt ends
            // up in loggedIn.
            WriteCookies(SignedIn("chatgpt").Concat(new[] { "google.com\tSID\tv\t2001-01-01T00:00:00Z", "google.com\tSSID\tv\tsession" }).ToArray());
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                Ui.Until(() => File.Exists(EggConfig.StateFilePath));
                form.Close();
            });
            string state = File.ReadAllText(EggConfig.StateFilePath);
            Assert.Contains("\"loggedIn\":[\"chatgpt\"]", state);
            Assert.Contains("\"unlocked\":false", state);
            // 1/5 is one signed-in site against the default threshold of five.
            Assert.Contains("egg state: 1/5 unlocked=False", Ui.Log());
        }

        [Fact]
        public void FifthSignInUnlocksAndShowsTheToast()
        {
            Ui.FreshState();
            WriteCookies(SignedIn("chatgpt", "gemini", "claude", "grok"));
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                Ui.Until(() => Ui.Log().Contains("egg state: 4/5"));
                // doubao's cookies are appended while the form runs, and selecting doubao must
                // pick them up to reach 5/5.
                File.AppendAllLines(Path.Combine(EggConfig.WebViewDataDirectory, "cookies.txt"), SignedIn("doubao"));
                Ui.Post(form, "select-site|doubao");
                WebView2 page = Ui.View(form, "site");
                Ui.Until(() => Ui.Last(page, "toast") != "");
                Assert.Equal("{\"type\":\"toast\",\"show\":true,\"justUnlocked\":true}", Ui.Last(page, "toast"));
                Assert.Contains("\"egg\":{\"count\":5,\"required\":5,\"unlocked\":true", Ui.Last(page, "state"));
                // After the toast is reported shown and then dismissed, the state file records
                // unlockToastShown as true.
                Ui.Post(form, "egg-toast-shown");
                Ui.Post(form, "egg-toast-dismiss");
                Assert.Equal("{\"type\":\"toast\",\"show\":false}", Ui.Last(page, "toast"));
                form.Close();
            });
            string state = File.ReadAllText(EggConfig.StateFilePath);
            Assert.Contains("\"unlocked\":true,\"unlockToastShown\":true", state);
        }

        [Fact]
        public void CookieExportLogsNamesAndCloses()
        {
            Ui.FreshState();
            WriteCookies(SignedIn("chatgpt"));
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open("--egg-debug", "--egg-export-cookies", "chatgpt.com");
                Ui.Until(() => form.IsDisposed);
            });
            // count=2 matches the two lines SignedIn writes for chatgpt. The log holds names and
            // expiries, and the missing "\tv\t" shows the cookie values are left out.
            Assert.Contains("cookie export start: https://chatgpt.com count=2", Ui.Log());
            Assert.Contains("cookie export: domain=chatgpt.com name=__Secure-next-auth.session-token.1 expires=", Ui.Log());
            Assert.DoesNotContain("\tv\t", Ui.Log());
        }

        [Fact]
        public void DebugStateA4SimulatesTheFifthSignInWithoutWriting()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open("--egg-debug", "--egg-debug-state=A4");
                WebView2 page = Ui.Visible(form);
                Assert.Contains("\"egg\":{\"count\":4,\"required\":5,\"unlocked\":false", Ui.Last(page, "state"));
                // The protected ProcessCmdKey is invoked through reflection with Ctrl+Shift+U,
                // which under debug state A4 moves the count from 4 to 5.
                Message message = new Message();
                typeof(ShellForm).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(form, new object[] { message, Keys.Control | Keys.Shift | Keys.U });
                Assert.Contains("\"egg\":{\"count\":5,\"required\":5,\"unlocked\":true", Ui.Last(page, "state"));
                Assert.Equal("{\"type\":\"toast\",\"show\":true,\"justUnlocked\":true}", Ui.Last(page, "toast"));
                Ui.Post(form, "egg-toast-dismiss");
                form.Close();
            });
            // The simulated unlock writes nothing, so the state file still does not exist
            // afterwards.
            Assert.False(File.Exists(EggConfig.StateFilePath));
        }

        [Fact]
        public void AnimationWithoutReadyFallsBackToTheBellevioSite()
        {
            Ui.FreshState();
            WriteUnlockedState(false);
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                WebView2 overlay = OpenOverlay(form);
                // The overlay loads the animation file from the tlr-egg.local host.
                Assert.Equal("https://tlr-egg.local/" + EggConfig.AnimationFileName, overlay.Source.ToString());
                Assert.Contains("AI全明星", Ui.Texts(form));
                // With no ready message from the page, the overlay hides within 6000 ms and logs a
                // ready timeout. The site view then shows Bellevio, and animationWatched stays
                // false.
                Ui.Until(() => !overlay.Visible, 6000);
                Assert.Contains("allstar failed: ready timeout", Ui.Log());
                Ui.Until(() => Ui.Visible(form).Name == "site" && ShowsBellevio(Ui.Visible(form)));
                form.Close();
            });
            Assert.Contains("\"animationWatched\":false", File.ReadAllText(EggConfig.StateFilePath));
        }

        [Fact]
        public void EnteredAnimationIsRecordedAndOpensBellevioAndReplays()
        {
            Ui.FreshState();
            WriteUnlockedState(false);
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                WebView2 overlay = OpenOverlay(form);
                // enter is posted twice but logged once.
                overlay.CoreWebView2.PostFromPage("ready");
                overlay.CoreWebView2.PostFromPage("enter");
                overlay.CoreWebView2.PostFromPage("enter");
                Ui.Until(() => !overlay.Visible);
                Assert.True(ShowsBellevio(Ui.Visible(form)));
                Assert.Equal(1, Ui.Log().Split('\n').Count(l => l.Contains("allstar enter")));

                // Replay reopens the overlay with ?replay=1; ready followed by close hides it and
                // leaves Bellevio showing.
                Ui.Post(form, "egg-replay");
                Ui.Until(() => overlay.Visible && overlay.Source.Query == "?replay=1");
                overlay.CoreWebView2.PostFromPage("ready");
                overlay.CoreWebView2.PostFromPage("close");
                Ui.Until(() => !overlay.Visible);
                Assert.True(ShowsBellevio(Ui.Visible(form)));
                form.Close();
            });
            // Entering the animation earlier in this test marks it as watched in the state file.
            Assert.Contains("\"animationWatched\":true", File.ReadAllText(EggConfig.StateFilePath));
        }
    }
}
