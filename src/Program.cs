/*
 * Starts the desktop app. It reads the arguments, sets the DLL search rules, hooks crash reporting
 * for UI and background exceptions, and records the run start. It then refuses to start if the
 * file check fails or WebView2 cannot be made available. Before the shell window is built, it
 * waits a bounded time for update data. After the window closes it marks a clean exit and, when
 * the shell asked for it, starts a new process with the same arguments.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace ALNOTIX
{
    internal static class Program
    {
        [STAThread]
        internal static void Main(string[] args)
        {
            // Arguments are parsed before anything else, so the configuration they set (version,
            // debug, update test file) is in place before the first log line or check.
            EggConfig.ParseArgs(args);
            Integrity.HardenDllSearch();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to ThreadException, tagged "ui".
            // Exceptions on other threads reach AppDomain.UnhandledException, tagged "background".
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (object sender, System.Threading.ThreadExceptionEventArgs e) => CrashReport.Handle(e.Exception, "ui", true);
            AppDomain.CurrentDomain.UnhandledException += (object sender, UnhandledExceptionEventArgs e) => CrashReport.Handle(e.ExceptionObject as Exception, "background", false);

            // The three CrashReport calls come before the start line is logged, because that line
            // reads SafeMode.
            CrashReport.TakePreviousRun();
            CrashReport.MarkRunStart();
            CrashReport.NoteStartupAttempt();
            EggLog.Write("start " + AppInfo.Name + " " + EggConfig.AppVersion + (CrashReport.SafeMode ? " (safe mode)" : ""));

            string error;
            if (!Integrity.VerifyFiles(out error))
            {
                EggLog.Write("integrity check failed");
                MessageBox.Show("程序文件已损坏或被修改，无法启动。" + Environment.NewLine + "请重新下载安装 ALNOTIX。" + (string.IsNullOrEmpty(error) ? "" : Environment.NewLine + error),
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Every way out of Main ends in MarkCleanExit, whether it refuses to start here or
                // returns after the window closes.
                CrashReport.MarkCleanExit();
                return;
            }
            if (!Prerequisites.EnsureWebView2())
            {
                CrashReport.MarkCleanExit();
                return;
            }

            UpdateService.Initialize(EggConfig.UpdateTestFile);
            // The update fetch blocks with a limit of 3000 and must finish before ShellForm is
            // created.
            UpdateService.FetchBlocking(3000);

            Application.Run(new ShellForm());
            CrashReport.MarkCleanExit();
            // The restart comes after MarkCleanExit, so the old run is already marked as ended
            // when the new one starts.
            if (ShellForm.RestartRequested) Restart(args);
        }

        /// <summary>
        /// Under Mono the executable is started through the runtime that runs this process.
        /// </summary>
        private static void Restart(string[] args)
        {
            // Each argument is wrapped in quotes and the arguments are joined by spaces. For
            // example, {a, b c} becomes "a" "b c".
            string arguments = "";
            for (int i = 0; i < args.Length; i++) arguments += (i > 0 ? " " : "") + "\"" + args[i] + "\"";
            string exe = Application.ExecutablePath;
            EggLog.Write("restart");
            // Under Mono the current process's main module is the runtime itself. The runtime is
            // started with the quoted executable path first, followed by the original arguments.
            if (Type.GetType("Mono.Runtime") != null)
                Process.Start(Process.GetCurrentProcess().MainModule.FileName, "\"" + exe + "\" " + arguments);
            else
                Process.Start(exe, arguments);
        }
    }
}
