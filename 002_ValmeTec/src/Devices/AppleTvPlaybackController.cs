/*
 * Answers the Apple TV's playlist requests from the local web server. It turns regex captures from
 * the request path into a single URL that points at a .ts resource on port 8093. Video requests
 * also pass the captured segment values on before the URL is built, while subtitle requests do
 * not. Playback commands, state polling and start-up waiting are empty or return fixed success
 * values, so the controller reports Playing and success whatever the device does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using ValmeTec.Chunking;
using ValmeTec.Network;
using ValmeTec.Types;
using ValmeTec.Utilities;
using ValmeTec.Utilities.WebServer;

using Kayak.Http;

using System.Text.RegularExpressions;

namespace ValmeTec.Devices
{
    public class AppleTvPlaybackController : HlsPlaybackControllerBase
    {
        private String _cachedAppleTvResponseData;
        private SocketTransport.TcpServer _tcpServer;

        private void initialize()
        {
        }

        protected override byte[] onResolutionSelectionRequested(HttpRequestHead request, HttpResponseHead response, System.Text.RegularExpressions.MatchCollection matches)
        {
            return null;
        }

        protected override byte[] onVideoPlaylistRequested(HttpRequestHead request, HttpResponseHead response, System.Text.RegularExpressions.MatchCollection matches)
        {
            // Group 0 is the whole match, so fewer than four groups means there are not three
            // captures after it. In that case the request gets a plain-text 404.
            if (matches[0].Groups.Count < 4)
            {
                response.Status = "404 Not Found";
                return "404 - Not Found".ToUTF8ByteArray();
            }

            // The captures come in this order: bitrate, then segment, then the value placed in the
            // asset path.
            string bitrate = matches[0].Groups[1].Value;
            string segment = matches[0].Groups[2].Value;
            string ffmpegSegment = matches[0].Groups[3].Value;

            // The captured values are passed on before the reply is built, and the reply text does
            // not depend on the outcome of this call.
            this.receivePlaylistRequestedEventAsync(ffmpegSegment, bitrate, segment);

            StringBuilder vod = new StringBuilder();
            vod.Append(string.Format("http://{0}:8093/video/asset/{1}/{2}/video.ts", this.device.IsLocalhost ? "localhost" : this.playbackServerEndpoint.IpAddress.ToDzShellCompatibleString(), ffmpegSegment, bitrate));

            var replacedVod = vod.ToString();
            return replacedVod.ToUTF8ByteArray();
        }

        protected override byte[] onSubtitlePlaylistRequested(HttpRequestHead request, HttpResponseHead response, System.Text.RegularExpressions.MatchCollection matches)
        {
            if (matches[0].Groups.Count < 4)
            {
                response.Status = "404 Not Found";
                return "404 - Not Found".ToUTF8ByteArray();
            }

            string bitrate = matches[0].Groups[1].Value;
            string segment = matches[0].Groups[2].Value;
            string ffmpegSegment = matches[0].Groups[3].Value;

            StringBuilder vod = new StringBuilder();
            // Uses the same host rule as the video playlist, but the path ends in
            // subtitles/asset/{ffmpegSegment}/{bitrate}/index.ts and no values are passed on.
            vod.Append(string.Format("http://{0}:8093/subtitles/asset/{1}/{2}/index.ts", this.device.IsLocalhost ? "localhost" : this.playbackServerEndpoint.IpAddress.ToDzShellCompatibleString(), ffmpegSegment, bitrate));

            var replacedVod = vod.ToString();
            return replacedVod.ToUTF8ByteArray();
        }

        private void modifyVodIndexForAjaTv(string targetUrl, string sourcePlaylist, string bitrate = null)
        {

        }

        protected override bool playFromPosition(double startPosition)
        {
            return true;
        }

        protected override void seekToPosition(TimeSpan playPosition)
        {
        }

        protected override void pausePlayback()
        {
        }

        protected override void stopPlayback()
        {
        }

        protected override void resumePlayback()
        {
        }

        #region Apple TV Interfacing

        protected override bool updatePlaybackStateFromDevice()
        {
            return true;
        }

        private PlaybackState determinePlayerState(Dictionary<string, string> responseDictionary)
        {
            return PlaybackState.Playing;
        }

        #endregion Apple TV Interfacing

        #region Controls Nicely

        public override async Task<bool> ConnectToDevice()
        {
            // The base connection's result is this one's.
            return await base.ConnectToDevice();
        }

        protected override void waitForPlaybackToStart()
        {
            // Nothing to do for the Apple TV
            return;
        }

        private bool checkForPlaylistUrlResponse()
        {
            return true;
        }

        #endregion Controls Nicely
    }
}
