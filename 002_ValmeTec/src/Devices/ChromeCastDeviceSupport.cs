/*
 * Registers Chromecast support with the player: it claims the GoogleCast device type and supplies
 * a Chromecast detector, while Initialize and Shutdown do nothing.
 */
namespace ValmeTec.Devices
{
    using Broadcast;
    using Chunking;
    using Player.Enums;
    using ValmeTec.Types;
    public class ChromeCastDeviceSupport : IDeviceSupport
    {
        public PlaybackDeviceType SupportedDeviceType
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return PlaybackDeviceType.GoogleCast;
            }
        }

        /// <summary>
        /// Each call builds a new array holding a fresh detector, so callers never share a
        /// detector.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public IDeviceDetector[] CreateDeviceDetectors()
        {
            return new IDeviceDetector[]
			{
				new ChromeCastDeviceDetector()
			};
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public IPlaybackController CreatePlaybackController(ChunkManager videoChunkManager, ChunkManager subtitleChunkManager, PlaybackDevice playbackDevice, ValmeTec.Types.MediaItem mediaItem, PlaybackState playbackState)
        {
            // Returns default for an interface type, which is null, so no controller is built for
            // the given chunk managers, device and media item.
            return default(IPlaybackController);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Initialize()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Shutdown()
        {
        }
    }
}
