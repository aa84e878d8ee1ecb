/*
 * Tests the Log singleton: file output switched on through Settings.SetFileLogging, and Save. Each
 * test runs in a fresh temporary folder that Dispose deletes. Log.Instance lives on between tests,
 * so Dispose closes its file first, and parallelisation is turned off.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraneLia.Tests
{
    public class LogTests : IDisposable
    {
        readonly string folder = Directory.CreateTempSubdirectory("dranelia").FullName;

        public void Dispose()
        {
            Log.Instance.CloseFile();
            Directory.Delete(folder, true);
        }

        // Settings' constructor takes a WPF Window, so the options are given to an uninitialised one.
        static Settings SettingsWith(XmlItem cfg)
        {
            Settings settings = (Settings)RuntimeHelpers.GetUninitializedObject(typeof(Settings));
            settings.Configuration = cfg;
            return settings;
        }

        [Fact]
        public void FileLoggingWritesEntriesToTheDatedFileInTheChosenFolder()
        {
            XmlItem cfg = new XmlItem(true) { name = "root" };
            cfg.SetIntOption("options/log/logenable", 1);
            cfg.SetStringOption("options/log/logfolder", folder);
            cfg.SetStringOption("options/log/logprefix", "folderbot_");
            cfg.SetStringOption("options/log/logextension", "");

            SettingsWith(cfg).SetFileLogging();
            Log.Warning("Watch folder {0} is empty", "/in");
            Log.Instance.CloseFile();

            // The file is named with the prefix plus today's date as yyyyMMdd, and an empty
            // extension setting still yields '.log'.
            string text = File.ReadAllText(Path.Combine(folder, string.Format("folderbot_{0:yyyyMMdd}.log", DateTime.Now)));
            // Turning file logging on first writes an Info entry naming the file, ahead of later
            // entries.
            Assert.Contains("[Info] Using log file", text);
            Assert.Contains("[Warning] Watch folder /in is empty", text);
        }

        [Fact]
        public void FileLoggingStaysOffForAMissingFolder()
        {
            XmlItem cfg = new XmlItem(true) { name = "root" };
            cfg.SetIntOption("options/log/logenable", 1);
            cfg.SetStringOption("options/log/logfolder", Path.Combine(folder, "missing"));

            SettingsWith(cfg).SetFileLogging();
            Log.Info("Not written");

            // A log folder that does not exist is not created, and nothing is written into the
            // test folder.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void SaveWritesEveryEntry()
        {
            // Save writes the entries in order with the level in brackets, so the two just logged
            // are its last two lines. Entries from earlier tests may come before them.
            Log.Error("Batch processor {0} has quit unexpectedly", "Job");
            Log.Debug("Saved {0}", "log");
            string file = Path.Combine(folder, "saved.txt");

            Log.Instance.Save(file);

            string[] lines = File.ReadAllLines(file);
            Assert.EndsWith("[Error] Batch processor Job has quit unexpectedly", lines[lines.Length - 2]);
            Assert.EndsWith("[Debug] Saved log", lines[lines.Length - 1]);
        }
    }
}
