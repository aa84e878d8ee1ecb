/*
 * Shows an About window with the executing assembly's version and a license status that is worked
 * out once, when the window is built, from the given processor. Its button starts a registration
 * program that sits in the assembly's folder, then closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace DraneLia
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public string Version
        {
            get 
            {
                Version assVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("{0}.{1}.{2}", assVersion.Major, assVersion.Minor, assVersion.Build); 
            }
        }

        public LicenseStatus LicenseIsValid
        {
            get { return this.mLicenseStatus; }
        }
        /// <summary>
        /// Stays Unknown when IsLicenseValid throws, since the catch below leaves it untouched.
        /// </summary>
        private LicenseStatus mLicenseStatus = LicenseStatus.Unknown;

        public About(AudioFileProcessor processor)
        {
            try
            {
                if (processor.IsLicenseValid())
                {
                    this.mLicenseStatus = LicenseStatus.Valid;
                }
                else
                {
                    this.mLicenseStatus = LicenseStatus.Invalid;
                }
            }
            catch
            {
                // cannot verify license
            }

            this.InitializeComponent();
        }

        private void EnterLicense_Click(object sender, RoutedEventArgs e)
        {
            string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            // Turns the CodeBase URI into a local path, unescaping sequences such as %20 back into
            // spaces.
            string assemblyFilename = Uri.UnescapeDataString(uri.Path);
            
            MessageBox.Show("When the license information has been entered please restart the application.");
            try
            {
                System.Diagnostics.Process newProcess = new System.Diagnostics.Process();
                newProcess.StartInfo.UseShellExecute = true;
                newProcess.StartInfo.FileName = System.IO.Path.GetDirectoryName(assemblyFilename) + "\\Register6f.exe";
                newProcess.Start();
                // Reached only if Start succeeds; otherwise the window stays open and shows the
                // error below.
                this.Close();
            }
            catch
            {
                MessageBox.Show("Cannot start licensing application!");
            }
        }
    }
}
