/*
 * Test helpers that drive the program's windows from one background STA thread, which drains a
 * queue of actions. Run queues a test body onto that thread and blocks the test thread until it
 * finishes. Afterwards it disposes every answer timer and open form, so the next test starts with
 * no windows. Inside a body, Open starts the main window, Post sends page messages through the
 * visible WebView2, Until pumps Windows messages while polling, and Answer arms timers that act on
 * dialogs as they appear. Log reads the shell log file, which is how most waits and asserts
 * observe the program.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ALNOTIX.Tests
{
    /// <summary>
    /// Runs a test's UI on the one STA thread all tests share, starts ShellForm as Program does,
    /// speaks for the page through the WebView2 stand-in and answers the dialogs the program opens.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// Timers armed by Answer; Run disposes and clears them after each body, so an answer never
        /// carries over into the next test.
        /// </summary>
        private static readonly List<System.Windows.Forms.Timer> answers = new List<System.Windows.Forms.Timer>();
        /// <summary>
        /// Queue of bodies that the UI thread takes in order; Run adds one and waits for it.
        /// </summary>
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        /// <summary>
        /// Mono's WinForms marshals every posted continuation to the first UI thread, so all tests
        /// share one.
        /// </summary>
        private static readonly Thread uiThread = StartUiThread();

        private static Thread StartUiThread()
        {
            Thread thread = new Thread(() =>
            {
                // Installs a WinForms synchronization context so awaits and posted work inside a
                // body resume on this thread.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // GetConsumingEnumerable blocks while the queue is empty, so the thread stays
                // alive for the whole test run and runs bodies one at a time.
                foreach (Action action in work.GetConsumingEnumerable()) action();
            });
            // WinForms controls expect a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            // Background, so the endless loop does not keep the test process alive.
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        internal static void Run(Action body)
        {
            Exception error = null;
            ManualResetEvent done = new ManualResetEvent(false);
            work.Add(() =>
            {
                // The exception is stored rather than thrown, so the cleanup below always runs and
                // the error still reaches the waiting test thread.
                try { body(); }
                catch (Exception ex) { error = ex; }
                finally
                {
                    foreach (System.Windows.Forms.Timer timer in answers) timer.Dispose();
                    answers.Clear();
                    // Copied to a list first, because disposing a form removes it from OpenForms
                    // during the loop.
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToList()) open.Dispose();
                    done.Set();
                }
            });
            // A body still running after 60 seconds fails the test with a timeout.
            if (!done.WaitOne(60000)) throw new TimeoutException("UI thread hung");
            // Wrapped so that the UI-thread exception stays available as the inner exception.
            if (error != null) throw new Exception("UI thread failed: " + error.Message, error);
        }

        internal static void Until(Func<bool> condition, int timeoutMs = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Must run on the UI thread: DoEvents pumps that thread's messages, so timers,
            // navigation and page messages advance while the condition is polled about every 5 ms.
            while (!condition())
            {
                // Appends the last 1500 characters of the log; for a 4000-character log the
                // excerpt starts at 2500, and a shorter log is shown whole.
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("condition not met; log: " + Log().Substring(Math.Max(0, Log().Length - 1500)));
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>Empties the state folder (XDG_DATA_HOME points it at a temporary one).</summary>
        internal static void FreshState()
        {
            if (Directory.Exists(EggConfig.StateDirectory)) Directory.Delete(EggConfig.StateDirectory, true);
            Directory.CreateDirectory(EggConfig.StateDirectory);
            // Static flags survive between tests, so they are reset along with the files;
            // NoteStartupOk also clears the startup attempt count.
            ShellForm.RestartRequested = false;
            CrashReport.NoteStartupOk();
        }

        internal static string Log()
        {
            string log = File.Exists(EggConfig.ShellLogPath) ? File.ReadAllText(EggConfig.ShellLogPath) : "";
            // Replaces the Bellevio host with a fixed marker, so logged addresses for it read the
            // same in every assert.
            return log.Replace(EggConfig.HostOf(EggConfig.BellevioUrl), "<bellevio>");
        }

        internal static ShellForm Open(params string[] args)
        {
            // Arguments are parsed first, then the update service is set up, and only then is the
            // form created.
            EggConfig.ParseArgs(args);
            UpdateService.Initialize(EggConfig.UpdateTestFile);
            ShellForm form = new ShellForm();
            form.Show();
            // Both waits also end if the form closes itself, as a timing run does, so Open does
            // not hang on a disposed window.
            Until(() => Log().Contains("init complete") || form.IsDisposed);
            // IsDisposed is tested first, so Visible is never called on a disposed form.
            Until(() => form.IsDisposed || Loaded(Visible(form)));
            return form;
        }

        internal static bool Loaded(WebView2 view)
        {
            // about:blank counts as not loaded, so this is true only once a real page has been
            // navigated to.
            return view != null && view.CoreWebView2 != null && view.CoreWebView2.Source != "about:blank";
        }

        internal static WebView2 View(Form form, string name)
        {
            // Searches all nested controls; Single fails unless exactly one control has that name.
            return (WebView2)form.Controls.Find(name, true).Single();
        }

        internal static WebView2 Visible(Form form)
        {
            // Unnamed views are skipped; SingleOrDefault returns null when none is shown and
            // throws if two named views are visible at once.
            return Views(form).SingleOrDefault(v => v.Visible && v.Name.Length > 0);
        }

        internal static List<WebView2> Views(Control parent)
        {
            List<WebView2> views = new List<WebView2>();
            foreach (Control child in parent.Controls)
            {
                // Never looks inside a WebView2, only through other containers.
                if (child is WebView2) views.Add((WebView2)child);
                else views.AddRange(Views(child));
            }
            return views;
        }

        /// <summary>The last message of that type the program posted to the page.</summary>
        internal static string Last(WebView2 view, string type)
        {
            // Matches on the JSON prefix with type as the first property, and returns an empty
            // string when nothing of that type was posted.
            return view.CoreWebView2.Posted.LastOrDefault(m => m.StartsWith("{\"type\":\"" + type + "\"")) ?? "";
        }

        /// <summary>The active page posts a message, as the drawer does.</summary>
        internal static void Post(Form form, string message)
        {
            Visible(form).CoreWebView2.PostFromPage(message);
            // Lets the program handle the message before the caller checks its effects.
            Application.DoEvents();
        }

        /// <summary>Answers every dialog of the given type that opens while it is armed.</summary>
        internal static System.Windows.Forms.Timer Answer(string formType, Action<Form> answer)
        {
            // Every 30 ms the timer checks all visible forms whose class name matches; it keeps
            // answering until it is disposed or stopped, so one call covers repeated dialogs.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 30 };
            timer.Tick += (s, e) =>
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().ToList())
                    if (open.GetType().Name == formType && open.Visible) answer(open);
            };
            timer.Start();
            answers.Add(timer);
            return timer;
        }

        internal static void Click(Control parent, string text)
        {
            // Only direct child buttons are searched, and exactly one of them must carry the text.
            parent.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        internal static string Texts(Control parent)
        {
            // Each control contributes its text, a bar and the joined texts of its children,
            // recursively; a parent holding buttons A and B with no children gives A||B|.
            return string.Join("|", parent.Controls.Cast<Control>().Select(c => c.Text + "|" + Texts(c)));
        }

        internal static System.Windows.Forms.Timer AnswerMessageBoxes(DialogResult result)
        {
            // Setting DialogResult closes a modally shown box with that result.
            return Answer("MessageBoxForm", f => f.DialogResult = result);
        }
    }
}
