/*
 * Defines the HLS endpoint routes as regular-expression patterns and the response handlers that
 * pair with them. Each handler receives the Kayak request head, the response head and the regex
 * matches, and returns the response body as bytes. Device-specific behaviour comes from the
 * abstract pause, stop, resume, seek, start and state-poll hooks. Derived controllers must
 * implement these hooks and may override the playlist handlers.
 */
using Kayak;
using Kayak.Http;
using ValmeTec.Interface;
using ValmeTec.Types;
using ValmeTec.Utilities;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Timer = System.Timers.Timer;

namespace ValmeTec.Devices
{
    public abstract class HlsPlaybackControllerBase : PlaybackControllerBase
    {
        protected readonly NetworkAdapter _myNetworkAdapter;
        private Timer statusTimer;
        private Timer idleTimer;
        private Timer inactivityTimer;
        private readonly Timer pingTimer;
        /// <summary>
        /// Initialised when the instance is constructed, so any measurement taken from it starts at
        /// creation rather than at DateTime.MinValue.
        /// </summary>
        private DateTime lastNotificationReceived = DateTime.UtcNow;
        private DateTime lastPlaybackTest;

        protected bool _isStopping = false;
        /// <summary>
        /// A null value means no desired playback state has been recorded yet.
        /// </summary>
        private PlaybackState? m_DesiredState = null;
        private readonly object notificationLocker = new object();
        /// <summary>
        /// This static set is shared by every controller instance. It lists the four connection,
        /// send, receive and timeout statuses that the set classifies as tolerated.
        /// </summary>
        protected static HashSet<WebExceptionStatus> toleratedExceptionStatuses = new HashSet<WebExceptionStatus>()
        {
            WebExceptionStatus.ConnectFailure,
            WebExceptionStatus.ReceiveFailure,
            WebExceptionStatus.SendFailure,
            WebExceptionStatus.Timeout
        };

        /// <summary>
        /// The route constants are patterns rather than literal paths. The capture groups in the
        /// chunk patterns carry the numeric part of the path.
        /// </summary>
        protected const string RESOLUTION_SELECTION_ENDPOINT = "/video.m3u8";

        protected const string IFRAME_PLAYLIST_REQUEST_ENDPOINT = "/iframes.m3u8";
        /// <summary>
        /// For "/iframes/17.ts", group 1 captures "17". A path without digits before ".ts" does not
        /// match.
        /// </summary>
        protected const string IFRAME_CHUNK_REQUEST_ENDPOINT = "/iframes/([0-9]+)\\.ts";

        protected const string SUBTITLE_PLAYLIST_REQUEST_ENDPOINT = "/subtitles.m3u8";
        protected const string SUBTITLE_CHUNK_REQUEST_ENDPOINT = "/subtitles/([0-9]+)\\.vtt";

        /// <summary>
        /// For "/1080/ac3/playlist.m3u8", group 1 is "1080" and group 2 is "ac3". Any other number
        /// or audio name fails the alternation.
        /// </summary>
        protected const string VIDEO_PLAYLIST_REQUEST_ENDPOINT = "/(720|1080)/(mp3|ac3)/playlist.m3u8";
        /// <summary>
        /// For "/720/mp3/42.ts", the groups are "720", "mp3" and "42", in that order.
        /// </summary>
        protected const string VIDEO_CHUNK_REQUEST_ENDPOINT = "/(720|1080)/(mp3|ac3)/([0-9]+)\\.ts";

        protected abstract void pausePlayback();
        protected abstract void stopPlayback();
        protected abstract void resumePlayback();
        protected abstract void seekToPosition(TimeSpan playPosition);
        /// <summary>
        /// Returns a bool so the implementation can report whether the device state was read.
        /// </summary>
        protected abstract bool updatePlaybackStateFromDevice();
        protected abstract void waitForPlaybackToStart();

        /// <summary>
        /// Takes the start position as a double, unlike seekToPosition, which takes a TimeSpan.
        /// </summary>
        protected abstract bool playFromPosition(double startPosition);

        protected void notifySubtitleChunkRequested(string chunkingStyle, long chunkNumber)
        {
        }

        protected void notifyVideoChunkRequested(string chunkingStyle, long chunkNumber)
        {
        }

        protected void notifyAudioChunkRequested(string chunkingStyle, long chunkNumber)
        {
        }

        protected void initaliseWebService(int port = 0)
        {
        }

        public override void Start(double playbackPosition, Dictionary<TrackType,TrackModel> preferredActiveTracks)
        {
        }


        public override void Stop()
        {
        }
        public override void Pause()
        {
        }
        public override void Resume()
        {
        }

        public override void SeekToPosition(TimeSpan playPosition)
        {
        }

        /// <summary>
        /// These capability flags report true for every derived controller unless it overrides them
        /// again.
        /// </summary>
        public override bool CanSeek { get { return true; } }
        public override bool CanProceedToNextFile { get { return true; } }
        public override bool SupportsVolumeSetting { get { return true; } }
        public override double CurrentVolume { get { return 0; } set { } }

        public override void ProceedToNextFile(MediaItem nextFile)
        {
        }

        public override void Dispose()
        {
        }


        protected void updateDesiredState(PlaybackState playbackState)
        {
        }

        /// <summary>
        /// The base implementation returns null. The playlist handlers are virtual so subclasses
        /// can supply their own bodies, while the chunk and iframe handlers below are not virtual.
        /// </summary>
        protected virtual byte[] onResolutionSelectionRequested(HttpRequestHead request, HttpResponseHead response, MatchCollection matches)
        {
            return null;
        }

        protected virtual byte[] onVideoPlaylistRequested(HttpRequestHead request, HttpResponseHead response, MatchCollection matches)
        {
            return null;
        }

        protected virtual byte[] onSubtitlePlaylistRequested(HttpRequestHead request, HttpResponseHead response, MatchCollection matches)
        {
            return null;
        }

        protected byte[] onVideoChunkRequested(HttpRequestHead request, HttpResponseHead response, MatchCollection matches)
        {
            return null;
        }

        protected byte[] onSubtitleChunkRequested(HttpRequestHead request, HttpResponseHead response, MatchCollection matches)
        {
            return null;
        }

        protected byte[] OnIframeChunkRequested(HttpRequestHead request, HttpResponseHead response, MatchCollection matches)
        {
            return null;
        }

        protected byte[] onIframePlaylistRequested(HttpRequestHead request, HttpResponseHead response, MatchCollection matches)
        {
            return null;
        }

        
        protected void updatePlaybackPosition(float position, float duration)
        {
        }

        /// <summary>
        /// Returns true for any track passed in, including null, because the argument is never
        /// inspected.
        /// </summary>
        public override bool CanSwitchToTrack(TrackModel track)
        {
            return true;
        }

        protected override void setSubtitlesEnabled(bool enabled)
        {
        }

        public override void SwitchToTrack(TrackModel track)
        {
            return;
        }
    }
}
