// Stand-in for SharePoint's client library (CSOM), working on the stand-in tenant folder named by the
// environment variable SPSTUB_TENANT. Not Microsoft's code: written from its callers.
// This file: lists, their fields and items, CAML queries with paging, and the field value types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// SharePoint's BaseType also has None (-1) and Unused (2), so from DiscussionBoard on the
    /// numbers here are one lower than the real ones, and casts to or from int give other results.
    /// </summary>
    public enum BaseType
    {
        GenericList,
        DocumentLibrary,
        DiscussionBoard,
        Survey,
        Issue
    }

    /// <summary>
    /// SharePoint's FieldType has more members, among them Threading between Computed and Guid and
    /// GridChoice between MultiChoice and Calculated, so from Guid on the numbers here differ from
    /// the real ones.
    /// </summary>
    public enum FieldType
    {
        Invalid,
        Integer,
        Text,
        Note,
        DateTime,
        Counter,
        Choice,
        Lookup,
        Boolean,
        Number,
        Currency,
        URL,
        Computed,
        Guid,
        MultiChoice,
        Calculated,
        File,
        Attachments,
        User
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        private readonly Web web;

        internal ListCollection(Web web)
            : base(() => Web.Children(TenantFolder.WebXml(web.Host, web.WebPath), "Lists", "List").Select(e => new List(web, e)))
        {
            this.web = web;
        }

        // An unknown id fails when the query runs (ServerException).
        public List GetById(Guid id)
        {
            return new List(web, id);
        }
    }

    // A list of a web, described by a <List> element of the web's _web.xml.
    public class List : ClientObject
    {
        private readonly Web web;
        private XElement element;
        private FieldCollection fields;
        private Folder rootFolder;

        internal List(Web web, Guid id)
        {
            this.web = web;
            Id = id;
        }

        internal List(Web web, XElement element) : this(web, ParseId(element))
        {
            this.element = element;
            MarkLoaded();
        }

        private static Guid ParseId(XElement e)
        {
            Guid id;
            return Guid.TryParse((string)e.Attribute("Id"), out id) ? id : Guid.Empty;
        }

        internal override void Resolve()
        {
            element = Web.Children(TenantFolder.WebXml(web.Host, web.WebPath), "Lists", "List").FirstOrDefault(e => ParseId(e) == Id);
            if (element == null)
                throw new ServerException("List does not exist. The list " + Id.ToString("B") + " is not in " + web.Url + ".");
        }

        private string Attr(string name)
        {
            Ensure();
            return (string)element.Attribute(name);
        }

        public Guid Id { get; }

        public string Title
        {
            get { return Attr("Title") ?? ""; }
        }

        public bool Hidden
        {
            get { return TenantFolder.ParseBool(Attr("Hidden")); }
        }

        public BaseType BaseType
        {
            get { return TenantFolder.ParseEnum(Attr("BaseType"), BaseType.GenericList); }
        }

        // A generic list with EnableAttachments='false' has no Attachments field and no such item value.
        internal bool EnableAttachments
        {
            get { return Attr("EnableAttachments") == null || TenantFolder.ParseBool(Attr("EnableAttachments")); }
        }

        internal string ServerRelativeUrl
        {
            get { return web.WebPath + "/" + (Attr("Url") ?? "").Replace('\\', '/').Trim('/'); }
        }

        public FieldCollection Fields
        {
            get
            {
                return fields ?? (fields = new FieldCollection(() =>
                {
                    Refresh();
                    return BuildFields();
                }));
            }
        }

        public Folder RootFolder
        {
            get { return rootFolder ?? (rootFolder = new Folder(web.Host, null, this)); }
        }

        public ListItemCollection GetItems(CamlQuery query)
        {
            return new ListItemCollection(this, query);
        }

        private List<Field> DeclaredFields()
        {
            return Web.Children(element, "Fields", "Field").Select(Field.FromXml).ToList();
        }

        /// <summary>
        /// SharePoint's field collection also holds many built-in and hidden fields, such as Author
        /// and Editor, that this stub never returns; here a list has only ID, its declared fields,
        /// Created, Modified and maybe Attachments, and a library has a fixed six.
        /// </summary>
        private List<Field> BuildFields()
        {
            var result = new List<Field> { new Field("ID", "Counter") };
            if (BaseType == BaseType.DocumentLibrary)
            {
                result.Add(new Field("FileLeafRef", "File"));
                result.Add(new FieldLookup("FileDirRef", "Lookup", "", false));
                result.Add(new FieldLookup("FSObjType", "Lookup", "", false));
                result.Add(new Field("Created", "DateTime"));
                result.Add(new Field("Modified", "DateTime"));
                result.Add(new Field("Title", "Text"));
                return result;
            }
            List<Field> declared = DeclaredFields();
            result.AddRange(declared.Where(f => f.InternalName == "Title"));
            result.AddRange(declared.Where(f => f.InternalName != "Title"));
            result.Add(new Field("Created", "DateTime"));
            result.Add(new Field("Modified", "DateTime"));
            if (EnableAttachments) result.Add(new Field("Attachments", "Attachments"));
            return result;
        }

        // All items, ordered by ID.
        internal List<ListItem> ReadItems()
        {
            Refresh();
            string root = ServerRelativeUrl;
            string dir = TenantFolder.Dir(web.Host, root);
            var items = new List<ListItem>();
            if (BaseType == BaseType.DocumentLibrary)
            {
                if (Directory.Exists(dir)) Walk(dir, root, true, items);
                return items;
            }

            List<Field> declared = DeclaredFields();
            DateTime webTime = TenantFolder.WholeSeconds(System.IO.File.GetLastWriteTimeUtc(Path.Combine(TenantFolder.Dir(web.Host, web.WebPath), TenantFolder.WebFile)));
            foreach (XElement e in Web.Children(element, "Items", "Item"))
            {
                int id = int.Parse((string)e.Attribute("ID"), CultureInfo.InvariantCulture);
                var item = new ListItem(id);
                item.FieldValues["ID"] = id;
                foreach (Field f in declared)
                    item.FieldValues[f.InternalName] = f.ParseValue(e.Elements("Value").FirstOrDefault(v => (string)v.Attribute("Name") == f.InternalName));
                item.FieldValues["Created"] = e.Attribute("Created") != null ? TenantFolder.ParseUtc((string)e.Attribute("Created")) : webTime;
                item.FieldValues["Modified"] = e.Attribute("Modified") != null ? TenantFolder.ParseUtc((string)e.Attribute("Modified")) : webTime;
                string attachments = Path.Combine(dir, "Attachments", id.ToString(CultureInfo.InvariantCulture));
                if (EnableAttachments) item.FieldValues["Attachments"] = Directory.Exists(attachments) && Directory.GetFiles(attachments).Length > 0;
                items.Add(item);
            }
            return items.OrderBy(i => i.Id).ToList();
        }

        // Pre-order walk of a library folder: a folder before its contents, names in ordinal order.
        private static void Walk(string dir, string url, bool top, List<ListItem> items)
        {
            foreach (string name in TenantFolder.Names(Directory.GetFileSystemEntries(dir)))
            {
                string path = Path.Combine(dir, name);
                bool isFolder = Directory.Exists(path);
                if (!isFolder && name == TenantFolder.WebFile) continue;
                if (isFolder && top && name == "Forms") continue;
                FileSystemInfo info = isFolder ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
                // A library item's ID here is its place in the walk, so IDs shift when files or
                // folders are added or removed, while SharePoint keeps an item's ID for its
                // lifetime.
                var item = new ListItem(items.Count + 1);
                item.FieldValues["ID"] = item.Id;
                item.FieldValues["FileLeafRef"] = name;
                item.FieldValues["FileDirRef"] = url;
                item.FieldValues["FSObjType"] = isFolder ? 1 : 0;
                item.FieldValues["Created"] = TenantFolder.WholeSeconds(info.CreationTimeUtc);
                item.FieldValues["Modified"] = TenantFolder.WholeSeconds(info.LastWriteTimeUtc);
                item.FieldValues["Title"] = null;
                items.Add(item);
                if (isFolder) Walk(path, url + "/" + name, false, items);
            }
        }
    }

    public class Field : ClientObject
    {
        internal Field(string internalName, string type)
        {
            InternalName = internalName;
            Type = type;
            MarkLoaded();
        }

        internal string Type { get; }
        internal virtual bool Multi
        {
            get { return false; }
        }

        public string InternalName { get; }

        public string TypeAsString
        {
            get { return Multi ? Type + "Multi" : Type; }
        }

        public FieldType FieldTypeKind
        {
            get { return TenantFolder.ParseEnum(Type, FieldType.Invalid); }
        }

        internal static Field FromXml(XElement e)
        {
            string name = (string)e.Attribute("Name") ?? "";
            string type = (string)e.Attribute("Type") ?? "Text";
            bool multi = TenantFolder.ParseBool((string)e.Attribute("Multi"));
            if (type == "Lookup") return new FieldLookup(name, type, (string)e.Attribute("LookupList") ?? "", multi);
            if (type == "User") return new FieldLookup(name, type, "UserInfo", multi);
            return new Field(name, type);
        }

        // The value of an item's <Value> element, in the type that SharePoint gives for this field.
        internal object ParseValue(XElement v)
        {
            if (v == null) return null;
            switch (Type)
            {
                case "MultiChoice":
                    return v.Elements("Choice").Select(c => c.Value).ToArray();
                case "Lookup":
                    return Multi ? (object)v.Elements("Lookup").Select(x => Lookup(new FieldLookupValue(), x)).ToArray() : Lookup(new FieldLookupValue(), v);
                case "User":
                    return Multi ? (object)v.Elements("Lookup").Select(x => Lookup(new FieldUserValue(), x)).ToArray() : Lookup(new FieldUserValue(), v);
                case "URL":
                    return new FieldUrlValue { Url = (string)v.Attribute("Url") ?? v.Value, Description = (string)v.Attribute("Description") ?? "" };
                case "Number":
                case "Currency":
                    return double.Parse(v.Value, CultureInfo.InvariantCulture);
                case "Integer":
                case "Counter":
                    return int.Parse(v.Value, CultureInfo.InvariantCulture);
                case "Boolean":
                    return TenantFolder.ParseBool(v.Value);
                case "DateTime":
                    return TenantFolder.ParseUtc(v.Value);
                default:
                    return v.Value;
            }
        }

        private static T Lookup<T>(T value, XElement x) where T : FieldLookupValue
        {
            value.LookupId = int.Parse((string)x.Attribute("LookupId") ?? "0", CultureInfo.InvariantCulture);
            value.LookupValue = x.Value;
            return value;
        }
    }

    public class FieldLookup : Field
    {
        private readonly bool multi;

        internal FieldLookup(string internalName, string type, string lookupList, bool multi) : base(internalName, type)
        {
            LookupList = lookupList;
            this.multi = multi;
        }

        internal override bool Multi
        {
            get { return multi; }
        }

        public string LookupList { get; }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal FieldCollection(Func<IEnumerable<Field>> source) : base(source) { }
    }

    public class FieldLookupValue
    {
        public int LookupId { get; set; }
        public string LookupValue { get; set; }
    }

    public class FieldUserValue : FieldLookupValue
    {
    }

    public class FieldUrlValue
    {
        public string Url { get; set; }
        public string Description { get; set; }
    }

    public class ListItem : ClientObject
    {
        internal ListItem(int id)
        {
            Id = id;
            MarkLoaded();
        }

        /// <summary>
        /// Internal in this stub, while SharePoint's ListItem.Id is public.
        /// </summary>
        internal int Id { get; }

        public Dictionary<string, object> FieldValues { get; } = new Dictionary<string, object>();

        public object this[string fieldName]
        {
            get { return FieldValues[fieldName]; }
        }
    }

    // One page of a list's items. The query is taken as it stands when GetItems is called.
    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        private readonly List list;
        private readonly string viewXml;
        private readonly string pagingInfo;
        private ListItemCollectionPosition position;

        internal ListItemCollection(List list, CamlQuery query) : base(null)
        {
            this.list = list;
            viewXml = query.ViewXml ?? "";
            pagingInfo = query.ListItemCollectionPosition?.PagingInfo ?? "";
        }

        /// <summary>
        /// Only RowLimit and the p_ID of the paging info are read: the CAML Where, OrderBy,
        /// ViewFields and Scope are ignored, so every item after the position comes back in ID
        /// order, where SharePoint filters and sorts by the query. Without a RowLimit this stub
        /// pages by 100, while SharePoint returns all matching items at once.
        /// </summary>
        internal override void Resolve()
        {
            Match m = Regex.Match(viewXml, @"<RowLimit[^>]*>\s*(\d+)\s*</RowLimit>", RegexOptions.IgnoreCase);
            int rowLimit = m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 100;
            if (rowLimit <= 0) rowLimit = 100;
            m = Regex.Match(pagingInfo, @"p_ID=(\d+)");
            int afterId = m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;

            List<ListItem> rest = list.ReadItems().Where(i => i.Id > afterId).ToList();
            List<ListItem> page = rest.Take(rowLimit).ToList();
            position = rest.Count > page.Count
                ? new ListItemCollectionPosition { PagingInfo = "Paged=TRUE&p_ID=" + page[page.Count - 1].Id.ToString(CultureInfo.InvariantCulture) }
                : null;
            SetItems(page);
        }

        // Where the next page starts; null on the last page.
        public ListItemCollectionPosition ListItemCollectionPosition
        {
            get { Ensure(); return position; }
        }
    }

    public class ListItemCollectionPosition : ClientObject
    {
        public string PagingInfo { get; set; }
    }

    public class CamlQuery : ClientObject
    {
        public string ViewXml { get; set; }
        public ListItemCollectionPosition ListItemCollectionPosition { get; set; }

        public static CamlQuery CreateAllItemsQuery()
        {
            return new CamlQuery { ViewXml = "<View Scope='RecursiveAll'><Query></Query></View>" };
        }
    }
}
