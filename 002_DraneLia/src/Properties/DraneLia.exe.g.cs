#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace DraneLia.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        public Settings() { }
    }
}

namespace DraneLia {
    
    /// <summary>
    /// InstanceOptions
    /// </summary>
    public partial class InstanceOptions : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector {
        
        private XmlItem cfg;
        private ObservableCollection<Processor> processorsList;
        private Processor selectedProcessor;
        private UISetGet ui;
        public string instancename;
        
        #line 25 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.TextBox _instanceName;
        
        #line default
        #line hidden
        
        
        #line 27 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.TextBox _watchFolder;
        
        #line default
        #line hidden
        
        
        #line 30 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.RadioButton _dosFilter;
        
        #line default
        #line hidden
        
        
        #line 31 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.RadioButton _regexFilter;
        
        #line default
        #line hidden
        
        
        #line 32 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.TextBox _filter;
        
        #line default
        #line hidden
        
        
        #line 34 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.ComboBox _calraraPresets;
        
        #line default
        #line hidden
        
        
        #line 37 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.ComboBox _encoder;
        
        #line default
        #line hidden
        
        
        #line 38 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.TextBox _encoderString;
        
        #line default
        #line hidden
        
        
        #line 41 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.TextBox _outputFile;
        
        #line default
        #line hidden
        
        
        #line 44 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.CheckBox _writeid3tags;
        
        #line default
        #line hidden
        
        
        #line 45 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.TextBlock _metadataFile_txt;
        
        #line default
        #line hidden
        
        
        #line 46 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.TextBox _metadataFile;
        
        #line default
        #line hidden
        
        
        #line 47 "InstanceOptions.xaml"
        internal DraneLia.DropDownButton _metadataFileTags;
        
        #line default
        #line hidden
        
        
        #line 49 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.TextBlock _id3_txt;
        
        #line default
        #line hidden
        
        
        #line 50 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.ListBox _id3;
        
        #line default
        #line hidden
        
        
        #line 51 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.Button _id3_newtag;
        
        #line default
        #line hidden
        
        
        #line 52 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.Button _id3_edittag;
        
        #line default
        #line hidden
        
        
        #line 53 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.Button _id3_deletetag;
        
        #line default
        #line hidden
        
        
        #line 56 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.ListBox _ftp;
        
        #line default
        #line hidden
        
        
        #line 65 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.ComboBox _doneInput;
        
        #line default
        #line hidden
        
        
        #line 66 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.TextBox _inputMoveTo;
        
        #line default
        #line hidden
        
        
        #line 68 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.ComboBox _doneOutput;
        
        #line default
        #line hidden
        
        
        #line 69 "InstanceOptions.xaml"
        internal global::System.Windows.Controls.TextBox _outputMoveTo;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;

        public InstanceOptions(XmlItem cfg_, ObservableCollection<Processor> processorsList_, Processor selectedProcessor_) {
            cfg = cfg_;
            processorsList = processorsList_;
            selectedProcessor = selectedProcessor_;
            InitializeComponent();
        }

        private void UpdateEncoderFormatString() {
            if (_encoder.SelectedIndex == 0) {
                cfg.SetStringOption("encoder", "pcm");
                _encoderString.Text = "PCM: 44100 Hz, 16-bit, stereo";
                return;
            }
            if (_encoder.SelectedIndex == 1) {
                cfg.SetStringOption("encoder", "mp3");
                int bitrate = cfg.GetInt("mp3_bitratekbps", 128);
                int sampleRate = cfg.GetInt("mp3_sampleratehz", 44100);
                int channels = cfg.GetInt("mp3_channels", 2);
                _encoderString.Text = string.Format("MP3: {0} kbps, {1} Hz, {2}", bitrate, sampleRate, channels == 1 ? "mono" : "stereo");
                return;
            }
            if (_encoder.SelectedIndex == 2) {
                cfg.SetStringOption("encoder", "aac");
                int objectType = cfg.GetInt("aac_objectyype", 0);
                int transport = cfg.GetInt("aac_transport", 2);
                int bitrate = cfg.GetInt("aac_bitratekbps", 56);
                int channels = cfg.GetInt("aac_channels", 2);
                if (channels < 1) {
                    channels = 1;
                }
                if (channels > 2) {
                    channels = 2;
                }
                AacBitrateOptions bitrateOptions = new AacBitrateOptions();
                bitrateOptions.SetByIndex((uint)objectType, (uint)channels);
                string format = AacBitrateOptions.GetFormatByIndex((uint)objectType);
                if (bitrate < (int)bitrateOptions.GetMin()) {
                    bitrate = (int)bitrateOptions.GetMin();
                }
                if (bitrate > (int)bitrateOptions.GetMax()) {
                    bitrate = (int)bitrateOptions.GetMax();
                }
                string transportName = AacBitrateOptions.GetTransportByIndex((uint)transport);
                _encoderString.Text = string.Format("{0}: {1} kbps, {2}, {3}", format, bitrate, channels == 1 ? "mono" : "stereo", transportName);
            }
        }

        private void OnAddOutputFileTag(object sender, MenuItem item) {
            if (item != null) {
                _outputFile.SelectedText = string.Concat(item.Tag);
                _outputFile.SelectionStart += _outputFile.SelectedText.Length;
                _outputFile.SelectionLength = 0;
            }
        }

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
            cfg.SetStringOption("tags/" + dialog.tagname, dialog.tagvalue);
            _id3.Items.Clear();
            LoadId3Tags(_id3);
        }

        private void OnEditTag(object sender, RoutedEventArgs e) {
            if (_id3.SelectedIndex >= 0) {
                string entry = (string)_id3.SelectedItem;
                int separator = entry.IndexOf('=');
                if (separator < 0) {
                    return;
                }
                string tagName = entry.Substring(0, separator);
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
            _ftp.Items.Add(ftp.name);
        }

        private void OnFtpEdit(object sender, RoutedEventArgs e) {
            if (_ftp.SelectedIndex >= 0) {
                XmlItem ftp = cfg.GetItem("ftp/" + (string)_ftp.SelectedItem);
                if (ftp == null) {
                    return;
                }
                XmlItem copy = ftp.Clone();
                FtpOptions dialog = new FtpOptions(copy, true);
                if (dialog.ShowDialog() == true) {
                    cfg.SetItem("ftp/" + copy.name, copy);
                }
            }
        }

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

        private void LoadId3Tags(ListBox id3) {
            XmlItem tags = cfg.GetItem("tags");
            if (tags == null) {
                return;
            }
            foreach (KeyValuePair<string, XmlItem> tag in tags.contents) {
                id3.Items.Add(tag.Key + "=\"" + tag.Value.value + "\"");
            }
        }

        private void LoadFtp(ListBox ftp) {
            XmlItem ftpItems = cfg.GetItem("ftp");
            if (ftpItems == null) {
                return;
            }
            foreach (KeyValuePair<string, XmlItem> item in ftpItems.contents) {
                ftp.Items.Add(item.Key);
            }
        }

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
            ui = new UISetGet(cfg);
            ui.Add("watchfolder", _watchFolder);
            ui.Add("filenamematch", _filter, "*.*");
            ui.Add("outputfile", _outputFile, "C:\\Output\\{name}.{outext}");
            ui.Add("tagsource", _metadataFile);
            ui.Add("moveinputfileto", _inputMoveTo);
            ui.Add("moveoutputfileto", _outputMoveTo);
            ui.Add("writeid3tags", _writeid3tags, 0);
            OnID3Changed(null, null);
            bool useRegex = cfg.GetInt("filenamematchuseregex", 0) != 0;
            _dosFilter.IsChecked = !useRegex;
            _regexFilter.IsChecked = useRegex;
            LoadCalraraProcessingPresets(_calraraPresets, cfg.GetString("omniapreset"));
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
            string inputDone = cfg.GetString("wheninputfiledone", "keep").ToLower();
            if (inputDone == "keep") {
                _doneInput.SelectedIndex = 0;
            } else if (inputDone == "move") {
                _doneInput.SelectedIndex = 1;
            } else if (inputDone == "delete") {
                _doneInput.SelectedIndex = 2;
            }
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
            if (instancename.Length == 0) {
                Title = "New Instance";
            } else {
                Title = "Editing " + instancename;
                _instanceName.Text = instancename;
            }
            _instanceName.Focus();
        }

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
            if (!Directory.Exists(_watchFolder.Text)) {
                MessageBox.Show("Cannot open watch folder! Please verify the folder path");
                _watchFolder.Focus();
                return;
            }
            for (int i = 0; i < instancename.Length; i++) {
                if (!char.IsLetterOrDigit(instancename[i]) && instancename[i] != '-' && instancename[i] != '_' && instancename[i] != ' ') {
                    MessageBox.Show("The name should only contain alphanumeric characters!");
                    _instanceName.Focus();
                    return;
                }
            }
            foreach (Processor processor in processorsList) {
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
            bool useRegex = _dosFilter.IsChecked != true;
            cfg.SetIntOption("filenamematchuseregex", useRegex ? 1 : 0);
            if (useRegex) {
                try {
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
            string encoder = (string)_encoder.SelectedItem;
            if (encoder == null || encoder.Length == 0) {
                MessageBox.Show("Please select an encoder!");
                _encoder.Focus();
                return;
            }
            cfg.SetStringOption("encoder", encoder);
            cfg.SetStringOption("wheninputfiledone", ((string)_doneInput.SelectedItem).ToLower());
            cfg.SetStringOption("whenoutputfiledone", ((string)_doneOutput.SelectedItem).ToLower());
            if (_writeid3tags.IsChecked == false) {
                _metadataFile.Text = "";
            }
            ui.Save();
            DialogResult = true;
        }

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

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/FolderBot;component/instanceoptions.xaml", System.UriKind.Relative);
            
            #line 1 "InstanceOptions.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return global::System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 24 "InstanceOptions.xaml"
            ((global::System.Windows.Controls.StackPanel)(target)).Loaded += new System.Windows.RoutedEventHandler(this.OnDialogLoaded);
            
            #line default
            #line hidden
            return;
            case 2:
            this._instanceName = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 3:
            this._watchFolder = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 4:
            
            #line 28 "InstanceOptions.xaml"
            ((global::System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnBrowseWatchFolder);
            
            #line default
            #line hidden
            return;
            case 5:
            this._dosFilter = ((global::System.Windows.Controls.RadioButton)(target));
            return;
            case 6:
            this._regexFilter = ((global::System.Windows.Controls.RadioButton)(target));
            return;
            case 7:
            this._filter = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 8:
            this._calraraPresets = ((global::System.Windows.Controls.ComboBox)(target));
            return;
            case 9:
            this._encoder = ((global::System.Windows.Controls.ComboBox)(target));
            
            #line 37 "InstanceOptions.xaml"
            this._encoder.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnEncoderChange);
            
            #line default
            #line hidden
            return;
            case 10:
            this._encoderString = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 11:
            
            #line 39 "InstanceOptions.xaml"
            ((global::System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnEncoderOptions);
            
            #line default
            #line hidden
            return;
            case 12:
            this._outputFile = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 13:
            this._writeid3tags = ((global::System.Windows.Controls.CheckBox)(target));
            
            #line 44 "InstanceOptions.xaml"
            this._writeid3tags.Checked += new System.Windows.RoutedEventHandler(this.OnID3Changed);
            
            #line default
            #line hidden
            
            #line 44 "InstanceOptions.xaml"
            this._writeid3tags.Unchecked += new System.Windows.RoutedEventHandler(this.OnID3Changed);
            
            #line default
            #line hidden
            return;
            case 14:
            this._metadataFile_txt = ((global::System.Windows.Controls.TextBlock)(target));
            return;
            case 15:
            this._metadataFile = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 16:
            this._metadataFileTags = ((DraneLia.DropDownButton)(target));
            return;
            case 17:
            this._id3_txt = ((global::System.Windows.Controls.TextBlock)(target));
            return;
            case 18:
            this._id3 = ((global::System.Windows.Controls.ListBox)(target));
            return;
            case 19:
            this._id3_newtag = ((global::System.Windows.Controls.Button)(target));
            
            #line 51 "InstanceOptions.xaml"
            this._id3_newtag.Click += new System.Windows.RoutedEventHandler(this.OnNewTag);
            
            #line default
            #line hidden
            return;
            case 20:
            this._id3_edittag = ((global::System.Windows.Controls.Button)(target));
            
            #line 52 "InstanceOptions.xaml"
            this._id3_edittag.Click += new System.Windows.RoutedEventHandler(this.OnEditTag);
            
            #line default
            #line hidden
            return;
            case 21:
            this._id3_deletetag = ((global::System.Windows.Controls.Button)(target));
            
            #line 53 "InstanceOptions.xaml"
            this._id3_deletetag.Click += new System.Windows.RoutedEventHandler(this.OnDeleteTag);
            
            #line default
            #line hidden
            return;
            case 22:
            this._ftp = ((global::System.Windows.Controls.ListBox)(target));
            return;
            case 23:
            
            #line 62 "InstanceOptions.xaml"
            ((global::System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnFtpAdd);
            
            #line default
            #line hidden
            return;
            case 24:
            
            #line 63 "InstanceOptions.xaml"
            ((global::System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnFtpEdit);
            
            #line default
            #line hidden
            return;
            case 25:
            
            #line 64 "InstanceOptions.xaml"
            ((global::System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnFtpDelete);
            
            #line default
            #line hidden
            return;
            case 26:
            this._doneInput = ((global::System.Windows.Controls.ComboBox)(target));
            
            #line 65 "InstanceOptions.xaml"
            this._doneInput.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnInputChange);
            
            #line default
            #line hidden
            return;
            case 27:
            this._inputMoveTo = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 28:
            this._doneOutput = ((global::System.Windows.Controls.ComboBox)(target));
            
            #line 68 "InstanceOptions.xaml"
            this._doneOutput.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.OnOutputChange);
            
            #line default
            #line hidden
            return;
            case 29:
            this._outputMoveTo = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 30:
            
            #line 72 "InstanceOptions.xaml"
            ((global::System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnSave);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}

namespace DraneLia {
    
    /// <summary>
    /// FtpOptions
    /// </summary>
    public partial class FtpOptions : global::System.Windows.Window, global::System.Windows.Markup.IComponentConnector {
        
        private UISetGet ui;
        private XmlItem cfg;
        private bool edit;
        
        #line 23 "FtpOptions.xaml"
        internal global::System.Windows.Controls.TextBox _name;
        
        #line default
        #line hidden
        
        
        #line 26 "FtpOptions.xaml"
        internal global::System.Windows.Controls.TextBox _host;
        
        #line default
        #line hidden
        
        
        #line 27 "FtpOptions.xaml"
        internal global::System.Windows.Controls.TextBox _port;
        
        #line default
        #line hidden
        
        
        #line 28 "FtpOptions.xaml"
        internal global::System.Windows.Controls.TextBox _user;
        
        #line default
        #line hidden
        
        
        #line 29 "FtpOptions.xaml"
        internal global::System.Windows.Controls.TextBox _pass;
        
        #line default
        #line hidden
        
        
        #line 32 "FtpOptions.xaml"
        internal global::System.Windows.Controls.TextBox _folder;
        
        #line default
        #line hidden
        
        
        #line 33 "FtpOptions.xaml"
        internal global::System.Windows.Controls.TextBox _file;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;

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
                _file.SelectedText = string.Concat(item.Tag);
                _file.SelectionStart += _file.SelectedText.Length;
                _file.SelectionLength = 0;
            }
        }

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/FolderBot;component/ftpoptions.xaml", System.UriKind.Relative);
            
            #line 1 "FtpOptions.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return global::System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        void global::System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 22 "FtpOptions.xaml"
            ((global::System.Windows.Controls.StackPanel)(target)).Loaded += new System.Windows.RoutedEventHandler(this.OnLoaded);
            
            #line default
            #line hidden
            return;
            case 2:
            this._name = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 3:
            this._host = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 4:
            this._port = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 5:
            this._user = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 6:
            this._pass = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 7:
            this._folder = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 8:
            this._file = ((global::System.Windows.Controls.TextBox)(target));
            return;
            case 9:
            
            #line 35 "FtpOptions.xaml"
            ((global::System.Windows.Controls.Button)(target)).Click += new System.Windows.RoutedEventHandler(this.OnSave);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}
