/*
 * Reports a device type chosen by the caller and otherwise does nothing. It supplies no detectors
 * and no playback controller, and its Initialize and Shutdown are empty, so it can be registered
 * for a device type without any hardware or network setup.
 */
using ValmeTec.Chunking;
using ValmeTec.Types;

namespace ValmeTec.Devices
{
    public class MockDeviceSupport : IDeviceSupport
    {
        #region IDeviceSupport Implementation

        /// <summary>
        /// Initializes a new instance of the MockDeviceSupport class
        /// </summary>
        public MockDeviceSupport(PlaybackDeviceType fakeDeviceType)
        {
            // The type passed here is the only state, and SupportedDeviceType returns it
            // unchanged.
            this._supportedDeviceType = fakeDeviceType;
        }
        private PlaybackDeviceType _supportedDeviceType;

        /// <summary>
        /// Gets the PlaybackDeviceType instance
        /// </summary>
        public PlaybackDeviceType SupportedDeviceType
        {
            get
            {
                return _supportedDeviceType;
            }
        }

        /// <summary>
        /// Creates an array of IDeviceDetector instances that contains all the
        /// detection protocols that are specific to this playback device type
        /// </summary>
        public IDeviceDetector[] CreateDeviceDetectors()
        {
            // Returns null rather than an empty array, so nothing is ever detected through this
            // support object.
            return null;
        }

        public IPlaybackController CreatePlaybackController(ChunkManager videoChunkManager, ChunkManager subtitleChunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState)
        {
            return null;
        }

        public void Initialize()
        {
            return;
        }

        public void Shutdown()
        {
            return;
        }

        #endregion IDeviceSupport Implementation
    }
}
