/*
 * Serves HLS playlists and video chunks to a device over HTTP and drives its playback through HTTP
 * commands on port 7000 of the device's address. Every command builds a short-lived client from
 * GetWebClient, which carries this controller's fixed session and asset headers. playFromPosition
 * posts /play and then starts a reverse-HTTP monitor whose "stopped" events end playback. Status
 * polling reads /playback-info under a lock shared with the monitor class and turns the reply into
 * a state and a position. Stop tears down the monitor before the base class stops.
 */
#region
using Calculation;
using ValvaLio.Server;
using HlsStreaming;
using Messaging;
using Networking;
using ValmeTec.Types;
using ValmeTec.Utils;
using PropertyListParsing;
using System;
using System.Collections.Generic;
using System.Globalization;
using ValmeTec.Chunking;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
#endregion

namespace ValmeTec.Devices
{
    public class AppleTvPlaybackController : HlsPlaybackControllerBase
    {
        // ReSharper disable once InconsistentNaming
        private const string ContentType = "application/x-mpegurl";

        /// <summary>
        /// Created once per controller and sent with every command, so all requests from one
        /// playback share the same session id.
        /// </summary>
        private Guid _sessionId;
        /// <summary>
        /// Also fixed for the controller's lifetime and sent as the asset key header on each
        /// command.
        /// </summary>
        private Guid _assetKey;
        /// <summary>
        /// Null whenever no event listener is running; InitializeApplePlayer replaces it and
        /// StopAppleTvPlayer clears it.
        /// </summary>
        private ReverseHttpClient _appleTvPlaybackMonitor;

        public AppleTvPlaybackController(ChunkManager chunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState)
            : base(chunkManager, playbackDevice, mediaItem, playbackState)
        {
            _sessionId = Guid.NewGuid();
            _assetKey = Guid.NewGuid();
        }

        /// <summary>
        /// The request matches are not used; every request gets the same master playlist from
        /// HlsPlaylistBuilder, encoded as UTF-8.
        /// </summary>
        protected override byte[] onResolutionSelectionRequested(HttpListenerContext request, MatchCollection matches)
        {
            request.Response.ContentType = ContentType;
            var response = HlsPlaylistBuilder.GetMasterPlaylist();

            return Encoding.UTF8.GetBytes(response);
        }

        /// <summary>
        /// Group 1 of the first match is the resolution and group 2 is the segment index, so
        /// resolution 720 with segment 3 fetches chunk 3 under the key "Mp4_5_720". Convert.ToInt16
        /// throws on non-numeric text or values above 32767.
        /// </summary>
        protected override byte[] onVideoChunkRequested(HttpListenerContext request, MatchCollection matches)
        {
            int resolution = Convert.ToInt16(matches[0].Groups[1].Value);
            var segmentIndex = Convert.ToInt64(matches[0].Groups[2].Value);

            var chunk = _chunkManager.GetChunk(_mediaItem.FileUri.LocalPath,
                $"Mp4_5_{resolution}", segmentIndex);

            return chunk.Data;
        }

        /// <summary>
        /// Builds the media playlist for the requested resolution from the item's total duration in
        /// seconds.
        /// </summary>
        protected override byte[] onVideoPlaylistRequested(HttpListenerContext request, MatchCollection matches)
        {
            request.Response.ContentType = ContentType;
            int resolution = Convert.ToInt16(matches[0].Groups[1].Value);
            
            var duration = _mediaItem.Duration;
            var response = HlsPlaylistBuilder.BuildPlaylist(duration.TotalSeconds, 5, resolution);

            return Encoding.UTF8.GetBytes(response);
        }

        /// <summary>
        /// A new client is made for each command, and callers dispose it through using.
        /// </summary>
        private TimeoutWebClient GetWebClient()
        {
            var result = new TimeoutWebClient()
            {
                BaseAddress = $"http://{_playbackDevice.IpAddress}:7000"
            };

            result.Headers.Add("Accept-Language", "English");
            result.Headers.Add("X-Apple-AssetKey", _assetKey.ToString());
            result.Headers.Add("X-Apple-Session-ID", _sessionId.ToString());

            return result;
        }

        /// <summary>
        /// Any running monitor is stopped first, so only one listener feeds AppleTvEventReceived at
        /// a time. The handler is attached before Connect is called.
        /// </summary>
        private void InitializeApplePlayer()
        {
            if (_appleTvPlaybackMonitor != null) {
                StopAppleTvPlayer();
            }

            _appleTvPlaybackMonitor = new ReverseHttpClient(PlaybackDevice.IpAddress.ToString(), 7000);
            _appleTvPlaybackMonitor.MessageReceived += AppleTvEventReceived;
            _appleTvPlaybackMonitor.Connect();
        }

        // ReSharper disable once InconsistentNaming
        private void AppleTvEventReceived(string message)
        {
            // Only a "state" key equal to "stopped" triggers an action: the state is set to
            // Finished and the finished event is raised. All other messages are ignored.
            var propertiesDictionary = PlistParser.ParseKeyValues(message);

            if (propertiesDictionary.ContainsKey("state") && propertiesDictionary["state"] == "stopped")
            {
                updatePlaybackState(PlaybackState.Finished);
                firePlaybackFinished();
            }
        }

        /// <summary>
        /// Does nothing when no monitor exists. Nulling the field lets InitializeApplePlayer start
        /// a fresh one.
        /// </summary>
        private void StopAppleTvPlayer()
        {
            if (_appleTvPlaybackMonitor != null)
            {
                _appleTvPlaybackMonitor.Stop();
                _appleTvPlaybackMonitor = null;
            }
        }

        // ReSharper disable once InconsistentNaming
        protected override bool playFromPosition(double startPosition)
        {
            // Playback always points the device at the 720 playlist on this machine's web server.
            // Any exception, whether from the POST or the monitor start, is logged, reported as
            // DeviceNotContactable, and turned into a false result.
            try
            {
                using (var wc = GetWebClient())
                {
                    // "N5" with the invariant culture gives five decimals with a dot, so 12.5 is
                    // sent as "12.50000".
                    string postData = $"Content-Location: http://{_myIpAddress}:{WebServer.Instance.Port}/720.m3u8\n" +
                                      $"Start-Position: {startPosition.ToString("N5", CultureInfo.InvariantCulture)}\n";

                    wc.UploadString("/play", "POST", postData);

                    Devel.LogInfo("/play POST " + postData);

                    // The monitor starts only after the /play POST has returned without throwing.
                    InitializeApplePlayer();
                }

                return true;
            }
            catch (Exception ex)
            {
                Devel.LogError(ex, "Playback device couldn't be contacted");
                registerStreamingProblem(VideoStreamingProblem.DeviceNotContactable);
                return false;
            }
        }

        protected override void seekToPosition(TimeSpan playPosition)
        {
            using (var wc = GetWebClient())
            {
                // Seconds are sent in invariant form, so 90.5 s becomes "/scrub?position=90.5".
                // Errors from the request are not caught here.
                wc.UploadString("/scrub?position=" + playPosition.TotalSeconds.ToString(CultureInfo.InvariantCulture), "POST", "");
            }
        }

        protected override void pausePlayback()
        {
            using (var wc = GetWebClient())
            {
                // A rate of 0 pauses the player; resumePlayback sends 1 to restart it.
                wc.UploadString("/rate?value=0.00000", "POST", "");

                Devel.LogInfo("/rate?value=0.00000 POST ");
            }
        }

        protected override void stopPlayback()
        {
            using (var wc = GetWebClient())
            {
                wc.UploadString("/stop", "POST", "");

                Devel.LogInfo("/stop POST");
            }
        }

        protected override void resumePlayback()
        {
            using (var wc = GetWebClient())
            {
                wc.UploadString("/rate?value=1.00000", "POST", "");

                Devel.LogInfo("/rate?value=1.00000 POST ");
            }
        }

        protected override bool updatePlaybackStateFromDevice()
        {
            using (var wc = GetWebClient())
            {
                var playbackInfo = "";

                // Uses the same static lock as ReverseHttpClient, so this request does not overlap
                // with work that takes that lock.
                lock (ReverseHttpClient.syncLock)
                {
                    playbackInfo = wc.DownloadString("/playback-info");
                }

                // An empty reply counts as a successful poll and leaves state and position
                // unchanged.
                if (playbackInfo == "")
                {
                    return true;
                }

                var responseDictionary = PlistParser.ParseKeyValues(playbackInfo);

                // Replies with fewer than three keys are ignored. With three or more,
                // GetPlaybackStateFromResponse still throws unless duration, position and rate are
                // all present.
                if (responseDictionary.Keys.Count >= 3)
                {
                    var playbackState = GetPlaybackStateFromResponse(responseDictionary);
                    updatePlaybackState(playbackState);

                    if (playbackState == PlaybackState.Finished)
                    {
                        firePlaybackFinished();
                    }

                    // The position is updated, and communication marked healthy, only when both
                    // values are present; a float.Parse failure propagates to the caller.
                    if (responseDictionary.ContainsKey("position") && responseDictionary.ContainsKey("duration"))
                    {
                        var position = float.Parse(responseDictionary["position"], CultureInfo.InvariantCulture);
                        var duration = float.Parse(responseDictionary["duration"], CultureInfo.InvariantCulture);
                        updatePlaybackPosition(position, duration);
                        notifyCommunicationWorkingNicely();
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Duration and position are read as seconds, so "125.5" becomes 2 min 5.5 s. The rate, the
        /// current state and null go to the calculator, which picks the new state.
        /// </summary>
        private PlaybackState GetPlaybackStateFromResponse(Dictionary<string, string> responseDictionary)
        {
            if (!responseDictionary.ContainsKey("duration") || !responseDictionary.ContainsKey("position") || !responseDictionary.ContainsKey("rate"))
            {
                throw new Exception("Keys not found");
            }

            var duration = TimeSpan.FromSeconds(Convert.ToDouble(responseDictionary["duration"], CultureInfo.InvariantCulture));
            var position = TimeSpan.FromSeconds(Convert.ToDouble(responseDictionary["position"], CultureInfo.InvariantCulture));
            var rate = float.Parse(responseDictionary["rate"], CultureInfo.InvariantCulture);

            return PlaybackStateCalculator.ResolvePlaybackState(duration, position, rate, PlaybackState, null);
        }

        protected async override Task connectToDevice()
        {
        }

        protected override void waitForPlaybackToStart()
        {
        }

        public override void Stop()
        {
            // The stopping flag is set before the monitor is torn down and the base class stops.
            _isStopping = true;
            StopAppleTvPlayer();
            base.Stop();
        }
    }
}
