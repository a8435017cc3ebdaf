using System.IO;
using System.Text;
using DraftRecognizer.Common;
using Xunit;

namespace DraftSearch.Tests
{
    public class StreamStringTests
    {
        [Fact]
        public void FramesAMessageAsTwoLengthBytesHighFirstThenUtf16()
        {
            var stream = new MemoryStream();
            var written = new StreamString(stream).SendCommand(new string('a', 150));

            var bytes = stream.ToArray();
            Assert.Equal(302, written);
            Assert.Equal(new byte[] { 0x01, 0x2C }, bytes[..2]);
            Assert.Equal(Encoding.Unicode.GetBytes(new string('a', 150)), bytes[2..]);

            stream.Position = 0;
            Assert.Equal(new string('a', 150), new StreamString(stream).ReadAnswer());
        }

        [Fact]
        public void CutsAPayloadPast65535BytesToThatMany()
        {
            var stream = new MemoryStream();
            var message = new string('b', 40000);

            var written = new StreamString(stream).SendCommand(message);

            Assert.Equal(80002, written);
            Assert.Equal(65537, stream.Length);
            Assert.Equal(new byte[] { 0xFF, 0xFF }, stream.ToArray()[..2]);
            stream.Position = 0;
            // 65535 bytes hold 32767 whole characters; the odd last byte decodes as a replacement.
            var read = new StreamString(stream).ReadAnswer();
            Assert.StartsWith(new string('b', 32767), read);
            Assert.Equal(32768, read.Length);
        }
    }
}
