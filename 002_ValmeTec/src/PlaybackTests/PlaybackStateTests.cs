/*
 * Checks PlaybackStateCalculator.ResolvePlaybackState, which takes a seek position, a media
 * length, a volume, a reported state and an optional status label, and returns a PlaybackState.
 * The cases show three rules. A label of "PAUSED" overrides a reported Playing state. A volume of
 * zero turns Playing into Paused. Otherwise the reported state passes through, even though the
 * 21-minute seek lies past the 32-second length.
 */
using System;
using NUnit.Framework;
using PCC = Calculation.PlaybackStateCalculator;
using ValmeTec.Types;

namespace ValmeTec.PlaybackTests
{
    [TestFixture]
    class PlaybackStateTests
    {
        [Test]
        public void Test_SessionPlaying_PlaybackPlaying()
        {
            var playbackSeek = TimeSpan.FromMinutes(21);
            var playbackLength = TimeSpan.FromSeconds(32);
            var volume = 1.0f;
            var playbackState = PlaybackState.Playing;

            var state = PCC.ResolvePlaybackState(playbackSeek, playbackLength, volume, playbackState, null);
            Assert.AreEqual(PlaybackState.Playing, state);
        }

        [Test]
        public void KeepsPausedStateAtStart()
        {
            // The seek is zero and Paused is reported, so the result must stay Paused rather than
            // be read as playback starting.
            var playbackSeek = TimeSpan.FromSeconds(0);
            var playbackLength = TimeSpan.FromSeconds(32);
            var volume = 1.0f;
            var playbackState = PlaybackState.Paused;

            var state = PCC.ResolvePlaybackState(playbackSeek, playbackLength, volume, playbackState, null);
            Assert.AreEqual(PlaybackState.Paused, state);
        }

        [Test]
        public void ResolvesPausedFromLabel()
        {
            var playbackSeek = TimeSpan.FromMinutes(21);
            var playbackLength = TimeSpan.FromSeconds(32);
            var volume = 1.0f;
            var playbackState = PlaybackState.Playing;

            var state = PCC.ResolvePlaybackState(playbackSeek, playbackLength, volume, playbackState, "PAUSED");
            Assert.AreEqual(PlaybackState.Paused, state);
        }

        [Test]
        public void ResolvesPlayingWhenNotPaused()
        {
            var playbackSeek = TimeSpan.FromMinutes(21);
            var playbackLength = TimeSpan.FromSeconds(32);
            var volume = 1.0f;
            var playbackState = PlaybackState.Playing;

            var state = PCC.ResolvePlaybackState(playbackSeek, playbackLength, volume, playbackState, null);
            Assert.AreEqual(PlaybackState.Playing, state);
        }

        /// <summary>
        /// These inputs match the first test except for volume 0.0, so the volume alone is what
        /// flips the result from Playing to Paused.
        /// </summary>
        [Test]
        public void ResolvesPausedAfterLoop()
        {
            var playbackSeek = TimeSpan.FromMinutes(21);
            var playbackLength = TimeSpan.FromSeconds(32);
            var volume = 0.0f;
            var playbackState = PlaybackState.Playing;

            var state = PCC.ResolvePlaybackState(playbackSeek, playbackLength, volume, playbackState, null);
            Assert.AreEqual(PlaybackState.Paused, state);
        }
    }
}
