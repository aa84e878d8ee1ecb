/*
 * Binds text boxes and check boxes to option paths in an XmlItem tree. Each Add copies the stored
 * value into the control at once, and Save writes every registered control's current value back,
 * in the order they were added. A check box is checked when the stored integer is nonzero, and it
 * is saved as "1" or "0". The type saved with a value is either fixed by the overload (text or
 * int) or taken from the existing item. If that type is empty at save time, it falls back to text
 * for text boxes and int for check boxes.
 */
using System.Collections.Generic;

using System.Windows.Controls;

namespace DraneLia
{
    public class UISetGet
    {
        XmlItem cfg;

        List<UIoption> list = new List<UIoption>();


        public UISetGet(XmlItem cfg_)
        {
            cfg = cfg_;
        }

        /// <summary>
        /// With no default, a missing path shows an empty text and records type "" from GetType.
        /// </summary>
        public void Add(string p, TextBox t)
        {
            list.Add(new UIoption(cfg, p, t));
        }

        public void Add(string p, TextBox t, string def)
        {
            list.Add(new UIoption(cfg, p, t, def));
        }

        /// <summary>
        /// The default is formatted as text; for example, a default of 5 shows "5" when the path is
        /// missing. It is saved as type "int".
        /// </summary>
        public void Add(string p, TextBox t, int def)
        {
            list.Add(new UIoption(cfg, p, t, def));
        }

        public void Add(string p, CheckBox b)
        {
            list.Add(new UIoption(cfg, p, b));
        }

        public void Add(string p, CheckBox b, int def)
        {
            list.Add(new UIoption(cfg, p, b, def));
        }

        public void Save()
        {
            foreach (UIoption item in list)
                item.Save();
        }


        private class UIoption
        {
            XmlItem cfg;

            public string path;
            string type;

            public TextBox txt;
            public CheckBox chk;

            public UIoption(XmlItem c, string p, TextBox t, string def)
            {
                cfg = c;
                path = p;
                txt = t;
                txt.Text = cfg.GetString(path, def);
                type = "text";
            }

            public UIoption(XmlItem c, string p, TextBox t, int def)
            {
                cfg = c;
                path = p;
                txt = t;
                txt.Text = cfg.GetString(path, string.Format("{0}",def));
                type = "int";
            }

            public UIoption(XmlItem c, string p, TextBox t)
            {
                cfg = c;
                path = p;
                txt = t;
                txt.Text = cfg.GetString(path);
                type = cfg.GetType(path);
            }

            public UIoption(XmlItem c, string p, CheckBox b)
            {
                cfg = c;
                path = p;
                chk = b;
                // A missing or unparsable value counts as 0, so the box starts unchecked.
                chk.IsChecked = cfg.GetInt(path, 0) != 0;
                type = cfg.GetType(path);
            }

            public UIoption(XmlItem c, string p, CheckBox b, int def)
            {
                cfg = c;
                path = p;
                chk = b;
                chk.IsChecked = cfg.GetInt(path, def) != 0;
                type = "int";
            }

            public void Save()
            {
                if (txt != null)
                {
                    // For example, a path missing when Add ran has type "", so it is saved as
                    // "text".
                    if (type == null || type.Length == 0)
                        type = "text";

                    cfg.SetOption(path, txt.Text, type);
                }
                else
                {
                    if (type == null || type.Length == 0)
                        type = "int";

                    // An indeterminate check box (IsChecked null) is saved as "0".
                    cfg.SetOption(path, (chk.IsChecked.HasValue && chk.IsChecked.Value ? "1" : "0"), type);
                }
            }
        }

    }
}
