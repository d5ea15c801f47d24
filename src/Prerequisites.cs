/*
 * Checks at startup that the machine can run the WebView2 runtime, and installs the runtime when
 * it is missing. DetectWindows takes the highest of three version sources, and EnsureWebView2 uses
 * that to turn away anything below Windows 10 with a message. Otherwise it asks the runtime
 * library for the installed version. If none is found and the user agrees, it downloads the
 * bootstrapper from the primary URL and then the fallback, keeps a file only when its SHA-256
 * matches the pinned digest, runs it silently, deletes it and checks again. Every false return has
 * been logged through EggLog, so callers should continue only on true.
 */
using System;
using System.Windows.Forms;

namespace ALNOTIX
{
    internal static class Prerequisites
    {
        // WebView2 bootstrapper: own mirror first, Microsoft's link as the fallback.
        const string BootstrapperUrl = "https://downloads.example/redist/MicrosoftEdgeWebview2Setup.exe";
        /// <summary>
        /// Tried only when the primary download fails or its hash does not match; both sources are
        /// checked against the same digest.
        /// </summary>
        const string BootstrapperFallback = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        /// <summary>
        /// Hex SHA-256 digest; HashMatches compares it case-insensitively.
        /// </summary>
        const string BootstrapperSha256 = "ca4c9016c70e2184c5e231662e0e98abf4826647180ef3faab32fcb1ca2ec15e";
        const string DownloadPage = "https://downloads.example/download";

        /// <summary>
        /// Result of DetectWindows; ToString goes into the log and the unsupported-system message,
        /// e.g. "Windows 10 10.0.19045 (rtl=..., registry=..., env=...)".
        /// </summary>
        internal sealed class WindowsInfo
        {
            internal Version Version;
            internal string Name;
            /// <summary>
            /// Lists each source's version, with "?" for a source that could not be read.
            /// </summary>
            internal string Detail;
            public override string ToString() { return Name + " " + Version + " (" + Detail + ")"; }
        }

        /// <summary>
        /// Returns zero on success; DetectWindows uses the struct only in that case.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("ntdll.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

        /// <summary>
        /// Sequential Unicode layout so the struct marshals as the native wide-character
        /// OSVERSIONINFOEX, with szCSDVersion as an inline 128-character buffer.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential,
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        struct OSVERSIONINFOEX
        {
            public int dwOSVersionInfoSize;
            public int dwMajorVersion;
            public int dwMinorVersion;
            public int dwBuildNumber;
            public int dwPlatformId;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szCSDVersion;
            public ushort wServicePackMajor;
            public ushort wServicePackMinor;
            public ushort wSuiteMask;
            public byte wProductType;
            public byte wReserved;
        }

        /// <summary>
        /// Reads three sources and keeps the highest, so one source that reports a lower version
        /// cannot hide a newer system. Failures of the native call or the registry read are
        /// swallowed and leave that source null.
        /// </summary>
        internal static WindowsInfo DetectWindows()
        {
            Version rtl = null;
            Version registry = null;
            Version env = Environment.OSVersion.Version;
            try
            {
                OSVERSIONINFOEX info = new OSVERSIONINFOEX();
                // The native call reads this size field to know which struct layout it was given,
                // so it must be set before the call.
                info.dwOSVersionInfoSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(OSVERSIONINFOEX));
                if (RtlGetVersion(ref info) == 0)
                    rtl = new Version(info.dwMajorVersion, info.dwMinorVersion, info.dwBuildNumber);
            }
            catch { }
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                           @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        object major = key.GetValue("CurrentMajorVersionNumber");
                        object minor = key.GetValue("CurrentMinorVersionNumber");
                        object build = key.GetValue("CurrentBuild");
                        // Major and build are required, or registry stays null; a missing minor
                        // counts as 0. CurrentBuild is converted from its stored value, and a
                        // non-numeric value throws into the catch below.
                        if (major != null && build != null)
                            registry = new Version(Convert.ToInt32(major),
                                minor == null ? 0 : Convert.ToInt32(minor),
                                Convert.ToInt32(build));
                    }
                }
            }
            catch { }
            // Version comparison picks the maximum. For example, env 6.2.9200 with rtl and
            // registry both 10.0.19045 gives 10.0.19045.
            Version best = env ?? new Version(0, 0);
            if (rtl != null && rtl > best) best = rtl;
            if (registry != null && registry > best) best = registry;
            return new WindowsInfo
            {
                Version = best,
                Name = MarketingName(best),
                Detail = "rtl=" + (rtl == null ? "?" : rtl.ToString())
                    + ", registry=" + (registry == null ? "?" : registry.ToString())
                    + ", env=" + env,
            };
        }

        /// <summary>
        /// Runs the full detection again on every call.
        /// </summary>
        internal static Version WindowsVersion()
        {
            return DetectWindows().Version;
        }

        /// <summary>
        /// Windows 11 still reports major 10, so build 22000 and up separates it. For example,
        /// 10.0.22631 gives Windows 11, 6.1 gives Windows 7, and 5.1 gives "Windows 5.1".
        /// </summary>
        static string MarketingName(Version v)
        {
            if (v == null) return "Windows";
            if (v.Major == 10 && v.Build >= 22000) return "Windows 11";
            if (v.Major == 10) return "Windows 10";
            if (v.Major == 6 && v.Minor == 3) return "Windows 8.1";
            if (v.Major == 6 && v.Minor == 2) return "Windows 8";
            if (v.Major == 6 && v.Minor == 1) return "Windows 7";
            return "Windows " + v.Major + "." + v.Minor;
        }

        /// <summary>
        /// Passing null for both arguments queries the default runtime lookup. An empty string or
        /// any exception means no runtime, so callers only test for null.
        /// </summary>
        internal static string WebView2Version()
        {
            try
            {
                string v = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
                return string.IsNullOrEmpty(v) ? null : v;
            }
            catch { return null; }
        }

        // Returns true when WebView2 is ready to use. Microsoft has dropped Windows 7/8
        // from WebView2 Evergreen, so the app can never run there; say that plainly
        // instead of leaving the user on a black window.
        internal static bool EnsureWebView2()
        {
            WindowsInfo win = DetectWindows();
            EggLog.Write("os: " + win);
            // Stops here with a message and no download page. The message box is wrapped so a
            // failure to show it still returns false.
            if (win.Version.Major < 10)
            {
                EggLog.Write("unsupported os: " + win.Version);
                try
                {
                    MessageBox.Show(
                        "ALNOTIX 需要 Windows 10 或 Windows 11（64 位）。"
                        + Environment.NewLine + Environment.NewLine
                        + "当前系统版本：" + win + Environment.NewLine
                        + "程序显示网页所用的 Microsoft Edge WebView2 运行时，微软已停止支持 Windows 7 / 8，所以这个版本的系统上无法运行。"
                        + Environment.NewLine + Environment.NewLine
                        + "请升级到 Windows 10/11 后再使用。",
                        AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                catch { }
                return false;
            }
            string version = WebView2Version();
            if (version != null)
            {
                EggLog.Write("webview2 ok: " + version);
                return true;
            }
            EggLog.Write("webview2 missing");
            // Any answer other than Yes opens the download page and returns false without
            // downloading.
            DialogResult answer = MessageBox.Show(
                "这台电脑缺少 Microsoft Edge WebView2 运行时，ALNOTIX 靠它显示网页，现在打不开。"
                + Environment.NewLine + Environment.NewLine
                + "要现在自动安装吗？安装包约 1.9 MB，安装过程需要联网，通常 1–3 分钟。"
                + Environment.NewLine + Environment.NewLine
                + "点「是」自动安装；点「否」打开官网下载页手动安装。",
                AppInfo.Name, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (answer != DialogResult.Yes)
            {
                OpenDownloadPage();
                return false;
            }
            // Fixed temp path; File.Create in Download overwrites any leftover file from an
            // earlier run.
            string setup = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ALNOTIX-WebView2Setup.exe");
            try
            {
                // Short-circuit: the hash is only checked after a successful download. Either a
                // failed download or a mismatch moves on to the fallback, which writes to the same
                // path.
                if (!Download(BootstrapperUrl, setup) || !HashMatches(setup, BootstrapperSha256))
                {
                    EggLog.Write("webview2 bootstrapper fallback to microsoft");
                    if (!Download(BootstrapperFallback, setup) || !HashMatches(setup, BootstrapperSha256))
                        throw new InvalidOperationException("下载失败或文件校验不通过");
                }
                EggLog.Write("webview2 bootstrapper ready: "
                    + new System.IO.FileInfo(setup).Length + " bytes");
                // UseShellExecute lets the shell start the installer, which a program that
                // requests elevation needs. Declining elevation makes Process.Start throw into the
                // catch below.
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(
                           new System.Diagnostics.ProcessStartInfo
                           {
                               FileName = setup,
                               Arguments = "/silent /install",
                               UseShellExecute = true,
                           }))
                {
                    // Waits at most 300000 ms, five minutes. A timeout is not an error here; the
                    // version check after the install decides the outcome.
                    if (p != null) p.WaitForExit(300000);
                }
            }
            catch (Exception ex)
            {
                EggLog.Write("webview2 install failed: " + ex.Message);
                MessageBox.Show(
                    "自动安装没有完成：" + ex.Message + Environment.NewLine + Environment.NewLine
                    + "已经为你打开官网下载页，手动装好后再打开 ALNOTIX。",
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                OpenDownloadPage();
                return false;
            }
            finally
            {
                // Runs on both success and failure. If the installer is still running after a
                // timeout, the delete can fail, and that failure is ignored.
                try { if (System.IO.File.Exists(setup)) System.IO.File.Delete(setup); } catch { }
            }
            // Re-queries the runtime, because the installer's exit does not confirm that the
            // install worked.
            version = WebView2Version();
            if (version == null)
            {
                EggLog.Write("webview2 still missing after install");
                MessageBox.Show(
                    "WebView2 装完仍然检测不到，可能需要重启电脑后再打开 ALNOTIX。"
                    + Environment.NewLine + Environment.NewLine + "已经为你打开官网下载页。",
                    AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error);
                OpenDownloadPage();
                return false;
            }
            EggLog.Write("webview2 installed: " + version);
            return true;
        }

        /// <summary>
        /// Streams the whole response to the file and returns true. Any error is logged with the
        /// URL and gives false, possibly leaving a partial file that the hash check would reject.
        /// </summary>
        static bool Download(string url, string path)
        {
            try
            {
                // OR adds TLS 1.2 to the protocols already enabled for the whole process without
                // removing any.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                // Timeout covers getting the response; ReadWriteTimeout covers each read of the
                // body, 60 seconds each.
                request.Timeout = 60000;
                request.ReadWriteTimeout = 60000;
                request.UserAgent = AppInfo.Name + "/" + EggConfig.AppVersion;
                using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                using (System.IO.Stream responseStream = response.GetResponseStream())
                using (System.IO.FileStream file = System.IO.File.Create(path))
                {
                    byte[] buffer = new byte[81920];
                    int read;
                    // Copies in 81920-byte chunks until Read returns 0 at the end of the stream.
                    while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                        file.Write(buffer, 0, read);
                }
                return true;
            }
            catch (Exception ex)
            {
                EggLog.Write("download failed (" + url + "): " + ex.Message);
                return false;
            }
        }

        static bool HashMatches(string path, string expected)
        {
            try
            {
                using (System.IO.FileStream stream = System.IO.File.OpenRead(path))
                using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(stream);
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(hash.Length * 2);
                    // "x2" gives two lowercase hex digits per byte, so the 32-byte digest becomes
                    // 64 characters to compare with the constant. An unreadable file gives false.
                    for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                    return string.Equals(sb.ToString(), expected, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { return false; }
        }

        static void OpenDownloadPage()
        {
            // Opens the page through the shell in the default browser; any failure is ignored
            // because this is already a fallback path.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = DownloadPage, UseShellExecute = true }); }
            catch { }
        }
    }
}
