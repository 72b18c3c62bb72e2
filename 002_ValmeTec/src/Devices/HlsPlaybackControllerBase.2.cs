/*
 * Drives playback on a network device that pulls HLS video from the app's shared web server, whose
 * endpoints the constructor registers. Start connects, starts the poller and the watchdog, then
 * queues Playing; Pause, Resume and Stop only queue a desired state. One handler, run under a lock
 * either by the poller or by a task that updateDesiredState queues, reads the device state and
 * sends the command that moves the device toward the queued state. Every timer is one-shot and
 * restarted by its own handler, so no timer's runs overlap. The watchdogs flag streaming problems:
 * lost contact, no playlist fetch after playback starts, and slow transcoding.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using ValmeTec.Chunking;
using ValmeTec.Utils;
using System.Timers;
using ValmeTec.Types;
using ValvaLio.Server;

namespace ValmeTec.Devices
{
    public abstract class HlsPlaybackControllerBase : PlaybackControllerBase
    {
        #region Fields

        /// <summary>
        /// These are regex patterns for WebServer; the playlist and chunk patterns capture the
        /// resolution, and for chunks the segment number, which reach the handlers as the
        /// MatchCollection, so "/1080/42.ts" yields "1080" and "42".
        /// </summary>
        protected const string RESOLUTION_SELECTION_ENDPOINT = "/video.m3u8";
        protected const string VIDEO_PLAYLIST_REQUEST_ENDPOINT = "/(720|1080).m3u8";
        protected const string VIDEO_CHUNK_REQUEST_ENDPOINT = "/(720|1080)/([0-9]+)\\.ts";
        /// <summary>
        /// Set once in the constructor to this machine's address on the device's network.
        /// </summary>
        protected readonly string _myIpAddress = null;

        /// <summary>
        /// Polls about every second; nulled by Stop, so every use checks for null first.
        /// </summary>
        private Timer _playbackStatePoller = null;

        /// <summary>
        /// Checks transcoding speed every 5 s once playback has run for 15 s.
        /// </summary>
        private System.Timers.Timer _playbackWatchdog = null;
        /// <summary>
        /// Started by playFromPosition's success to check, every second, that the device fetches a
        /// playlist within 10 s; Stop does not null it.
        /// </summary>
        private readonly Timer _playbackLowspeedWatchdog;

        /// <summary>
        /// Set by Stop and read after connecting, in the web-server wait task and in the
        /// WebException handler, so a stop that races other work ends as Finished rather than as a
        /// failure.
        /// </summary>
        protected bool _isStopping = false;

        private DateTime _lastReceiveActivity = DateTime.MaxValue;
        /// <summary>
        /// Time of the last fully successful poll; MaxValue means none yet, and the first timeout
        /// then starts the 20 s grace from that moment.
        /// </summary>
        private DateTime _watchdogLastContactedAt = DateTime.MaxValue;

        /// <summary>
        /// Target state not yet reached; null means nothing is pending. The lock guards it and also
        /// serialises whole handler runs, so Pause, Resume and Stop wait while a handler runs.
        /// </summary>
        private PlaybackState? _queuedDesiredState = null;
        private readonly object _queuedDesiredStateLock = new object();

        #endregion Fields

        protected HlsPlaybackControllerBase(ChunkManager chunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState)
            : base(chunkManager, playbackDevice, mediaItem, playbackState)
        {
            // A device on this machine reaches the web server over loopback.
            _myIpAddress = IPAddress.IsLoopback(playbackDevice.IpAddress) ?
                NetworkUtils.LocalIp :
                NetworkUtils.GetMyIpAddressOnSameNetworkAs(playbackDevice.IpAddress).ToString();

            // AutoReset is false on all three timers, so each fires once and its handler decides
            // whether to start it again.
            _playbackStatePoller = new Timer(1000) { AutoReset = false };
            _playbackStatePoller.Elapsed += handlePlaybackControlTimeElapsed;
            _playbackWatchdog = new Timer(5000) { AutoReset = false };
            _playbackWatchdog.Elapsed += handleWatchdogTimeout;
            _playbackLowspeedWatchdog = new Timer(1000) { AutoReset = false };
            _playbackLowspeedWatchdog.Elapsed += handleCommunicationWatchdogTimeout;

            // Runs last, after the timers exist, because it replaces the shared server's endpoints
            // with this controller's handlers.
            initaliseWebService();
        }


        #region Abstract methods

        /// <summary>
        /// Connects to the device.
        /// </summary>
        protected abstract Task connectToDevice();

        /// <summary>
        /// Called when a resolution selection request is received.
        /// </summary>
        protected abstract byte[] onResolutionSelectionRequested(HttpListenerContext request, MatchCollection matches);

        /// <summary>
        /// Called when a video chunk request is received.
        /// </summary>
        protected abstract byte[] onVideoChunkRequested(HttpListenerContext request, MatchCollection matches);

        /// <summary>
        /// Called when a playlist request is received.
        /// </summary>
        protected abstract byte[] onVideoPlaylistRequested(HttpListenerContext request, MatchCollection matches);

        /// <summary>
        /// Pauses playback.
        /// </summary>
        protected abstract void pausePlayback();

        /// <summary>
        /// Stops playback completely.
        /// </summary>
        protected abstract void stopPlayback();

        /// <summary>
        /// Resumes paused playback.
        /// </summary>
        protected abstract void resumePlayback();

        /// <summary>
        /// Seek.
        /// </summary>
        protected abstract void seekToPosition(TimeSpan playPosition);


        /// <summary>
        /// Called at the start of every handler run, which then compares _playbackState with the
        /// queued state; its bool result is not used here.
        /// </summary>
        protected abstract bool updatePlaybackStateFromDevice();

        /// <summary>
        /// Runs under the state lock while preparing, so callers of updateDesiredState block until
        /// it returns.
        /// </summary>
        protected abstract void waitForPlaybackToStart();

        /// <summary>
        /// Receives _playbackPosition, which updatePlaybackPosition stores as a fraction of the
        /// duration; true starts the playlist-request watchdog.
        /// </summary>
        protected abstract bool playFromPosition(double startPosition);

        #endregion Abstract methods

        #region Protected

        /// <summary>
        /// Existing endpoints are destroyed first, so handlers bound to an earlier controller no
        /// longer answer requests.
        /// </summary>
        protected void initaliseWebService(int port = 0)
        {
            WebServer.Instance.DestroyExistingEndpoints();

            WebServer.Instance.RegisterEndpoint(RESOLUTION_SELECTION_ENDPOINT, onResolutionSelectionRequested);
            WebServer.Instance.RegisterEndpoint(VIDEO_PLAYLIST_REQUEST_ENDPOINT, onVideoPlaylistRequested);
            WebServer.Instance.RegisterEndpoint(VIDEO_CHUNK_REQUEST_ENDPOINT, onVideoChunkRequested);

            WebServer.Instance.Start();
        }

        #endregion Protected

        #region PublicMethods

        /// <summary>
        /// Being async void, callers cannot await it; a failed connection is reported through
        /// firePlaybackFailed and no timers start.
        /// </summary>
        public override async void Start(double playbackPosition)
        {
            base.Start(playbackPosition);

            try
            {
                await connectToDevice();
            }
            catch (Exception ex)
            {
                Devel.LogError(ex, "Could not connect to the device.");
                firePlaybackFailed(PlaybackFailureReason.DeviceConnectionDenied);
                return;
            }

            // Stopped while it connected: nothing more to do.
            if (_isStopping)
                return;

            _playbackStatePoller.Start();
            _playbackWatchdog.Start();

            // Preparing plus a queued Playing makes the next handler run wait for the device and
            // then start playback.
            updatePlaybackState(PlaybackState.Preparing);

            updateDesiredState(PlaybackState.Playing);
        }

        public override void Stop()
        {
            // Set before anything else so failures from the calls below are read as part of
            // stopping.
            _isStopping = true;
            // A handler run that finds the device Playing or Paused also stops it and records
            // Finished, which keeps its finally from restarting the poller.
            updateDesiredState(PlaybackState.Finished);
            try
            {
                stopPlayback();
            }
            catch (Exception ex)
            {
                // A device that can't be reached has stopped playing for us anyway.
                Devel.LogWarning(ex, "The device could not be told to stop.");
            }

            // The null checks let Stop run twice, as it does when Dispose follows an explicit
            // Stop.
            if (_playbackStatePoller != null)
            {
                _playbackStatePoller.Elapsed -= handlePlaybackControlTimeElapsed;
                _playbackStatePoller.Stop();
                _playbackStatePoller.Dispose();
                _playbackStatePoller = null;
            }

            if (_playbackWatchdog != null)
            {
                _playbackWatchdog.Elapsed -= handleWatchdogTimeout;
                _playbackWatchdog.Stop();
                _playbackWatchdog.Dispose();
                _playbackWatchdog = null;
            }
        }

        public override void Pause()
        {
            updateDesiredState(PlaybackState.Paused);
        }

        public override void Resume()
        {
            updateDesiredState(PlaybackState.Playing);
        }
        
        public override void SeekToPosition(TimeSpan playPosition)
        {
            seekToPosition(playPosition);
        }

        /// <summary>
        /// Fixed capabilities: seeking is passed to the subclass, volume stays 1 and ignores
        /// writes, and moving to a next file does nothing.
        /// </summary>
        public override bool CanSeek { get { return true; } }

        public override bool CanProceedToNextFile { get { return false; } }

        public override void ProceedToNextFile(MediaItem nextFile) { }

        public override bool SupportsVolumeSetting { get { return false; } }

        public override double CurrentVolume { get { return 1; } set { } }

        public override void Dispose()
        {
            Stop();
        }

        #endregion PublicMethods


        #region PrivateMethods

        /// <summary>
        /// A repeat of the pending state is ignored; otherwise the poller is paused and a handler
        /// run is queued at once, and that run's finally restarts the poller. The queued task
        /// blocks on the lock until this method releases it.
        /// </summary>
        protected void updateDesiredState(PlaybackState playbackState)
        {
            lock (_queuedDesiredStateLock)
            {
                if (_queuedDesiredState == playbackState)
                {
                    return;
                }

                if (_playbackStatePoller != null)
                {
                    _playbackStatePoller.Stop();
                }

                _queuedDesiredState = playbackState;

                Task.Run(() => handlePlaybackControlTimeElapsed(null, null));
            }
        }

        /// <summary>
        /// For example, position 30 and duration 120 give 0.25 and a 120 s duration; a zero
        /// duration gives position 0 and keeps the old duration.
        /// </summary>
        protected void updatePlaybackPosition(float position, float duration)
        {
            _playbackPosition = duration > 0 ? (position/duration) : 0;
            if (duration > 0)
                _mediaDuration = TimeSpan.FromSeconds(duration);
        }

        private void handlePlaybackControlTimeElapsed(object sender, ElapsedEventArgs e)
        {
            lock (_queuedDesiredStateLock)
            {
                try
                {
                    updatePlaybackStateFromDevice();

                    // A state the device already has needs no command, so the request is dropped.
                    if (_queuedDesiredState == _playbackState)
                    {
                        _queuedDesiredState = null;
                    }

                    switch (PlaybackState)
                    {
                        case PlaybackState.Preparing:
                            {
                                if (_queuedDesiredState == PlaybackState.Playing)
                                {
                                    waitForPlaybackToStart();

                                    // Cleared before waitForAppServerRunning, whose background
                                    // task may queue Playing again.
                                    _queuedDesiredState = null;

                                    waitForAppServerRunning();
                                }
                                break;
                            }

                        case PlaybackState.Playing:
                            {
                                if (_queuedDesiredState == PlaybackState.Paused)
                                {
                                    pausePlayback();
                                }
                                if (_queuedDesiredState == PlaybackState.Finished)
                                {
                                    stopPlayback();
                                    updatePlaybackState(PlaybackState.Finished);
                                }
                                break;
                            }

                        case PlaybackState.Paused:
                            {
                                if (_queuedDesiredState == PlaybackState.Playing)
                                {
                                    resumePlayback();
                                }
                                if (_queuedDesiredState == PlaybackState.Finished)
                                {
                                    stopPlayback();
                                    updatePlaybackState(PlaybackState.Finished);
                                }
                                break;
                            }
                    }

                    // Reached only when the whole run succeeded, so it marks real contact with the
                    // device.
                    _watchdogLastContactedAt = DateTime.UtcNow;
                }
                catch (WebException webEx)
                {
                    // Errors while stopping end playback quietly, with no failure raised.
                    if (_isStopping)
                    {
                        updatePlaybackState(PlaybackState.Finished);
                        return;
                    }
                    Devel.LogError(webEx, "There was an error polling the device.");
                    

                    // Timeouts are tolerated for 20 s after the last success: with success at 0 s,
                    // a timeout at 15 s keeps polling and one at 21 s fails. Any other status
                    // fails at once.
                    if (webEx.Status == WebExceptionStatus.Timeout)
                    {
                        if (_watchdogLastContactedAt == DateTime.MaxValue)
                        {
                            _watchdogLastContactedAt = DateTime.UtcNow;
                        }

                        if (DateTime.UtcNow.Subtract(_watchdogLastContactedAt).TotalSeconds < 20)
                            return;
                    }

                    firePlaybackFailed(PlaybackFailureReason.DeviceConnectionDenied);

                    updatePlaybackState(PlaybackState.Finished);

                    registerStreamingProblem(VideoStreamingProblem.DeviceNotContactable);
                }
                catch (Exception ex)
                {
                    // Other exceptions are only logged, and polling continues.
                    Devel.LogError(ex, "handlePlaybackControlTimeElapsed errored");
                }
                finally
                {
                    // Polling continues unless playback finished or Stop nulled the timer.
                    if (_playbackState != PlaybackState.Finished && _playbackStatePoller != null)
                    {
                        _playbackStatePoller.Start();
                    }
                }
            }
        }

        private void waitForAppServerRunning()
        {
            if (WebServer.Instance.IsRunning)
            {
                double remainingPosition = _playbackPosition;

                // Resetting the statistic limits isTranscodingFastEnough to samples from this
                // playback.
                StatisticsCollector.ResetStatistic(AppConstants.STATISTIC_ID_LAST_TRANSCODE_TIME);

                if (playFromPosition(remainingPosition))
                {
                    startWatchingForLowspeedTranscoding();
                }
            }
            else
            {
                Devel.LogInfo("Could not play video. Waiting on WebServer to come up.");

                // Waits off the state lock, so pause, resume and stop are taken meanwhile.
                Task.Run(() =>
                {
                    while (WebServer.Instance.IsWaitingUser)
                    {
                        System.Threading.Thread.Sleep(1000);
                    }

                    if (!_isStopping)
                        updateDesiredState(PlaybackState.Playing);
                });
            }
        }

        private void startWatchingForLowspeedTranscoding()
        {
            // The 10 s playlist-request window starts here.
            _lastReceiveActivity = DateTime.UtcNow;

            _playbackLowspeedWatchdog.Start();
        }

        /// <summary>
        /// A playlist fetch after the window started reports healthy communication and ends the
        /// checks; after 10 s without one DeviceNotResponding is registered and checks end;
        /// otherwise it checks again in 1 s. MaxValue means the endpoint was never requested.
        /// </summary>
        private void handleCommunicationWatchdogTimeout(object sender, ElapsedEventArgs e)
        {
            DateTime timeoutAt = _lastReceiveActivity + TimeSpan.FromSeconds(10);

            DateTime lastPlaylistRequestTime = WebServer.Instance.GetLastRequestTimeUtcForEndpoint(VIDEO_PLAYLIST_REQUEST_ENDPOINT);
            if (lastPlaylistRequestTime != DateTime.MaxValue && lastPlaylistRequestTime > _lastReceiveActivity)
            {
                notifyCommunicationWorkingNicely();
                return;
            }

            if (DateTime.UtcNow > timeoutAt)
            {
                registerStreamingProblem(VideoStreamingProblem.DeviceNotResponding);
                return;
            }

            _playbackLowspeedWatchdog.Start();
        }

        private void handleWatchdogTimeout(object sender, ElapsedEventArgs e)
        {
            // No verdict in the first 15 s; afterwards the problem is registered or cleared on
            // each 5 s tick.
            if (DateTime.UtcNow - _playbackStartedAt > TimeSpan.FromSeconds(15))
            {
                if (isTranscodingFastEnough())
                {
                    unregisterStreamingProblem(VideoStreamingProblem.TranscodingTooSlow);
                }
                else
                {
                    registerStreamingProblem(VideoStreamingProblem.TranscodingTooSlow);
                }
            }
            if (_playbackState != PlaybackState.Finished && _playbackWatchdog != null)
            {
                _playbackWatchdog.Start();
            }
        }

        private bool isTranscodingFastEnough()
        {
            // Takes the last 5 samples; fewer than 3 count as fast enough. For 1000, 1000 and
            // 11000 the average 4333 passes but the maximum 11000 fails; for 4000, 4500 and 9000
            // the average 5833 fails.
            StatisticsResult lastTranscodeTimeStatistics = StatisticsCollector.GetStatisticsResult(AppConstants.STATISTIC_ID_LAST_TRANSCODE_TIME, 5);
            if (lastTranscodeTimeStatistics.Count < 3)
            {
                return true;
            }

            if (lastTranscodeTimeStatistics.Average > 5000)
            {
                return false;
            }

            if (lastTranscodeTimeStatistics.Maximum > 10000)
            {
                return false;
            }

            return true;
        }

        #endregion PrivateMethods
    }
}
