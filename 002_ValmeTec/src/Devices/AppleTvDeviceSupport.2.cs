/*
 * Registers Apple TV support by reporting the AppleTv device type and handing out a detector and a
 * playback controller built from the caller's chunk manager, device, item and state. Setup and
 * teardown do nothing.
 */
namespace ValmeTec.Devices {
    using Types;
    using Chunking;

    public class AppleTvDeviceSupport : IDeviceSupport {
        public PlaybackDeviceType SupportedDeviceType => PlaybackDeviceType.AppleTv;

        public IDeviceDetector CreateDeviceDetector() => new AppleTvDeviceDetector();

        public IPlaybackController CreatePlaybackController(ChunkManager chunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState) => new AppleTvPlaybackController(chunkManager, playbackDevice, mediaItem, playbackState);

        public void Initialize() {}

        public void Shutdown() {}
    }
}
