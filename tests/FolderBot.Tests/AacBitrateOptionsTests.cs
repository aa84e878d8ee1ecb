/*
 * Tests AacBitrateOptions. For each object type index and channel count, the given minimum and
 * maximum are the inclusive bounds that IsValid accepts, and GetRangeText prints them as 'min -
 * max'. Static lookups turn indexes into names, with '?' for an index without a name. An unknown
 * format name gives index 0.
 */
using Xunit;

namespace DraneLia.Tests
{
    public class AacBitrateOptionsTests
    {
        [Theory]
        [InlineData(0u, 1u, 24u, 160u)]
        [InlineData(0u, 2u, 32u, 320u)]
        [InlineData(2u, 1u, 14u, 56u)]
        [InlineData(2u, 2u, 24u, 96u)]
        [InlineData(5u, 1u, 14u, 56u)]
        [InlineData(5u, 2u, 14u, 56u)]
        public void RangeFollowsObjectTypeAndChannels(uint objectType, uint channels, uint min, uint max)
        {
            AacBitrateOptions options = new AacBitrateOptions();
            options.SetByIndex(objectType, channels);

            // min - 1 stays meaningful because every row has a minimum above 0; a 0 would wrap
            // round to uint.MaxValue.
            Assert.False(options.IsValid(min - 1));
            Assert.True(options.IsValid(min));
            Assert.True(options.IsValid(max));
            Assert.False(options.IsValid(max + 1));
            Assert.Equal(string.Format("{0} - {1}", min, max), options.GetRangeText());
        }

        [Fact]
        public void NamesMapToIndexesAndUnknownOnesToDefaults()
        {
            Assert.Equal("HE-AAC v2", AacBitrateOptions.GetFormatByIndex(5));
            Assert.Equal("?", AacBitrateOptions.GetFormatByIndex(8));
            Assert.Equal(5, AacBitrateOptions.FormatStringToIndex("he-aac v2"));
            Assert.Equal(0, AacBitrateOptions.FormatStringToIndex("Opus"));
            Assert.Equal(3, AacBitrateOptions.TransportStringToIndex("adts"));
            Assert.Equal(2, AacBitrateOptions.TransportStringToIndex("LATM"));
            Assert.Equal("?", AacBitrateOptions.GetTransportByIndex(1));
            AacBitrateOptions ltp = new AacBitrateOptions();
            ltp.SetByIndex(1, 2);
            // Object type 1 has no range and prints as '0 - 0'.
            Assert.Equal("0 - 0", ltp.GetRangeText());
        }
    }
}
