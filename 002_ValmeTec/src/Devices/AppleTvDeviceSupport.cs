/*
 * Reports Apple TV as a supported playback device type. Its Initialize and Shutdown hooks do no
 * work, so they can be called in any order or repeatedly.
 */
using ValmeTec.Chunking;
using ValmeTec.Common;
using ValmeTec.Types;

namespace ValmeTec.Devices {
    public class AppleTvDeviceSupport : IDeviceSupport {

        public PlaybackDeviceType SupportedDeviceType { get { return PlaybackDeviceType.AppleTv; } }

        public IDeviceDetector[] CreateDeviceDetectors() { return null; }

        public IPlaybackController CreatePlaybackController(ChunkManager videoChunkManager, ChunkManager subtitleChunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState) { return null; }

        public void Initialize() { }

        public void Shutdown() { }

    }
}
