/*
 * Shows the About window, which reports the assembly version and the license state that the batch
 * processing executable prints. The license query runs synchronously in the constructor, before
 * the window is built. The Enter License button starts a registration program from this assembly's
 * folder and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Reflection;
using System.Diagnostics;
using System.IO;

namespace DraneLia
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public string Version { get { return 
            string.Format("{0}.{1}.{2}", Assembly.GetExecutingAssembly().GetName().Version.Major, Assembly.GetExecutingAssembly().GetName().Version.Minor,
                Assembly.GetExecutingAssembly().GetName().Version.Build); } }

        public LicenseStatus LicenseIsValid { get { return mLicenseStatus; } }
        private LicenseStatus mLicenseStatus = LicenseStatus.Unknown;

        public About()
        {
            // Any failure to start or read the process leaves the status Unknown.
            try
            {
                // Run DSP app to detect license status
                Process dspApp = new Process();
                dspApp.StartInfo.UseShellExecute = false;
                dspApp.StartInfo.RedirectStandardOutput = true;
                dspApp.StartInfo.CreateNoWindow = true;
                dspApp.StartInfo.Arguments = "-r";
                dspApp.StartInfo.FileName = MainWindow.BatchProcessExecutableFilePath;
                dspApp.Start();
                // The output is read in full before waiting, so the child cannot stall on a full
                // output pipe.
                string response = dspApp.StandardOutput.ReadToEnd();
                dspApp.WaitForExit();
                // The match is exact: "l1" followed by a line break falls to Unknown.
                switch (response)  // Check license status
                {
                    case "l0": mLicenseStatus = LicenseStatus.Invalid; break;
                    case "l1": mLicenseStatus = LicenseStatus.Valid; break;
                    default: mLicenseStatus = LicenseStatus.Unknown; break;
                }
            }
            catch {}

            InitializeComponent();
        }

        private void EnterLicense_Click(object sender, RoutedEventArgs e)
        {
            string codeBase = Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            // The code base is a URI; unescaping turns sequences such as %20 back into path
            // characters.
            string path = Uri.UnescapeDataString(uri.Path);
            
            try
            {
                Process myProcess = new Process();
                myProcess.StartInfo.UseShellExecute = true;
                myProcess.StartInfo.FileName = Path.GetDirectoryName(path) + "\\Register6f.exe";
                myProcess.Start();
                // The window closes only when the launch succeeded; otherwise the message shows
                // and the window stays open.
                this.Close();
            }
            catch
            {
                MessageBox.Show("Cannot start licensing application!");
            }
        }
    }
}
