/*
 * Provides the base for every playback controller. It implements IPlaybackController and leaves
 * device-specific work abstract for subclasses: connecting, stop, pause, resume, seek, track
 * switching, volume and disposal. Common playback state lives in protected fields that subclasses
 * read and write directly. Subscribers attach through the custom event accessors, and subclasses
 * use the protected fire, update and register helpers. Every concrete member in this base returns
 * at once with a default value, so whatever a caller observes comes from the overrides.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using ValmeTec.Chunking;
using ValmeTec.Common;
using ValmeTec.Types;

namespace ValmeTec.Devices
{
    public abstract class PlaybackControllerBase : IPlaybackController
    {
        /// <summary>
        /// Handlers receive the controller itself, so one handler attached to several controllers
        /// can tell them apart.
        /// </summary>
        public event Action<IPlaybackController> OnStreamingProblemChanged
        {
            // NoInlining stops the JIT from inlining this accessor, so it always runs as its own
            // call; every concrete member below carries the same attribute.
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { }
        }

        /// <summary>
        /// Device-specific test that a caller can run on a TrackModel before handing the same model
        /// to SwitchToTrack.
        /// </summary>
        public abstract bool CanSwitchToTrack(TrackModel track);
        public abstract void SwitchToTrack(TrackModel track);
        /// <summary>
        /// Protected hook each subclass implements for its device; code outside the hierarchy goes
        /// through the public SetSubtitlesEnabled instead.
        /// </summary>
        protected abstract void setSubtitlesEnabled(bool enabled);

        /// <summary>
        /// Handlers get only the ChunkKey of the requested subtitle chunk, not the controller that
        /// raised it.
        /// </summary>
        public event Action<ChunkKey> OnSubtitleChunkRequestedByExternalDevice
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { }
        }

        public event Action<ChunkKey> OnAudioChunkRequestedByExternalDevice
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { }
        }

        /// <summary>
        /// The audio and video variants share this shape, so one handler method taking a ChunkKey
        /// can serve all three chunk events.
        /// </summary>
        public event Action<ChunkKey> OnVideoChunkRequestedByExternalDevice
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { }
        }

        public event Action<IPlaybackController> OnPlaybackRestartRequired
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { }
        }

        /// <summary>
        /// Protected, so only subclasses can call it; it takes the video and subtitle chunk
        /// managers, the target device, the item to play and the starting state.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected PlaybackControllerBase(ChunkManager videoChunkManager, ChunkManager subtitleChunkManager,
            PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState)
        {
        }

        // Properties
        public PlaybackDevice PlaybackDevice
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return default(PlaybackDevice); }
        }

        public MediaItem MediaItem
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return default(MediaItem); }
        }

        /// <summary>
        /// Virtual and returns 0 here, so any live position a caller sees comes from an override.
        /// </summary>
        public virtual double PlaybackPosition
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return 0; }
        }

        public virtual PlaybackState PlaybackState
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return default(PlaybackState); }
        }

        /// <summary>
        /// default(TimeSpan) is zero ticks, so the base reports TimeSpan.Zero until a subclass
        /// overrides it.
        /// </summary>
        public virtual TimeSpan MediaDuration
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return default(TimeSpan); }
        }

        /// <summary>
        /// Each subclass states whether SeekToPosition is usable on its device.
        /// </summary>
        public abstract bool CanSeek { get; }

        /// <summary>
        /// The getter returns null, the default for a reference type, so enumerating the result
        /// directly throws NullReferenceException.
        /// </summary>
        public HashSet<VideoStreamingProblem> StreamingProblems
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return default(HashSet<VideoStreamingProblem>); }
        }

        // Methods
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Start(double playbackPosition, Dictionary<TrackType, TrackModel> preferredActiveTracks)
        {
        }

        /// <summary>
        /// Returns true for any argument, null included, without reading activeTracks.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool _areDesiredTrackTypesAvailable(Dictionary<TrackType, TrackModel> activeTracks)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void firePlaybackRestartRequired()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onSubtitleChunkAvailable()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void fireActiveTracksChanged()
        {
        }

        /// <summary>
        /// Returns null rather than an empty list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected List<TrackModel> scanMediaTracks()
        {
            return default(List<TrackModel>);
        }

        /// <summary>
        /// Returns null here as well, not an empty List.
        /// </summary>
        public List<TrackModel> AvailableTracks
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return default(List<TrackModel>); }
        }

        /// <summary>
        /// Dictionary keys are unique, so this holds at most one TrackModel per TrackType; the
        /// getter returns null.
        /// </summary>
        public Dictionary<TrackType, TrackModel> ActiveTracks
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return default(Dictionary<TrackType, TrackModel>); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSubtitlesEnabled(bool enabled)
        {
        }

        public abstract void Stop();
        public abstract void Pause();

        public abstract void Resume();

        /// <summary>
        /// Takes a TimeSpan, while PlaybackPosition reports a double, so callers convert between
        /// the two.
        /// </summary>
        public abstract void SeekToPosition(TimeSpan playPosition);


        /// <summary>
        /// Virtual and does nothing in this base; the abstract CanProceedToNextFile below lets each
        /// device report its own answer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ProceedToNextFile(MediaItem nextFile)
        {
        }

        public abstract bool CanProceedToNextFile { get; }

        public event Action<IPlaybackController> OnPlaybackStateChanged
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { }
        }

        /// <summary>
        /// Besides the controller, handlers receive the MediaItem that finished.
        /// </summary>
        public event Action<IPlaybackController, MediaItem> OnPlaybackFinished
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { }
        }

        public event Action<IPlaybackController> OnMyDeviceDisappeared
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { }
        }

        /// <summary>
        /// Handlers receive a PlaybackFailureReason together with the controller.
        /// </summary>
        public event Action<IPlaybackController, PlaybackFailureReason> OnPlaybackFailed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { }
        }

        /// <summary>
        /// Separate from OnActiveTracksChanged below: one concerns the list of tracks, the other
        /// the per-type selection.
        /// </summary>
        public event Action<IPlaybackController> OnAvailableTracksChanged
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { }
        }

        public event Action<IPlaybackController> OnActiveTracksChanged
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            add { }
            [MethodImpl(MethodImplOptions.NoInlining)]
            remove { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void updatePlaybackState(PlaybackState newState)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void fireMyDeviceDisappeared()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void firePlaybackStateChanged()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void firePlaybackFinished()
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void firePlaybackFailed(PlaybackFailureReason playbackFailureReason)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void registerStreamingProblem(VideoStreamingProblem problem)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void unregisterStreamingProblem(VideoStreamingProblem problem)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void notifyCommunicationWorkingNicely()
        {
        }

        /// <summary>
        /// These three raisers each take the ChunkKey for one of the chunk-request events declared
        /// above.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void fireVideoChunkRequestedByExternalDevice(ChunkKey chunk)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void fireAudioChunkRequestedByExternalDevice(ChunkKey chunk)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected void fireSubtitleChunkRequestedByExternalDevice(ChunkKey chunk)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onExternalVideoChunkRequired()
        {
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private void onExternalAudioChunkRequired()
        {
        }


        public abstract bool SupportsVolumeSetting { get; }

        /// <summary>
        /// Read and write, typed as a double; each device supplies both accessors alongside
        /// SupportsVolumeSetting.
        /// </summary>
        public abstract double CurrentVolume { get; set; }

        public abstract void Dispose();

        /// <summary>
        /// Asynchronous; the awaiting caller gets the bool result once the Task completes.
        /// </summary>
        public abstract Task<bool> ConnectToDevice();

        // Fields
        protected readonly PlaybackDevice _playbackDevice;
        /// <summary>
        /// Readonly like _playbackDevice above: only a constructor or initializer of this class can
        /// assign it, so subclasses can read it but not replace it.
        /// </summary>
        protected readonly MediaItem _mediaItem;
        /// <summary>
        /// Stored as a double, whereas seeking takes a TimeSpan.
        /// </summary>
        protected double _playbackPosition;
        protected TimeSpan _mediaDuration;
        protected PlaybackState _playbackState;
        /// <summary>
        /// Private, unlike _activeTracks, so subclasses cannot reach it directly.
        /// </summary>
        List<TrackModel> _availableTracks;
        /// <summary>
        /// Keyed by TrackType, so it holds at most one TrackModel per type.
        /// </summary>
        protected Dictionary<TrackType, TrackModel> _activeTracks;
        protected DateTime _playbackStartedAt;

        protected ChunkManager _videoChunkManager;
        protected ChunkManager _subtitleChunkManager;

        protected bool _isMediaAtEnd;

        /// <summary>
        /// A HashSet holds each VideoStreamingProblem at most once, so adding the same problem
        /// twice leaves a single entry.
        /// </summary>
        protected HashSet<VideoStreamingProblem> _streamingProblems;

        /// <summary>
        /// Private, so subclasses cannot invoke these delegate fields directly.
        /// </summary>
        private Action<IPlaybackController> onStreamingProblemChanged;

        private Action<ChunkKey> onSubtitleChunkRequested;
        private Action<ChunkKey> onAudioChunkRequested;
        private Action<ChunkKey> onVideoChunkRequested;

        private Action<IPlaybackController> onPlaybackRestartRequired;

        protected bool _isSubtitlesEnabled;

        private Action<IPlaybackController> onPlaybackStateChanged;
        private Action<IPlaybackController, MediaItem> onPlaybackFinished;
        private Action<IPlaybackController> onMyDeviceDisappeared;
        private Action<IPlaybackController, PlaybackFailureReason> onPlaybackFailed;

        private Action<IPlaybackController> onAvailableTracksChanged;
        private Action<IPlaybackController> onActiveTracksChanged;

    }
}
