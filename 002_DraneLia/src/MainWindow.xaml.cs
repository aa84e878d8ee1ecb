/*
 * Runs the main window of a folder-processing tool. It loads application settings and the saved
 * processor instances, then shows the instances in a list sorted by title beside the shared log.
 * From there the user can create, edit, duplicate, delete, start and stop instances. Edits set a
 * pending flag, and the instance list is saved from that flag just before an instance is started.
 * Closing the window normally hides it to a tray icon. Only the tray's Exit item lets a close go
 * on to save settings with retry prompts, stop running instances and remove the icon.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using System.Windows.Data;
using System.Windows.Media;
using System.Text.RegularExpressions;
using System.Drawing;
using System.ComponentModel;

namespace DraneLia
{
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		private const string ProductHomePageLink = "http://www.product.example/axe";

		private const int GWL_STYLE = -16;
		private const int GWL_EXSTYLE = -20;
		private const int SC_CONTEXTHELP = 0xF180;
		private const int SWP_NOSIZE = 0x0001;
		private const int SWP_NOMOVE = 0x0002;
		private const int SWP_NOZORDER = 0x0004;
		private const int SWP_FRAMECHANGED = 0x0020;
		private const int WM_SYSCOMMAND = 0x0112;
		private const UInt32 WS_EX_CONTEXTHELP = 0x00000400;
		private const UInt32 WS_MINIMIZEBOX = 0x00020000;
		private const UInt32 WS_MAXIMIZEBOX = 0x00010000;

		[DllImport("user32.dll")]
		private static extern UInt32 GetWindowLong(IntPtr hwnd, int index);
		[DllImport("user32.dll")]
		private static extern int SetWindowLong(IntPtr hwnd, int index, UInt32 newStyle);
		[DllImport("user32.dll")]
		private static extern bool SetWindowPos(IntPtr hwnd, IntPtr hwndInsertAfter, int x, int y, int width, int height, UInt32 flags);

		public event PropertyChangedEventHandler PropertyChanged;
		public ObservableCollection<Processor> ProcessorsList { get; private set; }
		public ObservableCollection<LogEntry> LogList { get; private set; }
		public DataTable FileListData { get; private set; }

		/// <summary>
		/// Create, edit, duplicate and option changes set this flag. It is cleared once the
		/// instances are saved before a start, so unchanged configurations are not rewritten on
		/// every start.
		/// </summary>
		private bool InstanceConfigurationsChanged = false;

		/// <summary>
		/// Stays false until the tray Exit item is used. While it is false and a tray icon exists,
		/// closing only hides the window.
		/// </summary>
		private bool ApplicationClosing = false;
		/// <summary>
		/// Makes the minimise-to-tray balloon appear only on the first hide of a run.
		/// </summary>
		private bool NotifyIconBalloonTipShown = false;
		private Settings AppSettings;
		private System.Windows.Forms.NotifyIcon NotifyIcon;

		public MainWindow()
		{
			// This is logged before the log is bound, and Bind later replays it into LogList so it
			// still appears in the UI.
			Log.Info("Application started");
			// General
			AppSettings = new Settings("Brabevex Systems", @"DraneLia\Folder Bot", this);
			AppSettings.Load("settings.xml");

			// Processors
			ProcessorsList = AppSettings.LoadInstances();
			// Sorting is applied to the default collection view, so the list shows instances by
			// Title while ProcessorsList itself keeps insertion order.
			CollectionViewSource.GetDefaultView(ProcessorsList).SortDescriptions.Add(new System.ComponentModel.SortDescription("Title", System.ComponentModel.ListSortDirection.Ascending));

			// Log
			LogList = new ObservableCollection<LogEntry>();

			// UI Stuff
			InitializeComponent();
			AppSettings.GetWindowParameters(ApplicationWindow);
			Log.Instance.Bind(LogList);

			// Settings folder
			if (!AppSettings.IsValid)
			{
				// When the settings folder cannot be read, the buttons that create instances, open
				// options, or start and stop all instances are disabled.
				MessageBox.Show(String.Format("Cannot read application settings folder, see log for details"));
				CreateNew.IsEnabled = false;
				btnOptions.IsEnabled = false;
				btnLogOptions.IsEnabled = false;
				btnStart.IsEnabled = false;
				btnLogStart.IsEnabled = false;
				btnStop.IsEnabled = false;
				btnLogStop.IsEnabled = false;
			}

			// Tray icon
			using (Stream iconStream = Application.GetResourceStream(new Uri("pack://application:,,,/icon.ico")).Stream)
			{
				NotifyIcon = new System.Windows.Forms.NotifyIcon();
				NotifyIcon.BalloonTipText = "The application has been minimised.\nRight click on the tray icon for menu.";
				NotifyIcon.BalloonTipTitle = "FolderBot";
				NotifyIcon.Text = "FolderBot";
				NotifyIcon.Icon = new Icon(iconStream);
				// A double-click and the Show item both make the window visible again, while Exit
				// goes through NotifyIcon_Close to a real shutdown.
				NotifyIcon.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(NotifyIcon_DblClick);
				System.Windows.Forms.ContextMenu cm = new System.Windows.Forms.ContextMenu();
				cm.MenuItems.Add("Show", new EventHandler(NotifyIcon_Show));
				cm.MenuItems.Add("Exit", new EventHandler(NotifyIcon_Close));
				NotifyIcon.ContextMenu = cm;
			}
		}

		protected override void OnSourceInitialized(EventArgs e)
		{
			base.OnSourceInitialized(e);
			IntPtr hwnd = new WindowInteropHelper(this).Handle;
			// Clearing both bits removes the minimise and maximise boxes from the title bar.
			SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX);

			// Add contex help to title bar
			SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_CONTEXTHELP);
			// Frame style changes take effect only after SetWindowPos with SWP_FRAMECHANGED. The
			// other flags keep position, size and z-order as they are.
			SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
			HwndSource hsource = (HwndSource)HwndSource.FromVisual(this);
			hsource.AddHook(new HwndSourceHook(this.HelpHook));
		}

		private IntPtr HelpHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// The system uses the low four bits of a WM_SYSCOMMAND parameter, so they are masked
			// off before the comparison with SC_CONTEXTHELP.
			if (msg == WM_SYSCOMMAND && ((int)wParam & 0xfff0) == SC_CONTEXTHELP)
			{
				About about = new About();
				about.ShowDialog();
				// Marking the message handled keeps the default context-help processing from
				// running as well.
				handled = true;
			}
			return IntPtr.Zero;
		}

		private void ProcessorButton_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			if (button != null)
			{
				switch (button.Name)
				{
					// CreateNew sits outside the list, so it is handled before any list item is
					// looked up. The new configuration is added only when the dialog returns true.
					case "CreateNew":
						XmlItem NewConfiguration = new XmlItem(true);
						InstanceOptions instanceOptions = new InstanceOptions(NewConfiguration, ProcessorsList, null);
						if (instanceOptions.ShowDialog() ?? false)
						{
							NewConfiguration.name = instanceOptions.instancename;
							ProcessorsList.Add(new Processor(NewConfiguration, AppSettings.InstancesFileFolder(), this));
							InstanceConfigurationsChanged = true;
						}
						return;
				}

				// The other buttons sit inside list items, so the click source is walked up the
				// visual tree to its ListBoxItem. That item's Content is the instance the button
				// belongs to.
				DependencyObject originalSource = e.OriginalSource as DependencyObject;
				while (!(originalSource is ListBoxItem)) originalSource = VisualTreeHelper.GetParent(originalSource);
				ListBoxItem listboxItem = originalSource as ListBoxItem;
				if (listboxItem != null && listboxItem.Content is Processor)
				{
					Processor p = listboxItem.Content as Processor;
					// Only Power works on an instance whose status is not Off or Error; Edit,
					// Duplicate and Delete need it stopped.
					if (button.Name != "Power" &&
						p.Status != ProcessorStatus.Off &&
						p.Status != ProcessorStatus.Error)
					{
						MessageBox.Show("Cannot modify an active instance. Press power button to stop the instance.");
						return;
					}

					switch (button.Name)
					{
						case "Edit":
							// Editing a clone means a cancelled dialog leaves the instance's
							// configuration unchanged.
							XmlItem config = p.Configuration.Clone();
							InstanceOptions instanceOptions = new InstanceOptions(config, ProcessorsList, p);
							instanceOptions.instancename = config.name;
							if (instanceOptions.ShowDialog() ?? false)
							{
								config.name = instanceOptions.instancename;
								p.Configuration = config;
								InstanceConfigurationsChanged = true;
							}
							break;

						case "Duplicate":
							if (MessageBox.Show("Duplicate instance?", "Duplicate", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
							{
								string oldInstanceName = p.Title;
								// Any trailing " (n)" is stripped first, so duplicating a copy
								// numbers from the same base name.
								Regex regKey = new Regex(@"^(.*) \([0-9]+\)$", RegexOptions.IgnoreCase);
								Match match = regKey.Match(oldInstanceName);
								if (match.Success) oldInstanceName = match.Groups[1].Value ?? "";

								int maxCopyIndex = 0;
								// Escape makes the base name match literally. For example, copying
								// "Scan (2)" when "Scan (1)" and "Scan (3)" exist gives base
								// "Scan", highest index 3, and the new name "Scan (4)". With no
								// numbered copies the result is "Scan (1)".
								Regex regKey2 = new Regex(String.Format(@"^{0} \(([0-9]+)\)$", Regex.Escape(oldInstanceName)), RegexOptions.IgnoreCase);
								foreach (Processor item in ProcessorsList)
								{
									Match match2 = regKey2.Match(item.Title);
									if (match2.Success)
									{
										int copyIndex = int.Parse(match2.Groups[1].Value);
										if (copyIndex > maxCopyIndex) maxCopyIndex = copyIndex;
									}
								}

								XmlItem config2 = p.Configuration.Clone();
								config2.name = String.Format("{0} ({1})", oldInstanceName, maxCopyIndex + 1);
								ProcessorsList.Add(new Processor(config2, AppSettings.InstancesFileFolder(), this));
								InstanceConfigurationsChanged = true;
							}
							break;

						case "Power":
							// Power acts by status. Off or Error starts the instance after saving
							// pending configurations, WaitingToFinish asks whether to abort, and
							// On kills it at once. Any other status is set to WaitingToFinish.
							if (p.Status == ProcessorStatus.Off ||
								p.Status == ProcessorStatus.Error)
							{
								if (InstanceConfigurationsChanged)
								{
									AppSettings.SaveInstances(ProcessorsList);
									InstanceConfigurationsChanged = false;
								}
								p.RunBatchProcessor();
							}
							else if (p.Status == ProcessorStatus.WaitingToFinish)
							{
								if (MessageBox.Show("A file is still being processed. Abort the processing or wait for the current file to complete?", "Abort processing?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
								{
									p.KillBatchProcessor();
								}
							}
							else if (p.Status == ProcessorStatus.On)
							{
								p.KillBatchProcessor();
							}
							else p.Status = ProcessorStatus.WaitingToFinish;
							break;

						case "Delete":
							if (MessageBox.Show("Delete instance?", "Delete", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
							{
								ProcessorsList.Remove(p);
							}
							break;
					}
				}
			}
		}

		private void Application_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (!ApplicationClosing && NotifyIcon != null)
			{
				// Instead of closing - hide the window and info to tray.
				Visibility = System.Windows.Visibility.Hidden;
				if (!NotifyIconBalloonTipShown)
				{
					NotifyIcon.ShowBalloonTip(2500);
					NotifyIconBalloonTipShown = true;
				}
				// Cancelling the close keeps the window alive, so the tray menu can show it again.
				e.Cancel = true;
			}
			else
			{
				// Save window parameters
				AppSettings.SetWindowParameters(ApplicationWindow);

				// Save application settings
				bool willTryAgain;
				// Save returns true on success. The loop repeats only while saving fails and the
				// user picks Retry; Cancel continues the shutdown without saving.
				do
				{
					willTryAgain = AppSettings.Save("settings.xml");
				} while (!willTryAgain && System.Windows.Forms.MessageBox.Show("Cannot save application settings!\n\nIf you press cancel, settings changed since the last application start will be lost.",
					"Error",
					System.Windows.Forms.MessageBoxButtons.RetryCancel,
					System.Windows.Forms.MessageBoxIcon.Error) == System.Windows.Forms.DialogResult.Retry);
				do
				{
					willTryAgain = AppSettings.SaveInstances(ProcessorsList);
				} while (!willTryAgain && System.Windows.Forms.MessageBox.Show("Settings for one or more of the processor instances cannot be saved!\n\nIf you press cancel, instances changed since the last application start will not be saved.",
					"Error",
					System.Windows.Forms.MessageBoxButtons.RetryCancel,
					System.Windows.Forms.MessageBoxIcon.Error) == System.Windows.Forms.DialogResult.Retry);

				// Kill every active instance
				foreach (Processor p in ProcessorsList)
				{
					// Every instance whose status is not Off is killed, including instances in
					// Error or still processing a file.
					if (p.Status != ProcessorStatus.Off)
					{
						p.KillBatchProcessor();
					}
				}

				if (NotifyIcon != null)
				{
					NotifyIcon.Dispose();
					// Clearing the field after disposal makes later null checks, such as the
					// visibility handler's, skip the icon.
					NotifyIcon = null;
				}
				Log.Info("Application terminated");
			}
		}

		private void OnPropertyChanged(string info)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(info));
			}
		}

		private void btnStartStopOptions_Click(object sender, RoutedEventArgs e)
		{
			Button button = sender as Button;
			if (button != null)
			{
				switch (button.Name)
				{
					case "btnStart":
					case "btnFileStart":
					case "btnLogStart":
						// Start all instances
						if (InstanceConfigurationsChanged)
						{
							// Pending edits are saved once before the loop, not once per instance.
							// Only instances that are Off or in Error are then started.
							AppSettings.SaveInstances(ProcessorsList);
							InstanceConfigurationsChanged = false;
						}
						foreach (Processor p in ProcessorsList)
						{
							if (p.Status == ProcessorStatus.Off ||
								p.Status == ProcessorStatus.Error)
							{
								p.RunBatchProcessor();
							}
						}
						break;

					case "btnStop":
					case "btnFileStop":
					case "btnLogStop":
						// Stop all instances
						foreach (Processor p in ProcessorsList)
						{
							// On instances are killed; Processing ones are set to WaitingToFinish
							// and, like those already waiting, left to finish their file.
							if (p.Status == ProcessorStatus.On)
							{
								p.KillBatchProcessor();
							}
							else if (p.Status == ProcessorStatus.Processing)
								p.Status = ProcessorStatus.WaitingToFinish;
						}
						break;

					case "btnOptions":
					case "btnFileOptions":
					case "btnLogOptions":
						// Not if one is active
						foreach (Processor p in ProcessorsList)
						{
							// Options open only when every instance is Off or in Error.
							if (p.Status != ProcessorStatus.Off &&
								p.Status != ProcessorStatus.Error)
							{
								MessageBox.Show("Cannot modify options while there are active instances. Please stop all instances.");
								return;
							}
						}

						// General options
						XmlItem config = AppSettings.Configuration.Clone();
						// The dialog edits a clone, so cancelling leaves AppSettings.Configuration
						// untouched.
						ApplicationOptions opt = new ApplicationOptions(config);
						if (opt.ShowDialog() ?? false)
						{
							// Set logging paths if they have changed from the previous version
							if (config.GetInt("options/log/logenable", 0) != AppSettings.Configuration.GetInt("options/log/logenable", 0) ||
								config.GetString("options/log/logfolder", ".") != AppSettings.Configuration.GetString("options/log/logfolder", ".") ||
								config.GetString("options/log/logprefix", "fileprocessor_") != AppSettings.Configuration.GetString("options/log/logprefix", "fileprocessor_") ||
								config.GetString("options/log/logextension", "log") != AppSettings.Configuration.GetString("options/log/logextension", "log"))
							{
								// The disabled message is logged before the new configuration is
								// applied, so it still reaches the current log file.
								if (config.GetInt("options/log/logenable", 0) == 0) Log.Info("Log file disabled");
								AppSettings.Configuration = config;
								AppSettings.SetFileLogging();
							}
							else AppSettings.Configuration = config;

							// A change of options also marks the instances as pending, so the next
							// start saves the instance list again.
							InstanceConfigurationsChanged = true;
						}
						break;
				}
			}
		}

		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			SaveFileDialog saveFileDialog1 = new SaveFileDialog();
			saveFileDialog1.Filter = "Text File (*.txt)|*.txt|All files (*.*)|*.*";
			// The chosen file need not exist, because Log.Save creates or overwrites it.
			saveFileDialog1.CheckFileExists = false;
			if (saveFileDialog1.ShowDialog() ?? false)
			{
				Log.Instance.Save(saveFileDialog1.FileName);
			}
		}

		private void btnHyperlink_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Any failure to open the link is ignored.
				Process.Start(ProductHomePageLink);
			}
			catch
			{
			}
		}

		void NotifyIcon_DblClick(object sender, System.Windows.Forms.MouseEventArgs args)
		{
			NotifyIcon_Show(sender, args);
		}

		void NotifyIcon_Show(object sender, EventArgs args)
		{
			Visibility = System.Windows.Visibility.Visible;
		}

		void NotifyIcon_Close(object sender, EventArgs args)
		{
			// Setting the flag before Close makes Application_Closing take the shutdown path
			// instead of hiding to the tray.
			ApplicationClosing = true;
			this.Close();
		}

		private void Application_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (NotifyIcon != null)
			{
				// The tray icon shows only while the window is hidden, so exactly one of the two
				// is visible at a time.
				NotifyIcon.Visible = !this.IsVisible;
			}
		}
	}
}
