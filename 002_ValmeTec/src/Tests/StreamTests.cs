/*
 * Checks StreamReadHelper.ReadUntilSeparator, which reads a stream in fixed-size chunks and
 * returns, through two out arrays, the bytes before a separator and the bytes after it. The second
 * array holds only the rest of the chunk in which the separator ends, not the rest of the stream.
 * It stays null when the separator never appears.
 */
using System.IO;
using System.Text;
using NUnit.Framework;
using ValmeTec.Utils;

namespace ValmeTec.Tests
{
    [TestFixture]
    public class StreamTests
    {
        [Test]
        public void Test_ReadStreamSeperatorInSameBuffer()
        {
            // The 66 bytes before the separator put it at offsets 66 to 75, all inside the fifth
            // 16-byte chunk (64 to 79). That leaves offsets 76 to 79, "sdof", after it.
            var bytes = Encoding.ASCII.GetBytes("glaokefKOWEfpkwefplSDFPlspakgopgodkfgpdofgkopagwkogawpfgossgsafkmm!!!EOS!!!\n" +
                "sdofksdfuhighbdjsdv");

            var buffer = 16;
            var separator = "!!!EOS!!!\n";

            var expectedMetaDataStr = "glaokefKOWEfpkwefplSDFPlspakgopgodkfgpdofgkopagwkogawpfgossgsafkmm";
            var expectedMetaData = Encoding.ASCII.GetBytes(expectedMetaDataStr);
            
            var expectedSdpStr = "sdof";
            var expectedSdp = Encoding.ASCII.GetBytes(expectedSdpStr);

            byte[] resultMetaData;
            byte[] resultSdp;
            StreamReadHelper.ReadUntilSeparator(new MemoryStream(bytes), separator, buffer, null, out resultMetaData, out resultSdp);

            Assert.AreEqual(expectedMetaDataStr, Encoding.ASCII.GetString(resultMetaData));
            Assert.AreEqual(expectedSdpStr, Encoding.ASCII.GetString(resultSdp));
        }

        [Test]
        public void Test_ReadPastEndOfSteam()
        {
            var s = Encoding.ASCII.GetBytes("a");
            var inputStream = new MemoryStream(s);
            byte[] resultMetaData;
            byte[] resultSdp;
            // The separator "!" never appears, so the single byte goes to the first array and the
            // second stays null.
            StreamReadHelper.ReadUntilSeparator(inputStream, "!", 16, null, out resultMetaData, out resultSdp);

            Assert.AreEqual("a", Encoding.UTF8.GetString(resultMetaData));
            Assert.AreEqual(null, resultSdp);
        }

        [Test]
        public void Test_ReadLeftoversHoldingTheSeperator()
        {
            var separator = "!!!EOS!!!\n";
            var leftovers = Encoding.ASCII.GetBytes("abc!!!EOS!!!\nde");
            byte[] metaData; byte[] sdp;

            StreamReadHelper.ReadUntilSeparator(new MemoryStream(Encoding.ASCII.GetBytes("fg")), separator, 16, leftovers, out metaData, out sdp);
            Assert.AreEqual("abc", Encoding.ASCII.GetString(metaData));
            Assert.AreEqual("defg", Encoding.ASCII.GetString(sdp));

            // At the end of the stream too.
            StreamReadHelper.ReadUntilSeparator(new MemoryStream(), separator, 16, leftovers, out metaData, out sdp);
            Assert.AreEqual("abc", Encoding.ASCII.GetString(metaData));
            Assert.AreEqual("de", Encoding.ASCII.GetString(sdp));
        }

        [Test]
        public void Test_ReadStreamSeperatorInDifferentBuffers()
        {
            var expectedMetaDataStr = "glaokefKOWEfpkwefplSDFPlspakgopgodkfgpdofgkopagwkogawpfgoss";
            var expectedSdpStr = "sdofksdfuhi";

            // A 59-byte prefix puts the separator at offsets 59 to 68, across the chunk boundary
            // at 64. The chunk from 64 to 79 then leaves 11 bytes after it, "sdofksdfuhi".
            var bytes = Encoding.ASCII.GetBytes("glaokefKOWEfpkwefplSDFPlspakgopgodkfgpdofgkopagwkogawpfgoss!!!EOS!!!\n" +
                "sdofksdfuhighbdjsdv");

            var buffer = 16;
            var separator = "!!!EOS!!!\n";

            var memoryStream = new MemoryStream(bytes);
            byte[] metaData; byte[] sdp;
            StreamReadHelper.ReadUntilSeparator(memoryStream, separator, buffer, null, out metaData, out sdp);

            Assert.AreEqual(expectedMetaDataStr, Encoding.ASCII.GetString(metaData));
            Assert.AreEqual(expectedSdpStr, Encoding.ASCII.GetString(sdp));
        }
    }
}
