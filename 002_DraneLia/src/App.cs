/*
 * Starts the WPF application as a single instance. Main first looks for another running process
 * built from the same executable. If it finds one, it shows a warning, restores and raises that
 * process's main window, and returns without starting. Otherwise Initialize sets the startup
 * window and hooks the dispatcher's unhandled-exception event, and Run starts the message loop. An
 * exception left unhandled on the UI thread is shown with its whole inner-exception chain, and
 * then the application shuts down.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Threading;


using System.Runtime.InteropServices;
using System.Diagnostics;

using System.Text;
using System.IO;

namespace DraneLia
{
    public class App : System.Windows.Application
    {
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, ShowWindowCommands nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Values passed to ShowWindow as nCmdShow; Maximize and ShowMaximized share the value 3.
        /// </summary>
        private enum ShowWindowCommands : int
        {
            Hide = 0,
            Normal = 1,
            ShowMinimized = 2,
            Maximize = 3,
            ShowMaximized = 3,
            ShowNoActivate = 4,
            Show = 5,
            Minimize = 6,
            ShowMinNoActive = 7,
            ShowNA = 8,
            Restore = 9,
            ShowDefault = 10,
            ForceMinimize = 11
        }

        /// <summary>
        /// WPF requires the thread that creates windows to be a single-threaded apartment.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            App application = new App();

            Process existing = application.ExistingProcess();

            if (existing != null)
            {
                MessageBox.Show(string.Format("Only one Folder Bot application instance is allowed.{0}Please close the current instance before opening a new one.", Environment.NewLine), "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);

                // Normal (1) restores the other window if it was minimized, so SetForegroundWindow
                // then raises a visible window.
                ShowWindow(existing.MainWindowHandle, ShowWindowCommands.Normal);
                SetForegroundWindow(existing.MainWindowHandle);
                
                return;
            }

            // Initialize must run before Run, so StartupUri is set when Run opens the first
            // window.
            application.Initialize();
            application.Run();
        }


        public Process ExistingProcess()
        {
            Process current = Process.GetCurrentProcess();
            // Processes are matched on name first, then on the executable's file name; a process
            // whose MainModule this one cannot inspect, such as another user's, is skipped.
            Process[] processes = Process.GetProcessesByName(current.ProcessName);

            foreach (Process process in processes)
            {
                try
                {
                    // GetProcessesByName also returns this process, so the Id test keeps it from
                    // matching itself.
                    if (
                            (process.Id != current.Id) &&                       // Different ID
                            Path.GetFileName(process.MainModule.FileName) == 
                                Path.GetFileName(current.MainModule.FileName)   // Same file name
                    )
                    {
                        return process;
                    }
                }
                catch { }
            }

            return null;
        }

        public void Initialize()
        {
            this.StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
            this.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
        }



        #region Debug Exception Handling

        /// <summary>
        /// Joins the ToString of the exception and of each InnerException in turn, one per line;
        /// for example, an exception wrapping one inner exception gives two blocks separated by a
        /// single newline. Returns null for null.
        /// </summary>
        public static string ExceptionToString(Exception e)
        {
            if (e == null)
                return null;

            System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();
            while (e != null)
            {
                strBuilder.Append(e).Append(Environment.NewLine);
                e = e.InnerException;
            }

            int rn = Environment.NewLine.Length;
            // Drops the newline appended after the last exception; the loop ran at least once, so
            // there is always one to remove.
            strBuilder.Remove(strBuilder.Length - rn, rn);
            return strBuilder.ToString();
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("Unhandled exception has occurred!"
                + Environment.NewLine + Environment.NewLine
                + "Press Crlt+C to copy the following debug information to the clipboard."
                + Environment.NewLine + Environment.NewLine
                + ExceptionToString(e.Exception), "Application Error",
                MessageBoxButton.OK, MessageBoxImage.Error);

            // Marking the exception handled stops WPF's default crash; Shutdown then closes the
            // application after the message box is dismissed.
            e.Handled = true;
            App.Current.Shutdown();
        }
        #endregion
    }
}
