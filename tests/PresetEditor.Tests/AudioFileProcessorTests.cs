/*
 * Runs one preset through create, save, copy, rename and delete on AudioFileProcessor, checking
 * after each step that the stored values load back and that the preset list matches. The random
 * name keeps the test clear of other presets, and Dispose removes every name the test may have
 * made, whether or not the test reached them.
 */
using System;
using Xunit;

namespace DraneLia.Tests
{
    public class AudioFileProcessorTests : IDisposable
    {
        readonly AudioFileProcessor processor = new AudioFileProcessor();
        readonly string name = "Test " + Guid.NewGuid().ToString("N");

        public void Dispose()
        {
            processor.DeleteCalraraPreset(name);
            processor.DeleteCalraraPreset(name + " copy");
            processor.DeleteCalraraPreset(name + " renamed");
        }

        void AssertLoads(string presetName, double drive, bool gate, uint filter)
        {
            Preset preset;
            Assert.True(processor.LoadCalraraPreset(presetName, out preset));
            Assert.Equal(drive, preset.wbdrive);
            Assert.Equal(gate, preset.higate);
            Assert.Equal(filter, preset.outputfilter);
        }

        [Fact]
        public void PresetIsCreatedSavedCopiedRenamedAndDeleted()
        {
            Assert.True(processor.CreateCalraraPreset(name));
            // Creating a name that already exists must fail.
            Assert.False(processor.CreateCalraraPreset(name));
            // A new preset loads with zero drive, gate off and filter 0.
            AssertLoads(name, 0.0, false, 0);

            Preset preset = new Preset { wbdrive = -3.5, higate = true, outputfilter = 2 };
            Assert.True(processor.SaveCalraraPreset(name, ref preset));
            AssertLoads(name, -3.5, true, 2);

            Assert.True(processor.CopyCalraraPreset(name, name + " copy"));
            AssertLoads(name + " copy", -3.5, true, 2);
            // Renaming onto a name that already exists must fail and leave both presets in place.
            Assert.False(processor.RenameCalraraPreset(name, name + " copy"));
            Assert.True(processor.RenameCalraraPreset(name + " copy", name + " renamed"));
            AssertLoads(name + " renamed", -3.5, true, 2);
            Assert.Contains(name, processor.EnumCalraraPresets());
            Assert.Contains(name + " renamed", processor.EnumCalraraPresets());
            Assert.DoesNotContain(name + " copy", processor.EnumCalraraPresets());

            Assert.True(processor.DeleteCalraraPreset(name));
            Assert.DoesNotContain(name, processor.EnumCalraraPresets());
            Preset missing;
            Assert.False(processor.LoadCalraraPreset(name, out missing));
            // After a failed load, LastError must name the preset that was asked for.
            Assert.Contains(name, processor.LastError());
        }
    }
}
