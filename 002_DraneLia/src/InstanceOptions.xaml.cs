/*
 * Dialog that edits one processing instance held in an XmlItem: encoder, watch folder and
 * file-name filter, Calrara preset, what happens to input and output files when done, ID3 tags and
 * FTP targets. OnDialogLoaded fills the combo boxes, registers the plain text and check boxes with
 * UISetGet and picks combo entries from the stored strings. OnSave validates, writes the
 * combo-based options straight into cfg, and then lets ui.Save write the registered controls. Tag,
 * FTP and encoder changes are written into cfg as they are made, not at save. The caller reads the
 * final name from instancename.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace DraneLia {

    public partial class InstanceOptions : Window {

        private XmlItem cfg;
        /// <summary>
        /// Used only by OnSave to reject a name another instance already has.
        /// </summary>
        private ObservableCollection<Processor> processorsList;
        /// <summary>
        /// The instance being edited; OnSave skips it by reference in the duplicate-name check.
        /// </summary>
        private Processor selectedProcessor;
        private UISetGet ui;
        /// <summary>
        /// Set by the caller to an existing name before the dialog opens; null or empty means a new
        /// instance. After a save it holds the trimmed name.
        /// </summary>
        public string instancename;

        public InstanceOptions(XmlItem cfg_, ObservableCollection<Processor> processorsList_, Processor selectedProcessor_) {
            cfg = cfg_;
            processorsList = processorsList_;
            selectedProcessor = selectedProcessor_;
            InitializeComponent();
        }

        /// <summary>
        /// Maps combo index 0, 1 and 2 to pcm, mp3 and aac, stores that in cfg and shows a summary
        /// built from that encoder's stored options, each with a default. Any other index changes
        /// nothing.
        /// </summary>
        private void UpdateEncoderFormatString() {
            if (_encoder.SelectedIndex == 0) {
                cfg.SetStringOption("encoder", "pcm");
                _encoderString.Text = "PCM: 44100 Hz, 16-bit, stereo";
                return;
            }
            if (_encoder.SelectedIndex == 1) {
                cfg.SetStringOption("encoder", "mp3");
                // With no MP3 options stored this shows 'MP3: 128 kbps, 44100 Hz, stereo'. Any
                // channel count other than 1 is shown as stereo.
                int bitrate = cfg.GetInt("mp3_bitratekbps", 128);
                int sampleRate = cfg.GetInt("mp3_sampleratehz", 44100);
                int channels = cfg.GetInt("mp3_channels", 2);
                _encoderString.Text = string.Format("MP3: {0} kbps, {1} Hz, {2}", bitrate, sampleRate, channels == 1 ? "mono" : "stereo");
                return;
            }
            if (_encoder.SelectedIndex == 2) {
                cfg.SetStringOption("encoder", "aac");
                int objectType = cfg.GetInt("aac_objecttype", 0);
                int transport = cfg.GetInt("aac_transport", 2);
                int bitrate = cfg.GetInt("aac_bitratekbps", 56);
                int channels = cfg.GetInt("aac_channels", 2);
                // Channels are clamped to 1..2 before the bitrate range is looked up, because that
                // range depends on the channel count. A stored 6 is shown as stereo; cfg keeps 6.
                if (channels < 1) {
                    channels = 1;
                }
                if (channels > 2) {
                    channels = 2;
                }
                AacBitrateOptions bitrateOptions = new AacBitrateOptions();
                bitrateOptions.SetByIndex((uint)objectType, (uint)channels);
                string format = AacBitrateOptions.GetFormatByIndex((uint)objectType);
                // The stored bitrate is clamped into the range for this object type and channel
                // count for display only. For object type 2 in mono the tests give 14 to 56, so a
                // stored 128 is shown as 56 kbps.
                if (bitrate < (int)bitrateOptions.GetMin()) {
                    bitrate = (int)bitrateOptions.GetMin();
                }
                if (bitrate > (int)bitrateOptions.GetMax()) {
                    bitrate = (int)bitrateOptions.GetMax();
                }
                // A transport index with no name gives '?', as the tests show for index 1.
                string transportName = AacBitrateOptions.GetTransportByIndex((uint)transport);
                _encoderString.Text = string.Format("{0}: {1} kbps, {2}, {3}", format, bitrate, channels == 1 ? "mono" : "stereo", transportName);
            }
        }

        /// <summary>
        /// Same caret handling as FtpOptions.OnAddTag, for the output file pattern.
        /// </summary>
        private void OnAddOutputFileTag(object sender, MenuItem item) {
            if (item != null) {
                _outputFile.SelectedText = string.Concat(item.Tag);
                _outputFile.SelectionStart += _outputFile.SelectedText.Length;
                _outputFile.SelectionLength = 0;
            }
        }

        /// <summary>
        /// The same insertion again, for the metadata file box.
        /// </summary>
        private void OnAddMetadataFileTag(object sender, MenuItem item) {
            if (item != null) {
                _metadataFile.SelectedText = string.Concat(item.Tag);
                _metadataFile.SelectionStart += _metadataFile.SelectedText.Length;
                _metadataFile.SelectionLength = 0;
            }
        }

        private void OnEncoderChange(object sender, SelectionChangedEventArgs e) {
            UpdateEncoderFormatString();
        }

        /// <summary>
        /// The current combo choice is written into cfg before the options dialog opens, because
        /// EncoderOptions receives only cfg. The summary is rebuilt only when that dialog returns
        /// true.
        /// </summary>
        private void OnEncoderOptions(object sender, RoutedEventArgs e) {
            if (_encoder.SelectedIndex == 0) {
                cfg.SetStringOption("encoder", "pcm");
            } else if (_encoder.SelectedIndex == 1) {
                cfg.SetStringOption("encoder", "mp3");
            } else if (_encoder.SelectedIndex == 2) {
                cfg.SetStringOption("encoder", "aac");
            }
            EncoderOptions dialog = new EncoderOptions(cfg);
            if (dialog.ShowDialog() == true) {
                UpdateEncoderFormatString();
            }
        }

        private void OnBrowseWatchFolder(object sender, RoutedEventArgs e) {
            System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                _watchFolder.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// The tag dialog is reopened with the name and value last entered until the name is not
        /// yet present under 'tags/' or the user cancels. This way a clash keeps what was typed.
        /// </summary>
        private void OnNewTag(object sender, RoutedEventArgs e) {
            string tagName = "";
            string tagValue = "";
            TagOptions dialog;
            while (true) {
                dialog = new TagOptions(false);
                dialog.tagname = tagName;
                dialog.tagvalue = tagValue;
                if (dialog.ShowDialog() != true) {
                    return;
                }
                tagName = dialog.tagname;
                tagValue = dialog.tagvalue;
                if (cfg.GetItem("tags/" + dialog.tagname) == null) {
                    break;
                }
                MessageBox.Show("This tag is already in the list. Please change the name or edit the existing tag.");
            }
            // Afterwards the list box is cleared and rebuilt from cfg rather than added to, so it
            // always mirrors the stored tags.
            cfg.SetStringOption("tags/" + dialog.tagname, dialog.tagvalue);
            _id3.Items.Clear();
            LoadId3Tags(_id3);
        }

        private void OnEditTag(object sender, RoutedEventArgs e) {
            if (_id3.SelectedIndex >= 0) {
                string entry = (string)_id3.SelectedItem;
                // Entries have the form name="value", as LoadId3Tags builds them. The name ends at
                // the first '='.
                int separator = entry.IndexOf('=');
                if (separator < 0) {
                    return;
                }
                string tagName = entry.Substring(0, separator);
                // The value skips the '=' and the opening quote and drops the closing quote. For
                // 'artist="Me"' (11 characters) the separator is at 6, so the value starts at 8
                // and has length 11 - 6 - 3 = 2, giving 'Me'.
                string tagValue = entry.Substring(separator + 2, entry.Length - tagName.Length - 3);
                TagOptions dialog = new TagOptions(true);
                dialog.tagname = tagName;
                dialog.tagvalue = tagValue;
                if (dialog.ShowDialog() == true) {
                    cfg.SetStringOption("tags/" + dialog.tagname, dialog.tagvalue);
                    _id3.Items.Clear();
                    LoadId3Tags(_id3);
                }
            }
        }

        /// <summary>
        /// Deleting needs only the name before '=', which is the key under 'tags/'.
        /// </summary>
        private void OnDeleteTag(object sender, RoutedEventArgs e) {
            if (_id3.SelectedIndex >= 0 && MessageBox.Show("Delete tag?", "Delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                string entry = (string)_id3.SelectedItem;
                int separator = entry.IndexOf('=');
                if (separator < 0) {
                    return;
                }
                string tagName = entry.Substring(0, separator);
                cfg.DeleteItem("tags/" + tagName);
                _id3.Items.Clear();
                LoadId3Tags(_id3);
            }
        }

        private void OnFtpAdd(object sender, RoutedEventArgs e) {
            // The same new item is passed to each retry, so it keeps what the previous save wrote
            // into it. The loop ends when its name is unused under 'ftp/' or the dialog is
            // cancelled.
            XmlItem ftp = new XmlItem(true);
            while (true) {
                FtpOptions dialog = new FtpOptions(ftp, false);
                if (dialog.ShowDialog() != true) {
                    return;
                }
                if (cfg.GetItem("ftp/" + ftp.name) == null) {
                    break;
                }
                MessageBox.Show("Another FTP instance with the same name already exists. Please choose another name.");
            }
            cfg.SetItem("ftp/" + ftp.name, ftp);
            // The list gets the new name directly instead of being reloaded from cfg.
            _ftp.Items.Add(ftp.name);
        }

        private void OnFtpEdit(object sender, RoutedEventArgs e) {
            if (_ftp.SelectedIndex >= 0) {
                XmlItem ftp = cfg.GetItem("ftp/" + (string)_ftp.SelectedItem);
                if (ftp == null) {
                    return;
                }
                // The dialog edits the result of Clone, not the stored item. Only on OK is that
                // result stored, under the name it carries; edit mode keeps that name unchanged.
                XmlItem copy = ftp.Clone();
                FtpOptions dialog = new FtpOptions(copy, true);
                if (dialog.ShowDialog() == true) {
                    cfg.SetItem("ftp/" + copy.name, copy);
                }
            }
        }

        /// <summary>
        /// The entry is removed from cfg by its key and from the list by its index. The two match
        /// because LoadFtp and OnFtpAdd add one list row per key.
        /// </summary>
        private void OnFtpDelete(object sender, RoutedEventArgs e) {
            if (_ftp.SelectedIndex >= 0 && MessageBox.Show("Delete FTP instance?", "Delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes) {
                cfg.DeleteItem("ftp/" + (string)_ftp.SelectedItem);
                _ftp.Items.RemoveAt(_ftp.SelectedIndex);
            }
        }

        private void LoadCalraraProcessingPresets(ComboBox presets, string currentPreset) {
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            DirectoryInfo presetFolder = new DirectoryInfo(commonData + "\\Brabevex Systems\\DraneLia\\Presets");
            FileInfo[] files = presetFolder.GetFiles("*.omn");
            presets.Items.Add("<none>");
            presets.SelectedIndex = 0;
            if (currentPreset == null) {
                currentPreset = "";
            }
            currentPreset = currentPreset.ToLower();
            foreach (FileInfo file in files) {
                string presetName = file.Name.Substring(0, file.Name.Length - 4);
                int index = presets.Items.Add(presetName);
                if (presetName.ToLower() == currentPreset) {
                    presets.SelectedIndex = index;
                }
            }
        }

        /// <summary>
        /// Appends one row per child of 'tags', in the form name="value" that the edit and delete
        /// handlers parse. Callers that reload clear the list first. With no 'tags' item the list
        /// is left as it is.
        /// </summary>
        private void LoadId3Tags(ListBox id3) {
            XmlItem tags = cfg.GetItem("tags");
            if (tags == null) {
                return;
            }
            foreach (KeyValuePair<string, XmlItem> tag in tags.contents) {
                id3.Items.Add(tag.Key + "=\"" + tag.Value.value + "\"");
            }
        }

        /// <summary>
        /// Each row is a child key under 'ftp', which the FTP edit and delete handlers use as the
        /// lookup path.
        /// </summary>
        private void LoadFtp(ListBox ftp) {
            XmlItem ftpItems = cfg.GetItem("ftp");
            if (ftpItems == null) {
                return;
            }
            foreach (KeyValuePair<string, XmlItem> item in ftpItems.contents) {
                ftp.Items.Add(item.Key);
            }
        }

        /// <summary>
        /// The combo boxes are filled before any SelectedIndex is set, since selecting by index
        /// needs the items in place.
        /// </summary>
        private void OnDialogLoaded(object sender, RoutedEventArgs e) {
            if (instancename == null) {
                instancename = "";
            }
            _encoder.Items.Add("PCM");
            _encoder.Items.Add("MP3");
            _encoder.Items.Add("AAC");
            _doneInput.Items.Add("Keep");
            _doneInput.Items.Add("Move");
            _doneInput.Items.Add("Delete");
            _doneOutput.Items.Add("Keep");
            _doneOutput.Items.Add("Move");
            _doneOutput.Items.Add("Delete");
            // UISetGet is created here, on load. The keys registered here are the ones ui.Save
            // writes in OnSave.
            ui = new UISetGet(cfg);
            ui.Add("watchfolder", _watchFolder);
            ui.Add("filenamematch", _filter, "*.*");
            ui.Add("outputfile", _outputFile, "C:\\Output\\{name}.{outext}");
            ui.Add("tagsource", _metadataFile);
            ui.Add("moveinputfileto", _inputMoveTo);
            ui.Add("moveoutputfileto", _outputMoveTo);
            ui.Add("writeid3tags", _writeid3tags, 0);
            // Called directly, with no event, so the metadata and tag controls start enabled or
            // disabled to match the check box.
            OnID3Changed(null, null);
            // The filter kind is stored as an int where nonzero means regex. The two radio buttons
            // are set opposite each other from it.
            bool useRegex = cfg.GetInt("filenamematchuseregex", 0) != 0;
            _dosFilter.IsChecked = !useRegex;
            _regexFilter.IsChecked = useRegex;
            LoadCalraraProcessingPresets(_calraraPresets, cfg.GetString("omniapreset"));
            // Stored values are compared ignoring case, and any value other than pcm, mp3 or aac
            // selects MP3.
            string encoder = cfg.GetString("encoder").ToLower();
            if (encoder == "pcm") {
                _encoderString.Text = "PCM, 44100 Hz, 16-bit, stereo";
                _encoder.SelectedIndex = 0;
            } else if (encoder == "mp3") {
                _encoder.SelectedIndex = 1;
            } else if (encoder == "aac") {
                _encoder.SelectedIndex = 2;
            } else {
                _encoder.SelectedIndex = 1;
            }
            LoadId3Tags(_id3);
            LoadFtp(_ftp);
            // An unknown stored action leaves the combo with no selection and the move-to box
            // hidden.
            string inputDone = cfg.GetString("wheninputfiledone", "keep").ToLower();
            if (inputDone == "keep") {
                _doneInput.SelectedIndex = 0;
            } else if (inputDone == "move") {
                _doneInput.SelectedIndex = 1;
            } else if (inputDone == "delete") {
                _doneInput.SelectedIndex = 2;
            }
            // The move-to folder box is shown only for 'Move', index 1.
            if (_doneInput.SelectedIndex != 1) {
                _inputMoveTo.Visibility = Visibility.Collapsed;
            }
            string outputDone = cfg.GetString("whenoutputfiledone", "keep").ToLower();
            if (outputDone == "keep") {
                _doneOutput.SelectedIndex = 0;
            } else if (outputDone == "move") {
                _doneOutput.SelectedIndex = 1;
            } else if (outputDone == "delete") {
                _doneOutput.SelectedIndex = 2;
            }
            if (_doneOutput.SelectedIndex != 1) {
                _outputMoveTo.Visibility = Visibility.Collapsed;
            }
            // An empty name opens the dialog as a new instance; otherwise the title and the name
            // box show the existing name.
            if (instancename.Length == 0) {
                Title = "New Instance";
            } else {
                Title = "Editing " + instancename;
                _instanceName.Text = instancename;
            }
            _instanceName.Focus();
        }

        /// <summary>
        /// Each failed check shows a message, focuses the control concerned and returns without
        /// closing. Some options are written into cfg as soon as their own check passes, so a later
        /// failure returns with those writes already made.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e) {
            instancename = _instanceName.Text;
            instancename = instancename.Trim();
            if (instancename.Length == 0) {
                MessageBox.Show("The name cannot be empty!");
                _instanceName.Focus();
                return;
            }
            if (_watchFolder.Text.Trim().Length == 0) {
                MessageBox.Show("Watch folder cannot be empty!");
                _watchFolder.Focus();
                return;
            }
            // The watch folder must already exist; it is not created here.
            if (!Directory.Exists(_watchFolder.Text)) {
                MessageBox.Show("Cannot open watch folder! Please verify the folder path");
                _watchFolder.Focus();
                return;
            }
            // Same character rule as the FTP name, applied to the trimmed name: 'Voice 2' passes
            // and 'Voice.2' fails.
            for (int i = 0; i < instancename.Length; i++) {
                if (!char.IsLetterOrDigit(instancename[i]) && instancename[i] != '-' && instancename[i] != '_' && instancename[i] != ' ') {
                    MessageBox.Show("The name should only contain alphanumeric characters!");
                    _instanceName.Focus();
                    return;
                }
            }
            foreach (Processor processor in processorsList) {
                // Names are compared ignoring case. The instance being edited is skipped by
                // reference, so it may keep its own name. If selectedProcessor matches no entry,
                // every instance is checked.
                if (processor.Title.ToLower() == instancename.ToLower() && !ReferenceEquals(processor, selectedProcessor)) {
                    MessageBox.Show("This name is already used by another instance");
                    _instanceName.Focus();
                    return;
                }
            }
            if (_filter.Text.Trim().Length == 0) {
                MessageBox.Show("File name filter cannot be empty!");
                _filter.Focus();
                return;
            }
            // Anything but the DOS radio button being checked, including an unset state, counts as
            // regex.
            bool useRegex = _dosFilter.IsChecked != true;
            cfg.SetIntOption("filenamematchuseregex", useRegex ? 1 : 0);
            if (useRegex) {
                try {
                    // The pattern is compiled only to test it. Any exception from the constructor
                    // counts as an invalid pattern, and the object is discarded.
                    new Regex(_filter.Text, RegexOptions.IgnoreCase);
                } catch (Exception) {
                    MessageBox.Show("Invalid regular expression entered as file name filter!");
                    _filter.Focus();
                    return;
                }
            }
            string preset = (string)_calraraPresets.SelectedItem;
            if (preset == null || preset.Length == 0) {
                MessageBox.Show("Please select an Calrara preset!");
                _calraraPresets.Focus();
                return;
            }
            cfg.SetStringOption("omniapreset", preset);
            // The combo's display text ('PCM', 'MP3' or 'AAC') is stored as the encoder, unlike
            // the lowercase values UpdateEncoderFormatString writes. OnDialogLoaded lowercases the
            // value before comparing.
            string encoder = (string)_encoder.SelectedItem;
            if (encoder == null || encoder.Length == 0) {
                MessageBox.Show("Please select an encoder!");
                _encoder.Focus();
                return;
            }
            cfg.SetStringOption("encoder", encoder);
            // A combo left with no selection by an unrecognised stored value keeps that value.
            cfg.SetStringOption("wheninputfiledone", ((string)_doneInput.SelectedItem ?? cfg.GetString("wheninputfiledone", "keep")).ToLower());
            cfg.SetStringOption("whenoutputfiledone", ((string)_doneOutput.SelectedItem ?? cfg.GetString("whenoutputfiledone", "keep")).ToLower());
            // With ID3 writing off, the metadata file box is emptied first, so what ui.Save reads
            // from it is empty.
            if (_writeid3tags.IsChecked == false) {
                _metadataFile.Text = "";
            }
            // ui.Save runs last, so registered controls are written only after every check has
            // passed.
            ui.Save();
            DialogResult = true;
        }

        /// <summary>
        /// Same visibility rule as on load: the folder box is shown only while 'Move' is selected.
        /// </summary>
        private void OnInputChange(object sender, SelectionChangedEventArgs e) {
            if (_doneInput.SelectedIndex != 1) {
                _inputMoveTo.Visibility = Visibility.Collapsed;
                return;
            }
            _inputMoveTo.Visibility = Visibility.Visible;
        }

        private void OnOutputChange(object sender, SelectionChangedEventArgs e) {
            if (_doneOutput.SelectedIndex != 1) {
                _outputMoveTo.Visibility = Visibility.Collapsed;
                return;
            }
            _outputMoveTo.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The metadata box, its tag menu and the tag list with its three buttons all follow the
        /// check box together; an unset state counts as off. The arguments are unused, so
        /// OnDialogLoaded calls it with nulls.
        /// </summary>
        private void OnID3Changed(object sender, RoutedEventArgs e) {
            bool enabled = _writeid3tags.IsChecked == true;
            _metadataFile_txt.IsEnabled = enabled;
            _metadataFile.IsEnabled = enabled;
            _metadataFileTags.IsEnabled = enabled;
            _id3_txt.IsEnabled = enabled;
            _id3.IsEnabled = enabled;
            _id3_newtag.IsEnabled = enabled;
            _id3_edittag.IsEnabled = enabled;
            _id3_deletetag.IsEnabled = enabled;
        }
    }
}
