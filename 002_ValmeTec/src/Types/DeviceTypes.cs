/*
 * Defines the playback device kinds, playback states and streaming problems, plus the controller
 * contract each device backend implements. A controller connects to its device and is started at a
 * position with preferred tracks. It is then paused, resumed, sought or stopped, and reports back
 * through events for state, finished items, failures, track lists, track selection and problem
 * changes. External devices pull media by raising chunk-request events carrying a ChunkKey, which
 * the listener must answer. Track and problem state live in mutable collections the controller
 * owns, so listeners read them when an event fires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ValmeTec.Chunking;
using GalaSoft.MvvmLight;
using ValmeTec.Devices;
using ValmeTec.Utils;

namespace ValmeTec.Types
{
    /// <summary>
    /// Enum wrapper for identifying playback devices we're capable of sending to
    /// </summary>
    public enum PlaybackDeviceType
    {
        /// <summary>
        /// Default value
        /// </summary>
        Unknown,

        /// <summary>
        /// Debug runtime
        /// </summary>
        FakeAppleTv,

        /// <summary>
        /// Debug runtime
        /// </summary>
        FakeChromecast,

        /// <summary>
        /// Apple TV
        /// </summary>
        AppleTv,

        /// <summary>
        /// Chromecast
        /// </summary>
        Chromecast,

        /// <summary>
        /// Window display. Not used by device finder, remains constant and used by the AppViewModel
        /// </summary>
        IntegratedWindow,

        /// <summary>
        /// Full screen mode. Not used by device finder, remains constant and used by the AppViewModel
        /// </summary>
        FullScreenDisplay,
    }

    /// <summary>
    /// Possible playback behaviours / modes
    /// </summary>
    public enum PlaybackState
    {
        /// <summary>
        /// The value read from IPlaybackController.PlaybackState and announced through
        /// OnPlaybackStateChanged.
        /// </summary>
        Queued, Preparing, Playing, Paused, Finished
    }

    /// <summary>
    /// Specific reasons why a particular stream may be problematic
    /// </summary>
    public enum VideoStreamingProblem
    {
        /// <summary>
        /// Raised from the playback device that we don't have a connection to it at all. Unlikely that we'll be able to stream off this device.
        /// </summary>
        DeviceNotContactable,

        /// <summary>
        /// Raised by the device independently that a particular host/source is not responding (too many dead-spots)
        /// </summary>
        DeviceNotResponding,

        /// <summary>
        /// PC is too slow for FFMpeg to transcode/seek fast enough
        /// </summary>
        TranscodingTooSlow,

        /// <summary>
        /// Device is running fine but it's taking too long waiting for the computer to send it the chunks for playback
        /// </summary>
        NetworkTooSlow,
    }

    /// <summary>
    /// Contract for one device's session with a media item. Instances come from
    /// IDeviceSupport.CreatePlaybackController, and Dispose is called when they are done.
    /// </summary>
    public interface IPlaybackController
    {
        /// <summary>
        /// Start playback, all in a standard command, to ensure that all playback controllers start equally-ish. Any track with "Unknown" ID will be regarded as NULL.
        /// </summary>
        void Start(double playbackPosition, Dictionary<TrackType, TrackModel> preferredActiveTracks);

        /// <summary>
        /// Stop streaming, preserving the selected tracks, but ending all playback of media
        /// </summary>
        void Stop();

        /// <summary>
        /// Stop streaming, preserving the device & selected tracks
        /// </summary>
        void Pause();

        /// <summary>
        /// Start streaming if paused.
        /// </summary>
        void Resume();

        /// <summary>
        /// True if is able to do an arbitrary seek. False if unable to do arbitrary seeks (e.g. using service reflectors)
        /// </summary>
        bool CanSeek { get; }

        /// <summary>
        /// Perform an arbitrary seek directly to a position
        /// </summary>
        void SeekToPosition(TimeSpan playPosition);

        /// <summary>
        /// True only if the device is idle
        /// </summary>
        bool CanProceedToNextFile { get; }

        /// <summary>
        /// Proceed to the next file internally
        /// </summary>
        void ProceedToNextFile(MediaItem nextFile);

        PlaybackDevice PlaybackDevice { get; }
        MediaItem MediaItem { get; }
        /// <summary>
        /// PlaybackPosition is a plain double, the same type Start takes, whereas SeekToPosition
        /// and MediaDuration use TimeSpan, so convert when comparing them.
        /// </summary>
        double PlaybackPosition { get; }
        PlaybackState PlaybackState { get; }
        TimeSpan MediaDuration { get; }

        /// <summary>
        /// Dispose is declared directly rather than through IDisposable, so a using statement will
        /// not accept a controller and it must be called explicitly.
        /// </summary>
        void Dispose();
        /// <summary>
        /// Listeners re-read StreamingProblems when this fires. Being a HashSet, it holds each
        /// problem once, and an empty set means no current problem.
        /// </summary>
        event Action<IPlaybackController> OnStreamingProblemChanged;
        HashSet<VideoStreamingProblem> StreamingProblems { get; }


        /// <summary>
        /// True if the action RequestVolumeChange is actually going to do something
        /// </summary>
        bool SupportsVolumeSetting { get; }

        /// <summary>
        /// Between 0 and 1. Unchecked is the actual volume, checked is what we're trying to set it to. Only used by the volume clamp action
        /// </summary>
        double CurrentVolume { get; set; }

        /// <summary>
        /// This method returns a bool. If the return val is true, the task completed and we're connected, and if false, we were unable to connect.
        /// </summary>
        Task<bool> ConnectToDevice();

        /// <summary>
        /// Raised when a remote device asks for a chunk. Audio, video and subtitles have separate
        /// events so each ChunkKey can be routed to the right source.
        /// </summary>
        event Action<ChunkKey> OnAudioChunkRequestedByExternalDevice;
        event Action<ChunkKey> OnVideoChunkRequestedByExternalDevice;
        event Action<ChunkKey> OnSubtitleChunkRequestedByExternalDevice;
        /// <summary>
        /// Passes the controller itself, so one handler can serve several controllers and read
        /// PlaybackState from the sender.
        /// </summary>
        event Action<IPlaybackController> OnPlaybackStateChanged;
        /// <summary>
        /// Also passes the MediaItem that just finished.
        /// </summary>
        event Action<IPlaybackController, MediaItem> OnPlaybackFinished;

        /// <summary>
        /// Fired if the device cannot be contacted, thus streaming to it isn't currently possible
        /// </summary>
        event Action<IPlaybackController, PlaybackFailureReason> OnPlaybackFailed;

        /// <summary>
        /// Fired when the list of available tracks changes
        /// </summary>
        event Action<IPlaybackController> OnAvailableTracksChanged;

        /// <summary>
        /// List of available audio tracks on the playback device (Clone it if you need to keep it, it's mutable!)
        /// </summary>
        List<TrackModel> AvailableTracks { get; }

        /// <summary>
        /// Fired when either the AudioTrack or TextTrack changes.
        /// </summary>
        event Action<IPlaybackController> OnActiveTracksChanged;

        /// <summary>
        /// Fired when the user has toggled something that requires the stream to be restarted (e.g. TEXT subtitles)
        /// </summary>
        event Action<IPlaybackController> OnPlaybackRestartRequired;

        /// <summary>
        /// Currently selected track for each track type. Mutable, empty if no value. 
        /// </summary>
        Dictionary<TrackType, TrackModel> ActiveTracks { get; }

        /// <summary>
        /// Enable/disable the subtitle track where supported
        /// </summary>
        void SetSubtitlesEnabled(bool enabled);

        /// <summary>
        /// Switch to the track with the specified ID.
        /// </summary>
        void SwitchToTrack(TrackModel track);

        /// <summary>
        /// Return true if this track is a subtitle track or if this device supports arbitrary track changes
        /// </summary>
        bool CanSwitchToTrack(TrackModel track);

    }
}
