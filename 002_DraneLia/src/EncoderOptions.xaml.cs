/*
 * Shows a settings dialog for the encoder named by the "encoder" key of the given XmlItem, with
 * only the PCM, MP3 or AAC panel visible. OnLoaded picks the panel and fills its controls from the
 * stored values. For AAC, selection changes routed to OnAacFormatChange go to UpdateAacOptions,
 * which recomputes the allowed bitrate range. OnSave reads the controls back, writes the values
 * into the same XmlItem and sets DialogResult, unless the AAC bitrate is out of range. GetInt is
 * the shared text-to-number parser for both MP3 list entries and typed bitrates.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DraneLia
{
	/// <summary>
	/// Interaction logic for EncoderOptions.xaml
	/// </summary>
	public partial class EncoderOptions : Window
	{
        private XmlItem cfg;
        /// <summary>
        /// MP3 entry built from the stored settings in the same text shape as the list entries.
        /// AddMp3Format selects the entry equal to it, and OnSave falls back to it when nothing is
        /// selected.
        /// </summary>
        private string lastSelectedFormat;
        /// <summary>
        /// Stays false until OnLoaded has filled the controls, and OnAacFormatChange does nothing
        /// before then.
        /// </summary>
        private bool bInit;

        public EncoderOptions(XmlItem cfg_)
		{
			this.cfg = cfg_;
			this.InitializeComponent();
		}

        /// <summary>
        /// Appends one entry and selects it only when it equals lastSelectedFormat character for
        /// character. Items.Add returns the new entry's position, which becomes SelectedIndex.
        /// </summary>
        private void AddMp3Format( string format )
        {
            int idx = this._mp3opt.Items.Add(format);
            if (this.lastSelectedFormat == format)
            {
                this._mp3opt.SelectedIndex = idx;
            }

        }

        private void LoadMp3Formats()
        {
            // With no stored values the defaults of 128 kbps, 44100 Hz and 2 channels build "128
            // kbps, 44100 Hz, stereo", which is one of the entries below.
            int bitrate = this.cfg.GetInt("mp3_bitratekbps", 128);
            int samprate = this.cfg.GetInt("mp3_sampleratehz", 44100);
            int nch = this.cfg.GetInt("mp3_channels", 2);

            // Any channel count other than 1 reads as stereo. If the stored combination isn't in
            // the list, such as 128 kbps at 22050 Hz, no entry matches and nothing is selected.
            this.lastSelectedFormat = String.Format("{0} kbps, {1} Hz, {2}", bitrate, samprate, (nch == 1 ? "mono" : "stereo"));

            // Entries keep the shape "<bitrate> kbps, <rate> Hz, <mode>" because OnSave splits
            // them on spaces and reads the parts by position.
            this.AddMp3Format("8 kbps, 11025 Hz, mono");
            this.AddMp3Format("16 kbps, 11025 Hz, mono");
            this.AddMp3Format("18 kbps, 11025 Hz, mono");
            this.AddMp3Format("20 kbps, 11025 Hz, mono");
            this.AddMp3Format("20 kbps, 11025 Hz, stereo");
            this.AddMp3Format("24 kbps, 22050 Hz, mono");
            this.AddMp3Format("24 kbps, 11025 Hz, stereo");
            this.AddMp3Format("32 kbps, 22050 Hz, mono");
            this.AddMp3Format("32 kbps, 11025 Hz, stereo");
            this.AddMp3Format("40 kbps, 22050 Hz, mono");
            this.AddMp3Format("40 kbps, 22050 Hz, stereo");
            this.AddMp3Format("48 kbps, 22050 Hz, mono");
            this.AddMp3Format("48 kbps, 22050 Hz, stereo");
            this.AddMp3Format("48 kbps, 44100 Hz, mono");
            this.AddMp3Format("56 kbps, 22050 Hz, mono");
            this.AddMp3Format("56 kbps, 22050 Hz, stereo");
            this.AddMp3Format("56 kbps, 44100 Hz, mono");
            this.AddMp3Format("64 kbps, 44100 Hz, mono");
            this.AddMp3Format("64 kbps, 22050 Hz, stereo");
            this.AddMp3Format("80 kbps, 44100 Hz, mono");
            this.AddMp3Format("80 kbps, 22050 Hz, stereo");
            this.AddMp3Format("96 kbps, 44100 Hz, mono");
            this.AddMp3Format("96 kbps, 44100 Hz, stereo");
            this.AddMp3Format("112 kbps, 44100 Hz, mono");
            this.AddMp3Format("112 kbps, 44100 Hz, stereo");
            this.AddMp3Format("128 kbps, 44100 Hz, mono");
            this.AddMp3Format("128 kbps, 44100 Hz, stereo");
            this.AddMp3Format("160 kbps, 44100 Hz, stereo");
            this.AddMp3Format("192 kbps, 44100 Hz, stereo");
            this.AddMp3Format("224 kbps, 44100 Hz, stereo");
            this.AddMp3Format("256 kbps, 44100 Hz, stereo");
            this.AddMp3Format("320 kbps, 44100 Hz, stereo");
        }

        private void LoadAacFormats()
        {
            int objtype = this.cfg.GetInt("aac_objecttype", 0);
            int transportformat = this.cfg.GetInt("aac_transport", 2);
            int sbrSignaling = this.cfg.GetInt("aac_sbrsignaling", 0);
            int quality = this.cfg.GetInt("aac_quality", 1);
            int bitrate = this.cfg.GetInt("aac_bitratekbps", 56);
            int nch = this.cfg.GetInt("aac_channels", 2);

            // Channel count is forced into 1..2 so that nch - 1 below is 0 or 1, a position in the
            // two-entry channel list: a stored 0 becomes 1 and a stored 6 becomes 2.
            if (nch < 1)
                nch = 1;
            if (nch > 2)
                nch = 2;

            // SetByIndex gets the object type and channel count before GetMin and GetMax are read,
            // so the range shown comes from that pair.
            AacBitrateOptions opt = new AacBitrateOptions();
            opt.SetByIndex((uint)objtype, (uint)nch);

            string encoderFormat = AacBitrateOptions.GetFormatByIndex((uint)objtype);

            // A stored bitrate below GetMin shows as GetMin and one above GetMax shows as GetMax,
            // so the box starts inside the range the label names.
            if (bitrate < opt.GetMin())
                bitrate = (int)opt.GetMin();

            if (bitrate > opt.GetMax())
                bitrate = (int)opt.GetMax();

            this._aacBitrateLabel.Text = String.Format("Bitrate ({0} - {1}):", opt.GetMin(), opt.GetMax());
            this._aacBitrate.Text = String.Format("{0}", bitrate);

            this._cmbAac.Items.Add("AAC");
            this._cmbAac.Items.Add("HE-AAC");
            this._cmbAac.Items.Add("HE-AAC v2");

            // Stored object types map to list positions: 0 to AAC, 2 to HE-AAC, 5 to HE-AAC v2,
            // and any other value shows AAC.
            switch (objtype)
            {
                case 0:
                    this._cmbAac.SelectedIndex = 0;
                    break;
                case 2:
                    this._cmbAac.SelectedIndex = 1;
                    break;
                case 5:
                    this._cmbAac.SelectedIndex = 2;
                    break;                    
                default:
                    this._cmbAac.SelectedIndex = 0;
                    break;
            }

            this._aacChan.Items.Add("mono");
            this._aacChan.Items.Add("stereo");
            this._aacChan.SelectedIndex = nch - 1;

            this._aacBitrate.Text = String.Format("{0}", bitrate);

            this._aacTransport.Items.Add("RAW");
            this._aacTransport.Items.Add("ADIF");
            this._aacTransport.Items.Add("ADTS");
            this._aacTransport.Items.Add("ADTS CRC");

            // Stored transport values map to positions: 0 to RAW, 2 to ADIF, 3 to ADTS and 5 to
            // ADTS CRC. Anything else, including 1 and 4, shows ADIF, as does the default of 2.
            switch (transportformat)
            {
                case 0:
                    this._aacTransport.SelectedIndex = 0;
                    break;
                case 2:
                    this._aacTransport.SelectedIndex = 1;
                    break;
                case 3:
                    this._aacTransport.SelectedIndex = 2;
                    break;
                case 5:
                    this._aacTransport.SelectedIndex = 3;
                    break;
                default:
                    this._aacTransport.SelectedIndex = 1;
                    break;                    
            }
        }

        /// <summary>
        /// Chooses the panel from the lowercased "encoder" value. Only "pcm" and "mp3" match by
        /// name, and every other value shows the AAC panel. PCM has no options, so its save button
        /// is hidden. Only the visible panel's lists are filled.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
		{
            switch (this.cfg.GetString("encoder").ToLower())
            {
                case "pcm":
                    this.pcm.Visibility = Visibility.Visible;
                    this.mp3.Visibility = Visibility.Collapsed;
                    this.aac.Visibility = Visibility.Collapsed;
                    this._saveBtn.Visibility = Visibility.Collapsed;
                    break;
                case "mp3":
                    this.pcm.Visibility = Visibility.Collapsed;
                    this.mp3.Visibility = Visibility.Visible;
                    this.aac.Visibility = Visibility.Collapsed;
                    this.LoadMp3Formats();
                    break;
                default:
                    this.pcm.Visibility = Visibility.Collapsed;
                    this.mp3.Visibility = Visibility.Collapsed;
                    this.aac.Visibility = Visibility.Visible;
                    this.LoadAacFormats();
                    break;

            }
            // Set last so that selection changes raised while LoadAacFormats fills and selects the
            // lists are ignored.
            this.bInit = true;
		}

        /// <summary>
        /// Recomputes the AAC bitrate range from the current object type and channel selection,
        /// then pulls the typed bitrate into it and rewrites both the label and the box. Unlike
        /// OnSave, it corrects an out-of-range value instead of refusing it: empty or non-numeric
        /// text parses to 0 and becomes the minimum.
        /// </summary>
        private void UpdateAacOptions()
        {
            AacBitrateOptions opt = new AacBitrateOptions();

            int objtype = AacBitrateOptions.FormatStringToIndex((string)this._cmbAac.SelectedItem);
            int transportformat = AacBitrateOptions.TransportStringToIndex((string)this._aacTransport.SelectedItem);
            int bitrate = this.GetInt(this._aacBitrate.Text.Trim());
            // With no channel selected, SelectedIndex is -1, so nch is 0 and the check below
            // raises it to 1 (mono).
            int nch = this._aacChan.SelectedIndex + 1;

            if (nch < 1)
                nch = 1;

            if (nch > 2)
                nch = 2;

            opt.SetByIndex((uint)objtype, (uint)nch);

            if (bitrate < opt.GetMin())
                bitrate = (int)opt.GetMin();

            if (bitrate > opt.GetMax())
                bitrate = (int)opt.GetMax();

            this._aacBitrateLabel.Text = String.Format("Bitrate ({0} - {1}):", opt.GetMin(), opt.GetMax());
            this._aacBitrate.Text = String.Format("{0}", bitrate);


        }

        private void OnAacFormatChange(object sender, SelectionChangedEventArgs e)
        {
            if( this.bInit )
                this.UpdateAacOptions();
        }

		/// <summary>
		/// Writes the visible panel's values into cfg and closes with a true result. The branch is
		/// chosen from the same "encoder" value OnLoaded used, so it matches the panel shown.
		/// </summary>
		private void OnSave( object sender, RoutedEventArgs e )
		{
            switch (this.cfg.GetString("encoder").ToLower())
            {
                case "pcm":
                    this.pcm.Visibility = Visibility.Visible;
                    this.mp3.Visibility = Visibility.Collapsed;
                    this.aac.Visibility = Visibility.Collapsed;
                    this._saveBtn.Visibility = Visibility.Collapsed;
                    break;
                case "mp3":
                    // Relies on the entry shape "128 kbps, 44100 Hz, stereo": words[0] is the
                    // bitrate, words[2] the sample rate with its trailing comma dropped by GetInt,
                    // words[4] the channel mode. With nothing selected, the saved settings, built in
                    // the same shape, are kept.
                    string str = (string)this._mp3opt.SelectedItem ?? this.lastSelectedFormat;
                    string[] words = str.Split(' ');

                    int bitrate = this.GetInt(words[0]);
                    int samprate = this.GetInt(words[2]);
                    // Only the exact word "mono" stores 1 channel; any other word stores 2.
                    int nch = (words[4] == "mono" ? 1 : 2);

                    // Stored under the same keys LoadMp3Formats reads, so reopening the dialog
                    // selects this entry again.
                    this.cfg.SetIntOption("mp3_bitratekbps", bitrate);
                    this.cfg.SetIntOption("mp3_sampleratehz", samprate);
                    this.cfg.SetIntOption("mp3_channels", nch);

                    this.pcm.Visibility = Visibility.Collapsed;
                    this.mp3.Visibility = Visibility.Visible;
                    this.aac.Visibility = Visibility.Collapsed;
                    this.LoadMp3Formats();
                    break;
                    
                default:
                    int objtype = AacBitrateOptions.FormatStringToIndex((string)this._cmbAac.SelectedItem);
                    int transportformat = AacBitrateOptions.TransportStringToIndex((string)this._aacTransport.SelectedItem);
                    int bitrate1 = this.GetInt(this._aacBitrate.Text.Trim());
                    // A missing channel selection gives -1 + 1 = 0, which the check below raises
                    // to 1.
                    int nch1 = this._aacChan.SelectedIndex + 1;

                    if (nch1 < 1)
                        nch1 = 1;

                    if (nch1 > 2)
                        nch1 = 2;

                    AacBitrateOptions opt = new AacBitrateOptions();
                    opt.SetByIndex((uint)objtype, (uint)nch1);
                    string encoderFormat = AacBitrateOptions.GetFormatByIndex((uint)objtype);

                    // Here an out-of-range bitrate is refused rather than clamped. The message is
                    // shown, focus returns to the box, and the method exits before DialogResult is
                    // set, so the dialog stays open and cfg keeps its old AAC values. A blank box
                    // parses to 0 and is refused unless the minimum is 0.
                    if (bitrate1 < opt.GetMin() || bitrate1 > opt.GetMax())
                    {
                        MessageBox.Show("Bitrate is out of range. Please check the value and try again.");
                        this._aacBitrate.Focus();
                        return;
                    }

                    // The four AAC values are written only after the range check has passed.
                    this.cfg.SetIntOption("aac_objecttype", objtype);
                    this.cfg.SetIntOption("aac_transport", transportformat);
                    this.cfg.SetIntOption("aac_bitratekbps", bitrate1);
                    this.cfg.SetIntOption("aac_channels", nch1);

                    break;
            }

            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            this.DialogResult = true;
		}

        /// <summary>
        /// Reads the leading decimal digits of str and stops at the first other character. "44100,"
        /// gives 44100 (4, 44, 441, 4410, 44100), "64k" gives 64, and "", " 64" or "-5" give 0.
        /// Signs and whitespace aren't skipped, and callers trim typed text before passing it.
        /// </summary>
        private int GetInt( string str )
        {
            int num = 0;

            for (int i = 0; i < str.Length; i++)
            {
                if (!Char.IsDigit(str[i]))
                {
                    return num;
                }
                else
                {
                    num *= 10;
                    num += str[i] - '0';
                }
            }

            return num;
        }

	}
}
