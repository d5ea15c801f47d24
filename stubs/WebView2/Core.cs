// Stand-in for Microsoft.Web.WebView2.Core (the WebView2 runtime does not run on Mono).
// It loads no page and runs no script. Navigation events, Source, a cookie jar kept as a plain
// file in the user data folder, favicons kept there as favicons/<host>.png, and virtual host
// mapping work for real.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        AllDomStorage = 32,
        Cookies = 64,
    }

    public enum CoreWebView2HostResourceAccessKind
    {
        DenyCors = 2,
    }

    public enum CoreWebView2FaviconImageFormat
    {
        Png = 0,
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class CoreWebView2Environment
    {
        internal const string StandInVersion = "1.0.0-standin";

        private CoreWebView2Environment(string userDataFolder)
        {
            UserDataFolder = userDataFolder;
        }

        public string UserDataFolder { get; }

        internal string CookieFile => Path.Combine(UserDataFolder, "cookies.txt");

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            if (string.IsNullOrEmpty(userDataFolder))
                userDataFolder = System.Reflection.Assembly.GetEntryAssembly().Location + ".WebView2";
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(Path.GetFullPath(userDataFolder)));
        }

        /// <summary>
        /// This stub always returns a fixed string; WebView2 returns the version of the installed
        /// runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, CoreWebView2EnvironmentOptions environmentOptions = null)
        {
            return StandInVersion;
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    /// <summary>One line a cookie in cookies.txt: domain, name, value, expiry ("session" or UTC ISO 8601), tab separated.</summary>
    public class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(string domain, string name, bool isSession, DateTime expires)
        {
            Domain = domain;
            Name = name;
            IsSession = isSession;
            Expires = expires;
        }

        public string Domain { get; }
        public string Name { get; }
        public bool IsSession { get; }
        public DateTime Expires { get; }

        internal static CoreWebView2Cookie Parse(string line)
        {
            string[] parts = line.Split('\t');
            if (parts.Length < 4 || parts[0].Trim().Length == 0 || parts[1].Length == 0) return null;
            string expiry = parts[3].Trim();
            if (expiry == "session") return new CoreWebView2Cookie(parts[0].Trim(), parts[1], true, DateTime.MinValue);
            DateTime expires;
            // The value column is skipped, so these cookies carry no Value, unlike WebView2's
            // cookies, which expose one.
            if (!DateTime.TryParse(expiry, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expires)) return null;
            return new CoreWebView2Cookie(parts[0].Trim(), parts[1], false, expires);
        }
    }

    public class CoreWebView2CookieManager
    {
        private readonly CoreWebView2Environment environment;

        internal CoreWebView2CookieManager(CoreWebView2Environment environment)
        {
            this.environment = environment;
        }

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            string host = new Uri(uri).Host;
            var found = new List<CoreWebView2Cookie>();
            if (File.Exists(environment.CookieFile))
            {
                foreach (string line in File.ReadAllLines(environment.CookieFile))
                {
                    CoreWebView2Cookie cookie = CoreWebView2Cookie.Parse(line);
                    if (cookie == null) continue;
                    string domain = cookie.Domain.TrimStart('.');
                    if (string.Equals(host, domain, StringComparison.OrdinalIgnoreCase) ||
                        host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase))
                        found.Add(cookie);
                }
            }
            return Task.FromResult(found);
        }
    }

    public class CoreWebView2Profile
    {
        private readonly CoreWebView2Environment environment;

        internal CoreWebView2Profile(CoreWebView2Environment environment)
        {
            this.environment = environment;
        }

        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            // Only cookies are cleared here, by emptying the file, and AllDomStorage is ignored;
            // WebView2 clears every kind that is asked for.
            if ((dataKinds & CoreWebView2BrowsingDataKinds.Cookies) != 0 && File.Exists(environment.CookieFile))
                File.WriteAllText(environment.CookieFile, "");
            return Task.FromResult(0);
        }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, ulong navigationId)
        {
            Uri = uri;
            NavigationId = navigationId;
        }

        public string Uri { get; }
        public ulong NavigationId { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, ulong navigationId)
        {
            IsSuccess = isSuccess;
            NavigationId = navigationId;
        }

        public bool IsSuccess { get; }
        public ulong NavigationId { get; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs
    {
        internal CoreWebView2SourceChangedEventArgs(bool isNewDocument)
        {
            IsNewDocument = isNewDocument;
        }

        public bool IsNewDocument { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message)
        {
            Source = source;
            this.message = message;
        }

        public string Source { get; }

        /// <summary>
        /// This stub returns the message however it was sent; WebView2 throws when the page did not
        /// post a string.
        /// </summary>
        public string TryGetWebMessageAsString()
        {
            return message;
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        private static long lastNavigationId;
        private readonly SynchronizationContext context;
        private readonly CoreWebView2Environment environment;
        private readonly Dictionary<string, string> hostFolders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private ulong pendingNavigation;
        private ulong stoppedNavigation;

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            context = SynchronizationContext.Current ?? new SynchronizationContext();
            this.environment = environment;
            CookieManager = new CoreWebView2CookieManager(environment);
            Profile = new CoreWebView2Profile(environment);
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public CoreWebView2CookieManager CookieManager { get; }
        public CoreWebView2Profile Profile { get; }
        internal string LastPostedMessage => Posted.Count == 0 ? "" : Posted[Posted.Count - 1];
        internal List<string> Posted { get; } = new List<string>();
        internal event Action PageChanged;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public void Navigate(string uri)
        {
            Uri parsed;
            if (!System.Uri.TryCreate(uri, UriKind.Absolute, out parsed)) throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
            ulong id = (ulong)Interlocked.Increment(ref lastNavigationId);
            pendingNavigation = id;
            context.Post(delegate { RunNavigation(parsed.AbsoluteUri, id); }, null);
        }

        public void Reload()
        {
            Navigate(Source);
        }

        public void Stop()
        {
            stoppedNavigation = pendingNavigation;
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            // This stub runs nothing and always returns "null"; WebView2 runs the script in the
            // page and returns its result as JSON.
            return Task.FromResult("null");
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            Posted.Add(webMessageAsString);
            PageChanged?.Invoke();
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Posted.Add(webMessageAsJson);
            PageChanged?.Invoke();
        }

        /// <summary>
        /// This stub opens nothing; WebView2 opens the DevTools window.
        /// </summary>
        public void OpenDevToolsWindow()
        {
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
        {
            // The access kind is ignored here; in WebView2 it decides whether pages from other
            // origins may reach the mapped host.
            hostFolders[hostName] = folderPath;
        }

        public Task<Stream> GetFaviconAsync(CoreWebView2FaviconImageFormat format)
        {
            string file = Path.Combine(environment.UserDataFolder, "favicons", new Uri(Source).Host + ".png");
            return Task.FromResult<Stream>(File.Exists(file) ? new MemoryStream(File.ReadAllBytes(file)) : new MemoryStream());
        }

        /// <summary>The page's side: what the page posts through window.chrome.webview.postMessage.</summary>
        internal void PostFromPage(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, message));
        }

        /// <summary>The page's side: window.open, which the host may handle.</summary>
        internal bool RequestNewWindow(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, args);
            return args.Handled;
        }

        private void RunNavigation(string uri, ulong id)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri, id);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel || stoppedNavigation == id)
            {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, id));
                return;
            }
            Source = uri;
            Posted.Clear();
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs(true));
            PageChanged?.Invoke();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(Loads(new Uri(uri)), id));
        }

        /// <summary>
        /// A mapped host serves only the files in its folder; ".invalid" hosts never resolve;
        /// every other http(s) address and about:blank count as loaded.
        /// </summary>
        private bool Loads(Uri uri)
        {
            string folder;
            if (hostFolders.TryGetValue(uri.Host, out folder))
                return File.Exists(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
            if (uri.Scheme == "about") return true;
            if (uri.Scheme != "http" && uri.Scheme != "https") return false;
            return !uri.Host.EndsWith(".invalid", StringComparison.OrdinalIgnoreCase);
        }
    }
}
