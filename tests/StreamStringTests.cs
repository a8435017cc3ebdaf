/*
 * Checks the pipe message framing: a two-byte length, high byte first, then the text as UTF-16,
 * which ReadAnswer reads back.
 */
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
            // 150 characters are 300 UTF-16 bytes, or 0x012C, and the two length bytes make 302
            // written.
            Assert.Equal(302, written);
            Assert.Equal(new byte[] { 0x01, 0x2C }, bytes[..2]);
            Assert.Equal(Encoding.Unicode.GetBytes(new string('a', 150)), bytes[2..]);

            stream.Position = 0;
            Assert.Equal(new string('a', 150), new StreamString(stream).ReadAnswer());
        }

        [Fact]
        public void CutsAPayloadPast65535BytesToWholeCharacters()
        {
            var stream = new MemoryStream();
            var message = new string('b', 40000);

            var written = new StreamString(stream).SendCommand(message);

            // 40000 characters are 80000 bytes, more than two bytes can count. The text is cut to
            // 32767 whole characters, 65534 bytes or 0xFFFE, so 65536 bytes are written with the
            // header.
            Assert.Equal(65536, written);
            Assert.Equal(65536, stream.Length);
            Assert.Equal(new byte[] { 0xFF, 0xFE }, stream.ToArray()[..2]);
            stream.Position = 0;
            Assert.Equal(new string('b', 32767), new StreamString(stream).ReadAnswer());
        }
    }
}
