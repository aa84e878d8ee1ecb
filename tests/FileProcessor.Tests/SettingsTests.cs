/*
 * Tests Settings against a real folder under common application data, which Dispose deletes after
 * each test. Test parallelisation is turned off for the assembly because both tests use that one
 * folder. One test reads a hand-written settings file; the other saves instances and loads them
 * back.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraneLia.Tests
{
    public class SettingsTests : IDisposable
    {
        const string MainFolder = "Brabevex Systems";
        const string AppFolder = "DraneLia Tests/File Processor";
        readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), MainFolder, AppFolder);

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void LoadReadsTheSettingsFileWrittenBefore()
        {
            Directory.CreateDirectory(folder);
            // Options sit in nested path elements with typed option elements;
            // options/files/autostart set to 1 must read back as true.
            File.WriteAllText(Path.Combine(folder, "settings.xml"),
                "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<path name=\"options\">\n  <path name=\"files\">\n    <option name=\"autostart\" type=\"int\" value=\"1\"/>\n  </path>\n</path>\n");

            Settings settings = new Settings(MainFolder, AppFolder);
            settings.Load("settings.xml");

            Assert.True(settings.GetFilesAutostartOption());
        }

        [Fact]
        public void SavedInstancesLoadBackAndStaleFilesAreRemoved()
        {
            Settings settings = new Settings(MainFolder, AppFolder);
            settings.Load("settings.xml");
            // A file in the instances folder that matches no saved instance must be gone after
            // SaveInstances.
            string stale = Path.Combine(settings.InstancesFileFolder(), "Removed.xml");
            File.WriteAllText(stale, "");
            XmlItem voice = settings.CreateDefaultInstance();
            voice.name = "Voice";
            voice.SetStringOption("omniapreset", "Warm");

            Assert.True(settings.SaveInstances(new ObservableCollection<Processor> { new Processor(voice) }));
            Processor loaded = settings.LoadInstances().Single();

            Assert.Equal("Voice", loaded.Title);
            Assert.Equal("Warm", loaded.CalraraPresetTitle);
            // A default instance is summarised as 128 kbps, 44100 Hz, stereo, the same MP3
            // defaults the instance dialog shows.
            Assert.Equal("128 kbps, 44100 Hz, stereo", loaded.OutputPresetTitle);
            Assert.False(File.Exists(stale));
        }
    }
}
