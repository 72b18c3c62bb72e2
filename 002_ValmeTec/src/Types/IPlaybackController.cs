/*
 * Drives playback of one MediaItem on one PlaybackDevice: Start begins at a position, and Pause,
 * Resume, SeekToPosition and ProceedToNextFile act on the running stream. Check CanSeek or
 * CanProceedToNextFile before the matching call. Every event passes the controller itself, so a
 * single handler can serve many controllers at once.
 */
using System;
using System.Collections.Generic;
using ValmeTec.Devices;

namespace ValmeTec.Types
{
    public interface IPlaybackController
    {
        void Start(double playbackPosition);
        void Stop();

        void Pause();
        void Resume();

        bool CanSeek { get; }
        void SeekToPosition(TimeSpan playPosition);

        bool CanProceedToNextFile { get; }
        void ProceedToNextFile(MediaItem nextFile);


        PlaybackDevice PlaybackDevice { get; }
        MediaItem MediaItem { get; }

        double PlaybackPosition { get; }
        PlaybackState PlaybackState { get; }
        TimeSpan MediaDuration { get; }
        void Dispose();

        event Action<IPlaybackController> OnStreamingProblemChanged;
        /// <summary>
        /// A set, so each problem kind is held at most once; OnStreamingProblemChanged passes the
        /// controller so handlers can read it again.
        /// </summary>
        HashSet<VideoStreamingProblem> StreamingProblems { get; }

        event Action<IPlaybackController> OnPlaybackStateChanged;
        event Action<IPlaybackController, MediaItem> OnPlaybackFinished;
        event Action<IPlaybackController, PlaybackFailureReason> OnPlaybackFailed;

        /// <summary>
        /// Indicates if the controller supports being told what volume level to use when streaming.
        /// </summary>
        bool SupportsVolumeSetting { get; }

        /// <summary>
        /// Property for getting and setting the current volume. The value is between 0.0 and 1.0
        /// </summary>
        double CurrentVolume { get; set; }
    }
}
