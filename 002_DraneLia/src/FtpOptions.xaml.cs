/*
 * Dialog that edits one FTP entry held in an XmlItem. The constructor keeps the item and an edit
 * flag. OnLoaded registers the host, port, user, password, file-name pattern and folder boxes with
 * UISetGet, each under its key with a default. OnSave checks the name, copies it into the item and
 * calls ui.Save before closing with DialogResult true. In edit mode the name box is filled from
 * the item and locked, so the name the caller stored the entry under is written back unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace DraneLia {

    public partial class FtpOptions : Window {

        private UISetGet ui;
        private XmlItem cfg;
        private bool edit;

        public FtpOptions(XmlItem cfg_, bool bEdit) {
            cfg = cfg_;
            edit = bEdit;
            ui = new UISetGet(cfg);
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e) {
            if (!edit) {
                _name.Focus();
            } else {
                _name.Text = cfg.name;
                _name.IsEnabled = false;
                _host.Focus();
            }
            ui.Add("host", _host, "");
            ui.Add("port", _port, 21);
            ui.Add("user", _user, "");
            ui.Add("pass", _pass, "");
            ui.Add("file", _file, "{name}.{outext}");
            ui.Add("folder", _folder, "");
        }

        private void OnSave(object sender, RoutedEventArgs e) {
            if (_name.Text.Length == 0) {
                MessageBox.Show("The name cannot be empty!");
                _name.Focus();
                return;
            }
            // A name passes only if every character is a letter, a digit, '-', '_' or a space;
            // 'site 1' is accepted and 'site.1' is refused at the dot.
            for (int i = 0; i < _name.Text.Length; i++) {
                if (!char.IsLetterOrDigit(_name.Text[i]) && _name.Text[i] != '-' && _name.Text[i] != '_' && _name.Text[i] != ' ') {
                    MessageBox.Show("The name should only contain alphanumeric characters!");
                    _name.Focus();
                    return;
                }
            }
            cfg.name = _name.Text;
            ui.Save();
            DialogResult = true;
        }

        private void OnAddTag(object sender, MenuItem item) {
            if (item != null) {
                // The menu item's Tag, turned to text with null giving an empty string, replaces
                // the current selection. The caret is then moved past it with nothing selected, so
                // several tags can be inserted one after another.
                _file.SelectedText = string.Concat(item.Tag);
                _file.SelectionStart += _file.SelectedText.Length;
                _file.SelectionLength = 0;
            }
        }
    }
}
