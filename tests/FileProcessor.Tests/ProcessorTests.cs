/*
 * Tests Processor and ProcessorFile. Setting FilesCount raises a change for FilesTitle alone and
 * formats it as '3 files'. OutputPresetTitle builds an AAC summary from the aac_ options even when
 * the encoder is stored in capitals. The remaining tests pin down ProcessorFile equality, which
 * decides list removal and set lookup.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xunit;

namespace DraneLia.Tests
{
    public class ProcessorTests
    {
        [Fact]
        public void FilesCountRaisesTheFilesTitleTheRowShows()
        {
            Processor processor = new Processor(new XmlItem(true) { name = "Voice" });
            List<string> raised = new List<string>();
            processor.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            processor.FilesCount = 3;

            // FilesCount itself raises nothing; only the title that the row shows does.
            Assert.Equal(new[] { "FilesTitle" }, raised);
            Assert.Equal("3 files", processor.FilesTitle);
        }

        [Fact]
        public void AacSummaryReadsTheObjectTypeEncoderOptionsWrites()
        {
            XmlItem cfg = new XmlItem(true) { name = "Aac" };
            cfg.SetStringOption("encoder", "AAC");
            cfg.SetIntOption("aac_objecttype", 2);
            cfg.SetIntOption("aac_bitratekbps", 48);
            cfg.SetIntOption("aac_channels", 1);
            cfg.SetIntOption("aac_transport", 3);

            Assert.Equal("HE-AAC: 48 kbps, mono, ADTS", new Processor(cfg).OutputPresetTitle);
        }

        [Fact]
        public void DoneFileIsRemovedItselfAndDoesNotBlockTheSamePath()
        {
            Processor processor = new Processor(new XmlItem(true) { name = "Voice" });
            ProcessorFile first = new ProcessorFile("/in/a.wav", processor) { Status = ProcessorFileStatus.Done };
            ProcessorFile second = new ProcessorFile("/in/a.wav", processor) { Status = ProcessorFileStatus.Done };
            ObservableCollection<ProcessorFile> files = new ObservableCollection<ProcessorFile> { first, second };

            // A file that is Done does not equal a new file with the same path, so IndexOf finds
            // neither of the two. Remove still takes the second one and leaves the first.
            Assert.Equal(-1, files.IndexOf(new ProcessorFile("/in/a.wav", processor)));
            Assert.True(files.Remove(second));
            Assert.Same(first, Assert.Single(files));

            // Changing Status after a file is in a HashSet must not change its hash code, or the
            // set would no longer find it.
            ProcessorFile running = new ProcessorFile("/in/b.wav", processor);
            HashSet<ProcessorFile> lookup = new HashSet<ProcessorFile> { running };
            running.Status = ProcessorFileStatus.Done;
            Assert.True(lookup.Contains(running));
        }

        [Fact]
        public void WaitingFileMatchesTheSamePathAndPresetOnly()
        {
            Processor voice = new Processor(new XmlItem(true) { name = "Voice" });
            Processor music = new Processor(new XmlItem(true) { name = "Music" });
            ProcessorFile waiting = new ProcessorFile("/in/a.wav", voice);

            // A waiting file equals another only when both the path and the Processor are the
            // same.
            Assert.True(waiting.Equals(new ProcessorFile("/in/a.wav", voice)));
            Assert.False(waiting.Equals(new ProcessorFile("/in/a.wav", music)));
            Assert.False(waiting.Equals(new ProcessorFile("/in/b.wav", voice)));
        }
    }
}
