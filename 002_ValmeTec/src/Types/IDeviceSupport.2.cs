/*
 * One implementation per SupportedDeviceType: it makes the detector and, for each media item, a
 * controller bound to a ChunkManager, device and state.
 */
using ValmeTec.Chunking;
using ValmeTec.Devices;

namespace ValmeTec.Types
{
    public interface IDeviceSupport
    {
        PlaybackDeviceType SupportedDeviceType { get; }

        IDeviceDetector CreateDeviceDetector();
        IPlaybackController CreatePlaybackController(ChunkManager chunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState);

        void Initialize();
        void Shutdown();
    }
}
