/*
 * Sends a load request over the cast channel that names the media URL, its content type, its
 * stream type and the start position. The defaults describe an HLS playlist loaded as a buffered
 * stream that starts at zero and plays on load. Callers therefore pass only the values that
 * differ.
 */
namespace ValmeTec.Devices
{
    using SharpCaster.Channels;
    using SharpCaster.Controllers;
    using SharpCaster.Models.MediaStatus;
    using System;
    using System.Threading.Tasks;
    using Metadata = SharpCaster.Models.Metadata;

    public class ChromecastAppMediaPlayerController : BaseMediaController
    {
        /// <summary>
        /// The new modifier hides the inherited AppId, so this controller carries its own receiver
        /// app identifier.
        /// </summary>
        public new const string AppId = "46ED5CCA";

        public async Task LoadMedia(string mediaUrl,
                              string contentType = "application/x-mpegurl",
                              Metadata.IMetadata metadata = null,
                              string streamType = "BUFFERED",
                              double duration = 0,
                              object customData = null,
                              Track[] tracks = null,
                              int[] activeTrackIds = null,
                              bool autoPlay = true,
                              double currentTime = 0)
        {
            // SessionId is filled from the channel id and MediaSessionId from the controller's
            // session id. RequestId is read from the channel when the command is built.
            await Client.CastChannel.SendChromecastMessage(new LoadMediaCommand()
            {
                SessionId = ChannelId,
                MediaSessionId = SessionId,
                AutoPlay = autoPlay,
                CurrentTime = currentTime,
                CustomData = customData,
                Media = new Media
                {
                    ContentId = mediaUrl,
                    ContentType = contentType,
                    Duration = duration,
                    Metadata = metadata,
                    StreamType = streamType,
                    Tracks = tracks
                },
                RequestId = Client.CastChannel.RequestId,
                ActiveTrackIds = activeTrackIds
            });

        }
    }
}
