/*
 * Checks the program's start path end to end: a normal start through Program.Main, presses on the
 * main window's title bar, the asset integrity gate, the marker left by an earlier run, the
 * SafeMode counter and the Windows and WebView2 prerequisite checks. Tests that open windows hand
 * their body to Ui.Run so it executes on the shared UI thread. They arm Ui.Answer timers to close
 * or confirm the windows the program opens, because Program.Main blocks until its window closes.
 * Each test begins from Ui.FreshState so files left by an earlier test cannot change the outcome.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ALNOTIX.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartOpensTheMainWindowAndExitsClean()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                // Closes the main window only once the log shows init complete, so Main returns
                // after a full start rather than on the first timer tick.
                Ui.Answer("ShellForm", f => { if (Ui.Log().Contains("init complete")) f.Close(); });
                Program.Main(new string[0]);
            });
            Assert.Contains("webview2 ok: ", Ui.Log());
            Assert.Contains("init complete", Ui.Log());
            // No marker left means the run ended through the clean-exit path, and RestartRequested
            // stays false because nothing asked for a restart.
            Assert.False(File.Exists(CrashReport.MarkerPath));
            Assert.False(ShellForm.RestartRequested);
        }

        [Fact]
        public void TitleBarPressRaisesNothingAndAQuickSecondPressTogglesMaximize()
        {
            Ui.FreshState();
            Ui.Run(() =>
            {
                ShellForm form = Ui.Open();
                // titleBar is private and OnMouseDown is protected, so reflection lets the test
                // press the bar as a click would without moving the mouse.
                Control bar = (Control)typeof(ShellForm).GetField("titleBar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                MethodInfo press = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance);
                PropertyInfo maximized = typeof(Form).GetProperty("MaximizedBounds", BindingFlags.NonPublic | BindingFlags.Instance);
                // Starting from Rectangle.Empty lets the asserts tell whether a press changed
                // MaximizedBounds.
                maximized.SetValue(form, Rectangle.Empty);
                // Both presses have a click count of 1 at the same point, so any maximize has to
                // come from the form pairing two quick single presses itself.
                press.Invoke(bar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 300, 10, 0) });
                Assert.Equal(Rectangle.Empty, maximized.GetValue(form));
                press.Invoke(bar, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 300, 10, 0) });
                Assert.Equal(Screen.FromControl(form).WorkingArea, maximized.GetValue(form));
                form.Close();
            });
            Assert.DoesNotContain("crash:", Ui.Log());
        }

        [Fact]
        public void AlteredOrExtraAssetRefusesTheStart()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string logo = Path.Combine(baseDir, "assets", "logos", "kimi.png");
            string extra = Path.Combine(baseDir, "assets", "extra.js");
            string error;
            Assert.True(Integrity.VerifyFiles(out error));
            byte[] original = File.ReadAllBytes(logo);
            try
            {
                byte[] changed = (byte[])original.Clone();
                // XOR with 1 flips the lowest bit of the last byte, for example 0x00 becomes 0x01,
                // so the length stays the same and only the content differs.
                changed[changed.Length - 1] ^= 1;
                File.WriteAllBytes(logo, changed);
                Assert.False(Integrity.VerifyFiles(out error));
                // Restored at once so that the next failing check is caused by the extra file
                // alone.
                File.WriteAllBytes(logo, original);

                File.WriteAllText(extra, "");
                Assert.False(Integrity.VerifyFiles(out error));
                Ui.FreshState();
                bool refused = false;
                Ui.Run(() =>
                {
                    // The refusal appears as a message box, and confirming it with OK lets Main
                    // return.
                    Ui.Answer("MessageBoxForm", f => { refused = true; f.DialogResult = DialogResult.OK; });
                    Program.Main(new string[0]);
                });
                Assert.True(refused);
                Assert.Contains("integrity check failed", Ui.Log());
                // No init start in the log means the check stops the start before initialisation
                // begins.
                Assert.DoesNotContain("init start", Ui.Log());
                Assert.False(File.Exists(CrashReport.MarkerPath));
            }
            finally
            {
                // Runs whether or not an assert failed, so the asset folder is left as it was for
                // the other tests.
                File.WriteAllBytes(logo, original);
                File.Delete(extra);
            }
        }

        [Fact]
        public void PreviousRunMarkerCountsOnlyARecentUncleanExit()
        {
            Ui.FreshState();
            Assert.False(CrashReport.TakePreviousRun());
            CrashReport.MarkRunStart();
            CrashReport.MarkCleanExit();
            Assert.False(CrashReport.TakePreviousRun());
            // Writes a start marker timestamped ten minutes ago in round-trip format; it is too
            // old to count, but reading it still removes it.
            File.WriteAllText(CrashReport.MarkerPath, DateTime.UtcNow.AddMinutes(-10).ToString("o"));
            Assert.False(CrashReport.TakePreviousRun());
            Assert.False(File.Exists(CrashReport.MarkerPath));

            CrashReport.MarkRunStart();
            // A marker from a start that never reached MarkCleanExit counts once, and reading it
            // deletes it.
            Assert.True(CrashReport.TakePreviousRun());
            Assert.False(File.Exists(CrashReport.MarkerPath));
            string title = null;
            Ui.Run(() =>
            {
                // The second control of CrashForm holds the title it shows.
                Ui.Answer("CrashForm", f => { title = f.Controls[1].Text; f.Close(); });
                CrashReport.NotifyRecoveredIfNeeded();
            });
            Assert.Equal("上次启动异常退出", title);
            Assert.False(CrashReport.HasRecoveredCrash);
        }

        [Fact]
        public void ThirdStartWithoutSuccessTurnsOnSafeMode()
        {
            Ui.FreshState();
            CrashReport.NoteStartupAttempt();
            CrashReport.NoteStartupAttempt();
            Assert.False(CrashReport.SafeMode);
            CrashReport.NoteStartupAttempt();
            Assert.True(CrashReport.SafeMode);
            // A success resets the count, so one attempt afterwards leaves SafeMode off.
            CrashReport.NoteStartupOk();
            Assert.False(CrashReport.SafeMode);
            CrashReport.NoteStartupAttempt();
            Assert.False(CrashReport.SafeMode);
        }

        [Fact]
        public void PrerequisiteGatePassesOnTheStandInWindows10()
        {
            // Expects this environment to report Windows 10 build 19045 and WebView2 to be
            // available.
            Prerequisites.WindowsInfo windows = Prerequisites.DetectWindows();
            Assert.Equal(new Version(10, 0, 19045), windows.Version);
            Assert.Equal("Windows 10", windows.Name);
            Assert.True(Prerequisites.EnsureWebView2());
        }
    }
}
