/*
 * Binds the Chromecast device type to its detector and its playback controller. Each create call
 * returns a new instance, and Initialize and Shutdown do nothing here.
 */
using ValmeTec.Types;

namespace ValmeTec.Devices
{
    public class ChromeCastDeviceSupport : IDeviceSupport
    {
        public PlaybackDeviceType SupportedDeviceType { get { return PlaybackDeviceType.Chromecast; } }

        public IDeviceDetector CreateDeviceDetector()
        {
            return new ChromeCastDeviceDetector();
        }

        /// <summary>
        /// Passes its four arguments unchanged to the controller constructor.
        /// </summary>
        public IPlaybackController CreatePlaybackController(Chunking.ChunkManager chunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState)
        {
            return new ChromeCastPlaybackController(chunkManager, playbackDevice, mediaItem, playbackState);
        }

        public void Initialize()
        {

        }

        public void Shutdown()
        {

        }
    }
}
