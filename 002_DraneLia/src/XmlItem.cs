/*
 * A tree of named configuration entries. Items of type "path" keep their children in a
 * SortedDictionary keyed by lower-cased name, and other items hold a string value and a type tag.
 * Lookups take slash-separated paths such as "a/b/c", and each segment is matched
 * case-insensitively by lower-casing it. Getters return a default when any segment is missing,
 * while SetItem and SetOption create missing intermediate paths as they go. Every successful
 * mutation sets the static IsChanged flag, which is shared by all trees in the process and is
 * never cleared here.
 */
using System;
using System.Collections.Generic;

namespace DraneLia
{
    public class XmlItem
    {
        public static bool IsChanged = false;

        public string name;
        public string type;
        public string value;

        /// <summary>
        /// Only the XmlItem(true) constructor creates this dictionary; option items leave it null.
        /// </summary>
        public SortedDictionary<string, XmlItem> contents;

        private XmlItem()
        {
        }

        /// <summary>
        /// With false, every field stays null, which suits an option leaf that the caller fills in.
        /// </summary>
        public XmlItem(bool bIsPath)
        {
            if (bIsPath)
            {
                contents = new SortedDictionary<string, XmlItem>();
                type = "path";
            }
        }

        /// <summary>
        /// Deep copy: each child is cloned recursively, so edits to the copy never reach the source
        /// tree.
        /// </summary>
        public XmlItem Clone()
        {
            XmlItem item = new XmlItem();
            item.name = name;
            item.type = type;
            item.value = value;

            if (contents != null)
            {
                item.contents = new SortedDictionary<string, XmlItem>();

                foreach (KeyValuePair<string, XmlItem> item2 in contents)
                {
                    XmlItem val = item2.Value.Clone();
                    // Keyed as the source keyed it, so lookups by lower-cased path still find it.
                    item.contents.Add(item2.Key, val);
                }
            }

            return item;
        }

        public void AddOption(string name_, string typ, string val)
        {
            IsChanged = true;

            XmlItem me = new XmlItem(false);
            // The name is stored lower-cased as well, whereas SetOption keeps the caller's case in
            // name.
            me.name = name_.ToLower();
            me.type = typ;
            me.value = val;

            // Dictionary.Add throws if the key already exists, so a second option with the same
            // name in one path fails.
            contents.Add(name_.ToLower(), me);
        }

        public void AddPath(XmlItem item)
        {
            IsChanged = true;
            contents.Add(item.name.ToLower(), item);
        }

        /// <summary>
        /// Walks every segment except the last, then removes the last one from that item; for "a/b"
        /// it finds "a" and removes "b". A missing intermediate segment returns without setting
        /// IsChanged.
        /// </summary>
        public void DeleteItem(string path)
        {
            string[] paths = path.Split('/');
            XmlItem item = this;

            // Locate the path based on the given path
            for (int i=0; i<paths.Length - 1; i++)
            {
                try
                {
                    // A segment that names an option has null contents, which also lands in this
                    // catch.
                    item = item.contents[paths[i].ToLower()];
                }
                catch (Exception)
                {
                    return;
                }
            }

            IsChanged = true;

            item.contents.Remove(paths[paths.Length - 1].ToLower());
        }

        /// <summary>
        /// Follows every segment; for example, "Net/Port" resolves to
        /// contents["net"].contents["port"]. Returns null as soon as any segment is absent.
        /// </summary>
        public XmlItem GetItem(string path)
        {
            string[] paths = path.Split('/');
            XmlItem item = this;

            // Locate the path based on the given path
            for (int i = 0; i < paths.Length; i++)
            {
                try
                {
                    item = item.contents[paths[i].ToLower()];
                }
                catch (Exception)
                {
                    return null;
                }
            }

            // Return an XmlItem
            return item;
        }

        public string GetString(string path)
        {
            XmlItem item = GetItem(path);
            if (item == null)
                return "";

            // Path items have no value, so this can return null even when the path exists.
            return item.value;
        }

        public string GetString(string path, string def)
        {
            XmlItem item = GetItem(path);
            if (item == null)
                return def;

            return item.value;
        }

        public int GetInt(string path, int ndefault)
        {
            XmlItem item = GetItem(path);
            if (item == null)
                return ndefault;

            try
            {
             // Text that does not parse, such as "abc", falls through to ndefault.
             return Int32.Parse(item.value);
            }
            catch (Exception)
            {
                return ndefault;
            }
        }

        public bool GetBool(string path, bool ndefault)
        {
            XmlItem item = GetItem(path);
            if (item == null)
                return ndefault;

            try
            {
                // Boolean.Parse accepts only "true" or "false" (case ignored), so a value stored
                // as "1" yields ndefault.
                return Boolean.Parse(item.value);
            }
            catch (Exception)
            {
                return ndefault;
            }
        }


        public string GetType(string path)
        {
            XmlItem item = GetItem(path);
            if (item == null)
                return "";

            return item.type;
        }

        public void SetOptionIfNew(string path, string val, string typ)
        {
            XmlItem item = GetItem(path);

            // An item counts as new when it is missing or its value is null or empty.
            if (item == null || item.value == null || item.value.Length == 0)
                SetOption(path, val, typ);
        }

        public void SetItem(string path, XmlItem it)
        {
            string[] paths = path.Split('/');
            XmlItem item = this;

            // Locate the path based on the given path
            for (int i = 0; i < paths.Length - 1; i++)
            {
                try
                {
                    item = item.contents[paths[i].ToLower()];
                }
                catch (Exception)
                {
                    // A created intermediate keeps the segment's original case as its name but is
                    // keyed lower-case.
                    XmlItem npath = new XmlItem(true);
                    npath.name = paths[i];

                    item.contents[paths[i].ToLower()] = npath;
                    item = npath;
                }
            }

            IsChanged = true;

            // The key comes from it.name rather than the last path segment; the indexer replaces
            // any existing entry of that name.
            item.contents[it.name.ToLower()] = it;
        }

        public void SetOption(string path, string val, string typ)
        {
            string[] paths = path.Split('/');

            XmlItem op = new XmlItem(false);
            // The name is the last segment as given, so SetItem keys the option under that segment
            // lower-cased.
            op.name = paths[paths.Length - 1];
            op.type = typ;
            op.value = val;

            SetItem(path, op);
        }

        public void SetStringOption(string path, string val)
        {
            SetOption(path, val, "text");
        }

        public void SetIntOption(string path, int val)
        {
            SetOption(path, string.Format("{0}",val), "int");
        }

    }
}
