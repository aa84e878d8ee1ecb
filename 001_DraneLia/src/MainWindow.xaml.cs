/*
 * Keeps a list of audio files, each tied to a saved processing preset (a Processor) or to none,
 * and runs an external batch executable on each file with a preset, one file at a time. The
 * constructor loads settings and presets, and the drop, key and button handlers build
 * ProcessorFilesList and the preset list around them. StartProcessing saves pending preset edits,
 * counts the pending files and launches the first run. After that, OnProcessExit marks each file
 * Done and either launches the next through ProcessorFilesNextIndex and RunBatchProcessor or ends
 * the batch. The fields ProcessorFilesListIndex, ProcessorFilesCompleted, ProcessorFilesTotal and
 * m_isProcessing carry the batch state between these handlers, and adding files or changing
 * presets or options is refused while m_isProcessing is set. Closing the window writes the window
 * layout, options and presets back to storage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections;
using System.Reflection;
using System.Windows.Threading;
using System.Text.RegularExpressions;

namespace DraneLia
{
    /// <summary>
    /// MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        private const string ProductHomePageLink = "http://www.omniaaudio.com/axe";
        /// <summary>
        /// Passed to every batch run as the value of the -g argument built in RunBatchProcessor.
        /// </summary>
        private const int BatchProcessResponseTimeout = 150;

        /// <summary>
        /// Win32 style and message constants used by OnSourceInitialized to reshape the title bar
        /// and by HelpHook to recognise the help button command.
        /// </summary>
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int SC_CONTEXTHELP = 0xF180;
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOZORDER = 0x0004;
        private const int SWP_FRAMECHANGED = 0x0020;
        private const int WM_SYSCOMMAND = 0x112;
        private const uint WS_EX_CONTEXTHELP = 0x00000400;
        private const uint WS_MINIMIZEBOX = 0x00020000;
        private const uint WS_MAXIMIZEBOX = 0x00010000;

        /// <summary>
        /// Reads a window style word; it is called only with GWL_STYLE and GWL_EXSTYLE.
        /// </summary>
        [DllImport("user32.dll")] 
        private static extern uint GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hwnd, int index, uint newStyle);

        /// <summary>
        /// Called only with SWP_FRAMECHANGED plus the flags that keep size, position and z-order,
        /// so Windows redraws the frame with the changed styles and nothing else moves.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// Raised only through OnPropertyChanged, and only the IsProcessing setter calls it;
        /// StartProcessing and StopProcessing write m_isProcessing directly, so their changes raise
        /// no notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// True from StartProcessing until StopProcessing; while set, AddDroppedFiles, the preset
        /// buttons and the options buttons refuse to act.
        /// </summary>
        private bool m_isProcessing = false;
        /// <summary>
        /// Position in ProcessorFilesList of the file being run. ProcessorFilesNextIndex moves it
        /// forward, and deleting an earlier file with the Delete key moves it back by one so it
        /// keeps pointing at the same file.
        /// </summary>
        private int ProcessorFilesListIndex;
        /// <summary>
        /// Count of runs finished in the current batch; it is reset to 0 on restart, and
        /// OnProcessExit compares it with ProcessorFilesTotal to build the progress text and to
        /// decide whether another run follows.
        /// </summary>
        private int ProcessorFilesCompleted;
        /// <summary>
        /// Number of pending files with a preset when the batch started; deleting a pending
        /// assigned file during the batch lowers it so the batch still ends after the right number
        /// of runs.
        /// </summary>
        private int ProcessorFilesTotal;
        /// <summary>
        /// Set whenever presets or application options change; StartProcessing saves all presets
        /// and clears it before any run, because each run reads its preset from the saved
        /// configuration file.
        /// </summary>
        private bool InstanceConfigurationsChanged = false;

        private Settings AppSettings;
        /// <summary>
        /// A new runner is created for each file in RunBatchProcessor, so this always refers to the
        /// latest run, which is the one a second Stop press kills.
        /// </summary>
        private RunDosProcess BatchProcessRunner;
        /// <summary>
        /// Short file name shown in the FileProgress tag; it is set when a '+' line arrives and
        /// reused by the later '~' and '%' lines of the same run.
        /// </summary>
        private string BatchProcessingFileName = "";
        /// <summary>
        /// Read from settings at startup and again after the options dialog; when true, adding
        /// files to a preset starts a batch with AutoStarted set.
        /// </summary>
        private bool AutostartAddedFiles = false;
        /// <summary>
        /// The first Stop press sets this, and OnProcessExit ends the batch when the current run
        /// exits; while it is set, a further press offers to kill the run. StartProcessing clears
        /// it for each new batch.
        /// </summary>
        private bool BatchProcessingStopRequested = false;

        /// <summary>
        /// Header and adorner of the column the file list is sorted by; both are null until the
        /// first header click and are then always replaced together.
        /// </summary>
        private GridViewColumnHeader lstProcessorsFilesSortColumn;
        private GridViewSortAdorner lstProcessorsFilesSortAdorner;

        public ObservableCollection<Processor> ProcessorsList { get; private set; }           // items included in processing
        public ObservableCollection<ProcessorFile> ProcessorFilesList { get; private set; }   // items that are binded to the Processor Files datasheet
        public ObservableCollection<LogEntry> LogList { get; private set; }                   // log events
        public System.Data.DataTable FileListData { get; private set; }        // dataset for files datasheet

        /// <summary>
        /// The collections are assigned before InitializeComponent, and their properties raise no
        /// PropertyChanged, so they have to exist before the window content is built.
        /// </summary>
        public MainWindow()
        {
            Log.Info("Application started");

            // Settings are loaded first because the autostart option, the presets and the IsValid
            // check below all come from them.
            AppSettings = new Settings("Brabevex Systems", "DraneLia\\File Processor");
            AppSettings.Load("settings.xml");
            AutostartAddedFiles = AppSettings.GetFilesAutostartOption();

            ProcessorsList = AppSettings.LoadInstances();
            // With no saved presets, one default preset is created and marked changed, so
            // StartProcessing writes its configuration file before the first run needs it.
            if (ProcessorsList.Count == 0)
            {
                ProcessorsList.Add(new Processor(AppSettings.CreateDefaultInstance()));
                InstanceConfigurationsChanged = true;
            }

            ProcessorFilesList = new ObservableCollection<ProcessorFile>();

            // The preset view is sorted by Title, so new and duplicated presets appear in title
            // order rather than at the end.
            ICollectionView defaultView = CollectionViewSource.GetDefaultView(ProcessorsList);
            defaultView.SortDescriptions.Add(new SortDescription("Title", ListSortDirection.Ascending));

            LogList = new ObservableCollection<LogEntry>();

            // ApplicationWindow and lstProcessorsFiles only exist after InitializeComponent, so
            // the saved window and column layout can only be applied after it.
            InitializeComponent();

            AppSettings.GetWindowParameters(ApplicationWindow);
            AppSettings.GetGridColumnParameters("files", this.lstProcessorsFiles.View as GridView);
            Log.Instance.Bind(LogList);

            // With valid settings only the three Stop buttons are disabled; otherwise every button
            // that starts work or opens options is disabled too, while the window stays open so
            // the log can still be read.
            if (AppSettings.IsValid)
            {
                TotalProgressTitle.Text = "Ready";
                btnStop.IsEnabled = false;
                btnFileStop.IsEnabled = false;
                btnLogStop.IsEnabled = false;
            }
            else
            {
                MessageBox.Show(string.Format("Cannot read application settings folder, see log for details"));
                TotalProgressTitle.Text = "Error, see log for details";
                CreateNew.IsEnabled = false;
                btnOptions.IsEnabled = false;
                btnFileOptions.IsEnabled = false;
                btnLogOptions.IsEnabled = false;
                btnStart.IsEnabled = false;
                btnFileStart.IsEnabled = false;
                btnLogStart.IsEnabled = false;
                btnStop.IsEnabled = false;
                btnFileStop.IsEnabled = false;
                btnLogStop.IsEnabled = false;
            }

        }

        /// <summary>
        /// The window handle first exists here, so the Win32 style changes and the message hook can
        /// only be set up at this point.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            // This clears both the minimize and maximize box bits: 0xFFFFFFFF - 0x20000 - 0x10000
            // = 0xFFFCFFFF. Windows shows the title-bar help button only on windows without these
            // boxes.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & (0xffffffff - WS_MAXIMIZEBOX - WS_MINIMIZEBOX));
            // Adds the context-help extended style; with the minimize and maximize boxes removed
            // above, this makes the title bar show its help button.
            uint exstyle = GetWindowLong(hwnd, GWL_EXSTYLE);
            SetWindowLong(hwnd, GWL_EXSTYLE, exstyle | WS_EX_CONTEXTHELP);
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_FRAMECHANGED);
            

            // Hooks the window's message loop so WM_SYSCOMMAND messages reach HelpHook.
            System.Windows.Interop.HwndSource src = (System.Windows.Interop.HwndSource)(System.Windows.PresentationSource.FromVisual(this));
            src.AddHook(HelpHook);
        }
        
        /// <summary>
        /// The low four bits of a WM_SYSCOMMAND wParam are masked off with 0xFFF0 before the
        /// comparison. For the help command the About dialog opens modally and handled is set, so
        /// Windows does not go on to its own handling of the button. Every other message passes
        /// through with handled untouched.
        /// </summary>
        private IntPtr HelpHook(IntPtr hwnd, Int32 msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if ((msg == WM_SYSCOMMAND) && ((((int)wParam) & 0xFFF0) == SC_CONTEXTHELP))
            {
                About about = new About();
                about.ShowDialog();
                handled = true;
            }
            return IntPtr.Zero;
        }
            
        

        /// <summary>
        /// The setter raises PropertyChanged only when the value actually changes.
        /// </summary>
        public bool IsProcessing
        {
            get { return m_isProcessing; }
            set
            {
                if (m_isProcessing != value)
                {
                    m_isProcessing = value;
                    OnPropertyChanged("IsProcessing");
                }
            }
        }

        /// <summary>
        /// Returns false only when a batch is running; otherwise returns true even when nothing was
        /// added because the array was null or every path was missing or duplicated. Paths that are
        /// not existing files, such as folders, are skipped without a log entry. Counts are
        /// refreshed only when a preset is given, since unassigned files count toward no preset.
        /// </summary>
        private bool AddDroppedFiles(string[] FilePaths, Processor ProcessorInstance)
        {
            if (m_isProcessing)
            {
                MessageBox.Show("Cannot add new files while processing is active. Please wait for the current files to finish or stop the processing to add new files.");
                return false;
            }
            if (FilePaths != null)
            {
                foreach (string s in FilePaths)
                {
                    if (File.Exists(s))
                    {
                        // A new ProcessorFile is looked up in the list, so this duplicate test
                        // relies on ProcessorFile's own equality, and the warnings below treat a
                        // match as the same file already held for the same preset.
                        if (ProcessorFilesList.IndexOf(new ProcessorFile(s, ProcessorInstance)) == -1)
                        {
                            ProcessorFilesList.Add(new ProcessorFile(s, ProcessorInstance));
                        }
                        else if (ProcessorInstance != null)
                        {
                            Log.Warning("File {0} was not added to '{1}' because it already existed in this instance", Path.GetFileName(s), ProcessorInstance.Title);
                        }
                        else
                        {
                            Log.Warning("File {0} was not added because it already existed with no instance assigned", Path.GetFileName(s));
                        }
                    }
                }
                if (ProcessorInstance != null)
                {
                    UpdateProcessorsFilesCount();
                }
            }
            return true;
        }

        /// <summary>
        /// Handles only drops onto a list item whose content is exactly of type Processor; the
        /// dropped files are assigned to that preset.
        /// </summary>
        private void processorsList_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop, false) &&
                typeof(ListBoxItem).Equals(sender.GetType()) &&
                typeof(Processor).Equals(((ListBoxItem)sender).Content.GetType())
            ) {
                Processor TargetProcessorInstance = (Processor)((ListBoxItem)sender).Content;
                e.Effects = DragDropEffects.All;
                bool FileAdded = AddDroppedFiles((string[])e.Data.GetData(DataFormats.FileDrop), TargetProcessorInstance);
                // FileAdded is also true when every file was a duplicate; in that case
                // StartProcessing(true) finds no pending files with presets and returns without
                // any message.
                if (FileAdded && AutostartAddedFiles)
                {
                    StartProcessing(true);
                }
            }
        }

        /// <summary>
        /// Files dropped on the file list are added with no preset; if the drag holds no file list,
        /// GetData returns null and AddDroppedFiles adds nothing. These drops never autostart a
        /// batch.
        /// </summary>
        private void processorFilesList_Drop(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.All;
            AddDroppedFiles((string[])e.Data.GetData(DataFormats.FileDrop), null);
        }

        private void processorFilesList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete && lstProcessorsFiles.SelectedIndex != -1)
            {
                // The item is read from the list view because SelectedIndex follows the view's
                // current sort order, which can differ from the order of ProcessorFilesList.
                ProcessorFile FileItem = lstProcessorsFiles.Items[lstProcessorsFiles.SelectedIndex] as ProcessorFile;
                // While a batch runs, the file being processed stays until its run ends, removing
                // an earlier file moves the running file's index back, and removing a pending one
                // lowers the batch total.
                int FileIndex = ProcessorFilesList.IndexOf(FileItem);
                if (FileItem != null && !(m_isProcessing && FileIndex == ProcessorFilesListIndex))
                {
                    ProcessorFilesList.Remove(FileItem);
                    // Example: the batch is running file 3 and file 1 is deleted, so the running
                    // file moves to index 2 and the index drops to 2 with it.
                    if (m_isProcessing && FileIndex < ProcessorFilesListIndex)
                        ProcessorFilesListIndex--;
                    else if (m_isProcessing && FileItem.ProcessorInstance != null && FileItem.Status != ProcessorFileStatus.Done)
                        ProcessorFilesTotal--;
                    UpdateProcessorsFilesCount();
                }
            }
        }

        /// <summary>
        /// Refreshes every preset's file count whenever the preset selection changes.
        /// </summary>
        private void processorsListInstanceSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateProcessorsFilesCount();
        }

        /// <summary>
        /// Recounts each preset's files from scratch by reference comparison, so unassigned files
        /// count toward no preset. Example: files A and B on preset P1, file C on none, and a
        /// second preset P2 give P1 = 2 and P2 = 0.
        /// </summary>
        private void UpdateProcessorsFilesCount()
        {
            int ItemsCount;

            foreach (Processor Instance in ProcessorsList)
            {
                ItemsCount = 0;
                foreach (ProcessorFile ProcessorInstanceFile in ProcessorFilesList)
                {
                    if (ProcessorInstanceFile.ProcessorInstance == Instance)
                    {
                        ItemsCount++;
                    }
                }
                Instance.FilesCount = ItemsCount;
            }
        }

        /// <summary>
        /// One handler serves every preset button, and the action is chosen by the button's Name.
        /// CreateNew acts on the whole list, while every other button first finds the list item
        /// that contains it and acts on that item's preset.
        /// </summary>
        private void ProcessorButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_isProcessing)
            {
                MessageBox.Show("Cannot modify presets while processing is active. Wait for progress to finish or press Stop button to modify presets.");
                return;
            }
            Button btnEditor = sender as Button;
            if (btnEditor != null)
            {
                // check global buttons first
                switch (btnEditor.Name)
                {
                    case "CreateNew":
                        // create new processor desc in data grid
                        {
                            // A new preset starts from a default configuration and is added only
                            // when the dialog returns true; the null passed as the last argument
                            // means there is no existing preset being edited.
                            XmlItem DefaultConfiguration = new XmlItem(true);
                            InstanceOptions IOptions = new InstanceOptions(DefaultConfiguration, ProcessorsList, null);
                            if (IOptions.ShowDialog() == true)
                            {
                                DefaultConfiguration.name = IOptions.instancename;
                                ProcessorsList.Add(new Processor(DefaultConfiguration));
                                InstanceConfigurationsChanged = true;
                            }
                        }
                        break;
                    default:
                        // then find the clicked grid item
                        DependencyObject depObj = e.OriginalSource as DependencyObject;
                        // Walks up the visual tree from the clicked element to the list item that
                        // holds it, which tells which preset the button belongs to.
                        while (!(depObj is ListBoxItem))
                        {
                            depObj = VisualTreeHelper.GetParent(depObj);
                        }
                        ListBoxItem listBoxItem = depObj as ListBoxItem;
                        if (listBoxItem != null && listBoxItem.Content is Processor)
                        {
                            Processor Instance = listBoxItem.Content as Processor;
                            switch (btnEditor.Name)
                            {
                                case "Edit":
                                    // edit processor desc in data grid
                                    {
                                        // The dialog edits a clone, so cancelling leaves the
                                        // preset untouched; on OK the whole configuration, with
                                        // the new name, replaces the old one.
                                        XmlItem TempConfiguration = Instance.Configuration.Clone();
                                        InstanceOptions IOptions = new InstanceOptions(TempConfiguration, ProcessorsList, Instance);
                                        IOptions.instancename = TempConfiguration.name;
                                        if (IOptions.ShowDialog() == true)
                                        {
                                            TempConfiguration.name = IOptions.instancename;
                                            Instance.Configuration = TempConfiguration;
                                            InstanceConfigurationsChanged = true;
                                        }
                                    }
                                    break;
                                case "Delete":
                                    // delete selected processor desc from data grid
                                    if (MessageBox.Show("Delete instance?", "Delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                    {
                                        // The preset's files are collected first and removed
                                        // afterwards, because removing items from an
                                        // ObservableCollection while enumerating it with foreach
                                        // throws InvalidOperationException.
                                        ArrayList FilesToRemove = new ArrayList();
                                        foreach (ProcessorFile ProcessorInstanceFile in ProcessorFilesList)
                                        {
                                            if (ProcessorInstanceFile.ProcessorInstance == Instance)
                                            {
                                                FilesToRemove.Add(ProcessorInstanceFile);
                                                InstanceConfigurationsChanged = true;
                                            }
                                        }
                                        foreach (ProcessorFile file in FilesToRemove)
                                        {
                                            ProcessorFilesList.Remove(file);
                                        }
                                        // Only this preset's files were removed above, so the
                                        // other presets' file counts stay correct without a
                                        // recount.
                                        ProcessorsList.Remove(Instance);
                                    }
                                    break;
                                case "AddFiles":
                                    // add files from disk
                                    {
                                        // Picks one or more existing files and assigns them to
                                        // this preset through AddDroppedFiles, with the same
                                        // autostart rule as a drop onto the preset.
                                        Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
                                        dlg.Filter = "Music (*.wav, *.mp2, *.mp3, *.aac)|*.wav;*.mp2;*.mp3;*.aac|All files (*.*)|*.*";
                                        dlg.CheckFileExists = true;
                                        dlg.Multiselect = true;
                                        if (dlg.ShowDialog() == true)
                                        {
                                            bool FilesAdded = AddDroppedFiles(dlg.FileNames, Instance);
                                            if (FilesAdded && AutostartAddedFiles)
                                            {
                                                StartProcessing(true);
                                            }
                                        }
                                    }
                                    break;
                                // The new title is built by removing a trailing " (n)" from the
                                // source title and taking one more than the highest n among titles
                                // of the form "base (n)", compared case-insensitively. Example:
                                // with "Voice" and "Voice (2)" in the list, duplicating either one
                                // gives "Voice (3)"; duplicating a "Voice" that has no copies
                                // gives "Voice (1)".
                                case "Duplicate":
                                    if (MessageBox.Show("Duplicate instance?", "Duplicate", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                                    {
                                        string CopyTitle = Instance.Title;
                                        Regex reg = new Regex(@"^(.*) \([0-9]+\)$", RegexOptions.IgnoreCase);
                                        Match m = reg.Match(CopyTitle);
                                        if (m.Success)
                                        {
                                            CopyTitle = m.Groups[1].Value ?? "";
                                        }

                                        int MaxCopyIndex = 0;
                                        // The base title is escaped so that characters in it with
                                        // a regex meaning, such as brackets or dots, match
                                        // literally.
                                        reg = new Regex(string.Format(@"^{0} \(([0-9]+)\)$", Regex.Escape(CopyTitle)), RegexOptions.IgnoreCase);
                                        foreach (Processor ItemInList in ProcessorsList)
                                        {
                                            m = reg.Match(ItemInList.Title);
                                            if (m.Success)
                                            {
                                                int NewIndex = int.Parse(m.Groups[1].Value);
                                                if (NewIndex > MaxCopyIndex)
                                                {
                                                    MaxCopyIndex = NewIndex;
                                                }
                                            }
                                        }
                                        // The copy gets a cloned configuration, so later edits to
                                        // the copy never change the source preset.
                                        XmlItem Copy = Instance.Configuration.Clone();
                                        Copy.name = string.Format("{0} ({1})", CopyTitle, MaxCopyIndex + 1);
                                        ProcessorsList.Add(new Processor(Copy));
                                        InstanceConfigurationsChanged = true;
                                    }
                                    break;
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The header's Tag holds the name of the property to sort by. A second click on a column
        /// sorted ascending switches it to descending, and any other click sorts ascending.
        /// Example: clicking one column three times gives ascending, descending, then ascending
        /// again. Only one sort is kept at a time.
        /// </summary>
        private void SortClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader column = sender as GridViewColumnHeader;
            string SortField = column.Tag as string;

            // Remove the old sorting
            if (lstProcessorsFilesSortColumn != null)
            {
                AdornerLayer.GetAdornerLayer(lstProcessorsFilesSortColumn).Remove(lstProcessorsFilesSortAdorner);
                lstProcessorsFiles.Items.SortDescriptions.Clear();
            }

            // Check new sorting direction
            ListSortDirection newDir = ListSortDirection.Ascending;
            // The adorner's Direction records the current direction, and it is compared only when
            // the same column is clicked again.
            if (lstProcessorsFilesSortColumn == column && lstProcessorsFilesSortAdorner.Direction == newDir)
                newDir = ListSortDirection.Descending;

            // Store new sorting data
            lstProcessorsFilesSortColumn = column;
            lstProcessorsFilesSortAdorner = new GridViewSortAdorner(lstProcessorsFilesSortColumn, newDir);

            // Add new sorting
            AdornerLayer.GetAdornerLayer(lstProcessorsFilesSortColumn).Add(lstProcessorsFilesSortAdorner);
            lstProcessorsFiles.Items.SortDescriptions.Add(new SortDescription(SortField, newDir));
        }

        /// <summary>
        /// Get the directory that the assembly is in
        /// </summary>
        public static string AssemblyDirectory
        {
            // CodeBase is a file URI, and UriBuilder.Path keeps its escapes, so a path like
            // "C:/My%20Apps/x.exe" has to be unescaped before the directory name is taken from it.
            get
            {
                string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return System.IO.Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// on Close save application settings
        /// </summary>
        private void Application_Closing(object sender, CancelEventArgs e)
        {
            // Window and column layout are stored into the settings before the settings file is
            // written. Each save loop repeats while the save fails and the user picks Retry;
            // Cancel gives up on that save, and the window closes either way.
            AppSettings.SetWindowParameters(ApplicationWindow);
            AppSettings.SetGridColumnParameters("files", this.lstProcessorsFiles.View as GridView);
            while (AppSettings.Save("settings.xml") == false && 
                System.Windows.Forms.MessageBox.Show(
                    "Cannot save application settings!\n\nIf you press cancel, settings changed since the last application start will be lost.",
                    "Error",
                    System.Windows.Forms.MessageBoxButtons.RetryCancel,
                    System.Windows.Forms.MessageBoxIcon.Error
                ) == System.Windows.Forms.DialogResult.Retry
            )
            { }
            // All presets are saved on every close, whether or not InstanceConfigurationsChanged
            // is set.
            while (AppSettings.SaveInstances(ProcessorsList) == false &&
                System.Windows.Forms.MessageBox.Show(
                    "Settings for one or more of the processor instances cannot be saved!\n\nIf you press cancel, instances changed since the last application start will not be saved.",
                    "Error",
                    System.Windows.Forms.MessageBoxButtons.RetryCancel,
                    System.Windows.Forms.MessageBoxIcon.Error
                ) == System.Windows.Forms.DialogResult.Retry
            )
            {}

            Log.Info("Application terminated");
        }

        /// <summary>
        /// Raises PropertyChanged for the given property name, and only when a handler is attached.
        /// </summary>
        private void OnPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Start, Stop and Options each have three buttons, with names prefixed btn, btnFile and
        /// btnLog; they share this handler and are enabled and disabled together elsewhere in the
        /// class.
        /// </summary>
        private void btnStartStopOptions_Click(object sender, RoutedEventArgs e)
        {
            Button btnEditor = sender as Button;
            if (btnEditor != null)
            {
                // check buttons
                switch (btnEditor.Name)
                {
                    case "btnStart":
                    case "btnFileStart":
                    case "btnLogStart":
                        StartProcessing(false);
                        break;
                    case "btnStop":
                    case "btnFileStop":
                    case "btnLogStop":
                        // The first press only requests a stop, so the current file finishes and
                        // OnProcessExit ends the batch. A later press asks whether to abort, and
                        // Yes marks the current file Interrupted and kills its run; OnProcessExit
                        // leaves an Interrupted status unchanged.
                        if (!BatchProcessingStopRequested)
                        {
                            BatchProcessingStopRequested = true;
                            TotalProgressTitle.Text = "Stopping, waiting for current file to finish...";
                        }
                        else
                        {
                            if (MessageBox.Show("A file is still being processed. Abort the processing or wait for the current file to complete?",
                                "Abort processing?",
                                MessageBoxButton.YesNo) == MessageBoxResult.Yes) { 
                                // kill existing stalled process
                                ProcessorFilesList[ProcessorFilesListIndex].Status = ProcessorFileStatus.Interrupted;
                                BatchProcessRunner.Kill();
                            }
                        }
                        break;
                    case "btnOptions":
                    case "btnFileOptions":
                    case "btnLogOptions":
                        if (m_isProcessing)
                        {
                            MessageBox.Show("Cannot modify options while processing is active. Wait for progress to finish or press Stop button to modify options.");
                            break;
                        }
                        // The dialog edits a clone, so Cancel leaves the current options
                        // untouched.
                        XmlItem TempConfiguration = AppSettings.Configuration.Clone();
                        ApplicationOptions AOptions = new ApplicationOptions(TempConfiguration);
                        if (AOptions.ShowDialog() == true)
                        {
                            // File logging is reconfigured only when one of the four log settings
                            // changed. "Log file disabled" is written before the new configuration
                            // is applied, so it is recorded under the old log settings.
                            if (TempConfiguration.GetInt("options/log/logenable", 0) != AppSettings.Configuration.GetInt("options/log/logenable", 0)
                                || TempConfiguration.GetString("options/log/logfolder", ".") != AppSettings.Configuration.GetString("options/log/logfolder", ".")
                                || TempConfiguration.GetString("options/log/logprefix", "fileprocessor_") != AppSettings.Configuration.GetString("options/log/logprefix", "fileprocessor_")
                                || TempConfiguration.GetString("options/log/logextension", "log") != AppSettings.Configuration.GetString("options/log/logextension", "log"))
                            {
                                if (TempConfiguration.GetInt("options/log/logenable", 0) == 0)
                                {
                                    Log.Info("Log file disabled");
                                }
                                AppSettings.Configuration = TempConfiguration;
                                AppSettings.SetFileLogging();
                            }
                            else
                            {
                                AppSettings.Configuration = TempConfiguration;
                            }
                            // The autostart option is read again, and the changed flag makes the
                            // next StartProcessing save the presets before running.
                            AutostartAddedFiles = AppSettings.GetFilesAutostartOption();
                            InstanceConfigurationsChanged = true;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// With unassigned true, counts pending files that have no preset; with false, counts every
        /// pending file, with or without a preset. Example: five files, one Done and two of the
        /// rest without a preset, give 2 and 4, and their difference, 2, is the number of pending
        /// files with a preset.
        /// </summary>
        private int ProcessorFilesCount(Boolean unassigned)
        {
            // count not completed files (and unassigned files if unassigned = true)
            int Count = 0;
            foreach (ProcessorFile Item in ProcessorFilesList)
            {
                if (Item.Status != ProcessorFileStatus.Done)
                {
                    if (unassigned)
                    {
                        if (Item.ProcessorInstance == null)
                        {
                            Count++;
                        }
                    }
                    else
                    {
                        Count++;
                    }
                }
            }
            return Count;
        }

        /// <summary>
        /// Starting from 0 on restart, or from the next position otherwise, this skips files that
        /// are Done or have no preset. The scan stops at the last position, so the index never
        /// passes the end of the list. Example: [Done on P1, no preset, pending on P2] with restart
        /// stops at index 2.
        /// </summary>
        private void ProcessorFilesNextIndex(Boolean restart)
        {
            // increment current processing file index skipping unassigned items
            if (restart)
            {
                ProcessorFilesListIndex = 0;
                ProcessorFilesCompleted = 0;
            }
            else
            {
                ProcessorFilesCompleted++;
                ProcessorFilesListIndex++;
            }
            while (ProcessorFilesListIndex < ProcessorFilesList.Count - 1 && (
                ProcessorFilesList[ProcessorFilesListIndex].Status == ProcessorFileStatus.Done
                || ProcessorFilesList[ProcessorFilesListIndex].ProcessorInstance == null))
            {
                ProcessorFilesListIndex++;
            }
        }

        /// <summary>
        /// A manual start asks or warns about empty or unassigned lists. An autostart (AutoStarted
        /// true) shows no messages and returns silently when no pending file has a preset.
        /// </summary>
        private void StartProcessing(Boolean AutoStarted)
        {
            // Pending preset edits are saved before any run, since each run is handed a
            // configuration file path under InstancesFileFolder. If they cannot be saved, nothing
            // runs and the edits stay pending.
            if (InstanceConfigurationsChanged)
            {
                if (!AppSettings.SaveInstances(ProcessorsList))
                {
                    Log.Error("Cannot save preset settings to {0}", AppSettings.InstancesFileFolder());
                    TotalProgressTitle.Text = "Error! See log for details";
                    return;
                }
                InstanceConfigurationsChanged = false;
            }
            int UnassignedFiles = ProcessorFilesCount(true);
            int AssignedFiles = ProcessorFilesCount(false);
            if (!AutoStarted)
            {
                // first check if there are any files to process
                if (AssignedFiles == 0)
                {
                    MessageBox.Show(
                        "There are no files to process!\nPlease add files and then press Start button."
                    );
                    return;
                }
                // then check if there are any files with instances assigned
                if (UnassignedFiles == AssignedFiles)
                {
                    MessageBox.Show(
                        "There are no files with assigned presets!\nPlease assign processing presets to files and then press Start button."
                    );
                    return;
                }
                // then check if there are unassigned files, display message to continue or not
                if (UnassignedFiles > 0)
                {
                    // Example: one unassigned file gives "There is 1 file with no preset assigned.
                    // Continue?"; three give "There are 3 files with no presets assigned.
                    // Continue?".
                    if (MessageBox.Show(
                        string.Format("There {0} {1} file{2} with no preset{2} assigned. Continue?",
                        UnassignedFiles == 1 ? "is" : "are", UnassignedFiles, UnassignedFiles == 1 ? "" : "s"),
                        "No presets assigned",
                        MessageBoxButton.YesNo) == MessageBoxResult.No)
                    {
                        return;
                    }
                }
            }
            else
            {
                if (AssignedFiles - UnassignedFiles < 1) {
                    return;
                }
            }

            // init processing file loop
            ProcessorFilesTotal = AssignedFiles - UnassignedFiles;

            // setup UI for processing
            TotalProgressTitle.Text = string.Format("Processing {0} file{1}..", ProcessorFilesTotal, ProcessorFilesTotal == 1 ? "" : "s");
            TotalProgress.Tag = string.Format("0 of {0} file{1} (0%)", ProcessorFilesTotal, ProcessorFilesTotal == 1 ? "" : "s");
            TotalProgress.Value = 0D;

            m_isProcessing = true;
            btnStart.IsEnabled = false;
            btnFileStart.IsEnabled = false;
            btnLogStart.IsEnabled = false;
            btnStop.IsEnabled = true;
            btnFileStop.IsEnabled = true;
            btnLogStop.IsEnabled = true;
            // Cleared so that a Stop pressed during an earlier batch cannot end this one.
            BatchProcessingStopRequested = false;

            // begin BatchAXE process
            ProcessorFilesNextIndex(true);
            Log.Info("Processing started");
            RunBatchProcessor(); 
        }

        private void RunBatchProcessor()
        {
            string BatchProcessParameters = string.Format("-g {0} -i \"{1}\" -o \"{2}\"", BatchProcessResponseTimeout, ProcessorFilesList[ProcessorFilesListIndex].Path,
                Path.Combine(AppSettings.InstancesFileFolder(), ProcessorFilesList[ProcessorFilesListIndex].ProcessorInstance.ConfigurationFileName)
                );
            try
            {
                // A new runner is built for each file, with both handlers attached before Run, so
                // line output and the exit event of this run reach OnLineReceived and
                // OnProcessExit. Both handlers ignore their id argument.
                BatchProcessRunner = new RunDosProcess(0, this);
                BatchProcessRunner.OnLine += new RunDosProcess.LineHandler(OnLineReceived);
                BatchProcessRunner.OnProcessExit += new RunDosProcess.ProcessExitHandler(OnProcessExit);
                BatchProcessRunner.Run(BatchProcessExecutableFilePath, BatchProcessParameters);
            }
            catch (Exception e)
            {
                Log.Error("Cannot start batch application ({0}): {1}", BatchProcessExecutableFilePath, e.Message);
                TotalProgressTitle.Text = "Error! See log for details";
                StopProcessing();
                // No run was started, so the file is not marked Processing.
                return;
            }
            // The file is marked Processing only after Run returned without throwing.
            ProcessorFilesList[ProcessorFilesListIndex].Status = ProcessorFileStatus.Processing;
        }

        /// <summary>
        /// Resets only the processing flag and the buttons; statuses, the index and the progress
        /// bars are left as they are, and each caller sets TotalProgressTitle itself.
        /// </summary>
        private void StopProcessing()
        {
            m_isProcessing = false;
            btnStart.IsEnabled = true;
            btnFileStart.IsEnabled = true;
            btnLogStart.IsEnabled = true;
            btnStop.IsEnabled = false;
            btnFileStop.IsEnabled = false;
            btnLogStop.IsEnabled = false;
            Log.Info("Processing finished");
        }

        /// <summary>
        /// Set when the class is first used, and points to the executable in the same folder as the
        /// application assembly.
        /// </summary>
        public static string BatchProcessExecutableFilePath = MainWindow.AssemblyDirectory + "\\BatchAXE.exe";

        /// <summary>
        /// Each output line is dispatched on its first character. '+' starts a file, '~' ends it,
        /// '%' reports progress, 'i', 'w' and 'e' go to the log at info, warning and error level
        /// with a "Batch:" prefix, and any other line is ignored.
        /// </summary>
        private void OnLineReceived (int id, string line) {
            if (!string.IsNullOrEmpty(line) && line.Length > 0)
            {
                switch (line[0])
                {
                    case '+':
                        BatchProcessingFileName = Path.GetFileName(line.Substring(1));
                        // Names longer than 32 characters are cut to their first 32 and get "..."
                        // appended, so a 40-character name is shown as 35 characters.
                        if (BatchProcessingFileName.Length > 32)
                        {
                            BatchProcessingFileName = BatchProcessingFileName.Substring(0, 32) + "...";
                        }                        
                        FileProgress.Value = 0D;
                        FileProgress.Tag = string.Format("{0} (0%)", BatchProcessingFileName);
                        break;
                    case '~':
                        FileProgress.Value = 100D;
                        FileProgress.Tag = string.Format("{0} (100%)", BatchProcessingFileName);
                        break;
                    case '%':
                        // Expects "%count|total"; a line that does not match, or whose numbers do
                        // not fit in an int, changes nothing.
                        Regex reg = new Regex(@"^%([0-9]+)\|([0-9]+)$", RegexOptions.IgnoreCase);
                        Match m = reg.Match(line);
                        if (m.Success)
                        {
                            int Count, Total;
                            if (int.TryParse(m.Groups[1].Value, out Count) && int.TryParse(m.Groups[2].Value, out Total))
                            {
                                // Example: "%25|200" gives 12.5, shown as "name (12.5%)" with the
                                // bar at 12.5.
                                double Progress = ((double)Count) * 100 / Total;
                                FileProgress.Tag = string.Format("{0} ({1:0.0}%)", BatchProcessingFileName, Progress);
                                FileProgress.Value = Progress;
                            }
                        }
                        break;
                    case 'i':
                        Log.Info("Batch: {0}", line.Substring(1));
                        break;
                    case 'w':
                        Log.Warning("Batch: {0}", line.Substring(1));
                        break;
                    case 'e':
                        Log.Error("Batch: {0}", line.Substring(1));
                        break;
                    default:
                        // no match
                        break;
                }
        
            }
        }
        
        /// <summary>
        /// Progress counts the run that just exited before ProcessorFilesCompleted is advanced,
        /// hence the +1. Example: with a total of 4 and 1 completed, the text is "2 of 4 files
        /// (50.0%)" and the bar is at 50.
        /// </summary>
        private void OnProcessExit(int id, int exitCode)
        {
            double TotalProgressValue = (ProcessorFilesCompleted + 1) * 100.0 / ProcessorFilesTotal;
            TotalProgress.Tag = string.Format("{0} of {1} file{2} ({3:0.0}%)", ProcessorFilesCompleted + 1, ProcessorFilesTotal, 
                ProcessorFilesTotal == 1 ? "" : "s",
                TotalProgressValue);
            TotalProgress.Value = TotalProgressValue;

            // After a stop request the batch ends here; the exited file becomes Done unless an
            // abort already marked it Interrupted.
            if (BatchProcessingStopRequested)
            {
                if (ProcessorFilesList[ProcessorFilesListIndex].Status != ProcessorFileStatus.Interrupted)
                {
                    ProcessorFilesList[ProcessorFilesListIndex].Status = ProcessorFileStatus.Done;
                }
                TotalProgressTitle.Text = "Stop button pressed";
                StopProcessing();
                return;
            }
            // The file becomes Done whatever exitCode is; problems in a run show up only through
            // its 'e' lines in the log.
            ProcessorFilesList[ProcessorFilesListIndex].Status = ProcessorFileStatus.Done;
            
            // Example: with a total of 3, the exits after the first and second runs (completed 0
            // and 1) launch another run, and the third exit (completed 2) ends the batch.
            if (ProcessorFilesCompleted < ProcessorFilesTotal - 1)
            {
                ProcessorFilesNextIndex(false);
                RunBatchProcessor();
            }
            else
            {
                TotalProgress.Value = 100D;
                TotalProgressTitle.Text = "Done";
                StopProcessing();
            }
        }

        /// <summary>
        /// Writes the log to a file the user picks; CheckFileExists is false so a new file name can
        /// be given.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "Text File (*.txt)|*.txt|All files (*.*)|*.*";
            dlg.CheckFileExists = false;
            if (dlg.ShowDialog() == true)
            {
                Log.Instance.Save(dlg.FileName);                
            }
        }

        /// <summary>
        /// Opens the product home page with the system's default handler; any failure to launch it
        /// is ignored.
        /// </summary>
        private void btnHyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(ProductHomePageLink);
            }
            catch
            { }
        }
    }
}
