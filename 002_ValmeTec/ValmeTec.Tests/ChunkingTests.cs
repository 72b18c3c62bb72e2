/*
 * Checks the HLS output the program serves. A VideoSegmentBlade cuts numbered chunks of a media
 * file through ffmpeg, and each chunk is verified as MPEG-TS packets. HlsPlaylistBuilder lists one
 * segment per chunk for a given duration and segment length. The same arguments ("ultrafast", 5,
 * 720) go to the blade factory and to the playlist builder, so the playlist's segment URLs and
 * durations line up with the chunks the blade cuts. The tests also cover chunks past the end,
 * unreadable files, and the master playlist's single 720 entry.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using HlsStreaming;
using NUnit.Framework;
using ValmeTec.Chunking;
using ValmeTec.Types;

namespace ValmeTec.Tests
{
    /// <summary>
    /// ChunkManager.GetChunk records to StatisticsCollector, whose StatisticsWindow field Mono
    /// can't load; these tests go through the factory and blade the program registers as Mp4_5_720.
    /// </summary>
    [TestFixture]
    public class ChunkingTests
    {
        [Test]
        public void CutsChunkZeroAsMpegTsAndListsEverySegment()
        {
            // TestMedia.Make(12) gives the path of a media file that the later Duration check
            // shows is 12 seconds long.
            var item = new MediaItem(new Uri(TestMedia.Make(12)));
            using (var blade = (VideoSegmentBlade)new VideoSegmentBladeFactory("ultrafast", 5, 720).CreateNewBlade())
            {
                byte[] chunk = blade.GetChunkData(item.FileUri.LocalPath, 0);
                // MPEG-TS data is a run of 188-byte packets, so a valid chunk has a length that is
                // a multiple of 188 and more than ten packets here.
                Assert.That(chunk.Length, Is.GreaterThan(188 * 10));
                Assert.That(chunk.Length % 188, Is.EqualTo(0));
                // Every packet must begin with the MPEG-TS sync byte 0x47.
                Assert.That(Enumerable.Range(0, chunk.Length / 188).All(packet => chunk[packet * 188] == 0x47));

                // The next chunk comes from the same ffmpeg run.
                Assert.That(blade.GetChunkData(item.FileUri.LocalPath, 1)[0], Is.EqualTo(0x47));
            }

            Assert.That(item.Duration, Is.EqualTo(TimeSpan.FromSeconds(12)));
            string playlist = HlsPlaylistBuilder.BuildPlaylist(item.Duration.TotalSeconds, 5, 720);
            // Each match captures an #EXTINF whole-second duration and the segment URL on the line
            // that follows it.
            var segments = Regex.Matches(playlist, "#EXTINF:(\\d+),\n(\\S+)").Cast<Match>().ToList();
            Assert.That(segments.Select(m => m.Groups[2].Value), Is.EqualTo(new[] { "/720/0.ts", "/720/1.ts", "/720/2.ts" }));
            // Twelve seconds in 5-second segments gives 5 + 5 + 2, so the last segment holds only
            // the remaining 2 seconds.
            Assert.That(segments.Select(m => m.Groups[1].Value), Is.EqualTo(new[] { "5", "5", "2" }));
            // The closing #EXT-X-ENDLIST tag marks a complete playlist to which no segments will
            // be added.
            Assert.That(playlist, Does.EndWith("#EXT-X-ENDLIST"));
        }

        [Test]
        public void ChunkPastTheEndOrUnreadableFileGivesNoData()
        {
            using (var blade = new VideoSegmentBladeFactory("ultrafast", 5, 720).CreateNewBlade())
            {
                // A 12-second file has chunks 0 to 2 at 5 seconds each, so chunk 10 lies past the
                // end and yields an empty array rather than an exception.
                Assert.That(blade.GetChunkData(TestMedia.Make(12), 10), Is.Empty);
                Assert.That(blade.GetChunkData("/nonexistent/missing.mp4", 0), Is.Empty);
            }
            // A file that cannot be read reports TimeSpan.MaxValue as its duration rather than
            // throwing.
            Assert.That(new MediaItem(new Uri("file:///nonexistent/missing.mp4")).Duration, Is.EqualTo(TimeSpan.MaxValue));
            // A blade that never cut a chunk has no ffmpeg run to end.
            Assert.DoesNotThrow(() => new VideoSegmentBladeFactory("ultrafast", 5, 720).CreateNewBlade().Dispose());
        }

        [Test]
        public void MasterPlaylistPointsAtThe720Playlist()
        {
            string master = HlsPlaylistBuilder.GetMasterPlaylist();
            // The master playlist names /720.m3u8, the same path the Apple TV and Chromecast tests
            // expect the devices to load.
            StringAssert.Contains("BANDWIDTH=6520800,RESOLUTION=1280x720\n/720.m3u8\n", master);
        }
    }
}
