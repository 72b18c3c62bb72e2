/*
 * Describes how each kind of playback device plugs in. A support object is initialized, then
 * creates detectors that scan the network and raise events as devices appear or vanish. For a
 * chosen device and item it builds a playback controller, given separate video and subtitle chunk
 * managers and a starting state, and is shut down at the end.
 */
using System;
using System.Runtime.CompilerServices;

namespace ValmeTec.Types
{
    /// <summary>
    /// For backend devices that can detect / are supported within ValmeTec
    /// </summary>
    public interface IDeviceSupport
    {
        PlaybackDeviceType SupportedDeviceType { get; }

        /// <summary>
        /// Returns an array, so one device type may run several detectors at once.
        /// </summary>
        IDeviceDetector[] CreateDeviceDetectors();
        IPlaybackController CreatePlaybackController(Chunking.ChunkManager videoChunkManager, Chunking.ChunkManager subtitleChunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState);
        void Initialize();
        void Shutdown();
    }

    public interface IDeviceDetector
    {
        /// <summary>
        /// Start looking for new devices on the network
        /// </summary>
        void Start();

        /// <summary>
        /// Stop finding and reacting to stuff>
        /// </summary>
        void Stop();

        /// <summary>
        /// Sets a supressant state on the device. Suggested for when we've connected to a device and need to suppress lookups on that device type.
        /// </summary>
        bool IsPaused { get; set; }

        /// <summary>
        /// Use to trigger IP block scan checks, etc
        /// </summary>
        void NotifyNetworkChanged();

        /// <summary>
        /// Carries the found device. Setting IsPaused is meant to hold back these lookups while a
        /// device of this type is in use.
        /// </summary>
        event Action<PlaybackDevice> OnDeviceDetected;
        event Action<PlaybackDevice> OnDeviceDisappeared;
    }
}
