/*
 * Keeps the application settings as one XmlItem tree and stores it, along with one file per
 * processing instance, under the common application data folder in MainFolder, then AppFolder,
 * then its Instances subfolder. The constructor creates those folders and sets HasValidPath only
 * when the common data folder exists, and the load and save methods return early without it. Load
 * replaces the tree from a file, falls back to a default tree on any error, and updates file
 * logging only when the file loaded. SaveInstances writes a file per Processor and removes other
 * XML files from the folder; LoadInstances builds Processors from every XML file there.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace DraneLia
{
    class Settings
    {
        /// <summary>
        /// Starts as an empty root, so Configuration and the window methods have a tree before Load
        /// runs or when Load returns early on an invalid path.
        /// </summary>
        XmlItem cfg = new XmlItem(true) {name = "root"};
        const string InstancesFolder = "Instances";
        string DataFolder;
        string MainFolder;
        string AppFolder;
        /// <summary>
        /// False by default and set only in the constructor; checked by every method that touches
        /// disk.
        /// </summary>
        bool HasValidPath;
        /// <summary>
        /// Handed to each Processor that LoadInstances builds.
        /// </summary>
        Window CallerWindow;

        public Settings(string MainFolder, string AppFolder, Window CallerWindow)
        {
            DataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            this.MainFolder = MainFolder;
            this.AppFolder = AppFolder;
            this.CallerWindow = CallerWindow;

            // The three levels are checked and created in turn, outermost first. If the common
            // data folder itself is missing, nothing is created and HasValidPath stays false.
            if (Directory.Exists(DataFolder))
            {
                if (!Directory.Exists(Path.Combine(DataFolder, MainFolder)))
                    Directory.CreateDirectory(Path.Combine(DataFolder, MainFolder));

                if (!Directory.Exists(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder)))
                    Directory.CreateDirectory(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder));

                if (!Directory.Exists(Path.Combine(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder), InstancesFolder)))
                    Directory.CreateDirectory(Path.Combine(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder), InstancesFolder));

                HasValidPath = true;
            }
            else
            {
                Log.Error("Cannot read application settings folder '{0}'.", DataFolder);
            }
        }

        public bool IsValid { get { return HasValidPath; } }

        public XmlItem Configuration
        {
            set
            {
                if (this.cfg == value)
                    return;

                this.cfg = value;
            }
            get
            {
                return this.cfg;
            }
        }

        /// <summary>
        /// Applies the stored size, position and state to the window. Absent keys give a 480 by 720
        /// window at 100,100 that isn't maximized.
        /// </summary>
        public void GetWindowParameters(Window window)
        {
            window.Width = this.cfg.GetInt("options/window/width", 480);
            window.Height = this.cfg.GetInt("options/window/height", 720);
            window.Left = this.cfg.GetInt("options/window/left", 100);
            window.Top = this.cfg.GetInt("options/window/top", 100);
            if (this.cfg.GetBool("options/window/maximized", false))
            {
                window.WindowState = WindowState.Maximized;
            }
            else
            {
                window.WindowState = WindowState.Normal;
            }
        }

        /// <summary>
        /// The casts truncate, so a width of 480.7 is stored as "480". The maximized flag comes
        /// from bool.ToString as "True" or "False", tagged "bool".
        /// </summary>
        public void SetWindowParameters(Window window)
        {
            this.cfg.SetOption("options/window/width", ((int) window.Width).ToString(), "int");
            this.cfg.SetOption("options/window/height", ((int) window.Height).ToString(), "int");
            this.cfg.SetOption("options/window/left", ((int) window.Left).ToString(), "int");
            this.cfg.SetOption("options/window/top", ((int) window.Top).ToString(), "int");
            this.cfg.SetOption("options/window/maximized", (window.WindowState == WindowState.Maximized).ToString(), "bool");
        }

        /// <summary>
        /// Writes cfg to the named file in the application folder and returns true. It returns
        /// false without writing when the path isn't valid, and false when anything in the try
        /// block throws.
        /// </summary>
        public bool Save(string FileName)
        { 
            /* This is only the user configuration flie */
            if (HasValidPath == false)
                return false;
                
            try
            {
                XmlLoader loader = new XmlLoader();
                loader.Save(this.cfg, Path.Combine(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder), FileName));
                // Cleared once written, so the tree counts as unchanged only when it was saved.
                XmlItem.IsChanged = false;
            }
            catch
            {
                // Safe Catch
                return false;
            }

            return true;
        }

        /// <summary>
        /// Defaults used when the settings file fails to load: error e-mail and file logging are
        /// switched off, and the sender fields are filled in.
        /// </summary>
        private void CreateDefaultSettings(XmlItem cfg)
        {
            cfg.SetOption("options/global/emailonerror", "0", "int");
            cfg.SetOption("options/global/fromemail", "support@batchapp.example", "text");
            cfg.SetOption("options/global/fromname", "Calrara A/XE Batch Application", "text");
            cfg.SetOption("options/log/logenable", "0", "int");
        }

        /// <summary>
        /// Replaces cfg from the named file in the application folder. On either kind of failure,
        /// cfg becomes a new root holding only the defaults, and the method returns before
        /// SetFileLogging, so logging to file stays as it was. With an invalid path, cfg isn't
        /// touched.
        /// </summary>
        public void Load(string FileName)
        {
            if (HasValidPath == false)
                return;

            XmlLoader loader = new XmlLoader();

            try
            {
                cfg = loader.Load(Path.Combine(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder), FileName));
            }
            catch (XmlLoaderException xmlle)
            {
                // XmlLoaderException carries the parse position; every other exception is caught
                // below and logged as a warning.
                Log.Error("Application file settings.xml load error at line {0}, column {1}", xmlle.line, xmlle.pos);
                cfg = new XmlItem(true) {name = "root"};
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

            /* At this point, the settings file has been loaded */

            this.SetFileLogging();
        }

        /// <summary>
        /// Closes any open log file first, so switching logging off or changing the folder takes
        /// effect. A file is opened again only when logenable is exactly 1 and the folder exists.
        /// </summary>
        public void SetFileLogging()
        {
            Log.Instance.CloseFile();

            if (cfg.GetInt("options/log/logenable", 0) == 1)
            {
                string logFolder = cfg.GetString("options/log/logfolder", ".");
                string logPrefix = cfg.GetString("options/log/logprefix", "fileprocessor_");
                string logExt = cfg.GetString("options/log/logextension", "log");
                // A blank extension falls back to "log", and a missing folder key means ".", the
                // current directory.
                if (logExt.Trim() == "") logExt = "log";

                if (!Directory.Exists(logFolder))
                {
                    Log.Error("Invalid log file folder '{0}'", logFolder);
                    return;
                }

                // One file per day, named as prefix, then the current date as eight digits (year,
                // month, day), a dot and the extension. With the defaults that is
                // "fileprocessor_", the date, and ".log".
                string logfile = Path.Combine(logFolder, String.Format("{0}{1:yyyyMMdd}.{2}", logPrefix, DateTime.Now, logExt));
                Log.Info("Using log file '{0}'", logfile);
                Log.Instance.SetFile(logfile);
            }
        }

        /// <summary>
        /// The folder the constructor creates, also handed to each loaded Processor.
        /// </summary>
        public string InstancesFileFolder()
        {
            return Path.Combine(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder), InstancesFolder);
        }

        /// <summary>
        /// Writes each instance to its own file in the instances folder, then deletes every other
        /// .xml file there, so the folder holds only files named by Instances. An empty collection
        /// therefore deletes them all. An exception stops the work and returns false, and files
        /// already written or deleted stay that way.
        /// </summary>
        public bool SaveInstances(ObservableCollection<Processor> Instances)
        {
            /* We save every instance in a separate file 
             */

            if (HasValidPath == false)
                return false;

            try
            {
                XmlLoader loader = new XmlLoader();

                ArrayList instancesFiles = new ArrayList();

                string folderPath = InstancesFileFolder();                

                foreach (Processor proc in Instances)
                {
                    // Each file gets its own root holding the instance's configuration under
                    // options/instances/<name> and the main configuration's options/global item,
                    // with logdays set to 0 and that instance's startinstance set to 1.
                    XmlItem item = new XmlItem(true) { name = "root" };

                    item.SetItem("options/instances/" + proc.Configuration.name, proc.Configuration);
                    item.SetItem("options/global", this.Configuration.GetItem("options/global"));
                    item.SetOption("options/global/logdays", "0", "int");
                    item.SetOption("options/instances/" + proc.Configuration.name + "/startinstance", "1", "int");

                    loader.Save(item, Path.Combine(folderPath, proc.ConfigurationFileName));

                    instancesFiles.Add(proc.ConfigurationFileName.ToLower());
                }
                /* Now delete the files not containing a valid instance reference */
                ArrayList allFiles = new ArrayList(Directory.GetFiles(folderPath, "*.xml"));

                foreach (string filePath in allFiles)
                {
                    // Compared without regard to case, as Windows names files.
                    if (instancesFiles.IndexOf(Path.GetFileName(filePath).ToLower()) == -1)
                    {
                        File.Delete(filePath);
                    }
                }
            }
            catch
            {
                // Safe Catch
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds a Processor for every child of options/instances in every .xml file of the
        /// instances folder, so one file can yield several. Files that fail to load are skipped,
        /// since LoadInstanceConfigurationsFile logs the cause and returns null. An invalid path
        /// gives an empty collection.
        /// </summary>
        public ObservableCollection<Processor> LoadInstances()
        {
            ObservableCollection<Processor> result = new ObservableCollection<Processor>();

            if (HasValidPath == false)
                return result;

            string[] filePaths = Directory.GetFiles(Path.Combine(Path.Combine(Path.Combine(DataFolder, MainFolder), AppFolder), InstancesFolder), "*.xml");

            foreach (string f in filePaths)
            {
                XmlItem file = LoadInstanceConfigurationsFile(f);
                if (file != null)
                {
                    XmlItem instances = file.GetItem("options/instances");
                    if (instances != null)
                    {
                        foreach (var pair in instances.contents)
                        {
                            result.Add(new Processor(pair.Value, InstancesFileFolder(), CallerWindow));
                        }
                    }
                    else
                    {
                        Log.Error("No instances found in instance file {0}", Path.GetFileName(f));
                    }
                }
            }

            return result; // Only the instances, not the configs from the main config file
        }

        /// <summary>
        /// Returns the parsed tree. It returns null when the path isn't valid, and null after
        /// logging the cause when loading throws.
        /// </summary>
        private XmlItem LoadInstanceConfigurationsFile(string FilePath)
        {
            if (HasValidPath == false)
                return null;
                

            XmlLoader loader = new XmlLoader();

            try
            {
                return loader.Load(FilePath);
            }
            catch (XmlLoaderException xmlle)
            {
                Log.Error("Application instance file {0} load error at line {1}, column {2}", Path.GetFileName(FilePath), xmlle.line, xmlle.pos);
            }
            catch (Exception e)
            {
                Log.Error("Application instance file {0} cannot be loaded: {1}", Path.GetFileName(FilePath), e.Message);
            }

            return null; // If the file was not loaded.
        }
        


    }
}
