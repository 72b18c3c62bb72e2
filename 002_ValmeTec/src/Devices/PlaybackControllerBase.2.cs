/*
 * Holds the shared state and event plumbing for a controller that plays one media item on one
 * playback device. Device-specific commands such as stop, pause, seek and volume are left to
 * subclasses. Subclasses report changes through the protected helpers, which update the fields and
 * raise the matching public events only when something actually changed. Start records the start
 * time and position. Playback state, the streaming-problem set and the end-of-media flag are
 * shared between these helpers and the subclass, and every helper skips an event that has no
 * subscribers.
 */
using System;
using System.Collections.Generic;
using ValmeTec.Chunking;
using ValmeTec.Types;

namespace ValmeTec.Devices
{
    public abstract class PlaybackControllerBase : IPlaybackController
    {
        protected readonly PlaybackDevice _playbackDevice;
        protected readonly MediaItem _mediaItem;

        protected double _playbackPosition;
        protected TimeSpan _mediaDuration;
        protected PlaybackState _playbackState;
        protected DateTime _playbackStartedAt;
        protected ChunkManager _chunkManager;
        /// <summary>
        /// Latch read and set only by firePlaybackFinished, so that the finished event is not
        /// raised again while it stays set.
        /// </summary>
        protected bool _isMediaAtEnd;
        /// <summary>
        /// Problems currently active for this controller; the register and unregister helpers keep
        /// each problem in it at most once.
        /// </summary>
        protected HashSet<VideoStreamingProblem> _streamingProblems;

        public event Action<IPlaybackController> OnStreamingProblemChanged;

        protected PlaybackControllerBase(ChunkManager chunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState)
        {
            _chunkManager = chunkManager;
            _playbackDevice = playbackDevice;
            _mediaItem = mediaItem;
            _playbackState = playbackState;
            _streamingProblems = new HashSet<VideoStreamingProblem>();
        }

        public PlaybackDevice PlaybackDevice
        {
            get { return _playbackDevice; }
        }

        public MediaItem MediaItem
        {
            get { return _mediaItem; }
        }

        public virtual double PlaybackPosition
        {
            get { return _playbackPosition; }
        }

        public virtual PlaybackState PlaybackState
        {
            get { return _playbackState; }
        }

        public virtual TimeSpan MediaDuration
        {
            get { return _mediaDuration; }
        }

        public HashSet<VideoStreamingProblem> StreamingProblems
        {
            get { return _streamingProblems; }
        }

        public virtual void Start(double playbackPosition)
        {
            // Overrides that do not call this base method leave the start time and position
            // unrecorded.
            _playbackStartedAt = DateTime.UtcNow;
            _playbackPosition = playbackPosition;
        }

        public abstract void Stop();

        public abstract void Pause();

        public abstract void Resume();

        public abstract bool CanSeek { get; }

        public abstract void SeekToPosition(TimeSpan playPosition);

        public abstract bool CanProceedToNextFile { get; }

        public virtual void ProceedToNextFile(MediaItem nextFile)
        {
            // MediaDuration reports TimeSpan.MaxValue from here on until a subclass assigns a new
            // duration for the next file.
            _mediaDuration = TimeSpan.MaxValue;
        }

        public abstract bool SupportsVolumeSetting { get; }

        public abstract double CurrentVolume { get; set; }

        public event Action<IPlaybackController> OnPlaybackStateChanged;

        public event Action<IPlaybackController, MediaItem> OnPlaybackFinished;

        public event Action<IPlaybackController> OnMyDeviceDisappeared;

        public event Action<IPlaybackController, PlaybackFailureReason> OnPlaybackFailed;

        protected void updatePlaybackState(PlaybackState newState)
        {
            // Comparing before assigning means a repeated report of the same state raises no
            // event; reporting one state twice in a row fires OnPlaybackStateChanged only once.
            if (newState != _playbackState)
            {
                _playbackState = newState;
                firePlaybackStateChanged();
            }
        }

        protected void fireMyDeviceDisappeared()
        {
            if (OnMyDeviceDisappeared != null)
            {
                OnMyDeviceDisappeared(this);
            }
        }

        protected void firePlaybackStateChanged()
        {
            if (OnPlaybackStateChanged != null)
            {
                OnPlaybackStateChanged(this);
            }
        }

        protected void firePlaybackFinished()
        {
            // The flag is set before the handlers run, so a handler that reaches this method again
            // returns here instead of raising the event a second time.
            if (_isMediaAtEnd)
                return;
            _isMediaAtEnd = true;

            if (OnPlaybackFinished != null)
            {
                OnPlaybackFinished(this, _mediaItem);
            }
        }

        protected void firePlaybackFailed(PlaybackFailureReason playbackFailureReason)
        {
            if (OnPlaybackFailed != null)
            {
                OnPlaybackFailed(this, playbackFailureReason);
            }
        }

        protected void registerStreamingProblem(VideoStreamingProblem problem)
        {
            // Registering a problem that is already present changes nothing and raises no event,
            // so callers may report the same problem repeatedly.
            if (!_streamingProblems.Contains(problem))
            {
                _streamingProblems.Add(problem);

                if (OnStreamingProblemChanged != null)
                {
                    OnStreamingProblemChanged(this);
                }
            }
        }

        protected void unregisterStreamingProblem(VideoStreamingProblem problem)
        {
            // Removing a problem that is not present is a no-op, so clearing both connectivity
            // problems is harmless when neither was set.
            if (_streamingProblems.Contains(problem))
            {
                _streamingProblems.Remove(problem);

                if (OnStreamingProblemChanged != null)
                {
                    OnStreamingProblemChanged(this);
                }
            }
        }

        /// <summary>
        /// Clears both connectivity problems after successful contact; each removal fires
        /// OnStreamingProblemChanged only if that problem was present, so one call raises zero, one
        /// or two events.
        /// </summary>
        protected void notifyCommunicationWorkingNicely()
        {
            unregisterStreamingProblem(VideoStreamingProblem.DeviceNotContactable);
            unregisterStreamingProblem(VideoStreamingProblem.DeviceNotResponding);
        }

        public abstract void Dispose();
    }
}
