/*
 * Builds XmlItem settings trees, clones and edits them, and round-trips them through XmlLoader in
 * a temporary folder for each test. The assertions expect path lookups to ignore case, a second
 * save of loaded data to match the first byte for byte, Load to release the file, and an unknown
 * option type to raise an error carrying its line.
 */
using System;
using System.IO;
using Xunit;

namespace DraneLia.Tests
{
    public class XmlSettingsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh folder, which
        /// Dispose removes along with everything in it.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("dranelia").FullName;

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void EditedCloneKeepsFindingCapitalisedTagsAndFtpEntries()
        {
            XmlItem instance = new XmlItem(true) { name = "Job" };
            instance.SetStringOption("tags/Artist", "Someone");
            XmlItem ftp = new XmlItem(true) { name = "Upload Site" };
            ftp.SetStringOption("host", "localhost");
            instance.SetItem("ftp/" + ftp.name, ftp);

            XmlItem copy = instance.Clone();
            copy.SetStringOption("tags/Artist", "Other");
            copy.DeleteItem("ftp/Upload Site");

            // Setting tags/Artist again on the copy must replace the entry, leaving one child
            // under tags.
            Assert.Single(copy.GetItem("tags").contents);
            // Deleted under its original capitals, the entry must also be gone when looked up in
            // lower case.
            Assert.Null(copy.GetItem("ftp/upload site"));
            XmlItem root = new XmlItem(true) { name = "root" };
            root.SetItem("options/instances/" + copy.name, copy);
            string file = Path.Combine(folder, "Job.xml");
            new XmlLoader().Save(root, file);
            Assert.Equal("Other", new XmlLoader().Load(file).GetString("options/instances/job/tags/artist"));
        }

        [Fact]
        public void NonAsciiValuesSurviveSaveLoadAndSaveAgain()
        {
            XmlItem root = new XmlItem(true) { name = "root" };
            root.SetStringOption("options/global/filename", "/music/Été.wav");
            string file = Path.Combine(folder, "settings.xml");
            new XmlLoader().Save(root, file);
            byte[] first = File.ReadAllBytes(file);

            XmlItem loaded = new XmlLoader().Load(file);
            new XmlLoader().Save(loaded, file);

            Assert.Equal("/music/Été.wav", loaded.GetString("options/global/filename"));
            Assert.Equal(first, File.ReadAllBytes(file));
        }

        [Fact]
        public void LoadReleasesTheFile()
        {
            string file = Path.Combine(folder, "settings.xml");
            File.WriteAllText(file, "<path name=\"options\">\n  <option name=\"a\" type=\"int\" value=\"1\"/>\n</path>\n");

            new XmlLoader().Load(file);

            // FileShare.None makes this open throw if Load still holds a handle on the file.
            using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        }

        [Fact]
        public void LoadRejectsAnUnknownOptionType()
        {
            string file = Path.Combine(folder, "settings.xml");
            File.WriteAllText(file, "<path name=\"options\">\n  <option name=\"a\" type=\"float\" value=\"1\"/>\n</path>\n");

            XmlLoaderException e = Assert.Throws<XmlLoaderException>(() => new XmlLoader().Load(file));
            // The error must carry the position of the option element, which sits on the written
            // file's second line.
            Assert.Equal(2, e.line);
        }
    }
}
