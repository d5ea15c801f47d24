/*
 * Checks how messages from the visible page change the shown view and how selections are counted
 * and reused on the next start. It also covers how favorites are stored and posted back, which
 * page origins may send messages, how new-window requests become popups and what a timing run
 * logs. Each test opens the main window through Ui.Open on a fresh state folder and waits with
 * Ui.Until, because views load asynchronously after a message is handled. Where a test calls
 * Ui.Run twice, the state folder is kept between the runs, so the second start sees what the first
 * one saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace ALNOTIX.Tests
{
    public class SwitchingTests
    {
        /// <summary>
        /// Compares hosts only, ignoring case, so a difference in path or scheme in the loaded
        /// address does not matter.
        /// </summary>
        private static bool IsBellevio(WebView2 view)
        {
            return string.Equals(EggConfig.HostOf(view.Source.ToString()), EggConfig.HostOf(EggConfig.BellevioUrl), StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void PageMessagesSwitchViewsRecordUsageAndRestartOpensTheMostUsed()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                Ui.Post(form, "select-chatgpt");
                // Waits until the chatgpt view is both shown and past about:blank.
                Ui.Until(() => Ui.Loaded(Ui.Visible(form)) && Ui.Visible(form).Name == "chatgpt");
                Assert.Equal("https://chatgpt.com/", Ui.Visible(form).Source.ToString());
                Ui.Post(form, "select-site|kimi");
                Ui.Until(() => Ui.Visible(form).Name == "site" && Ui.Visible(form).Source.Host == "kimi.com");
                // Selecting kimi while it is already shown still counts, which is why the usage
                // file is expected to hold kimi with 2.
                Ui.Post(form, "select-site|kimi");
                Ui.Post(form, "select-site|tlr");
                // The tlr entry is expected to load the Bellevio host in the shared site view.
                Ui.Until(() => IsBellevio(Ui.View(form, "site")));
                Ui.Post(form, "select-grok");
                Ui.Until(() => Ui.Visible(form).Name == "grok");
                form.Close();
            });
            // Usage is saved as one key and count per line, separated by a tab; grok is not
            // checked.
            string usage = File.ReadAllText(EggConfig.UsageFilePath);
            Assert.Contains("chatgpt\t1", usage);
            Assert.Contains("kimi\t2", usage);
            Assert.Contains("tlr\t1", usage);
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                // With kimi counted twice and the others once, the next start opens the most used
                // entry, which is the site view on kimi.
                Assert.Equal("site", Ui.Visible(form).Name);
                Assert.Equal("https://kimi.com/", Ui.Visible(form).Source.ToString());
                form.Close();
            });
        }

        [Fact]
        public void AutoOpenAndTogglePaneGoToChatGptAndBack()
        {
            Ui.FreshState();
            // Set before the window opens, so the start goes straight to the chatgpt view.
            Environment.SetEnvironmentVariable("GPT_SHELL_AUTOOPEN", "1");
            try
            {
                Ui.Run(() =>
                {
                    ShellForm form = Ui.Open();
                    Ui.Until(() => Ui.Loaded(Ui.View(form, "chatgpt")) && Ui.Visible(form).Name == "chatgpt");
                    Ui.Post(form, "select-grok");
                    Ui.Until(() => Ui.Loaded(Ui.Visible(form)) && Ui.Visible(form).Name == "grok");
                    // The first toggle shows chatgpt, and the second goes back to the view shown
                    // before it, grok.
                    Ui.Post(form, "toggle-gpt-pane");
                    Ui.Until(() => Ui.Visible(form).Name == "chatgpt");
                    Ui.Post(form, "toggle-gpt-pane");
                    Ui.Until(() => Ui.Visible(form).Name == "grok");
                    form.Close();
                });
            }
            finally
            {
                // Environment variables are process-wide, so it is cleared even on failure to keep
                // later tests from starting on chatgpt.
                Environment.SetEnvironmentVariable("GPT_SHELL_AUTOOPEN", null);
            }
        }

        [Fact]
        public void FavoritesAreKeptAndPostedToThePage()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                Ui.Post(form, "favorite-add:claude");
                // An unknown key is dropped, so the posted list holds only claude.
                Ui.Post(form, "favorite-add:no-such-site");
                Assert.Equal("{\"type\":\"favorites\",\"items\":[\"claude\"]}", Ui.Last(Ui.Visible(form), "favorites"));
                form.Close();
            });
            // Favorites are stored one key per line and carry over into the next start.
            Assert.Equal(new[] { "claude" }, File.ReadAllLines(EggConfig.FavoritesFilePath));
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                Ui.Post(form, "favorite-remove:claude");
                Assert.Equal("{\"type\":\"favorites\",\"items\":[]}", Ui.Last(Ui.Visible(form), "favorites"));
                form.Close();
            });
            // Removing the last favorite leaves an empty file rather than deleting it, because
            // ReadAllLines would throw otherwise.
            Assert.Empty(File.ReadAllLines(EggConfig.FavoritesFilePath));
        }

        [Fact]
        public void MessagesFromPagesOffTheAllowedHostsAreRejected()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                WebView2 page = Ui.Visible(form);
                // The allowed host appears only in the path, so a check on the page's host has to
                // reject the message.
                page.CoreWebView2.Navigate("https://evil.example/chat.deepseek.com");
                Ui.Until(() => page.Source.Host == "evil.example");
                Ui.Post(form, "select-chatgpt");
                Assert.Contains("web message rejected: origin", Ui.Log());
                // A rejected message must not change the shown view.
                Assert.Same(page, Ui.Visible(form));

                // A subdomain of an allowed host is accepted, and the same message now switches to
                // chatgpt.
                page.CoreWebView2.Navigate("https://cdn.chat.deepseek.com/");
                Ui.Until(() => page.Source.Host == "cdn.chat.deepseek.com");
                Ui.Post(form, "select-chatgpt");
                Ui.Until(() => Ui.Visible(form).Name == "chatgpt");
                form.Close();
            });
        }

        [Fact]
        public void NewWindowRequestsOpenPopupsOnTheSharedProfile()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                Assert.True(Ui.Visible(form).CoreWebView2.RequestNewWindow("https://accounts.example/login"));
                PopupForm popup = null;
                Ui.Until(() => (popup = Application.OpenForms.OfType<PopupForm>().FirstOrDefault()) != null);
                WebView2 popupView = Ui.Views(popup).Single();
                Ui.Until(() => Ui.Loaded(popupView));
                Assert.Equal("https://accounts.example/login", popupView.Source.ToString());
                // A popup's own new-window request opens a second PopupForm rather than loading
                // inside the first.
                Assert.True(popupView.CoreWebView2.RequestNewWindow("https://accounts.example/second"));
                Ui.Until(() => Application.OpenForms.OfType<PopupForm>().Count() == 2);
                form.Close();
            });
        }

        [Fact]
        public void TimingRunLogsEverySiteAndCloses()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open("--egg-debug", "--egg-timing");
                // The timing run closes the form on its own, so the wait is for disposal, with 20
                // seconds instead of the default 5.
                Ui.Until(() => form.IsDisposed, 20000);
            });
            string[] lines = File.ReadAllLines(EggConfig.ShellLogPath).Where(l => l.Contains("[timing] ")).ToArray();
            // One line is expected per entry of AiUrls plus a closing summary: with 8 URLs that
            // makes 9 lines, the last one naming the slowest.
            Assert.Equal(EggConfig.AiUrls.Count + 1, lines.Length);
            Assert.Contains("[timing] kimi https://kimi.com ok=1", string.Join("\n", lines));
            Assert.Contains("[timing] slowest=", lines.Last());
        }
    }
}
