/*
 * Saves the audio file and sound card through Settings, then checks that a fresh Settings loads
 * them back and that loading a missing file gives empty strings. Dispose deletes the test folder
 * under the common application-data directory.
 */
using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraneLia.Tests
{
    public class SettingsTests : IDisposable
    {
        const string MainFolder = "Brabevex Systems";
        const string AppFolder = "DraneLia Tests/Preset Editor";

        public void Dispose()
        {
            Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), MainFolder, AppFolder), true);
        }

        [Fact]
        public void SoundCardAndAudioFileComeBackAfterSaveAndLoad()
        {
            Settings saved = new Settings(MainFolder, AppFolder);
            saved.SetApplicationParameters("/music/Été.wav", "Default sound device");
            saved.Save("settings.xml");

            Settings loaded = new Settings(MainFolder, AppFolder);
            loaded.Load("settings.xml");
            string file, soundCard;
            loaded.GetApplicationParameters(out file, out soundCard);

            Assert.Equal("/music/Été.wav", file);
            Assert.Equal("Default sound device", soundCard);
        }

        [Fact]
        public void UnreadableSettingsFileGivesEmptyDefaults()
        {
            Settings settings = new Settings(MainFolder, AppFolder);
            settings.SetApplicationParameters("/music/a.wav", "Card");
            // The missing file must clear the values set above, not leave them in place.
            settings.Load("missing.xml");
            string file, soundCard;
            settings.GetApplicationParameters(out file, out soundCard);

            Assert.Equal("", file);
            Assert.Equal("", soundCard);
        }
    }
}
