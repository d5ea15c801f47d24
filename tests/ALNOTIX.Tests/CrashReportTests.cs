/*
 * Checks crash reporting end to end against a diagnostic server on loopback. Each test points
 * ALNOTIX_DIAG_ENDPOINT at that server, triggers CrashReport, and then inspects either the files
 * the server stored or the fallback file written to disk. LocalEndpoint picks a port and starts
 * the server, and SendFromCrashWindow drives the crash window. Every test clears the variable in
 * finally so that later tests see no leftover endpoint.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace ALNOTIX.Tests
{
    public class CrashReportTests
    {
        /// <summary>
        /// Binding a listener to port 0 makes the OS choose a free loopback port, and the probe is
        /// stopped at once so DiagServer can listen on that same port. The server prefix keeps the
        /// trailing slash, but the returned endpoint drops it. The out folder is where the server
        /// writes the reports it receives.
        /// </summary>
        private static string LocalEndpoint(out string folder)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            folder = Path.Combine(EggConfig.StateDirectory, "received");
            DiagServer.Server.Start("http://127.0.0.1:" + port + "/api/diag/", folder);
            return "http://127.0.0.1:" + port + "/api/diag";
        }

        /// <summary>Raises a UI crash, presses send in the crash window and returns its status line.</summary>
        private static string SendFromCrashWindow(string crash)
        {
            // The callback fills status and the method returns it afterwards, so it stays null if
            // the callback never runs.
            string status = null;
            Ui.Run(() =>
            {
                Ui.Answer("CrashForm", f =>
                {
                    Ui.Click(f, "发送诊断信息");
                    // The sixth Label on the form is taken as the status line, so this depends on
                    // the order in which CrashForm adds its labels.
                    status = f.Controls.OfType<Label>().ElementAt(5).Text;
                    f.Close();
                });
                // The stage "ui" is what the first test expects in the report's stage field.
                // Passing true goes through the crash window, whereas the later call with false is
                // answered through message boxes.
                CrashReport.Handle(new InvalidOperationException(crash), "ui", true);
            });
            return status;
        }

        [Fact]
        public void ReportIsSentFromTheCrashWindowAndFromTheFallbackPrompt()
        {
            Ui.FreshState();
            string folder;
            Environment.SetEnvironmentVariable("ALNOTIX_DIAG_ENDPOINT", LocalEndpoint(out folder));
            try
            {
                string status = SendFromCrashWindow("boom in ui");
                string[] stored = Directory.GetFiles(folder);
                string report = File.ReadAllText(Assert.Single(stored));
                // The status line embeds the report id, which must equal the stored file's name
                // without its extension. For example, a stored file named abc.json gives the id
                // abc.
                Assert.Equal("已发送，编号 " + Path.GetFileNameWithoutExtension(stored[0]) + "。谢谢！", status);
                Assert.Contains("\"stage\":\"ui\"", report);
                Assert.Contains("boom in ui", report);
                Assert.Contains("\"wv2\":\"1.0.0-standin\"", report);

                Ui.Run(() =>
                {
                    // The Yes answer is set up before Handle runs, so the fallback prompt sends a
                    // second report and the folder then holds two files.
                    Ui.AnswerMessageBoxes(DialogResult.Yes);
                    CrashReport.Handle(new InvalidOperationException("boom behind"), "background", false);
                });
                Assert.Equal(2, Directory.GetFiles(folder).Length);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ALNOTIX_DIAG_ENDPOINT", null);
            }
        }

        [Fact]
        public void OversizedReportIsRefusedBeforeSending()
        {
            Ui.FreshState();
            string folder;
            Environment.SetEnvironmentVariable("ALNOTIX_DIAG_ENDPOINT", LocalEndpoint(out folder));
            try
            {
                string id, error;
                // The payload holds MaxUploadBytes / 3 copies of a character that takes three
                // bytes in UTF-8, plus a 10-byte JSON wrapper. Even when the limit is not
                // divisible by 3 the total exceeds it; with a limit of 300, for example, that is
                // 300 + 10 = 310 bytes. The empty folder shows the refusal happens before any
                // request is made.
                Assert.False(CrashReport.TryUpload("{\"log\":\"" + new string('字', CrashReport.MaxUploadBytes / 3) + "\"}", out id, out error));
                Assert.Equal("诊断内容过大", error);
                Assert.Empty(Directory.GetFiles(folder));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ALNOTIX_DIAG_ENDPOINT", null);
            }
        }

        [Fact]
        public void FailedSendSavesTheReportInstead()
        {
            Ui.FreshState();
            string folder;
            string endpoint = LocalEndpoint(out folder);
            // Replacing /api/diag with /closed targets a path outside the server's prefix, so the
            // send fails while the server is still running.
            Environment.SetEnvironmentVariable("ALNOTIX_DIAG_ENDPOINT", endpoint.Replace("/api/diag", "/closed"));
            try
            {
                string status = SendFromCrashWindow("boom");
                Assert.StartsWith("发送失败", status);
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // The report is saved on the desktop when that folder exists and in the state
                // directory otherwise. Single requires exactly one match, which is why the file is
                // deleted afterwards.
                string saved = Directory.GetFiles(Directory.Exists(desktop) ? desktop : EggConfig.StateDirectory, "TLRAI诊断-*.txt").Single();
                Assert.Contains("已保存到桌面：" + Path.GetFileName(saved), status);
                Assert.Contains("boom", File.ReadAllText(saved));
                File.Delete(saved);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ALNOTIX_DIAG_ENDPOINT", null);
            }
        }
    }
}
