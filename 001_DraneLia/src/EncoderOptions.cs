/*
 * Edits the encoder settings held in one configuration item. The encoder option picks a PCM panel,
 * an MP3 panel or, for any other value, an AAC panel, and OnLoaded fills that panel's controls
 * from the stored values. For AAC, the selection handler recalculates the allowed bitrate range
 * through AacBitrateOptions and clamps the typed bitrate into it. OnSave writes the chosen values
 * back with SetIntOption and sets DialogResult, which closes the dialog; an AAC bitrate outside
 * the range keeps the dialog open instead. The bInit flag holds off those AAC updates until
 * loading has finished.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace DraneLia
{
    /// <summary>
    /// Interaction logic for EncoderOptions.xaml
    /// </summary>
    public partial class EncoderOptions : Window
    {
        /// <summary>
        /// The item being edited: values are read from it on load and written into it on save.
        /// </summary>
        private XmlItem cfg;
        /// <summary>
        /// Holds the stored MP3 settings in the same text as the list entries, so the saved choice
        /// can be found by exact string comparison and reused when nothing is selected on save.
        /// </summary>
        private string lastSelectedFormat;
        /// <summary>
        /// Set only at the end of OnLoaded. Filling the AAC lists raises selection changes, and
        /// this flag keeps OnAacFormatChange from recalculating before all controls hold values.
        /// </summary>
        private bool bInit;

        public EncoderOptions(XmlItem cfg_)
        {
            cfg = cfg_;
            InitializeComponent();
        }

       #region MP3

        private void AddMp3Format(string format)
        {
            // An entry is selected only when its text equals the stored settings exactly; stored
            // values that match no entry leave the list with nothing selected.
            int idx = _mp3opt.Items.Add(format);
            if (lastSelectedFormat == format)
            {
                _mp3opt.SelectedIndex = idx;
            }
        }
        
        private void LoadMp3Formats()
        {
            int mp3_bitratekbps = cfg.GetInt("mp3_bitratekbps", 128);
            int mp3_sampleratehz = cfg.GetInt("mp3_sampleratehz", 44100);
            int mp3_channels = cfg.GetInt("mp3_channels", 2);

            // For example, 128 kbps, 44100 Hz and 2 channels give "128 kbps, 44100 Hz, stereo";
            // any channel count other than 1 reads as stereo.
            lastSelectedFormat = string.Format("{0} kbps, {1} Hz, {2}", mp3_bitratekbps, mp3_sampleratehz, mp3_channels == 1 ? "mono" : "stereo");

            AddMp3Format("8 kbps, 11025 Hz, mono");
            AddMp3Format("16 kbps, 11025 Hz, mono");
            AddMp3Format("18 kbps, 11025 Hz, mono");
            AddMp3Format("20 kbps, 11025 Hz, mono");
            AddMp3Format("20 kbps, 11025 Hz, stereo");
            AddMp3Format("24 kbps, 22050 Hz, mono");
            AddMp3Format("24 kbps, 11025 Hz, stereo");
            AddMp3Format("32 kbps, 22050 Hz, mono");
            AddMp3Format("32 kbps, 11025 Hz, stereo");
            AddMp3Format("40 kbps, 22050 Hz, mono");
            AddMp3Format("40 kbps, 22050 Hz, stereo");
            AddMp3Format("48 kbps, 22050 Hz, mono");
            AddMp3Format("48 kbps, 22050 Hz, stereo");
            AddMp3Format("48 kbps, 44100 Hz, mono");
            AddMp3Format("56 kbps, 22050 Hz, mono");
            AddMp3Format("56 kbps, 22050 Hz, stereo");
            AddMp3Format("56 kbps, 44100 Hz, mono");
            AddMp3Format("64 kbps, 44100 Hz, mono");
            AddMp3Format("64 kbps, 22050 Hz, stereo");
            AddMp3Format("80 kbps, 44100 Hz, mono");
            AddMp3Format("80 kbps, 22050 Hz, stereo");
            AddMp3Format("96 kbps, 44100 Hz, mono");
            AddMp3Format("96 kbps, 44100 Hz, stereo");
            AddMp3Format("112 kbps, 44100 Hz, mono");
            AddMp3Format("112 kbps, 44100 Hz, stereo");
            AddMp3Format("128 kbps, 44100 Hz, mono");
            AddMp3Format("128 kbps, 44100 Hz, stereo");
            AddMp3Format("160 kbps, 44100 Hz, stereo");
            AddMp3Format("192 kbps, 44100 Hz, stereo");
            AddMp3Format("224 kbps, 44100 Hz, stereo");
            AddMp3Format("256 kbps, 44100 Hz, stereo");
            AddMp3Format("320 kbps, 44100 Hz, stereo");
        }

        private void LoadAacFormats()
        {
            int aac_objecttype = cfg.GetInt("aac_objecttype", 0);
            int aac_transport = cfg.GetInt("aac_transport", 2);
            int aac_sbrsignaling = cfg.GetInt("aac_sbrsignaling", 0);
            int aac_quality = cfg.GetInt("aac_quality", 1);
            int aac_bitratekbps = cfg.GetInt("aac_bitratekbps", 56);
            int aac_channels = cfg.GetInt("aac_channels", 2);
            // Clamped to 1..2 so it can index the mono/stereo list below: 0 becomes 1 and 6
            // becomes 2.
            if (aac_channels < 1)
                aac_channels = 1;
            if (aac_channels > 2)
                aac_channels = 2;
            
            // Fill combo boxes with data
            AacBitrateOptions options = new AacBitrateOptions();
            // The allowed bitrate range depends on the object type and the channel count. The
            // stored bitrate is pulled into that range, so a stored value above the maximum
            // becomes the maximum.
            options.SetByIndex((uint)aac_objecttype, (uint)aac_channels);

            AacBitrateOptions.GetFormatByIndex((uint)aac_objecttype);

            if (aac_bitratekbps < options.GetMin())
                aac_bitratekbps = (int)options.GetMin();
            if (aac_bitratekbps > options.GetMax())
                aac_bitratekbps = (int)options.GetMax();

            _aacBitrateLabel.Text = string.Format("Bitrate ({0} - {1}):", options.GetMin(), options.GetMax());
            _aacBitrate.Text = string.Format("{0}", aac_bitratekbps);

            _cmbAac.Items.Add("AAC");
            _cmbAac.Items.Add("HE-AAC");
            _cmbAac.Items.Add("HE-AAC v2");
            // Stored object types 0, 2 and 5 map to the three list entries; any other value shows
            // as AAC.
            switch(aac_objecttype)
            {
                case 0: 
                    _cmbAac.SelectedIndex = 0;
                    break;
                case 2: 
                    _cmbAac.SelectedIndex = 1; // 'HE-AAC';
                    break;
                case 5: 
                    _cmbAac.SelectedIndex = 2; // 'HE-AAC v2';
                    break;
                default: 
                    _cmbAac.SelectedIndex = 0;
                    break;
            }

            _aacChan.Items.Add("mono");
            _aacChan.Items.Add("stereo");
            // A channel count of 1 or 2 selects index 0 or 1.
            _aacChan.SelectedIndex = aac_channels - 1;

            _aacBitrate.Text = string.Format("{0}", aac_bitratekbps);
            
            _aacTransport.Items.Add("RAW");
            _aacTransport.Items.Add("ADIF");
            _aacTransport.Items.Add("ADTS");
            _aacTransport.Items.Add("ADTS CRC");
            // Stored transport codes 0, 2, 3 and 5 map to list positions 0 to 3; an unknown code
            // selects position 1.
            switch (aac_transport)
            {
                case 0: // raw
                    _aacTransport.SelectedIndex = 0;
                    break;
                case 2: // adif
                    _aacTransport.SelectedIndex = 1;
                    break;
                case 3: // adts
                    _aacTransport.SelectedIndex = 2;
                    break;
                case 5: // adts/crc
                    _aacTransport.SelectedIndex = 3;
                    break;
                default:
                    _aacTransport.SelectedIndex = 1;
                    break;
            }
        }
       
        #endregion

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The encoder option is compared without regard to case; any value other than pcm or
            // mp3 gets the AAC panel.
            switch (cfg.GetString("encoder").ToLower())
            {
                case "pcm": 
                {
                    pcm.Visibility = Visibility.Visible;
                    mp3.Visibility = Visibility.Collapsed;
                    aac.Visibility = Visibility.Collapsed;
                    // PCM has no settings here, so the save button is hidden.
                    _saveBtn.Visibility = Visibility.Collapsed;
                    break;
                }
                case "mp3": 
                {
                    pcm.Visibility = Visibility.Collapsed;
                    mp3.Visibility = Visibility.Visible;
                    aac.Visibility = Visibility.Collapsed;

                    LoadMp3Formats();
                    break;
                }
                default: 
                {
                    pcm.Visibility = Visibility.Collapsed;
                    mp3.Visibility = Visibility.Collapsed;
                    aac.Visibility = Visibility.Visible;

                    LoadAacFormats();
                    break;
                }
            }
            // Set after loading, so later user selections trigger the AAC recalculation.
            bInit = true;
        }

        #region UPDATE AAC OPTIONS

        /// <summary>
        /// Reads the current AAC selections back, recomputes the allowed range, and rewrites both
        /// the range label and the bitrate box. A typed value outside the range is therefore
        /// replaced by the nearest limit, and an empty box reads as 0 and becomes the minimum.
        /// </summary>
        private void UpdateAacOptions()
        {
            int aac_objecttype = AacBitrateOptions.FormatStringToIndex((string)_cmbAac.SelectedItem);
            int aac_transport = AacBitrateOptions.TransportStringToIndex((string)_aacTransport.SelectedItem);
            int aac_bitratekbps = GetInt(_aacBitrate.Text.Trim());
            // SelectedIndex is -1 when nothing is selected, which gives 0 channels; the clamp
            // below turns that into mono.
            int aac_channels = _aacChan.SelectedIndex + 1;

            if (aac_channels < 1)
                aac_channels = 1;
            if (aac_channels > 2)
                aac_channels = 2;

            AacBitrateOptions options = new AacBitrateOptions();
            options.SetByIndex((uint)aac_objecttype, (uint)aac_channels);

            if (aac_bitratekbps < options.GetMin())
                aac_bitratekbps = (int)options.GetMin();
            if (aac_bitratekbps > options.GetMax())
                aac_bitratekbps = (int)options.GetMax();
            
            _aacBitrateLabel.Text = string.Format("Bitrate ({0} - {1}):", options.GetMin(), options.GetMax());
            _aacBitrate.Text = string.Format("{0}", aac_bitratekbps);
        }
        #endregion

        private void OnAacFormatChange(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the selection changes raised while OnLoaded fills the lists.
            if(bInit)
                UpdateAacOptions();
        }
        
        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Branches on the same encoder option as OnLoaded, so the values saved are those of
            // the panel being shown.
            switch (cfg.GetString("encoder").ToLower())
            {
                case "pcm": 
                {
                    pcm.Visibility = Visibility.Visible;
                    mp3.Visibility = Visibility.Collapsed;
                    aac.Visibility = Visibility.Collapsed;
                    _saveBtn.Visibility = Visibility.Collapsed;
                    break;
                }
                
                case "mp3": 
                {
                    // With nothing selected, the stored settings, written in the same form, are
                    // saved unchanged.
                    string selectedFormat = (string) _mp3opt.SelectedItem ?? lastSelectedFormat;
                    // Relies on the list format "<kbps> kbps, <Hz> Hz, <mono|stereo>". Splitting
                    // on spaces gives the number at index 0, the rate with a trailing comma at
                    // index 2, and the channel word at index 4.
                    string[] splitFormat = selectedFormat.Split(' ');

                    int mp3_bitratekbps = GetInt(splitFormat[0]);
                    // GetInt stops at the first non-digit, so "44100," yields 44100.
                    int mp3_sampleratehz = GetInt(splitFormat[2]);
                    // Any channel word other than mono is saved as 2.
                    int mp3_channels = (splitFormat[4] == "mono") ? 1 : 2;

                    cfg.SetIntOption("mp3_bitratekbps", mp3_bitratekbps);
                    cfg.SetIntOption("mp3_sampleratehz", mp3_sampleratehz);
                    cfg.SetIntOption("mp3_channels", mp3_channels);
                    
                    pcm.Visibility = Visibility.Collapsed;
                    mp3.Visibility = Visibility.Visible;
                    aac.Visibility = Visibility.Collapsed;

                    LoadMp3Formats();

                    break;
                }

                default: 
                {
                    // The AAC values are gathered as in UpdateAacOptions, but here an out-of-range
                    // bitrate is rejected rather than clamped.
                    int aac_objecttype = AacBitrateOptions.FormatStringToIndex((string)_cmbAac.SelectedItem);
                    int aac_transport = AacBitrateOptions.TransportStringToIndex((string)_aacTransport.SelectedItem);
                    int aac_bitratekbps = GetInt(_aacBitrate.Text.Trim());
                    int aac_channels = _aacChan.SelectedIndex + 1;

                    if (aac_channels < 1)
                        aac_channels = 1;
                    if (aac_channels > 2)
                        aac_channels = 2;
                    
                    AacBitrateOptions options = new AacBitrateOptions();
                    options.SetByIndex((uint)aac_objecttype, (uint)aac_channels);
                    AacBitrateOptions.GetFormatByIndex((uint)aac_objecttype);

                    // Returning before DialogResult is set keeps the dialog open with the bitrate
                    // box focused, and nothing is written to the configuration.
                    if (aac_bitratekbps < options.GetMin() || aac_bitratekbps > options.GetMax())
                    {
                        MessageBox.Show("Bitrate is out of range. Please check the value and try again.");
                        _aacBitrate.Focus();
                        return;
                    }

                    cfg.SetIntOption("aac_objecttype", aac_objecttype);
                    cfg.SetIntOption("aac_transport", aac_transport);
                    cfg.SetIntOption("aac_bitratekbps", aac_bitratekbps);
                    cfg.SetIntOption("aac_channels", aac_channels);
                    break;
                }
            }

            // On a window opened with ShowDialog, this closes it and returns true to the caller.
            DialogResult = true;
        }
        
        /// <summary>
        /// Reads the leading decimal digits of the text and stops at the first other character. For
        /// example, "96 kbps" gives 96 and "12a3" gives 12, while an empty string, a leading space
        /// or a minus sign gives 0.
        /// </summary>
        private int GetInt(string str)
        {
            int out_ = 0;
            for (int i = 0; i < str.Length; ++i)
            {
                if (!Char.IsDigit(str[i]))
                {
                    return out_;
                }

                out_ *= 10;
                out_ += str[i] - '0';
            }

            return out_;
        }
    }
}
