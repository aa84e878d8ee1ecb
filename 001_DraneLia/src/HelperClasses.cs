/*
 * Holds WPF helpers for the file list view and the Settings class, which stores configuration
 * under the common application data folder. The helpers are an adorner that draws a sort-direction
 * triangle on the element it adorns, and three value converters for bindings. Settings creates its
 * folder tree in the constructor and records whether that worked; Save, Load, LoadInstances and
 * SaveInstances return early without it. It keeps a root XmlItem that callers read and write
 * through option paths, and loads and saves it through XmlLoader. It also writes each processor's
 * configuration to its own file in the Instances folder and deletes files that are no longer
 * written.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.ComponentModel;
using System.Data;
using System.Text;
using System;
using System.IO;
using System.Globalization;
using System.Security.Principal;
using System.Windows.Media;
using System.Xml.XPath;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DraneLia
{
    #region USED FOR FILELIST WINDOW

    /// <summary>
    /// Draws a small filled triangle at the right edge of the adorned element, pointing up for
    /// ascending and down for descending.
    /// </summary>
    public class GridViewSortAdorner : Adorner
    {
        public ListSortDirection Direction { get; private set; }
        public GridViewSortAdorner(UIElement element, ListSortDirection dir)
            : base(element)
        {
            this.Direction = dir;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Size size = AdornedElement.RenderSize;
            if (size.Width < 20)
            {
                return; 
            }
            // The triangle is 10 by 5 pixels, starts 15 pixels from the right edge and is centred
            // vertically. On a 100 by 25 element, for example, it spans x 85 to 95 and y 10 to 15.
            drawingContext.PushTransform(new TranslateTransform(AdornedElement.RenderSize.Width - 15, (AdornedElement.RenderSize.Height - 5) / 2));
            drawingContext.DrawGeometry(Brushes.Black, null, Direction == ListSortDirection.Ascending ?
                Geometry.Parse("M 0,5 L 10,5 L 5,0 Z") : Geometry.Parse("M 0,0 L 10,0 L 5,5 Z"));
            // Pop removes the translation pushed above, so later drawing in this context is not
            // shifted.
            drawingContext.Pop();
        }
    }

    /// <summary>
    /// Negates a number in both directions, so applying ConvertBack to a converted value returns
    /// the original: 12.5 becomes -12.5 and back again. A null value, or text that does not parse
    /// as a double under the current culture, gives UnsetValue.
    /// </summary>
    public class NegativeNumberConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return DependencyProperty.UnsetValue;
            double d = 0;
            if (Double.TryParse(value.ToString(), out d) == false)
                return DependencyProperty.UnsetValue;
            return -d;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return DependencyProperty.UnsetValue;
            double d = 0;
            if (Double.TryParse(value.ToString(), out d) == false)
                return DependencyProperty.UnsetValue;
            return -d;
        }
    }

    /// <summary>
    /// Turns a width into a time of 0.8 ms per unit, truncated, so 250 gives 200 ms. With no
    /// parameter the result is a Duration; with any non-null parameter it is a TimeSpan 100 ms
    /// longer, 300 ms in that example. Values that are not whole numbers, such as "250.5", give
    /// UnsetValue.
    /// </summary>
    public class WidthToTimeConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return DependencyProperty.UnsetValue;
            int i = 0;
            if (int.TryParse(value.ToString(), out i) == false)
                return DependencyProperty.UnsetValue;
            if (parameter != null)
                return new TimeSpan(0, 0, 0, 0, (int)(i * 0.8) + 100);
            return new Duration(new TimeSpan(0, 0, 0, 0, (int)(i * 0.8)));
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }

    /// <summary>
    /// Shows the element when the bound bool equals the parameter and hides it otherwise; the
    /// parameter is parsed from the text "True" or "False" in any case. Hidden keeps the element's
    /// layout space, unlike Collapsed. The value must be a bool and the parameter a string, or the
    /// cast and the parsing throw.
    /// </summary>
    public class HideListViewComboConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            bool show = bool.Parse(parameter as string);
            bool current = ((bool)value);
            if(current == show)
                return Visibility.Visible;
            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }

    #endregion

    #region CONFIG FILE

    /// <summary>
    /// Owns the configuration tree and the folders it is stored in: MainFolder/AppFolder below the
    /// common application data folder, with per-processor files one level further down in
    /// Instances.
    /// </summary>
    internal class Settings
    {
        private const string InstancesFolder = "Instances"; // instance folder name

        // FOLDER PATHS
        private string DataFolder; // application data folder
        private string MainFolder; // main application folder
        private string AppFolder;  // application folder name
        private bool HasValidPath; // true if above paths are readable

        // CONFIGURATION FILE DATA
        private XmlItem cfg = new XmlItem(true) { name = "root" };

        public Settings(string MainFolder, string AppFolder)
        {
            // setup application settings folder and path
            DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            this.MainFolder = MainFolder;
            this.AppFolder = AppFolder;
            // Each folder level is created only if it is missing; nothing here catches a failure
            // to create one, so it throws out of the constructor.
            if (Directory.Exists(DataFolder))
            {
                // create main folder if it does not exist
                if (!Directory.Exists(Path.Combine(DataFolder, MainFolder)))
                    Directory.CreateDirectory(Path.Combine(DataFolder, MainFolder));

                // create application folder under main folder if it does not exist
                if (!Directory.Exists(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder)))
                    Directory.CreateDirectory(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder));

                // create instance folder in application folder if it does not exist
                if (!Directory.Exists(Path.Combine(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder), InstancesFolder)))
                    Directory.CreateDirectory(Path.Combine(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder), InstancesFolder));

                // valid folder setup complete
                HasValidPath = true;
            }
            else
                Log.Error("Cannot read application settings folder '{0}'.", DataFolder);
        }

        // GET FOLDER PATH SETUP
        public bool IsValid { get { return HasValidPath; } }

        // GET AND SET CONFIGURATION
        public XmlItem Configuration { get { return cfg; } set { if (cfg == value) return; cfg = value; } }

        // SET BY CONFIGURATION
        public void GetWindowParameters(Window window)
        {
            // Missing values give a 480 by 720 window at 100,100. Position and size are applied
            // before the state, so a maximized window restores to them.
            window.Width = cfg.GetInt("options/window/width",480);
            window.Height = cfg.GetInt("options/window/height",720);
            window.Left = cfg.GetInt("options/window/left",100);
            window.Top = cfg.GetInt("options/window/top",100);
            if (cfg.GetBool("options/window/maximized",false))
                window.WindowState = WindowState.Maximized;
            else
                window.WindowState = WindowState.Normal;
        }
        // SAVE TO CONFIGURATION
        public void SetWindowParameters(Window window)
        {
            // Sizes and position are truncated to whole numbers, so 480.7 is stored as 480; the
            // maximized flag is written as the text of a bool.
            cfg.SetOption("options/window/width", ((int)window.Width).ToString(), "int");
            cfg.SetOption("options/window/height", ((int)window.Height).ToString(), "int");
            cfg.SetOption("options/window/left", ((int)window.Left).ToString(), "int");
            cfg.SetOption("options/window/top", ((int)window.Top).ToString(), "int");
            cfg.SetOption("options/window/maximized", (window.WindowState == WindowState.Maximized).ToString(), "bool");
        }

        // GET GRID COLUMN SIZES
        public void GetGridColumnParameters(string name, GridView grid)
        {
            // Columns are keyed by their position, so reordering or adding columns moves saved
            // widths onto other columns. A stored "NaN" gives back an auto-sized column; a missing
            // or unreadable width falls back to 130.
            double width;
            for (int i = 0; i < grid.Columns.Count; i++)
                grid.Columns[i].Width = double.TryParse(cfg.GetString(string.Format("options/grid_{0}/column{1}_width", name, i)), NumberStyles.Float, CultureInfo.InvariantCulture, out width) ? width : 130;
        }
        // SAVE GRID COLUMN WIDTHS
        public void SetGridColumnParameters(string name, GridView grid)
        {
            // The width is rounded to a whole number and an auto-sized column is written as "NaN",
            // both in the invariant form that GetGridColumnParameters reads.
            for (int i = 0; i < grid.Columns.Count; i++)
                cfg.SetOption(string.Format("options/grid_{0}/column{1}_width", name, i), Math.Round(grid.Columns[i].Width).ToString(CultureInfo.InvariantCulture), "int");
        }

        // GET FILE AUTOSTART OPTION
        public bool GetFilesAutostartOption()
        {
            // Only a stored 1 turns autostart on; a missing option or any other number reads as
            // off.
            return (cfg.GetInt("options/files/autostart", 0) == 1);
        }

        // SAVE CONFIGURATION
        public bool Save(string FileName)
        {
            // Without the folder setup nothing is written and false is returned; any exception
            // from the writer also returns false.
            if (!HasValidPath)
                return false;
            try
            {
                XmlLoader loader = new XmlLoader();
                loader.Save(cfg, Path.Combine(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder), FileName));
                // The static changed flag is cleared only once the write has succeeded.
                XmlItem.IsChanged = false;
            }
            catch { return false; }
            return true;
        }

        /// <summary>
        /// These defaults are used when the settings cannot be loaded: mail on error, file logging
        /// and autostart are all off, and sender details are set for mail.
        /// </summary>
        private void CreateDefaultSettings(XmlItem cfg)
        {
            cfg.SetOption("options/global/emailonerror", "0", "int");
            cfg.SetOption("options/global/fromemail", "support@audio-vendor.example", "text");
            cfg.SetOption("options/global/fromname", "Calrara A/XE Batch Application", "text");
            cfg.SetOption("options/log/logenable", "0", "int");
            cfg.SetOption("options/files/autostart", "0", "int");
        }

        // LOAD CONFIGURATION
        public void Load(string FileName)
        {
            // With no folder setup, the current configuration is kept unchanged.
            if (!HasValidPath)
                return;
            XmlLoader loader = new XmlLoader();
            try
            { cfg = loader.Load(Path.Combine(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder), FileName)); }
            catch (XmlLoaderException ex)
            {
                // A parse error, or any other failure below, replaces the configuration with
                // defaults and returns before SetFileLogging, so the log file setup is left as it
                // was.
                Log.Error("Application file settings.xml load error at line {0}, column {1}", ex.line, ex.pos);
                cfg = new XmlItem(true) { name="root" };
                CreateDefaultSettings(cfg);
                return;
            }
            catch (Exception) 
            { 
                Log.Warning("Application file settings.xml could not be loaded, new configuration created");
                cfg = new XmlItem(true) { name = "root" };
                CreateDefaultSettings(cfg);
                return;
            }
            SetFileLogging();
        }

        public void SetFileLogging()
        {
            // Any open log file is closed first, so disabling logging or changing its folder takes
            // effect on the next call.
            Log.Instance.CloseFile();

            if (cfg.GetInt("options/log/logenable", 0) == 1)
            {
                // The default folder "." is the process's current directory, not the settings
                // folder.
                string folder = cfg.GetString("options/log/logfolder", ".");
                string prefix = cfg.GetString("options/log/logprefix", "fileprocessor_");
                string extension = cfg.GetString("options/log/logextension", "log");
                if (extension.Trim() == "")
                    extension = "log";
                // A missing folder logs an error and leaves file logging off.
                if (!Directory.Exists(folder))
                {
                    Log.Error("Invalid log file folder '{0}'", folder);
                    return;
                }
                // Makes one file per day: the date goes between prefix and extension as yyyyMMdd.
                // With the defaults, the name is fileprocessor_ followed by eight digits and .log.
                string f = string.Format("{0}{1:yyyyMMdd}.{2}", prefix, DateTime.Now, extension);
                string FileName = string.Format(Path.Combine(folder, f));
                Log.Info("Using log file '{0}'", FileName);
                Log.Instance.SetFile(FileName);
            }
        }

        /*
        * INSTANCES
        */

        // return instance folder path
        public string InstancesFileFolder() { return Path.Combine(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder), InstancesFolder); }

        // returns true if instances saved ok
        public bool SaveInstances(ObservableCollection<Processor> Instances)
        {
            // check we can write to folder path
            if (!HasValidPath)
                return false;
            try
            {
                // saving instance configurations
                XmlLoader loader = new XmlLoader();
                string Folder = InstancesFileFolder();
                ArrayList SaveFiles = new ArrayList();
                foreach (Processor i in Instances)
                {
                    // Each processor gets its own file. Its root holds the processor's
                    // configuration under options/instances/<name>, together with the global and
                    // files sections of the main settings.
                    XmlItem root = new XmlItem(true) { name = "root" };
                    root.SetItem("options/instances/" + i.Configuration.name, i.Configuration);
                    root.SetItem("options/global", Configuration.GetItem("options/global"));
                    root.SetItem("options/files", Configuration.GetItem("options/files"));
                    // These values are written into each saved file whatever the processor's own
                    // settings held: log days 0, the instance set to start, and a match-all file
                    // pattern without regex.
                    root.SetOption("options/global/logdays", "0", "int");
                    root.SetOption("options/instances/" + i.Configuration.name + "/startinstance", "1", "int");
                    root.SetOption("options/instances/" + i.Configuration.name + "/filenamematch", "*.*", "text");
                    root.SetOption("options/instances/" + i.Configuration.name + "/filenamematchuseregex", "0", "int");
                    // Files are named from ConfigurationFileName; the lowercased names are
                    // collected for the cleanup below.
                    loader.Save(root, Path.Combine(Folder, i.ConfigurationFileName));
                    SaveFiles.Add(i.ConfigurationFileName.ToLower());
                }

                // remove all unused instance files
                ArrayList DeleteFiles = new ArrayList(Directory.GetFiles(Folder, "*.xml"));
                // Cleanup runs only after every save has succeeded, since an exception jumps to
                // the catch. Any .xml file in the folder that was not just written is deleted,
                // including the files of processors no longer in the collection.
                foreach (string s in DeleteFiles)
                {
                    // Compared without regard to case, as Windows names files, so a saved file whose
                    // name on disk differs only in case is kept.
                    if (SaveFiles.IndexOf(Path.GetFileName(s).ToLower()) == -1)
                        File.Delete(s);
                }
            }
            catch { return false; }
            // A false result from the catch can follow partial work: earlier files may already
            // have been written or deleted.
            return true;
        }

        // use this to create a default instance when no instance files could be found
        public XmlItem CreateDefaultInstance()
        {
            // Builds a standalone instance named Default with the MP3 encoder, a match-all file
            // pattern, input and output files kept after processing, ID3 tags off and an output
            // path pattern. The item is only returned; it is not saved or added anywhere here.
            XmlItem i = new XmlItem(true) { name = "Default" };
            i.SetOption("encoder", "MP3", "text");
            i.SetOption("filenamematch", "*.*", "text");
            i.SetOption("filenamematchuseregex", "0", "int");
            i.SetOption("moveinputfileto", "", "text");
            i.SetOption("moveoutputfileto", "", "text");
            i.SetOption("omniapreset", "Sparkle", "text");
            i.SetOption("outputfile", "C:\\Output\\{name}.{outext}", "text");
            i.SetOption("startinstance", "1", "int");
            i.SetOption("tagsource", "", "text");
            i.SetOption("wheninputfiledone", "keep", "text");
            i.SetOption("whenoutputfiledone", "keep", "text");
            i.SetOption("writeid3tags", "0", "int");
            Log.Info("No instances found. Default instance created");
            return i;
        }

        // returns null if load fails
        private XmlItem LoadInstanceConfigurationsFile(string FilePath)
        {
            // Returns null, after logging, when there is no folder setup, on a parse error (logged
            // with its position) or on any other load failure; LoadInstances skips such files.
            if (!HasValidPath)
                return null;
            XmlLoader loader = new XmlLoader();
            try { return loader.Load(FilePath); }
            catch (XmlLoaderException ex) { Log.Error("Application instance file {0} load error at line {1}, column {2}", Path.GetFileName(FilePath), ex.line, ex.pos); }
            catch(Exception ex) { Log.Error("Application instance file {0} cannot be loaded: {1}", Path.GetFileName(FilePath), ex.Message); }
            return null;
        }

        // create and return processors generated from instance configuration files
        public ObservableCollection<Processor> LoadInstances()
        {
            ObservableCollection<Processor> Instances = new ObservableCollection<Processor>();
            if (!HasValidPath)
                return Instances;
            string[] files = Directory.GetFiles(Path.Combine(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder), InstancesFolder), "*.xml");
            // Every .xml file in the Instances folder is tried; unreadable files are skipped after
            // logging, so one bad file does not stop the rest from loading.
            foreach (string file in files)
            {
                XmlItem cfg = LoadInstanceConfigurationsFile(file);
                if (cfg != null)
                {
                    XmlItem cfgs = cfg.GetItem("options/instances");
                    if (cfgs != null)
                    {
                        // Each entry under options/instances becomes a Processor, so a file
                        // holding several entries yields several processors. Only the entry's item
                        // is passed on, not its key.
                        foreach (KeyValuePair<string, XmlItem> k in cfgs.contents)
                            Instances.Add(new Processor(k.Value));
                    }
                    else
                        Log.Error("No instances found in instance file {0}", Path.GetFileName(file));
                }
            }
            return Instances;
        }
    }

    #endregion
}
