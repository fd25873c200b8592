// Stand-in for SharePoint's client library (CSOM), working on the stand-in tenant folder named by the
// environment variable SPSTUB_TENANT. Not Microsoft's code: written from its callers.
// This file: webs, site users, folders and files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Client.Utilities;

namespace Microsoft.SharePoint.Client
{
    public class Web : ClientObject
    {
        private string title;
        private WebCollection webs;
        private ListCollection lists;
        private UserCollection siteUsers;

        internal Web(string host, string webPath)
        {
            Host = host;
            WebPath = TenantFolder.NormalizePath(webPath);
        }

        internal string Host { get; }
        internal string WebPath { get; }

        internal override void Resolve()
        {
            title = (string)TenantFolder.WebXml(Host, WebPath).Attribute("Title") ?? "";
            webs?.Invalidate();
            lists?.Invalidate();
            siteUsers?.Invalidate();
        }

        public string Title
        {
            get { Ensure(); return title; }
        }

        public string Url
        {
            get { return "https://" + Host + WebPath; }
        }

        public WebCollection Webs
        {
            get
            {
                return webs ?? (webs = new WebCollection(() =>
                {
                    TenantFolder.WebXml(Host, WebPath);
                    return TenantFolder.ChildWebs(Host, WebPath).Select(p => new Web(Host, p));
                }));
            }
        }

        public ListCollection Lists
        {
            get { return lists ?? (lists = new ListCollection(this)); }
        }

        public UserCollection SiteUsers
        {
            get
            {
                return siteUsers ?? (siteUsers = new UserCollection(() =>
                    Children(TenantFolder.WebXml(Host, WebPath), "Users", "User").Select(e => new User(e))));
            }
        }

        // A path without a leading slash is taken as relative to this web.
        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            string url = (serverRelativeUrl ?? "").Replace('\\', '/');
            if (!url.StartsWith("/")) url = WebPath + "/" + url;
            return new Folder(Host, TenantFolder.NormalizePath(url), null);
        }

        internal static IEnumerable<XElement> Children(XElement parent, string group, string item)
        {
            XElement g = parent.Element(group);
            return g == null ? Enumerable.Empty<XElement>() : g.Elements(item);
        }
    }

    public class WebCollection : ClientObjectCollection<Web>
    {
        internal WebCollection(Func<IEnumerable<Web>> source) : base(source) { }
    }

    public class User : ClientObject
    {
        internal User(XElement e)
        {
            Id = int.Parse((string)e.Attribute("Id") ?? "0");
            Title = (string)e.Attribute("Title") ?? "";
            LoginName = (string)e.Attribute("LoginName") ?? "";
            Email = (string)e.Attribute("Email") ?? "";
            PrincipalType = TenantFolder.ParseEnum((string)e.Attribute("PrincipalType"), PrincipalType.User);
            IsHiddenInUI = TenantFolder.ParseBool((string)e.Attribute("IsHiddenInUI"));
            IsShareByEmailGuestUser = TenantFolder.ParseBool((string)e.Attribute("IsShareByEmailGuestUser"));
            MarkLoaded();
        }

        public int Id { get; }
        public string Title { get; }
        public string LoginName { get; }
        public string Email { get; }
        public PrincipalType PrincipalType { get; }
        public bool IsHiddenInUI { get; }
        public bool IsShareByEmailGuestUser { get; }
    }

    public class UserCollection : ClientObjectCollection<User>
    {
        internal UserCollection(Func<IEnumerable<User>> source) : base(source) { }
    }

    // A folder of the tenant. A list's root folder (owner set) takes its URL from the list and may be
    // absent on disk (a list without attachments); any other folder must exist.
    public class Folder : ClientObject
    {
        private readonly string host;
        private readonly List owner;
        private string url;
        private readonly FileCollection files;
        private readonly FolderCollection folders;

        internal Folder(string host, string serverRelativeUrl, List owner)
        {
            this.host = host;
            this.owner = owner;
            url = serverRelativeUrl;
            files = new FileCollection(() => Entries(false).Select(n => new File(n)));
            folders = new FolderCollection(() => Entries(true).Select(n => new Folder(host, url + "/" + n, null)));
        }

        private string CheckedDir()
        {
            if (owner != null)
            {
                owner.Refresh();
                url = owner.ServerRelativeUrl;
            }
            string dir = TenantFolder.Dir(host, url);
            if (owner == null && !Directory.Exists(dir))
                throw new ServerException("File Not Found: " + url);
            return dir;
        }

        private IEnumerable<string> Entries(bool wantFolders)
        {
            string dir = CheckedDir();
            if (!Directory.Exists(dir)) return Enumerable.Empty<string>();
            if (wantFolders) return TenantFolder.Names(Directory.GetDirectories(dir));
            return TenantFolder.Names(Directory.GetFiles(dir)).Where(n => n != TenantFolder.WebFile);
        }

        internal override void Resolve()
        {
            CheckedDir();
            files.Refresh();
            folders.Refresh();
        }

        public string ServerRelativeUrl
        {
            get { Ensure(); return url.Length == 0 ? "/" : url; }
        }

        public string Name
        {
            get { Ensure(); return url.Substring(url.LastIndexOf('/') + 1); }
        }

        public FileCollection Files
        {
            get { return files; }
        }

        public FolderCollection Folders
        {
            get { return folders; }
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        internal FolderCollection(Func<IEnumerable<Folder>> source) : base(source) { }
    }

    public class File : ClientObject
    {
        internal File(string name)
        {
            Name = name;
            MarkLoaded();
        }

        public string Name { get; }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        internal FileCollection(Func<IEnumerable<File>> source) : base(source) { }
    }
}

namespace Microsoft.SharePoint.Client.Utilities
{
    /// <summary>
    /// In SharePoint these are flag values (User 1, DistributionList 2, SecurityGroup 4,
    /// SharePointGroup 8, All 15); here they run from 0 to 5, so casts to int and bitwise tests
    /// give other results.
    /// </summary>
    public enum PrincipalType
    {
        None,
        User,
        DistributionList,
        SecurityGroup,
        SharePointGroup,
        All
    }
}
