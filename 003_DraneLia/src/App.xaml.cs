/*
 * Reports any exception left unhandled on the UI dispatcher in a message box, using a shorter text
 * when the inner cause is a missing DLL, then shuts the application down.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media.Animation;

namespace DraneLia
{
    public partial class App
    {
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (e.Exception.InnerException != null && e.Exception.InnerException.GetType() == typeof(DllNotFoundException))
                MessageBox.Show("One or more of application files are missing. " + e.Exception.InnerException.Message, "Application Startup Error");
            else
                MessageBox.Show(e.Exception.ToString(), "Application Startup Error");

            // Marked handled so WPF does not also end the process with its default crash.
            e.Handled = true;
            Application.Current.Shutdown();
        }
    }
}
