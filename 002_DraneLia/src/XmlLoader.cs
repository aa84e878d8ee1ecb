/*
 * Reads and writes the options tree as XML made of nested <path name="..."> elements that hold
 * <option name type value/> elements. Load opens the file with XmlTextReader, and LoadPath
 * recursively builds XmlItem nodes. Any unexpected element or attribute makes it throw
 * XmlLoaderException with the reader's line and position. Save and GetXML go the other way:
 * WritePath writes a path and its children, indenting two spaces per level and escaping text with
 * SecurityElement.Escape. The reader is a field shared by the recursive LoadPath calls, so one
 * instance should not load two files at once.
 */
using System;
using System.Xml;
using System.IO;
using System.Security;
using System.Collections.Generic;


namespace DraneLia
{
    /// <summary>
    /// Carries the line and column where the loader rejected the XML.
    /// </summary>
    public class XmlLoaderException : Exception
    {
        public int line;
        public int pos;

        public XmlLoaderException(int line_, int pos_)
        {
            line = line_;
            pos = pos_;
        }

        public XmlLoaderException(XmlTextReader reader)
        {
            line = reader.LineNumber;
            pos = reader.LinePosition;
        }
    }

    public class XmlLoader
    {

        private XmlTextReader reader;

        /// <summary>
        /// Reads forward until this level's closing &lt;/path&gt; or the end of the document. A
        /// nested path is read by a recursive call that consumes through its own end tag, so this
        /// loop resumes after it. Comments, whitespace and the declaration are skipped. Called with
        /// "root", it turns the top-level path elements into the root's children.
        /// </summary>
        private XmlItem LoadPath(string nodeName)
        {
            XmlItem me = new XmlItem(true);
            me.type = "path";
            me.name = nodeName;

            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == "path")
                    {
                        // A path element must carry exactly one attribute, and it must be name.
                        if (reader.AttributeCount != 1)
                            throw new XmlLoaderException(reader);
                        
                        reader.MoveToAttribute(0);
                        if (reader.Name != "name")
                            throw new XmlLoaderException(reader);

                        XmlItem npath = LoadPath(reader.Value);
                        me.AddPath(npath);
                    } 
                    else if (reader.Name == "option")
                    {
                        string name = null;
                        string val = null;
                        string typ = null;

                        int line = reader.LineNumber;
                        int pos = reader.LinePosition;

                        while (reader.MoveToNextAttribute())
                        {
                            if (reader.Name == "name")
                            {
                                name = reader.Value;
                                if (name.Length == 0)
                                    throw new XmlLoaderException(reader);
                            }
                            else if (reader.Name == "type")
                            {
                                typ = reader.Value;
                                // Only these four type tags are accepted.
                                if (typ != "int" && typ != "uint" && typ != "text" && typ != "bool")
                                    throw new XmlLoaderException(reader);
                            }
                            else if (reader.Name == "value")
                            {
                                val = reader.Value;
                            }
                            else
                                throw new XmlLoaderException(reader);
                        }

                        // All three attributes are required, though value may be an empty string.
                        if (name == null || val == null || typ == null)
                            throw new XmlLoaderException(reader);

                        // A repeated option name within one path throws from AddOption, not as an
                        // XmlLoaderException.
                        me.AddOption(name, typ, val);
                    }
                    else
                    {
                        throw new XmlLoaderException(reader);
                    }
                }
                else if (reader.NodeType == XmlNodeType.EndElement)
                {
                    // Only a path end tag closes this level; end tags of option elements are
                    // ignored.
                    if (reader.Name == "path")
                    {
                        return me;
                    }
                }
            }

            return me;
        }

        public XmlItem Load(string file)
        {
            // The reader is closed when the load ends, so the file can be saved again at once.
            using (reader = new XmlTextReader(file))
            {
                // With no resolver, external DTDs and entities are not fetched.
                reader.XmlResolver = null;
                XmlItem root = LoadPath("root");
                return root;
            }
        }

        private void WritePath(XmlItem item, TextWriter tw, int indent)
        {
            String ind = "";
            for (int i = 0; i < indent; i++)
                ind += " ";

            // The remaining arguments fill the {0} placeholder, as in string.Format.
            tw.WriteLine(ind + "<path name=\"{0}\">", SecurityElement.Escape(item.name));

            foreach (KeyValuePair<string, XmlItem> item2 in item.contents)
            {
                // Children come out in sorted key order, since that is how SortedDictionary
                // enumerates.
                if (item2.Value.type == "path")
                {
                    WritePath(item2.Value, tw, indent + 2);
                }
                else
                {
                    tw.WriteLine(ind + "  <option name=\"{0}\" type=\"{1}\" value=\"{2}\"/>", SecurityElement.Escape(item2.Value.name), SecurityElement.Escape(item2.Value.type), SecurityElement.Escape(item2.Value.value));
                }
            }

            // Hyphens in the name are spaced out, since a comment may not hold "--".
            tw.WriteLine(ind + "</path> <!-- " + item.name.Replace("-", "- ") + " -->");
        }


        /// <summary>
        /// Writes only the path children of the item, each as a top-level element; the item's own
        /// element is not written, which matches Load reading them back under "root".
        /// </summary>
        public void Save(XmlItem item, string file)
        {
            TextWriter tw = new StreamWriter(file);

            // The declaration names UTF-8, the encoding the StreamWriter writes.
            tw.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            tw.WriteLine("<!--Telos XML Application Options File v1.0-->");

            foreach (KeyValuePair<string, XmlItem> item2 in item.contents)
            {
                if (item2.Value.type == "path")
                {
                    WritePath(item2.Value, tw, 0);
                }
            }

            tw.Close();
        }

        /// <summary>
        /// Returns the XML text: a path item is written with its own element, and any other item
        /// has only its path children written.
        /// </summary>
        public string GetXML(XmlItem item)
        {
            string xml = "";

            using (MemoryStream ms = new MemoryStream())
            {
                TextWriter tw = new StreamWriter(ms);

                if (item.type == "path")
                {
                    WritePath(item, tw, 0);
                }
                else
                {
                    foreach (KeyValuePair<string, XmlItem> item2 in item.contents)
                    {
                        if (item2.Value.type == "path")
                        {
                            WritePath(item2.Value, tw, 0);
                        }
                    }
                }

                // StreamWriter buffers, so it must be flushed before the stream is rewound and
                // read.
                tw.Flush();
                ms.Position = 0;

                StreamReader sr = new StreamReader(ms);
                xml = sr.ReadToEnd();

                // Closing the writer also closes the MemoryStream, so this happens only after the
                // text has been read out.
                tw.Close();
            }

            return xml;
        }

    }
  }
