/*
 * Enforces a single running instance and starts the WPF application. Main asks ExistingProcess for
 * another process with the same process name and executable file name. If it finds one, it warns
 * the user, restores and foregrounds that process's main window, and returns without starting a
 * dispatcher. Otherwise Initialize points StartupUri at MainWindow.xaml and hooks the dispatcher's
 * unhandled-exception handler, and Run then starts the message loop.
 */
using System;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;

namespace DraneLia
{
    public class App : Application
    {
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, ShowWindowCommands nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Values mirror the Win32 ShowWindow command codes, so Maximize and ShowMaximized both map
        /// to 3.
        /// </summary>
        private enum ShowWindowCommands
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

        [STAThread]
        public static void Main()
        {
            var application = new App();

            Process existingProcess = application.ExistingProcess();
            if (existingProcess != null)
            {
                MessageBox.Show(
                    "Only one File Processor application instance is allowed." + Environment.NewLine + "Please close the current instance before opening a new one.",
                    "Warning",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                // The main window handle is usable only if the other instance has already created
                // its window.
                ShowWindow(existingProcess.MainWindowHandle, ShowWindowCommands.Normal);
                SetForegroundWindow(existingProcess.MainWindowHandle);
            }
            else
            {
                // Must come before Run, because StartupUri is read when Run starts.
                application.Initialize();
                application.Run();
            }
        }

        public Process ExistingProcess()
        {
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);
            // Matches by process name and executable file name, ignoring itself; a process whose
            // MainModule it may not inspect, such as another user's, is not counted.
            return processes.FirstOrDefault(process => { try { return process.Id != current.Id && System.IO.Path.GetFileName(process.MainModule.FileName) == System.IO.Path.GetFileName(current.MainModule.FileName); } catch { return false; } });
        }

        public void Initialize()
        {
            StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
            DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(App_DispatcherUnhandledException);
        }

        /// <summary>
        /// Appends each exception in the InnerException chain, outer first, with a newline after
        /// each; for example, an outer exception with one inner exception gives two blocks
        /// separated by one newline.
        /// </summary>
        public static string ExceptionToString(Exception e)
        {
            if (e == null)
                return null;

            StringBuilder sb = new StringBuilder();

            while(e != null)
            {
                sb.Append(e);
                sb.Append(Environment.NewLine);
                e = e.InnerException;
            }

            // The loop ran at least once, so a trailing newline is always present to strip here.
            int len = Environment.NewLine.Length;
            sb.Remove(sb.Length - len, len);
            return sb.ToString();
        }

        void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show(
                "Unhandled exception has occurred!" +
                Environment.NewLine + Environment.NewLine +
                "Press Crlt+C to copy the following debug information to the clipboard." +
                Environment.NewLine + Environment.NewLine +
                ExceptionToString(e.Exception),
                "Application Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Marking the exception handled stops WPF from tearing the process down itself, so the
            // shutdown below is an orderly one.
            e.Handled = true;
            App.Current.Shutdown();
        }
    }
}
