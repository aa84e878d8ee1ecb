/*
 * Wraps an XmlItem configuration and a file count as a bindable object whose display strings are
 * computed from the configuration each time they are read. Setting Configuration or FilesCount
 * raises PropertyChanged for the display properties that depend on it, so bound views re-read
 * them. ConfigurationFileName turns the configuration's name into a file name.
 */
using System;
using System.Windows;
using System.IO;
using System.ComponentModel;

namespace DraneLia
{
    public class Processor : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private XmlItem m_configuration;
        private int m_filesCount;

        public Processor(XmlItem Configuration)
        {
            m_configuration = Configuration;
            m_filesCount = 0;
        }

        public XmlItem Configuration
        {
            get { return m_configuration; }
            set
            {
                m_configuration = value;
                OnPropertyChanged("Title");
                OnPropertyChanged("CalraraPresetTitle");
                OnPropertyChanged("OutputPresetType");
                OnPropertyChanged("OutputPresetTitle");
            }
        }

        public string ConfigurationFileName
        {
            get
            {
                string name = m_configuration.name;
                // Invalid file-name characters are removed, not replaced, so a name like
                // "Morning/Show" becomes "MorningShow".
                foreach (char chr in Path.GetInvalidFileNameChars())
                    name = name.Replace(chr + "", "");
                // The cut to 32 characters happens before ".xml" is added, so the result is at
                // most 36 characters long.
                if (name.Length > 32)
                    name = name.Substring(0, 32);

                return name + ".xml";
            }
        }

        public string Title { get { return m_configuration.name; }}
        /// <summary>
        /// Only a count of exactly 1 drops the plural: 0 gives "0 files", 1 gives "1 file", 2 gives
        /// "2 files".
        /// </summary>
        public string FilesTitle { get { return string.Format("{0} file{1}", m_filesCount, m_filesCount == 1 ? "" : "s"); }}

        public int FilesCount
        {
            get
            {
                return m_filesCount;
            }
            set
            {
                // Returning early on an unchanged value means FilesTitle change events fire only
                // on real changes.
                if (m_filesCount == value)
                    return;

                m_filesCount = value;
                OnPropertyChanged("FilesTitle");
            }
        }

        public string CalraraPresetTitle { get { return m_configuration.GetString("omniapreset", ""); } }
        public string OutputPresetType { get { return m_configuration.GetString("encoder", "").ToLower(); }}

        public string OutputPresetTitle
        {
            get 
            {
                // The encoder value is lowercased before matching, so "MP3" and "mp3" both select
                // the MP3 branch.
                switch (m_configuration.GetString("encoder", "").ToLower())
                {
                    case "mp3":
                        int mp3Bitrate = m_configuration.GetInt("mp3_bitratekbps", 128);
                        int mp3SampleRate = m_configuration.GetInt("mp3_sampleratehz", 44100);
                        int mp3Channels = m_configuration.GetInt("mp3_channels", 2);

                        // With the fallback values this reads "128 kbps, 44100 Hz, stereo"; any
                        // channel count other than 1 is shown as stereo.
                        return string.Format("{0} kbps, {1} Hz, {2}",
                            mp3Bitrate,
                            mp3SampleRate,
                            mp3Channels == 1 ? "mono" : "stereo");
                    case "aac":
                        int aacObjectType   = m_configuration.GetInt("aac_objecttype", 0);
                        int aacTransport    = m_configuration.GetInt("aac_transport", 2);
                        int aacBitrate      = m_configuration.GetInt("aac_bitratekbps", 56);
                        int aacChannels     = m_configuration.GetInt("aac_channels", 2);

                        // The stored ints are cast to uint for the AacBitrateOptions lookups,
                        // which supply the format and transport names.
                        string aacFormat    = AacBitrateOptions.GetFormatByIndex((uint)aacObjectType);
                        string aacTransportName = AacBitrateOptions.GetTransportByIndex((uint)aacTransport);

                        return string.Format("{0}: {1} kbps, {2}, {3}",
                            aacFormat,
                            aacBitrate,
                            aacChannels == 1 ? "mono" : "stereo",
                            aacTransportName);
                    case "pcm":
                        // The PCM text is fixed and reads no configuration values.
                        return "PCM: 44100 Hz, 16-bit, stereo";
                    default:
                        // A missing or unrecognised encoder yields an empty title.
                        return "";
                }
            }
        }

        private void OnPropertyChanged(string info)
        {
            // The event is raised only when at least one handler is subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }
    }
}
