using ValmeTec.Chunking;
using ValmeTec.Types;
using ValmeTec.Utils;

namespace ValmeTec.Devices
{
	/// <summary>
	/// Mock device support for testing
	/// </summary>
	public class MockDeviceSupport : IDeviceSupport
	{
		private PlaybackDeviceType _deviceType = PlaybackDeviceType.Unknown;

		/// <summary>
		/// Constructor
		/// </summary>
		public MockDeviceSupport(PlaybackDeviceType deviceType)
		{
			this._deviceType = deviceType;
		}

		/// <summary>
		/// Device type that this device support is responsible for
		/// </summary>
		public PlaybackDeviceType SupportedDeviceType
		{
			get
			{
				return _deviceType;
			}
		}

		/// <summary>
		/// Creates a device detector for this device type
		/// </summary>
		public IDeviceDetector CreateDeviceDetector()
		{
			return new MockDeviceDetector(this._deviceType);
		}

		/// <summary>
		/// Creates a local playback controller for this device type
		/// </summary>
		/// <param name="playbackState">Existing playback state, including intended device and position</param>
		public IPlaybackController CreatePlaybackController(ChunkManager chunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState)
		{
			return new MockPlaybackController(chunkManager, this._deviceType, playbackDevice, mediaItem, playbackState);
		}

		/// <summary>
		/// Do startup tasks
		/// </summary>
		public void Initialize()
		{
			// Do nothing
		}

		/// <summary>
		/// Shutdown tasks
		/// </summary>
		public void Shutdown()
		{
			// Do nothing
		}
	}
}
