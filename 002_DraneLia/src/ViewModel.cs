/*
 * Runs one external batch executable for one configuration and exposes its state for data binding.
 * RunBatchProcessor starts it through RunDosProcess, and each output line goes to OnLineReceived,
 * which turns a one-character tag into a file path, progress, a status change or a log entry.
 * KillBatchProcessor asks the process to exit and kills it after a short wait. OnProcessExit uses
 * BatchProcessQuitRequested to tell a requested stop from an unexpected one.
 */
namespace DraneLia
{
    using System;
    using System.Text;
    using System.ComponentModel;
    using System.Reflection;
    using System.IO;
    using System.Windows;
    using System.Text.RegularExpressions;

    public enum ProcessorStatus
    {
        Off = 0,
        On,
        Processing,
        WaitingToFinish,
        Error
    }

    public class Processor : INotifyPropertyChanged
    {
        /// <summary>
        /// Passed to the batch executable as the -g value.
        /// </summary>
        private const int BatchProcessResponseTimeout = 150;
        /// <summary>
        /// Number of 25 ms polls KillBatchProcessor waits for exit: 30 × 25 = 750 ms before a
        /// forced kill.
        /// </summary>
        private const int BatchProcessKillTimeout     = 30;
        public static string BatchProcessExecutableFilePath = AssemblyDirectory + "\\BatchAXE.exe";

        public event PropertyChangedEventHandler PropertyChanged;

        public Processor(XmlItem Configuration, string InstancesFileFolder, Window CallerWindow)
        {
		    m_configuration = Configuration;
            m_status = ProcessorStatus.Off;
		    m_filePath = "";
		    // Progress starts at 100 with an empty path, so no file shows as in progress before
		    // any output arrives.
		    m_fileProgress = 100;
		    this.InstancesFileFolder = InstancesFileFolder;
		    this.CallerWindow = CallerWindow;
        }

        // Batch processing via the BatchAXE.exe application:__________________________
        public void RunBatchProcessor()
        {
		    // Example: folder C:\inst and configuration name News give -g 150 -o
		    // "C:\inst\News.xml"; the quotes keep a path with spaces as one argument.
		    string arguments = String.Format("-g {0} -o {1}",
			    BatchProcessResponseTimeout,
			    "\"" + System.IO.Path.Combine(InstancesFileFolder, ConfigurationFileName) + "\"");

		    try {
			    // Cleared before launch, so any later exit counts as unexpected unless
			    // KillBatchProcessor sets it first.
			    BatchProcessQuitRequested = false;
			    BatchProcessRunner = new RunDosProcess(Guid.NewGuid(), CallerWindow);
			    // Handlers are attached before Run, so output and exit events raised once the
			    // process starts reach this object.
			    BatchProcessRunner.OnLine += new RunDosProcess.LineHandler(OnLineReceived);
			    BatchProcessRunner.OnProcessExit += new RunDosProcess.ProcessExitHandler(OnProcessExit);
			    BatchProcessRunner.Run(BatchProcessExecutableFilePath, arguments);
			    Log.Info("Batch processor {0} started", Title);
			    // Reached only if Run did not throw; a launch failure sets Error instead.
			    Status = ProcessorStatus.On;
		    } catch (Exception ex) {
			    Log.Error("Cannot start batch application ({0}): {1}", BatchProcessExecutableFilePath, ex.Message);
			    Status = ProcessorStatus.Error;
		    }
        }

        public void KillBatchProcessor()
        {
		    // Set before stopping, so the exit this causes is logged by OnProcessExit as a stop,
		    // not an error.
		    BatchProcessQuitRequested = true;
		    if(BatchProcessRunner != null) {
			    try {
				    // An exit request on the process input comes first; the loop below polls every
				    // 25 ms up to BatchProcessKillTimeout times.
				    BatchProcessRunner.WriteLine("exit");
				    for(int i=0; BatchProcessRunner.IsRunning() &&
						    i<BatchProcessKillTimeout; i++)
					    System.Threading.Thread.Sleep(25);

				    if(BatchProcessRunner.IsRunning()) {
					    BatchProcessRunner.Kill();
					    Log.Warning("Batch processor {0} terminated", Title);
				    }
			    } catch(Exception ex) {
				    Log.Error("Cannot stop batch processor {0}", ex.Message);
				    Status = ProcessorStatus.Error;
			    }
		    }
        }

        void OnLineReceived(Guid id, string line)
        {
		    // Null, empty and one-character lines are ignored, as are tags not listed below.
		    if(!string.IsNullOrEmpty(line) && line.Length > 1)
		    {
			    switch (line[0])
			    {
				    case '+': //processing started
					    FilePath = line.Substring(1);
					    FileProgress = 0;
					    Status = ProcessorStatus.Processing;
					    break;
				    case '~': //processing finished
					    FileProgress = 100;
					    // When Status is WaitingToFinish, finishing the current file ends the run
					    // by stopping the process.
					    if(Status == ProcessorStatus.WaitingToFinish)
						    KillBatchProcessor();
				        else
						    Status = ProcessorStatus.On;
					    break;
				    case '%':
						    Match m = new Regex
							    (@"^%([0-9]+)\|([0-9]+)$", RegexOptions.IgnoreCase).Match(line);
						    int fPos, fLen;
						    if(!m.Success
							    || !int.TryParse(m.Groups[1].Value, out fPos)
							    || !int.TryParse(m.Groups[2].Value, out fLen))
							    break;
						    // Example: "%25|200" gives 25 * 100.0 / 200 = 12.5. Lines not of the
						    // form digits|digits, or with numbers too large for int, are skipped;
						    // a length of 0 gives infinity, or NaN when the position is also 0.
						    FileProgress = fPos * 100.0 / fLen;
						    break;
				    case 'i':
					    Log.Info("Batch[{0}]: {1}", Title, line.Substring(1));
					    break;
				    case 'w':
					    Log.Warning("Batch[{0}]: {1}", Title, line.Substring(1));
					    break;
				    case 'e':
					    Log.Error("Batch[{0}]: {1}", Title, line.Substring(1));
					    break;
			    }
		    }
        }

        void OnProcessExit(Guid id, int exitCode)
        {
		    if(BatchProcessQuitRequested)
			    Log.Info("Batch processor {0} stopped", Title);
		    else {
			    Log.Error("Batch processor {0} has quit unexpectedly", Title);
			    Status = ProcessorStatus.Error;
		    }

		    // exitCode is not read. An Error status, whether set just above or earlier, is kept;
		    // any other status returns to Off.
		    if(Status != ProcessorStatus.Error)
			    Status = ProcessorStatus.Off;
        }

        public XmlItem Configuration
        {
	        get { return m_configuration; }
            // Title and the preset and watch-folder texts are read from the configuration, so each
            // is announced again when it is replaced.
            set { 
                m_configuration = value;
                OnPropertyChanged("Title");
                OnPropertyChanged("CalraraPresetTitle");
                OnPropertyChanged("OutputPresetType");
                OnPropertyChanged("OutputPresetTitle");
                OnPropertyChanged("WatchFolderPath");
            }
        }
        public ProcessorStatus Status
        {
	        get { return m_status; }
	        set { m_status = value;
                OnPropertyChanged("Status");
            }
        }
        public double FileProgress
        {
	        get { return m_fileProgress; }
	        set { m_fileProgress = value;
                OnPropertyChanged("FileProgress");
            }
        }

        public string FileName
        {
	        get { return System.IO.Path.GetFileName(m_filePath); }
        }

        public string FilePath
        {
	        get { return m_filePath; }
	        set { m_filePath = value;
                OnPropertyChanged("FilePath");
                OnPropertyChanged("FileName");
            }
        }

        public string ConfigurationFileName
        {
	        get {
    		    // Invalid file name characters are removed, then the name is cut to 32 characters.
    		    // A 40-character name keeps its first 32 and gets ".xml".
    		    string fname = m_configuration.name;
			    foreach (char invalidChar in System.IO.Path.GetInvalidFileNameChars())
				    fname = fname.Replace("" + invalidChar, "");
			    if (fname.Length > 32)
				    fname = fname.Substring(0, 32);
			    // A name made only of invalid characters yields just ".xml".
			    return fname + ".xml";
	        }
        }

        public string Title
        {
	        get { return m_configuration.name; }
        }

        public string WatchFolderPath
        {
	        // Example: watchfolder D:\in and filenamematch *.wav give D:\in\*.wav; an empty
	        // pattern leaves just the folder.
	        get { return System.IO.Path.Combine(
			        m_configuration.GetString("watchfolder", ""),
			        m_configuration.GetString("filenamematch", "")); }
        }

        public string CalraraPresetTitle
        {
	        get { return m_configuration.GetString("omniapreset", ""); }
        }
        public string OutputPresetType
        {
	        get { return m_configuration.GetString("encoder", "").ToLower(); }
        }

        public string OutputPresetTitle
        {
	        get {
		        switch (m_configuration.GetString("encoder", "").ToLower())
		        {
			        case "mp3":
				        int mp3bitrate  = m_configuration.GetInt("mp3_bitratekbps", 128);
				        int mp3sampling = m_configuration.GetInt("mp3_sampleratehz", 44100);
				        int mp3channels = m_configuration.GetInt("mp3_channels", 2);
				        return String.Format("{0} kbps, {1} Hz, {2}", mp3bitrate, mp3sampling, mp3channels == 1 ? "mono" : "stereo");

			        case "aac":

				        int aacObjectType = m_configuration.GetInt("aac_objecttype", 0);
				        int aacTransport = m_configuration.GetInt("aac_transport", 2);
				        // Example: object type 2, transport 3, bitrate 56 and 2 channels give
				        // "HE-AAC: 56 kbps, stereo, ADTS"; a negative stored type becomes a large
				        // uint and shows "?".
				        string aacFormat = AacBitrateOptions.GetFormatByIndex((uint)aacObjectType);
				        string aacTransportName = AacBitrateOptions.GetTransportByIndex((uint)aacTransport);
				        int aacBitrate  = m_configuration.GetInt("aac_bitratekbps", 56);
				        int aacChannels = m_configuration.GetInt("aac_channels", 2);
				        return String.Format("{0}: {1} kbps, {2}, {3}", aacFormat, aacBitrate, (aacChannels == 1 ? "mono" : "stereo"), aacTransportName);
    			
			        case "pcm":
				        return "PCM: 44100 Hz, 16-bit, stereo";

			        default:
				        return "";
		        }
	        }
        }

        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a file URI; UriBuilder takes its path, and UnescapeDataString turns
                // escapes such as %20 back into characters before the directory is taken.
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        // implementation
        private void OnPropertyChanged(string info)
        {
            // The event is null while nothing is subscribed, so it is checked before raising.
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        XmlItem m_configuration;
        ProcessorStatus m_status;
        String m_filePath;
        double m_fileProgress;

        private string InstancesFileFolder;
        private Window CallerWindow;
        /// <summary>
        /// Null until the first RunBatchProcessor call; KillBatchProcessor skips the shutdown steps
        /// while it is null.
        /// </summary>
        private RunDosProcess BatchProcessRunner;
        private bool BatchProcessQuitRequested;
    }
}
