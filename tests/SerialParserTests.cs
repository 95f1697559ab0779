using System;
using Xunit;

namespace SerialNET.Tests
{
    public class SerialParserTests
    {
        [Fact]
        public void ByteZeroTravelsAsChar256()
        {
            byte[] data = { 0, 65, 255 };
            string s = Port.ByteArrayToString(data);
            Assert.Equal("\u0100A\u00ff", s);
            Assert.Equal(data, Port.StringToByteArray(s));
        }

        [Fact]
        public void TriggersAreKeptAndDataBeforeStartIsDropped()
        {
            SerialParser p = new SerialParser();
            p.StartTrigger = "<";
            p.EndTrigger = ">";
            p.Write("junk<one>x<tw");
            Assert.Equal("<one>", p.Parse());
            // The incomplete "<tw" is held until the rest arrives.
            Assert.Null(p.Parse());
            p.Write("o>");
            Assert.Equal("<two>", p.Parse());
            p.StartTrigger = "$GP"; // split over two writes
            p.Write("noise$G");
            Assert.Null(p.Parse());
            p.Write("P1>");
            Assert.Equal("$GP1>", p.Parse());
        }

        [Fact]
        public void BufferSizeCutsTheData()
        {
            SerialParser p = new SerialParser();
            p.BufferSize = 3;
            p.Write("abcdefg");
            Assert.Equal("abc", p.Parse());
            Assert.Equal("def", p.Parse());
            Assert.Null(p.Parse());
            // BufferSize 0 turns size cutting off, so the leftover "g" comes back whole.
            p.BufferSize = 0;
            Assert.Equal("g", p.Parse());
            foreach (int size in new[] { -1, 1025 })
                Assert.Equal("BufferSize must be between 0 and 1024",
                    Assert.Throws<Exception>(() => p.BufferSize = size).Message);
        }
    }
}
