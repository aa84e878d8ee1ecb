/*
 * Provides the dialog that creates or edits a processing instance, backed by one XmlItem
 * configuration tree. UISetGet pairs configuration paths with text boxes and check boxes. It loads
 * each value as the pair is added and writes them all back on Save. InstanceOptions fills its
 * combos and lists in OnDialogLoaded and keeps the encoder summary in step with the encoder
 * choice. It edits tag and FTP entries straight into cfg as the user works. OnSave validates the
 * name, preset and encoder before flushing the bound controls and closing with a true
 * DialogResult.
 */
using System;
using System.Windows;
using System.IO;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Collections.Generic;

// UI helper classes

namespace DraneLia
{
	/// <summary>
	/// Every binding shares the one cfg passed in, and values flow into controls at Add time and
	/// back out only when Save is called.
	/// </summary>
	public class UISetGet
	{
		XmlItem cfg;
		List<UIoption> list = new List<UIoption>();

		public UISetGet(XmlItem cfg_)
		{
			cfg = cfg_;
		}
		public void Add(string p, TextBox t)
		{
			list.Add(new UIoption(cfg, p, t));
		}
		public void Add(string p, TextBox t, string def)
		{
			list.Add(new UIoption(cfg, p, t, def));
		}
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
			foreach(UIoption item in list)
            {
				item.Save();
            }
		}

		/// <summary>
		/// A binding holds either txt or chk, never both; Save decides which one to read by whether
		/// txt is null.
		/// </summary>
		class UIoption
        {
			XmlItem cfg;
			public string path;
			string type;
			
			public TextBox txt;
			public CheckBox chk;

			/// <summary>
			/// The explicit string or int default both fix the stored type, so a missing key still
			/// saves with a known type.
			/// </summary>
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
				txt.Text = cfg.GetString(path, string.Format("{0}", def));
				type = "int";
			}
			/// <summary>
			/// Without a default, the type is whatever the configuration already records for the
			/// path, which may be empty for a new key.
			/// </summary>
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
				// Any nonzero integer counts as checked, so a stored 5 shows as ticked but saves
				// back as 1.
				chk.IsChecked = (cfg.GetInt(path, 0) != 0);
				type = cfg.GetType(path);
			}

			public UIoption(XmlItem c, string p, CheckBox b, int def)
			{
				cfg = c;
				path = p;
				chk = b;
				chk.IsChecked = (cfg.GetInt(path, def) != 0);
				type = "int";
			}

			/// <summary>
			/// An empty type falls back to text for text boxes and int for check boxes, so new keys
			/// get a sensible type.
			/// </summary>
			public void Save()
			{
				if(txt != null)
				{
					if (type == null || type.Length == 0)
						type = "text";
					cfg.SetOption(path, txt.Text, type);
				}
				else
				{
					if (type == null || type.Length == 0)
						type = "int";
					cfg.SetOption(path, (chk.IsChecked == true) ? "1" : "0", type);
				}
			}
		}
	}

}

namespace DraneLia
{
    public partial class InstanceOptions : Window
    {
        XmlItem cfg;
        ObservableCollection<Processor> processorsList;
        Processor selectedProcessor;
        UISetGet ui;
        public string instancename;

        public InstanceOptions(XmlItem cfg_, ObservableCollection<Processor> processorsList_, Processor selectedProcessor_)
        {
            cfg = cfg_;
            processorsList = processorsList_;
            selectedProcessor = selectedProcessor_;
            InitializeComponent();
            _instanceName.Focus();
        }

        /// <summary>
        /// Writes the lowercase encoder name into cfg as well as refreshing the summary text, so
        /// merely changing the combo already changes the stored encoder.
        /// </summary>
        void UpdateEncoderFormatString()
        {
            if (_encoder.SelectedIndex == 0)
            {
                cfg.SetStringOption("encoder", "pcm");
                _encoderString.Text = "PCM: 44100 Hz, 16-bit, stereo";
            }
            else if (_encoder.SelectedIndex == 1)
            {
                cfg.SetStringOption("encoder", "mp3");
                int bitrateInKbps = cfg.GetInt("mp3_bitratekbps", 128);
                int sampleRate = cfg.GetInt("mp3_sampleratehz", 44100);
                int channels = cfg.GetInt("mp3_channels", 2);
                _encoderString.Text = string.Format("MP3: {0} kbps, {1} Hz, {2}", bitrateInKbps, sampleRate, (channels == 1) ? "mono" : "stereo");
            }
            else if (_encoder.SelectedIndex == 2)
            {
                cfg.SetStringOption("encoder", "aac");
                // The key is spelled "aac_objecttype", as EncoderOptions writes it; reading it
                // under another spelling finds nothing and falls back to 0.
                int objectType = cfg.GetInt("aac_objecttype", 0);
                int transport = cfg.GetInt("aac_transport", 2);
                int signaling = cfg.GetInt("aac_sbrsignaling", 0);
                int quality = cfg.GetInt("aac_quality", 1);
                int bitrateInKbps = cfg.GetInt("aac_bitratekbps", 56);
                int channels = cfg.GetInt("aac_channels", 2);

                // Channels are forced into 1..2; for example, a stored 6 becomes 2 and a stored 0
                // becomes 1 before the bitrate limits are looked up.
                if (channels < 1)
                    channels = 1;
                if (channels > 2)
                    channels = 2;

                AacBitrateOptions options = new AacBitrateOptions();
                options.SetByIndex((uint)objectType, (uint)channels);

                string obj_type_name = AacBitrateOptions.GetFormatByIndex((uint)objectType);

                // The displayed bitrate is pulled into the range that AacBitrateOptions reports
                // for this object type and channel count; the stored value itself is not changed.
                if (bitrateInKbps < options.GetMin())
                    bitrateInKbps = (int)options.GetMin();
                if (bitrateInKbps > options.GetMax())
                    bitrateInKbps = (int)options.GetMax();

                String transport_str = AacBitrateOptions.GetTransportByIndex((uint)transport);

                _encoderString.Text = string.Format("{0}: {1} kbps, {2}, {3}", obj_type_name, bitrateInKbps, (channels == 1) ? "mono" : "stereo", transport_str);
            }
        }

        private void OnAddOutputFileTag(object sender, MenuItem item) // Add selected tag to file path
        {
            if (item != null)
            {
                // The empty-string concatenation also turns a null Tag into an empty string
                // instead of throwing.
                _outputFile.SelectedText = "" + item.Tag; // typecast to string
                _outputFile.SelectionStart += _outputFile.SelectedText.Length; // move cursor to end of selection
                _outputFile.SelectionLength = 0; // cancel selection
            }
        } 
        private void OnAddMetadataFileTag(object sender, MenuItem item) // Add selected tag to file path
        {
            if(item != null)
            {
                _metadataFile.SelectedText = "" + item.Tag;	// typecast to string
                _metadataFile.SelectionStart += _metadataFile.SelectedText.Length; // move cursor to end of selection
                _metadataFile.SelectionLength = 0; // cancel selection            
            }
        }

        private void OnEncoderChange(object sender, SelectionChangedEventArgs e)
        {
            UpdateEncoderFormatString();
        }

        /// <summary>
        /// Syncs the stored encoder with the combo before cfg goes to EncoderOptions, and refreshes
        /// the summary only when that dialog returns true.
        /// </summary>
        private void OnEncoderOptions(object sender, RoutedEventArgs e)
        {
            if (_encoder.SelectedIndex == 0)
            {
                cfg.SetStringOption("encoder", "pcm");
            }
            else if (_encoder.SelectedIndex == 1)
            {
                cfg.SetStringOption("encoder", "mp3");
            }
            else if (_encoder.SelectedIndex == 2)
            {
                cfg.SetStringOption("encoder", "aac");
            }

            EncoderOptions eo = new EncoderOptions(cfg);
            if (eo.ShowDialog()==true)
            {
                UpdateEncoderFormatString();
            }
        }

        

        /// <summary>
        /// Loops so a duplicate name reopens the dialog with the user's last entries; cancelling
        /// breaks out without changes.
        /// </summary>
        private void OnNewTag(object sender, RoutedEventArgs e)
        {
            string tagname = "";
            string tagvalue = "";
            while(true)
            {
                TagOptions to = new TagOptions(false);
                to.tagname = tagname;
                to.tagvalue = tagvalue;

                if(to.ShowDialog()==true)
                {
                    tagname = to.tagname;
                    tagvalue = to.tagvalue;

                    if(cfg.GetItem("tags/" + to.tagname)!=null)
                    {
                        System.Windows.MessageBox.Show("This tag is already in the list. Please change the name or edit the existing tag.");
                        continue;
                    }

                    // The tag name becomes part of the path, so each tag is a child element under
                    // tags.
                    cfg.SetStringOption("tags/" + to.tagname, to.tagvalue);
                    // The list is rebuilt from cfg, not patched, so its order follows the
                    // configuration's contents.
                    _id3.Items.Clear();
                    this.LoadId3Tags(_id3);
                }

                break;
            }
        }
        private void OnEditTag(object sender, RoutedEventArgs e)
        {
            if(_id3.SelectedIndex >= 0)
            {
                // Items look like name="value"; for name="v", eq is 4, the value starts at 6 and
                // its length is 8-4-3=1, giving v.
                string s = (string)_id3.SelectedItem;
				int eq = s.IndexOf('=');
				if (eq < 0)
					return;
				string key = s.Substring(0, eq);
				string val = s.Substring(eq+2, s.Length - key.Length - 3);
                              
                TagOptions to = new TagOptions(true);
                to.tagname = key;
                to.tagvalue = val;

                if (to.ShowDialog() == true)
                {
                    // Saved under the name returned by the dialog, so if that name differs from
                    // key the entry is written under the new name.
                    cfg.SetStringOption("tags/" + to.tagname, to.tagvalue);
                    _id3.Items.Clear();
                    this.LoadId3Tags(_id3);
                }
            } 
		}

        private void OnDeleteTag(object sender, RoutedEventArgs e)
        {
            if(_id3.SelectedIndex >= 0)
            {
                if(System.Windows.MessageBox.Show("Delete tag?", "Delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    string s = (string)_id3.SelectedItem;
                    int eq = s.IndexOf('=');
                    if (eq < 0)
                        return;
                    string key = s.Substring(0, eq);
                    string val = s.Substring(eq + 2, s.Length - key.Length - 3);
                    // Only the key is needed for deletion; val is parsed but not used.
                    cfg.DeleteItem("tags/" + key);
                    _id3.Items.Clear();
                    this.LoadId3Tags(_id3);
                }
            }
        }

        private void OnFtpAdd(object sender, RoutedEventArgs e)
        {
            // The same container is passed back on each retry, and its name after the dialog
            // decides the configuration path.
            XmlItem container = new XmlItem(true);

            while(true)
            {
                FtpOptions fo = new FtpOptions(container, false);
                if(fo.ShowDialog()==true)
                {
                    if (cfg.GetItem("ftp/" + container.name) != null)
                    {
                        System.Windows.MessageBox.Show("Another FTP instance with the same name already exists. Please choose another name.");
                        continue;
                    }

                    // The list box shows only names, so it stays in step with cfg by adding the
                    // same name.
                    cfg.SetItem("ftp/" + container.name, container);
                    _ftp.Items.Add(container.name);
                }

                break;
            }

        }


        private void OnFtpEdit(object sender, RoutedEventArgs e)
        {
            if (_ftp.SelectedIndex < 0)
                return;

            XmlItem orig = cfg.GetItem("ftp/" + (string)_ftp.SelectedItem);
            if (orig == null)
                return;

            // Edits go to a clone, so cancelling leaves the stored entry untouched; on OK the
            // clone is stored under its possibly new name.
            XmlItem container = orig.Clone();

            FtpOptions fo = new FtpOptions(container, true);
            if(fo.ShowDialog()==true)
            {
                cfg.SetItem("ftp/" + container.name, container);
                
            }
        }

        private void OnFtpDelete(object sender, RoutedEventArgs e)
        {
            if (_ftp.SelectedIndex >= 0)
            {
                if (System.Windows.MessageBox.Show("Delete FTP instance?", "Delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    cfg.DeleteItem("ftp/" + (string)_ftp.SelectedItem);
                    // Configuration is deleted first, while SelectedItem still names the entry
                    // being removed.
                    _ftp.Items.RemoveAt(_ftp.SelectedIndex);
                }
            }            
        }

        private void LoadCalraraProcessingPresets(ComboBox presets, string currentPreset)
        {
            String pfolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            DirectoryInfo processingFolder = new DirectoryInfo(pfolder + "\\Brabevex Systems\\DraneLia\\Presets");
			FileInfo[] files = processingFolder.GetFiles("*.omn");

			presets.Items.Add("<none>"); presets.SelectedIndex = 0;
			if (currentPreset == null)
				currentPreset = "";
			if (currentPreset.Length == 0)
				presets.SelectedIndex = 0;
			currentPreset = currentPreset.ToLower();

			foreach (FileInfo file in files)
            {
                // Drops the four-character extension, so Rock.omn is listed as Rock.
                String presetname = file.Name.Substring(0, file.Name.Length-4);
                int index = presets.Items.Add(presetname);
				if (presetname.ToLower() == currentPreset)
					presets.SelectedIndex = index;
            }
	}

        private void LoadId3Tags(ListBox id3)
        {
            XmlItem items = cfg.GetItem("tags");
            if (items == null)
                return;
            // Shows each child under tags as name="value", which is the format the edit and delete
            // handlers parse back.
            foreach(System.Collections.Generic.KeyValuePair<string, XmlItem> kp in items.contents)
            {
                id3.Items.Add(kp.Key + "=\"" + kp.Value.value + "\"");
            }
        }

        private void LoadFtp(ListBox ftp)
        {
            XmlItem items = cfg.GetItem("ftp");
            if (items == null)
                return;
            foreach (System.Collections.Generic.KeyValuePair<string, XmlItem> kp in items.contents)
            {
                ftp.Items.Add(kp.Key);
            }
        }

        /// <summary>
        /// Everything is populated on Loaded, not in the constructor; ui is created here, so OnSave
        /// depends on this having run.
        /// </summary>
        private void OnDialogLoaded(object sender, RoutedEventArgs e)
        {
            if(instancename==null)
                instancename = "";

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
            ui.Add("outputfile", _outputFile, "C:\\Output\\{name}.{outext}");
            ui.Add("tagsource", _metadataFile);
            ui.Add("moveinputfileto", _inputMoveTo);
            ui.Add("moveoutputfileto", _outputMoveTo);
            // With a default of 0, writeid3tags is saved as int and starts unchecked when the key
            // is absent.
            ui.Add("writeid3tags", _writeid3tags, 0);
			
            // Runs after the check box binding above has loaded its state, so the tag controls
            // start enabled or disabled to match it.
            OnID3Changed(null, null);
            LoadCalraraProcessingPresets(_calraraPresets, cfg.GetString("omniapreset"));
			// Lowercased because OnSave stores the combo text (PCM, MP3 or AAC) while
			// UpdateEncoderFormatString stores lowercase names. Any unrecognised value selects
			// MP3.
			string enc = cfg.GetString("encoder").ToLower();
			if (enc == "pcm")
            {
				_encoderString.Text = "PCM, 44100 Hz, 16-bit, stereo";
                // Setting SelectedIndex raises OnEncoderChange, which rewrites the stored encoder
                // and the summary text.
                _encoder.SelectedIndex = 0;
            }
			else if (enc == "mp3")
				_encoder.SelectedIndex = 1;
			else if (enc == "aac")
				_encoder.SelectedIndex = 2;
			else
				_encoder.SelectedIndex = 1;

			LoadId3Tags(_id3);
			LoadFtp(_ftp);

			// An unrecognised value leaves the combo without a selection, and the move-to box then
			// stays hidden.
			string inputDone = cfg.GetString("wheninputfiledone", "keep").ToLower();
			if (inputDone == "keep")
				_doneInput.SelectedIndex=0;
			else if (inputDone == "move")
				_doneInput.SelectedIndex=1;
			else if (inputDone == "delete")
				_doneInput.SelectedIndex=2;

			if (_doneInput.SelectedIndex != 1)
				_inputMoveTo.Visibility = Visibility.Hidden;

			string outputDone = cfg.GetString("whenoutputfiledone", "keep").ToLower();
			if (outputDone == "keep")
				_doneOutput.SelectedIndex = 0;
			else if (outputDone == "move")
				_doneOutput.SelectedIndex=1;
			else if (outputDone == "delete")
				_doneOutput.SelectedIndex=2;

			if(_doneOutput.SelectedIndex != 1)
				_outputMoveTo.Visibility = Visibility.Hidden;

			// An empty instancename means a new instance; the caller sets it beforehand to open
			// the dialog in edit mode.
			if (instancename.Length == 0)
            {
				Title = "New Instance";
                _instanceName.Focus();
            }
			else
            {
				Title = "Editing " + instancename;
				_instanceName.Text = instancename;
            }
		}

        /// <summary>
        /// Checks run in order and each failure focuses the offending control and returns without
        /// saving anything.
        /// </summary>
        private void OnSave(object sender, RoutedEventArgs e)
        {
			instancename = _instanceName.Text;
			instancename = instancename.Trim();
			if(instancename.Length == 0)
            {
				System.Windows.MessageBox.Show("The name cannot be empty!");
                _instanceName.Focus();
                return;
            }

			// Allows letters, digits, hyphen, underscore and space; for example, "Show 1_a" passes
			// but "a/b" is rejected.
			for(int i=0; i<instancename.Length; i++)
            {
				if(!char.IsLetterOrDigit(instancename[i])
				&& instancename[i]!='-'
				&& instancename[i]!='_'
                && instancename[i] != ' ')
                {
					System.Windows.MessageBox.Show("The name should only contain alphanumeric characters!");
                    _instanceName.Focus();
                    return;
				}
            }

            // The comparison ignores case and skips selectedProcessor, so an edited instance may
            // keep its own name.
            foreach (Processor pi in processorsList)
            {
                if (pi.Title.ToLower() == instancename.ToLower() && pi!=selectedProcessor)
                {
                    System.Windows.MessageBox.Show("This name is already used by another instance");
                    _instanceName.Focus();
                    return;
                }
            }

            string calraraPreset = (string)_calraraPresets.SelectedItem;
            if (calraraPreset == null || calraraPreset.Length == 0)
            {
                System.Windows.MessageBox.Show("Please select an Calrara preset!");
                _calraraPresets.Focus();
                return;
            }
			cfg.SetStringOption("omniapreset", calraraPreset);


			string encoder = (string)_encoder.SelectedItem;
			if (encoder == null || encoder.Length == 0)
			{
			    System.Windows.MessageBox.Show("Please select an encoder!");
			    _encoder.Focus();
			    return;
			}
			// Stores the displayed text such as MP3, which OnDialogLoaded lowercases when it reads
			// it back.
			cfg.SetStringOption("encoder", encoder);
			

			// A combo left with no selection by an unrecognised stored value keeps that value.
			cfg.SetStringOption("wheninputfiledone", ((string)_doneInput.SelectedItem ?? cfg.GetString("wheninputfiledone", "keep")).ToLower());
			cfg.SetStringOption("whenoutputfiledone", ((string)_doneOutput.SelectedItem ?? cfg.GetString("whenoutputfiledone", "keep")).ToLower());

			// Clearing the text before ui.Save stores an empty tag source whenever ID3 tags are
			// off.
			if(_writeid3tags.IsChecked == false)
            {
				_metadataFile.Text = ""; // Clear
            }
            
			ui.Save();

			// Setting DialogResult closes the dialog and returns true from ShowDialog.
			DialogResult = true;
		}

        /// <summary>
        /// The move-to path is only shown for index 1, Move.
        /// </summary>
        private void OnInputChange(object sender, SelectionChangedEventArgs e)
        {
			if (_doneInput.SelectedIndex != 1)
				_inputMoveTo.Visibility = Visibility.Hidden;
			else
				_inputMoveTo.Visibility = Visibility.Visible;		
		}

        private void OnOutputChange(object sender, SelectionChangedEventArgs e)
        {
			if (_doneOutput.SelectedIndex != 1)
				_outputMoveTo.Visibility = Visibility.Hidden;
			else
				_outputMoveTo.Visibility = Visibility.Visible;
		}

        /// <summary>
        /// One check box drives every metadata and tag control, so they are all enabled or all
        /// disabled together.
        /// </summary>
        private void OnID3Changed(object sender, RoutedEventArgs e)
        {
			_metadataFile_txt.IsEnabled =				(_writeid3tags.IsChecked == true);
			_metadataFile.IsEnabled =					(_writeid3tags.IsChecked == true);
			_metadataFileTags.IsEnabled =				(_writeid3tags.IsChecked == true);
			_id3_txt.IsEnabled =						(_writeid3tags.IsChecked == true);
			_id3.IsEnabled =							(_writeid3tags.IsChecked == true);
			_id3_newtag.IsEnabled =						(_writeid3tags.IsChecked == true);
			_id3_edittag.IsEnabled =					(_writeid3tags.IsChecked == true);
			_id3_deletetag.IsEnabled =					(_writeid3tags.IsChecked == true);
		}
	}

}
