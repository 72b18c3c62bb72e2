/*
 * Declares the on-screen player as a supported playback device type. A getter passed once to the
 * static Initialize is shared by all instances. That getter is separate from the parameterless
 * Initialize that the device-support interface calls.
 */
using System;
using Vlc.DotNet.Wpf;
using ValmeTec.Chunking;
using ValmeTec.Common;
using ValmeTec.Types;

namespace ValmeTec.Devices {
    public class OnScreenDeviceSupport : IDeviceSupport {

        /// <summary>
        /// Shared by every instance and null until the static Initialize runs.
        /// </summary>
        private static Func<VlcControl> mediaViewGetter;

        public static void Initialize(Func<VlcControl> mediaViewGetter) {
            OnScreenDeviceSupport.mediaViewGetter = mediaViewGetter;
        }

        #region IDeviceSupport Implementation

        public void Initialize() { }

        public void Shutdown() { }

        public PlaybackDeviceType SupportedDeviceType { get { return PlaybackDeviceType.OnScreen; } }

        public IDeviceDetector[] CreateDeviceDetectors() { return null; }

        public IPlaybackController CreatePlaybackController(ChunkManager videoChunkManager, ChunkManager subtitleChunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState) { return null; }

        #endregion

    }
}
