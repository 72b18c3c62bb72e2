/*
 * Drives playback on a Chromecast by serving HLS playlists and segments over HTTP and sending cast
 * control messages to the device. The constructor opens a client to the device's IP address and
 * subscribes two handlers. The receiver handler stores the running application in _app. Every
 * control message needs its transport or session id, so the wait methods block until _app is set.
 * The media-status handler feeds state, position and duration back to the base class, and the HTTP
 * handlers answer master playlist, per-resolution playlist and segment requests from the chunk
 * manager.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using NCast.Devices.Chromecast.Entities.Request;
using NCast.Protocols.CASTV2;
using ValmeTec.Chunking;
using ValmeTec.Types;
using System.Text.RegularExpressions;
using System.Net;
using ValvaLio.Server;
using NCast;
using NCast.Devices.Chromecast.Entities.Response;
using HlsStreaming;
using Calculation;

namespace ValmeTec.Devices
{
    public class ChromeCastPlaybackController : HlsPlaybackControllerBase
    {
        private ChromecastClient _client;

        /// <summary>
        /// First application from the latest RECEIVER_STATUS that listed any; null until then. It
        /// is written on the client's event thread and read by the polling loops here.
        /// </summary>
        private ApplicationStatus _app;

        public ChromeCastPlaybackController(ChunkManager chunkManager, PlaybackDevice playbackDevice, MediaItem mediaItem, PlaybackState playbackState)
            : base(chunkManager, playbackDevice, mediaItem, playbackState)
        {
            _client = new ChromecastClient(playbackDevice.IpAddress.ToString());
            _client.ReceiverDataReceived += onReceiverClientData;
            _client.MediaDataReceived += onMediaUpdateData;
        }

        /// <summary>
        /// Polls every 10 ms until a receiver status has supplied an application, with no timeout
        /// and no check of _isStopping.
        /// </summary>
        protected override void waitForPlaybackToStart()
        {
            while (_app == null)
                System.Threading.Thread.Sleep(10);
        }


        /// <summary>
        /// Returns true early if stopping while _app is unset; otherwise it sends a status request
        /// and returns without reading a reply, since the answer arrives later through
        /// onMediaUpdateData.
        /// </summary>
        protected override bool updatePlaybackStateFromDevice()
        {
            while (_app == null)
            {
                if (_isStopping)
                    return true;
                Devel.LogInfo("Application Status has not been set yet. Waiting");
                System.Threading.Thread.Sleep(100);
            }

            //Chromecast doesn't automatically broadcast it's playback state, it must be polled

            GetStatusRequest request = new GetStatusRequest();
            CastMessage message = MessageFactory.Load(_app.TransportId, request.ToJson());

            _client.Write(message).Wait();

                return true;
        }
        /// <summary>
        /// The CORS header lets the receiver fetch from this server; the master playlist text comes
        /// straight from HlsPlaylistBuilder.
        /// </summary>
        protected override byte[] onResolutionSelectionRequested(HttpListenerContext request, MatchCollection matches)
        {
            request.Response.ContentType = "application/x-mpegurl";
            request.Response.AddHeader("Access-Control-Allow-Origin", "*");

            return Encoding.UTF8.GetBytes(HlsPlaylistBuilder.GetMasterPlaylist());
        }

        protected override byte[] onVideoChunkRequested(HttpListenerContext request, MatchCollection matches)
        {
            request.Response.ContentType = "application/x-mpegurl";
            request.Response.AddHeader("Access-Control-Allow-Origin", "*");

            // Regex group 1 is the vertical resolution and group 2 the segment index, so "720" and
            // "3" fetch chunk 3 of profile "Mp4_5_720"; Convert.ToInt16 throws for resolutions
            // above 32767.
            int verticalResolution = Convert.ToInt16(matches[0].Groups[1].Value);
            long segmentIndex = Convert.ToInt64(matches[0].Groups[2].Value);

            return _chunkManager.GetChunk(_mediaItem.FileUri.LocalPath, "Mp4_5_" + verticalResolution, segmentIndex).Data;
        }

        protected override byte[] onVideoPlaylistRequested(HttpListenerContext request, MatchCollection matches)
        {
            request.Response.ContentType = "application/x-mpegurl";
            request.Response.AddHeader("Access-Control-Allow-Origin", "*");

            int verticalResolution = Convert.ToInt16(matches[0].Groups[1].Value);
            var mediaDuration = _mediaItem.Duration;
            // The 5 passed here matches the 5 in the chunk profile name used by
            // onVideoChunkRequested; a 60 s item at 720 builds its playlist from 60.0, 5 and 720.
            var m3u8 = HlsPlaylistBuilder.BuildPlaylist(mediaDuration.TotalSeconds, 5, verticalResolution);

            return Encoding.UTF8.GetBytes(m3u8);
        }

        private void onReceiverClientData(object sender, ChromecastSSLClientDataReceivedArgs e)
        {
            switch (e.Message.GetJsonType())
            {
                case "RECEIVER_STATUS":
                    var receiverStatus = e.Message.PayloadUtf8.DeserializeJson<NCast.Devices.Chromecast.Entities.Response.ReceiverStatusResponse>();
                    // A status with no application list leaves _app unchanged, and only the first
                    // listed application is kept.
                    if (receiverStatus.status.Applications != null)
                        _app = receiverStatus.status.Applications[0];
                break;
            }
            Devel.LogInfo(e.Message.PayloadUtf8);
        }

        private void onMediaUpdateData(object sender, ChromecastSSLClientDataReceivedArgs e)
        {

            switch (e.Message.GetJsonType())
            {
                case "MEDIA_STATUS":

                    var mediaStatus = e.Message.PayloadUtf8.DeserializeJson<MediaStatusResponse>();

                    // An empty status array returns before the payload is logged.
                    if (mediaStatus.status.Length == 0) 
                        return;
            
                    var mediaStatusItem = mediaStatus.status[0];

                    TimeSpan currentTime = TimeSpan.FromSeconds(mediaStatusItem.currentTime);
                    // Missing media yields a zero total time, which skips the position and
                    // duration update below.
                    TimeSpan totalTime = TimeSpan.FromSeconds((mediaStatusItem.media == null) ? 0 : mediaStatusItem.media.Duration);

                    float rate = mediaStatusItem.playbackRate;
                    // The current state is passed in so the calculator can resolve the new one
                    // relative to it.
                    var state = PlaybackStateCalculator.ResolvePlaybackState(totalTime, currentTime, rate, this.PlaybackState, mediaStatusItem.playerState);
                    updatePlaybackState(state);
                    if (state == ValmeTec.Types.PlaybackState.Finished)
                        firePlaybackFinished();

                    if (totalTime.TotalMilliseconds > 0)
                    {
                        // Position is stored as a fraction of duration: 30 s into a 120 s item
                        // gives 0.25.
                        _playbackPosition = (currentTime.TotalMilliseconds > 0) ? currentTime.TotalMilliseconds / totalTime.TotalMilliseconds : 0;
                        _mediaDuration = totalTime;
                    }
                break;
                default:
                    Devel.LogInfo("OnMediaUpdateData did not expect Json Type: " + e.Message.GetJsonType());
                break;
            }
            Devel.LogInfo(e.Message.PayloadUtf8);

        }



        /// <summary>
        /// Order matters: Listen must run before the writes so replies are received, and the Launch
        /// reply is the RECEIVER_STATUS that sets _app.
        /// </summary>
        protected async override Task connectToDevice()
        {
                await _client.Connect("client");

                _client.Listen();

                // Open the Receiver
                await _client.Write(MessageFactory.Connect());

                // Launch the Default Media Receiver application
                await _client.Write(MessageFactory.Launch("CC1AD845"));

            
                _client.StartHeartbeat();

        }


        /// <summary>
        /// Sends without waiting for the write to finish, unlike the other commands, and needs _app
        /// to be set.
        /// </summary>
        protected override void seekToPosition(TimeSpan playPosition)
        {
            var seekRequest = new SeekRequest(1, playPosition.TotalSeconds);
            _client.Write(MessageFactory.Load(_app.TransportId, seekRequest.ToJson()));
        }


        public override void Dispose()
        {
            // Stops the device only while Playing or Paused; other states leave it as is.
            if (PlaybackState == ValmeTec.Types.PlaybackState.Playing || PlaybackState == ValmeTec.Types.PlaybackState.Paused)
            {
                stopPlayback();
            }
        }

        protected override bool playFromPosition(double startPosition)
        {
            // Opens a connection on the application's transport before loading media on it.
            _client.Write(MessageFactory.Connect(_app.TransportId)).Wait();

            // Always loads the 720 playlist from this machine's web server, whatever resolution
            // the master playlist offers.
            string playlistUri = string.Format("http://{0}:{1}/720.m3u8", _myIpAddress, WebServer.Instance.Port);
            NCast.Devices.Chromecast.Entities.Request.Media playlistMedia = new NCast.Devices.Chromecast.Entities.Request.Media(playlistUri, "application/x-mpegURL");

            // startPosition is a fraction of the item's length: 0.5 of a 600 s item starts at 300
            // s.
            double startPositionSeconds = startPosition * MediaItem.Duration.TotalSeconds;
            LoadRequest request = new LoadRequest(_app.SessionId, playlistMedia, true, startPositionSeconds, null);
            _client.Write(MessageFactory.Load(_app.TransportId, request.ToJson())).Wait();

            return true;
        }

        protected override void pausePlayback()
        {
            // Pause and resume go to the application's transport and block until the write
            // completes.
            PauseRequest request = new PauseRequest(1);
            _client.Write(MessageFactory.Load(_app.TransportId, request.ToJson())).Wait();
        }

        protected override void resumePlayback()
        {
            PlayRequest request = new PlayRequest(1);
            _client.Write(MessageFactory.Load(_app.TransportId, request.ToJson())).Wait();
        }

        protected override void stopPlayback()
        {
            // Stop is addressed by the application's session id rather than a media id.
            StopRequest request = new StopRequest(_app.SessionId);
            _client.Write(MessageFactory.Load(_app.TransportId, request.ToJson())).Wait();
        }
    }
}
