/*
 * Shows the program version and a license status. The constructor gets the status by running the
 * batch-processing executable with "-r" and reading what it prints. The enter-license button
 * starts a licensing executable from the assembly's own folder and closes the window once that
 * executable has started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace DraneLia
{
	public partial class About : Window
	{
		public string Version
		{
			get
			{
				Version version = Assembly.GetExecutingAssembly().GetName().Version;
				return String.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
			}
		}

		public LicenseStatus LicenseIsValid
		{
			get
			{
				return mLicenseStatus;
			}
		}
		private LicenseStatus mLicenseStatus = LicenseStatus.Unknown;

		public About()
		{
			// Check for valid license
			try
			{
				Process process = new Process();
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.CreateNoWindow = true;
				process.StartInfo.Arguments = "-r";
				process.StartInfo.FileName = Processor.BatchProcessExecutableFilePath;
				process.Start();
				// The output is read to the end before WaitForExit, so a child that fills the
				// redirected pipe cannot block while this side waits.
				string outputString = process.StandardOutput.ReadToEnd();
				process.WaitForExit();

				// The whole output must match exactly. Anything else, or any failure to start the
				// process, leaves the status Unknown.
				switch (outputString)
				{
					case "l0": mLicenseStatus = LicenseStatus.Invalid; break;
					case "l1": mLicenseStatus = LicenseStatus.Valid; break;
					default: mLicenseStatus = LicenseStatus.Unknown; break;
				}
			}
			catch
			{
			}

			InitializeComponent();
		}

		private void EnterLicense_Click(object sender, RoutedEventArgs e)
		{
			// Builds a windows path to the current executing assembly location
			string AssemblyLocation = Assembly.GetExecutingAssembly().CodeBase;
			UriBuilder uri = new UriBuilder(AssemblyLocation);
			// CodeBase is a file URI, and unescaping turns sequences such as %20 back into the
			// characters of the real folder path.
			string assemblyPath = Uri.UnescapeDataString(uri.Path);

			// Launch licensing app
			try
			{
				Process process = new Process();
				process.StartInfo.UseShellExecute = true;
				process.StartInfo.FileName = System.IO.Path.GetDirectoryName(assemblyPath) + @"\Register6f.exe";
				process.Start();

				this.Close();
			}
			catch
			{
				MessageBox.Show("Cannot start licensing application!");
			}
		}
	}
}
