// Stand-in for SharePoint's client library (CSOM), working on the stand-in tenant folder named by the
// environment variable SPSTUB_TENANT. Not Microsoft's code: written from its callers.
// This file: the context, the base client objects, the Include extension and the tenant folder reader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ClientContext : IDisposable
    {
        private readonly List<ClientObject> pending = new List<ClientObject>();
        private Web web;

        public ClientContext(string webFullUrl)
        {
            if (webFullUrl == null) throw new ArgumentNullException(nameof(webFullUrl));
            Uri uri;
            if (!Uri.TryCreate(webFullUrl, UriKind.Absolute, out uri))
                throw new ArgumentException("The URL must be absolute.", nameof(webFullUrl));
            Url = webFullUrl;
            Host = uri.Host.ToLowerInvariant();
            WebPath = TenantFolder.NormalizePath(Uri.UnescapeDataString(uri.AbsolutePath));
        }

        public string Url { get; }
        internal string Host { get; }
        internal string WebPath { get; }

        // The tenant admin site (<tenant>-admin.sharepoint.com): no web folder, but Tenant works there.
        internal bool IsAdminHost
        {
            get { return Host.Split('.')[0].EndsWith("-admin", StringComparison.OrdinalIgnoreCase); }
        }

        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public Web Web
        {
            get { return web ?? (web = new Web(Host, WebPath)); }
        }

        // The retrievals only say which properties to fetch; the stand-in reads whole objects, so it ignores them.
        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (clientObject == null) throw new ArgumentNullException(nameof(clientObject));
            lock (pending) pending.Add(clientObject);
        }

        public void ExecuteQuery()
        {
            ClientObject[] batch;
            lock (pending)
            {
                batch = pending.ToArray();
                pending.Clear();
            }

            // A host that the tenant folder does not hold has no name to resolve; <name>-admin goes with <name>.
            string held = IsAdminHost ? Host.Remove(Host.Split('.')[0].Length - 6, 6) : Host;
            if (!Directory.Exists(TenantFolder.Dir(held, "")))
                throw new WebException("The remote name could not be resolved: '" + Host + "'", WebExceptionStatus.NameResolutionFailure);

            var executor = new WebRequestExecutor();
            ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(executor));
            string auth = executor.RequestHeaders["Authorization"];
            if (auth == null || !auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth.Substring(7).Trim().Length == 0)
                throw new WebException("The remote server returned an error: (401) Unauthorized.", WebExceptionStatus.ProtocolError);
            if (!IsAdminHost && !TenantFolder.IsWeb(Host, WebPath))
                throw new WebException("The remote server returned an error: (404) Not Found.", WebExceptionStatus.ProtocolError);

            foreach (ClientObject o in batch) o.Refresh();
        }

        public void Dispose()
        {
            lock (pending) pending.Clear();
        }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestEventArgs(WebRequestExecutor webRequestExecutor)
        {
            WebRequestExecutor = webRequestExecutor;
        }

        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class WebRequestExecutor
    {
        public WebHeaderCollection RequestHeaders { get; } = new WebHeaderCollection();
    }

    // An error that SharePoint reports for a request it accepted (missing list, missing folder, ...).
    public class ServerException : Exception
    {
        public ServerException(string message) : base(message) { }
    }

    // An object whose values come from the tenant folder: read when ExecuteQuery runs a Load of it,
    // or on first use if it was never loaded.
    public class ClientObject
    {
        private bool loaded;

        internal virtual void Resolve() { }

        internal void Refresh()
        {
            Resolve();
            loaded = true;
        }

        internal void Ensure()
        {
            if (!loaded) Refresh();
        }

        internal void MarkLoaded()
        {
            loaded = true;
        }

        // Makes the next use read the tenant folder again.
        internal void Invalidate()
        {
            loaded = false;
        }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        private List<T> items = new List<T>();
        private readonly Func<IEnumerable<T>> source;

        internal ClientObjectCollection(Func<IEnumerable<T>> source)
        {
            this.source = source;
        }

        internal override void Resolve()
        {
            items = source == null ? new List<T>() : source().ToList();
        }

        internal void SetItems(IEnumerable<T> values)
        {
            items = values.ToList();
            MarkLoaded();
        }

        public int Count
        {
            get { Ensure(); return items.Count; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            Ensure();
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class ClientObjectIncludeExtension
    {
        // Used inside Load lambdas only, to name the properties of the members to fetch.
        public static IEnumerable<T> Include<T>(this ClientObjectCollection<T> clientObjects, params Expression<Func<T, object>>[] retrievals)
        {
            return clientObjects;
        }
    }

    // Reads the stand-in tenant folder: <root>/<host>/<server-relative path>, a web being a folder with _web.xml.
    internal static class TenantFolder
    {
        internal const string WebFile = "_web.xml";

        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("SPSTUB_TENANT");
                if (string.IsNullOrEmpty(root))
                    throw new InvalidOperationException("SPSTUB_TENANT is not set: it must name the stand-in tenant folder.");
                return root;
            }
        }

        // "/sites/team" form: leading slash, no trailing slash, "" for a host's root.
        internal static string NormalizePath(string path)
        {
            path = (path ?? "").Replace('\\', '/').TrimEnd('/');
            return path.Length > 0 && path[0] != '/' ? "/" + path : path;
        }

        internal static string Dir(string host, string serverRelativePath)
        {
            string rel = NormalizePath(serverRelativePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return rel.Length == 0 ? Path.Combine(Root, host) : Path.Combine(Root, host, rel);
        }

        internal static bool IsWeb(string host, string path)
        {
            return System.IO.File.Exists(Path.Combine(Dir(host, path), WebFile));
        }

        internal static XElement WebXml(string host, string path)
        {
            string file = Path.Combine(Dir(host, path), WebFile);
            if (!System.IO.File.Exists(file))
                throw new ServerException("The web https://" + host + path + " does not exist.");
            return XDocument.Load(file).Root;
        }

        internal static IEnumerable<string> Names(IEnumerable<string> paths)
        {
            return paths.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal);
        }

        // The child folders of a folder that are webs, as server-relative paths.
        internal static IEnumerable<string> ChildWebs(string host, string path)
        {
            string dir = Dir(host, path);
            if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
            return Names(Directory.GetDirectories(dir)).Select(n => path + "/" + n).Where(p => IsWeb(host, p)).ToList();
        }

        // Site collections: each host's root web and the webs directly under /sites/ and /teams/.
        internal static IEnumerable<string> SiteCollectionUrls()
        {
            var urls = new List<string>();
            foreach (string host in Names(Directory.GetDirectories(Root)).Where(n => n.Contains(".")))
            {
                if (IsWeb(host, "")) urls.Add("https://" + host);
                foreach (string managedPath in new[] { "/sites", "/teams" })
                    urls.AddRange(ChildWebs(host, managedPath).Select(p => "https://" + host + p));
            }
            return urls;
        }

        // SharePoint gives times in UTC and whole seconds.
        internal static DateTime WholeSeconds(DateTime utc)
        {
            return new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }

        internal static DateTime ParseUtc(string text)
        {
            return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        internal static bool ParseBool(string text)
        {
            text = (text ?? "").Trim();
            return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        internal static TEnum ParseEnum<TEnum>(string text, TEnum fallback) where TEnum : struct
        {
            TEnum value;
            return Enum.TryParse(text, true, out value) ? value : fallback;
        }
    }
}
