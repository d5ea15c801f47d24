/*
 * Drives the support window, the clearing of login data and the app reset through messages posted
 * the way the page would post them, then checks the files left on disk. Each body runs on the
 * shared UI thread through Ui.Run. Message boxes the program raises are answered by timers from
 * Ui.AnswerMessageBoxes, which stay armed until the Run ends or they are stopped.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ALNOTIX.Tests
{
    public class SupportResetTests
    {
        /// <summary>
        /// The cookie jar that the tests fill with one tab-separated session line and later check
        /// for emptiness.
        /// </summary>
        private static string CookieFile
        {
            get { return Path.Combine(EggConfig.WebViewDataDirectory, "cookies.txt"); }
        }

        [Fact]
        public void SupportOpensOneWindowOnItsOwnProfile()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                Ui.Post(form, "open-support");
                SupportForm support = Application.OpenForms.OfType<SupportForm>().Single();
                WebView2 view = Ui.Views(support).Single();
                Ui.Until(() => Ui.Loaded(view));
                // The view's address must equal the trimmed contents of support/support.txt next
                // to the test binaries.
                Assert.Equal(File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "support", "support.txt")).Trim(), view.Source.ToString());
                Assert.True(Directory.Exists(EggConfig.SupportProfileDirectory));
                // Searches the buttons one level inside each top-level control for the one whose
                // accessible name matches; Single fails if there is none or more than one.
                Button help = form.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<Button>()).Single(b => b.AccessibleName == "在线客服");
                help.PerformClick();
                Ui.Post(form, "open-support");
                // Both the button click and a second message must bring back the same SupportForm
                // instead of opening another one.
                Assert.Same(support, Application.OpenForms.OfType<SupportForm>().Single());
                form.Close();
            });
        }

        [Fact]
        public void ClearingLoginDataEmptiesTheCookieJarOnlyWhenConfirmed()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                File.WriteAllText(CookieFile, "chatgpt.com\tx\tv\tsession\n");
                // Declines the confirmation, so the cookie file has to keep its content.
                System.Windows.Forms.Timer no = Ui.AnswerMessageBoxes(DialogResult.No);
                Ui.Post(form, "login-clear");
                Assert.NotEqual("", File.ReadAllText(CookieFile));
                // Stopping the No timer before arming Yes keeps two timers from answering the same
                // box.
                no.Stop();
                // An open popup lets the test check that clearing login data also closes popups.
                Ui.Visible(form).CoreWebView2.RequestNewWindow("https://accounts.example/login");
                Ui.Until(() => Application.OpenForms.OfType<PopupForm>().Any());
                Ui.AnswerMessageBoxes(DialogResult.Yes);
                Ui.Post(form, "login-clear");
                // The test waits for the log entry before it reads the file.
                Ui.Until(() => Ui.Log().Contains("login-data-cleared"));
                Assert.Equal("", File.ReadAllText(CookieFile));
                Assert.Empty(Application.OpenForms.OfType<PopupForm>());
                form.Close();
            });
            Ui.Run(() =>
            {
                // With --egg-debug, the same confirmed clear and reset requests are expected to
                // leave the cookies and the window untouched.
                ShellForm form = Ui.Open("--egg-debug");
                File.WriteAllText(CookieFile, "chatgpt.com\tx\tv\tsession\n");
                Ui.AnswerMessageBoxes(DialogResult.Yes);
                Ui.Post(form, "login-clear");
                Ui.Post(form, "app-reset");
                Assert.NotEqual("", File.ReadAllText(CookieFile));
                Assert.False(form.IsDisposed);
                form.Close();
            });
        }

        [Fact]
        public void ResetDeletesStoredFilesAndAsksForARestart()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                // Adding a favorite, selecting a site and removing one give the program stored
                // data to delete.
                Ui.Post(form, "favorite-add:kimi");
                Ui.Post(form, "select-grok");
                Ui.Post(form, "site-remove|kimi");
                Directory.CreateDirectory(EggConfig.IconsDirectory);
                File.WriteAllText(EggConfig.StateFilePath, "{}");
                File.WriteAllText(CookieFile, "chatgpt.com\tx\tv\tsession\n");
                Ui.AnswerMessageBoxes(DialogResult.Yes);
                Ui.Post(form, "app-reset");
                // After a confirmed reset the window closes itself, and the wait ends once it is
                // disposed.
                Ui.Until(() => form.IsDisposed);
            });
            Assert.True(ShellForm.RestartRequested);
            Assert.False(File.Exists(EggConfig.SitesFilePath));
            Assert.False(File.Exists(EggConfig.FavoritesFilePath));
            Assert.False(File.Exists(EggConfig.StateFilePath));
            Assert.False(File.Exists(EggConfig.UsageFilePath));
            Assert.False(Directory.Exists(EggConfig.IconsDirectory));
            // The cookie file still exists, since ReadAllText would throw otherwise, but it is
            // empty.
            Assert.Equal("", File.ReadAllText(CookieFile));
        }
    }
}
