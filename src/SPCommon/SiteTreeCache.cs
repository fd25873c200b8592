/*
 * Persists a TreeNode hierarchy to an XML file beside the entry executable and rebuilds it later.
 * Save walks the tree recursively through WriteNode and stamps the root element with a UTC
 * round-trip timestamp. Load reads the tree back through ReadNode and discards caches older than
 * 24 hours. Only each node's text and the string form of its Tag are stored, so Checked state and
 * non-string tags do not survive a round trip. Errors in Save are ignored, and Load and
 * GetCacheTime return null on any error.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace SPCommon
{
    public static class SiteTreeCache
    {
        public static string GetCachePath()
        {
            string exeDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            return Path.Combine(exeDir, "SiteTreeCache.xml");
        }

        public static void Save(TreeNode root)
        {
            if (root == null) return;
            try
            {
                string path = GetCachePath();
                var doc = new XmlDocument();
                var xmlRoot = doc.CreateElement("SiteTreeCache");
                // The "o" format keeps the UTC kind, so Load's RoundtripKind parse gives a UTC
                // value that can be compared with UtcNow.
                xmlRoot.SetAttribute("saved", DateTime.UtcNow.ToString("o"));
                doc.AppendChild(xmlRoot);
                WriteNode(doc, xmlRoot, root);
                doc.Save(path);
            }
            catch (Exception) { }
        }

        public static TreeNode Load()
        {
            try
            {
                string path = GetCachePath();
                if (!File.Exists(path)) return null;
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(path);
                var xmlRoot = doc.DocumentElement;
                // A file holding only the root element with no nodes counts as no cache.
                if (xmlRoot == null || !xmlRoot.HasChildNodes) return null;
                string saved = xmlRoot.GetAttribute("saved");
                DateTime savedTime;
                // A missing or unparseable timestamp skips the age check, so such a file is still
                // loaded.
                if (!string.IsNullOrEmpty(saved) && DateTime.TryParse(saved, null, System.Globalization.DateTimeStyles.RoundtripKind, out savedTime))
                {
                    // For example, a file saved 25 hours ago gives TotalHours 25, which is above
                    // 24, so it is treated as expired.
                    if ((DateTime.UtcNow - savedTime).TotalHours > 24) return null;
                }
                // Only the root's first child is rebuilt; if that child is not an element, the
                // result is null.
                return ReadNode(xmlRoot.FirstChild as XmlElement);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns the stamp in local time without applying the 24-hour expiry, so it may report a
        /// cache that Load would reject.
        /// </summary>
        public static DateTime? GetCacheTime()
        {
            try
            {
                string path = GetCachePath();
                if (!File.Exists(path)) return null;
                var doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(path);
                string saved = doc.DocumentElement.GetAttribute("saved");
                DateTime t;
                if (DateTime.TryParse(saved, null, System.Globalization.DateTimeStyles.RoundtripKind, out t))
                    return t.ToLocalTime();
            }
            catch (Exception) { }
            return null;
        }

        private static void WriteNode(XmlDocument doc, XmlElement parent, TreeNode node)
        {
            var el = doc.CreateElement("N");
            el.SetAttribute("t", node.Text ?? "");
            if (node.Tag != null)
                el.SetAttribute("g", node.Tag.ToString());
            parent.AppendChild(el);
            foreach (TreeNode child in node.Nodes)
                WriteNode(doc, el, child);
        }

        private static TreeNode ReadNode(XmlElement el)
        {
            if (el == null) return null;
            var node = new TreeNode();
            node.Text = el.GetAttribute("t");
            // An absent or empty attribute leaves Tag null, so a tag whose ToString was empty
            // comes back as null.
            string g = el.GetAttribute("g");
            if (!string.IsNullOrEmpty(g))
                node.Tag = g;
            foreach (XmlNode child in el.ChildNodes)
            {
                var childEl = child as XmlElement;
                // Non-element nodes such as whitespace, and elements with other names, are
                // skipped.
                if (childEl != null && childEl.Name == "N")
                {
                    var childNode = ReadNode(childEl);
                    if (childNode != null)
                        node.Nodes.Add(childNode);
                }
            }
            return node;
        }

        /// <summary>
        /// Rebuilds the structure, text and Checked state; Tag objects are shared by reference with
        /// the source.
        /// </summary>
        public static TreeNode CloneTree(TreeNode source)
        {
            if (source == null) return null;
            var clone = new TreeNode(source.Text);
            clone.Tag = source.Tag;
            clone.Checked = source.Checked;
            foreach (TreeNode child in source.Nodes)
                clone.Nodes.Add(CloneTree(child));
            return clone;
        }
    }
}
