using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Runtime.InteropServices;

namespace DraneLia
{
    public enum LicenseStatus
    {
        Invalid = 0,
        Valid = 1,
        Unknown = 2
    }

    /// <summary>
    /// Native code calls this with the cdecl convention. A delegate handed to native code must stay
    /// referenced while it may be called, or the garbage collector can collect it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void OnAudioDeviceCallback(string Name);

    #region Settings

    /// <summary>
    /// Keeps options in an XmlItem tree stored under CommonApplicationData, in
    /// MainFolder\AppFolder\FileName.
    /// </summary>
    class Settings
    {
        private string DataFolder;

        private string MainFolder;
        private string AppFolder;

        private XmlItem cfg = new XmlItem(true) { name = "root" };

        /// <summary>
        /// True if application folders present
        /// </summary>
        private bool HasValidPath = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="MainFolder">Name of main folder for vendor</param>
        /// <param name="AppFolder">Name of application folder</param>
        public Settings(string MainFolder, string AppFolder)
        {
            // Prepare paths to settings folders
            DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            this.MainFolder = MainFolder;
            this.AppFolder = AppFolder;

            // Create directories
            if (Directory.Exists(DataFolder))
            {
                if (!Directory.Exists(System.IO.Path.Combine(DataFolder, MainFolder)))
                    Directory.CreateDirectory(System.IO.Path.Combine(DataFolder, MainFolder));

                if (!Directory.Exists(System.IO.Path.Combine(System.IO.Path.Combine(DataFolder, MainFolder), AppFolder)))
                    Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.Combine(DataFolder, MainFolder), AppFolder));

                HasValidPath = true;
            }
        }

        /// <summary>
        /// Checks if configuration folder is valid
        /// </summary>
        public bool IsValid
        {
            get { return HasValidPath; }
        }

        public XmlItem Configuration
        {
            set
            {
                if (cfg == value) return;
                cfg = value;
            }

            get
            {
                return cfg;
            }
        }

        /// <summary>
        /// Get window parameters from configuration
        /// </summary>
        /// <param name="window">target window</param>
        public void GetWindowParameters(Window window)
        {
            // Missing entries fall back to 100, 100.
            window.Left = cfg.GetInt("options/window/left", 100);
            window.Top = cfg.GetInt("options/window/top", 100);
        }

        /// <summary>
        /// Get configuration parameters
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="SoundCard"></param>
        public void GetApplicationParameters(out string FileName, out string SoundCard)
        {
            FileName = cfg.GetString("options/global/filename", "");
            SoundCard = cfg.GetString("options/global/soundcard", "");
        }

        /// <summary>
        /// Set application parameters
        /// </summary>
        /// <param name="FileName"></param>
        /// <param name="SoundCard"></param>
        public void SetApplicationParameters(string FileName, string SoundCard)
        {
            cfg.SetOption("options/global/filename", FileName, "text");
            cfg.SetOption("options/global/soundcard", SoundCard, "text");
        }

        /// <summary>
        /// Set window parameters for next load
        /// </summary>
        /// <param name="window">target window</param>
        public void SetWindowParameters(Window window)
        {
            // Casting truncates, so a Left of 120.7 is stored as 120.
            cfg.SetOption("options/window/left", ((int)window.Left).ToString(), "int");
            cfg.SetOption("options/window/top", ((int)window.Top).ToString(), "int");
        }

        /// <summary>
        /// Save settings
        /// </summary>
        /// <param name="FileName">Settings file name</param>
        public void Save(string FileName)
        {
            if (!HasValidPath)
                return;

            XmlLoader xml = new XmlLoader();
            xml.Save(cfg, System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(DataFolder, MainFolder), AppFolder), FileName));
            // IsChanged is set through the type name, so this clears a flag shared by all items,
            // once the file is written.
            XmlItem.IsChanged = false;

            
        }

        /// <summary>
        /// Only the global options get defaults; the window position relies on the fallbacks in
        /// GetWindowParameters.
        /// </summary>
        private void CreateDefaultSettings(XmlItem cfg)
        {
            cfg.SetOption("options/global/filename", "", "text");
            cfg.SetOption("options/global/soundcard", "", "text");
        }

        public void Load(string FileName)
        {
            if (!HasValidPath)
                return;

            XmlLoader xml = new XmlLoader();

            try
            {
                cfg = xml.Load(System.IO.Path.Combine(System.IO.Path.Combine(System.IO.Path.Combine(DataFolder, MainFolder), AppFolder), FileName));
            }
            catch (Exception)
            {
                // Any failure, such as a missing file or unreadable XML, replaces the whole
                // configuration. Window options are then absent, so the window opens at 100, 100.
                cfg = new XmlItem(true) { name = "root" };
                CreateDefaultSettings(cfg);
            }
        }
    }
}
#endregion
