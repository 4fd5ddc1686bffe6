using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.Space.Tests
{
    public class FmtTests
    {
        [Theory]
        [InlineData(0L, "0 bytes")]
        [InlineData(999L, "999 bytes")]
        [InlineData(1000L, "1.0 KB")]
        [InlineData(65536L, "65.5 KB")]
        [InlineData(999960L, "1.0 MB")]
        [InlineData(512110190592L, "512.1 GB")]
        [InlineData(2000398934016L, "2.0 TB")]
        public void BytesCountInDecimalUnits(long bytes, string shown)
        {
            Assert.Equal(shown, Fmt.Bytes(bytes));
        }

        [Fact]
        public void NumbersPercentsAndPlurals()
        {
            Assert.Equal("461,849", Fmt.N(461849, 0));
            Assert.Equal("2.50", Fmt.N(2.5, 2));
            Assert.Equal("91%", Fmt.Percent(0.91, 0));
            Assert.Equal("9.5%", Fmt.Percent(0.0949, 1));
            Assert.Equal("1 file", Fmt.Plural(1, "file", "files"));
            Assert.Equal("0 files", Fmt.Plural(0, "file", "files"));
            Assert.Equal("1,200 files", Fmt.Plural(1200, "file", "files"));
        }
    }
}
